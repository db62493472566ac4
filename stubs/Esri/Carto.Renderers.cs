// Stand-in for the desktop GIS host's renderers (class breaks, unique values, dot density, charts), their legends and the layer's renderer property page: plain objects that hold what is set.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.esriSystem;

namespace ESRI.ArcGIS.Carto
{
    public enum esriDataNormalization
    {
        esriNormalizeByField = 0,
        esriNormalizeByLog = 1,
        esriNormalizeByPercentOfTotal = 2,
        esriNormalizeByArea = 3,
        esriNormalizeByNothing = 4,
    }

    public partial interface IDataNormalization
    {
        string NormalizationField { get; set; }
        esriDataNormalization NormalizationType { get; set; }
    }

    public partial interface ILegendGroup
    {
        string Heading { get; set; }
    }

    public partial class LegendGroupClass : ILegendGroup
    {
        public string Heading { get; set; }
    }

    public partial interface ILegendInfo
    {
        int LegendGroupCount { get; }
        ILegendGroup get_LegendGroup(int index);
        bool SymbolsAreGraduated { get; set; }
    }

    /// <summary>A renderer's legend: one group with its heading.</summary>
    public abstract partial class LegendRendererBase : ILegendInfo
    {
        private readonly LegendGroupClass m_group = new LegendGroupClass();
        /// <summary>
        /// Every renderer here reports exactly one legend group, and get_LegendGroup returns it for
        /// any index. In ArcObjects a unique value renderer has one group for each heading its
        /// values are added under, so its count can be more than one.
        /// </summary>
        public int LegendGroupCount { get { return 1; } }
        public ILegendGroup get_LegendGroup(int index) { return m_group; }
        public bool SymbolsAreGraduated { get; set; }
    }

    public partial interface IGeoFeatureLayer
    {
        UID RendererPropertyPageClassID { get; set; }
    }

    public partial class FeatureLayerClass
    {
        public UID RendererPropertyPageClassID { get; set; }
    }

    public partial interface IClassBreaksRenderer : IFeatureRenderer
    {
        string Field { get; set; }
        string NormField { get; set; }
        int BreakCount { get; set; }
        double MinimumBreak { get; set; }
        double get_Break(int index);
        void set_Break(int index, double value);
        ISymbol get_Symbol(int index);
        void set_Symbol(int index, ISymbol symbol);
        string get_Label(int index);
        void set_Label(int index, string label);
    }

    public partial interface IClassBreaksUIProperties
    {
        string ColorRamp { get; set; }
        double get_LowBreak(int index);
        void set_LowBreak(int index, double value);
        bool ShowClassGaps { get; set; }
    }

    /// <summary>Classes of a numeric field: the minimum, the upper break of each class, its symbol and label.</summary>
    public partial class ClassBreaksRenderer : LegendRendererBase, IClassBreaksRenderer, IClassBreaksUIProperties, IDataNormalization
    {
        private double[] m_breaks = new double[0];
        private double[] m_lowBreaks = new double[0];
        private ISymbol[] m_symbols = new ISymbol[0];
        private string[] m_labels = new string[0];

        public string Field { get; set; }
        public string NormField { get; set; }
        public double MinimumBreak { get; set; }
        public string ColorRamp { get; set; }
        public bool ShowClassGaps { get; set; }
        public string NormalizationField { get; set; }
        public esriDataNormalization NormalizationType { get; set; } = esriDataNormalization.esriNormalizeByNothing;

        public int BreakCount
        {
            get { return m_breaks.Length; }
            set
            {
                Array.Resize(ref m_breaks, value);
                Array.Resize(ref m_lowBreaks, value);
                Array.Resize(ref m_symbols, value);
                Array.Resize(ref m_labels, value);
            }
        }

        public double get_Break(int index) { return m_breaks[index]; }
        public void set_Break(int index, double value) { m_breaks[index] = value; }
        public ISymbol get_Symbol(int index) { return m_symbols[index]; }
        public void set_Symbol(int index, ISymbol symbol) { m_symbols[index] = Symbols.Copy(symbol); }
        public string get_Label(int index) { return m_labels[index]; }
        public void set_Label(int index, string label) { m_labels[index] = label; }
        public double get_LowBreak(int index) { return m_lowBreaks[index]; }
        public void set_LowBreak(int index, double value) { m_lowBreaks[index] = value; }
    }

    public partial class ClassBreaksRendererClass : ClassBreaksRenderer { }

    public partial interface IUniqueValueRenderer
    {
        string ColorScheme { get; set; }
        bool get_FieldType(int index);
        void set_FieldType(int index, bool isString);
    }

    public partial class UniqueValueRendererClass : LegendRendererBase
    {
        private readonly Dictionary<int, bool> m_fieldTypes = new Dictionary<int, bool>();
        public string ColorScheme { get; set; }
        public bool get_FieldType(int index) { bool s; return m_fieldTypes.TryGetValue(index, out s) && s; }
        public void set_FieldType(int index, bool isString) { m_fieldTypes[index] = isString; }
    }

    public partial interface IRendererFields
    {
        int FieldCount { get; }
        string get_Field(int index);
        string get_FieldAlias(int index);
        void set_FieldAlias(int index, string alias);
        void AddField(string name, string alias);
        void ClearFields();
    }

    /// <summary>The fields a renderer draws, each with its alias.</summary>
    public abstract partial class FieldsRendererBase : LegendRendererBase, IRendererFields
    {
        private readonly List<string> m_fields = new List<string>();
        private readonly List<string> m_aliases = new List<string>();
        public int FieldCount { get { return m_fields.Count; } }
        public string get_Field(int index) { return m_fields[index]; }
        public string get_FieldAlias(int index) { return m_aliases[index]; }
        public void set_FieldAlias(int index, string alias) { m_aliases[index] = alias; }
        public void AddField(string name, string alias) { m_fields.Add(name); m_aliases.Add(alias); }
        public void ClearFields() { m_fields.Clear(); m_aliases.Clear(); }
        /// <summary>The legend is built by the host when it draws; here it only says it was asked.</summary>
        public bool LegendCreated { get; private set; }
        public void CreateLegend() { LegendCreated = true; }
    }

    public partial interface IDotDensityRenderer : IFeatureRenderer
    {
        IDotDensityFillSymbol DotDensitySymbol { get; set; }
        bool MaintainSize { get; set; }
        double DotValue { get; set; }
        void CreateLegend();
    }

    /// <summary>Dots in each polygon, one dot for DotValue of the field.</summary>
    public partial class DotDensityRendererClass : FieldsRendererBase, IDotDensityRenderer
    {
        public IDotDensityFillSymbol DotDensitySymbol { get; set; }
        public bool MaintainSize { get; set; }
        public double DotValue { get; set; }
    }

    public partial interface IChartRenderer : IFeatureRenderer
    {
        IChartSymbol ChartSymbol { get; set; }
        ISymbol BaseSymbol { get; set; }
        bool UseOverposter { get; set; }
        string ColorScheme { get; set; }
        void CreateLegend();
    }

    /// <summary>A chart symbol on each feature drawing its fields' values.</summary>
    public partial class ChartRendererClass : FieldsRendererBase, IChartRenderer
    {
        public IChartSymbol ChartSymbol { get; set; }
        public ISymbol BaseSymbol { get; set; }
        public bool UseOverposter { get; set; } = true;
        public string ColorScheme { get; set; }
    }

    /// <summary>The renderer of a layer in plain words: its kind, field(s) and classes or values.</summary>
    public static partial class RendererText
    {
        public static string Describe(IFeatureRenderer renderer)
        {
            var ci = CultureInfo.InvariantCulture;
            if (renderer == null) return "none";
            if (renderer is IClassBreaksRenderer cb)
            {
                var norm = string.IsNullOrEmpty(((IDataNormalization)cb).NormalizationField) ? "" : " / " + ((IDataNormalization)cb).NormalizationField;
                var classes = Enumerable.Range(0, cb.BreakCount).Select(i => "[" + cb.get_Label(i) + "] " + Symbols.Describe(cb.get_Symbol(i)));
                return "class breaks, field " + cb.Field + norm + ", minimum " + cb.MinimumBreak.ToString(ci) + ", breaks "
                    + string.Join(" ", Enumerable.Range(0, cb.BreakCount).Select(i => cb.get_Break(i).ToString(ci))) + ": " + string.Join("; ", classes);
            }
            if (renderer is IUniqueValueRenderer u)
                return "unique values, field " + (u.FieldCount > 0 ? u.get_Field(0) : "") + ", color scheme " + u.ColorScheme + ": "
                    + string.Join("; ", Enumerable.Range(0, u.ValueCount).Select(i => u.get_Value(i) + " " + Symbols.Describe(u.get_Symbol(u.get_Value(i)))));
            if (renderer is IDotDensityRenderer d)
                return "dot density, field " + string.Join(",", Fields((IRendererFields)d)) + ", dot value " + d.DotValue.ToString(ci)
                    + ", " + Symbols.Describe((ISymbol)d.DotDensitySymbol);
            if (renderer is IChartRenderer c)
                return "chart, fields " + string.Join(",", Fields((IRendererFields)c)) + ", " + Symbols.Describe((ISymbol)c.ChartSymbol);
            if (renderer is ISimpleRenderer s) return "simple, " + Symbols.Describe(s.Symbol);
            return renderer.GetType().Name;
        }

        private static IEnumerable<string> Fields(IRendererFields f)
        {
            return Enumerable.Range(0, f.FieldCount).Select(f.get_Field);
        }
    }
}
