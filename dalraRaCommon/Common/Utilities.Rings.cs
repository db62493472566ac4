using System.Runtime.InteropServices;
using BDSLib;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;

namespace dalraRa.Common
{
    public static partial class Utilities
    {
        public static object Clone(object o)
        {
            return ((IClone)o).Clone();
        }

        /// <summary>
        /// A circle of the radius (in metres) around the point, on the ground: drawn in a projection
        /// centred on the point and given back in the point's spatial reference.
        /// </summary>
        public static IPolygon CreateCircle(IPoint center, double radius)
        {
            var sr = center.SpatialReference ?? SRUtilities.CreateDefaultSR();
            var p = (IPoint)((IClone)center).Clone();
            p.SpatialReference = sr;
            p.Project(SRUtilities.CreateWGS84SR());
            p.Project(SpatialReferenceBase.CreateLocalProjection(p.X, p.Y));
            var circle = (IPolygon)((ITopologicalOperator)p).Buffer(radius);
            circle.Project(sr);
            return circle;
        }

        /// <summary>A circle of the radius in the units of the point's coordinates (such as degrees).</summary>
        public static IPolygon CreateAngularUnitsCircle(IPoint center, double radius)
        {
            return (IPolygon)((ITopologicalOperator)center).Buffer(radius);
        }

        /// <summary>A filter of the features inside the analysis extent, or of all features when none is set.</summary>
        public static IQueryFilter CreateSAGeometryFilter(IFeatureClass featureClass, IGPEnvironmentManager envMgr)
        {
            var extent = GetAnalysisExtent(envMgr);
            if (extent == null) return new QueryFilterClass();
            return new SpatialFilterClass
            {
                Geometry = extent,
                GeometryField = featureClass.ShapeFieldName,
                SpatialRel = esriSpatialRelEnum.esriSpatialRelIntersects,
            };
        }

        /// <summary>No map holds a current analysis extent when no desktop application runs the tool.</summary>
        public static IGeometry GetCurrentAnalysisExtent()
        {
            return null;
        }

        /// <summary>The reader of a business data layer; null for any other feature class.</summary>
        public static IBDSReader GetBDSReader(IFeatureClass featureClass)
        {
            return IsFeatureClassBDS(featureClass) ? new BDSReaderClass(featureClass) : null;
        }

        /// <summary>A polygon layer of the data folder, or a layer with a .bds file beside it.</summary>
        public static bool IsFeatureClassBDS(IFeatureClass featureClass)
        {
            return featureClass != null && (BDSData.Holds(featureClass) || new BDSReaderClass(featureClass).FileName != null);
        }

        /// <summary>Whether drive times follow the streets hierarchy (the "UseStreetsHierarchy" global property).</summary>
        public static bool UseStreetsHierarchy()
        {
            return (BARegistryUtilities.GetGlobalProperty("UseStreetsHierarchy") as string) == "true";
        }

        /// <summary>An error of the online service comes back as is: there is no sign-in to renew.</summary>
        public static void HandleOnlineExceptionFromCom(COMException exception)
        {
            Logger.Trace("Online service error: " + exception.Message, "dalraRa", System.Diagnostics.TraceLevel.Warning);
        }
    }

    public static partial class DBUtilities
    {
        public static int FeatureCount(IGeoFeatureLayer layer, IQueryFilter filter)
        {
            var cursor = layer.Search(filter, false);
            int n = 0;
            while (cursor.NextFeature() != null) n++;
            return n;
        }

        public static IBDSSummarizations GetBDSSummarizations(IFeatureClass featureClass)
        {
            var reader = Utilities.GetBDSReader(featureClass);
            return reader == null ? new BDSSummarizationsClass() : reader.Summarizations;
        }
    }

    public static partial class GPFunctionUtilities
    {
        public static void ParseOutputDEFeatureClass(IGPValue value, ref DBUtilities.WorkspaceType wsType, ref string workspacePath, ref string fcName, ref string layerPath)
        {
            ParseOutputDEFeatureClass(value, null, ref wsType, ref workspacePath, ref fcName, ref layerPath);
        }

        /// <summary>Parses the output as ParseOutputDEFeatureClass does; an empty output adds an error to the messages.</summary>
        public static void ValidateOutputFeatureClass(IGPValue value, IGPMessages messages, ref DBUtilities.WorkspaceType wsType, ref string workspacePath, ref string fcName, ref string layerPath)
        {
            if (value == null || value.IsEmpty())
            {
                if (messages != null) messages.AddError(735, RMW.GetStr("IDS_GP_VALUE_REQUIRED", typeof(GPFunctionUtilities)));
                return;
            }
            ParseOutputDEFeatureClass(value, null, ref wsType, ref workspacePath, ref fcName, ref layerPath);
        }

        /// <summary>The roads settings of drive times (which roads a drive may use) come with the street network.</summary>
        public static void PassDriveTimeRoadsSettings(BACommonInterfacesLib.IDriveTimeRoadsSettings settings)
        {
        }
    }

}
