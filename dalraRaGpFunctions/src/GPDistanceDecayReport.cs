using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using BAInterfaces;
using dalraRa.Common;
using dalraRa.FunctionFactory;
using esriBA.BusinessObjects;
using dalraRa.ReportingRuntime;
using dalraRa.Reports;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.RegisterBAFunctions;
using ESRI.ArcGIS.esriSystem;

using dalraRa.Common.Ribbon;
using BAReportTemplates;

namespace dalraRa.GpFunctions
{
    /// <summary>
    /// <font style='color: black;'>
    /// <p>
    /// This function creates a distance decay ring report that shows demography and market penetration for each distance radius.
    /// </p>
    /// <p><b>Parameters:</b></p>
    /// <table class='params'>
    /// <tr>
    /// <th class='paramName'>Display&nbsp;(dialog)&nbsp;name</th>
    /// <th>Name</th>
    /// <th class='paramDir'>Direction</th>
    /// <th>Type</th>
    /// <th class='paramReq'>Required</th>
    /// <th>Description</th>
    /// </tr>
    /// <tr>
    /// <td class='paramName' NOWRAP>Input Distance Decay Area Type</td>
    /// <td>RingsType</td>
    /// <td class='paramDir'>Input</td>
    /// <td>String</td>
    /// <td class='paramReq'>Optional</td>
    /// <td>Select the type of distance decay area to create (simple ring or drive-time ring). If no Spatial Analyst or Network Analyst License is found, simple ring will be the default type to create.</td>
    /// </tr>
    /// <tr>
    /// <td class='paramName' NOWRAP>Input Feature Layer</td>
    /// <td>InputFeatureLayer</td>
    /// <td class='paramDir'>Input</td>
    /// <td>Feature Layer; Record Set</td>
    /// <td class='paramReq'>Required</td>
    /// <td>Map layer or dataset of demand points. You can optionally select an ID field from the Input ID Field parameter. You can optionally select demand points with the Sites sub-parameters.</td>
    /// </tr>
    /// <tr>
    /// <td class='paramName' NOWRAP>Input ID Field</td>
    /// <td>IDField</td>
    /// <td class='paramDir'>Input</td>
    /// <td>Field</td>
    /// <td class='paramReq'>Optional</td>
    /// <td>Field of the input ID used to designate the point. If not specified, Object ID field will be used instead.</td>
    /// </tr>
    /// <tr>
    /// <td class='paramName' NOWRAP>Sites</td>
    /// <td>PointsFilter</td>
    /// <th class = 'paramDir'>Input</th>
    /// <td>Value Table</td>
    /// <td class='paramReq'>Optional</td>
    /// <td>All points display by default. Click Selected Points to use demand points from the input data layer that are currently selected. Click Selected Points from Field to use values from a specified field to identify the demand points to include as sites. In the Site ID List table, add the values from the Input ID Field of the demand points that you want to use as sites. You can also use a query using the Custom Definition Query option.</td>
    /// </tr>
    /// <tr>
    /// <td class='paramName' NOWRAP>&nbsp;&nbsp;&nbsp;Selection Type</td>
    /// <td>PointsFilter.SelectionType</td>
    /// <td class='paramDir'>Input</td>
    /// <td>String</td>
    /// <td class='paramReq'>Optional</td>
    /// <td>Select from:
    /// <ul>
    /// <li>All Points &#8212; Display all demand points.</li>
    /// <li>Selected Points &#8212; Use selected points.</li>
    /// <li>Selected Points from Field &#8212; Use values from a specified field to identify sites.</li>
    /// </ul>
    /// </td>
    /// </tr>
    /// <tr>
    /// <td class='paramName' NOWRAP>&nbsp;&nbsp;&nbsp;Field which contains Site ID</td>
    /// <td>PointsFilter.FieldWhichContainsSiteID</td>
    /// <td class='paramDir'>Input</td>
    /// <td>Field</td>
    /// <td class='paramReq'>Optional</td>
    /// <td>Field used to specify the input ID.</td>
    /// </tr>
    /// <tr>
    /// <td class='paramName' NOWRAP>&nbsp;&nbsp;&nbsp;Site ID List<br>&nbsp;&nbsp;&nbsp;(Selected Points from field Only)</td>
    /// <td>PointsFilter.SiteID_List</td>
    /// <td class='paramDir'>Input</td>
    /// <td>Value Table</td>
    /// <td class='paramReq'>Optional</td>
    /// <td>Values from the Input ID Field of the demand points that you want to use as sites.</td>
    /// </tr>
    /// <tr>
    /// <td class='paramName' NOWRAP>&nbsp;&nbsp;&nbsp;Use Custom Definition Query</td>
    /// <td>PointsFilter.CustomDefinitionQuery</td>
    /// <td class='paramDir'>Input</td>
    /// <td>String</td>
    /// <td class='paramReq'>Optional</td>
    /// <td>Use an expression query to specify which demand points to use as sites.</td>
    /// </tr>
    /// <tr>
    /// <td class='paramName' NOWRAP>Input Ring Radius (distance)</td>
    /// <td>RingRadius (when RingsType is RingsType.RingRadius)</td>
    /// <th class = 'paramDir'>Input</th>
    /// <td>Double</td>
    /// <td class='paramReq' align='center'>Required</td>
    /// <td>The radius distance from input demand points to be included in the distance decay area. This parameter will be enabled only if the Ring Radius(es) option is selected in the Input Distance Decay Area Type parameter.</td>
    /// </tr>
    /// <tr>
    /// <td class='paramName' NOWRAP>Input Ring Break(s)</td>
    /// <td>RingsCollection</td>
    /// <th class = 'paramDir'>Input</th>
    /// <td>Double as ValueTable</td>
    /// <td class='paramReq'>Optional</td>
    /// <td>Identifies the distances of the rings you want to generate. If creating simple ring areas, provide a distance to include in the distance decay area. Distances that are above zero and less than 100 miles/kilometers are valid. Alternatively, you may enter drive times in minutes that are above zero and less than 60 minutes to create drive-time rings. If creating drive-time rings, open the dropdown list and choose whether to generate the distance decay area based on traveling from or to the points location.</td>
    /// </tr>
    /// <tr>
    /// <td class='paramName' NOWRAP>Distance Decay Area Measure Unit</td>
    /// <td>MeasureUnits</td>
    /// <th class = 'paramDir'>Input</th>
    /// <td>String</td>
    /// <td class='paramReq'>Optional</td>
    /// <td>Select a type of miles/kilometers (Straight-Line Distance), or minutes (Drive-Time Distance). For simple ring areas only: Straight-Line Distance measure unit is faster than Drive-Time Distance, but not as precise. Use Straight-Line Distance to quickly gauge the potential of an area. Use Drive-Time Distance for a more in-depth analysis of drive-times. This parameter will not display if the Ring Area Type parameter is set to Drive Time Area.</td>
    /// </tr>
    /// <tr>
    /// <td class='paramName' NOWRAP>Create ring donut area(s)</td>
    /// <td>Donut</td>
    /// <th class = 'paramDir'>Input</th>
    /// <td>Boolean</td>
    /// <td class='paramReq'>Optional</td>
    /// <td>An optional check box. Check to create concentric ring areas that overlap. Overlapped areas will be removed from previous ring areas. The result includes a distance decay ring area corresponding to each distance measure. Uncheck to create an area around demand points."</td>
    /// </tr>
    /// <tr>
    /// <td class='paramName' NOWRAP>Remove overlap</td>
    /// <td>RemoveOverlap</td>
    /// <th class = 'paramDir'>Input</th>
    /// <td>Boolean</td>
    /// <td class='paramReq'>Optional</td>
    /// <td>An optional check box. This parameter will be enabled only if the Ring Radius(es) option is selected in the Input Distance Decay Area Type parameter. Check to remove overlapped regions from individual ring areas.</td>
    /// </tr>
    /// <tr>
    /// <td class='paramName' NOWRAP>Create detailed border(s)</td>
    /// <td>BorderShape</td>
    /// <th class = 'paramDir'>Input</th>
    /// <td>Boolean</td>
    /// <td class='paramReq'>Optional</td>
    /// <td>An optional check box. Check to create nonstandard shaped distance decay ring areas.</td>
    /// </tr>
    /// <tr>
    /// <td class='paramName' NOWRAP>Layers for Calculating Market Penetration</td>
    /// <td>MarketPenetrationLayer</td>
    /// <th class = 'paramDir'>Input</th>
    /// <td>Feature Layer</td>
    /// <td class='paramReq' align='center'>Required</td>
    /// <td>Demand points to use in calculating market penetration.</td>
    /// </tr>
    /// <tr>
    /// <td class='paramName' NOWRAP>Use selected areas for calculating market penetration</td>
    /// <td>UseSelectedAreas</td>
    /// <th class = 'paramDir'>Input</th>
    /// <td>Boolean</td>
    /// <td class='paramReq'>Optional</td>
    /// <td>An optional check box. Check to calculate market penetration using only features that are selected in ArcMap. Uncheck to calculate for all features.</td>
    /// </tr>
    /// <tr>
    /// <td class='paramName' NOWRAP>Select areas to use</td>
    /// <td>MarketPenetrationAreaID</td>
    /// <td class='paramDir'>Input</td>
    /// <td>Field</td>
    /// <td class='paramReq'>Required</td>
    /// <td>Area polygons to calculate market penetration.</td>
    /// </tr>
    /// <tr>
    /// <td class='paramName' NOWRAP>Name for segments</td>
    /// <td>MarketPenetrationAreaDescr</td>
    /// <td class='paramDir'>Input</td>
    /// <td>String</td>
    /// <td class='paramReq'>Optional</td>
    /// <td>Specify the fieldname that identifies the ring area. For example, AREA_NAME.</td>
    /// </tr>
    /// <tr>
    /// <td class='paramName' NOWRAP>Minimum segment threshold percentage</td>
    /// <td>MarketPenetrationMinThreshold</td>
    /// <td class='paramDir'>Input</td>
    /// <td>Double</td>
    /// <td class='paramReq'>Optional</td>
    /// <td>Provide a number between 0 and 100 to exclude segments that do not match a minimum threshold percentage value across all of the segments. Segments that are excluded from the results are summarized in the unclassified area on the chart.</td>
    /// </tr>
    /// <tr>
    /// <td class='paramName' NOWRAP>Populate Output Attribute(s)</td>
    /// <td>MarketPenetrationOutputAttributesCollection</td>
    /// <td class='paramDir'>Input</td>
    /// <td>Value Table</td>
    /// <td class='paramReq'>Optional</td>
    /// <td>Select output market penetration attributes and corresponding input count field.</td>
    /// </tr>
    /// <tr>
    /// <td class='paramName' NOWRAP>Total Market Counts Field</td>
    /// <td>TotalMarketCountsField</td>
    /// <td class='paramDir'>Input</td>
    /// <td>Field</td>
    /// <td class='paramReq'>Optional</td>
    /// <td>Field that specifies the number of households shopping at a specified store/distribution location.</td>
    /// </tr>
    /// <tr>
    /// <td class='paramName' NOWRAP>Create Market Penetration Report</td>
    /// <td>MarketPenetrationReport</td>
    /// <td class='paramDir'>Input</td>
    /// <td>Boolean</td>
    /// <td class='paramReq'>Optional</td>
    /// <td>An optional check box. Create market penetration report for selecting demand area. InActive if "Populate Output Attributes" contains no values.</td>
    /// </tr>
    /// <tr>
    /// <td class='paramName' NOWRAP>Title</td>
    /// <td>MarketPenetrationReportTitle</td>
    /// <td class='paramDir'>Input</td>
    /// <td>String</td>
    /// <td class='paramReq'>Optional</td>
    /// <td>Please enter report title.</td>
    /// </tr>
    /// <tr>
    /// <td class='paramName' NOWRAP>Output report directory</td>
    /// <td>MarketPenetrationReportDirectory</td>
    /// <td class='paramDir'>Input</td>
    /// <td>Folder</td>
    /// <td class='paramReq'>Optional</td>
    /// <td>Filename of the saved report.</td>
    /// </tr>
    /// <tr>
    /// <td class='paramName' NOWRAP>Open report upon completion</td>
    /// <td>OpenReport</td>
    /// <td class='paramDir'>Input</td>
    /// <td>Boolean</td>
    /// <td class='paramReq'>Optional</td>
    /// <td>An optional check box. Check to open the report for immediate viewing. The report will open automatically in your default browser.</td>
    /// </tr>
    /// <tr>
    /// <td class='paramName' NOWRAP>Layer for use in barrier option</td>
    /// <td>BarrierFeatureClasses</td>
    /// <td class='paramDir'>Input</td>
    /// <td>Feature layer</td>
    /// <td class='paramReq'>Optional</td>
    /// <td>Line or polygon layers that you provide as restrictions. This parameter will be inactive if the Drive-Time Ring Area Type parameter is not selected or if there is no network data currently loaded.</td>
    /// </tr>
    /// <tr>
    /// <td class='paramName' NOWRAP>Output decay area feature class</td>
    /// <td>OutputFeatureClass</td>
    /// <td class='paramDir'>Output</td>
    /// <td>Feature Class</td>
    /// <td class='paramReq'>Required</td>
    /// <td>The name of the feature class that will contain the output.</td>
    /// </tr>
    /// </table>
    /// </font>
    /// </summary>
    [Guid("3E7870D9-367D-4b0b-9B2B-B2CAE83704AD")]
    [ProgId("dalraRa.Reports.GPDistanceDecayReport")]
    public class GPDistanceDecayReport: BaseGPFunction
    {
        #region Static Variables

        public const string IN_RINGS_TYPE = "RingsType";
        public const string IN_FEATURE_LAYER = "InputFeatureLayer";
        public const string IN_ID_FIELD_NAME = "IDField";
        public const string IN_POINTS_FILTER = "PointsFilter";
        public const string IN_RINGS_COLLECTION = "RingsCollection";
        public const string IN_DISTANCE_UNIT = "MeasureUnits";
        public const string IN_REMOVE_OVERLAP = "RemoveOverlap";
        public const string IN_DONUT = "Donut";
        public const string BORDER_SHAPE = "BorderShape";

        #endregion // Static variables

        #region Member Functions
        
        /// <summary>Multiple optional input layers used for drive time calculations.</summary>
        protected const string IN_MP_LAYER = "MarketPenetrationLayer";
        /// <summary>An optional flag to select all if nothing is selected. Default is true.</summary>
        protected const string IN_USE_SELECTED_MP_AREAS = "MarketPenetrationUseSelectedMPAreas";
        /// <summary>The field name which identifies the polygons to be used in the analysis.</summary>
        protected const string IN_MP_AREA_ID = "MarketPenetrationAreaID";
        /// <summary>A text field which contains values to be used for derived field "AreaDescrName"</summary>
        public const string IN_MP_AREA_DESCR = "IN_MP_AREA_DESCR";

        /// <summary>Create Drive-Time Decay Area</summary>
        public const String CREATE_DRIVE_TIME = "Drive Time Areas";
        /// <summary>Create Simple Decay Area</summary>
        public const String CREATE_SIMPLE_RING = "Simple Ring Areas";

        /// <summary>
        /// Function to create drive time areas.
        /// </summary>
        protected IGPFunction m_areaFunction = null;

        /// <summary>Collection of parameters of the area function.</summary>
        protected IArray m_areaParameters = null;
        /// <summary>Collection of parameters of the simple ring.</summary>
        protected IArray m_simpleRingParameters = null;
        /// <summary>Collection of parameters of the drive time.</summary>
        protected IArray m_driveTimeParameters = null;

        /// <summary>
        /// Function to perform market penetration.
        /// </summary>
        protected IGPFunction m_marketPenetrationFunction = new GPMarketPenetration();
        /// <summary>Collection of parameters of the market penetration.</summary>
        protected IArray m_marketPenetrationParameters = null;

        /// <summary>
        /// Maps a temp-output key ("MpLayer" or "MarketPenetration") to the folder last handed out
        /// for it, so CreateTempPathForFC can reuse a folder while it is still empty instead of
        /// creating a new one on every validation pass.
        /// </summary>
        private System.Collections.Hashtable m_tempPaths = new System.Collections.Hashtable();
        
        #endregion // Member functions

        #region Construction and Destruction

        public GPDistanceDecayReport()
        {
            m_name = "DistanceDecayReport";
            m_displayName = RMW.GetStr("IDS_GP_DISTANCE_DECAY_REPORT_DNAME", this);
            m_category = "Reports";
            m_description = RMW.GetStr("IDS_GP_DISTANCE_DECAY_REPORT_DESCR", this);
            m_funcFactory = FunctionFactoryClass.Instance;
            m_metadataFile = "DistanceDecayReport_ba.xml";
            m_helpContext = 15040009;
        }

        #endregion // Construction and destruction
        
        #region Properties

        public override IArray ParameterInfo
        {
            get
            {
                try
                {
                    // The child's parameter list is fetched fresh on every call, because the loop
                    // below sets Category, ParameterType and a default report path on those
                    // parameter objects before re-exposing them as this tool's own parameters.
                    m_marketPenetrationParameters = m_marketPenetrationFunction.ParameterInfo;

                    m_paramsSupport.Clear();
                    // The input layer.
                    m_paramsSupport.AddParameter(
                        m_paramsSupport.CreateInputFLParam(IN_FEATURE_LAYER, RMW.GetStr("IDS_STORE_LAYER",this)));

                    //The input ID field name.
                    m_paramsSupport.AddParameter(
                        m_paramsSupport.CreateInputFieldParamWithoutOID(
                            IN_ID_FIELD_NAME, RMW.GetStr("IDS_STORE_ID_FIELD",this,"dalraRa.GpFunctions"),
                            IN_FEATURE_LAYER, null));

                    // The optional sites filters.
                    IGPParameterEdit parameter;
                    IGPParameterEdit parameterEdit;
                    IGPParameterEdit parameterEdit2;
                    m_paramsSupport.CreateInputSitesFilterParam(out parameter,out parameterEdit,out parameterEdit2);
                    parameter.AddDependency(IN_FEATURE_LAYER);
                    parameter.AddDependency(IN_ID_FIELD_NAME);
                    m_paramsSupport.AddParameter(parameter);
                    m_paramsSupport.AddParameter(parameterEdit);
                    m_paramsSupport.AddParameter(parameterEdit2);
                    
                    // The input radius type parameter.
                    IGPCodedValueDomain domain = new GPCodedValueDomainClass();
                    // Drive time is offered only when network data is available or the user is
                    // signed in with an organizational account. Otherwise the domain holds just
                    // the simple-ring choice, which is also the default value.
                    if (DatasetUtilities.IsDatasetAvailable || AGOUtilities.SignedInWithOrganizationalLevel2Account)
                    {
                        domain.AddStringCode(CREATE_DRIVE_TIME, CREATE_DRIVE_TIME);
                    }
                    domain.AddStringCode(CREATE_SIMPLE_RING, CREATE_SIMPLE_RING);
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputStringParam(IN_RINGS_TYPE, RMW.GetStr("IDS_GP_P_DECAY_AREAS_TYPE", this, "dalraRa.GpFunctions"), domain, CREATE_SIMPLE_RING));
                    
                    // The radius collection parameter.
                    m_paramsSupport.AddParameter(
                        m_paramsSupport.CreateInputMultiValueParam(IN_RINGS_COLLECTION, RMW.GetStr("IDS_GP_P_RADII", this, "dalraRa.GpFunctions"), new GPDoubleTypeClass()));
                    

                    // The measure unit parameter.
                    m_paramsSupport.AddParameter(
                        m_paramsSupport.CreateInputMeasureUnitParam(IN_DISTANCE_UNIT, RMW.GetStr("IDS_GP_P_MEASURE_UNITS", this, "dalraRa.GpFunctions")));

                    // The donut ring parameter.
                    m_paramsSupport.AddParameter(
                        m_paramsSupport.CreateInputBoolParam(IN_DONUT, RMW.GetStr("IDS_GP_P_CREATE_DONUT", this, "dalraRa.GpFunctions"), false));

                    // The remove overlap parameter.
                    m_paramsSupport.AddParameter(
                        m_paramsSupport.CreateInputBoolParam(IN_REMOVE_OVERLAP, RMW.GetStr("IDS_REMOVE_OVERLAP", this, "dalraRa.GpFunctions"), false));
      
                    // The detailed border parameter.
                    m_paramsSupport.AddParameter(
                        m_paramsSupport.CreateInputBoolParam(BORDER_SHAPE, RMW.GetStr("IDS_GP_P_CREATE_DETAILED_BORDER", this, "dalraRa.GpFunctions"), false));

                    // Input parameters for market penetration computation
                    IGPParameterEdit paramEdit = null;
                    System.Collections.ArrayList parameterList = new System.Collections.ArrayList();
                    for (int i = 0; i < m_marketPenetrationParameters.Count; i++)
                    {
                        IGPParameter parameter2 = (IGPParameter)m_marketPenetrationParameters.get_Element(i);
                        paramEdit = (IGPParameterEdit)parameter2;
                        // These child parameters are not shown because this tool supplies them
                        // itself: IN_MP_LAYER is the area output, OutputFeatureClass gets a temp
                        // path, and the ID and description get fixed field names in
                        // CreatePenetrationParameters.
                        if (parameter2.Name == IN_MP_LAYER || parameter2.Name == IN_USE_SELECTED_MP_AREAS ||
                            parameter2.Name == IN_MP_AREA_ID || parameter2.Name == IN_MP_AREA_DESCR ||
                            parameter2.Name == "OutputFeatureClass")
                        {
                            // parameters of the market penetration function will be hidden from the distance decay main dialog.
                            // because they will be connected to distance decay parameters, which have similar usage.
                        }
                        else
                        {
                            // Clearing the category puts the re-exposed child parameters into the
                            // main group of this dialog instead of the child's own grouping.
                            paramEdit.Category = "";
                            if (parameter2.Name == "ReportTitle" || parameter2.Name == "MarketPenetrationReportDirectory")
                            {
                                paramEdit.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                            }

                            if (parameter2.Name == "MarketPenetrationReportDirectory")
                            {
                                // The default report directory is a free file name under the
                                // report folder, so it does not collide with an existing
                                // "DistanceDecayReport" path.
                                string tempPath = IOUtilities.GetFreeFilename(ReportFrameworkUtilities.GetReportFolderPath(), "DistanceDecayReport");
                                parameter2.Value.SetAsText(tempPath);
                            }
                            parameterList.Add(parameter2);
                        }
                    }

                    // params were added to the temporary list, we now should sort them by dispalyName order.
                    SortParametersByDisplayOrder(parameterList);
                    // Added in sorted DisplayOrder so they keep the child tool's relative order,
                    // whatever order ParameterInfo returns them in.
                    for (int i = 0; i < parameterList.Count; i++)
                    {
                        m_paramsSupport.AddParameter((IGPParameter)parameterList[i]);
                    }

                    // A derived output whose value is a temp shapefile path. It depends on the
                    // input layer so its schema can be populated from that layer during
                    // validation.
                    paramEdit = m_paramsSupport.CreateOutputFCParam(IN_MP_LAYER, RMW.GetStr("IDS_GP_P_LYR_FOR_CALC_MARKET_PEN", this, "dalraRa.GpFunctions"));
                    string filename = CreateTempPathForFC("MpLayer");
                    ((IGPParameter)paramEdit).Value.SetAsText(filename);
                    paramEdit.ParameterType = esriGPParameterType.esriGPParameterTypeDerived;
                    paramEdit.AddDependency(IN_FEATURE_LAYER);
                    m_paramsSupport.AddParameter((IGPParameter)paramEdit);

                    paramEdit = m_paramsSupport.CreateOutputFCParam("OutputFeatureClass", RMW.GetStr("IDS_GP_OUTPUT_FOR_GPMARKET_PEN_FUNCTION", this, "dalraRa.GpFunctions"));
                    paramEdit.ParameterType = esriGPParameterType.esriGPParameterTypeDerived;
                    filename = CreateTempPathForFC("MarketPenetration");
                    ((IGPParameter)paramEdit).Value.SetAsText(filename);
                    m_paramsSupport.AddParameter((IGPParameter)paramEdit);

                    IGPParameterEdit param_barrier = m_paramsSupport.CreateInputMultiValueParam("BarrierFeatureClasses", RMW.GetStr("IDS_DRIVETIME_BARRIERS", typeof(GPDriveTime)), new GPFeatureLayerTypeClass());
                    param_barrier.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(param_barrier);
                    m_paramsSupport.RearrangeParameters();

                    // Fetched again at the end; this assigns the field to whatever ParameterInfo
                    // returns now, and later lookups by name in Validate and
                    // CreatePenetrationParameters read from it.
                    m_marketPenetrationParameters = m_marketPenetrationFunction.ParameterInfo;
                }
                catch (Exception e)
                {
                    MsgUtilities.ShowErrorDlg(e);
                }
                // On an exception the dialog is shown and whatever parameters were added so far
                // are still returned, so the list can be partial.
                return m_paramsSupport.Parameters;
            }
        }

        #endregion // Properties

        #region Override Functions

        /// <summary>
        /// Validates by building the child functions' parameter arrays from the current values,
        /// running their Validate, and then mapping each child message back to the matching
        /// parameter of this tool. Exactly one message is added per parameter whose message is not
        /// null.
        /// </summary>
        public override IGPMessages Validate(
            IArray paramvalues,
            bool updateValues,
            IGPEnvironmentManager envMgr)
        {
            using (var waitCursor = new WaitCursor())
            {
                IGPMessages retMessages = new GPMessagesClass();
                try
                {
                    Logger.Trace("Start Validate function", "dalraRa.GpFunctions", System.Diagnostics.TraceLevel.Verbose);

                    base.Validate(paramvalues, updateValues, envMgr);

                    bool needToUpdate = false;
                    // Only point feature types are allowed.
                    m_paramsSupport.TestGeometryType(IN_FEATURE_LAYER, new esriGeometryType[] { esriGeometryType.esriGeometryPoint }, ref needToUpdate);

                    // Validate sites filters parameters.
                    needToUpdate |= m_paramsSupport.TestSitesFilterParams(needToUpdate);

                    // Do we need to update parameters.
                    needToUpdate |= m_paramsSupport.TestStringParam(IN_RINGS_TYPE, CREATE_SIMPLE_RING);
                    // Every toggle below depends on this value. Drive time turns barriers and
                    // detailed border on and remove overlap off; simple rings do the reverse.
                    bool useDriveTime = m_paramsSupport.GetStringValue(IN_RINGS_TYPE) == CREATE_DRIVE_TIME;
                    m_paramsSupport.EnableParameter("BarrierFeatureClasses", useDriveTime);

                    // Init arrays
                    InitAreaFunctionVariables(useDriveTime);

                    // Validate master function only for function inputs and outputs
                    IGPMessages msg = ValidateAreaParameters(paramvalues, updateValues, envMgr, useDriveTime);

                    // Validate child function for market penetration inputs/outputs.
                    IGPMessages msgSE = ValidateMarketPenetrationParameters(paramvalues, updateValues, envMgr);

                    m_paramsSupport.EnableParameter(IN_REMOVE_OVERLAP, !useDriveTime);
                    m_paramsSupport.EnableParameter(BORDER_SHAPE, useDriveTime);
                    if (useDriveTime)
                    {
                        m_paramsSupport.SetDomain(IN_DISTANCE_UNIT, m_paramsSupport.CreateDriveTimeMeasureUnitDomain(false));
                    }
                    else
                    {
                        m_paramsSupport.SetDomain(IN_DISTANCE_UNIT, m_paramsSupport.CreateMeasureUnitDomain());
                    }

                    //Create the msg object and update error message depending on the ErrorCode of the underlying message from the GP function.
                    IGPMessage gpMessage = null;
                    #region
                    for (int i = 0; i < paramvalues.Count; i++)
                    {
                        IGPParameter parameter = (IGPParameter)paramvalues.get_Element(i);
                        string name = parameter.Name;
                        gpMessage = null;
                        // A disabled parameter gets an empty message, so a leftover value cannot
                        // make validation fail.
                        if (name == BORDER_SHAPE && !useDriveTime)
                        {
                            gpMessage = new GPMessageClass();
                            gpMessage.Description = RMW.GetStr("IDS_PARAMETER_IS_VALID", this, "dalraRa.GpFunctions");
                            gpMessage.Type = esriGPMessageType.esriGPMessageTypeEmpty;
                        }
                        else if (name == IN_REMOVE_OVERLAP && useDriveTime != false)
                        {
                            gpMessage = new GPMessageClass();
                            gpMessage.Description = RMW.GetStr("IDS_PARAMETER_IS_VALID", this, "dalraRa.GpFunctions");
                            gpMessage.Type = esriGPMessageType.esriGPMessageTypeEmpty;
                        }
                        else if (name == IN_RINGS_TYPE)
                        {
                            bool errorFlag = false;
                            m_paramsSupport.TestDomain(name, ref errorFlag);
                            if (errorFlag)
                            {
                                string errorMessage = RMW.GetStr("IDS_INVALID_VAL_FOR", this, "dalraRa.GpFunctions") + " {0}";
                                errorMessage = string.Format(errorMessage, name);
                                gpMessage = new GPMessageClass();
                                gpMessage.Description = errorMessage;
                                gpMessage.Type = esriGPMessageType.esriGPMessageTypeError;
                                gpMessage.ErrorCode = -1;
                            }
                            else
                            {
                                gpMessage = new GPMessageClass();
                                gpMessage.Description = RMW.GetStr("IDS_PARAMETER_IS_VALID", this, "dalraRa.GpFunctions");
                                gpMessage.Type = esriGPMessageType.esriGPMessageTypeEmpty;
                            }
                        }
                        else if (name == IN_RINGS_COLLECTION && useDriveTime != false)
                        {
                            // this parameter will get feedback from the Output traverse area function.
                            name = "Radius";
                            int index = FindParameterInArray(name, m_areaParameters);
                            gpMessage = msg.GetMessage(index);
                        }
                        else if(name==IN_MP_LAYER)
                        {
                          
                            name = "OutputFeatureClass";
                            int index = FindParameterInArray(name, m_areaParameters);
                            gpMessage = msg.GetMessage(index);

                            // Errors and warnings on the intermediate temp outputs are cleared,
                            // because the user never sets these paths; problems such as a
                            // definition query on the input would otherwise block the dialog.
                            if (gpMessage.Type == esriGPMessageType.esriGPMessageTypeError ||
                              gpMessage.Type == esriGPMessageType.esriGPMessageTypeWarning)
                            {
                                // this will correct definition query issues and such. 
                                gpMessage.Type = esriGPMessageType.esriGPMessageTypeEmpty;
                                gpMessage.ErrorCode = 0;
                            }
                        }
                        else if (name == "OutputFeatureClass")
                        {                
                            int index = FindParameterInArray(name, m_marketPenetrationParameters);
                            gpMessage = msgSE.GetMessage(index);

                            if (gpMessage.Type == esriGPMessageType.esriGPMessageTypeError ||
                              gpMessage.Type == esriGPMessageType.esriGPMessageTypeWarning)
                            {
                                // this will correct definition query issues and such. 
                                gpMessage.Type = esriGPMessageType.esriGPMessageTypeEmpty;
                                gpMessage.ErrorCode = 0;
                            }
                        }
                        else if (name == "UseSelectedCustomers")
                        {
                            // This parameter will be enabled only if use selected feature and definition query changed After data refreshed.
                            bool useSelectedCustomerErrorFlag = false;
                            m_paramsSupport.TestUseSelectedOnlyParameter(name, true, ref useSelectedCustomerErrorFlag);
                            gpMessage = new GPMessageClass();
                            if (useSelectedCustomerErrorFlag)
                            {
                                string errorMessage = RMW.GetStr("IDS_INVALID_VAL_FOR", this, "dalraRa.GpFunctions") + " {0}";
                                errorMessage = string.Format(errorMessage, name);
                                gpMessage.Description = errorMessage;
                                gpMessage.Type = esriGPMessageType.esriGPMessageTypeError;
                                gpMessage.ErrorCode = -1;
                            }
                            else
                            {
                                gpMessage.Description = RMW.GetStr("IDS_PARAMETER_IS_VALID", this, "dalraRa.GpFunctions");
                                gpMessage.Type = esriGPMessageType.esriGPMessageTypeEmpty;
                            }
                        }
                        else //Parameter is part of child
                        {
                            int index = FindParameterInArray(name, m_marketPenetrationParameters);
                            if (index >= 0)
                            {
                                // get from market penetration message
                                gpMessage = msgSE.GetMessage(index);
                            }
                            else
                            {
                                // get from traverse function
                                index = FindParameterInArray(name, m_areaParameters);
                                if (index >= 0)
                                {
                                    gpMessage = msg.GetMessage(index);
                                }
                            }

                            // we should give extra information about total market counts field.
                            if (index == 11 && gpMessage.ErrorCode != 0)
                            {
                                if (parameter.Value == null || parameter.Value.GetAsText() == "")
                                {
                                    gpMessage.Description = "Total Market Counts Field: value is required.";
                                }
                            }
                        }
                        if (gpMessage != null)
                        {
                            // Error code 0 means a valid parameter; its description is cleared so
                            // no text appears next to it in the dialog.
                            if (gpMessage.ErrorCode == 0)
                            {
                                gpMessage.Description = null;
                            }
                            retMessages.Add(gpMessage);
                        }
                    }
                    #endregion
                }
                catch (Exception e)
                {
                    MsgUtilities.ShowErrorDlg(e);
                }

                return retMessages;
            }
        }

        protected override bool InitFunction(IGPMessages messages)
        {
            try
            {
                base.InitFunction(messages);
            }
            catch (CancelException)
            {
                // A cancel is rethrown as is so the framework treats it as a user cancel, not an
                // error. Other failures are wrapped with code 80004.
                throw;
            }
            catch (Exception e)
            {
                throw new BAGPException(80004, e, DisplayName);
            } // End try-catch

            return true;
        } // End InitFunction

        /// <summary>
        /// Two-stage run. The area function (drive time or simple ring) writes its output to the
        /// IN_MP_LAYER path, then that output is opened as a layer and passed as the input layer of
        /// market penetration. The order matters because the second stage reads the first stage's
        /// file.
        /// </summary>
        protected override void ExecuteFunction(IGPMessages messages)
        {
            // The ring type is read again here rather than reusing Validate's state, so the area
            // function and its parameter array always match the value the tool executes with.
            bool useDriveTime = m_paramsSupport.GetStringValue(IN_RINGS_TYPE) == CREATE_DRIVE_TIME;
            InitAreaFunctionVariables(useDriveTime);

            //Create parameters for store area calculation function with a values specified by user
            IArray paramArray = CreateAreaParameters(m_paramsSupport.Parameters, useDriveTime);

            //Create parameters for store penetration calculation function with a values specified by user
            IArray paramArrayPen = CreatePenetrationParameters(m_paramsSupport.Parameters);

            // Execute the function
            ExecuteGPFunction(m_areaFunction, paramArray);

            // In CreateAreaParameters the area function's "OutputFeatureClass" is mapped to
            // IN_MP_LAYER and keeps that name in paramArray, so this finds the path where the ring
            // areas were written.
            int iIdx = FindParameterInArray("OutputFeatureClass", paramArray);
            bool isNull = false;

            IGPValue ipGPValue = m_paramsSupport.UnpackGPValue(paramArray, iIdx, out isNull);

            DBUtilities.WorkspaceType workspaceType = DBUtilities.WorkspaceType.Shapefile;
            string worspaceName = "";
            string fileName = "";
            string currentName = "";

            GPFunctionUtilities.ParseOutputDEFeatureClass(ipGPValue,
                      m_paramsSupport.EnvManager, ref workspaceType, ref worspaceName,
                      ref fileName, ref currentName);

            // Refresh the output directory
            string outputDirectory = System.IO.Path.GetDirectoryName(currentName);
            // DesktopUtilities can be null, for example when no desktop shell is hosting the tool;
            // the refresh is skipped in that case because it only updates catalog views.
            if (Utilities.DesktopUtilities != null)
            {
                Utilities.DesktopUtilities.RefreshFolder(outputDirectory);
            }

            //Now open output data set and store it into temporary layer file of market penetration parameters structure
            iIdx = FindParameterInArray(IN_MP_LAYER, paramArrayPen);
            IGPParameterEdit paramEdit = (IGPParameterEdit)paramArrayPen.get_Element(iIdx);
            // currentName is the full dataset path parsed from the area output. Opening it as a
            // layer and converting it to a GP layer gives the data element that the penetration
            // function expects as its area input.
            ILayer ipSETemp = DBUtilities.OpenLayerFile(currentName, true);
            IGPFeatureLayer ipGPFLayerTemp = (IGPFeatureLayer)m_ipGPUtilities.MakeGPLayerFromLayer(ipSETemp);
            paramEdit.Value = ipGPFLayerTemp.DEFeatureClass;

            //Now run the market penetration function
            m_marketPenetrationFunction.Execute(paramArrayPen, m_trackCancel, m_paramsSupport.EnvManager, messages);
        }

        /// <summary>
        /// Runs after the base cleanup. It deletes both temporary outputs, the ring areas fed into
        /// market penetration and the penetration result, then clears the project temporary folder.
        /// Any exception is ignored so that cleanup never turns a finished run into a failure.
        /// </summary>
        protected override void CleanUpFunction()
        {
            base.CleanUpFunction();

            try
            {
                DeleteWorkspaceByParameterName(IN_MP_LAYER);
                DeleteWorkspaceByParameterName("OutputFeatureClass");

                //delete temporary folders
                IBAProject project = Utilities.GetActiveProject();
                // GetActiveProject may return null (CreateTempPathForFC checks for it); here a
                // null project just throws into the empty catch and the folder is left uncleared.
                project.TemporaryFolder.Clear();
            }
            catch
            { 
                
            }           
        }

        #endregion // Override functions
                        
        #region Helper Functions

        /// <summary>
        /// Execute a function wrapped with traperror. (inner or last function are called).
        /// </summary>
        /// <param name="function">A IGPfunction to be called.</param>
        /// <param name="parameters">An IArray object including a sequence of parameters of the function.</param>
        protected void ExecuteGPFunction(IGPFunction function, IArray parameters)
        {
            // Messages are collected in a local object and checked by CheckMessages, so an error
            // reported by the child function surfaces as an exception here and is never mixed into
            // the caller's message list.
            IGPMessages messages = new GPMessagesClass();

            try
            {
                BaseGPFunction baseGPfunction = function as BaseGPFunction;
                if (baseGPfunction != null)
                {
                    try
                    {
                        // The child inherits the wizard flag only for the length of this call. The
                        // finally resets it to false so the shared function object does not keep
                        // wizard behaviour into a later run.
                        baseGPfunction.InvokedFromWizard = base.InvokedFromWizard;
                        baseGPfunction.ExecuteInternally(parameters, m_trackCancel, m_paramsSupport.EnvManager, messages);
                    }
                    finally
                    {
                        baseGPfunction.InvokedFromWizard = false;
                    }
                }
                else
                {
                    function.Execute(parameters, m_trackCancel, m_paramsSupport.EnvManager, messages);
                }

                GPFunctionUtilities.CheckMessages(messages);
            }
            catch (CancelException)
            {
                throw;
            }
            catch (ExcelException)
            {
                throw;
            }
            catch (Exception e)
            {
                // Cancel and Excel exceptions pass through unchanged so callers can tell them
                // apart. Every other failure is wrapped with code 80022 and the child's display
                // name.
                throw new BAGPException(80022, e, function.DisplayName);
            }
        }

        #region Area Function
        /// <summary>
        /// Validate area parameters.
        /// </summary>
        /// <param name="paramvalues"></param>
        /// <param name="updateValues"></param>
        /// <param name="envMgr"></param>
        /// <returns></returns>
        protected IGPMessages ValidateAreaParameters(
            IArray paramvalues,
            bool updateValues,
            IGPEnvironmentManager envMgr, 
            bool useDriveTime)
        {
            //  Create an array of parameters to execute the area function
            IArray paramArray = CreateAreaParameters(paramvalues,useDriveTime);

            /* Make sure that parameters specified by user are properly transmitted to analyst functions. For example, we we will check that our boolean parameters in a wizards
             * are actually correctly translated to strings by GP. For this we will invoke the validate method and will also get
             * feedback from the master function validation. It's communicated to a wizards through a IArray collection of Text parameters. */
            IGPMessages msg = m_areaFunction.Validate(paramArray, updateValues, envMgr);

            // Synchronize internal parameters with master parameters
            for (int i = 0; i < paramArray.Count; i++)
            {
                IGPParameter parameter = (IGPParameter)paramArray.get_Element(i);
                string name = parameter.Name;
                if (name == "OutputFeatureClass")
                {
                    name = IN_MP_LAYER;
                }
                if (name == "Radius")
                {
                    if (useDriveTime)
                    {
                        name = IN_RINGS_COLLECTION;
                    }
                }
                int index = FindParameterInArray(name, paramvalues);
                if (index >= 0)
                {
                    //update values

                    IGPParameter masterParameter = (IGPParameter)paramvalues.get_Element(index);
                    IGPParameterEdit masterParameterEdit = (IGPParameterEdit)masterParameter;
                    masterParameterEdit.Value = parameter.Value;

                    if (name == IN_MP_LAYER)
                    {
                        //for any update we should always validate scenario path
                        if (updateValues && !m_paramsSupport.Name2Parameter(IN_MP_LAYER).HasBeenValidated)
                        {
                            bool isNull;
                            IGPValue ipValue = m_paramsSupport.UnpackGPValue(IN_FEATURE_LAYER, out isNull);
                            IDETable deTable = m_ipGPUtilities.DecodeDETable(ipValue);

                            //ensure file does not exist
                            string filename = CreateTempPathForFC("MpLayer");

                            //temporary
                            m_paramsSupport.SetValueAsText(IN_MP_LAYER, filename);
                            m_paramsSupport.PopulateOutputDataElement(deTable, IN_MP_LAYER);
                        }
                    }
                }
            }
            return msg;
        }

        /// <summary>
        /// Create parameters for the area function.
        /// </summary>
        /// <param name="paramvalues"> An IArray object including values of the parameters of the master function.</param>
        /// <returns> An IArray object wrapping parameters of the area function.</returns>
        protected IArray CreateAreaParameters(IArray paramValues, bool useDriveTime)
        {
            
            /* 1) Create a temporary IArray object enveloping all parameters of the area function.
             * 2) Update with the values of parameters found the master parameters (such as input param INFO) 
             * 3) Deduce/correct parameters in the temporary IArray, based on the parameters that need to be added or converted to include parameters introduced in the Master overlay function */
            IArray array = new ESRI.ArcGIS.esriSystem.ArrayClass();
            IArray arrayAreaParameters = m_areaFunction.ParameterInfo;
            for (int i = 0; i < arrayAreaParameters.Count; i++)
            {
                IGPParameter parameter = (IGPParameter)arrayAreaParameters.get_Element(i);
                IGPParameterEdit paramEdit = (IGPParameterEdit)parameter;

                string name = parameter.Name;
                if (name == "OutputFeatureClass")
                {
                    name = IN_MP_LAYER;
                }
                if (name == "Radius")
                {
                    if (useDriveTime)
                    {
                        name = IN_RINGS_COLLECTION;
                    }
                }

                int index = FindParameterInArray(name, paramValues);
                if (index >= 0)
                {
                    IGPParameter masterParameter = (IGPParameter)paramValues.get_Element(index);
                    // Matched parameters are the child's own objects with their value replaced.
                    // Only the fixed-value branches below clone.
                    paramEdit.Value = masterParameter.Value;
                    array.Add(parameter);
                }
                else if (name == "OutTraveseFeatureClass")
                {
                    //We clone the parameter as there might be other collections referencing it.
                    ESRI.ArcGIS.esriSystem.IClone clone = (IClone)parameter;
                    IGPParameter cloneParameter = (IGPParameter)clone.Clone();
                    cloneParameter.Value.SetAsText("");
                    array.Add(cloneParameter);
                }
                else if (name == "JoinStreetAttr" ||
                         name == "ShowTraverceStreets" ||
                         name == "UseSMDT")
                {
                    //set these string parameters to "False".
                    //We clone the parameter as there might be other collections referencing it.
                    ESRI.ArcGIS.esriSystem.IClone clone = (IClone)parameter;
                    IGPParameter cloneParameter = (IGPParameter)clone.Clone();
                    cloneParameter.Value.SetAsText("False");
                    array.Add(cloneParameter);
                }
                else if (name == "Solver_Id")
                {
                    ESRI.ArcGIS.esriSystem.IClone clone = (IClone)parameter;
                    IGPParameter cloneParameter = (IGPParameter)clone.Clone();
                    // The solver is fixed to the factory default because this tool exposes no
                    // solver choice.
                    cloneParameter.Value.SetAsText(BAServiceAreaSolversFactory.DefaultAlgorithm);
                    array.Add(cloneParameter);
                }
                else if (name == "UseTimeOfDay")
                {
                    //set these string parameters to "False".
                    //We clone the parameter as there might be other collections referencing it.
                    ESRI.ArcGIS.esriSystem.IClone clone = (IClone)parameter;
                    IGPParameter cloneParameter = (IGPParameter)clone.Clone();
                    cloneParameter.Value.SetAsText("False");
                    array.Add(cloneParameter);
                }
                else if (name == "TimeOfDay")
                {
                    //set these date parameters to "#".
                    //We clone the parameter as there might be other collections referencing it.
                    ESRI.ArcGIS.esriSystem.IClone clone = (IClone)parameter;
                    IGPParameter cloneParameter = (IGPParameter)clone.Clone();
                    // "#" is the geoprocessing placeholder for an unset optional value; the time
                    // of day is left unset since UseTimeOfDay is False.
                    cloneParameter.Value.SetAsText("#");
                    array.Add(cloneParameter);
                }
                else if (name == "TravelMode")
                {
                    ESRI.ArcGIS.esriSystem.IClone clone = (IClone)parameter;
                    IGPParameter cloneParameter = (IGPParameter)clone.Clone();
                    cloneParameter.Value.SetAsText("");
                    array.Add(cloneParameter);
                }
                else
                {
                    throw new BAException("Parameter " + name + " is unhandled");
                }
            }

            return array;
        }

        #endregion

        #region Penetration Function
        /// <summary>
        /// Validate market pentration parameters.
        /// </summary>
        protected IGPMessages ValidateMarketPenetrationParameters(
            IArray paramvalues,
            bool updateValues,
            IGPEnvironmentManager envMgr)
        {
            //  Create an array of parameters to execute the store penetration calculation
            IArray paramArray = CreatePenetrationParameters(paramvalues);

            /* Make sure that parameters specified by user are properly transmitted to analyst functions. For example, we we will check that our boolean parameters in a wizards
             * are actually correctly translated to strings by GP. For this we will invoke the validate method and will also get
             * feedback from the master function validation. It's communicated to a wizards through a IArray collection of Text parameters. */
            IGPMessages msg = m_marketPenetrationFunction.Validate(paramArray, updateValues, envMgr);

            // Synchronize internal parameters with master parameters
            // We are OK with simple update, so no name transformations
            for (int i = 0; i < paramArray.Count; i++)
            {
                IGPParameter parameter = (IGPParameter)paramArray.get_Element(i);
                string name = parameter.Name;
                //The output is specified by user and hence it should not be null.
                //Therefore, synchronization is applied.
                if (name == "OutputFeatureClass")
                {
                    //for any update we should always validate scenario path
                    if (updateValues && !m_paramsSupport.Name2Parameter(name).HasBeenValidated)
                    {
                        bool isNull;
                        IGPValue ipValue = m_paramsSupport.UnpackGPValue(IN_MP_LAYER, out isNull);
                        IDETable deTable = m_ipGPUtilities.DecodeDETable(ipValue);

                        //ensure file does not exist
                        string filename = CreateTempPathForFC("MarketPenetration");

                        //temporary
                        m_paramsSupport.SetValueAsText("OutputFeatureClass", filename);
                        m_paramsSupport.PopulateOutputDataElement(deTable, "OutputFeatureClass");
                    }
                }
            }
            return msg;
        }

        /// <summary>
        /// Create parameters for market penetration calculation function.
        /// </summary>
        /// <param name="paramvalues"> An IArray object including values of the parameters of the master function.</param>
        /// <returns> An IArray object wrapping parameters of the market penetration calculation function.</returns>
        protected IArray CreatePenetrationParameters(IArray paramValues)
        {
            //1. Create a temporary IArray object enveloping all the parameters of market penetration function.
            //2. Update with the values of parameters found the master parameters (such as input param INFO) 
            //3. Deduce/correct parameters in the temporary IArray, based on the parameters that need to be added or converted to include parameters introduced in the Master overlay function
            IArray array = new ESRI.ArcGIS.esriSystem.ArrayClass();
            for (int i = 0; i < m_marketPenetrationParameters.Count; i++)
            {
                IGPParameter parameter = (IGPParameter)m_marketPenetrationParameters.get_Element(i);

                string name = parameter.Name;
                int index = FindParameterInArray(name, paramValues);
                if (index >= 0)
                {
                    IGPParameter masterParameter = (IGPParameter)paramValues.get_Element(index);
                    array.Add(masterParameter);
                    // A parameter found in the master array is passed through, so the branches
                    // below apply only to the hidden parameters.
                    continue;
                }

                //change "UseSelectedFeatures" to "False" temporarily 
                if (name == IN_USE_SELECTED_MP_AREAS)
                {
                    //We clone the parameter as there might be other collections referencing it.
                    ESRI.ArcGIS.esriSystem.IClone clone = (IClone)parameter;
                    IGPParameter cloneParameter = (IGPParameter)clone.Clone();
                    cloneParameter.Value.SetAsText("False");
                    array.Add(cloneParameter);
                }
                //change "AreaID" to "AREA_ID" temporarily
                else if (name == IN_MP_AREA_ID)
                {
                    //We clone the parameter as there might be other collections referencing it.
                    ESRI.ArcGIS.esriSystem.IClone clone = (IClone)parameter;
                    IGPParameter cloneParameter = (IGPParameter)clone.Clone();
                    cloneParameter.Value.SetAsText("AREA_ID");
                    array.Add(cloneParameter);
                }
                //change "AreaDescrName" to "AREA_DESC" temporarily
                else if (name == IN_MP_AREA_DESCR)
                {
                    //We clone the parameter as there might be other collections referencing it.
                    ESRI.ArcGIS.esriSystem.IClone clone = (IClone)parameter;
                    IGPParameter cloneParameter = (IGPParameter)clone.Clone();
                    cloneParameter.Value.SetAsText("AREA_DESC");
                    array.Add(cloneParameter);
                }
            }

            return array;
        }
        #endregion

        #region Auxiliary Functions
        /// <summary>
        /// Returns an index of a parameter in a given collection.
        /// </summary>
        /// <param name="searchParamName">A parameter name to be searched.</param>
        /// <param name="array">An IArray object represented a collection of parameters.</param>
        /// <returns>A zero basd index of the desired paramter.</returns>
        protected int FindParameterInArray(string searchParamName, IArray array)
        {
            for (int i = 0; i < array.Count; i++)
            {
                IGPParameter parameter = (IGPParameter)array.get_Element(i);
                if (parameter.Name == searchParamName)
                {
                    return i;
                }
            }
            // -1 means not found; callers that index with the result without checking it will fail
            // on a missing name.
            return -1;
        }

        /// <summary>This class is used to do the sorting for parameter list.</summary>
        private class GPParamsOrderComparer : IComparer
        {
            // IComparer implementation
            public int Compare(object lhs, object rhs)
            {
                ESRI.ArcGIS.Geoprocessing.IGPParameter l = (ESRI.ArcGIS.Geoprocessing.IGPParameter)lhs;
                ESRI.ArcGIS.Geoprocessing.IGPParameter r = (ESRI.ArcGIS.Geoprocessing.IGPParameter)rhs;

                if (l.DisplayOrder > r.DisplayOrder)
                {
                    return 1;
                }
                else if (l.DisplayOrder < r.DisplayOrder)
                {
                    return -1;
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Sort a array list of IGPParameter by parameter's display order.
        /// </summary>
        /// <param name="parameters"></param>
        protected void SortParametersByDisplayOrder(ArrayList parameters)
        {
            parameters.Sort(
                new dalraRa.GpFunctions.GPDistanceDecayReport.GPParamsOrderComparer());
        }

        /// <summary>
        /// initialize the area function with parameter from the master function.
        /// </summary>
        /// <remarks>
        /// This function will also initialize the member variable of m_areaFunction and 
        /// m_areaParameters
        /// </remarks>
        /// <param name="useDriveTime"></param>
        protected void InitAreaFunctionVariables(bool useDriveTime)
        {
            if (useDriveTime)
            {
                m_areaFunction = new GPDriveTime();

                if (m_driveTimeParameters == null)
                {
                    m_driveTimeParameters = m_areaFunction.ParameterInfo;
                }

                m_areaParameters = m_driveTimeParameters;
            }
            else
            {
                m_areaFunction = new GPSimpleRing();

                if (m_simpleRingParameters == null)
                {
                    m_simpleRingParameters = m_areaFunction.ParameterInfo;
                }

                m_areaParameters = m_simpleRingParameters;
            }
        }

        protected string CreateTempPathForFC(string name)
        {
            IBAProject project = Utilities.GetActiveProject();
            //this is to create unique temp folder to store temp results
            string tempFolder = "";
            // An existing folder is reused only if it still exists and holds no files; once an
            // output has been written into it, a new folder is created, so a later run never
            // collides with a feature class left by an earlier one.
            if (m_tempPaths.ContainsKey(name) &&
                Directory.Exists(m_tempPaths[name].ToString()) && Directory.GetFiles(m_tempPaths[name].ToString()).Length == 0)
            {
                tempFolder = m_tempPaths[name].ToString();
            }
            else
            {
                if (project != null)
                {
                    tempFolder = project.TemporaryFolder.CreateTemporarySubFolder();
                }
                else
                {
                    // Without an active project, the folder goes under the TEMP environment
                    // variable with a new GUID name, so each call gets its own fresh directory.
                    tempFolder = Path.Combine(System.Environment.GetEnvironmentVariable("TEMP"), Guid.NewGuid().ToString());
                }
                Directory.CreateDirectory(tempFolder);
            }

            // Recorded even when the folder was reused, so the key always points at the folder
            // returned by the most recent call.
            m_tempPaths[name] = tempFolder;

            DBUtilities.WorkspaceType workspaceType =
              DBUtilities.GetCurrentWorkspaceType();
            //try to enforce that it used shape file when a temporary directory was specified.
            workspaceType = DBUtilities.WorkspaceType.Shapefile;

            if (workspaceType == DBUtilities.WorkspaceType.Personal)
            {
                return Path.Combine(tempFolder, name + ".mdb/" + name);
            }
            else
            {
                return Path.Combine(tempFolder, name + ".shp");
            }
        }

        /// <summary>
        /// Removes a temporary output named by one of this tool's parameters. The value is parsed
        /// first because currName, the full path to the output, is needed for the file delete after
        /// the geoprocessing delete.
        /// </summary>
        private void DeleteWorkspaceByParameterName(string parameterName)
        {
            IGPValue value = m_paramsSupport.UnpackGPValue(parameterName);

            DBUtilities.WorkspaceType wkpType = DBUtilities.WorkspaceType.Shapefile;
            string wkp = "";
            string fileName = "";
            string currName = "";

            GPFunctionUtilities.ParseOutputDEFeatureClass(value,
                      m_paramsSupport.EnvManager, ref wkpType, ref wkp,
                      ref fileName, ref currName);

            // deleting the mdb workspaces will take care of deleting the temporary use of it.
            m_ipGPUtilities.Delete(value);
            // However, we need to take further actions for shape file workspaces..
            // currName refers to the full path of shape files,
            // We will remove shape and shx... and join folder if it's empty.
            // for shared drive layer file, we need to remove that as well.
            File.Delete(currName);            
        }

        #endregion

        #endregion // Helper functions
    }
}
