using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using BACommonInterfacesLib;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Framework;

namespace dalraRa.Common
{
    public static partial class GlobalProperties
    {
        private static string Text(string name)
        {
            return BARegistryUtilities.GetGlobalProperty(name) as string;
        }

        private static bool Flag(string name, bool unset)
        {
            bool value;
            return bool.TryParse(Text(name), out value) ? value : unset;
        }

        /// <summary>The alias set the field aliases come from; empty for the data's own aliases.</summary>
        public static string AlternativeAliasSet
        {
            get { return Text("AlternativeAliasSet") ?? ""; }
            set { BARegistryUtilities.SetGlobalProperty("AlternativeAliasSet", value ?? ""); }
        }

        public static string DefaultGeoenrichmentCountry
        {
            get { return Text("DefaultGeoenrichmentCountry"); }
            set { BARegistryUtilities.SetGlobalProperty("DefaultGeoenrichmentCountry", value ?? ""); }
        }

        public static string HierarchyForGeoEnrichmentCountry
        {
            get { return Text("HierarchyForGeoEnrichmentCountry"); }
            set { BARegistryUtilities.SetGlobalProperty("HierarchyForGeoEnrichmentCountry", value ?? ""); }
        }

        /// <summary>Drive times are measured towards the facility unless set otherwise.</summary>
        public static bool DirectionTowardsFacility
        {
            get { return Flag("DirectionTowardsFacility", true); }
            set { BARegistryUtilities.SetGlobalProperty("DirectionTowardsFacility", value.ToString()); }
        }

        public static bool DisplayCreditsConsumption
        {
            get { return Flag("DisplayCreditsConsumption", true); }
            set { BARegistryUtilities.SetGlobalProperty("DisplayCreditsConsumption", value.ToString()); }
        }

        public static bool PreferOnlineData
        {
            get { return Flag("PreferOnlineData", false); }
            set { BARegistryUtilities.SetGlobalProperty("PreferOnlineData", value.ToString()); }
        }

        /// <summary>True when the outputs go to a repository on a server rather than the local folder.</summary>
        public static bool ServerRepository
        {
            get { return Flag("ServerRepository", false); }
        }
    }

    public static partial class RMW
    {
        private static string s_customerAlias, s_storeAlias, s_pluralCustomerAlias, s_pluralStoreAlias;

        /// <summary>The built-in names of customers and stores, used until the user gives aliases.</summary>
        public static string Customer { get { return "Customer"; } }
        public static string Store { get { return "Store"; } }
        public static string PluralCustomer { get { return "Customers"; } }
        public static string PluralStore { get { return "Stores"; } }

        private static string Alias(string set, string property, string builtIn)
        {
            if (set != null) return set;
            var stored = BARegistryUtilities.GetGlobalProperty(property) as string;
            return string.IsNullOrWhiteSpace(stored) ? builtIn : stored.Trim();
        }

        /// <summary>The name in use: set in this run, else the stored alias, else the built-in name.</summary>
        public static string CustomerAlias { get { return Alias(s_customerAlias, "CustomerAlias", Customer); } set { s_customerAlias = value; } }
        public static string StoreAlias { get { return Alias(s_storeAlias, "StoreAlias", Store); } set { s_storeAlias = value; } }
        public static string PluralCustomerAlias { get { return Alias(s_pluralCustomerAlias, "PluralCustomerAlias", PluralCustomer); } set { s_pluralCustomerAlias = value; } }
        public static string PluralStoreAlias { get { return Alias(s_pluralStoreAlias, "PluralStoreAlias", PluralStore); } set { s_pluralStoreAlias = value; } }

        /// <summary>The text as the resource holds it.</summary>
        public static string GetStrAsIs(string id, object owner)
        {
            return GetStr(id, owner);
        }
    }

    /// <summary>A text shown for a value (combo items bound by "Name" and "Value").</summary>
    public partial class ListItem
    {
        public ListItem(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public object Value { get; private set; }
        public override string ToString() { return Name; }
    }

    public partial class ListItem<T>
    {
        public ListItem(string name, T value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public T Value { get; private set; }
        public override string ToString() { return Name; }
    }

    public partial class ListItemDouble
    {
        public ListItemDouble(string name, double value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }
        public double Value { get; set; }
        public override string ToString() { return Name; }
    }

    public enum variantGL
    {
        STANDARD = 0,
        PROJECT = 1,
        ANALYSIS = 2,
    }

    /// <summary>The formats the tools write their outputs in; the "Data Format" global property names the one in use.</summary>
    public partial class BAOutputFormatTypes
    {
        public static readonly BAOutputFormatTypes SHAPEFILE = new BAOutputFormatTypes("Shapefile", "Shapefile");
        public static readonly BAOutputFormatTypes PERSONAL_GEODATABASE = new BAOutputFormatTypes("PersonalGeodatabase", "Personal Geodatabase");
        public static readonly BAOutputFormatTypes FILE_GEODATABASE = new BAOutputFormatTypes("FileGeodatabase", "File Geodatabase");

        private BAOutputFormatTypes(string name, string displayName)
        {
            Name = name;
            DisplayName = displayName;
        }

        public string Name { get; private set; }
        public string DisplayName { get; private set; }

        /// <summary>The format the "Data Format" property names; a file geodatabase when it names none.</summary>
        public static BAOutputFormatTypes GetCurrentFormat()
        {
            var name = BARegistryUtilities.GetGlobalProperty("Data Format") as string;
            return new[] { SHAPEFILE, PERSONAL_GEODATABASE, FILE_GEODATABASE }.FirstOrDefault(f => f.Name == name) ?? FILE_GEODATABASE;
        }
    }

    public static partial class WizardUtilities
    {
        /// <summary>The distance units of the current data set, else the global ones ("Distance Units"); miles when unset.</summary>
        public static esriUnits GetDefaultUnits()
        {
            var set = DatasetUtilities.IsDatasetAvailable ? BAPropertiesUtilities.GetCurrentDatasetProperties() : BAPropertiesUtilities.GetBAGlobalProperties();
            var text = set.GetProperty("Distance Units") as string;
            int code;
            if (int.TryParse(text, out code)) return (esriUnits)code;
            esriUnits units;
            return Enum.TryParse(text, out units) ? units : esriUnits.esriMiles;
        }
    }

    public static partial class Utilities
    {
        private static readonly esriUnits[] s_distanceUnits =
            { esriUnits.esriMiles, esriUnits.esriKilometers, esriUnits.esriFeet, esriUnits.esriMeters, esriUnits.esriYards };

        /// <summary>The distance units offered to the user: the unit's name and its esriUnits code.</summary>
        public static readonly ListItem[] DISTANCE_UNITS_WITH_NAMES =
            s_distanceUnits.Select(u => new ListItem(u.ToString().Substring("esri".Length), (int)u)).ToArray();

        public static string BAVersion
        {
            get { return typeof(Utilities).Assembly.GetName().Version.ToString(); }
        }

        /// <summary>The UI culture the "UICulture" global property names, when it names one.</summary>
        public static void InitUICulture()
        {
            var name = BARegistryUtilities.GetGlobalProperty("UICulture") as string;
            if (!string.IsNullOrEmpty(name))
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(name);
        }

        /// <summary>The language of the scripts the product writes ("DefaultScriptLanguage"; Python when unset).</summary>
        public static esriBAScriptLanguage DefaultScriptLanguage
        {
            get
            {
                esriBAScriptLanguage language;
                return Enum.TryParse(BARegistryUtilities.GetGlobalProperty("DefaultScriptLanguage") as string, out language)
                    ? language : esriBAScriptLanguage.escriptPython;
            }
            set { BARegistryUtilities.SetGlobalProperty("DefaultScriptLanguage", value.ToString()); }
        }

        /// <summary>A number or a number's text (current culture) as a double.</summary>
        public static bool ObjectToDouble(object value, out double result)
        {
            result = 0;
            if (value == null || value is DBNull) return false;
            if (value is IConvertible && !(value is string))
            {
                result = Convert.ToDouble(value, CultureInfo.CurrentCulture);
                return true;
            }
            return double.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.CurrentCulture, out result);
        }

        /// <summary>A value kept for the user's documents ("Persist" key); the default when unset, read as the default's type.</summary>
        public static object GetPersistProperty(IApplication app, string name, object defaultValue)
        {
            var stored = BARegistryUtilities.GetValue(RegistryRoots.CurrentUser, UtilitiesDesktop.PersistKey, name) as string;
            if (stored == null || defaultValue == null) return stored ?? defaultValue;
            if (defaultValue is Enum) return Enum.Parse(defaultValue.GetType(), stored);
            return Convert.ChangeType(stored, defaultValue.GetType(), CultureInfo.InvariantCulture);
        }

        /// <summary>The project's name: the name of the repository folder.</summary>
        public static string GetProjectProperty(IApplication app)
        {
            var folder = BARegistryUtilities.GetGlobalProperty("RepositoryFolder") as string;
            return string.IsNullOrEmpty(folder) ? "" : Path.GetFileName(folder.TrimEnd('\\', '/'));
        }

        /// <summary>Renames the project's group layer and keeps the new name.</summary>
        public static void RenameProjectGroupLayer(IApplication app, string name)
        {
            var old = GetPersistProperty(app, "GroupLayerName", GetProjectProperty(app)) as string;
            UtilitiesDesktop.RenameGroupLayer(app, old, name);
            UtilitiesDesktop.SetPersistProperty(app, "GroupLayerName", name);
        }

        /// <summary>The project explorer window, when the application shows one.</summary>
        public static global::BAInterfaces.IProjectExplorer ProjectExplorer { get; set; }

        public static global::BAInterfaces.IProjectExplorer GetProjectExplorer()
        {
            return ProjectExplorer;
        }

        /// <summary>Copies the installed report templates the user's template folder lacks.</summary>
        public static void CopyReportTemplatesIfNeeded()
        {
            var installed = Path.Combine(GlobalProperties.InstallDir, "Report Templates");
            if (!Directory.Exists(installed)) return;
            var user = GetReportTemplatesFolderPath();
            foreach (var dir in Directory.GetDirectories(installed))
            {
                var target = Path.Combine(user, Path.GetFileName(dir));
                if (Directory.Exists(target)) continue;
                Directory.CreateDirectory(target);
                foreach (var file in Directory.GetFiles(dir))
                    File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
            }
        }

        /// <summary>Makes the repository's folder of segmentation results when the data set offers segmentation.</summary>
        public static void UpdatePredefinedSegmentationItems()
        {
            var folder = BARegistryUtilities.GetGlobalProperty("RepositoryFolder") as string;
            if (DatasetUtilities.SegmentationTaskExists() && !string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                Directory.CreateDirectory(Path.Combine(folder, "Segmentation"));
        }

        /// <summary>Time of day applies to a drive time when a solver and a network dataset are chosen.</summary>
        public static bool IsTimeOfDayApplicable(IServiceAreaSolver solver, ESRI.ArcGIS.Geodatabase.INetworkDataset networkDataset)
        {
            return solver != null && networkDataset != null;
        }
    }

    /// <summary>What the product does in the desktop application: group layers, persisted choices, alias sets.</summary>
    public static partial class UtilitiesDesktop
    {
        internal const string PersistKey = BARegistryUtilities.ProductKey + @"\Persist";

        public static void SetPersistProperty(IApplication app, string name, object value)
        {
            BARegistryUtilities.SetValue(RegistryRoots.CurrentUser, PersistKey, name, Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        public static IApplication GetApplication()
        {
            return BAExtension.Instance.Application;
        }

        private static IEnumerable<ILayer> Layers(IApplication app)
        {
            var doc = app == null ? null : app.Document as ESRI.ArcGIS.ArcMapUI.IMxDocument;
            if (doc == null) yield break;
            for (int m = 0; m < doc.Maps.Count; m++)
            {
                var layers = doc.Maps.get_Item(m).get_Layers(null, true);
                for (var layer = layers.Next(); layer != null; layer = layers.Next())
                    yield return layer;
            }
        }

        public static bool IsGroupLayerExist(IApplication app, string name)
        {
            return !string.IsNullOrEmpty(name) && Layers(app).Any(l => l.Name == name);
        }

        public static void RenameGroupLayer(IApplication app, string oldName, string newName)
        {
            foreach (var layer in Layers(app).Where(l => l.Name == oldName).ToList())
                layer.Name = newName;
        }

        /// <summary>Renames the group layer of the analyses and keeps the new name.</summary>
        public static void RenameAnalysisGroupLayer(IApplication app, string name)
        {
            RenameGroupLayer(app, Utilities.GetPersistProperty(app, "GroupLayerName", "Current Extent of Map") as string, name);
            SetPersistProperty(app, "GroupLayerName", name);
        }

        /// <summary>The group layer of network barriers in the focus map; null when it is switched off or missing.</summary>
        public static ILayer GetBarrierLayer(IApplication app)
        {
            bool disabled;
            bool.TryParse(BAPropertiesUtilities.GetBAGlobalProperties().GetProperty("DisableNetworkBarriersGroupLayer") as string, out disabled);
            return disabled ? null : Layers(app).FirstOrDefault(l => l.Name == "Network Barriers");
        }

        /// <summary>Whether a layer's datum is checked against the map's, as the "EnableDatumCheck" property says.</summary>
        public static bool DatumCheckEnabled { get; private set; }

        public static void UpdateDatumCheck()
        {
            bool enabled;
            DatumCheckEnabled = bool.TryParse(BAPropertiesUtilities.GetBAGlobalProperties().GetProperty("EnableDatumCheck") as string, out enabled) && enabled;
        }

        /// <summary>The alias sets of the current data set: each "*.aliases" file in its data folders.</summary>
        public static string[] GetAlternativeAliasSetNames()
        {
            return DatasetUtilities.DemographyDataDirs.Where(Directory.Exists)
                .SelectMany(d => Directory.GetFiles(d, "*.aliases"))
                .Select(Path.GetFileNameWithoutExtension).Distinct().OrderBy(n => n).ToArray();
        }

        /// <summary>The alias set the aliases are taken from in this run.</summary>
        public static string CurrentAliasSet { get; private set; }

        public static void SwitchToAlternativeAliasSet(string name)
        {
            CurrentAliasSet = name;
        }
    }

    public partial class BAExtension
    {
        /// <summary>The application the extension was last handed.</summary>
        public IApplication Application { get; set; }
    }

    public partial class LicenseCheckerForRequiredLayers
    {
        public enum CheckResult
        {
            OK = 0,
            NeedFix = 1,
        }

        /// <summary>The result of the check of the default data layers; NeedFix makes the next run check again.</summary>
        public static CheckResult ResultOfDefaultCheck { get; set; }
    }

    /// <summary>An error whose message is meant for the user as it is, not as a failure.</summary>
    public partial class BAUserInfoException : BAException
    {
        /// <summary>The exception itself or the first inner one that is a user-info exception; null when none.</summary>
        public static BAUserInfoException GetFromException(Exception ex)
        {
            for (var e = ex; e != null; e = e.InnerException)
                if (e is BAUserInfoException) return (BAUserInfoException)e;
            return null;
        }
    }

    public static partial class MsgUtilities
    {
        public static void ShowUserInfoExceptionMessage(IntPtr owner, BAUserInfoException ex)
        {
            ShowMessage(ex.Message);
        }

        public static void ShowErrorDlg(int ownerHWnd, Exception ex)
        {
            ShowErrorDlg(ex);
        }

        public static void ShowMessage(IntPtr owner, string message, int type)
        {
            ShowMessage(message);
        }
    }

    /// <summary>The projection settings a data set's "Projections" task holds.</summary>
    public partial class ProjectionsTask
    {
        public partial class ProjectionInfo
        {
            public string DisplayName { get; set; }
        }

        public ProjectionsTask(IDSTask task)
        {
            if (task == null) throw new ArgumentNullException("task");
            SmallScaleProjectionInfo = new ProjectionInfo { DisplayName = task.SimpleProperties.GetValueByName("SmallScaleProjection") ?? "" };
        }

        public ProjectionInfo SmallScaleProjectionInfo { get; private set; }
    }
}
