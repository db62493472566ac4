using System;
using System.IO;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;

namespace dalraRa.Common
{
    public static partial class Utilities
    {
        /// <summary>The desktop product whose settings the tools read.</summary>
        public static string GetArcGISProduct()
        {
            return "Desktop";
        }

        /// <summary>The user's folder of report templates, made when missing.</summary>
        public static string GetReportTemplatesFolderPath()
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "dalraRa", "Business Analyst", "Report Templates");
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// The analysis extent set in the environment (the "BAAnalysisExtentPolygon" environment of
        /// the root manager), as a polygon in the default spatial reference; null when none is set.
        /// </summary>
        public static IGeometry GetAnalysisExtent(IGPEnvironmentManager envMgr)
        {
            if (envMgr == null) return null;
            while (envMgr.Parent != null) envMgr = envMgr.Parent;
            IGPEnvironment env;
            try { env = envMgr.FindEnvironment("BAAnalysisExtentPolygon"); }
            catch (System.Runtime.InteropServices.COMException) { return null; }
            var gpPolygon = env.Value as IGPPolygon;
            if (gpPolygon == null || gpPolygon.PointCount < 3) return null;
            IPointCollection polygon = new PolygonClass();
            for (int i = 0; i < gpPolygon.PointCount; i++)
            {
                var p = gpPolygon.GetPoint(i);
                polygon.AddPoint(new PointClass { X = p.X, Y = p.Y });
            }
            var geometry = (IGeometry)polygon;
            geometry.SpatialReference = SRUtilities.CreateDefaultSR();
            ((ITopologicalOperator)geometry).Simplify();
            return geometry;
        }
    }
}
