/*
 * Builds a map series from a polygon boundary layer: for each chosen feature, or for each distinct
 * value of a grouping field, it zooms the map to that area and exports a picture. The pictures can
 * go into a report built from a template, be saved as standalone image files, or both.
 * ParameterInfo declares the tool's parameters. Validate runs as the user edits them, turning
 * dependent parameters on or off and refilling their pick lists from the live layer. InitFunction
 * copies the validated values into instance fields and opens the feature cursor. ExecuteFunction
 * reads those fields, so it relies on InitFunction having returned true first; it walks the
 * cursor, changes the map extent and the layer's definition expression for each feature, and
 * restores both afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using System.Drawing.Printing;
using System.Drawing.Imaging;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geoprocessing;
using Microsoft.Win32;
using BACommon;
using DocumentFormat.OpenXml.Packaging;
using System.Runtime.InteropServices;

namespace dalraRa.GpFunctions
{
    #region class ExecReports
    /// <summary>
    /// These COM registration attributes give the class a fixed ProgId and CLSID, so it can be
    /// created by those identifiers.
    /// </summary>
    [System.Runtime.InteropServices.ProgId("dalraRa.Reports.GPMapSeriesReport")]
    [System.Runtime.InteropServices.Guid("7c8df503-476c-4437-8a02-6f22dfa119cf")]
    public class GPMapSeriesReport : ReportingRuntime.BaseReportsGPFunction
    {
        /// <summary>
        /// One formatter is shared by all instances and used with its default settings. FormatValue
        /// uses it to turn double and single field values into text.
        /// </summary>
        static private ESRI.ArcGIS.esriSystem.INumericFormat s_numericFormat = new ESRI.ArcGIS.esriSystem.NumericFormat() as ESRI.ArcGIS.esriSystem.INumericFormat;

        /// <summary>
        /// Sets the maximum number of heading rows. It sizes the three header arrays and the
        /// FLD1..FLD5 report columns. Value-table rows beyond this count draw a warning in
        /// TestHeaders and are not read by InitFunction.
        /// </summary>
        public const int c_numOfHeaders = 5;

        /// <summary>
        /// The report's TIFF map images are exported at this dots-per-inch value. ExecuteFunction
        /// also uses it to scale the template's map frame size into pixels.
        /// </summary>
        public const int c_reportImageResolution = 150;

        /// <summary>
        /// This is the boundary layer's definition-expression interface. ExecuteFunction overwrites
        /// the expression for each feature so that only the current area draws, then puts the saved
        /// expression back.
        /// </summary>
        private ESRI.ArcGIS.Carto.IFeatureLayerDefinition m_flDef;
        private ESRI.ArcGIS.Carto.IFeatureLayer m_fl;
        private IFeatureClass m_featureClass;
        /// <summary>
        /// InitFunction opens this cursor with one of three queries, depending on the filter mode.
        /// ExecuteFunction reads it to the end and releases the COM object, setting the field back
        /// to null.
        /// </summary>
        private IFeatureCursor m_featureCursor;
        /// <summary>
        /// Holds two counts. In InitFunction it is the number of features to process, used for the
        /// empty-input check and the progress range. ExecuteFunction resets it to 0 and then counts
        /// the features it actually outputs.
        /// </summary>
        private int m_featureCount;
        private int m_idFieldIndex;
        /// <summary>
        /// Holds the start of a where clause, such as a quoted OID field followed by " = ", to
        /// which the current value is appended. An empty string means the layer's definition
        /// expression is left alone.
        /// </summary>
        private string m_defQuery;
        /// <summary>
        /// This index is -1 unless the filter is GROUP_BY_FIELD and the named field exists.
        /// ExecuteFunction uses it to choose between the per-feature path and the per-group path.
        /// </summary>
        private int m_groupFieldIndex;
        /// <summary>
        /// Holds the quoted grouping field plus " = ", with an opening single quote added when the
        /// field is a string. ExecuteFunction appends each group value, plus a closing quote for
        /// strings.
        /// </summary>
        private string m_groupFieldQuery;
        private bool m_isStringGroup;
        private bool m_createReport;
        private string m_reportTitle;
        private string m_reportPath;
        private bool m_exportToImages;
        private string m_imageFormat;
        private double m_imageFormatResolution;
        private string m_imagesPath;
        /// <summary>
        /// These two fields keep the image format and resolution seen on the previous Validate
        /// call. Validate uses them to tell a format change apart from a resolution the user typed.
        /// </summary>
        private string m_oldImageFormat;
        private double m_oldImageFormatResolution;
        /// <summary>
        /// Maps an image format name to the resolution last used with it, kept across Validate
        /// calls. Switching back to a format restores the resolution the user chose for it.
        /// </summary>
        private Hashtable m_formatToResolution;
        private BAInterfaces.IReportBuilder m_reportBuilder;
        private BAInterfaces.IReportTemplateMetadata m_templateMeta;
        /// <summary>
        /// Holds one field index per heading slot. InitFunction packs the non-empty rows from slot
        /// 0 upward, and unused slots hold -1, which every reader treats as "no heading".
        /// </summary>
        private int[] m_headingFieldIdxses;
        private ESRI.ArcGIS.Geodatabase.esriFieldType[] m_headingFieldTypes;
        private string[] m_headerNames;
        private ESRI.ArcGIS.Geodatabase.esriFieldType m_idFieldType;

        /// <summary>
        /// Only polygon layers are accepted as input, through ValidInputParameterType. The three
        /// header arrays are sized to c_numOfHeaders. m_oldImageFormat starts empty, so the first
        /// Validate with image export on sees the chosen format as a change and applies that
        /// format's default resolution.
        /// </summary>
        public GPMapSeriesReport() :
            base()
        {
            m_oldImageFormat = "";
            m_formatToResolution = new Hashtable();
            m_headingFieldIdxses = new int[c_numOfHeaders];
            m_headingFieldTypes = new ESRI.ArcGIS.Geodatabase.esriFieldType[c_numOfHeaders];
            m_headerNames = new string[c_numOfHeaders];
            ValidInputParameterType = new ESRI.ArcGIS.Geometry.esriGeometryType[1] { ESRI.ArcGIS.Geometry.esriGeometryType.esriGeometryPolygon };
            m_name = "MapSeriesReport";
            m_displayName = Common.RMW.GetStr("IDS_MAP_SERIES", this);
            m_category = "Reports";
            m_description = Common.RMW.GetStr("IDS_GENERATES_MAP_SERIES", this);
            m_funcFactory = FunctionFactory.FunctionFactoryClass.Instance;
            m_metadataFile = "MapSeriesReport_ba.xml";
            m_helpContext = 15040013;
        }

        #region Properties

        /// <summary>
        /// The whole parameter list is rebuilt each time this property is read: the list is cleared
        /// and every parameter is created again. Later code looks parameters up by the names given
        /// here, so a rename must be made in every method of this class that uses that name.
        /// </summary>
        override public IArray ParameterInfo
        {
            get
            {
                // The base list is read before Clear, so its parameters (including the
                // environment-setter inputs) can be appended after this tool's own parameters at
                // the end.
                IArray arr = base.ParameterInfo as IArray;

                m_paramsSupport.Clear();

                m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam("InputBoundaryLayer", Common.RMW.GetStr("IDS_BOUNDARY_LAYER", this)));

                // Its pick list (ALL, SINGLE, SELECTED, GROUP_BY_FIELD) is not set here.
                // TestFeaturesFilterParams builds it during validation, because SELECTED is
                // offered only when the layer has a selection.
                m_paramsSupport.AddParameter(m_paramsSupport.CreateInputStringParam("All_Or_Single_Or_Selected", Common.RMW.GetStr("IDS_FEATURES_TO_USE", this), ""), "InputBoundaryLayer", "IDField");

                // Holds a field name. Its field pick list is filled during validation. For SINGLE
                // it picks the label shown next to each OID, and for GROUP_BY_FIELD it picks the
                // field whose distinct values form the groups.
                IGPParameterEdit paramByIDorByName = m_paramsSupport.CreateInputStringParam("ByID_Or_ByName", Common.RMW.GetStr("IDS_SELECT_BY", this), "");
                paramByIDorByName.ParameterType = ESRI.ArcGIS.Geoprocessing.esriGPParameterType.esriGPParameterTypeOptional;
                m_paramsSupport.AddParameter(paramByIDorByName, "InputBoundaryLayer", "All_Or_Single_Or_Selected");

                // Holds text in the form "OID" or "OID: label", taken from the list built in
                // TestFeaturesFilterParams. InitFunction splits it on ':' and parses the leading
                // number as the OID to query.
                IGPParameterEdit paramSingle_Site = m_paramsSupport.CreateInputStringParam("Single_Site", Common.RMW.GetStr("IDS_FEATURE", this), "");
                paramSingle_Site.ParameterType = ESRI.ArcGIS.Geoprocessing.esriGPParameterType.esriGPParameterTypeOptional;
                m_paramsSupport.AddParameter(paramSingle_Site, "InputBoundaryLayer", "All_Or_Single_Or_Selected", "ByID_Or_ByName");

                // this domain is for the idField
                IGPFieldDomain domain = new GPFieldDomainClass();
                // The ID field may only be a string or numeric field. Its value is written into
                // the report's ID column and into the filter expression passed with each map
                // image.
                domain.AddType(ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeString);
                domain.AddType(ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeSmallInteger);
                domain.AddType(ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeInteger);
                domain.AddType(ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeSingle);
                domain.AddType(ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeDouble);
                m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFieldParam("IDField", Common.RMW.GetStr("IDS_ID_FIELD_NAME", this), "InputBoundaryLayer", domain), "InputBoundaryLayer");


                #region Headings Value Table and fields

                // Sets up a two-column value table: column 0 is a field of the boundary layer and
                // column 1 is the header text shown for it. TestHeaders and InitFunction read the
                // columns by these positions.
                IGPValueTableType vtType = new GPValueTableType() as IGPValueTableType;

                IGPParameterEdit firstCell = m_paramsSupport.CreateInputParam(
                    "ReportMapSeriesHeadersAndFields",
                    Common.RMW.GetStr("IDS_HEADERSANDFIELDSTOAPPEAR", this),
                    vtType as IGPDataType,
                    "");

                IGPValueTable vt = new GPValueTableClass();

                IGPDataType dtField = new FieldType() as IGPDataType;
                // Column 0 holds a field. The extra arguments after the column name are left as
                // given.
                vtType.AddDataType(dtField, "Field", 100, null);
                IGPDataType dtString = new GPStringType() as IGPDataType;
                vtType.AddDataType(dtString, Common.RMW.GetStr("IDS_MAPSERIES_HEADER", this), 100, null);

                firstCell.AddDependency("InputBoundaryLayer");
                vt.AddDataType(dtField);
                vt.AddDataType(dtString);

                // Heading fields are limited to numeric and string types. FormatValue formats the
                // numeric types and falls back to ToString for strings.
                IGPFieldDomain fldDomain = new GPFieldDomain() as IGPFieldDomain;
                fldDomain.AddType(ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeSmallInteger);
                fldDomain.AddType(ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeInteger);
                fldDomain.AddType(ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeSingle);
                fldDomain.AddType(ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeDouble);
                fldDomain.AddType(ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeString);
                firstCell.Domain = fldDomain as IGPDomain;

                // The parameter starts with an empty table, so reading RecordCount later works
                // even before the user adds any rows.
                firstCell.Value = vt as IGPValue;
                m_paramsSupport.AddParameter(firstCell);

                #endregion

                // When this is true and the layer is visible, InitFunction sets a
                // definition-expression prefix, so each exported map draws only the current
                // feature or group from this layer.
                m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam("HideInactiveTAs", Common.RMW.GetStr("IDS_HIDE_INACTIVE_TAS", this), true));

                m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam("CreateReport", Common.RMW.GetStr("IDS_CREATE3", this), true));

                IGPParameterEdit paramOutputReportTitle = m_paramsSupport.CreateInputStringParam("ReportTitle", Common.RMW.GetStr("IDS_REPORT3", this), "");
                paramOutputReportTitle.ParameterType = ESRI.ArcGIS.Geoprocessing.esriGPParameterType.esriGPParameterTypeOptional;
                m_paramsSupport.AddParameter(paramOutputReportTitle, "CreateReport");

                // This is the report folder. Validate supplies a default path when it is empty.
                // InitFunction refuses the run if the folder already exists.
                IGPParameterEdit paramOutputFolder = m_paramsSupport.CreateOutputParam(
                                "OutputFolder",
                                Common.RMW.GetStr("IDS_REPORT_OUTPUT", this),
                                new ESRI.ArcGIS.DataSourcesFile.DEFolderType() as IGPDataType,
                                "");
                paramOutputFolder.ParameterType = ESRI.ArcGIS.Geoprocessing.esriGPParameterType.esriGPParameterTypeOptional;
                m_paramsSupport.AddParameter(paramOutputFolder, "CreateReport");

                // Image export is off by default. Validate rejects the run only when both this and
                // CreateReport are off.
                m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam("ExportToImages", Common.RMW.GetStr("IDS_EXPORT_TO_IMAGES", this), false));

                IGPParameterEdit paramImagesFormat = m_paramsSupport.CreateInputStringParam("ImagesFormat", Common.RMW.GetStr("IDS_IMAGE_FORMAT", this), "");

                // The codes are upper-cased System.Drawing ImageFormat names. ExecuteFunction
                // picks its exporter by comparing m_imageFormat with the same upper-cased strings,
                // so both places must produce identical text.
                IGPCodedValueDomain imgCvd = new GPCodedValueDomain() as IGPCodedValueDomain;
                imgCvd.AddStringCode(ImageFormat.Jpeg.ToString().ToUpper(), ImageFormat.Jpeg.ToString().ToUpper());
                imgCvd.AddStringCode(ImageFormat.Bmp.ToString().ToUpper(), ImageFormat.Bmp.ToString().ToUpper());
                imgCvd.AddStringCode(ImageFormat.Gif.ToString().ToUpper(), ImageFormat.Gif.ToString().ToUpper());
                imgCvd.AddStringCode(ImageFormat.Emf.ToString().ToUpper(), ImageFormat.Emf.ToString().ToUpper());
                imgCvd.AddStringCode(ImageFormat.Png.ToString().ToUpper(), ImageFormat.Png.ToString().ToUpper());
                imgCvd.AddStringCode(ImageFormat.Tiff.ToString().ToUpper(), ImageFormat.Tiff.ToString().ToUpper());
                paramImagesFormat.Domain = imgCvd as IGPDomain;
                paramImagesFormat.ParameterType = ESRI.ArcGIS.Geoprocessing.esriGPParameterType.esriGPParameterTypeOptional;
                m_paramsSupport.AddParameter(paramImagesFormat, "ExportToImages");

                // The default resolution is 0. Validate reads 0 as "not set yet" and replaces it
                // with the chosen format's default.
                IGPParameterEdit paramImagesResolution = m_paramsSupport.CreateInputNumericParam("ImagesFormatResolution", Common.RMW.GetStr("IDS_IMAGE_RESOLUTION", this), "", 0);
                paramImagesResolution.ParameterType = ESRI.ArcGIS.Geoprocessing.esriGPParameterType.esriGPParameterTypeOptional;
                m_paramsSupport.AddParameter(paramImagesResolution, "ExportToImages");

                IGPParameterEdit paramOutputFolderImages = m_paramsSupport.CreateOutputParam(
                                "OutputFolderImages",
                                Common.RMW.GetStr("IDS_REPORT_OUTPUT_IMAGES", this),
                                new ESRI.ArcGIS.DataSourcesFile.DEFolderType() as IGPDataType,
                                "");
                paramOutputFolderImages.ParameterType = ESRI.ArcGIS.Geoprocessing.esriGPParameterType.esriGPParameterTypeOptional;
                m_paramsSupport.AddParameter(paramOutputFolderImages, "ExportToImages");

                
                #region get document page orientation to assign default
                // The orientation default follows the open document's page. It stays false
                // (portrait) when there is no document or no page.
                bool isLandscape = false;
                Object document = Common.Utilities.GetMxDocumentObject();
                if (document != null)
                {
                    IPage  docPage = Common.Utilities.GetDocumentPageLayout(document).Page;

                    if (docPage != null)
                    {
                        // 2 is the landscape page orientation
                        if (docPage.Orientation == 2)
                        {
                            isLandscape = true;
                        }
                    }

                }

                #endregion

                // The orientation picks the P or L report template and the map frame size used for
                // the report images.
                m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam("ReportMapSeriesLandscapeOrientation", Common.RMW.GetStr("IDS_LANDSCAPE_ORIENTATION", this), isLandscape));

                #region Handle additional parameter lists

                // We add the list of (input) parameters that was passed to us this includes the input to env setters.
                if (arr != null)
                {
                    // Parameters passed in from the base (including environment inputs) are
                    // appended last, after all of this tool's own parameters.
                    m_paramsSupport.AddRangeParameters(arr);
                }
                #endregion

                return m_paramsSupport.Parameters;
            }
        }

        #endregion



        #region Validation

        /// <summary>
        /// Parameters are tested in dependency order: the boundary layer first, then the filter
        /// chain that reads it, then the ID field, then the report group and the image group. The
        /// method returns the collected messages, and badParam only gates later dependent checks.
        /// </summary>
        public override ESRI.ArcGIS.Geodatabase.IGPMessages Validate(ESRI.ArcGIS.esriSystem.IArray paramvalues, bool updateValues, ESRI.ArcGIS.Geoprocessing.IGPEnvironmentManager envMgr)
        {
            bool badParam = false;

            base.Validate(paramvalues, updateValues, envMgr);

            // During an update pass, a layer that has already been validated is not tested again.
            // A full pass (updateValues false) always tests it.
            if (!m_paramsSupport.Name2Parameter("InputBoundaryLayer").HasBeenValidated || !updateValues)
            {
                m_paramsSupport.TestInputDataElementParameter(ValidInputParameterType, "InputBoundaryLayer", ref badParam, m_checkDerived);
            }

            // The first argument is a copy of badParam after the layer test, so the filter chain
            // knows whether the layer failed. The ref argument lets it mark further failures.
            TestFeaturesFilterParams(badParam, updateValues, ref badParam);

            if (!m_paramsSupport.Name2Parameter("IDField").HasBeenValidated || !updateValues)
            {
                m_paramsSupport.TestFieldParameter("IDField", ref badParam);
            }

            m_paramsSupport.TestBoolParameter("HideInactiveTAs", ref badParam);

            // These defaults apply when the folders are empty. Images default to an "Images"
            // subfolder of whichever report path ends up being used.
            string reportPath = dalraRa.ReportingRuntime.ReportFrameworkUtilities.GetDefaultReportPathWithReportName("Map Series");
            string imagesPath = reportPath;

            // Report Group

            m_paramsSupport.TestBoolParameter("CreateReport", ref badParam);

            // When no report is wanted, its parameters are disabled and marked good, so empty
            // values there do not block the run.
            if (m_paramsSupport.GetBoolValue("CreateReport") == false)
            {
                m_paramsSupport.EnableParameter("ReportTitle", false);
                m_paramsSupport.SetGoodParameter("ReportTitle");

                m_paramsSupport.EnableParameter("OutputFolder", false);
                m_paramsSupport.SetGoodParameter("OutputFolder");

                m_paramsSupport.EnableParameter("ReportMapSeriesHeadersAndFields", false);
                m_paramsSupport.SetGoodParameter("ReportMapSeriesHeadersAndFields");
            }
            else
            {
                // TestStringParam returns true on failure. The second argument is the default
                // title used when the value is empty.
                badParam |= m_paramsSupport.TestStringParam("ReportTitle", Common.RMW.GetStr("IDS_MAP_SERIES", this));

                // A failing directory test marks the group bad. Otherwise the chosen folder
                // becomes the base for the default images path too, giving OutputFolder\Images.
                if (m_paramsSupport.TestDirectoryParam("OutputFolder", reportPath, false))
                {
                    badParam = true;
                }
                else
                {
                    // take the supplied directory as the report path and images path
                    imagesPath = reportPath = m_paramsSupport.GetStringValue("OutputFolder");
                }

                m_paramsSupport.EnableParameter("ReportMapSeriesHeadersAndFields", true);

                // Header rows are checked only when a report is wanted, because only the report
                // uses the header names.
                TestHeaders(updateValues, ref badParam);
            }

            // Images Group

            m_paramsSupport.TestBoolParameter("ExportToImages", ref badParam);

            if (m_paramsSupport.GetBoolValue("ExportToImages") == false)
            {
                m_paramsSupport.EnableParameter("ImagesFormat", false);
                m_paramsSupport.SetGoodParameter("ImagesFormat");

                m_paramsSupport.EnableParameter("ImagesFormatResolution", false);
                m_paramsSupport.SetGoodParameter("ImagesFormatResolution");

                m_paramsSupport.EnableParameter("OutputFolderImages", false);
                m_paramsSupport.SetGoodParameter("OutputFolderImages");
            }
            else
            {
                // if you modify the ImagesFormat parameter, mind that it will change also the ImagesFormatResolution

                badParam |= m_paramsSupport.TestStringParam("ImagesFormat", ImageFormat.Jpeg.ToString().ToUpper());

                m_paramsSupport.TestDoubleParameter("ImagesFormatResolution", ref badParam);

                badParam |= m_paramsSupport.TestDirectoryParam("OutputFolderImages", imagesPath + @"\Images", false);

                m_paramsSupport.EnableParameter("ImagesFormatResolution", true);

                // set the default resolution if the resolution hasn't been set yet
                string imageFormat = m_paramsSupport.GetStringValue("ImagesFormat");
                double resolution = m_paramsSupport.GetDoubleValue("ImagesFormatResolution");
                double defaultResolution = 0;
                // The cache is filled on first use from the framework's stored default for that
                // format. After that it holds the last resolution used with the format.
                if (m_formatToResolution.ContainsKey(imageFormat))
                {
                    defaultResolution = (double)m_formatToResolution[imageFormat];
                }
                else
                {
                    defaultResolution = dalraRa.ReportingRuntime.ReportFrameworkUtilities.GetFormatResolution(imageFormat);
                    m_formatToResolution[imageFormat] = defaultResolution;
                }
                if (imageFormat != m_oldImageFormat || resolution != defaultResolution)
                {
                    if ((resolution == 0) || (imageFormat != m_oldImageFormat && m_oldImageFormatResolution == resolution))
                    {
                        resolution = defaultResolution;
                        m_paramsSupport.SetDoubleValue("ImagesFormatResolution", resolution);
                        m_paramsSupport.TestDoubleParameter("ImagesFormatResolution", ref badParam);
                    }
                    // The cache and the old values are updated only on a change. Unchanged calls
                    // leave them as they are.
                    m_formatToResolution[imageFormat] = resolution;
                    m_oldImageFormat = imageFormat;
                    m_oldImageFormatResolution = resolution;
                }

            }

            // With both outputs off, a bad-parameter message identified by 80003 is set, because
            // the run would produce nothing.
            if (m_paramsSupport.GetBoolValue("CreateReport") == false && m_paramsSupport.GetBoolValue("ExportToImages") == false)
            {
                m_paramsSupport.SetBadParameter(80003, 6, m_paramsSupport.ParamMessages);
            }
            return m_paramsSupport.ParamMessages;
        }

        /// <summary>
        /// Checks that each column-0 entry is a field of the boundary table. It also fills a
        /// missing header cell with an empty string, or with the field alias on rows after the
        /// first.
        /// </summary>
        void TestHeaders(bool updateValues, ref bool bad)
        {
            // used to check for non-null values
            IDETable deInputFeatures = m_ipGPUtilities.DecodeDETable(m_paramsSupport.UnpackGPValue("InputBoundaryLayer"));

            IGPValueTable vtHeaders = m_paramsSupport.UnpackGPValue("ReportMapSeriesHeadersAndFields") as IGPValueTable;

            // Rows beyond c_numOfHeaders only draw a warning. They are still checked here, but
            // InitFunction stops reading at that many rows.
            if (vtHeaders.RecordCount > c_numOfHeaders)
            {
                m_paramsSupport.SetWarningParameter("ReportMapSeriesHeadersAndFields", 80054, c_numOfHeaders.ToString());
            }
            for (int i = 0; i < vtHeaders.RecordCount; i++)
            {
                IGPValue val = vtHeaders.GetValue(i, 0);
                val.GetAsText();
                m_paramsSupport.TestFieldGPValue(val, "ReportMapSeriesHeadersAndFields", ref bad, deInputFeatures, false);

                // see that the header name is set up
                if (bad == false)
                {
                    IGPValue headerName = vtHeaders.GetValue(i, 1);
                    // A header cell that holds neither a field nor a GP string is replaced by an
                    // empty GP string, so the alias assignment below has a value to write into.
                    if (!(headerName is IField))
                    {
                        IGPString headerNameStr = headerName as IGPString;
                        if (headerNameStr == null)
                        {
                            headerNameStr = new GPVariant() as IGPString;
                            headerNameStr.Value = "";
                            vtHeaders.SetValue(i, 1, headerNameStr as IGPValue);
                        }
                        // Row 0 keeps an empty header on purpose. In the report, the first value
                        // is prefixed with its header name only when that name is non-empty.
                        if (String.IsNullOrEmpty(headerNameStr.Value) && i > 0)
                        {
                            //if this isn't the first field, make default the field alias
                            Field field = val as Field;
                            if (field != null)
                            {
                                headerNameStr.Value = field.AliasName;
                            }
                        }
                    }
                }
            }

        }

        

        /// <summary>
        /// Validates the cascade "features to use" → "select by" field → single feature. Each level
        /// returns early and leaves the levels below it disabled. The pick lists are rebuilt from
        /// the live layer whenever a level is unvalidated or a full pass runs.
        /// </summary>
        protected void TestFeaturesFilterParams (bool isBoundaryLayerBad, bool updateValues, ref bool badParameters)
        {
            IGPParameterEdit paramFilter = m_paramsSupport.Name2Parameter("All_Or_Single_Or_Selected") as IGPParameterEdit;
            IGPParameterEdit paramById = m_paramsSupport.Name2Parameter("ByID_Or_ByName") as IGPParameterEdit;
            IGPParameterEdit paramSingle = m_paramsSupport.Name2Parameter("Single_Site") as IGPParameterEdit;

            IFeatureClass featureClass = null;
            IFeatureLayer featureLayer = null;

            // When all three parameters are validated and this is an update pass, the layer is not
            // resolved. The later blocks are then skipped too, because their conditions are also
            // false, so the null featureClass is never dereferenced.
            if ((paramFilter as IGPParameter).HasBeenValidated == false || (paramById as IGPParameter).HasBeenValidated == false ||
                (paramSingle as IGPParameter).HasBeenValidated == false || updateValues == false)
            {
                if (isBoundaryLayerBad == false)
                {
                    IField fieldDummy, otherFieldDummy;
                    m_paramsSupport.EvaluateDependencies (paramFilter as IGPParameter, out featureClass, out featureLayer, out fieldDummy, out otherFieldDummy);
                }

                // Without a resolved layer and feature class, the filter is forced to ALL during
                // updates and the whole chain is disabled.
                if (featureLayer == null || featureClass == null)
                {
                    if (updateValues)
                    {
                        m_paramsSupport.SetStringValue("All_Or_Single_Or_Selected", "ALL");
                        m_paramsSupport.SetGoodParameter("All_Or_Single_Or_Selected");
                    }
                    paramFilter.Enabled = paramById.Enabled = paramSingle.Enabled = false;
                    return;
                }
            }


            // Find if the All_Or_Single_Or_Selected has been set 
            if ((paramFilter as IGPParameter).HasBeenValidated == false || updateValues == false)
            {
                paramFilter.Enabled = true;

                // ALL, SINGLE and GROUP_BY_FIELD are always offered. SELECTED is offered only when
                // the layer currently has at least one selected feature.
                IGPCodedValueDomain domain = new GPCodedValueDomainClass();

                ESRI.ArcGIS.Carto.IFeatureSelection selForDomain = featureLayer as ESRI.ArcGIS.Carto.IFeatureSelection;

                domain.AddStringCode("ALL", "ALL");
                domain.AddStringCode("SINGLE", "SINGLE");
                if (selForDomain != null && selForDomain.SelectionSet != null && selForDomain.SelectionSet.Count > 0)
                {
                    domain.AddStringCode("SELECTED", "SELECTED");
                }
                domain.AddStringCode("GROUP_BY_FIELD", "GROUP_BY_FIELD");
                paramFilter.Domain = domain as IGPDomain;

                // A failed test (true), with ALL as the fallback default, marks the parameters bad
                // and stops the chain.
                if (m_paramsSupport.TestStringParam("All_Or_Single_Or_Selected", "ALL"))
                {
                    badParameters = true;
                    paramById.Enabled = false;
                    paramSingle.Enabled = false;
                    return;
                }

                string filter = m_paramsSupport.GetStringValue("All_Or_Single_Or_Selected");
                // ALL and SELECTED need no field or feature, so the two lower parameters stay
                // disabled.
                if (filter != "SINGLE" && filter != "GROUP_BY_FIELD")
                {
                    paramById.Enabled = false;
                    paramSingle.Enabled = false;
                    return;
                }
            }

            // The field list accepts numeric, string and OID fields and leaves out the shape
            // field. The chosen field becomes either the label for single features or the grouping
            // field.
            if ((paramById as IGPParameter).HasBeenValidated == false || updateValues == false)
            {
                paramById.Enabled = true;

                // populate the by field idFieldName
                IFields flds = featureClass.Fields;
                IGPCodedValueDomain fldsDomain = new GPCodedValueDomain() as IGPCodedValueDomain;
                for (int i = 0; i < flds.FieldCount; i++)
                {
                    IField fld = flds.get_Field(i);
                    if (fld.Type == esriFieldType.esriFieldTypeDouble ||
                        fld.Type == esriFieldType.esriFieldTypeInteger ||
                        fld.Type == esriFieldType.esriFieldTypeSingle ||
                        fld.Type == esriFieldType.esriFieldTypeSmallInteger ||
                        fld.Type == esriFieldType.esriFieldTypeString ||
                        fld.Type == esriFieldType.esriFieldTypeOID)
                    {
                        string fldName = fld.Name;
                        if (fldName != featureClass.ShapeFieldName)
                        {
                            fldsDomain.AddStringCode(fldName, fldName);
                        }
                    }
                }
                paramById.Domain = fldsDomain as IGPDomain;

                // A null default means an empty choice fails the test instead of being filled in.
                if (m_paramsSupport.TestStringParam("ByID_Or_ByName", null))
                {
                    badParameters = true;
                    paramSingle.Enabled = false;
                    return;
                }

                string filter = m_paramsSupport.GetStringValue("All_Or_Single_Or_Selected");
                // Grouping needs only the field, not one feature, so the single-feature list is
                // not built.
                if (filter == "GROUP_BY_FIELD")
                {
                    paramSingle.Enabled = false;
                    return;
                }
            }


            // Builds the single-feature pick list from the first features returned by a cursor
            // limited to the OID field and, when it differs, the chosen label field.
            if ((paramSingle as IGPParameter).HasBeenValidated == false || updateValues == false)
            {
                paramSingle.Enabled = true;

                string oidFieldName = featureClass.OIDFieldName;
                int oidFieldIndex = featureClass.Fields.FindField(oidFieldName);

                string idFieldName = m_paramsSupport.GetStringValue("ByID_Or_ByName");
                int idFieldIndex = featureClass.Fields.FindField(idFieldName);

                string fieldsSubset = oidFieldName;
                // If the label field is not found (-1) or is the OID field itself, only the OID is
                // fetched and shown.
                if (idFieldIndex != -1 && idFieldName != oidFieldName) fieldsSubset += "," + idFieldName;

                IFeature feature;
                IQueryFilter qf = new QueryFilterClass();
                qf.SubFields = fieldsSubset;
                IFeatureCursor cursor = featureClass.Search(qf, true);

                IGPCodedValueDomain domain = new GPCodedValueDomainClass();

                // At most 1000 entries are listed. Features after the first 1000 from the cursor
                // cannot be picked here.
                for (int count = 0; count < 1000; count++)
                {
                    feature = cursor.NextFeature();
                    if (feature == null) break;

                    // Example: OID 7 with label "North" gives the entry "7: North". InitFunction
                    // later splits this at ':' and parses "7".
                    string newValue = feature.get_Value(oidFieldIndex).ToString();
                    if (idFieldIndex != -1 && idFieldIndex != oidFieldIndex)
                    {
                        newValue += ": " + feature.get_Value(idFieldIndex).ToString();
                    }

                    domain.AddStringCode(newValue, newValue);
                }
                paramSingle.Domain = domain as IGPDomain;

                if (m_paramsSupport.TestStringParam("Single_Site", null))
                {
                    badParameters = true;
                }
            }
        }

        #endregion


        #region Execute

        /// <summary>
        /// Copies the parameter values into fields, resolves the heading fields, opens the cursor
        /// for the chosen filter mode, sets the definition-expression prefix and loads the report
        /// template. It returns false, after adding an error message, when there is nothing to
        /// process, no output is chosen, or an output folder already exists.
        /// </summary>
        protected override bool InitFunction(IGPMessages messages)
        {
            Common.ProgressorUtilities.SetMessage(m_trackCancel, Common.RMW.GetStr("IDS_INITIALIZING", this));

            if (base.InitFunction(messages) == false) return false;

            m_fl = m_paramsSupport.DecodeFeatureLayer("InputBoundaryLayer");
            m_flDef = m_fl as ESRI.ArcGIS.Carto.IFeatureLayerDefinition;
            m_featureClass = m_fl.FeatureClass;

            // The workspace's SQL delimiter characters are used to quote field names in every
            // where clause built here and in ExecuteFunction.
            ISQLSyntax sqlSyntax = ((m_fl as IDataset).Workspace as ISQLSyntax);
            string qnPrefix = sqlSyntax.GetSpecialCharacter(esriSQLSpecialCharacters.esriSQL_DelimitedIdentifierPrefix);
            string qnSuffix = sqlSyntax.GetSpecialCharacter(esriSQLSpecialCharacters.esriSQL_DelimitedIdentifierSuffix);

            string filterParam = m_paramsSupport.GetStringValue("All_Or_Single_Or_Selected");

            System.Collections.Generic.List<String> fieldsToFetch = new System.Collections.Generic.List<String>();

            // Every slot is reset first, so slots not filled below keep -1 and an empty name,
            // which ExecuteFunction reads as "no heading".
            for (int i = 0; i < c_numOfHeaders; i++)
            {
                m_headingFieldIdxses[i] = -1;
                m_headerNames[i] = string.Empty;
            }

            IGPValueTable vtHeaders = m_paramsSupport.UnpackGPValue("ReportMapSeriesHeadersAndFields") as IGPValueTable;

            int headerIndex = 0;

            // Rows without a field are skipped and do not leave gaps. Example: rows [A, empty, B]
            // fill slot 0 with A and slot 1 with B, and slot 2 stays -1.
            for (int i = 0; i < m_headerNames.Length && i < vtHeaders.RecordCount; i++)
            {
                string headingField = vtHeaders.GetValue(i, 0).GetAsText();

                if (string.IsNullOrEmpty(headingField)) continue;

                m_headerNames[headerIndex] = vtHeaders.GetValue(i, 1).GetAsText();

                int headingFieldIdx = m_featureClass.FindField(headingField);
                m_headingFieldIdxses[headerIndex] = headingFieldIdx;
                m_headingFieldTypes[headerIndex] = m_featureClass.Fields.get_Field(headingFieldIdx).Type;

                // Each heading field is added to the subfield list once, even when several rows
                // name the same field.
                if (!fieldsToFetch.Contains(headingField))
                    fieldsToFetch.Add(headingField);

                ++headerIndex;
            }

            m_groupFieldIndex = -1;

            if (filterParam == "GROUP_BY_FIELD")
            {
                string groupField = m_paramsSupport.GetStringValue("ByID_Or_ByName");
                m_groupFieldIndex = m_featureClass.Fields.FindField(groupField);
                // The value and, for strings, the closing quote are appended per group in
                // ExecuteFunction.
                m_groupFieldQuery = qnPrefix + groupField + qnSuffix + " = ";

                if (m_groupFieldIndex != -1)
                {
                    IField fld = m_featureClass.Fields.get_Field(m_groupFieldIndex);
                    m_isStringGroup = (fld.Type == esriFieldType.esriFieldTypeString);

                    if (m_isStringGroup)
                        m_groupFieldQuery += "'";

                    // The grouping field is fetched only when it was found, because its index is
                    // read from every feature in ExecuteFunction.
                    fieldsToFetch.Add(groupField);
                }
            }

            // The ID, shape and OID fields are always fetched, because ExecuteFunction reads the
            // ID value, feature extents and OIDs.
            IField idField = m_paramsSupport.GetField("IDField");
            m_idFieldIndex = m_featureClass.FindField(idField.Name);
            m_idFieldType = idField.Type;

            fieldsToFetch.Add(idField.Name);
            fieldsToFetch.Add(m_featureClass.ShapeFieldName);
            if (m_featureClass.HasOID)
                fieldsToFetch.Add(m_featureClass.OIDFieldName);

            // SINGLE mode parses the number before the first ':'. When parsing fails, TryParse
            // leaves 0, and the query uses that value. The count is set to 1 without checking that
            // such a feature exists.
            if (filterParam == "SINGLE")
            {
                string idSite = m_paramsSupport.GetStringValue("Single_Site");
                string[] sites = idSite.Split(':');
                int siteOid;
                int.TryParse(sites[0].Trim(), out siteOid);
                IQueryFilter pFilter = new QueryFilterClass();
                pFilter.WhereClause = qnPrefix + m_featureClass.OIDFieldName + qnSuffix + " = " + siteOid.ToString();
                pFilter.SubFields = string.Join(",", fieldsToFetch.ToArray());

                m_featureCursor = m_featureClass.Search(pFilter, true);
                m_featureCount = 1;
            }
            else if (filterParam == "SELECTED")
            {
                // SELECTED mode uses the layer's selection and takes its count from that
                // selection; the layer's selection is cleared once the cursor is open. For the two
                // listed workspace factories, the selection is first copied as a snapshot into a
                // new scratch workspace and that copy is searched. Other workspaces are searched
                // directly with the needed subfields.
                ISelectionSet pSelectionSet = (m_fl as ESRI.ArcGIS.Carto.IFeatureSelection).SelectionSet;

                IWorkspaceFactory wSpaceFact = (m_fl.FeatureClass as IDataset).Workspace.WorkspaceFactory;

                if (wSpaceFact is BDSLib.IBDSWorkspaceFactory || wSpaceFact is ESRI.ArcGIS.DataSourcesFile.ShapefileWorkspaceFactory)
                {
                    IScratchWorkspaceFactory2 scratchWorkspaceFact = new ESRI.ArcGIS.DataSourcesGDB.ScratchWorkspaceFactoryClass() as IScratchWorkspaceFactory2;

                    IWorkspace scratchWorkspace = scratchWorkspaceFact.CreateNewScratchWorkspace();

                    ISelectionSet outputSelectionSet = pSelectionSet.Select(null, esriSelectionType.esriSelectionTypeSnapshot, esriSelectionOption.esriSelectionOptionNormal, scratchWorkspace);

                    ICursor cursor;
                    outputSelectionSet.Search(null, true, out cursor);
                    m_featureCursor = cursor as IFeatureCursor;
                    m_featureCount = pSelectionSet.Count;
                }
                else
                {
                    ICursor cursor;
                    IQueryFilter pFilter = new QueryFilterClass();
                    pFilter.SubFields = string.Join(",", fieldsToFetch.ToArray());
                    pSelectionSet.Search(pFilter, true, out cursor);
                    m_featureCursor = cursor as IFeatureCursor;
                    m_featureCount = pSelectionSet.Count;
                }

                (m_fl as ESRI.ArcGIS.Carto.IFeatureSelection).Clear();


            }
            else
            {
                // In ALL and GROUP_BY_FIELD modes, features are counted with the smallest field
                // list and then searched with the full one. For grouping, this counts features,
                // not groups.
                IQueryFilter pFilter = new QueryFilterClass();
                pFilter.SubFields = m_featureClass.HasOID ? m_featureClass.OIDFieldName : m_featureClass.ShapeFieldName;
                m_featureCount = m_featureClass.FeatureCount(pFilter);

                pFilter.SubFields = string.Join(",", fieldsToFetch.ToArray());
                m_featureCursor = m_featureClass.Search(pFilter, true);
            }

            if (m_featureCount < 1)
            {
                messages.AddError(1, Common.RMW.GetStr("IDS_INPUT_FC_IS_EMPTY", this));
                return false;
            }

            // The progress range is the feature count plus two extra steps.
            Common.ProgressorUtilities.SetRange(m_trackCancel, 0, m_featureCount + 2, 1);

            // No definition expression is applied when the layer is hidden or the user chose not
            // to hide other features. Otherwise the prefix is the grouping query in group mode, or
            // a quoted OID field followed by " = ".
            if (m_fl.Visible == false || (bool)m_paramsSupport.GetBoolValue("HideInactiveTAs") == false)
            {
                m_defQuery = "";
            }
            else if (m_groupFieldIndex != -1)
            {
                m_defQuery = m_groupFieldQuery;
            }
            else
            {
                m_defQuery = qnPrefix + m_featureClass.OIDFieldName + qnSuffix + " = ";
            }

            m_createReport = m_paramsSupport.GetBoolValue("CreateReport");
            m_reportTitle = m_paramsSupport.GetStringValue("ReportTitle");
            m_reportPath = m_paramsSupport.GetStringValue("OutputFolder");

            m_exportToImages = m_paramsSupport.GetBoolValue("ExportToImages");
            m_imageFormat = m_paramsSupport.GetStringValue("ImagesFormat");
            m_imageFormatResolution = m_paramsSupport.GetDoubleValue("ImagesFormatResolution");
            m_imagesPath = m_paramsSupport.GetStringValue("OutputFolderImages");

            // The template name is "Map Series P" or "Map Series L" followed by the smaller of 5
            // and the row count; landscape with 3 rows, for example, gives "Map Series L3". The
            // row count includes rows that had no field.
            if (m_createReport)
            {
                // initialize reportBuilder
                bool isPortrait = !(bool)m_paramsSupport.GetBoolValue("ReportMapSeriesLandscapeOrientation");

                int max = Math.Min(m_headerNames.Length, vtHeaders.RecordCount);
                string templateName = string.Empty;
                if (isPortrait)
                    templateName = "Map Series P" + max;
                else
                    templateName = "Map Series L" + max;

                string MapSeriesTemplate = dalraRa.ReportingRuntime.ReportFrameworkUtilities.GetReportTemplateMetadataDir(templateName);

                dalraRa.ReportingRuntime.ReportFrameworkUtilities.FindReportTemplateMetadata(templateName);

                m_reportBuilder = new dalraRa.ReportingRuntime.CRReportBuilder();
                m_reportBuilder.Init(MapSeriesTemplate);
                m_templateMeta = m_reportBuilder.ReportTemplateMetadata;
            }

            if (m_createReport == false && m_exportToImages == false)
            {
                messages.AddError(1, Common.RMW.GetStr("IDS_ERR_NO_OUTPUT", this));
                return false;
            }

            // Output folders must not exist yet. ExecuteFunction creates them and, on failure,
            // deletes them recursively, so existing content is never mixed in or removed.
            if (m_createReport && Directory.Exists(m_reportPath))
            {
                messages.AddError(1, Common.RMW.GetStr("IDS_ERR_REPORT_PATH_EXISTS", this));
                return false;
            }

            if (m_exportToImages && Directory.Exists(m_imagesPath))
            {
                messages.AddError(1, Common.RMW.GetStr("IDS_ERR_IMAGES_PATH_EXISTS", this));
                return false;
            }
            return true;
        }


        /// <summary>
        /// Executes this instance.
        /// </summary>
        protected override void ExecuteFunction(IGPMessages messages)
        {
            // Sets up the views and exporters, then draws one map per feature or group into the
            // report TIFFs and/or image files, filling the report's "values" table with one row
            // each. The map state it changes is restored, and output folders are deleted if an
            // exception escapes.
            base.ExecuteFunction(messages);

            Hashtable hashtable = null;
            ArrayList tempLayers = new ArrayList();
            IMap map = null;

            try  // in order to revert mxd layers
            {
                bool isPortrait = !(bool)m_paramsSupport.GetBoolValue("ReportMapSeriesLandscapeOrientation");

                // used by export
                ESRI.ArcGIS.Carto.IActiveView resultActiveView = null;
                ESRI.ArcGIS.Carto.IActiveView activeView = null;

                #region tricky code #1

                // With an open document, the focus map's view is made active only long enough to
                // read its extent and visible bounds, then the previous active view is put back.
                // Extents are later set on the map view, but drawing goes through
                // resultActiveView.
                if (Common.Utilities.GetMxDocumentObject () != null)
                {
                    resultActiveView = Common.Utilities.GetDocumentActiveView(Common.Utilities.GetMxDocumentObject());
                    map = Common.Utilities.GetDocumentFocusMap(Common.Utilities.GetMxDocumentObject());
                    activeView = map as ESRI.ArcGIS.Carto.IActiveView;
                    Common.Utilities.SetDocumentActiveView(Common.Utilities.GetMxDocumentObject(), activeView);
                }
                else
                {
                    // Without a document, the map from the default MXD (or a new map) is used. The
                    // boundary layer is added to it and recorded, so the outer finally can remove
                    // it.
                    map = Common.Utilities.GetMapFromDefaultMXD();
                    if (map == null)
                    {
                        map = new MapClass();
                    }

                    map.AddLayer(m_fl);
                    tempLayers.Add(m_fl);
                    resultActiveView = activeView = map as ESRI.ArcGIS.Carto.IActiveView;
                }

                // Clones of the extent and visible bounds are kept, because the loop changes both
                // and the end of the run restores them.
                ESRI.ArcGIS.Geometry.IEnvelope origDataFrameExtent = (activeView.Extent as ESRI.ArcGIS.esriSystem.IClone).Clone() as ESRI.ArcGIS.Geometry.IEnvelope;
                ESRI.ArcGIS.Geometry.IEnvelope origVisibleBounds = (activeView.ScreenDisplay.DisplayTransformation.VisibleBounds as ESRI.ArcGIS.esriSystem.IClone).Clone() as ESRI.ArcGIS.Geometry.IEnvelope;

                if (Common.Utilities.GetMxDocumentObject() != null)
                {
                    Common.Utilities.SetDocumentActiveView(Common.Utilities.GetMxDocumentObject(), resultActiveView);
                }

                #endregion // return to engine peculiarity


                // Reading the map scale may throw, for example when the view is not a map. The
                // value then stays -1 and the scale is not restored.
                double origMapScale = -1.0;
                try
                {
                    origMapScale = (activeView as IMap).MapScale;
                }
                catch { }

                // Resampling is set to 1 for full-quality drawing. The previous settings come back
                // in the hashtable and are restored in the outer finally.
                hashtable = ReportingRuntime.ReportFrameworkUtilities.SetResampleRatio(activeView, 1);

                const double c_reportImageResolutionWithUnit = c_reportImageResolution;
                double screenresolution = BACommon.Win32.ScreenResolution;
                // Example: on a 96 dpi screen this is 150 / 96 = 1.5625.
                double toScreenRes = c_reportImageResolutionWithUnit / screenresolution;

                ESRI.ArcGIS.Output.IExport reportExporter = null;

                ESRI.ArcGIS.esriSystem.tagRECT reportExpportRect = new ESRI.ArcGIS.esriSystem.tagRECT();
                if (m_createReport)
                {
                    reportExpportRect.top = 0;
                    reportExpportRect.left = 0;
                    ESRI.ArcGIS.Display.tagPOINT imageSize = ReportingRuntime.ReportFrameworkUtilities.GetExportRect(m_templateMeta, m_templateMeta.MapInfo.Name, isPortrait);
                    // The division by 1440 treats the template size as twips (1440 per inch).
                    // Example: 8640 twips at 96 dpi is 576 pixels; (576 + 0.5) × 1.5625 = 900.78,
                    // which truncates to 900.
                    reportExpportRect.right = (int)((0.5 + imageSize.x * screenresolution / 1440) * toScreenRes);
                    reportExpportRect.bottom = (int)((0.5 + imageSize.y * screenresolution / 1440) * toScreenRes);

                    // Report images are always deflate-compressed TIFFs at 150 dpi with the pixel
                    // bounds computed above. The same exporter is reused for every feature.
                    reportExporter = new ESRI.ArcGIS.Output.ExportTIFF() as ESRI.ArcGIS.Output.IExport;
                    reportExporter.Resolution = c_reportImageResolution;

                    ESRI.ArcGIS.Geometry.IEnvelope reportExporterPelBounds = new ESRI.ArcGIS.Geometry.EnvelopeClass();
                    reportExporterPelBounds.PutCoords(reportExpportRect.left, reportExpportRect.top, reportExpportRect.right, reportExpportRect.bottom);
                    reportExporter.PixelBounds = reportExporterPelBounds;

                    ESRI.ArcGIS.Output.IExportTIFF expFormat = reportExporter as ESRI.ArcGIS.Output.IExportTIFF;
                    expFormat.CompressionType = ESRI.ArcGIS.Output.esriTIFFCompression.esriTIFFCompressionDeflate;

                    // The folder is created here, because InitFunction required it not to exist,
                    // and it is recorded as an output item.
                    if (!Directory.Exists(m_reportPath))
                    {
                        Directory.CreateDirectory(m_reportPath);
                        m_outputItems.Add(m_reportPath);
                    }
                }

                ESRI.ArcGIS.esriSystem.tagRECT exportRect = new ESRI.ArcGIS.esriSystem.tagRECT();
                ESRI.ArcGIS.Output.IExport exporter = null;
                string extension = "";
                if (m_exportToImages)
                {
                    // The chosen resolution is stored as the framework's value for this format.
                    // Only the six formats offered in the parameter's pick list are matched below.
                    ReportingRuntime.ReportFrameworkUtilities.SetFormatResolution(m_imageFormat, m_imageFormatResolution);

                    if (m_imageFormat == ImageFormat.Bmp.ToString().ToUpper())
                    {
                        exporter = new ESRI.ArcGIS.Output.ExportBMP();
                        extension = ".BMP";
                    }
                    else
                        if (m_imageFormat == ImageFormat.Emf.ToString().ToUpper())
                        {
                            exporter = new ESRI.ArcGIS.Output.ExportEMF();
                            extension = ".EMF";
                        }
                        else
                            if (m_imageFormat == ImageFormat.Gif.ToString().ToUpper())
                            {
                                exporter = new ESRI.ArcGIS.Output.ExportGIF();
                                extension = ".GIF";
                            }
                            else
                                if (m_imageFormat == ImageFormat.Jpeg.ToString().ToUpper())
                                {
                                    exporter = new ESRI.ArcGIS.Output.ExportJPEG();
                                    extension = ".JPG";
                                }
                                else
                                    if (m_imageFormat == ImageFormat.Png.ToString().ToUpper())
                                    {
                                        exporter = new ESRI.ArcGIS.Output.ExportPNG();
                                        extension = ".PNG";
                                    }
                                    else
                                        if (m_imageFormat == ImageFormat.Tiff.ToString().ToUpper())
                                        {
                                            exporter = new ESRI.ArcGIS.Output.ExportTIFF();
                                            extension = ".TIF";
                                        }

                    // Example: a 300 dpi image on a 96 dpi screen gives 300 / 96 = 3.125, which
                    // scales screen pixels to output pixels.
                    double toUnit = m_imageFormatResolution / screenresolution;
                    exporter.Resolution = m_imageFormatResolution;

                    // With a document, the pixel bounds are the view's export frame scaled by
                    // toUnit. Otherwise they are the primary display size from ReadScreenRes, with
                    // 1024×768 used when that returns -1.
                    if (Common.Utilities.GetMxDocumentObject() != null)
                    {
                        exportRect.left = (int)(activeView.ExportFrame.left * toUnit);
                        exportRect.top = (int)(activeView.ExportFrame.top * toUnit);
                        exportRect.right = (int)(activeView.ExportFrame.right * toUnit);
                        exportRect.bottom = (int)(activeView.ExportFrame.bottom * toUnit);
                    }
                    else
                    {
                        exportRect.left = 0;
                        exportRect.top = 0;
                        ReadScreenRes(out exportRect.right, out exportRect.bottom);

                        if (exportRect.bottom < 0 || exportRect.right < 0)
                        {
                            exportRect.right = 1024;
                            exportRect.bottom = 768;
                        }
                        exportRect.right = (int)(exportRect.right * toUnit);
                        exportRect.bottom = (int)(exportRect.bottom * toUnit);
                    }
                    ESRI.ArcGIS.Geometry.IEnvelope exporterPelBounds = new ESRI.ArcGIS.Geometry.EnvelopeClass();
                    exporterPelBounds.PutCoords(exportRect.left, exportRect.top, exportRect.right, exportRect.bottom);

                    exporter.PixelBounds = exporterPelBounds;

                    if (!Directory.Exists(m_imagesPath))
                    {
                        Directory.CreateDirectory(m_imagesPath);
                        m_outputItems.Add(m_imagesPath);
                    }

                }

                // apply ratio
                double ratioVert = 1.0, ratioHorz = 1.0;
                // Works out how much the extent must grow so the map fits the report frame's
                // aspect ratio. Example: a 900×600 frame gives 1.5, so ratioHorz = 1.5 × height /
                // width. Without a report, the frame bottom is 0 and the proportion stays 1. The
                // ratios are only used for report images.
                double screenProportion = 1.0;
                if (reportExpportRect.bottom > 0)
                {
                    screenProportion = (double)reportExpportRect.right / (double)reportExpportRect.bottom;
                }
                if (screenProportion < 1)
                {
                    double newMapWidth = 1.0 / screenProportion * activeView.Extent.Width;
                    ratioVert = newMapWidth / activeView.Extent.Height;
                }
                else
                {
                    double newMapHeight = screenProportion * activeView.Extent.Height;
                    ratioHorz = newMapHeight / activeView.Extent.Width;
                }


                // Counts the features visited, including every member of each group. It drives
                // progress updates and the periodic row flush.
                int sNumber = 0;

                // From here on, m_featureCount counts the features or groups actually output.
                m_featureCount = 0;
                IFeature feature;

                int oidValue; string oidAsString;
                IEnvelope featureExtent;

                bool objectsLoopBreak = false;

                // for dissolve
                Hashtable valuesChecked = new Hashtable();
                IQueryFilter qfFIDs = new QueryFilterClass();
                // The layer's own expression is saved and put back after the loop, since the loop
                // overwrites it.
                string existingDefQuery = m_flDef.DefinitionExpression;

                IFeature featureResult;
                // These fill AddGeometry's two optional arguments.
                object defValue = 0;
                object nothing = System.Type.Missing;


                // The bag, in the map's spatial reference, collects the extents of one group's
                // features. Its Envelope is the union used as that group's map extent.
                IGeometryBag geometryBag = new GeometryBagClass();
                geometryBag.SpatialReference = map.SpatialReference;
                IGeometryCollection geometryCol = geometryBag as IGeometryCollection;

                ITable tableNoImage = null;

                ICursor noImageCursor = null;
                IRowBuffer rowBuffer = null;

                // A slot left at -1 means that column is not in the template, or not used.
                int[] indexesToValue = new int[c_numOfHeaders];
                for (int fi = 0; fi < indexesToValue.Length; fi++)
                    indexesToValue[fi] = -1;

                int[] indexesToAlias = new int[c_numOfHeaders];
                for (int fi = 0; fi < indexesToAlias.Length; fi++)
                    indexesToAlias[fi] = -1;

                int indexToID = -1;


                BAInterfaces.IReportTableInfo reportTableInfo;
                if (m_createReport)
                {
                    // A buffered insert cursor on the report's "values" table receives one row per
                    // output. The FLDnVALUE columns are required, while FLDnALIAS columns that the
                    // template lacks throw and are recorded as -1.
                    m_reportBuilder.CreateReportFolder(m_reportPath, "Report.rpt", m_reportTitle);
                    tableNoImage = m_reportBuilder.GetDataTable("values");
                    noImageCursor = tableNoImage.Insert(true);
                    rowBuffer = tableNoImage.CreateRowBuffer();

                    reportTableInfo = m_reportBuilder.ReportTemplateMetadata.GetDataTableByProgName("values");
                    indexToID = reportTableInfo.GetFieldByProgName("ID").FieldIndex;

                    for (int i = 0; i < c_numOfHeaders; i++)
                    {
                        indexesToValue[i] = reportTableInfo.GetFieldByProgName("FLD" + (i + 1).ToString() + "VALUE").FieldIndex;
                    }
                    for (int i = 0; i < c_numOfHeaders; i++)
                    {
                        try
                        {
                            indexesToAlias[i] = reportTableInfo.GetFieldByProgName("FLD" + (i + 1).ToString() + "ALIAS").FieldIndex;
                        }
                        catch
                        {
                            indexesToAlias[i] = -1;
                        }
                    }

                    // header names for anyone that's empty
                    ITableFields tableFields = m_fl as ITableFields;
                    // Starting at slot 1 leaves an empty slot-0 name empty, matching TestHeaders.
                    // Other empty names take the layer's field alias.
                    for (int i = 1; i < c_numOfHeaders; ++i)
                    {
                        if (m_headingFieldIdxses[i] >= 0 && string.IsNullOrEmpty(m_headerNames[i]))
                        {
                            m_headerNames[i] = tableFields.get_FieldInfo(m_headingFieldIdxses[i]).Alias;
                        }
                    }
                }
                try
                {
                    while ((feature = m_featureCursor.NextFeature()) != null)
                    {
                        // Per-feature mode: the feature's own extent is used, and the definition
                        // expression is narrowed to its OID.
                        if (m_groupFieldIndex == -1)
                        {
                            ++sNumber;
                            oidValue = feature.OID;
                            oidAsString = oidValue.ToString();

                            featureExtent = feature.Extent;

                            if (m_defQuery != "")
                            {
                                m_flDef.DefinitionExpression = m_defQuery + oidAsString;
                            }
                        }
                        else
                        {
                            // Group mode: the first feature seen with a new value stands for its
                            // group. Later features with the same value are skipped.
                            object groupValue = feature.get_Value(m_groupFieldIndex);
                            if (valuesChecked.Contains(groupValue))
                            {
                                continue;
                            }

                            // Example: string field NAME with value O'Hare, in a workspace that
                            // delimits with double quotes, gives "NAME" = 'O''Hare'. The doubled
                            // quote escapes the apostrophe.
                            qfFIDs.WhereClause = m_groupFieldQuery;
                            if (m_isStringGroup)
                                qfFIDs.WhereClause += groupValue.ToString().Replace("'", "''") + "'";
                            else
                                qfFIDs.WhereClause += groupValue.ToString();
                            qfFIDs.SubFields = m_featureClass.ShapeFieldName;

                            valuesChecked.Add(groupValue, null);

                            geometryBag.SetEmpty();
                            IFeatureCursor cr = m_featureClass.Search(qfFIDs, true);
                            while ((featureResult = cr.NextFeature()) != null)
                            {
                                geometryCol.AddGeometry((featureResult.Extent as ESRI.ArcGIS.esriSystem.IClone).Clone() as IGeometry, ref defValue, ref nothing);
                                ++sNumber;
                                // Every 128 group members, progress is updated and cancellation
                                // checked. A cancel throws, which ends both the inner loop and the
                                // feature loop.
                                if ((sNumber & 127) == 0)
                                {
                                    Common.ProgressorUtilities.SetPosition(m_trackCancel, sNumber - 1);

                                    try
                                    {
                                        Common.ProgressorUtilities.DoStepWithCheckCancel(m_trackCancel);
                                    }
                                    catch
                                    {
                                        objectsLoopBreak = true;
                                        break;
                                    }
                                }
                            }
                            if (objectsLoopBreak) break;

                            // find this feature's oid so we can do an image off it
                            oidValue = feature.OID;
                            oidAsString = oidValue.ToString();

                            featureExtent = geometryBag.Envelope;

                            if (m_defQuery != "")
                            {
                                m_flDef.DefinitionExpression = qfFIDs.WhereClause;
                            }
                        }
                        try
                        {
                            // A cancel ends the loop. The code after the loop still runs, so a
                            // report is built from the features done so far.
                            Common.ProgressorUtilities.DoStepWithCheckCancel(m_trackCancel);
                        }
                        catch
                        {
                            break;
                        }

                        // Example: OID 7 becomes "007" and OID 42 becomes "042"; OIDs of 100 and
                        // above are unchanged. The padded text is used in report image file names.
                        if (oidValue < 100)
                        {
                            oidAsString = (oidValue < 10 ? "00" : "0") + oidAsString;
                        }

                        ++m_featureCount;

                        // With asRatio true, both dimensions grow to 1.25 times their size around
                        // the center, leaving a margin around the feature.
                        featureExtent.Expand(1.25, 1.25, true);

                        if (m_exportToImages)
                        {
                            #region spatial

                            // Image files are named from the heading values joined with " - ".
                            // Invalid file-name characters are replaced with '_', so names depend
                            // only on heading values, not on the OID.
                            string imageFileShortName = GetFileNameFromHeaders(feature, m_headingFieldIdxses);

                            // fix filename
                            imageFileShortName = Common.IOUtilities.FixFileName(imageFileShortName, '_');

                            string output_ImageFile = Path.Combine(m_imagesPath, imageFileShortName + extension);
                            exporter.ExportFileName = output_ImageFile;
                            m_outputItems.Add(output_ImageFile);

                            // The extent is set on the map view, and drawing goes through
                            // resultActiveView, which is the document's active view when a
                            // document is open.
                            activeView.Extent = featureExtent;

                            // Each export is a start/output/finish/cleanup cycle, so the same
                            // exporter object can be reused for the next feature.
                            int hDC = exporter.StartExporting();
                            resultActiveView.Output(hDC, (short)exporter.Resolution, ref exportRect, null, null);
                            exporter.FinishExporting();
                            exporter.Cleanup();

                            #endregion  //  spatial
                        }

                        if (m_createReport)
                        {
                            #region spatial

                            string imgUniqueID = oidAsString;
                            string output_ImageFile = m_reportPath + @"\MapImage" + imgUniqueID + ".Tif";
                            reportExporter.ExportFileName = output_ImageFile;
                            m_outputItems.Add(output_ImageFile);

                            // The extent, already enlarged by 1.25, is expanded again by the
                            // aspect ratios divided by 1.2, so it fills the template's map frame.
                            if (ratioHorz != 1.0 || ratioVert != 1.0)
                            {
                                featureExtent.Expand(ratioVert / 1.2, ratioHorz / 1.2, true);
                            }

                            activeView.Extent = featureExtent;


                            int hDC = reportExporter.StartExporting();
                            resultActiveView.Output(hDC, (short)reportExporter.Resolution, ref reportExpportRect, null, null);
                            reportExporter.FinishExporting();
                            reportExporter.Cleanup();

                            object pkValue = feature.get_Value(m_idFieldIndex);

                            const string uniqKey = "ID";
                            // Example: ID 123 gives {values.ID} <> '123'. This formula is passed
                            // to the report builder together with the image.
                            string pkString = "{values." + uniqKey + "} <> '" + pkValue.ToString() + "'";

                            m_reportBuilder.AddImageFile(output_ImageFile, pkString);

                            rowBuffer.set_Value (indexToID, pkValue);

                            // Only the first heading value is prefixed with its header name, as in
                            // "Area: 1,234.00". The other slots get their names through the alias
                            // columns.
                            if (m_headingFieldIdxses[0] >= 0)
                            {
                                object headerValue = feature.get_Value(m_headingFieldIdxses[0]);
                                esriFieldType headerType = m_headingFieldTypes[0];
                                string strVal = FormatValue(headerValue, headerType);

                                if (!string.IsNullOrEmpty(m_headerNames[0]))
                                {
                                    strVal = m_headerNames[0] + ": " + strVal;
                                }

                                rowBuffer.set_Value(indexesToValue[0], strVal);
                            }

                            for (int fI = 1; fI < c_numOfHeaders; fI++)
                            {
                                if (m_headingFieldIdxses[fI] < 0)
                                    continue;

                                object headerValue = feature.get_Value(m_headingFieldIdxses[fI]);
                                esriFieldType headerType = m_headingFieldTypes[fI];

                                rowBuffer.set_Value(indexesToValue[fI], FormatValue(headerValue, headerType));
                            }

                            for (int fI = 0; fI < c_numOfHeaders; fI++)
                            {
                                if (indexesToAlias[fI] < 0)
                                    continue;

                                if (string.IsNullOrEmpty(m_headerNames[fI]))
                                    continue;

                                rowBuffer.set_Value(indexesToAlias[fI], m_headerNames [fI]);
                            }

                            // Rows are flushed when sNumber is a multiple of 100. The final Flush
                            // after the loop writes whatever remains.
                            noImageCursor.InsertRow(rowBuffer);
                            if ((sNumber % 100) == 0)
                                noImageCursor.Flush();

                            #endregion // spatial
                        }
                    }

                    // The cursor is released as soon as it is exhausted. The outer finally handles
                    // the case where an exception skipped this.
                    if (Marshal.IsComObject(m_featureCursor)) Marshal.ReleaseComObject(m_featureCursor);
                    m_featureCursor = null;

                    Common.ProgressorUtilities.SetMessage(m_trackCancel, Common.RMW.GetStr("IDS_FINISHING", this));

                    // The definition expression, visible bounds, extent and scale (when it was
                    // read) are restored, and the view is refreshed.
                    m_flDef.DefinitionExpression = existingDefQuery;


                    activeView.ScreenDisplay.DisplayTransformation.VisibleBounds = origVisibleBounds;
                    activeView.Extent = origDataFrameExtent;
                    if (origMapScale > 0) (activeView as IMap).MapScale = origMapScale;
                    activeView.Refresh();


                    if (m_createReport)
                    {
                        noImageCursor.Flush();
                        if (Marshal.IsComObject(noImageCursor)) Marshal.ReleaseComObject(noImageCursor);
                        noImageCursor = null;
                        if (Marshal.IsComObject(tableNoImage)) Marshal.ReleaseComObject(tableNoImage);
                        tableNoImage = null;
                        // The report formats come from the base class's ReportFormats and are
                        // passed to the builder before BuildReport.
                        ESRI.ArcGIS.esriSystem.IStringArray reportFormats = new ESRI.ArcGIS.esriSystem.StrArray();
                        foreach (string format in ReportFormats)
                        {
                            reportFormats.Add(format);
                        }
                        (m_reportBuilder as BAInterfaces.IReportFormatOptions).ReportFormats = reportFormats;

                        m_reportBuilder.BuildReport();

                        CompleteExecution();
                    }
                }
                finally
                {
                    // This releases the insert cursor and table if an exception skipped the normal
                    // release after the loop.
                    if (m_createReport)
                    {
                        if (noImageCursor != null)
                        {
                            if (Marshal.IsComObject(noImageCursor)) Marshal.ReleaseComObject(noImageCursor);
                            noImageCursor = null;
                        }

                        if (tableNoImage != null)
                        {
                            if (Marshal.IsComObject(tableNoImage)) Marshal.ReleaseComObject(tableNoImage);
                            tableNoImage = null;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // takes under-populated report folders and non-empty image directories
                if (m_createReport && Directory.Exists(m_reportPath))
                {
                    // This deletion removes only folders this run created, because InitFunction
                    // refused folders that already existed.
                    Directory.Delete(m_reportPath, true);
                }

                if (m_exportToImages && Directory.Exists(m_imagesPath))
                {
                    Directory.Delete(m_imagesPath, true);
                }

                // The original exception is kept as the inner exception.
                throw new Exception(null, ex);
            }
            finally
            {
                // remove temporary layers added because of the non-mxd display of this gpfunction
                if (map != null && tempLayers != null)
                {
                    foreach (ESRI.ArcGIS.Carto.ILayer layer in tempLayers)
                    {
                        map.DeleteLayer(layer);
                    }
                }

                // Resampling is restored even on failure, using the hashtable returned when it was
                // changed.
                ReportingRuntime.ReportFrameworkUtilities.SetResampleRatio(hashtable);

                if (m_featureCursor != null)
                {
                    if (Marshal.IsComObject(m_featureCursor)) Marshal.ReleaseComObject(m_featureCursor);
                    m_featureCursor = null;
                }
            }

            // After a successful run, the report folder is handed to the extension's report list
            // when that extension is available.
            if (m_createReport)
            {
                BAInterfaces.IBAReportsAdds obj = Common.Utilities.GetBAExtension() as BAInterfaces.IBAReportsAdds;
                if (obj != null)
                {
                    string[] args = new string[1] { m_reportPath };
                    obj.AddGeneratedReports(args);
                }
            }
        }

        /// <summary>
        /// Gets the name of the file name from headers.
        /// </summary>
        /// <param name="feature">The feature.</param>
        /// <param name="headingFieldIndexes">The heading field indexes.</param>
        /// <returns></returns>
        private string GetFileNameFromHeaders(IFeature feature, IEnumerable<int> headingFieldIndexes)
        {
            // Slots set to -1 are skipped. Example: heading values 12 and North give "12 - North".
            IEnumerable<string> valueSources = headingFieldIndexes
                .Where(i => i >= 0)
                .Select(i => feature.get_Value(i).ToString());

            return String.Join(" - ", valueSources);
        }

        /// <summary>
        /// Formats the value.
        /// </summary>
        /// <param name="val">The val.</param>
        /// <param name="valType">Type of the val.</param>
        /// <returns></returns>
        private string FormatValue(object val, esriFieldType valType)
        {
            // Small and long integers use the "N" format, which in an en-US culture turns 1234
            // into "1,234.00". Doubles and singles go through the shared numeric formatter, and
            // other types use ToString.
            string strVal = "";
            switch (valType)
            {
                case esriFieldType.esriFieldTypeSmallInteger:
                case esriFieldType.esriFieldTypeInteger:
                    int tempVal = Convert.ToInt32(val);
                    strVal = tempVal.ToString("N");
                    break;
                case esriFieldType.esriFieldTypeDouble:
                    double dVal = (double)val;
                    strVal = (s_numericFormat as INumberFormat).ValueToString(dVal);
                    break;
                case esriFieldType.esriFieldTypeSingle:
                    float fVal = (float)val;
                    strVal = (s_numericFormat as INumberFormat).ValueToString(fVal);
                    break;
                default:
                    strVal = val.ToString();
                    break;
            }
            return strVal;
        }

        /// <summary>
        /// Reads the current pixel size of the default display through EnumDisplaySettings, where
        /// -1 requests the current settings. It returns -1 for both values when the call fails, and
        /// the caller then uses 1024×768.
        /// </summary>
        public void ReadScreenRes(out int width, out int height)
        {
            Win32.DEVMODE MODE = new Win32.DEVMODE();
            // DEVMODE must have dmSize filled in before the call. The device and form names are
            // 32-character strings.
            MODE.dmDeviceName = new string(new char[32]);
            MODE.dmFormName = new string(new char[32]);
            MODE.dmSize = (short)Marshal.SizeOf(MODE);
            if (0 != Win32.EnumDisplaySettings(null, -1, ref MODE))
            {
                width = MODE.dmPelsWidth;
                height = MODE.dmPelsHeight;
            }
            else
            {
                width = height = -1;
            }
        }

        #endregion // Execute




    }
}
#endregion Created Report Exec for Spatial
