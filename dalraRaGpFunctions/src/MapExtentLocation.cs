/*
 * Produces the search geometry for the current map extent. GetQueryGeometry prefers a
 * geoprocessing "Extent" environment when one is set and not "Default", projecting and cloning it.
 * Otherwise, when a map is given, it passes a clone of the display's fitted bounds to
 * CreateExtentGeometry. That method projects the four corners to the main layer's spatial
 * reference. If any corner fails to project, it splits the extent into strips west and east of the
 * 0 meridian and keeps those that overlap the main layer's extent. The remaining static helpers
 * build points and full-latitude strips and test overlaps.
 */
using System;
using System.Linq;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using dalraRa.Common;

namespace dalraRa.GpFunctions
{
    /// <summary>
    /// Is used for determining the geometry of the current map extent as a location.
    /// </summary>
    public class MapExtentLocation : LocationToSearch
    {
        public override string ToString()
        {
            return "<Current Map Extent>";
        }

        /// <summary>
        /// Gives a value of the map extent as a geometry 
        /// that corresponds to the specified spatial reference.
        /// </summary>
        /// <param name="extent">extent of the main layer</param>
        /// <param name="spatialReference">spatial reference of the resulting polygon</param>
        /// <returns>query geogemetry (probably multipart polygon)</returns>
        public IGeometry GetQueryGeometry(IEnvelope extent, ISpatialReference spatialReference, IMap map=null, IGPEnvironmentManager gpEnvMnr=null)
        {
            // Set to true on every call, even when the method ends up returning null.
            m_ExtractData = true;

            IGeometry theQueryGeometry=null;
            if (gpEnvMnr != null)
            {
                IGPEnvironment gpenv = gpEnvMnr.FindEnvironment("Extent");
                // The comparison ignores case, so "default" or "DEFAULT" also counts as unset and
                // control falls through to the map extent.
                if (gpenv != null && gpenv.Value != null && !String.IsNullOrWhiteSpace(gpenv.Value.GetAsText()) && gpenv.Value.GetAsText().ToUpper() != "Default".ToUpper())
                {
                    IGPExtent gpGext = gpenv.Value as IGPExtent;
                    if (gpGext != null)
                    {
                        esriGPExtentEnum gpEE;
                        IEnvelope env = gpGext.GetExtent(out gpEE);
                        theQueryGeometry = env;
                        if (theQueryGeometry != null)
                        {
                            // The envelope is projected into the requested spatial reference, then
                            // cloned, so the caller gets its own object.
                            theQueryGeometry.Project(spatialReference);
                            theQueryGeometry = (IGeometry)((IClone)theQueryGeometry).Clone();
                        }
                    }
                }
            }
            // Returns null when neither the environment nor a map supplies an extent. The fitted
            // bounds are cloned first because CreateExtentGeometry can return the very envelope it
            // is given.
            if (theQueryGeometry == null && map != null) theQueryGeometry = MapExtentLocation.CreateExtentGeometry(
                (IEnvelope)((IClone)((IActiveView)map).ScreenDisplay.DisplayTransformation.FittedBounds).Clone(), spatialReference, extent);

            return theQueryGeometry;
        }

        /// <summary>
        /// Splits the given extent by 180 degree meridians into two polygons (if necessary),
        /// i.e. makes the resulting polygon always be within -180,180 degree bounds
        /// </summary>
        /// <param name="env">Extent to split</param>
        /// <returns>Geometry from the splitted extent</returns>
        public static IGeometry CreateExtentGeometry(IEnvelope env, ISpatialReference mainLayerSpatRef, IEnvelope mainLayerExtent)
        {
            //check if the extent has intersections with 180 degree meridians
            bool spanning = false;

            // Corners are tried in the order upper right, upper left, lower left, lower right, and
            // checking stops at the first one that projects to an empty point. An empty point
            // after Project means that corner has no place in the main layer's spatial reference,
            // and this is taken as the extent crossing the 180 degree line.
            IPoint point = CreatePoint(env.XMax, env.YMax, env.SpatialReference);
            point.Project(mainLayerSpatRef);
            if (point.IsEmpty)
                spanning = true;
            else
            {
                point = CreatePoint(env.XMin, env.YMax, env.SpatialReference);
                point.Project(mainLayerSpatRef);
                if (point.IsEmpty)
                    spanning = true;
                else
                {
                    point = CreatePoint(env.XMin, env.YMin, env.SpatialReference);
                    point.Project(mainLayerSpatRef);
                    if (point.IsEmpty)
                        spanning = true;
                    else
                    {
                        point = CreatePoint(env.XMax, env.YMin, env.SpatialReference);
                        point.Project(mainLayerSpatRef);
                        spanning = point.IsEmpty;
                    }
                }
            }
            //split the extent by meridians if necessary; if not - leave it as is;
            if (spanning)
            {
                // The extent is rebuilt as a closed four-point ring in its own spatial reference.
                // It is simplified and then clipped to that reference's domain before the strips
                // are intersected with it.
                IPointCollection ptCollection = new ESRI.ArcGIS.Geometry.PolygonClass();
                object missing = Type.Missing;
                ptCollection.AddPoint(CreatePoint(env.XMin, env.YMin, env.SpatialReference), ref missing, ref missing);
                ptCollection.AddPoint(CreatePoint(env.XMax, env.YMin, env.SpatialReference), ref missing, ref missing);
                ptCollection.AddPoint(CreatePoint(env.XMax, env.YMax, env.SpatialReference), ref missing, ref missing);
                ptCollection.AddPoint(CreatePoint(env.XMin, env.YMax, env.SpatialReference), ref missing, ref missing);
                IPolygon ployResult = ptCollection as IPolygon;
                ployResult.Close();
                ployResult.SpatialReference = ((IClone)env.SpatialReference).Clone() as ISpatialReference;

                ITopologicalOperator4 ptmPolygon = ployResult as ITopologicalOperator4;
                ptmPolygon.Simplify();
                ptmPolygon.ClipToDomain();

                IGeometryCollection gcResultGeometry = new ESRI.ArcGIS.Geometry.GeometryBagClass();

                //for all necessary combinations of xMax-xMin
                IPolygon meridian;
                IGeometry intResGeom;
                // Each half sits in its own try block; an exception drops only that half. The bag
                // can therefore end up holding zero, one or two polygons.
                try
                {
                    // Builds a western strip from x -180 to 0 and y -90 to 90 in the main layer's
                    // reference. The strip is projected into the extent's reference for the
                    // intersection, and the piece is projected back before the overlap test.
                    meridian = CreateMeridianPolygon(-180, 0, mainLayerSpatRef);
                    meridian.Project(env.SpatialReference);
                    intResGeom = ptmPolygon.Intersect(meridian as IGeometry, esriGeometryDimension.esriGeometry2Dimension);
                    if (!intResGeom.IsEmpty)
                    {
                        intResGeom.Project(mainLayerSpatRef);
                        // A piece is kept only if its envelope overlaps the main layer's extent;
                        // otherwise it is left out of the bag.
                        if (HasIntersection(mainLayerExtent, intResGeom.Envelope))
                        {
                            gcResultGeometry.AddGeometry(intResGeom, ref missing, ref missing);
                        }
                    }
                }
                catch { }

                IPolygon meridian2;
                IGeometry intResGeom2;
                try
                {
                    // The eastern strip runs from x 0 to 179.9999 and goes through the same
                    // project, intersect, project back and overlap steps as the western one.
                    meridian2 = CreateMeridianPolygon(0, 179.9999, mainLayerSpatRef);
                    meridian2.Project(env.SpatialReference);
                    intResGeom2 = ptmPolygon.Intersect(meridian2 as IGeometry, esriGeometryDimension.esriGeometry2Dimension);
                    if (!intResGeom2.IsEmpty)
                    {
                        intResGeom2.Project(mainLayerSpatRef);
                        if (HasIntersection(mainLayerExtent, intResGeom2.Envelope))
                        {
                            gcResultGeometry.AddGeometry(intResGeom2, ref missing, ref missing);
                        }
                    }
                }
                catch { }


                ((IGeometry)gcResultGeometry).SpatialReference = mainLayerSpatRef;

                // Indexing is switched on and invalidated only after all pieces have been added,
                // so the bag's spatial index covers its final contents.
                ISpatialIndex idx = (ISpatialIndex)gcResultGeometry;
                idx.AllowIndexing = true;
                idx.Invalidate();

                return gcResultGeometry as IGeometry;
            }
            else//if the extent is not spanning by meridians...
            {
                // The input envelope itself is returned, not a copy, so any change a caller makes
                // to the result also changes the envelope that was passed in.
                return env;
            }
        }

        /// <summary>
        /// Creates a point with the given coordinates and spatial reference.
        /// </summary>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        /// <param name="spatRef">The spat ref.</param>
        /// <returns></returns>
        public static IPoint CreatePoint(double x, double y, ISpatialReference spatRef)
        {
            // The spatial reference is assigned, not projected to, so x and y must already be in
            // spatRef's units.
            IPoint midPt = new ESRI.ArcGIS.Geometry.PointClass();
            midPt.PutCoords(x, y);
            midPt.SpatialReference = spatRef;
            return midPt;
        }

        public static bool HasIntersection(IEnvelope env1, IEnvelope env2)
        {
            // Works on a clone so that env1 is left unchanged. Intersect empties the clone when
            // the two envelopes are disjoint, which gives false.
            IEnvelope intersectEnv = ((IClone)env1).Clone() as IEnvelope;
            intersectEnv.Intersect(env2);
            return !intersectEnv.IsEmpty;
        }

        public static IPolygon CreateMeridianPolygon(double xMin, double xMax, ISpatialReference spatRef)
        {
            object missing = Type.Missing;
            IPointCollection ptCollection = new ESRI.ArcGIS.Geometry.PolygonClass();
            // Ring order is (xMin,-90), (xMax,-90), (xMax,90), (xMin,90), then closed. For
            // example, CreateMeridianPolygon(0, 180, sr) spans the full latitude range east of 0.
            ptCollection.AddPoint(CreatePoint(xMin, -90, spatRef), ref missing, ref missing);
            ptCollection.AddPoint(CreatePoint(xMax, -90, spatRef), ref missing, ref missing);
            ptCollection.AddPoint(CreatePoint(xMax, 90, spatRef), ref missing, ref missing);
            ptCollection.AddPoint(CreatePoint(xMin, 90, spatRef), ref missing, ref missing);
            IPolygon ployResult = ptCollection as IPolygon;
            ployResult.Close();
            ployResult.SpatialReference = spatRef;
            return ployResult;
        }

        public static bool IntersectsBorders(IGeometry geom)
        {
            try
            {
                // True when geom overlaps the WGS84 strip from 0 to 180; any exception, such as a
                // null or incompatible geometry, yields false.
                IPolygon polyWGS84 = CreateMeridianPolygon(0, 180, SRUtilities.CreateWGS84SR());
                ITopologicalOperator4 ptm = polyWGS84 as ITopologicalOperator4;
                IGeometry ptgResultGeometry = ptm.Intersect(geom, esriGeometryDimension.esriGeometry2Dimension);
                return !ptgResultGeometry.IsEmpty;
            }
            catch
            {
                return false;
            }
        }
    }
}
