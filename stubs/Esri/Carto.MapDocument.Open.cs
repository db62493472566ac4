// Stand-in for the GIS host's opening of a map document file (the text file of Carto.MapDocument.cs): its layers are
// opened from their data, a relative data folder taken from the document's folder; "save as" writes a copy.
using System;
using System.IO;
using System.Linq;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.Geodatabase;

namespace ESRI.ArcGIS.Carto
{
    public partial interface IDocumentInfo2
    {
        string Comments { get; set; }
    }

    public partial class MapDocumentClass : IDocumentInfo2
    {
        /// <summary>Opens the document's map with a feature layer for each layer line, in the document's order.</summary>
        public void Open(string path, string password = "")
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            var map = new MapClass { Name = Path.GetFileNameWithoutExtension(path) };
            foreach (var line in Enumerable.Reverse(ReadLayers(path)))
            {
                if (line.Length < 3) throw new FormatException("Not a map document layer: " + string.Join("|", line));
                var folder = Path.GetFullPath(Path.Combine(dir, line[1]));
                var factory = folder.EndsWith(".gdb", StringComparison.OrdinalIgnoreCase)
                    ? (IWorkspaceFactory)new FileGDBWorkspaceFactoryClass() : new ShapefileWorkspaceFactoryClass();
                var fc = ((IFeatureWorkspace)factory.OpenFromFile(folder, 0)).OpenFeatureClass(line[2]);
                map.AddLayer(new FeatureLayerClass { FeatureClass = fc, Name = line[0] });
            }
            m_path = path;
            m_map = map;
        }

        /// <summary>Writes the document to another file, which it is from then on.</summary>
        public void SaveAs(string path, bool useRelativePaths, bool createThumbnail)
        {
            m_path = path;
            Save(useRelativePaths, createThumbnail);
        }
    }
}
