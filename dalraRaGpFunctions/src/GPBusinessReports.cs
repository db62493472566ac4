/*
 * Runs a geoprocessing tool that builds business reports from a point layer within a boundary and
 * writes each report into its own output folder. The inherited base class calls ExecuteFunction,
 * which reads the selected templates and builds the header field list. When the boundary is not a
 * territory layer, it also calculates the report values for the boundary. It then creates one
 * folder per template, can render map images, writes the report XML data and hands the folders to
 * the base class to save. CreateReportFolder names and prepares each folder. The overridden
 * properties and the ValidateDataLayer method define and check the tool's parameters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Geometry;
using dalraRa.Common;
using dalraRa.FunctionFactory;
using dalraRa.ReportingRuntime;
using BAInterfaces;
using BACommonInterfacesLib;
using ESRI.ArcGIS.esriSystem;

namespace dalraRa.GpFunctions
{
    /// <summary>
    /// Geoprocessing function exposed through COM under a fixed GUID and ProgID. Its name,
    /// category, description and metadata file are set once in the constructor.
    /// </summary>
    [Guid("7F71CCCA-C8E6-416f-A4EF-15E495B7642C")]
    [ProgId("dalraRa.Reports.GPBusinessReports")]
    public class GPBusinessReports : BaseSummReportsGPFunction
    {
        protected static string DISPLAY_NAME = RMW.GetStr("IDS_BUSINESS_REPORTS", typeof(GPBusinessReports));
        protected static string DESCRIPTION = RMW.GetStr("IDS_GENERATES_BUSINESS_REPORTS", typeof(GPBusinessReports));

        /// <summary>
        /// Parameter name of the business point layer. The execution code, the parameter definition
        /// and the validation all look the parameter up by this string.
        /// </summary>
        public const string IN_BUSINESS_LAYER = "BusinessLayer";

        protected const string CATEGORY = "Reports";
        protected const string FUNCTION_NAME = "BusinessReports";
        protected const string METADATA_FILE = "BusinessReports_ba.xml";

        public GPBusinessReports()
        {
            // These base-class fields identify the tool to the geoprocessing framework.
            // DISPLAY_NAME and DESCRIPTION come from localized string resources.
            this.m_name = FUNCTION_NAME;
            this.m_displayName = DISPLAY_NAME;
            this.m_category = CATEGORY;
            this.m_description = DESCRIPTION;
            this.m_funcFactory = FunctionFactoryClass.Instance;
            m_metadataFile = METADATA_FILE;
            //MRU 25167
            this.m_helpContext = 15040015;
        }

        ArrayList m_insertedLayers;

        protected override void ExecuteFunction(IGPMessages messages)
        {
            try
            {
                // In single-report mode, all template folders go under one shared stitched folder
                // instead of directly under the output folder.
                bool isSingleReport = (m_outputType == "SINGLE_REPORT");

                if (m_trackCancel != null)
                {
                    IStepProgressor sp = m_trackCancel.Progressor as IStepProgressor;
                    if (sp != null)
                    {
                        int currMaxRange = sp.MaxRange;
                        // Extends the existing progressor range rather than replacing it. Each
                        // boundary record adds four steps. For example, with 3 records and a
                        // current maximum of 5, the range becomes 0 to 17 with a step of 1.
                        ProgressorUtilities.SetRange(m_trackCancel, 0, 4 * m_boundary.NumOfRecords + currMaxRange, 1);
                    }
                }
                //get business field names
                ReportTemplateMetadata[] templateMetadataArr = this.ReadReportTemplates();

                //do not add boundary Name to report data for all reports per boundary
                m_AddRptDataToBoundary = m_AddRptDataToBoundary && m_reportTemplates.Length == 1;

                if (m_trackCancel != null)
                {
                    // Each major phase shows a message and advances the progressor by one step,
                    // only when a cancel tracker is present.
                    ProgressorUtilities.SetMessage(m_trackCancel, MSG_CREATE_FIELD_COLL);
                    ProgressorUtilities.DoStep(m_trackCancel);
                }

                ArrayList a_HdrStrings, a_BDsFieldNames;

                List<string> columnLongNames, groupNames;

                // Builds the header strings, field names, long column names and group names from
                // every template at once. Only a_HdrStrings is used further down.
                ReportFrameworkUtilities.CreateReportFieldsCollection(templateMetadataArr, out a_HdrStrings, out a_BDsFieldNames, out columnLongNames, out groupNames);
                // The identifier and name columns are removed from the header list before the
                // calculation. Removing a string that is not in the ArrayList does nothing.
                a_HdrStrings.Remove("AREA_ID");
                a_HdrStrings.Remove("AREA_DESC");
                a_HdrStrings.Remove("STORE_ID");
                a_HdrStrings.Remove("STORE_NAME");


                // The same parameter is decoded twice. The layer form is used for the calculation,
                // and the class form is used when a layer has to be built for images.
                IFeatureLayer businessFL = m_paramsSupport.DecodeFeatureLayer(IN_BUSINESS_LAYER);
                IFeatureClass businessFC = m_paramsSupport.DecodeFeatureClass(IN_BUSINESS_LAYER);

                // calculate demographics
                if (m_trackCancel != null)
                {
                    ProgressorUtilities.SetMessage(m_trackCancel, MSG_CALC_DEMO_VALUES);
                    ProgressorUtilities.DoStep(m_trackCancel);
                }

                /// <remarks> SIR 25443 - Business Reports performance degraded between versions 9.2.2 and 9.2.3 </remarks>
                Int64 ticks = DateTime.Now.Ticks;

                // The boundary name prefers the layer name, then the feature class alias. It stays
                // empty when neither exists and may be refilled from the territory layer below.
                string boundaryName = "";
                if (m_boundary.Layer != null)
                {
                    boundaryName = m_boundary.Layer.Name;
                }
                else if (m_boundary.FeatureClass != null)
                {
                    boundaryName = m_boundary.FeatureClass.AliasName;
                }

                /// how many boundaries do we have?
                BoundaryData[] boundaryDataRecords = new BoundaryData[1];
                // The layer check runs only when an alignment layer object exists. Otherwise
                // bIsBDS stays false and the calculation branch is taken.
                bool bIsBDS = false;
                if (m_atdLayer != null)
                {
                    bIsBDS = Utilities.IsLayerBDS(m_atdLayer.AlignmentLayer);
                }
                // When both conditions hold, boundaryDataRecords[0] stays null. The image and XML
                // steps below then receive that null record.
                if ((m_isTDLayer == true) && (bIsBDS != false))
                {

                    /// if territory boundary is selected
                    /// 1) we don't calculate report values
                    /// 2) we don't populate report data
                    /// double check the boundary name
                    if (boundaryName == "")
                    {
                        // Falls back to the territory layer's own name so that folder names and
                        // titles are not left empty.
                        boundaryName = ((ILayer)m_atdLayer).Name;
                    }
                }
                else
                {
                    /// if territory boundary is not selected
                    /// 1) perform calculation of report values. fill out boundaryDataRecords
                    boundaryDataRecords[0] = ReportFrameworkUtilities.CalculateBusinessReportValues(m_boundary, ref a_HdrStrings, boundaryName,
                                                                           m_paramsSupport.EnvManager, m_useAnalysisExtent, m_trackCancel, businessFL);
                }

                // DateTime ticks are 100 nanoseconds, so dividing by 10000 gives milliseconds. For
                // example, 25,000,000 ticks logs 2500 millisecs.
                Logger.Trace("Calculation took = " + ((DateTime.Now.Ticks - ticks) / 10000) + " millisecs",
                        "dalraRa.Reports", System.Diagnostics.TraceLevel.Verbose);

                // Stored in a field before the folders are created, because every template folder
                // is placed under this path.
                m_inReportsFolder = m_paramsSupport.GetGPValueAsText("OutputFolder");

                if (m_trackCancel != null)
                {
                    ProgressorUtilities.SetMessage(m_trackCancel, MSG_CREATE_REPORT_TABLES);
                    ProgressorUtilities.DoStep(m_trackCancel);
                }

                // create report folders for all boundaries;

                Logger.Trace("[start] Create report folders", "dalraRa.Reports", System.Diagnostics.TraceLevel.Verbose);
                IReportMetadata[] reportMetadataArr = new ReportMetadata[templateMetadataArr.Length];
                // for each template create output folder
                string outReportsFolder = m_inReportsFolder;
                // Gets a stitched folder name built from the boundary name inside the chosen
                // output folder.
                if (isSingleReport) outReportsFolder = IOUtilities.GetFreeFilename(m_inReportsFolder, "Stitched_" + boundaryName);

                for (int i = 0; i < templateMetadataArr.Length; i++)
                {
                    // Every created folder path is recorded as an output item. The catch block
                    // relies on these paths to list partial results after a failure.
                    reportMetadataArr[i] = CreateReportFolder(templateMetadataArr[i], outReportsFolder, boundaryName);
                    ((List<object>)m_outputItems).Add(reportMetadataArr[i].FolderPath);
                }
                Logger.Trace("[finish] Create report folders", "dalraRa.Reports", System.Diagnostics.TraceLevel.Verbose);



                // insert images into Report folders
                if (m_paramsSupport.GetBoolValue("InsertMap"))
                {
                    Logger.Trace("[start] Create report images", "dalraRa.Reports", System.Diagnostics.TraceLevel.Verbose);
                    if (m_trackCancel != null)
                    {
                        ProgressorUtilities.SetMessage(m_trackCancel, MSG_CREATE_REPORT_IMAGES);
                        ProgressorUtilities.DoStep(m_trackCancel);
                    }

                    IPageLayout outPageLayout = null;
                    IActiveView outActiveView = null;
                    IGroupLayer groupLayer = null;

                    // With an open map document, its active view is used and groupLayer stays
                    // null. Without one, a view is taken from the default map reader or a new map,
                    // and a group layer is assembled.
                    object mxDoc = Utilities.GetMxDocumentObject();
                    if (mxDoc != null)
                    {
                        outActiveView = Utilities.GetDocumentActiveView(mxDoc);
                        outPageLayout = outActiveView as IPageLayout;
                    }
                    else
                    {
                        IMapReader mapReader = Utilities.GetDefaultMXDReader();
                        if (mapReader == null)
                        {
                            // With no reader, a bare map serves as the active view and no page
                            // layout is passed to image creation.
                            outActiveView = new MapClass();
                            outPageLayout = null;
                        }
                        else
                        {
                            outPageLayout = mapReader.PageLayout;
                            // Uses the page layout's focus map as the active view for drawing.
                            outActiveView = ((IActiveView)outPageLayout).FocusMap as IActiveView;
                        }

                        groupLayer = new GroupLayerClass();
                        // A layer object is needed for the group. When none was decoded, one is
                        // wrapped around the business feature class.
                        ILayer targetLayer = businessFL;
                        if (targetLayer == null)
                        {
                            FeatureLayerClass fl = new FeatureLayerClass();
                            fl.FeatureClass = businessFC;
                            targetLayer = fl;
                        }
                        groupLayer.Add(targetLayer);
                        IMap map = outActiveView.FocusMap;

                        //Check boundary Layer data is only entered if there is data in either of these variables:
                        //-boundary.fc (for polygon data in file GDB) or
                        //-boundary.Layer (for Enterprise or file GDB)
                        ILayer boundaryLayer = m_boundary.Layer;
                        // The boundary is added to the group only when a boundary layer or feature
                        // class exists. A bare feature class is wrapped in a new feature layer
                        // first.
                        if ((m_boundary.FeatureClass != null) || (boundaryLayer != null))
                        {
                            if (boundaryLayer != null)
                            {
                                groupLayer.Add(boundaryLayer);
                            }
                            else
                            {
                                //else is a shapefile (or the user hasn't selected a boundary layer in the GP form)
                                FeatureLayerClass boundaryFLayerClass = new FeatureLayerClass();
                                boundaryFLayerClass.FeatureClass = m_boundary.FeatureClass;

                                boundaryLayer = boundaryFLayerClass;
                                groupLayer.Add(boundaryLayer);
                            }
                        }
                    }

                    for (int i = 0; i < templateMetadataArr.Length; i++)
                    {
                        // Images are created per template into that template's folder, using the
                        // single boundary record, which may be null, and the analysis extent from
                        // the environment.
                        ReportFrameworkUtilities.CreateReportImages(outPageLayout, outActiveView.FocusMap, m_boundary, reportMetadataArr[i], templateMetadataArr[i], boundaryDataRecords[0], Utilities.GetAnalysisExtent(m_paramsSupport.EnvManager), (ILayer)groupLayer);
                    }

                    Logger.Trace("[finish] Create report images", "dalraRa.Reports", System.Diagnostics.TraceLevel.Verbose);
                }

                // write report xml files
                for (int i = 0; i < templateMetadataArr.Length; i++)
                {
                    // A writer is created per template. It receives the full record array and the
                    // template index i, so each writer knows which template it serves.
                    ReportDataXmlWriter rdWriter1 = new ReportDataXmlWriter(templateMetadataArr[i]);
                    rdWriter1.Write(reportMetadataArr[i],boundaryDataRecords, a_HdrStrings, i);
                }

                // The header list is cleared only after all templates have been written, because
                // every writer reads it.
                a_HdrStrings.Clear();

                // Element 0 is cleared only when it is set. Element 0 is null when the calculation was
                // skipped.
                if (boundaryDataRecords != null && boundaryDataRecords.Length > 0 && boundaryDataRecords[0] != null)
                    boundaryDataRecords[0].Clear();

                // Saving happens last, after the folders hold their template files, images and XML
                // data.
                base.SaveRPTFiles(isSingleReport, templateMetadataArr, reportMetadataArr, outReportsFolder);

            }
            catch (Exception ex)
            {
                // Expands each recorded output folder into its files and appends them to the
                // output items. The exception is then rethrown, so callers see both the folders
                // and any files already written.
                List<object> finalList = new List<object>();
                foreach (string fileName in ((List<object>)m_outputItems).OfType<string>())
                {
                    if (Directory.Exists(fileName))
                    {
                        finalList.AddRange(Directory.GetFiles(fileName));
                    }
                }
                ((List<object>)m_outputItems).AddRange(finalList);
                throw ex;
            }


            // Generated reports are registered with the extension only after a successful run,
            // because the catch block always rethrows.
            IBAReportsAdds baExtExt = Utilities.GetBAExtension() as IBAReportsAdds;
            if (baExtExt != null)
                baExtExt.AddGeneratedReports(m_reports);
        }

        /// <summary>
        /// Returns null when the template or its data table info is missing. Any other failure is
        /// wrapped in a BAGPException with a fixed code.
        /// </summary>
        private static IReportMetadata CreateReportFolder(IReportTemplateMetadata templateMeta, string outReportsFolder,
                  string boundaryName)
        {
            try
            {
                if (templateMeta == null) return null;
                if (templateMeta.DataTableInfos == null) return null;

                // The folder name starts from the last segment of the template's folder path. For
                // example, template folder "C:\T\Summary" and boundary "Ring 1" give "Summary -
                // Ring 1".
                string templateName = Path.GetFileName(templateMeta.FolderPath);
                // create report folder
                string fullOutRptName = templateName;
                if (!string.IsNullOrEmpty(boundaryName))
                {
                    fullOutRptName = fullOutRptName + " - " + boundaryName;
                }

                //SIR19743 - Malformed report folders not written to when validation fails 
                fullOutRptName = fullOutRptName.Trim(" \\/".ToCharArray());

                // Each character not allowed in a file name becomes '_'. For example, "A:B"
                // becomes "A_B".
                foreach (char c in Path.GetInvalidFileNameChars())
                {
                    fullOutRptName = fullOutRptName.Replace(c, '_');
                }

                // The final folder path comes from IOUtilities.GetFreeFilename, based on the
                // output folder and the cleaned name.
                string folderName = IOUtilities.GetFreeFilename(outReportsFolder, fullOutRptName);

                string repTitle = (string)templateMeta.TemplateInfo.Title;
                // A non-empty boundary name replaces the template title as the report title.
                if (boundaryName != "") repTitle = boundaryName;

                IReportMetadata reportMetadata = new ReportMetadata();

                reportMetadata.FolderPath = folderName;
                reportMetadata.Report.Title = repTitle;

                // The folder chain is created only if missing, so template files can then be
                // copied into it.
                if (!Directory.Exists(folderName))
                {
                    IOUtilities.CreateFoldersChain(folderName);
                }

                ReportFrameworkUtilities.CopyTemplateFiles(templateMeta, reportMetadata);

                try
                {
                    // If the current dataset is not IDSDataset3, ds is null. Any exception here
                    // leaves Version unset and does not fail folder creation.
                    IDSDataset3 ds = DatasetUtilities.CurrentDataset as IDSDataset3;
                    reportMetadata.Version = ds.Version;
                }
                catch
                {
                    // in case of error, do not add version flag to report
                }

                reportMetadata.Report.TemplateName = templateMeta.TemplateName;

                return reportMetadata;
            }
            catch (Exception e)
            {
                throw new BAGPException(80280, e);
            }
        }

        #region overriden members
        protected override string[] GetReportTemplates(ESRI.ArcGIS.Geodatabase.IDataset dataLayer)
        {
            // Offers only the business report templates that fit the given data layer, using the
            // shared metadata cache.
            return ReportFrameworkUtilities.GetBusinessReportTemplates(dataLayer, reportMetadataCache);
        }
        #endregion

        #region overriden members

        protected override IGPParameter DataLayerParameter
        {
            get
            {
                // The business layer is a required input feature layer parameter with a localized
                // label.
                return m_paramsSupport.CreateInputFLParam(GPBusinessReports.IN_BUSINESS_LAYER, RMW.GetStr("IDS_BUSINESS_LAYER", this)) as IGPParameter;
            }
        }

        protected override IGPParameter BoundaryLayerParameter
        {
            get
            {

                IGPParameterEdit boundaryLayer =
                    m_paramsSupport.CreateInputLayer("InputFeatureLayer", RMW.GetStr("IDS_BOUNDARY2", this));
                // Marking the boundary optional lets the tool run without one. ExecuteFunction
                // then handles a missing boundary layer and feature class.
                boundaryLayer.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                return boundaryLayer as IGPParameter;
            }
        }

        /// <summary>
        /// Remembers whether the last check failed, so a previously invalid layer is rechecked even
        /// when the parameter already counts as validated.
        /// </summary>
        bool isLastDataLayerValidationError = false;
        protected override bool ValidateDataLayer(bool updateValues, out IFeatureClass businessFC)
        {

            bool errorFound = false;
            // The feature class output is always null from this method, and only the error flag
            // carries a result.
            businessFC = null;
            
            int indexDataLayer = m_paramsSupport.Name2Index(GPBusinessReports.IN_BUSINESS_LAYER);
            IGPParameter dataLayerParam = (IGPParameter)m_paramsSupport.Parameters.get_Element(indexDataLayer);
            
            // The point geometry test runs when the parameter is new, when the last check failed,
            // or when values are not being updated. This skips repeated checks of an already
            // accepted layer.
            if (!dataLayerParam.HasBeenValidated || isLastDataLayerValidationError || !updateValues)
            {
                // verify this is a point data source
                m_paramsSupport.TestGeometryType(
                    IN_BUSINESS_LAYER,
                    new[] { esriGeometryType.esriGeometryPoint },
                    ref errorFound);
            }

            isLastDataLayerValidationError = errorFound;
            return errorFound;
        }

        #endregion

        protected override BAReportsGPParams[] ParamsOrder
        {
            get
            {
                // The fixed order of the 14 parameters. The trailing numbers give each entry's
                // position in this array.
                return new BAReportsGPParams[14]
                      {
                          BAReportsGPParams.IN_BOUNDARYLAYER,  // 0
                          BAReportsGPParams.IN_ALIGNMENT,  // 1
                          BAReportsGPParams.IN_FILE_NAME_OPTIONS, // 2 = ReportNameOptions
                          BAReportsGPParams.IN_CUSTOM_MAP_TITLE,  // 3 = CustomMapTitle
                          BAReportsGPParams.IN_OUTPUT_TYPE,  // 4 = OutputType
                          BAReportsGPParams.IN_USE_AREA,  // 5 = UseAnalysisArea
                          BAReportsGPParams.IN_BUSINESS_LAYER, //6 
                          BAReportsGPParams.IN_SELECTION,  // 7 = BoundaryName
                          BAReportsGPParams.IN_INSERT_MAP, // 8 = Boolean
                          BAReportsGPParams.IN_DATA_OPTIMIZE,  // 9 = Integer
                          BAReportsGPParams.IN_PARALLEL,  // 10 = ParallelGPServer
                          BAReportsGPParams.IN_OUTPUT_FOLDER,  // 11 = Output Feature Class
                          BAReportsGPParams.IN_REPORT_TEMPLATES,  // 12
                          BAReportsGPParams.IN_UPDATE_REPORTS_ONLY    //13
                      };
            }
        }

        /// <summary>
        /// Creates the parameters collection and the findDemographicsParamsHelper object
        /// </summary>
        public override IArray ParameterInfo
        {
            get
            {
                // The parameter list is rebuilt from scratch on every read: cleared, refilled from
                // the base, extended with additional parameters, then rearranged.
                IArray parameterArray = base.ParameterInfo;
                m_paramsSupport.Clear();
                if (parameterArray != null)
                {
                    m_paramsSupport.AddRangeParameters(parameterArray);
                }

                base.AddAdditionalParameters();

                //W9 addition
                m_paramsSupport.RearrangeParameters();
                return m_paramsSupport.Parameters;
            }
        }

    }
}
