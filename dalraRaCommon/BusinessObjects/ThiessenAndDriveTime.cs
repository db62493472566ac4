using System;
using System.Linq;
using BACommonInterfacesLib;
using dalraRa.Common;
using esriBA.BAInterfaces.PublicInterfaces;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using Nts = NetTopologySuite.Geometries;

namespace BABusinessObjectsLib
{
    /// <summary>
    /// Thiessen (Voronoi) polygons of points inside an extent: each polygon holds the places nearer to
    /// its point than to any other; a point at the same place as an earlier one gets none.
    /// </summary>
    public partial class BA9ThiessenPolygonsBuilderClass : IBA9ThiessenPolygonsBuilder
    {
        private IGeometry[] m_polygons = new IGeometry[0];

        public void BuildPolygons(IPointCollection points, double xmin, double ymin, double xmax, double ymax)
        {
            var sr = ((IGeometry)points).SpatialReference ?? SRUtilities.CreateDefaultSR();
            var all = Enumerable.Range(0, points.PointCount).Select(i => { var p = points.get_Point(i); p.SpatialReference = sr; return p; }).ToList();
            var extent = GeomUtilities.BuildPolygon(new EnvelopeClass { XMin = xmin, YMin = ymin, XMax = xmax, YMax = ymax, SpatialReference = sr });
            var frame = LocalFrame.Around(all.Cast<IGeometry>().Concat(new[] { extent }));
            var sites = all.Select(frame.ToLocal).ToList();
            var area = frame.ToLocal(extent);
            var cells = LocalFrame.VoronoiCells(sites, area.EnvelopeInternal);
            m_polygons = new IGeometry[sites.Count];
            for (int i = 0; i < sites.Count; i++)
            {
                if (sites.Take(i).Any(s => s.Equals2D(sites[i]))) continue;
                m_polygons[i] = frame.PolygonFromLocal(cells[i].Intersection(area), sr);
            }
        }

        public IGeometry GetPolygon(int index)
        {
            return index < m_polygons.Length ? m_polygons[index] : null;
        }
    }

    public partial interface IDriveTimeParameters3
    {
        IFeatureLayer StoreLayer { get; set; }
        string StoreIDField { get; set; }
        int DistanceUnit { get; set; }
        bool UseNetworkHierarchy { get; set; }
        IServiceAreaSolver ExternalServiceAreaSolver { get; set; }
        INetworkDataset Network { get; set; }
        double[] Radii { get; set; }
        void SetBreak(object storeID, double radius);
    }

    public partial interface IDriveTimeBuilder
    {
        void BuildFirst(ITrackCancel trackCancel);
        void BuildNext(ITrackCancel trackCancel);
    }

    /// <summary>
    /// Drive time areas over the street network. No street network is installed here (the network
    /// dataset cannot be opened), so the areas are not built.
    /// </summary>
    public partial class DriveTimeBuilderClass : TradeAreaBuilder, IDriveTimeParameters3, IDriveTimeBuilder
    {
        public IFeatureLayer StoreLayer { get; set; }
        public string StoreIDField { get; set; }
        public int DistanceUnit { get; set; }
        public bool UseNetworkHierarchy { get; set; }
        public IServiceAreaSolver ExternalServiceAreaSolver { get; set; }
        public INetworkDataset Network { get; set; }
        public double[] Radii { get; set; }
        public void SetBreak(object storeID, double radius) { }
        public void BuildFirst(ITrackCancel trackCancel) { Start(trackCancel); }
        public void BuildNext(ITrackCancel trackCancel) { Start(trackCancel); }
        protected override void Build() { var network = NWDataset.Instance().NetworkDataset; }
    }

    /// <summary>Threshold rings grown along the street network; no street network is installed here.</summary>
    public partial class IsochroneThresholdRingBuilderClass : ThresholdRingBuilderClass, IIsochroneThresholdRingParameters, IDriveTimeRoadsSettings, INetworkBarriersManager
    {
        public esriDistanceCalcType CalculationMethod { get; set; }
        public INetworkDataset Network { get; set; }
        public INetworkDataset Network2 { get; set; }
        public int ODMRingSize { get; set; }
        public int ODMSegmentsCount { get; set; }
        public IFeatureClass StreetsDensity { get; set; }
        public int DistanceUnit { get; set; }
        public double MaxSnapTolerance { get; set; }
        public double SnapTolerance { get; set; }
        public int SnapToleranceUnits { get; set; }
        public IArray NetworkBarriers { get; set; }
        protected override void Build() { var network = NWDataset.Instance().NetworkDataset; }
    }
}

namespace BACommonInterfacesLib
{
    /// <summary>A solver of service areas (drive time areas) over a network.</summary>
    public partial interface IServiceAreaSolver { }
    public partial interface IServiceAreaSolver3 : IServiceAreaSolver { bool SupportBreaks { get; } }
    public partial interface IBAServiceAreaSolver2 { INetworkDataset Network { get; set; } }
}

namespace dalraRa.Common
{
    /// <summary>The service area solvers installed with the product (none without a street network).</summary>
    public static partial class BAServiceAreaSolversFactory
    {
        public const string DefaultSolverID = "Network Analyst";

        public static BACommonInterfacesLib.IServiceAreaSolver GetSolver(string solverID)
        {
            return null;
        }
    }
}
