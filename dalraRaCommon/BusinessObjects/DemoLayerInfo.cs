/*
 * Builds, for each field of a business data layer, the summarization that field uses, and
 * accumulates values under those summarizations. Init2 takes a field's summarization from the
 * layer's reader when the reader knows the name, and otherwise makes a SUM of the field.
 * BADemoCalcSummary.Init then sets each summarization's value to 0. AddValue folds values in: a
 * weighted sum for SUM, and a running weighted mean for any other type, keeping the weight so far
 * for each name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BACommonInterfacesLib;
using BDSLib;
using dalraRa.Common;
using ESRI.ArcGIS.Geodatabase;

namespace BABusinessObjectsLib
{
    /// <summary>The summarizations of the fields wanted of a business data layer.</summary>
    public partial interface IBADemoLayerInfo2
    {
        void Init2(IFields fields, IFeatureClass featureClass, IDSDataset dataset, IDataQuery dataQuery);
        int SummarizationCount { get; }
        BDSSummarization get_Summarization(int index);
        BDSSummarization get_SummarizationByName(string name);
    }

    public partial interface BADemoLayerInfo : IBADemoLayerInfo2 { }

    /// <summary>
    /// A field the layer describes takes the layer's summarization; any other field sums, as in
    /// <see cref="BADemoCalcMethodLocalClass"/>.
    /// </summary>
    public partial class BADemoLayerInfoClass : BADemoLayerInfo
    {
        /// <summary>
        /// One entry per field, in the order of the fields passed to Init2; Init2 clears it and
        /// fills it again on each call.
        /// </summary>
        private readonly List<IBDSSummarization> m_sums = new List<IBDSSummarization>();

        public void Init2(IFields fields, IFeatureClass featureClass, IDSDataset dataset, IDataQuery dataQuery)
        {
            m_sums.Clear();
            IBDSReader reader = Utilities.GetBDSReader(featureClass);
            for (int i = 0; i < fields.FieldCount; i++)
            {
                string name = fields.get_Field(i).Name;
                // With no reader, or with a name the reader does not find, the index is -1 and the
                // field falls back to a SUM named after itself.
                int index = reader == null ? -1 : reader.Summarizations.FindSummarization(name);
                m_sums.Add(index >= 0 ? reader.Summarizations.GetSum(index)
                    : new BDSSummarizationClass { Name = name, Alias = name, FieldName = name, SummaryType = "SUM" });
            }
        }

        public int SummarizationCount { get { return m_sums.Count; } }
        public BDSSummarization get_Summarization(int index) { return m_sums[index]; }

        public BDSSummarization get_SummarizationByName(string name)
        {
            return m_sums.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    public partial class BADemoCalcSummaryClass : BADemoCalcSummary { }

    public partial class BADemoCalcSummary
    {
        /// <summary>
        /// Total weight added so far for each summarization name, compared case-insensitively; only
        /// non-SUM types use it, and Init clears it together with Values.
        /// </summary>
        private readonly Dictionary<string, double> m_weights = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Starts the summary of the layer's summarizations, each at 0.</summary>
        public void Init(BADemoLayerInfo info)
        {
            Values.Clear();
            m_weights.Clear();
            for (int i = 0; i < info.SummarizationCount; i++)
                Values[((IBDSSummarization)info.get_Summarization(i)).Name] = 0.0;
        }

        /// <summary>Adds a value with its weight: a sum adds value times weight, an average takes the weighted mean.</summary>
        public void AddValue(BDSSummarization summarization, double value, double weight)
        {
            var s = (IBDSSummarization)summarization;
            // A null value reads as 0, so the first value added starts from zero.
            double old = Convert.ToDouble(get_Value(s.Name) ?? 0.0, CultureInfo.InvariantCulture);
            if (s.SummaryType == "SUM")
            {
                Values[s.Name] = old + value * weight;
                return;
            }
            double w;
            m_weights.TryGetValue(s.Name, out w);
            m_weights[s.Name] = w + weight;
            // Running weighted mean: with 10 from weight 2 already held, adding 20 with weight 3
            // gives (10*2 + 20*3) / 5 = 16; a total weight of 0 stores 0 instead of dividing.
            Values[s.Name] = w + weight == 0 ? 0 : (old * w + value * weight) / (w + weight);
        }
    }
}
