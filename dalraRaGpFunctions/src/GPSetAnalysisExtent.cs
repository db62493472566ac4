/*
 * Registers a COM-visible geoprocessing tool that takes one feature layer and publishes the
 * outline of its first feature as a polygon in a named geoprocessing environment. ParameterInfo
 * rebuilds the one-parameter list. ExecuteFunction decodes that layer, climbs to the root
 * environment manager, and reads the first feature. It then projects that feature's shape to the
 * default spatial reference, copies its vertices into a GP polygon, and stores the polygon in the
 * environment. Other state lives in base-class fields set by the constructor.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geoprocessing;
using dalraRa.Common;
using dalraRa.FunctionFactory;

namespace dalraRa.GpFunctions
{

    [ComVisible(true)]
    [Guid("C82C7CE2-6FFB-4487-9B60-CA0A5728D346")]
    [ProgId("dalraRa.Analysis.GPSetAnalysisExtent")]
    public class GPSetAnalysisExtent : BaseGPFunction, IGPFunction2
    {
        /// <summary>
        /// Key used both to create the parameter and to decode it in ExecuteFunction, so the two
        /// uses must match.
        /// </summary>
        private const string IN_ANALYSIS_EXTENT = "ANALYSIS_EXTENT";

        public GPSetAnalysisExtent() 
        {
            m_name          = "SetAnalysisExtent";
            m_displayName   = RMW.GetStr("IDS_GPSETANALYSISEXTENT_DESCRIPTION", this);
            m_category      = "Analysis";
            m_description   = RMW.GetStr("IDS_GPSETANALYSISEXTENT_DESCRIPTION", this);
            m_funcFactory = FunctionFactoryClass.Instance;
        }

        #region Overriden Class Methods
        public override IArray ParameterInfo
        {
            get
            {
                try
                {
                    // Clearing first keeps repeated reads of this property from piling up
                    // duplicate parameters.
                    m_paramsSupport.Clear();
                    IGPParameterEdit gpParam = m_paramsSupport.CreateInputFLParam(
                        IN_ANALYSIS_EXTENT, 
                        RMW.GetStr("IDS_GPSETANALYSISEXTENT_ANALYSIS_EXTENT", this));
                    m_paramsSupport.AddParameter(gpParam);
                }
                catch (Exception ex)
                {
                    // After an error is shown, whatever parameters were added before the failure
                    // are still returned.
                    MsgUtilities.ShowErrorDlg(ex);
                }
                return m_paramsSupport.Parameters;
            }
        }

        public void UpdateMessages(IArray paramvalues, IGPEnvironmentManager pEnvMgr, IGPMessages Messages)
        {
        }

        public void UpdateParameters(IArray paramvalues, IGPEnvironmentManager pEnvMgr)
        {
        }

        protected override bool InitFunction(IGPMessages messages)
        {
            return base.InitFunction(messages);
        }

        // store the first feature of the input layer as the analysis extent polygon.
        protected override void ExecuteFunction(IGPMessages messages)
        {
            base.ExecuteFunction(messages);
            // get the input FL.
            IFeatureLayer inFL = m_paramsSupport.DecodeFeatureLayer(IN_ANALYSIS_EXTENT);
            IGPEnvironmentManager envManager = m_paramsSupport.EnvManager;
            // Walking up the Parent chain makes the value land on the topmost manager rather than
            // on a nested one.
            while (envManager.Parent != null)
            {
                envManager = envManager.Parent;
            }
            IFeature pFeature = null;
            // get the first feature.
            using (FeatureCursorWrapper cursor = new FeatureCursorWrapper(inFL.Search(null, true)))
            {
                // Only the first feature is used, and the using block disposes the cursor once it
                // has been read.
                pFeature = cursor.FirstOrDefault();
            }
            IGeometry geometry = pFeature.Shape;
            // Project changes the geometry in place, so the vertices read below are already in the
            // default spatial reference.
            geometry.Project(SRUtilities.CreateDefaultSR());
            // create the GP polygon.
            IGPPolygon gpPolygon = new GPPolygonClass();
            IPointCollection inPolygonPoints = geometry as IPointCollection;
            // Only X and Y of each vertex are copied, in point-collection order; a closed square
            // ring of 5 points yields 5 GP points.
            for (int i = 0, ic = inPolygonPoints.PointCount; i < ic; ++i)
            {
                IGPPoint pt = new GPPointClass();
                IPoint inPt = inPolygonPoints.get_Point(i);
                pt.SetCoords(inPt.X, inPt.Y);
                gpPolygon.AddPoint(pt);
            }
            IGPEnvironment env = null;
            try
            {
                // A lookup that throws is treated as "not found", and the catch creates and
                // registers an environment under this same name.
                env = envManager.FindEnvironment("BAAnalysisExtentPolygon");
            }
            catch
            {
                env = new GPEnvironmentClass();
                env.Name = "BAAnalysisExtentPolygon";
                env.DisplayName = "Analysis Extent Geometry";
                env.Category = "Business Analyst";
                envManager.AddEnvironment(env);
            }
            // Runs after either branch, so any value stored earlier is overwritten.
            env.Value = (IGPValue)gpPolygon;
        }

        protected override void CompleteExecution()
        {
        }
        #endregion
    }
}
