using System;
using System.Collections.Generic;
using System.Linq;
using BDSLib;
using dalraRa.Common;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace BABusinessObjectsLib
{
    public partial interface IBADemoCalcMethodGE
    {
        /// <summary>The most areas one call of CalculateGeoms takes.</summary>
        int MaxFeaturesCount { get; }
    }

    public partial interface IBADemoCalcSummary
    {
        /// <summary>The value at the index among the summary's values.</summary>
        object GetValueByIndex(int index);
    }

    public partial class BADemoCalcSummary
    {
        public object GetValueByIndex(int index) { return Values.Values.ElementAt(index); }
    }

    /// <summary>The data source of a demographic calculation as the local method takes it.</summary>
    public partial interface BADemoCalcDataSource : IBADemoCalcDataSource { }

    public partial class BADemoCalcDataSourceClass : BADemoCalcDataSource { }

    public partial interface IBADemoCalcMethodLocal
    {
        void Init(BADemoCalcDataSource dataSource, IPropertySet demoCalcSettings, object trackCancel);
    }

    /// <summary>
    /// Calculates the fields of a data source (an analysis data layer and the fields wanted of it) in
    /// areas by block apportionment over the layer: a field that is a summarization of the layer
    /// adds or averages as it says, any other field adds.
    /// </summary>
    public partial class BADemoCalcMethodLocalClass : IBADemoCalcMethodGE, IBADemoCalcMethodLocal
    {
        private BAApportionmentDemoCalcMethod m_method;

        public int MaxFeaturesCount { get { return short.MaxValue; } }

        public void Init(BADemoCalcDataSource dataSource, IPropertySet demoCalcSettings, object trackCancel)
        {
            var source = (BADemoCalcDataSourceClass)dataSource;
            IBDSReader reader = Utilities.GetBDSReader(source.FeatureClass);
            var sums = new List<IBDSSummarization>();
            for (int i = 0; i < source.Fields.FieldCount; i++)
            {
                string name = source.Fields.get_Field(i).Name;
                int index = reader == null ? -1 : reader.Summarizations.FindSummarization(name);
                sums.Add(index >= 0 ? reader.Summarizations.GetSum(index)
                    : new BDSSummarizationClass { Name = name, Alias = name, FieldName = name, SummaryType = "SUM" });
            }
            m_method = new BAApportionmentDemoCalcMethod(source.FeatureClass, sums);
        }

        public IBADemoCalcSummary[] CalculateGeoms(IGeometry[] geoms, bool recycling, bool useCheapRequest)
        {
            return geoms.Select(g => m_method.CalculateGeom(g, false)).ToArray();
        }
    }
}

namespace dalraRa.ReportingRuntime
{
    public partial class SimpleDemoCalcSummary
    {
        public object GetValueByIndex(int index) { return Values.Values.ElementAt(index); }
    }

    public partial class DataCollectionDemoCalcMethod
    {
        public int MaxFeaturesCount { get { return short.MaxValue; } }
    }
}

namespace dalraRa.Common.GEClient
{
    public partial class OnlineDemoCalcMethodGE
    {
        public int MaxFeaturesCount { get { return short.MaxValue; } }
    }
}
