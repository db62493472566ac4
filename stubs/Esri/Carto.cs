// Stand-in for the desktop GIS host's mapping library: feature layers, layer files and renderers.
// A layer file is a small text file naming its data source, definition query and renderer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Carto
{
    public partial interface ILayer
    {
        string Name { get; set; }
        bool Visible { get; set; }
        bool Valid { get; }
        ISpatialReference SpatialReference { set; }
        IEnvelope AreaOfInterest { get; }
        double MinimumScale { get; set; }
        double MaximumScale { get; set; }
    }

    public partial interface ILayer2 : ILayer { }

    public partial interface ILayerGeneralProperties
    {
        string LayerDescription { get; set; }
    }

    public partial interface IFeatureLayer : ILayer
    {
        IFeatureClass FeatureClass { get; set; }
        string DataSourceType { get; set; }
        bool Selectable { get; set; }
        string DisplayField { get; set; }
        IFeatureCursor Search(IQueryFilter queryFilter, bool recycling);
    }

    public partial interface IFeatureLayer2 : IFeatureLayer
    {
        esriGeometryType ShapeType { get; }
    }

    public partial interface IFeatureRenderer { }

    public partial interface IGeoFeatureLayer : IFeatureLayer2
    {
        IFeatureRenderer Renderer { get; set; }
        IFeatureClass DisplayFeatureClass { get; }
        bool DisplayAnnotation { get; set; }
    }

    public partial interface IFeatureLayerDefinition
    {
        string DefinitionExpression { get; set; }
        ISelectionSet DefinitionSelectionSet { get; }
    }

    public partial interface IFeatureLayerDefinition2 : IFeatureLayerDefinition { }

    public enum esriSelectionResultEnum
    {
        esriSelectionResultNew = 0,
        esriSelectionResultAdd = 1,
        esriSelectionResultSubtract = 2,
        esriSelectionResultAnd = 3,
        esriSelectionResultXOR = 4,
    }

    public partial interface IFeatureSelection
    {
        ISelectionSet SelectionSet { get; set; }
        void Clear();
        void Add(IFeature feature);
        void SelectFeatures(IQueryFilter filter, esriSelectionResultEnum method, bool justOne);
        void SelectionChanged();
    }

    public partial interface IDisplayTable
    {
        ITable DisplayTable { get; }
        ICursor SearchDisplayTable(IQueryFilter pQueryFilter, bool recycling);
    }

    /// <summary>A feature class shown as a layer: a name, a definition query, a selection and a renderer.</summary>
    public partial class FeatureLayerClass : IGeoFeatureLayer, ILayer2, IFeatureLayerDefinition2, IFeatureSelection, IDataset, IGeoDataset,
        IDisplayTable, ILayerGeneralProperties
    {
        private IFeatureClass m_fc;
        private string m_name;
        private ISelectionSet m_selection;

        public string Name
        {
            get { return m_name ?? (m_fc == null ? "" : ((IDataset)m_fc).Name); }
            set { m_name = value; }
        }

        public bool Visible { get; set; } = true;
        public bool Valid { get { return m_fc != null; } }
        /// <summary>
        /// The setter ignores its value in this stub, so the layer always reports its feature
        /// class's spatial reference; in ArcObjects a layer keeps the spatial reference set on it
        /// and uses it for drawing.
        /// </summary>
        public ISpatialReference SpatialReference { get { return m_fc == null ? null : ((IGeoDataset)m_fc).SpatialReference; } set { } }
        public IEnvelope AreaOfInterest { get { return Extent; } }
        public double MinimumScale { get; set; }
        public double MaximumScale { get; set; }
        public IFeatureClass FeatureClass { get { return m_fc; } set { m_fc = value; m_selection = null; } }
        public string DataSourceType { get; set; }
        public bool Selectable { get; set; } = true;
        private string m_displayField;
        /// <summary>The field that names features: when not set, the first text field with NAME in its name, else the first text field.</summary>
        public string DisplayField
        {
            get
            {
                if (!string.IsNullOrEmpty(m_displayField) || m_fc == null) return m_displayField;
                var text = Enumerable.Range(0, m_fc.Fields.FieldCount).Select(m_fc.Fields.get_Field).Where(f => f.Type == esriFieldType.esriFieldTypeString).ToList();
                var named = text.FirstOrDefault(f => f.Name.IndexOf("NAME", StringComparison.OrdinalIgnoreCase) >= 0) ?? text.FirstOrDefault();
                return named == null ? m_fc.OIDFieldName : named.Name;
            }
            set { m_displayField = value; }
        }
        public esriGeometryType ShapeType { get { return m_fc == null ? esriGeometryType.esriGeometryNull : m_fc.ShapeType; } }
        public IFeatureRenderer Renderer { get; set; }
        public IFeatureClass DisplayFeatureClass { get { return m_fc; } }
        public bool DisplayAnnotation { get; set; }
        public string DefinitionExpression { get; set; } = "";
        public ISelectionSet DefinitionSelectionSet { get { return m_fc.Select(Definition(null), esriSelectionType.esriSelectionTypeIDSet, esriSelectionOption.esriSelectionOptionNormal, null); } }
        public string LayerDescription { get; set; }

        /// <summary>The filter combined with the layer's definition query.</summary>
        private IQueryFilter Definition(IQueryFilter filter)
        {
            if (string.IsNullOrWhiteSpace(DefinitionExpression)) return filter;
            var f = filter == null ? new QueryFilterClass() : (IQueryFilter)((IClone)filter).Clone();
            f.WhereClause = string.IsNullOrWhiteSpace(f.WhereClause) ? DefinitionExpression : "(" + DefinitionExpression + ") AND (" + f.WhereClause + ")";
            return f;
        }

        public IFeatureCursor Search(IQueryFilter queryFilter, bool recycling)
        {
            return m_fc.Search(Definition(queryFilter), recycling);
        }

        public ITable DisplayTable { get { return (ITable)m_fc; } }
        public ICursor SearchDisplayTable(IQueryFilter pQueryFilter, bool recycling) { return (ICursor)Search(pQueryFilter, recycling); }

        public ISelectionSet SelectionSet
        {
            get { return m_selection ?? (m_selection = m_fc.Select(null, esriSelectionType.esriSelectionTypeIDSet, esriSelectionOption.esriSelectionOptionEmpty, null)); }
            set { m_selection = value; }
        }

        public void Clear() { m_selection = null; }
        public void Add(IFeature feature) { SelectionSet.Add(feature.OID); }

        public void SelectFeatures(IQueryFilter filter, esriSelectionResultEnum method, bool justOne)
        {
            var found = m_fc.Select(Definition(filter), esriSelectionType.esriSelectionTypeIDSet,
                justOne ? esriSelectionOption.esriSelectionOptionOnlyOne : esriSelectionOption.esriSelectionOptionNormal, null);
            if (method == esriSelectionResultEnum.esriSelectionResultNew || m_selection == null) { m_selection = found; return; }
            esriSetOperation op;
            switch (method)
            {
                case esriSelectionResultEnum.esriSelectionResultSubtract: op = esriSetOperation.esriSetDifference; break;
                case esriSelectionResultEnum.esriSelectionResultAnd: op = esriSetOperation.esriSetIntersection; break;
                case esriSelectionResultEnum.esriSelectionResultXOR: op = esriSetOperation.esriSetSymDifference; break;
                default: op = esriSetOperation.esriSetUnion; break;
            }
            ISelectionSet result;
            m_selection.Combine(found, op, out result);
            m_selection = result;
        }

        /// <summary>
        /// Does nothing in this stub; in ArcObjects this call fires the layer's selection-changed
        /// event so that listeners such as the map can refresh.
        /// </summary>
        public void SelectionChanged() { }

        // the layer as a dataset: its feature class's
        private IDataset Ds { get { return (IDataset)m_fc; } }
        public string BrowseName { get { return Name; } set { } }
        public IWorkspace Workspace { get { return Ds.Workspace; } }
        public IName FullName { get { return Ds.FullName; } }
        public string Category { get { return Ds.Category; } }
        public esriDatasetType Type { get { return Ds.Type; } }
        public IPropertySet PropertySet { get { return Ds.PropertySet; } }
        public bool CanCopy() { return false; }
        public bool CanDelete() { return false; }
        public bool CanRename() { return false; }
        public IDataset Copy(string copyName, IWorkspace copyWorkspace) { return Ds.Copy(copyName, copyWorkspace); }
        public void Delete() { }
        public void Rename(string name) { Name = name; }
        public IEnvelope Extent { get { return m_fc == null ? new EnvelopeClass() : ((IGeoDataset)m_fc).Extent; } }
    }

    public partial interface ILayerFile
    {
        ILayer Layer { get; }
        string Filename { get; }
        void Open(string path);
        void New(string path);
        void ReplaceContents(ILayer layerContents);
        void Save();
        void SaveAs(string path);
        void Close();
        bool get_IsLayerFile(string path);
    }

    /// <summary>
    /// A .lyr file: "name=", "source=" (the catalog path of the feature class), "definition=", "selection="
    /// (row ids) and "renderer=" lines.
    /// </summary>
    public partial class LayerFileClass : ILayerFile
    {
        private ILayer m_layer;
        public ILayer Layer { get { return m_layer; } }
        public string Filename { get; private set; }

        public void Open(string path)
        {
            Filename = path;
            var props = File.ReadAllLines(path.Replace('\\', '/'))
                .Where(l => l.Contains("="))
                .ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));
            string v;
            var layer = new FeatureLayerClass();
            if (props.TryGetValue("source", out v)) layer.FeatureClass = DataStore.OpenPath(v);
            if (props.TryGetValue("name", out v)) layer.Name = v;
            if (props.TryGetValue("definition", out v)) layer.DefinitionExpression = v;
            if (props.TryGetValue("renderer", out v)) layer.Renderer = Renderers.FromText(v);
            if (props.TryGetValue("selection", out v) && v.Length > 0 && layer.FeatureClass != null)
                foreach (var id in v.Split(',')) layer.SelectionSet.Add(int.Parse(id));
            m_layer = layer;
        }

        public void New(string path) { Filename = path; m_layer = null; }
        public void ReplaceContents(ILayer layerContents) { m_layer = layerContents; }

        public void Save() { SaveAs(Filename); }

        public void SaveAs(string path)
        {
            Filename = path;
            var lines = new List<string> { "name=" + m_layer.Name };
            if (m_layer is FeatureLayerClass fl && fl.FeatureClass is GdbTable t)
            {
                // Saving the layer file here also writes the feature class's rows to disk; an
                // ArcObjects layer file stores only a reference to its data and leaves the data
                // itself untouched.
                t.Save();
                lines.Add("source=" + t.Path);
                lines.Add("definition=" + fl.DefinitionExpression);
                var sel = (GdbSelectionSet)fl.SelectionSet;
                lines.Add("selection=" + string.Join(",", sel.Ids));
                lines.Add("renderer=" + Renderers.ToText(fl.Renderer));
            }
            var file = path.Replace('\\', '/');
            var dir = Path.GetDirectoryName(file);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllLines(file, lines);
        }

        public void Close() { }
        public bool get_IsLayerFile(string path) { return File.Exists(path) && path.EndsWith(".lyr", StringComparison.OrdinalIgnoreCase); }
    }

    public partial interface ISimpleRenderer : IFeatureRenderer
    {
        ISymbol Symbol { get; set; }
        string Label { get; set; }
        string Description { get; set; }
    }

    public partial class SimpleRendererClass : ISimpleRenderer
    {
        public ISymbol Symbol { get; set; }
        public string Label { get; set; }
        public string Description { get; set; }
    }

    public partial interface IUniqueValueRenderer : IFeatureRenderer
    {
        int FieldCount { get; set; }
        string get_Field(int index);
        void set_Field(int index, string field);
        ISymbol DefaultSymbol { get; set; }
        bool UseDefaultSymbol { get; set; }
        string DefaultLabel { get; set; }
        int ValueCount { get; }
        string get_Value(int index);
        void AddValue(string value, string heading, ISymbol symbol);
        ISymbol get_Symbol(string value);
        void set_Symbol(string value, ISymbol symbol);
        string get_Label(string value);
        void set_Label(string value, string label);
        void RemoveAllValues();
        string FieldDelimiter { get; set; }
    }

    /// <summary>A symbol for each distinct value of a field.</summary>
    public partial class UniqueValueRendererClass : IUniqueValueRenderer
    {
        private readonly List<string> m_fields = new List<string>();
        private readonly List<string> m_values = new List<string>();
        private readonly Dictionary<string, ISymbol> m_symbols = new Dictionary<string, ISymbol>();
        private readonly Dictionary<string, string> m_labels = new Dictionary<string, string>();

        public int FieldCount { get { return m_fields.Count; } set { while (m_fields.Count < value) m_fields.Add(null); } }
        public string get_Field(int index) { return m_fields[index]; }
        public void set_Field(int index, string field) { FieldCount = Math.Max(FieldCount, index + 1); m_fields[index] = field; }
        public ISymbol DefaultSymbol { get; set; }
        public bool UseDefaultSymbol { get; set; }
        public string DefaultLabel { get; set; }
        public string FieldDelimiter { get; set; } = ",";
        public int ValueCount { get { return m_values.Count; } }
        public string get_Value(int index) { return m_values[index]; }

        /// <summary>
        /// The heading argument is ignored in this stub; in ArcObjects it names the legend group
        /// the value is listed under.
        /// </summary>
        public void AddValue(string value, string heading, ISymbol symbol)
        {
            if (!m_values.Contains(value)) m_values.Add(value);
            m_symbols[value] = symbol;
        }

        public ISymbol get_Symbol(string value) { ISymbol s; return m_symbols.TryGetValue(value, out s) ? s : DefaultSymbol; }
        public void set_Symbol(string value, ISymbol symbol) { m_symbols[value] = symbol; }
        public string get_Label(string value) { string s; return m_labels.TryGetValue(value, out s) ? s : value; }
        public void set_Label(string value, string label) { m_labels[value] = label; }
        public void RemoveAllValues() { m_values.Clear(); m_symbols.Clear(); m_labels.Clear(); }
    }

    /// <summary>Keeps a renderer's kind and field in a layer file.</summary>
    internal static partial class Renderers
    {
        public static string ToText(IFeatureRenderer r)
        {
            if (r is IUniqueValueRenderer u) return "unique:" + (u.FieldCount > 0 ? u.get_Field(0) : "") + ":" + string.Join("|", Enumerable.Range(0, u.ValueCount).Select(u.get_Value));
            if (r is ISimpleRenderer) return "simple";
            return r == null ? "" : r.GetType().Name;
        }

        public static IFeatureRenderer FromText(string text)
        {
            if (text.StartsWith("unique:"))
            {
                var p = text.Split(new[] { ':' }, 3);
                var u = new UniqueValueRendererClass();
                u.set_Field(0, p[1]);
                if (p.Length > 2 && p[2].Length > 0) foreach (var v in p[2].Split('|')) u.AddValue(v, "", null);
                return u;
            }
            if (text == "simple") return new SimpleRendererClass();
            return null;
        }
    }
}

namespace ESRI.ArcGIS.Display
{
    public partial interface ISymbol { }
    public partial interface IColor { int RGB { get; set; } bool NullColor { get; set; } int Transparency { get; set; } }
    public partial interface IRgbColor : IColor { int Red { get; set; } int Green { get; set; } int Blue { get; set; } }

    public partial class RgbColorClass : IRgbColor
    {
        public int Red { get; set; }
        public int Green { get; set; }
        public int Blue { get; set; }
        public int RGB { get { return Red | (Green << 8) | (Blue << 16); } set { Red = value & 255; Green = (value >> 8) & 255; Blue = (value >> 16) & 255; } }
        public bool NullColor { get; set; }
        public int Transparency { get; set; } = 255;
    }

    public partial interface IMarkerSymbol : ISymbol { double Size { get; set; } IColor Color { get; set; } double Angle { get; set; } }
    public partial interface IPictureMarkerSymbol : IMarkerSymbol { void CreateMarkerSymbolFromFile(esriIPictureType type, string filename); IColor BitmapTransparencyColor { get; set; } }
    public enum esriIPictureType { esriIPictureEMF = 0, esriIPictureBitmap = 1, esriIPictureGIF = 2, esriIPictureJPG = 3, esriIPicturePNG = 4 }

    /// <summary>A marker drawn from a picture file; the file must exist.</summary>
    public partial class PictureMarkerSymbol : IPictureMarkerSymbol
    {
        public string FileName { get; private set; }
        public double Size { get; set; } = 8;
        public IColor Color { get; set; }
        public double Angle { get; set; }
        public IColor BitmapTransparencyColor { get; set; }
        /// <summary>
        /// This stub only checks that the file exists and keeps its name: the picture type is
        /// ignored and no image is loaded, whereas ArcObjects reads the picture to draw the marker.
        /// </summary>
        public void CreateMarkerSymbolFromFile(esriIPictureType type, string filename)
        {
            if (!File.Exists(filename.Replace('\\', '/'))) throw new FileNotFoundException("Picture file not found", filename);
            FileName = filename;
        }
    }

    public partial class PictureMarkerSymbolClass : PictureMarkerSymbol { }

    public enum esriSimpleMarkerStyle { esriSMSCircle = 0, esriSMSSquare = 1, esriSMSCross = 2, esriSMSX = 3, esriSMSDiamond = 4 }
    public partial interface ISimpleMarkerSymbol : IMarkerSymbol { esriSimpleMarkerStyle Style { get; set; } bool Outline { get; set; } IColor OutlineColor { get; set; } double OutlineSize { get; set; } }

    public partial class SimpleMarkerSymbolClass : ISimpleMarkerSymbol
    {
        public double Size { get; set; } = 8;
        public IColor Color { get; set; }
        public double Angle { get; set; }
        public esriSimpleMarkerStyle Style { get; set; }
        public bool Outline { get; set; }
        public IColor OutlineColor { get; set; }
        public double OutlineSize { get; set; }
    }
}
