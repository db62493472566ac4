// Stand-in for the desktop GIS host's application: the application object, its map document and maps, progress
// dialogs, the catalog's open dialog and network datasets (a ".nd" text file of "name,usage" attribute lines).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;

namespace ESRI.ArcGIS.esriSystem
{
    public enum esriUnits
    {
        esriUnknownUnits = 0,
        esriInches = 1,
        esriPoints = 2,
        esriFeet = 3,
        esriYards = 4,
        esriMiles = 5,
        esriNauticalMiles = 6,
        esriMillimeters = 7,
        esriCentimeters = 8,
        esriMeters = 9,
        esriKilometers = 10,
        esriDecimalDegrees = 11,
        esriDecimeters = 12,
    }

    /// <summary>The desktop product installed, as its registry settings are named.</summary>
    public static partial class ArcGIS
    {
        public static string Product { get { return "Desktop"; } }
    }
}

namespace ESRI.ArcGIS.Framework
{
    public partial interface IDocument { }

    public partial interface IApplication
    {
        IDocument Document { get; }
        int hWnd { get; }
        string Name { get; }
    }

    public partial interface AppRef : IApplication { }

    /// <summary>The running desktop application: its main window and its map document.</summary>
    public partial class AppRefClass : AppRef
    {
        public IDocument Document { get; set; } = new ESRI.ArcGIS.ArcMapUI.MxDocumentClass();
        public int hWnd { get; set; }
        public string Name { get { return "ArcMap"; } }
    }

    public partial interface IProgressDialog2
    {
        string Title { get; set; }
        void HideDialog();
    }

    public partial interface IProgressDialogFactory
    {
        IStepProgressor Create(ITrackCancel trackCancel, int hWnd);
    }

    /// <summary>A progress dialog: it keeps its title and position; shown and hidden with the run.</summary>
    public partial class ProgressDialogClass : StepProgressorClass, IProgressDialog2
    {
        public string Title { get; set; }
        public void HideDialog() { Hide(); }
    }

    public partial class ProgressDialogFactoryClass : IProgressDialogFactory
    {
        /// <summary>The dialog becomes the tracker's progressor.</summary>
        public IStepProgressor Create(ITrackCancel trackCancel, int hWnd)
        {
            var dialog = new ProgressDialogClass();
            if (trackCancel != null) trackCancel.Progressor = dialog;
            return dialog;
        }
    }
}

namespace ESRI.ArcGIS.Display
{
    public partial class CancelTrackerClass : TrackCancelClass { }
}

namespace ESRI.ArcGIS.Carto
{
    public partial interface IEnumLayer
    {
        ILayer Next();
        void Reset();
    }

    public partial interface IActiveView
    {
        void Refresh();
    }

    public partial interface IMap
    {
        string Name { get; set; }
        int LayerCount { get; }
        ILayer get_Layer(int index);
        void AddLayer(ILayer layer);
        IEnumLayer get_Layers(UID uid, bool recursive);
    }

    public partial interface IMaps
    {
        int Count { get; }
        IMap get_Item(int index);
    }

    public partial interface INetworkLayer
    {
        INetworkDataset NetworkDataset { get; }
    }

    /// <summary>A map: its layers in drawing order.</summary>
    public partial class MapClass : IMap, IActiveView
    {
        private readonly List<ILayer> m_layers = new List<ILayer>();
        public string Name { get; set; } = "Layers";
        public int LayerCount { get { return m_layers.Count; } }
        public ILayer get_Layer(int index) { return m_layers[index]; }
        public void AddLayer(ILayer layer) { m_layers.Insert(0, layer); }

        /// <summary>
        /// Every layer of the map: the stand-in knows no interface ids, so a uid does not narrow the list; callers
        /// check each layer's type.
        /// </summary>
        public IEnumLayer get_Layers(UID uid, bool recursive) { return new EnumLayer(m_layers.ToList()); }

        public int Refreshed { get; private set; }
        /// <summary>
        /// IActiveView.Refresh in ArcGIS redraws the view, but here it only adds one to Refreshed,
        /// a counter ArcGIS does not have, so a caller can see how many refreshes were asked for.
        /// </summary>
        public void Refresh() { Refreshed++; }

        private class EnumLayer : IEnumLayer
        {
            private readonly List<ILayer> m_items;
            private int m_next;
            public EnumLayer(List<ILayer> items) { m_items = items; }
            public ILayer Next() { return m_next < m_items.Count ? m_items[m_next++] : null; }
            public void Reset() { m_next = 0; }
        }
    }

    public partial class MapsClass : IMaps
    {
        public List<IMap> Items { get; } = new List<IMap>();
        public int Count { get { return Items.Count; } }
        public IMap get_Item(int index) { return Items[index]; }
    }
}

namespace ESRI.ArcGIS.ArcMapUI
{
    public partial interface IMxDocument : ESRI.ArcGIS.Framework.IDocument
    {
        IMap FocusMap { get; }
        IMaps Maps { get; }
        IActiveView ActiveView { get; }
    }

    /// <summary>A map document holding one map, the focus map.</summary>
    public partial class MxDocumentClass : IMxDocument
    {
        private readonly MapsClass m_maps = new MapsClass();

        public MxDocumentClass() { m_maps.Items.Add(new MapClass()); }

        public IMap FocusMap { get { return m_maps.Items[0]; } }
        public IMaps Maps { get { return m_maps; } }
        public IActiveView ActiveView { get { return (IActiveView)FocusMap; } }
    }
}

namespace ESRI.ArcGIS.Geodatabase
{
    public enum esriNetworkAttributeUsageType
    {
        esriNAUTCost = 0,
        esriNAUTDescriptor = 1,
        esriNAUTRestriction = 2,
        esriNAUTHierarchy = 3,
    }

    public partial interface INetworkAttribute
    {
        string Name { get; }
        esriNetworkAttributeUsageType UsageType { get; }
    }

    public partial interface INetworkDataset
    {
        int AttributeCount { get; }
        INetworkAttribute get_Attribute(int index);
    }

    /// <summary>A network dataset kept as a ".nd" text file, one "name,usage" line per attribute.</summary>
    public partial class NetworkDatasetClass : INetworkDataset
    {
        private class Attribute : INetworkAttribute
        {
            public string Name { get; set; }
            public esriNetworkAttributeUsageType UsageType { get; set; }
        }

        private readonly List<INetworkAttribute> m_attributes = new List<INetworkAttribute>();

        /// <summary>Null when the file is missing.</summary>
        public static INetworkDataset Open(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            var nd = new NetworkDatasetClass { Path = path };
            foreach (var line in File.ReadAllLines(path).Where(l => l.Contains(",")))
            {
                var parts = line.Split(',');
                nd.m_attributes.Add(new Attribute
                {
                    Name = parts[0].Trim(),
                    UsageType = (esriNetworkAttributeUsageType)Enum.Parse(typeof(esriNetworkAttributeUsageType), "esriNAUT" + parts[1].Trim(), true)
                });
            }
            return nd;
        }

        public int AttributeCount { get { return m_attributes.Count; } }
        public INetworkAttribute get_Attribute(int index) { return m_attributes[index]; }
    }
}

namespace ESRI.ArcGIS.Catalog
{
    public partial interface IGxObject
    {
        string FullName { get; }
    }

    public partial interface IEnumGxObject
    {
        IGxObject Next();
    }

    public partial interface IGxObjectFilter
    {
        string Name { get; }
        /// <summary>The file pattern of the objects the filter lets through.</summary>
        string Pattern { get; }
    }
}

namespace ESRI.ArcGIS.CatalogUI
{
    using ESRI.ArcGIS.Catalog;

    public partial interface IGxDialog
    {
        bool AllowMultiSelect { get; set; }
        string Title { get; set; }
        bool DoModalOpen(int parentHWnd, out IEnumGxObject selection);
    }

    public partial interface IGxObjectFilterCollection
    {
        void AddFilter(IGxObjectFilter filter, bool isDefault);
    }

    public partial class GxFilterNetworkDatasetsClass : IGxObjectFilter
    {
        public string Name { get { return "Network Datasets"; } }
        public string Pattern { get { return "*.nd"; } }
    }

    /// <summary>The catalog's open dialog: a file dialog filtered by the added filters.</summary>
    public partial class GxDialogClass : IGxDialog, IGxObjectFilterCollection
    {
        private readonly List<IGxObjectFilter> m_filters = new List<IGxObjectFilter>();

        public bool AllowMultiSelect { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// The isDefault flag is ignored here: the filters appear in the order they were added, so
        /// the first one added is the one shown first, unlike ArcGIS, which makes the filter
        /// flagged as default the selected one.
        /// </summary>
        public void AddFilter(IGxObjectFilter filter, bool isDefault) { m_filters.Add(filter); }

        /// <summary>
        /// The parentHWnd argument is ignored here, so the file dialog is not owned by that window
        /// as the ArcGIS dialog is.
        /// </summary>
        public bool DoModalOpen(int parentHWnd, out IEnumGxObject selection)
        {
            selection = null;
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = Title;
                dialog.Multiselect = AllowMultiSelect;
                dialog.Filter = string.Join("|", m_filters.Select(f => f.Name + "|" + f.Pattern));
                if (dialog.ShowDialog() != DialogResult.OK) return false;
                selection = new GxObjects(dialog.FileNames);
                return true;
            }
        }

        private class GxObjects : IEnumGxObject
        {
            private readonly Queue<string> m_paths;
            public GxObjects(IEnumerable<string> paths) { m_paths = new Queue<string>(paths); }
            public IGxObject Next() { return m_paths.Count == 0 ? null : new GxFile { FullName = m_paths.Dequeue() }; }
        }

        private class GxFile : IGxObject
        {
            public string FullName { get; set; }
        }
    }
}
