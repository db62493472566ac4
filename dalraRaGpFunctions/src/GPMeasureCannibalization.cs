/*
 * Measures how trade-area polygons overlap by configuring and running an external builder object,
 * saves its result as a feature class and layer file, and can also produce a report with one map
 * image per output feature. ParameterInfo declares the tool's inputs. Validate checks them and
 * records where the output goes. InitFunction reads the parameter values, configures the builder
 * and, when a report folder is given, prepares the report tables through InitReport.
 * ExecuteFunction then runs the builder, styles and saves the output layer, and builds the report.
 * Each step hands its results to the next through instance fields, so the steps must run in that
 * order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;

using dalraRa.FunctionFactory;
using ESRI.ArcGIS.Geodatabase;
using dalraRa.Common;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Carto;
using dalraRa.ReportingRuntime;
using ESRI.ArcGIS.Display;
using BAInterfaces;
using ESRI.ArcGIS.Output;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.DataSourcesGDB;
using dalraRa.GpFunctions.properties;
using BABusinessObjectsLib;
using BACommonInterfacesLib;

namespace dalraRa.GpFunctions
{
    /// <summary>
    /// The ProgId and Guid attributes register the class with COM under these identifiers.
    /// </summary>
    [ProgId("dalraRa.TradeArea.GPMeasureCannibalization")]
    [Guid("BA0748D8-F446-4772-AD4E-78167267E1A4")]
    public class GPMeasureCannibalization : BaseReportsGPFunction
    {
        /// <summary>
        /// These names identify the parameters in ParameterInfo, Validate and InitFunction, so each
        /// lookup must use exactly the same string.
        /// </summary>
        public const string IN_FEATURE_LAYER = "InputLayer";
        public const string IN_USE_SELECTED_FEATURES = "UseSelectedFeatures";
        public const string IN_ID_FIELD_NAME = "IDField";
        public const string IN_NAME_FIELD_NAME = "NameField";
        public const string IN_REPORT_NAME = "ReportName";
        public const string IN_REPORT_TITLE = "ReportTitle";
        public const string OUR_REPORT_FOLDER = "ReportOutputDirectory";
        private const string LONG_DESCR = "TA_DESC";
        /// <summary>
        /// Folder name that InitReport passes to FindReportTemplateMetadata to locate the report
        /// template.
        /// </summary>
        private const string MEASURE_CANNIBALIZATION_TEMPLATE_FOLDER = "Measure Cannibalization";

        public const int ImageHeight = 871;
        public const int ImageWidth = 1232;

        private string m_ReportFileName = string.Empty;

        private IFeatureLayer m_TradeAreaLayer;
        /// <summary>
        /// When this is not null, the ID2 and NAME2 report columns and the second envelope lookup
        /// in CreateReportImages use this layer instead of m_TradeAreaLayer.
        /// </summary>
        private IFeatureLayer m_TradeAreaPotentialLayer; // Will be NULL for 1-layer mode

        private bool m_UseSelectedFeatures;
        private string m_IDFieldName;
        /// <summary>
        /// Read only when the potential layer is set. SetReportDataTableFields falls back to
        /// m_IDFieldName or m_NameFieldName when the matching name here is null or empty.
        /// </summary>
        private string m_IDFieldNamePotential;
        private string m_NameFieldName;
        private string m_NameFieldNamePotential;
        private string m_ReportName;
        private string m_ReportTitle;
        private string m_ReportOutputDirectory;
        /// <summary>
        /// Free folder name under the report folder, computed each time ParameterInfo runs. It
        /// stays null if that lookup throws, and Validate also uses it as the default for the
        /// directory test.
        /// </summary>
        private string m_ReportOutputDirectoryDefault;
        /// <summary>
        /// Set only when InitReport creates the report folder. CheckCancelMessage deletes the
        /// folder on cancel only when this is true, so a folder that already existed is kept.
        /// </summary>
        private bool m_ReportOutputDirectoryCreated;

        /// <summary>
        /// Set in ExecuteFunction from the builder's output layer. CreateReportImages does nothing
        /// while it is null.
        /// </summary>
        private IFeatureClass m_OutputFeatureClass;

        private ReportTemplateMetadata m_ReportTemplateMetadata;
        private ReportMetadata m_ReportMetadata;
        private IActiveView m_CurrentView;
        /// <summary>
        /// True only when a view with a screen display is available. When false, CreateReportImages
        /// writes blank placeholder images instead of map snapshots.
        /// </summary>
        private bool m_ShowMap = true;
        /// <summary>
        /// Export size taken from the report template. CreateReportImages converts it into the
        /// pixel rectangle used for each image.
        /// </summary>
        private tagPOINT m_reportImageSize;
        /// <summary>
        /// True only when a report output directory was given. It gates both InitReport and
        /// CreateOutputReport.
        /// </summary>
        bool m_CreateReport;

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        public GPMeasureCannibalization()
            : base()
        {
            // The internal name and category are fixed strings. The display name and description
            // come from localized resources through RMW.GetStr.
            m_name = "MeasureCannibalization";
            m_displayName = RMW.GetStr("IDS_MEASURE_CANIBALIZATION_CAPTION", this);
            m_category = "Trade Areas";
            m_description = RMW.GetStr("IDS_MEASURES_THE_AMOUNT_OF", this);
            m_funcFactory = FunctionFactoryClass.Instance;
            m_metadataFile = "MeasureCannibalization_ba.xml";
            m_helpContext = 15090005;
        }


        /// <summary>
        /// Get the parameter information for the geoprocessing function.
        /// </summary>
        public override IArray ParameterInfo
        {
            get
            {
                try
                {
                    // The base parameters are fetched first but appended only after this tool's
                    // own parameters. Clearing m_paramsSupport keeps repeated reads of this
                    // property from adding the same parameters twice.
                    IArray defaultParameters = base.ParameterInfo;
                    m_paramsSupport.Clear();

                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam(
                        IN_FEATURE_LAYER,
                        RMW.GetStr("IDS_TRADE_AREA", this)
                        ));
                    // The ID field parameter depends on the input layer and excludes the object ID
                    // field. Validate later checks that its values are unique.
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFieldParamWithoutOID(
                        IN_ID_FIELD_NAME,
                        RMW.GetStr("IDS_TRADE_AREA_ID", this),
                        IN_FEATURE_LAYER,
                        null
                        ), IN_FEATURE_LAYER);

                    // Limits the name field to string, integer, small integer, single and double
                    // fields.
                    IGPFieldDomain domain = new GPFieldDomainClass();
                    domain.AddType(esriFieldType.esriFieldTypeString);
                    domain.AddType(esriFieldType.esriFieldTypeInteger);
                    domain.AddType(esriFieldType.esriFieldTypeSmallInteger);
                    domain.AddType(esriFieldType.esriFieldTypeSingle);
                    domain.AddType(esriFieldType.esriFieldTypeDouble);
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFieldParam(
                        IN_NAME_FIELD_NAME,
                        RMW.GetStr("IDS_TRADE_AREA_NAME", this),
                        IN_FEATURE_LAYER,
                        domain
                        ));

                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam(
                        IN_USE_SELECTED_FEATURES,
                        RMW.GetStr("IDS_USE_SELECTED_FEATURES", this),
                        false),
                        IN_FEATURE_LAYER);

                    IGPParameterEdit pe;

                    // Report name and report title are both optional and both default to the same
                    // resource string.
                    pe = m_paramsSupport.CreateInputStringParam(
                        IN_REPORT_NAME,
                        RMW.GetStr("IDS_REPORT2", this),
                        RMW.GetStr("IDS_MEASURE_CANNIB_REPNAME", this));
                    pe.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(pe);

                    pe = m_paramsSupport.CreateInputStringParam(
                        IN_REPORT_TITLE,
                        RMW.GetStr("IDS_REPORT3", this),
                        RMW.GetStr("IDS_MEASURE_CANNIB_REPNAME", this));
                    pe.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(pe);

                    // Reset on every build. When finding the report folder or a free name fails,
                    // the output folder parameter is created with a null default.
                    m_ReportOutputDirectoryDefault = null;
                    try
                    {
                        string ReportDefaultPath = ReportFrameworkUtilities.GetReportFolderPath();

                        m_ReportOutputDirectoryDefault = IOUtilities.GetFreeFilename(
                            ReportDefaultPath,
                            "MeasureCannibalization");
                    }
                    catch
                    {
                    }

                    pe = m_paramsSupport.CreateOutputParam(
                        OUR_REPORT_FOLDER,
                        RMW.GetStr("IDS_REPORT_OUTPUT", this),
                        new DEFolderTypeClass(),
                        m_ReportOutputDirectoryDefault);
                    pe.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(pe);
                    // The output feature class parameter depends on the input layer. Validate
                    // fills in its default path.
                    IGPParameterEdit fcParamEdit = m_paramsSupport.CreateOutputFCParam(
                        "OutputFeatureClass",
                        RMW.GetStr("IDS_OUTPUT_FEATURE", this));
                    m_paramsSupport.AddParameter(fcParamEdit, IN_FEATURE_LAYER);

                    if (defaultParameters != null)
                        m_paramsSupport.AddRangeParameters(defaultParameters);
                    // Reordering happens after the base parameters are appended, so it covers the
                    // full list.
                    m_paramsSupport.RearrangeParameters();
                }
                catch (System.Exception e)
                {
                    // Errors are shown in a dialog, and the getter still returns whatever
                    // parameters were added before the failure.
                    MsgUtilities.ShowErrorDlg(e);
                }
                return m_paramsSupport.Parameters;
            }
        }

        /// <summary>
        /// Runs validation on the input parameters for this function.  Store 
        /// the feture layer that is used in other areas of this function.
        /// </summary>
        /// <param name="paramvalues">The array of inout parameter values.</param>
        /// <param name="updateValues">A flag detailing if we need to update values.</param>
        /// <param name="envMgr">The environment manager.</param>
        /// <returns>The parameter messages.</returns>
        public override IGPMessages Validate(
            IArray paramvalues,
            bool updateValues,
            IGPEnvironmentManager envMgr)
        {
            using (WaitCursor cur = new WaitCursor())
            {
                try
                {
                    base.Validate(paramvalues, updateValues, envMgr);

                    bool bParamsChanged = false;
                    // Restricts the input layer to polygons. The out flag tells whether the layer
                    // parameter changed, and when it did, the output-path and ID-field checks
                    // below are skipped.
                    m_paramsSupport.TestGeometryType(IN_FEATURE_LAYER, new esriGeometryType[] { esriGeometryType.esriGeometryPolygon }, out bParamsChanged);
                    if (bParamsChanged == false)
                    {
                        // A default output path is generated only when values are being updated
                        // and the output parameter has not been validated yet, so a path the user
                        // typed is not replaced.
                        if (updateValues && !m_paramsSupport.Name2Parameter(
                            "OutputFeatureClass").HasBeenValidated)
                        {
                            IGPValue layerIn2Param = m_paramsSupport.UnpackGPValue(IN_FEATURE_LAYER);
                            m_ipGPUtilities.DecodeDETable(
                                layerIn2Param
                                );
                            m_paramsSupport.GenerateDefaultOutputPath(
                                IN_FEATURE_LAYER,
                                "OutputFeatureClass",
                                "");

                            m_paramsSupport.PopulateOutputDataElement(
                                null,
                                "OutputFeatureClass");
                        }
                    }
                    #region // ID Field

                    if (bParamsChanged == false)
                    {
                        // The ID field check runs when its parameter is new, or on the final pass
                        // where updateValues is false.
                        if ((m_paramsSupport.Name2Parameter(IN_ID_FIELD_NAME).HasBeenValidated == false) || (updateValues == false))
                        {
                            // Decoding errors are swallowed here. The null and empty check that
                            // follows then skips the uniqueness test.
                            try
                            {
                                m_TradeAreaLayer = m_paramsSupport.DecodeFeatureLayer(IN_FEATURE_LAYER);
                                m_IDFieldName = m_paramsSupport.GetField(IN_ID_FIELD_NAME).Name;
                            }
                            catch { }
                            if (m_TradeAreaLayer != null && (m_IDFieldName != null) && (m_IDFieldName != ""))
                            {
                                BAException exception = null;
                                // CheckAreaIdField reads every feature of the layer. On failure,
                                // its message and ID are attached to the ID field parameter.
                                bool checkOK = CheckAreaIdField(
                                    m_TradeAreaLayer, m_IDFieldName, out exception
                                    );
                                if (!checkOK)
                                {
                                    m_paramsSupport.SetBadParameterText(
                                        IN_ID_FIELD_NAME, exception.Message, exception.ID
                                        );
                                }
                            }
                        }
                    }
                    #endregion

                    // The out argument replaces the earlier bParamsChanged value, and the string
                    // and directory tests below OR their own results into it.
                    m_paramsSupport.TestUseSelectedOnlyParameter(
                        IN_USE_SELECTED_FEATURES,
                        updateValues,
                        out bParamsChanged);

                    bParamsChanged |= m_paramsSupport.TestStringParam(
                        IN_REPORT_NAME,
                        RMW.GetStr("IDS_MEASURE_CANNIB_REPNAME", this));
                    bParamsChanged |= m_paramsSupport.TestStringParam(
                        IN_REPORT_TITLE,
                        RMW.GetStr("IDS_MEASURE_CANNIB_REPNAME", this));
                    bParamsChanged |= m_paramsSupport.TestDirectoryParam(
                        OUR_REPORT_FOLDER,
                        m_ReportOutputDirectoryDefault,
                        false);

                    // Parsing the output value fills m_wsType, m_workspacePath, m_FCName and
                    // m_layerPath. InitFunction and ExecuteFunction read these fields, so Validate
                    // must run before them.
                    IGPValue outputValue = m_paramsSupport.UnpackGPValue("OutputFeatureClass");
                    GPFunctionUtilities.ParseOutputDEFeatureClass(
                        outputValue,
                        m_paramsSupport.EnvManager,
                        out m_wsType,
                        out m_workspacePath,
                        out m_FCName,
                        out m_layerPath);
                }
                catch (System.Exception e)
                {
                    MsgUtilities.ShowErrorDlg(e);
                }
            }

            return m_paramsSupport.ParamMessages;
        }

        /// <summary>
        /// Copies length, type and scale from the source ID and name fields onto the report columns
        /// ID1, ID2, NAME1 and NAME2, so the report table stores those values in their original
        /// form. With no potential layer, both sides take their schema from the primary layer.
        /// Every other column gets scale -1.
        /// </summary>
        private void SetReportDataTableFields(ReportTemplateMetadata.ReportTableInfo dataTable)
        {
            ArrayList list = dataTable.Fields;
            foreach (ReportTemplateMetadata.ReportTableInfo.FieldInfo field in list)
            {
                if (field.Name == "ID1" || (field.Name == "ID2" && m_TradeAreaPotentialLayer == null))
                {
                    IField idField0 = AnalysisUtilities.GetField(m_TradeAreaLayer.FeatureClass, m_IDFieldName);
                    field.Length = idField0.Length;
                    field.Type = idField0.Type;
                    field.Scale = idField0.Scale;
                }
                else if (field.Name == "ID2" && m_TradeAreaPotentialLayer != null)
                {
                    // Falls back to the primary layer's ID field name when no separate potential
                    // field name is set.
                    string idFieldName = m_IDFieldName;
                    if (m_IDFieldNamePotential != null && m_IDFieldNamePotential.Length > 0)
                        idFieldName = m_IDFieldNamePotential;
                    IField idField1 = AnalysisUtilities.GetField(m_TradeAreaPotentialLayer.FeatureClass, idFieldName);
                    field.Length = idField1.Length;
                    field.Type = idField1.Type;
                    field.Scale = idField1.Scale;
                }
                else if (field.Name == "NAME1" || (field.Name == "NAME2" && m_TradeAreaPotentialLayer == null))
                {
                    IField nameField0 = AnalysisUtilities.GetField(m_TradeAreaLayer.FeatureClass, m_NameFieldName);
                    field.Length = nameField0.Length;
                    field.Type = nameField0.Type;
                    field.Scale = nameField0.Scale;
                }
                else if (field.Name == "NAME2" && m_TradeAreaPotentialLayer != null)
                {
                    string nameFieldName = m_NameFieldName;
                    if (m_NameFieldNamePotential != null && m_NameFieldNamePotential.Length > 0)
                        nameFieldName = m_NameFieldNamePotential;
                    IField nameField1 = AnalysisUtilities.GetField(m_TradeAreaPotentialLayer.FeatureClass, nameFieldName);
                    field.Length = nameField1.Length;
                    field.Type = nameField1.Type;
                    field.Scale = nameField1.Scale;
                }
                else
                {
                    // Do not round the fields anymore, leave them as-is
                    field.Scale = -1;
                }
            }
        }
        /// <summary>
        /// Does nothing unless m_CreateReport is set. SetReportDataTableFields must run before
        /// CreateReportTables so the tables are built with the adjusted column schema, and the
        /// Analysis table must exist before it is handed to the builder as its output table.
        /// </summary>
        private void InitReport()
        {
            if (m_CreateReport)
            {
                // Get Report Data
                m_ReportTemplateMetadata = ReportFrameworkUtilities.FindReportTemplateMetadata(
                    MEASURE_CANNIBALIZATION_TEMPLATE_FOLDER
                    );

                IReportVariableInfo rvi = m_ReportTemplateMetadata.ReportVariables.GetByName("ReportNameVar");
                rvi.Text = RMW.GetStr("IDS_MEASURE_CANNIB_REPNAME_VAR", this);

                // Only a folder created here is flagged, which makes it eligible for deletion if
                // the run is cancelled.
                if (!Directory.Exists(m_ReportOutputDirectory))
                {
                    IOUtilities.CreateFoldersChain(m_ReportOutputDirectory);
                    m_ReportOutputDirectoryCreated = true;
                }

                m_ReportMetadata = new ReportMetadata(
                    m_ReportTemplateMetadata,
                    m_ReportOutputDirectory);

                // This uses the same m_ReportName + ".rpt" file name that InitFunction combines
                // into m_ReportFileName.
                m_ReportMetadata.Report.FileName = m_ReportName + ".rpt";
                m_ReportMetadata.Report.Title = m_ReportTitle;

                ReportTemplateMetadata.ReportTableInfo dataTable =
                    m_ReportTemplateMetadata.GetDataTableByProgName("Analysis");

                SetReportDataTableFields(dataTable);


                List<Object> tempOut;
                // The created report tables are added to m_outputItems.
                m_ReportTemplateMetadata.CreateReportTables(m_ReportOutputDirectory, out tempOut);
                m_outputItems.AddRange(tempOut);


                ITable tblMeasureCann = dataTable.ITable;

                // The builder writes its analysis rows into the report's Analysis table.
                IMeasureCannibalizationParameters2 mc = m_baboFunction as IMeasureCannibalizationParameters2;
                mc.OutTable = tblMeasureCann;
                //------------------------------------------------------------------
                // Calculating reportImageSize that depends on the template

                m_reportImageSize = ReportFrameworkUtilities.GetExportRect(
                    m_ReportTemplateMetadata,
                    m_ReportTemplateMetadata.MapInfo.Name,
                    true);
                IClone cmap = null; // clone map if we need to add it
                try
                {
                    // With no active document view, the code uses the default MXD's map, or a new
                    // empty map, and adds a clone of the trade-area layer to it so images can
                    // still be drawn.
                    m_CurrentView = Utilities.GetDocumentActiveView();
                    if (m_CurrentView == null)
                    {
                        IMap jmap = Utilities.GetMapFromDefaultMXD();
                        if (jmap == null)
                            jmap = new MapClass();
                        m_CurrentView = jmap as IActiveView;

                        cmap = ((IClone)m_TradeAreaLayer).Clone(); // temp clone
                        jmap.AddLayer(cmap as ILayer);
                    }
                    // Map images are drawn only when the view also has a screen display.
                    m_ShowMap = m_CurrentView != null && m_CurrentView.ScreenDisplay != null;
                }
                catch
                {
                    // On any failure, images fall back to placeholders and the temporary layer
                    // clone is removed again.
                    m_ShowMap = false;
                    if (cmap != null)
                        m_CurrentView.FocusMap.DeleteLayer(cmap as ILayer);
                }
            }              
        }
        /// <summary>
        /// Runs only when a report is requested, and only after the builder has produced
        /// m_OutputFeatureClass.
        /// </summary>
        private void CreateOutputReport()
        {
            if (m_CreateReport)
            {
                try
                {
                    CreateReportImages();
                }
                finally
                {
                    // Runs even if image creation throws. It turns off map drawing and, when no
                    // MxDocument is present, removes the trade-area layer from the view's map.
                    m_ShowMap = false;
                    if (Utilities.GetMxDocumentObject() == null && m_CurrentView != null)
                        m_CurrentView.FocusMap.DeleteLayer((ILayer)m_TradeAreaLayer);
                }

                // The MonitorType text is set only when the template defines that object.
                ReportTemplateMetadata.TextObjectInfo info =
                    m_ReportTemplateMetadata.TextObjects.GetByName("MonitorType");
                if (info != null)
                {
                    info.Text = RMW.GetStr("IDS_MEASURE_CANNIB_REPNAME", this);
                }
                   
                List<object> outputItems;
                // Writes the report in the formats given by ReportFormats and adds the produced
                // files to the output items.
                ReportFrameworkUtilities.CreateReport(
                    m_ReportMetadata,
                    m_ReportTemplateMetadata,
                    out outputItems,
                    ReportFormats
                    );
                m_outputItems.AddRange(outputItems);

            }
        }

        /// <summary>
        /// Creates one map image per output feature for the report.
        /// </summary>
        private void CreateReportImages()
        {
            // Returns early when ExecuteFunction has not yet set the output feature class.
            if (m_OutputFeatureClass == null)
                return;
            // Saves the current extent so it can be restored after the view is zoomed to each
            // pair.
            IEnvelope extent = null;
            if (m_ShowMap)
                extent = m_CurrentView.Extent;
            IFeatureCursor cursor = m_OutputFeatureClass.Search(null, false);

            // By default, both sides of each pair are looked up in the primary layer using the
            // same ID field. A potential layer replaces only the second side.
            IFeatureClass fc1 = m_TradeAreaLayer.FeatureClass;
            string fieldName1 = m_IDFieldName;
            IFeatureClass fc2 = m_TradeAreaLayer.FeatureClass;
            string fieldName2 = m_IDFieldName;
            if (m_TradeAreaPotentialLayer != null)
            {
                fc2 = m_TradeAreaPotentialLayer.FeatureClass;
                fieldName2 = m_IDFieldNamePotential;
            }
            int id1FieldID = m_OutputFeatureClass.FindField(
                "ID1");
            int id2FieldID = m_OutputFeatureClass.FindField(
                "ID2");
            int tafieldID1 = fc1.FindField(fieldName1);
            int tafieldID2 = fc2.FindField(fieldName2);
            // PREPARE FOR VAR EXPRESSIONS
            ReportTemplateMetadata.ReportTableInfo t = m_ReportMetadata.Tables[0] as ReportTemplateMetadata.ReportTableInfo;
            string tableName = t.Name;
            string templateName = m_ReportTemplateMetadata.MapInfo.Group.FieldName;


            //------------------------------------------------------------------
            // Get the report image dimensions

            tagRECT selectedRECT = new tagRECT();
            selectedRECT.top = 0;
            selectedRECT.left = 0;
            // Example: a template width of 7200 gives 7200*96/1440 = 480, plus .5 truncates to
            // 480, doubled to 960 pixels. The /1440*96 step converts twips, at 1440 per inch, into
            // 96-dpi pixels.
            selectedRECT.right = (int)(.5 + m_reportImageSize.x * 96 / 1440d) * 2;
            selectedRECT.bottom = (int)(.5 + m_reportImageSize.y * 96 / 1440d) * 2;

            //----------------------------------------------------------------
            int i = 0;
            IFeature feature;
            // Each output feature is one pair and yields one image, named with a running index:
            // MeasureCannibalization0.jpg, MeasureCannibalization1.jpg, and so on.
            while ((feature = cursor.NextFeature()) != null)
            {
                // set the image file name. The name contains a running index.
                // The file is in the report folder.
                string imageFileName = System.IO.Path.Combine(
                    m_ReportOutputDirectory,
                    "MeasureCannibalization" + (i++) + ".jpg");
                // ID1 and ID2 on the output feature hold the IDs of the two trade areas in the
                // pair.
                object id1 = feature.get_Value(id1FieldID);
                object id2 = feature.get_Value(id2FieldID);

                // draw the image on the map
                if (m_ShowMap)
                {
                    // Either envelope is null when no feature in the source layer has that ID.
                    IEnvelope id1Envelope = FindFeatureEnvelope(fc1, fieldName1, id1);
                    IEnvelope id2Envelope = FindFeatureEnvelope(fc2, fieldName2, id2);
                    // When id1Envelope is found, Union enlarges that same envelope object in place
                    // to cover id2's. The extent set below therefore frames both areas of the
                    // pair.
                    IEnvelope images = id1Envelope;
                    if (images == null)
                        images = id2Envelope;
                    else
                        images.Union(id2Envelope);
                    // ShapeCopy hands the painter a copy, so projecting it in DrapPolygon does not
                    // change the output feature's geometry.
                    IGeometry geo = feature.ShapeCopy;
                    // The painter's Dispose deletes the elements it added to the graphics container,
                    // so each image shows only the current pair's polygon.
                    using (MapPainter painter = new MapPainter(m_CurrentView))
                    {
                        // Fill his trade area with ESRI's default bright green
                        painter.DrapPolygon(
                            geo as IPolygon,
                            Color.FromArgb(255, 0, 210, 0));

                        // CreateImage doesn't work unless the map is redrawn for the new 
                        // extent, which is only done when the map has an actual extent
                        m_CurrentView.Extent = id1Envelope;
                        // ImageCreator writes a JPEG of the view for the envelope, at the pixel
                        // size computed above.
                        ImageCreator ic = new ImageCreator(m_CurrentView);
                        ic.CreateImage(imageFileName, id1Envelope, selectedRECT);
                    }
                }
                else
                {
                    // create a 1x1 white bitmap
                    using (Bitmap bitmap = new Bitmap(1, 1))
                    using (Graphics g0 = Graphics.FromImage(bitmap))
                    {
                        // Writing a placeholder keeps one image per output row even when no map
                        // can be drawn.
                        g0.FillRectangle(new SolidBrush(Color.White), 0, 0, 1, 1);
                        bitmap.Save(imageFileName, System.Drawing.Imaging.ImageFormat.Jpeg);
                    }
                }

                // set the condition by matching the condition with the output table
                string s1 = Convert.ToString(id1);
                string s2 = Convert.ToString(id2);
                // Doubled braces emit literal braces. With IDs 12 and 7 the condition reads
                // ({Table.Group} <> '12 vs. 7'), so the image is hidden in every group except the
                // one labelled "12 vs. 7".
                string condition = string.Format("({{{0}.{1}}} <> '{2}')", tableName,
                    templateName, string.Format("{0} vs. {1}", s1, s2));
                ReportMetadata.ImageInfo imageInfo = new ReportMetadata.ImageInfo();
                imageInfo.FileName = imageFileName;
                imageInfo.SuppressCondition = condition;
                m_ReportMetadata.Images.Add(imageInfo);
            }
            // Releases the COM cursor once every feature has been read.
            if (Marshal.IsComObject(cursor)) Marshal.ReleaseComObject(cursor);

            // Restores the extent saved before the loop.
            if (m_ShowMap && m_CreateReport)
                m_CurrentView.Extent = extent;
        }

        /// <summary>
        /// Returns the envelope of the first feature whose field equals the value, or null if there
        /// is none. Only string values are quoted, with embedded apostrophes doubled, so O'Hare
        /// becomes 'O''Hare'. Other values are inserted through ToString.
        /// </summary>
        private IEnvelope FindFeatureEnvelope(IFeatureClass FC, string fieldName, object fieldValue)
        {
            IQueryFilter filter = new QueryFilterClass();
            filter.SubFields = fieldName + "," + FC.ShapeFieldName;
            string delim = "";
            string valStr = fieldValue.ToString();
            if (fieldValue is string) // if the value is a string, wrap it in apostrophes
            {
                delim = "'";
                valStr = valStr.Replace("'", "''"); // replace apostrophe with two consecutive apostrophes
            }
            filter.WhereClause = fieldName + " = " + delim + valStr + delim;
            IFeatureCursor cursor = FC.Search(filter, false);

            IFeature feature = cursor.NextFeature();
            if (feature == null)
                return null;
            return feature.Shape.Envelope;
        }

        /// <summary>
        /// Initializes the function.
        /// </summary>
        /// <returns>The result of the base initialization.</returns>
        protected override bool InitFunction(IGPMessages messages)
        {
            // The folder flag is reset so a cancel in this run cannot delete a folder left over
            // from an earlier run.
            bool ret = base.InitFunction(messages);
            m_ReportOutputDirectoryCreated = false;
            CheckCancelMessage();

            m_TradeAreaLayer = m_paramsSupport.DecodeFeatureLayer(IN_FEATURE_LAYER);
            m_IDFieldName = m_paramsSupport.GetField(IN_ID_FIELD_NAME).Name;
            m_NameFieldName = m_paramsSupport.GetField(IN_NAME_FIELD_NAME).Name;
            m_UseSelectedFeatures = m_paramsSupport.GetBoolValue(IN_USE_SELECTED_FEATURES);
            m_ReportName = m_paramsSupport.GetStringValue(IN_REPORT_NAME);
            m_ReportTitle = m_paramsSupport.GetStringValue(IN_REPORT_TITLE);
            m_ReportOutputDirectory = m_paramsSupport.GetGPValueAsText(OUR_REPORT_FOLDER);

            // Opens the workspace from the path and type that Validate parsed from the output
            // parameter.
            IWorkspace wsBA = CreateWorkspace(m_workspacePath, m_wsType);

            // An empty report name or title defaults to the last path component of the output
            // folder.
            if (m_ReportName == null || m_ReportName.Length == 0)
                m_ReportName = IOUtilities.GetFileName(m_ReportOutputDirectory);
            if (m_ReportTitle == null || m_ReportTitle.Length == 0)
                m_ReportTitle = IOUtilities.GetFileName(m_ReportOutputDirectory);

            // Sets the path returned by the ReportFileName property, and only when a folder was
            // given.
            if (m_ReportOutputDirectory != "" && m_ReportOutputDirectory.Length != 0)
                m_ReportFileName = System.IO.Path.Combine(
                    m_ReportOutputDirectory,
                    m_ReportName + ".rpt");

            // INITIALIZE IMeasureCannibalizationBuilder
            m_baboFunction = new MeasureCannibalizationBuilderClass();
            // The builder receives the layer, ID field, name field, selection flag and output
            // location before InitReport gives it the report table.
            IMeasureCannibalizationParameters2 mc2 =
                m_baboFunction as IMeasureCannibalizationParameters2;
            mc2.TradeAreaLayer = m_TradeAreaLayer;
            mc2.TradeAreaIDField = m_IDFieldName;
            mc2.TradeAreaNameField = m_NameFieldName;
            mc2.UseSelectedFeaturesOnly = m_UseSelectedFeatures;
            IOutputParameters op = mc2 as IOutputParameters;
            op.AnalysisWS = wsBA;
            op.AnalysisFCName = m_FCName;

            // An empty output folder turns off all report work for this run.
            if (m_ReportOutputDirectory == null || m_ReportOutputDirectory.Length == 0)
            {
                m_CreateReport = false;
            }
            else
            {
                m_CreateReport = true;
            }


            // These cancel checks surround InitReport, so a cancel right after the folder is
            // created still removes it.
            CheckCancelMessage();
            InitReport();
            CheckCancelMessage();
            return ret;
        }

        /// <summary>
        /// Executes the function.
        /// </summary>
        protected override void ExecuteFunction(IGPMessages messages)
        {
            // Cancel checks come before and after the base execution, so a cancel stops the run
            // before the builder starts.
            CheckCancelMessage();
            base.ExecuteFunction(messages);
            CheckCancelMessage();
            try
            {
                try
                {
                    // Starts the builder, which can stop early through m_trackCancel.
                    m_baboFunction.Start(m_trackCancel);
                }
                finally
                {
                    // In any case - if function crashed or finished OK - the output
                    // To be added to DE anyway
                    base.AddOutputItem(m_baboFunction);
                }

                CheckCancelMessage();
                // The builder's output layer gets a renderer from AnalysisUtilities before it is
                // saved.
                IOutputParameters op = m_baboFunction as IOutputParameters;
                IFeatureLayer layerOut = op.AnalysisFL;
                ((IGeoFeatureLayer)layerOut).Renderer = AnalysisUtilities.CreateRenderer();

                m_OutputFeatureClass = layerOut.FeatureClass;
                // An empty result raises a user-facing exception before aliases are set or a layer
                // file is saved.
                int rowCount = m_OutputFeatureClass.FeatureCount(null);
                if (rowCount == 0)
                    throw new BAGPUserInfoException(80147); // layer contains no features

                ((ITableFields)layerOut).get_FieldInfo(((ITableFields)layerOut).FindField("A1")).Alias = "A1 (A/B)";
                ((ITableFields)layerOut).get_FieldInfo(((ITableFields)layerOut).FindField("A2")).Alias = "A2 (A/\\B)/(AUB)";
                ((ITableFields)layerOut).get_FieldInfo(((ITableFields)layerOut).FindField("A3")).Alias = "A3 (A/\\B)/A";
                ((ITableFields)layerOut).get_FieldInfo(((ITableFields)layerOut).FindField("A4")).Alias = "A4 (A/\\B)/B";

                // The layer is named after the folder that holds the layer file: for
                // out\Run1\x.lyr the name is Run1.
                layerOut.Name = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(m_layerPath));
                if (!DBUtilities.SaveLayerFile(layerOut, m_layerPath))
                    throw new BAGPException(80146); // cannot save layer file

                CheckCancelMessage();
                // The report is built only after the layer file has been saved.
                CreateOutputReport();
            }
            catch (COMException e)
            {
                // Only the low 16 bits of the COM error code are compared. A code of 0x1001 is
                // turned into the localized no-overlap message, and every other COM error is
                // rethrown.
                int winError = 0xFFFF & e.ErrorCode;
                if (winError == 0x1001)
                {
                    string message = RMW.GetStr("IDS_NO_CANNIBALIZATION_SINCE_NO_OVERLAP", this);
                    throw new BAUserInfoException(message); // no areas overlap
                }
                else
                    throw e;
            }

        }

        /// <summary>
        /// Builds a 96-dpi JPEG exporter whose pixel bounds are the given rectangle.
        /// </summary>
        private IExport CreateExporter(tagRECT tagRect)
        {
            IExport export = new ExportJPEGClass();
            export.Resolution = 96;

            IEnvelope envelope = new EnvelopeClass();
            envelope.PutCoords(tagRect.left, tagRect.top, tagRect.right, tagRect.bottom);
            export.PixelBounds = envelope;

            return export;
        }
        /// <summary>
        /// Returns true when the user has not cancelled. Otherwise it shows a cancelling message
        /// and throws.
        /// </summary>
        private bool CheckCancelMessage()
        {
            try
            {
                ProgressorUtilities.CheckCancel(m_trackCancel);
            }
            catch (CancelException e)
            {
                ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_CANCELLING", this));
                // A cancel at any check point deletes the whole report folder if this run created
                // it, including files created earlier in this run. The CancelException is then
                // rethrown so the caller still stops.
                if (m_ReportOutputDirectoryCreated && System.IO.Directory.Exists(m_ReportOutputDirectory))
                {
                    System.IO.Directory.Delete(m_ReportOutputDirectory, true);
                }
                throw e;
            }
            return true;
        }

        // Check the Area (Source Area) ID field for validness
        public static bool CheckAreaIdField(IFeatureLayer featureLayer, string AreaIdFieldName, out BAException error)
        {
            // A missing layer and an empty field name each produce their own error before any data
            // is read.
            if (featureLayer == null)
            {
                error = new BAGPException(
                    80148);
                // Area layer might not be set due to a previous error
                return false;
            }

            if (AreaIdFieldName == null || AreaIdFieldName == "")
            {
                error = new BAGPException(
                    80149);
                return false;
            }

            IFeatureClass fc = featureLayer.FeatureClass;
            IQueryFilter filter = new QueryFilterClass();
            filter.SubFields = AreaIdFieldName; // no shape is needed
            // A field name that is not found in the layer produces error 728, which includes that
            // name.
            int fieldId = fc.FindField(AreaIdFieldName);
            if (fieldId < 0)
            {
                error = new BAGPException(
                    728, null, AreaIdFieldName);
                return false;
            }
            IFeatureCursor cursor = fc.Search(filter, false);
            IFeature feature;

            // Run a loop in order to check if Area ID field contains
            // duplicate values
            System.Collections.Hashtable hashFieldValues = new System.Collections.Hashtable();
            while ((feature = cursor.NextFeature()) != null)
            {
                object fieldValue = feature.get_Value(fieldId);
                if (hashFieldValues.ContainsKey(fieldValue))
                {
                    // The scan stops at the first repeated value.
                    error = new BAGPException(80150); // should be unique
                    return false; // duplicate values are not allowed
                }
                hashFieldValues.Add(fieldValue, true);
            }
            // Reaching this point means every feature was read and no duplicate was found.
            error = null;
            return true;
        }

        /// <summary>
        /// cleans up the function.
        /// </summary>
        protected override void CleanUpFunction()
        {
            // This class adds no cleanup of its own beyond the base class.
            base.CleanUpFunction();
        }

        /// <summary>
        /// Holds an empty string until InitFunction runs with a non-empty report folder.
        /// </summary>
        public string ReportFileName
        {
            get { return m_ReportFileName; }
        }

        /// <summary>
        /// Always reads false and ignores any value assigned to it. Map drawing is controlled by
        /// m_ShowMap instead.
        /// </summary>
        [Obsolete("This parameter is ignored")]
        public bool ShowMap
        {
            get { return false; }
            set { }
        }

        #region Nested type: MapPainter

        /// <summary>
        /// Draws temporary polygon graphics onto a view and removes every one of them in Dispose.
        /// It does nothing at all when the view is null or has no screen display.
        /// </summary>
        public class MapPainter : IDisposable
        {
            private IGraphicsContainer GraphicsContainer { get; set; }
            private IActiveView CurrentView { get; set; }
            private short CacheIndex { get; set; }
            private readonly List<IElement> m_PaintedElements = new List<IElement>();

            public MapPainter(IActiveView currentView)
            {
                CurrentView = currentView;
                if (!ViewIsValid)
                {
                    return;
                }
                // Prefers the document focus map's graphics container and falls back to the view
                // itself.
                GraphicsContainer = Utilities.GetDocumentFocusMap() as IGraphicsContainer ??
                                    CurrentView as IGraphicsContainer;

                // A separate display cache holds the directly drawn polygons. Dispose invalidates
                // it and removes it.
                CacheIndex = CurrentView.ScreenDisplay.AddCache();
            }

            private bool ViewIsValid
            {
                get { return CurrentView != null && CurrentView.ScreenDisplay != null; }
            }


            public IElement DrapPolygon(IPolygon polygon, Color polygonColor)
            {
                if (!ViewIsValid)
                {
                    return null;
                }
                // The RGB value comes from ToArgb, and the alpha channel of the color is used as
                // the transparency value.
                IRgbColor color = new RgbColorClass { RGB = polygonColor.ToArgb(), Transparency = polygonColor.A };
                ISimpleFillSymbol symbol = new SimpleFillSymbolClass { Color = (IColor)color, Style = esriSimpleFillStyle.esriSFSSolid };
                // The polygon is projected into this map's spatial reference before it becomes an
                // element.
                IMap map = Utilities.GetDocumentFocusMap() ?? CurrentView as IMap;

                // perform projection
                polygon.Project(map.SpatialReference);

                IElement fillShape = new PolygonElementClass
                {
                    Geometry = (IGeometry)polygon,
                    Symbol = symbol as IFillSymbol
                };
                // Each element added is recorded so that Dispose can delete it.
                GraphicsContainer.AddElement(fillShape, 0);
                m_PaintedElements.Add(fillShape);

                object mxDoc = Utilities.GetMxDocumentObject();
                // Direct drawing into the screen cache happens only when an MxDocument is
                // available. Outside it, only the graphics element is added.
                if (mxDoc != null)
                {
                    IScreenDisplay display = CurrentView.ScreenDisplay;
                    display.StartDrawing(display.get_CacheMemDC(CacheIndex),
                                         Utilities.GetDocumentActiveView(mxDoc).get_ScreenCacheID(
                                             esriViewDrawPhase.esriViewBackground, null)
                                         );
                    display.SetSymbol((ISymbol)symbol);
                    display.DrawPolygon((IGeometry)polygon);
                    display.FinishDrawing();
                    display.Invalidate(null, false, CacheIndex);
                }
                return fillShape;
            }

            /// <summary>
            /// Removes one painted element and invalidates the cache. A null element or an invalid
            /// view is ignored.
            /// </summary>
            public void RemovePolygon(IElement polygonElement)
            {
                if (!ViewIsValid || polygonElement == null)
                {
                    return;
                }
                GraphicsContainer.DeleteElement(polygonElement);
                m_PaintedElements.Remove(polygonElement);
                CurrentView.ScreenDisplay.Invalidate(null, false, CacheIndex);
            }

            /// <summary>
            /// Deletes every recorded element, then invalidates the cache and removes it.
            /// </summary>
            public void Dispose()
            {
                if (!ViewIsValid)
                {
                    return;
                }
                foreach (IElement element in m_PaintedElements)
                {
                    GraphicsContainer.DeleteElement(element);
                }
                m_PaintedElements.Clear();
                CurrentView.ScreenDisplay.Invalidate(null, false, CacheIndex);
                CurrentView.ScreenDisplay.RemoveCache(CacheIndex);
            }

        }

        #endregion
    }
}
