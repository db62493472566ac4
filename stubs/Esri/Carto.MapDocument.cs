// Stand-in for the GIS host's map documents: a map document file is a text file, one line per layer of its map
// ("<layer name>|<folder of the layer's data>|<data set name>"), and the server connection data type.
using System.IO;
using System.Linq;
using ESRI.ArcGIS.Geodatabase;

namespace ESRI.ArcGIS.Carto
{
    public partial interface IMap
    {
        string Description { get; set; }
    }

    public partial class MapClass
    {
        public string Description { get; set; }
    }

    /// <summary>A map document: one map, saved to its file.</summary>
    public partial class MapDocumentClass
    {
        private string m_path;
        private IMap m_map;

        public string Comments { get; set; }

        public void New(string path)
        {
            m_path = path;
            m_map = new MapClass();
        }

        public IMap get_Map(int index) { return m_map; }

        public void Save(bool useRelativePaths, bool createThumbnail)
        {
            var lines = Enumerable.Range(0, m_map.LayerCount).Select(i => m_map.get_Layer(i)).OfType<IFeatureLayer>()
                .Select(l => l.Name + "|" + ((IDataset)l.FeatureClass).Workspace.PathName + "|" + ((IDataset)l.FeatureClass).Name);
            File.WriteAllLines(m_path, lines);
        }

        public void Close() { m_map = null; }

        /// <summary>The layers saved in a map document file: name, data folder and data set name of each.</summary>
        public static string[][] ReadLayers(string path)
        {
            return File.ReadAllLines(path).Where(l => l.Length > 0).Select(l => l.Split('|')).ToArray();
        }
    }
}

namespace ESRI.ArcGIS.Geoprocessing
{
    /// <summary>A connection to a server, by its name.</summary>
    public partial class DEServerConnectionTypeClass : GPDataTypeBase<GPStringClass> { public override string Name { get { return "DEServerConnection"; } } }
}
