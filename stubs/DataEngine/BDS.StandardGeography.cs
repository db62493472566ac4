// Stand-in for the product's demographic data engine: the standard geography layer a business data layer is (the
// polygon layers of the data folder are the data set's standard geography levels).
using ESRI.ArcGIS.Geodatabase;

namespace BDSLib
{
    public partial interface IBDSReader
    {
        /// <summary>The layer's ID among the data set's standard geography levels; "" for a layer of other data.</summary>
        string StandardLayerDatasetID { get; }
    }

    public partial class BDSReaderClass
    {
        public string StandardLayerDatasetID
        {
            get { return FeatureClass != null && BDSData.Holds(FeatureClass) ? ((IDataset)FeatureClass).Name : ""; }
        }
    }
}
