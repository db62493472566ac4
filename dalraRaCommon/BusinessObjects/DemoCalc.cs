/*
 * Holds the inputs of a demographic calculation and turns areas into summaries of variable values,
 * each summary a case-insensitive name-to-value map. The data-collection method reads level 0 of
 * the data hierarchy and the variable summarizations on its first CalculateGeoms call, then keeps
 * them for later calls until CleanUpCachedData drops them. For each geometry it gets the values in
 * variable order and stores them under the variable names. The online method sends all geometries
 * to the enrichment service in one call and copies each result's values by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BABusinessObjectsLib;
using BACommonInterfacesLib;
using BDSLib;
using dalraRa.Common;
using dalraRa.Common.GEClient;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace BABusinessObjectsLib
{
    /// <summary>The data source of a demographic calculation: the data set, its layers and the fields wanted of one layer.</summary>
    public partial class BADemoCalcDataSourceClass : IBADemoCalcDataSource
    {
        public IDSDataset Dataset { get; private set; }
        public IDataQuery DataQuery { get; private set; }
        public IFields Fields { get; private set; }
        public IFeatureClass FeatureClass { get; private set; }

        /// <summary>
        /// Only sets the four properties, which are read-only outside the class, so a source is
        /// filled through this call alone.
        /// </summary>
        public void Init(IDSDataset dataset, IDataQuery dataQuery, IFields fields, IFeatureClass featureClass)
        {
            Dataset = dataset;
            DataQuery = dataQuery;
            Fields = fields;
            FeatureClass = featureClass;
        }
    }
}

namespace dalraRa.ReportingRuntime
{
    /// <summary>The values of variables in one area, by name.</summary>
    public partial class SimpleDemoCalcSummary : IBADemoCalcSummary
    {
        /// <summary>
        /// The capacity is a sizing hint; both constructors compare names ignoring case, so "POP"
        /// and "pop" reach the same entry.
        /// </summary>
        public SimpleDemoCalcSummary() { Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase); }
        public SimpleDemoCalcSummary(int capacity) { Values = new Dictionary<string, object>(capacity, StringComparer.OrdinalIgnoreCase); }
        public Dictionary<string, object> Values { get; private set; }
        /// <summary>
        /// Gives null for a name the summary lacks instead of throwing.
        /// </summary>
        public object get_Value(string name) { object v; return Values.TryGetValue(name, out v) ? v : null; }
    }

    /// <summary>
    /// Summarizes variables of the data set's data collection (the variables of the demographic data)
    /// in areas, from the finest geography level.
    /// </summary>
    public partial class DataCollectionDemoCalcMethod : IBADemoCalcMethodGE
    {
        private readonly string[] m_names;
        private IFeatureClass m_level;
        private List<IBDSSummarization> m_sums;

        /// <summary>
        /// The names are copied once, so their order fixes the order of the summarizations and of
        /// the values matched to them.
        /// </summary>
        public DataCollectionDemoCalcMethod(IEnumerable<Variable> variables)
        {
            m_names = variables.Select(v => v.Name).ToArray();
        }

        public IBADemoCalcSummary[] CalculateGeoms(IGeometry[] geoms, bool recycling, bool useCheapRequest)
        {
            // A null level means nothing is cached yet, on the first call or after
            // CleanUpCachedData.
            if (m_level == null)
            {
                var hierarchy = BDSData.Hierarchy;
                if (hierarchy.LevelCount == 0) throw new BAException(RMW.GetStr("IDS_NO_DEMOGRAPHIC_DATA", typeof(DataCollectionDemoCalcMethod)));
                m_level = hierarchy.GetLevel(0);
                var all = BDSData.Variables;
                // First throws InvalidOperationException when a name matches no variable of the
                // data, so every name must exist there.
                m_sums = m_names.Select(n => (IBDSSummarization)all.First(v => string.Equals(v.Name, n, StringComparison.OrdinalIgnoreCase))).ToList();
            }
            return geoms.Select(g =>
            {
                // Summarize returns values in the order of m_sums, which follows m_names, so
                // values[i] belongs to m_names[i].
                var values = BDSData.Summarize(m_level, g, m_sums);
                var summary = new SimpleDemoCalcSummary(m_names.Length);
                // When two names are equal ignoring case, the later value replaces the earlier one
                // in the summary.
                for (int i = 0; i < m_names.Length; i++) summary.Values[m_names[i]] = values[i];
                return (IBADemoCalcSummary)summary;
            }).ToArray();
        }

        /// <summary>Drops the level and variables read for the calculations.</summary>
        public void CleanUpCachedData()
        {
            // The next CalculateGeoms call reads the level and the variables from BDSData again.
            m_level = null;
            m_sums = null;
        }
    }
}

namespace dalraRa.Common
{
    /// <summary>The data collections of the current data set: here the one collection of its demographic variables.</summary>
    public static partial class DataCollectionHelper
    {
        public static Dictionary<string, Variable> GetVariablesDict()
        {
            // ToDictionary throws ArgumentException when two variable names differ only in case;
            // every entry points at the one demographics collection.
            return BDSData.Variables.ToDictionary(v => v.Name, v => new Variable { Name = v.Name, Alias = v.Alias, DataCollection = DemographicsCollection }, StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>The settings of demographic calculations on a data hierarchy.</summary>
    public partial class DemoCalcSettings
    {
        public IPropertySet GetPropertySet(IBDSHierarchy hierarchy)
        {
            // Only the hierarchy goes into the set, under the key "Hierarchy".
            IPropertySet props = new PropertySetClass();
            props.SetProperty("Hierarchy", hierarchy);
            return props;
        }
    }
}

namespace dalraRa.Common.GEClient
{
    /// <summary>Summarizes variables in areas through the online enrichment service.</summary>
    public partial class OnlineDemoCalcMethodGE : IBADemoCalcMethodGE
    {
        private readonly Variable[] m_variables;

        public OnlineDemoCalcMethodGE(IEnumerable<Variable> variables)
        {
            m_variables = variables.ToArray();
        }

        public IBADemoCalcSummary[] CalculateGeoms(IGeometry[] geoms, bool recycling, bool useCheapRequest)
        {
            // One summary is built per returned result, in the order the service call gives them.
            return GeoenrichmentDemoCalc.CalculateGeometries(geoms, m_variables).Select(f =>
            {
                var summary = new dalraRa.ReportingRuntime.SimpleDemoCalcSummary(m_variables.Length);
                foreach (var v in m_variables) summary.Values[v.Name] = f.Summary.get_Value(v.Name);
                return (IBADemoCalcSummary)summary;
            }).ToArray();
        }
    }
}
