// Stand-in for the product's demographic data engine: a reader of the values of a business data layer's features by ID,
// for the fields chosen by their indexes in the layer.
using System.Linq;
using ESRI.ArcGIS.Geodatabase;

namespace BDSLib
{
    public partial interface IBDSDataReader
    {
        IFields AvailableFields { get; }
        /// <summary>The fields GetValues reads, by index in AvailableFields; -1 reads none (null).</summary>
        void SetFields(int[] fieldIndexes);
        object[] GetValues(int oid);
    }

    public partial interface BDSInfo
    {
        IBDSDataReader GetBDSDataReader(IFeatureClass featureClass);
    }

    public partial class BDSInfoClass : BDSInfo
    {
        public IBDSDataReader GetBDSDataReader(IFeatureClass featureClass) { return new BDSDataReader(featureClass); }

        private class BDSDataReader : IBDSDataReader
        {
            private readonly IFeatureClass m_fc;
            private int[] m_indexes = new int[0];

            public BDSDataReader(IFeatureClass fc) { m_fc = fc; }

            public IFields AvailableFields { get { return m_fc.Fields; } }
            public void SetFields(int[] fieldIndexes) { m_indexes = fieldIndexes; }

            public object[] GetValues(int oid)
            {
                IFeature feature = m_fc.GetFeature(oid);
                return m_indexes.Select(i => i < 0 ? null : feature.get_Value(i)).ToArray();
            }
        }
    }

    public partial interface IBDSSummarization7
    {
        /// <summary>Whether a calculated variable is read as stored rather than calculated again.</summary>
        bool DontForceCalculation { get; }
    }

    public partial class BDSSummarizationClass
    {
        public bool DontForceCalculation { get { return false; } }
    }
}
