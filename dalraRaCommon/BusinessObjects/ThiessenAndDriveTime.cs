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

    public partial interface IDriveTimeBuilder
    {
        void BuildFirst(ITrackCancel trackCancel);
        void BuildNext(ITrackCancel trackCancel);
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
        public IFeatureClass[] NetworkBarriers { get; set; }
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
    /// <summary>The service area solvers installed with the product.</summary>
    public partial class BAServiceAreaSolversFactory
    {
        public const string DefaultSolverID = "Network Analyst";

        /// <summary>The solver of the ID; null when there is none.</summary>
        public static BACommonInterfacesLib.IServiceAreaSolver GetSolver(string solverID)
        {
            return Solvers.FirstOrDefault(s => s.SolverID == solverID) as BACommonInterfacesLib.IServiceAreaSolver;
        }
    }
}
