using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BDSLib;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace dalraRa.Common
{
    /// <summary>How the demographic calculation takes a polygon's values from a hierarchy's level.</summary>
    [Flags]
    public enum DemoCalcMethodSearchMode
    {
        BlockApportionAlways = 1,
        CentroidsInPolygonAlways = 2,
        Hybrid = 4,
        dmcmsmAll = BlockApportionAlways | CentroidsInPolygonAlways | Hybrid,
    }

    /// <summary>
    /// The demographic-calculation settings a dialog or tool works with: for each hierarchy (by name) the cascading
    /// tolerances (by level ID: the smallest analysis area or distance at which the level is used) and their units.
    /// </summary>
    public partial class DemoCalcSettings
    {
        public Dictionary<string, Dictionary<string, double>> CascadingTolerances { get; } = new Dictionary<string, Dictionary<string, double>>();
        public Dictionary<string, esriUnits> CascadingToleranceUnits { get; } = new Dictionary<string, esriUnits>();
    }

    /// <summary>
    /// The indexes the demographic calculation uses for a hierarchy or a custom polygon layer: a file beside the data
    /// (".idx") listing what was indexed.
    /// </summary>
    public static partial class DemoCalcIndexManager
    {
        private static string IndexOf(IBDSHierarchy hierarchy)
        {
            var file = hierarchy == null ? null : ((IBDSHierarchyFile)hierarchy).FileName;
            return file == null ? null : file + ".idx";
        }

        private static string IndexOf(IFeatureClass fc)
        {
            var ds = fc as IDataset;
            return ds == null ? null : Path.Combine(ds.Workspace.PathName, ds.Name + ".idx");
        }

        public static bool IndexExists(IBDSHierarchy hierarchy)
        {
            var index = IndexOf(hierarchy);
            return index != null && File.Exists(index);
        }

        public static bool IndexExists(IFeatureClass fc)
        {
            var index = IndexOf(fc);
            return index != null && File.Exists(index);
        }

        /// <summary>A custom layer can be indexed when it holds polygons.</summary>
        public static bool CanBuildIndex(IFeatureClass fc)
        {
            return fc != null && fc.ShapeType == esriGeometryType.esriGeometryPolygon;
        }

        /// <summary>A hierarchy can be indexed when it has levels; otherwise the reason.</summary>
        public static bool CheckHierarchy(IBDSHierarchy hierarchy, out string reason)
        {
            reason = null;
            if (hierarchy != null && hierarchy.LevelCount > 0) return true;
            reason = RMW.GetStr("IDS_HIERARCHY_HAS_NO_LEVELS", typeof(DemoCalcIndexManager));
            return false;
        }

        public static void BuildIndex(IBDSHierarchy hierarchy, ITrackCancel trackCancel)
        {
            File.WriteAllLines(IndexOf(hierarchy), Enumerable.Range(0, hierarchy.LevelCount).Select(i => hierarchy.get_Level(i).ID));
        }

        /// <summary>The index lists the layer's feature IDs.</summary>
        public static void BuildIndexForCustomBDS(IFeatureClass fc, ITrackCancel trackCancel)
        {
            var ids = new List<string>();
            var cursor = fc.Search(null, false);
            for (var f = cursor.NextFeature(); f != null; f = cursor.NextFeature())
            {
                if (trackCancel != null && !trackCancel.Continue()) return;
                ids.Add(f.OID.ToString());
            }
            File.WriteAllLines(IndexOf(fc), ids);
        }
    }

    public static partial class Utilities
    {
        /// <summary>True for a feature layer whose data is a business data layer.</summary>
        public static bool IsLayerBDS(ILayer layer)
        {
            var fl = layer as IFeatureLayer;
            return fl != null && IsFeatureClassBDS(fl.FeatureClass);
        }

        public static IBDSReader GetBDSReader(ILayer layer)
        {
            var fl = layer as IFeatureLayer;
            return fl == null ? null : GetBDSReader(fl.FeatureClass);
        }
    }

    /// <summary>Message boxes of the product, by the codes of the system's message box.</summary>
    public static partial class Win32
    {
        public const int MB_OK = 0, MB_YESNOCANCEL = 3, MB_YESNO = 4;
        public const int IDOK = 1, IDCANCEL = 2, IDYES = 6, IDNO = 7;

        public static int MessageBox(IntPtr owner, string text, string caption, int type)
        {
            var buttons = type == MB_YESNOCANCEL ? MessageBoxButtons.YesNoCancel : type == MB_YESNO ? MessageBoxButtons.YesNo : MessageBoxButtons.OK;
            switch (System.Windows.Forms.MessageBox.Show(Control.FromHandle(owner), text, caption, buttons))
            {
                case DialogResult.Yes: return IDYES;
                case DialogResult.No: return IDNO;
                case DialogResult.Cancel: return IDCANCEL;
                default: return IDOK;
            }
        }
    }

    /// <summary>A reference to a demographic data source, as text: the path of its .bds file.</summary>
    public partial class DesktopBdsReference
    {
        public string Text { get; set; }
        public string BdsFile { get { return Text != null && Text.EndsWith(".bds", StringComparison.OrdinalIgnoreCase) ? Text : null; } }
    }

    /// <summary>The demographic data sources of the desktop.</summary>
    public partial class DesktopBdsService
    {
        /// <summary>
        /// The current data set's data source: its "DefaultBds" property, else the first .bds file in its data folders.
        /// </summary>
        public System.Threading.Tasks.Task<DesktopBdsReference> GetDefaultBds()
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                var named = BARegistryUtilities.GetDatasetProperty("DefaultBds") as string;
                var file = !string.IsNullOrEmpty(named) ? named : DatasetUtilities.DemographyDataDirs.Where(Directory.Exists)
                    .Select(d => Directory.EnumerateFiles(d, "*.bds", SearchOption.AllDirectories).FirstOrDefault())
                    .FirstOrDefault(f => f != null);
                return new DesktopBdsReference { Text = file };
            });
        }
    }
}
