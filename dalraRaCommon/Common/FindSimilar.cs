using System;
using System.Collections.Generic;
using System.Linq;
using BABusinessObjectsLib;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;

namespace dalraRa.Common
{
    /// <summary>Where a variable of find similar comes from.</summary>
    public enum enumLayerType
    {
        /// <summary>A field of the target (input) layer.</summary>
        DataLayer,
        /// <summary>A demographic variable summarized in each site's area.</summary>
        DemoLayer,
    }

    /// <summary>One variable chosen for find similar.</summary>
    public partial class FSFields
    {
        public const string ANALYSIS_DATA_LAYER = "Analysis Data Layer";
        public const string TARGET_LAYER = "Target Layer";

        public string Name { get; set; }
        public string Alias { get; set; }
        /// <summary>The layer named in the variable's row.</summary>
        public string Category { get; set; }
        public string DisplayName { get; set; }
        public bool IsDemoField { get; set; }
        public enumLayerType LayerType { get; set; }
        /// <summary>The field index in its layer (-2: a summarization of the analysis data layer).</summary>
        public int FieldOrSumIndex { get; set; } = -1;
        /// <summary>The index of the matching field in a separate master site layer.</summary>
        public int FieldIndexMasterSite { get; set; } = -1;
        /// <summary>The percentage of the conventional matching.</summary>
        public double Prc { get; set; }

        /// <summary>The key of the variable among the chosen ones: its name, as the output has one field a name.</summary>
        public string GetKey() { return Name; }

        public string LayerTypeToString()
        {
            return LayerType == enumLayerType.DataLayer ? TARGET_LAYER : ANALYSIS_DATA_LAYER;
        }
    }

    /// <summary>A field of the input layer and the field of a master site layer it matches.</summary>
    public partial class FieldsPair
    {
        public string LeftField { get; set; }
        public string RightField { get; set; }
    }

    /// <summary>
    /// The field map of find similar between the input layer (left) and a master site layer
    /// (right): one pair a line (or separated by ';'), the two names separated by ',', '=' or spaces.
    /// </summary>
    public partial class FSFieldsMap
    {
        private readonly List<FieldsPair> m_pairs = new List<FieldsPair>();

        public FieldsPair this[int index] { get { return m_pairs[index]; } }

        public int Count { get { return m_pairs.Count; } }

        public void SetAsText(string text)
        {
            m_pairs.Clear();
            foreach (string line in text.Split(new[] { '\r', '\n', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] names = line.Split(new[] { ',', '=', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (names.Length == 2)
                    m_pairs.Add(new FieldsPair { LeftField = names[0], RightField = names[1] });
            }
        }

        /// <summary>The index of the pair whose input field is the name given (ignoring case), or -1.</summary>
        public int FindByLeftField(string name)
        {
            return m_pairs.FindIndex(p => string.Equals(p.LeftField, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    public static partial class FindSimilarUtilities
    {
        /// <summary>
        /// The OIDs and names of a layer's features (those of the filter, else all), in the order
        /// of the layer; the name field is the one the layer's metadata names, else its first text
        /// field, else its OID field.
        /// </summary>
        public static void GetIDs(IFeatureLayer layer, IQueryFilter filter, ref Queue<string> oids, ref Queue<string> ids, out string nameFieldName)
        {
            nameFieldName = null;
            if (layer == null || layer.FeatureClass == null)
                return;
            IFeatureClass fc = layer.FeatureClass;
            string metadataName = new MetadataValues(fc).NameField;
            int nameIndex = string.IsNullOrEmpty(metadataName) ? -1 : fc.FindField(metadataName);
            if (nameIndex < 0 || fc.Fields.get_Field(nameIndex).Type != esriFieldType.esriFieldTypeString)
            {
                nameIndex = -1;
                for (int i = 0; i < fc.Fields.FieldCount && nameIndex < 0; i++)
                    if (fc.Fields.get_Field(i).Type == esriFieldType.esriFieldTypeString)
                        nameIndex = i;
            }
            if (nameIndex < 0)
                nameIndex = fc.FindField(fc.OIDFieldName);
            nameFieldName = fc.Fields.get_Field(nameIndex).Name;

            oids = new Queue<string>();
            ids = new Queue<string>();
            IFeatureCursor cursor = layer.Search(filter, false);
            IFeature feature;
            while ((feature = cursor.NextFeature()) != null)
            {
                oids.Enqueue(feature.OID.ToString());
                ids.Enqueue(Convert.ToString(feature.get_Value(nameIndex)));
            }
        }
    }

    public static partial class DBUtilities
    {
        /// <summary>False for the fields the geodatabase keeps itself: the OID, the shape, its length and area.</summary>
        public static bool IsFieldNonSystem(IField field)
        {
            if (field.Type == esriFieldType.esriFieldTypeOID || field.Type == esriFieldType.esriFieldTypeGeometry)
                return false;
            string name = field.Name.ToUpperInvariant();
            return name != "SHAPE_LENGTH" && name != "SHAPE_AREA" && name != "SHAPE_LEN";
        }
    }

    public static partial class RendererUtilities
    {
        /// <summary>
        /// The sites of find similar by their rank (the field at the index): one fill for each of
        /// the classes, the most similar darkest.
        /// </summary>
        public static IFeatureRenderer GetFindSimilarRenderer(IGeoFeatureLayer layer, int index, int classCount)
        {
            string field = layer.FeatureClass.Fields.get_Field(index).Name;
            var renderer = new UniqueValueRendererClass();
            renderer.set_Field(0, field);
            renderer.UseDefaultSymbol = true;
            renderer.DefaultSymbol = new SimpleFillSymbolClass { Color = new RgbColorClass { Red = 255, Green = 255, Blue = 255 } };
            for (int rank = 1; rank <= classCount; rank++)
            {
                int shade = classCount > 1 ? 200 * (rank - 1) / (classCount - 1) : 0;
                string value = rank.ToString();
                renderer.AddValue(value, field, new SimpleFillSymbolClass { Color = new RgbColorClass { Red = shade, Green = 100 + shade / 2, Blue = 255 } });
                renderer.set_Label(value, value);
            }
            return renderer;
        }
    }

    public static partial class ProgressorUtilities
    {
        /// <summary>The tracker of a phase of the run (from and to in percent of the whole): here the run's own.</summary>
        public static ITrackCancel StartPhase(ITrackCancel trackCancel, int fromPercent, int toPercent)
        {
            return trackCancel;
        }
    }

    public static partial class Utilities
    {
        /// <summary>The index of the named value among a summary's values, or -1.</summary>
        public static int FindSummarizationIdx(IBADemoCalcSummary summary, string name)
        {
            var values = (summary as dalraRa.ReportingRuntime.SimpleDemoCalcSummary)?.Values ?? (summary as BADemoCalcSummary)?.Values;
            return values == null ? -1 : values.Keys.ToList().FindIndex(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
