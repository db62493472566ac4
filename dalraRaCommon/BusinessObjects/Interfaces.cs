using System;
using BACommonInterfacesLib;
using BDSLib;
using esriBA.BAInterfaces.PublicInterfaces;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace BACommonInterfacesLib
{
    /// <summary>A business object of the product: its parameters are set, then Start does the work.</summary>
    public partial interface IBABusinessObject
    {
        void Start(ITrackCancel trackCancel);
    }

    /// <summary>Where a business object writes its output feature class, and the layer of it once made.</summary>
    public partial interface IOutputParameters
    {
        IWorkspace AnalysisWS { set; }
        string AnalysisFCName { set; }
        IFeatureLayer AnalysisFL { get; }
    }

    /// <summary>Which stores a business object works on: inside the extent, selected only, or one by ID.</summary>
    public partial interface IBASelectionParameters
    {
        IGeometry AnalysisExtent { get; set; }
        bool UseSelectedFeaturesOnly { get; set; }
        string SingleStoreID { get; set; }
    }

    public partial interface ICopyAttributes
    {
        bool CopyStoreAttributes { get; set; }
    }

    public partial interface ISymbolizationParameters
    {
        IStyleGallery StyleGallery { get; set; }
    }

    /// <summary>A progressor for one phase of a run, shown on a part of the master progressor's range.</summary>
    public partial interface IPartialProgressor
    {
        void Init(ITrackCancel masterTrackCancel);
        int MasterMinRange { get; set; }
        int MasterMaxRange { get; set; }
        void StartPhase();
    }

    /// <summary>Gives the value of a variable in a ring around a point (radius in metres).</summary>
    public partial interface IRingCalculator
    {
        double MaxRingRadius { get; }
        void CalculateRing(IPoint point, double radius, string populationVariable, bool cheapRequest, bool returnGeometry, out double outputPopVarValue, out IPolygon outputGeometry);
    }

    public partial interface INetworkBarriersManager
    {
        IFeatureClass[] NetworkBarriers { get; set; }
    }

    /// <summary>The layers of a data set by name.</summary>
    public partial interface IDataQuery
    {
        IFeatureClass get_FeatureClass(string name, string datasetID);
    }
}

namespace BAInterfaces
{
    public enum PointsSelectionMethodEnum
    {
        Neares_k_Points_From_Point,
        CIRCLE,
        DeterminedAsAResultOfFunctionExecution,
        BySelection,
        SA,
        SpatialFilter,
        ExistingPoints,
    }

    public partial interface IGPFunctionParams
    {
        PointsSelectionMethodEnum PointsSelectionMethod { get; set; }
    }

}

namespace BABusinessObjectsLib
{
    public partial interface ISimpleRingParameters
    {
        IFeatureLayer StoreLayer { get; set; }
        string StoreIDField { get; set; }
        /// <summary>The esriUnits of the radii.</summary>
        int DistanceUnit { get; set; }
        double[] Radii { get; set; }
        bool Donut { get; set; }
        bool RemoveOverlap { get; set; }
    }

    public partial interface IThresholdRingParameters
    {
        IFeatureLayer StoreLayer { get; set; }
        string StoreIDField { get; set; }
        /// <summary>The threshold values, each the total of the population field a ring must hold.</summary>
        double[] Radii { get; set; }
        bool Donut { get; set; }
        string PopulationField { get; set; }
        IFeatureClass ThresholdFC { get; set; }
        void InitDemoCalc(IDSDataset dataset, IDataQuery dataQuery);
    }

    public partial interface IThresholdRingParameters2 : IThresholdRingParameters
    {
        IRingCalculator ExternalRingCalculator { get; set; }
    }

    public partial interface IIsochroneThresholdRingParameters : IThresholdRingParameters
    {
        esriDistanceCalcType CalculationMethod { get; set; }
        INetworkDataset Network { get; set; }
        INetworkDataset Network2 { get; set; }
        int ODMRingSize { get; set; }
        int ODMSegmentsCount { get; set; }
        IFeatureClass StreetsDensity { get; set; }
        int DistanceUnit { get; set; }
        double MaxSnapTolerance { get; set; }
        double SnapTolerance { get; set; }
        int SnapToleranceUnits { get; set; }
    }

    public partial interface IDemoCalcSettings
    {
        IPropertySet DemoCalcSettings { get; set; }
    }

    public partial interface IDemoCalcSettingsGE
    {
        IBADemoCalcMethodGE ExternalDemoCalcMethod { get; set; }
    }

    public enum esriHullType
    {
        esriSimpleHull = 0,
        esriAmoebaHull = 1,
        esriDetailedHull = 2,
        esriDetailedSmoothedHull = 3,
    }

    public partial interface IConvexHullParameters
    {
        esriHullType AnalysisType { get; set; }
        IFeatureLayer StoreLayer { get; set; }
        string StoreIDField { get; set; }
        IFeatureLayer CustomerLayer { get; set; }
        string CustomerLinkField { get; set; }
        string CustomerWeightField { get; set; }
        bool UseSelectedCustomers { get; set; }
        /// <summary>Customers farther than this from their store are left out; -1 keeps them all.</summary>
        double CutOffDistance { get; set; }
        int CutOffUnits { get; set; }
        bool Donut { get; set; }
        /// <summary>The share of customers (by count, or by weight when a weight field is given) of each area.</summary>
        double[] Percentages { get; set; }
        bool UseCustomersCentroid { get; set; }
    }

    public partial interface IGridParameters
    {
        IEnvelope Extent { get; set; }
        double GridCellSize { get; set; }
        int DistanceUnit { get; set; }
        string SymbolizationFieldName { get; set; }
        string[] SelectedSummarizations { get; set; }
        IFeatureClass AggregateFC { get; set; }
        IDSDataset CurrentDataset { get; set; }
        IDataQuery DataQuery { get; set; }
    }

    public enum ba9RemoveOverlappingMethod
    {
        ba9RemoveOverlappingMethodThiessenPolygons = 0,
        ba9RemoveOverlappingMethodGrid = 1,
    }

    public partial interface IBAOverlappingRemover2
    {
        ITrackCancel TrackCancel { set; }
        void Init(IPointCollection centers, IGeometryCollection geometries);
        IGeometryCollection RemoveOverlapping(ba9RemoveOverlappingMethod method);
    }

    public partial interface INonOverlappedWGS84CirclesBulder
    {
        void Init(IPointCollection points, int distanceUnit);
        IPolygon BuildNonOverlappedCircle(int index, double radius);
    }

    public partial interface IBA9ThiessenPolygonsBuilder
    {
        void BuildPolygons(IPointCollection points, double xmin, double ymin, double xmax, double ymax);
        IGeometry GetPolygon(int index);
    }

    /// <summary>The values of variables in one area.</summary>
    public partial interface IBADemoCalcSummary
    {
        object get_Value(string name);
    }

    /// <summary>A way to summarize variables in areas.</summary>
    public partial interface IBADemoCalcMethodGE
    {
        IBADemoCalcSummary[] CalculateGeoms(IGeometry[] geoms, bool recycling, bool useCheapRequest);
    }

    public partial interface IBADemoCalcMethodSelector { }

    public partial interface IBADemoCalcDataSource
    {
        void Init(IDSDataset dataset, IDataQuery dataQuery, IFields fields, IFeatureClass featureClass);
    }
}

namespace BA9AlgorithmsLib
{
    public partial interface IThresholdRings
    {
        /// <summary>The smallest ring around the point whose total of the field reaches the threshold.</summary>
        IPolygon CreateThresholdRing(IPoint center, double threshold, IFeatureLayer thresholdLayer, ref string fieldName);
    }
}
