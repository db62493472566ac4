using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;
using BAInterfaces;
using BACommonInterfacesLib;

namespace dalraRa.Common
{
    /// <summary>
    /// A property set kept in one registry key under HKCU; a group of sub-properties is a subkey path under it.
    /// Values are kept as text: a value that is no string is written as its text in the current culture.
    /// </summary>
    public partial class RegistryPropertySet : dalraRa.BAInterfaces.IBA9PropertySet1
    {
        private readonly string m_key;
        private readonly IDictionary<string, string> m_defaults;

        /// <param name="defaults">Values the product installs with, given for properties not set yet.</param>
        public RegistryPropertySet(string key, IDictionary<string, string> defaults = null)
        {
            m_key = key;
            m_defaults = defaults;
        }

        private string KeyOf(string path)
        {
            return string.IsNullOrEmpty(path) ? m_key : m_key + "\\" + path;
        }

        public object GetProperty(string name)
        {
            return GetSubProperty(null, name);
        }

        public void SetProperty(string name, object value)
        {
            SetSubProperty(null, name, value);
        }

        public object GetSubProperty(string path, string name)
        {
            object value;
            using (var k = Registry.CurrentUser.OpenSubKey(KeyOf(path)))
                value = k == null ? null : k.GetValue(name);
            string installed;
            if (value == null && string.IsNullOrEmpty(path) && m_defaults != null && m_defaults.TryGetValue(name, out installed))
                return installed;
            return value;
        }

        /// <summary>A null value removes the property.</summary>
        public void SetSubProperty(string path, string name, object value)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(KeyOf(path)))
            {
                if (value == null)
                    k.DeleteValue(name, false);
                else
                    k.SetValue(name, value as string ?? Convert.ToString(value, CultureInfo.CurrentCulture));
            }
        }
    }

    /// <summary>The product's settings as property sets: global, of the current data set, of the demographic calculation.</summary>
    public static partial class BAPropertiesUtilities
    {
        /// <summary>Global properties the product is installed with, read as set until they are changed.</summary>
        private static readonly Dictionary<string, string> s_installedGlobals = new Dictionary<string, string>
        {
            { "UseGeneralizedData", "False" },
            { "EnableDatumCheck", "True" },
            { "DisableNetworkBarriersGroupLayer", "False" },
            { "ChartBarWidthType", "" },
            { "ShowStreetHierarchyWarning", "True" },
        };

        public static dalraRa.BAInterfaces.IBA9PropertySet GetBAGlobalProperties()
        {
            return new RegistryPropertySet(BARegistryUtilities.ProductKey + @"\Properties", s_installedGlobals);
        }

        /// <summary>The current data set's properties; null when no data set is chosen.</summary>
        public static esriBA.Common.Interfaces.IBA9PropertySet GetCurrentDatasetProperties()
        {
            var id = DatasetUtilities.CurrentDatasetID;
            return id == null ? null : (esriBA.Common.Interfaces.IBA9PropertySet)GetDatasetProperties(id);
        }

        public static IBA9PropertySet GetDatasetProperties(string datasetID)
        {
            return new RegistryPropertySet(BARegistryUtilities.ProductKey + @"\Datasets\" + datasetID);
        }

        /// <summary>
        /// The settings of the demographic calculation: the global properties, whose groups hold the settings of
        /// each hierarchy (for example "DemoCalcSettings\USA\CascadingTolerance").
        /// </summary>
        public static dalraRa.BAInterfaces.IBA9PropertySet1 GetDemoCalcSettings()
        {
            return (dalraRa.BAInterfaces.IBA9PropertySet1)GetBAGlobalProperties();
        }
    }

    /// <summary>A property set read by groups of names.</summary>
    public partial class BAPropertySetWrap
    {
        private readonly IBA9PropertySet m_set;

        public BAPropertySetWrap(IBA9PropertySet set)
        {
            m_set = set;
        }

        public static BAPropertySetWrap GlobalProperties
        {
            get { return new BAPropertySetWrap(BAPropertiesUtilities.GetBAGlobalProperties()); }
        }

        public static BAPropertySetWrap DatasetProperties
        {
            get { return new BAPropertySetWrap(BAPropertiesUtilities.GetCurrentDatasetProperties()); }
        }

        /// <summary>The named properties that are set, by name.</summary>
        public IDictionary<string, object> GetSubset(IEnumerable<string> names)
        {
            var subset = new Dictionary<string, object>();
            foreach (var name in names)
            {
                var value = m_set.GetProperty(name);
                if (value != null) subset[name] = value;
            }
            return subset;
        }
    }

    /// <summary>The product's extension of the desktop application: the current data set and the settings.</summary>
    public partial class BAExtension : IBAExtension, IBA9Properties
    {
        public static readonly BAExtension Instance = new BAExtension();

        public IDSDataset CurrentDataset { get { return DatasetUtilities.CurrentDataset; } }

        public IBA9PropertySet GlobalProperties { get { return BAPropertiesUtilities.GetBAGlobalProperties(); } }

        public IBA9PropertySet get_DatasetProperties(string datasetID)
        {
            return BAPropertiesUtilities.GetDatasetProperties(datasetID);
        }
    }

    public static partial class Utilities
    {
        public static object GetBAExtension()
        {
            return BAExtension.Instance;
        }

        /// <summary>The product's extension of the application (one per process).</summary>
        public static object GetBAExtension(ESRI.ArcGIS.Framework.IApplication app)
        {
            if (app != null) BAExtension.Instance.Application = app;
            return BAExtension.Instance;
        }
    }

    public static partial class BARegistryUtilities
    {
        public static void SetValue(RegistryRoots root, string key, string name, object value)
        {
            using (var k = Root(root).CreateSubKey(key))
                k.SetValue(name, value);
        }

        public static void SetGlobalProperty(string name, object value)
        {
            SetValue(RegistryRoots.CurrentUser, PropertiesKey, name, value);
        }

        public static void DeleteGlobalProperty(string name)
        {
            using (var k = Registry.CurrentUser.OpenSubKey(PropertiesKey, true))
                if (k != null) k.DeleteValue(name, false);
        }

        public static object GetDatasetProperty(string datasetID, string name)
        {
            return GetValue(RegistryRoots.CurrentUser, DatasetsKey + "\\" + datasetID, name);
        }

        public static void SetDatasetProperty(string datasetID, string name, object value)
        {
            SetValue(RegistryRoots.CurrentUser, DatasetsKey + "\\" + datasetID, name, value);
        }

        public static void DeleteDatasetProperty(string datasetID, string name)
        {
            using (var k = Registry.CurrentUser.OpenSubKey(DatasetsKey + "\\" + datasetID, true))
                if (k != null) k.DeleteValue(name, false);
        }
    }
}
