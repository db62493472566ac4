/*
 * Geoprocessing tool that builds an average drive time report. ParameterInfo declares the tool's
 * inputs: a polygon boundary layer with store ID and area description fields, an optional point
 * store layer, drive time units, a title and an output folder, followed by the base report
 * parameters. Validate checks geometry types, the title and the folder. InitFunction copies the
 * values into fields and loads the template metadata. ExecuteFunction reads those fields, so
 * InitFunction must run first; it feeds them to a COM builder that fills the template's table,
 * releases the builder and then renders the report.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.Geoprocessing;

using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.DataSourcesFile;

using BAInterfaces;

using dalraRa.Common;
using dalraRa.ReportingRuntime;
using dalraRa.FunctionFactory;
using BACommonInterfacesLib;

namespace dalraRa.GpFunctions
{
    [Guid("4ED84665-864F-4a2d-9411-966B6C7AB871")]
    [ProgId("dalraRa.Reports.GPAverageDTReport")]
    public class GPAverageDTReport : BaseReportsGPFunction
    {
        #region class members

        protected const string CATEGORY = "Reports";
        protected const string FUNCTION_NAME = "AverageDTReports";
        protected const string METADATA_FILE = "AverageDTreports_ba.xml";
        /// <summary>
        /// Base name for the default output folder that ParameterInfo passes to
        /// IOUtilities.GetFreeFilename.
        /// </summary>
        protected const string REPORT_FILENAME = "AverageDriveTimeReport";

        /// <summary>
        /// DISPLAY_NAME and DESCRIPTION look up their resource strings with GPQuickReports as the
        /// type context, while the other strings in this class use GPAverageDTReport or this.
        /// </summary>
        protected static string DISPLAY_NAME = RMW.GetStr("IDS_AVERAGEDT", typeof(GPQuickReports));
 
        protected static string DESCRIPTION = RMW.GetStr("IDS_GENERATES_AVERAGEDT", typeof(GPQuickReports));

        /// <summary>
        /// These names are the keys used by m_paramsSupport in ParameterInfo, Validate and
        /// InitFunction, so the same constant must be used in all three.
        /// </summary>
        public const string IN_BOUNDARY_LAYER = "InputFeatureLayer";
        public const string IN_STOREID_FIELD = "StoreIDField";
        public const string IN_AREADESC_FIELD = "AreaDescriptionField";
        public const string IN_USE_SELECTED = "UseSelectedFeatures";
        /// <summary>
        /// The static resource string is the title parameter's name, and the instance field below
        /// is its display label.
        /// </summary>
        public static string IN_REPORT_TITLE = RMW.GetStr("IDS_REPORTTITLE", typeof(GPAverageDTReport));
        public string IN_REPORT_TITLE_DISP = RMW.GetStr("IDS_REPORT3", typeof(GPAverageDTReport));
        public const string IN_STORE_LAYER = "StoreLayer";
        /// <summary>
        /// Names the field parameter that lists the fields of IN_STORE_LAYER.
        /// </summary>
        public const string STORE_ID = "AssocStoreID";
        public const string IN_DISTANCE_UNIT = "MeasureUnits"; 
        public const string OUT_FOLDER = "OutputFolder";

          //Store boundary information
        private ReportTemplateMetadata m_templateMeta = null;
        /// <summary>
        /// Filled by InitFunction with the boundary layer, its class and field names, and read by
        /// ExecuteFunction.
        /// </summary>
        private IBoundaryInfo m_boundary = null;
        private IFeatureClass m_storeFC = null;
        private IFeatureLayer m_storeFL = null;
        private string m_storeIDField;
        private string m_distUnits;
        /// <summary>
        /// Becomes true when no store feature class is decoded, and is passed to the builder's
        /// UseCentroid.
        /// </summary>
        private bool m_useCentroid = false;
        /// <summary>
        /// Null until InitFunction sets it from OUT_FOLDER. ReportFolder exposes it.
        /// </summary>
        private string m_outputFolder = null;
        /// <summary>
        /// Recomputed on every read of ParameterInfo and reused by Validate as the folder default.
        /// </summary>
        private string m_outputFolderDefault = null;
        private string m_reportTitle;

        #endregion

        #region constructor

        /// <summary>
        /// Sets the base class's identity fields and takes the function factory from its singleton
        /// instance.
        /// </summary>
        public GPAverageDTReport()
        {
            m_name = FUNCTION_NAME;
            m_displayName = DISPLAY_NAME;
            m_category = GPAverageDTReport.CATEGORY;
            m_description = GPAverageDTReport.DESCRIPTION;
            m_funcFactory = FunctionFactoryClass.Instance;

            m_metadataFile = GPAverageDTReport.METADATA_FILE;
            m_helpContext = 15040007;
            m_useCentroid = false;
        }
        #endregion

        /// <summary>
        /// Returns null until InitFunction has run.
        /// </summary>
        public string ReportFolder
        {
             get { return m_outputFolder; }
        }

        #region GPFunction Overriden Members

        public override IArray ParameterInfo
        {
            get
            {
                // The base parameters are fetched before the list is cleared and are appended
                // again further down, so they come after this tool's own parameters.
                IArray paramArray = base.ParameterInfo;

                // Each read of the property rebuilds the list, and clearing it here keeps the
                // parameters from the previous read from piling up.
                m_paramsSupport.Clear();

                try
                {

                    //Add the input features.
            
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam(GPAverageDTReport.IN_BOUNDARY_LAYER, RMW.GetStr("IDS_BOUNDARY2", this)));
                    // Both field parameters depend on IN_BOUNDARY_LAYER, so their choices come
                    // from that layer's fields. They are marked required.
                    IGPParameterEdit deBoundaryIDField = m_paramsSupport.CreateInputFieldParamWithoutOID(GPAverageDTReport.IN_STOREID_FIELD,
                                                                                         RMW.GetStr("IDS_STORE_ID2", this),
                                                                                         GPAverageDTReport.IN_BOUNDARY_LAYER,null);
                    deBoundaryIDField.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                    m_paramsSupport.AddParameter(deBoundaryIDField);

                    IGPParameterEdit deareadesc = m_paramsSupport.CreateInputFieldParamWithoutOID(GPAverageDTReport.IN_AREADESC_FIELD,
                                                                                        RMW.GetStr("IDS_AREADESC", this),
                                                                                        GPAverageDTReport.IN_BOUNDARY_LAYER, null);
                    deareadesc.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                    m_paramsSupport.AddParameter(deareadesc);
                                      
                    // The use-selected flag defaults to false and depends on the boundary layer.
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam(GPAverageDTReport.IN_USE_SELECTED, 
                                                                                      RMW.GetStr("IDS_USE_SELECTED_FEATURES", this), false),
                                                                                      new string[] { GPAverageDTReport.IN_BOUNDARY_LAYER });

                    //Add the store input.
                    IGPParameterEdit deStoreLayer = m_paramsSupport.CreateInputFLParam(GPAverageDTReport.IN_STORE_LAYER, RMW.GetStr("IDS_STORE", this));
                    // Leaving the store layer empty makes InitFunction switch to centroid mode.
                    deStoreLayer.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(deStoreLayer);
                    // The store ID field is tied to the store layer and is optional as well.
                    IGPParameterEdit deStoreID = m_paramsSupport.CreateInputFieldParamWithoutOID(GPAverageDTReport.STORE_ID, RMW.GetStr("IDS_ERR_STOREID_FIELD", this), GPAverageDTReport.IN_STORE_LAYER, null);
                    deStoreID.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(deStoreID);

                    //Add in the distance measurements.
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputDriveTimeMeasureUnitParam(GPAverageDTReport.IN_DISTANCE_UNIT, RMW.GetStr("IDS_GP_P_MEASURE_UNITS", this), false));
                  
                    //Add the report title.
                    IGPParameterEdit deReportTitle = m_paramsSupport.CreateInputStringParam(GPAverageDTReport.IN_REPORT_TITLE, this.IN_REPORT_TITLE_DISP, RMW.GetStr("IDS_AVERAGEDT", this));
                    // The title is optional and defaults to the IDS_AVERAGEDT resource string, the
                    // same default that Validate tests against.
                    deReportTitle.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(deReportTitle);
        

                    //Add the output folder.
                    m_outputFolderDefault = IOUtilities.GetFreeFilename(ReportFrameworkUtilities.GetReportFolderPath(), REPORT_FILENAME);
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateOutputParam(GPAverageDTReport.OUT_FOLDER, RMW.GetStr("IDS_OUTPUT", this), new DEFolderTypeClass() as IGPDataType, m_outputFolderDefault));
                 
                    //Add the report information.
                    if (paramArray != null)
                    {
                        // Appends the base report parameters, which were read before the clear.
                        m_paramsSupport.AddRangeParameters(paramArray);
                    }
                    

                    //Rearrange the parameters.
                    m_paramsSupport.RearrangeParameters();
              
                }
                catch (Exception ex)
                {
                    // Errors are shown in a dialog instead of being thrown, and the property still
                    // returns whatever parameters were added before the failure.
                    MsgUtilities.ShowErrorDlg(ex);

                }


                return m_paramsSupport.Parameters;

            }
        }

        /// <summary>
        /// Runs the base validation, then the checks specific to this tool, and returns the
        /// messages collected by m_paramsSupport.
        /// </summary>
        public override IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            // Need to show hourglass while validating (potentially longer running time opening the template).
            WaitCursor waitC = new WaitCursor(); 
            try
            {
                base.Validate(paramvalues, updateValues, envMgr);

                bool bUIChanged=false;
                // The boundary layer must contain polygons and the store layer points. bUIChanged
                // collects whether any test changed the parameters.
                m_paramsSupport.TestGeometryType(GPAverageDTReport.IN_BOUNDARY_LAYER,new esriGeometryType[]{esriGeometryType.esriGeometryPolygon},ref bUIChanged);
                m_paramsSupport.TestUseSelectedOnlyParameter(IN_USE_SELECTED, updateValues, ref bUIChanged);
                m_paramsSupport.TestGeometryType(GPAverageDTReport.IN_STORE_LAYER,new esriGeometryType[]{esriGeometryType.esriGeometryPoint},ref bUIChanged);
                
                // The title and folder are tested against the same defaults that ParameterInfo set
                // up.
                bUIChanged |= m_paramsSupport.TestStringParam(GPAverageDTReport.IN_REPORT_TITLE,RMW.GetStr("IDS_AVERAGEDT",this));
                bUIChanged |= m_paramsSupport.TestDirectoryParam(GPAverageDTReport.OUT_FOLDER,m_outputFolderDefault,false);
             
            }
            catch (Exception ex)
            {
                MsgUtilities.ShowErrorDlg(ex);
            }
            finally
            {
                waitC.Dispose();
            }
            
            // Messages are returned even after an exception has been shown.
            return m_paramsSupport.ParamMessages;
        }
        #endregion
        /// <summary>
        /// Reads every parameter into fields. A CancelException is rethrown unchanged, and any
        /// other exception is wrapped in a BAGPException carrying the display name.
        /// </summary>
        protected override bool InitFunction(IGPMessages messages)
        {
            bool retVal = true;

            try
            {
              retVal = base.InitFunction(messages);

                //Get the input values.
                m_workspacePath = m_paramsSupport.GetGPValueAsText(GPAverageDTReport.OUT_FOLDER);
                m_outputFolder = m_workspacePath;
                // Finds the template by its fixed name, then loads the metadata from that
                // template's folder with Deserialize. The Units text set below and the table that
                // ExecuteFunction uses both belong to this m_templateMeta.
                ReportTemplateMetadata basemeta = ReportFrameworkUtilities.FindReportTemplateMetadata("Average Drive Time Report");
                string folderPath = basemeta.FolderPath; 
                m_templateMeta = ReportTemplateMetadata.Deserialize(folderPath);

                m_boundary = new BoundaryInfo();


                IFeatureLayer boundaryFL = null;
                IFeatureClass boundaryFC = null;
                // DecodeFeatureLayer returns the layer and its feature class together.
                m_paramsSupport.DecodeFeatureLayer(GPAverageDTReport.IN_BOUNDARY_LAYER, out boundaryFL, out boundaryFC);
                m_boundary.Layer = boundaryFL as ILayer; 
                m_boundary.FeatureClass = boundaryFC; 
                m_boundary.StoreIDField = m_paramsSupport.GetField(GPAverageDTReport.IN_STOREID_FIELD).Name; 
                m_boundary.AreaDescField = m_paramsSupport.GetField(GPAverageDTReport.IN_AREADESC_FIELD).Name;
                m_boundary.UseSelectedFeatures = m_paramsSupport.GetBoolValue(GPAverageDTReport.IN_USE_SELECTED);
    
                m_paramsSupport.DecodeFeatureLayer(GPAverageDTReport.IN_STORE_LAYER, out m_storeFL, out m_storeFC);
                // Without a store feature class the builder falls back to centroids.
                if (m_storeFC == null)
                    m_useCentroid = true; 
                else
                    m_useCentroid = false;
                m_storeIDField = m_paramsSupport.GetField(GPAverageDTReport.STORE_ID).Name;
                m_distUnits = m_paramsSupport.GetGPValueAsText(IN_DISTANCE_UNIT);

                // Modular templates already carry a "Units" report variable, and the indexer
                // expects it to exist. Other templates get a new text object named "Units" whose
                // text is the alias in parentheses, so an alias X becomes "(X)".
                string distUnitsAlias = Utilities.GetMeasureUnitsAliasById(m_distUnits);
                if (m_templateMeta.TemplateInfo.Version == esriBAReportTemplateVersion.esriBARTV_Modular)
                {
                    m_templateMeta.ReportVariables["Units"].Text = distUnitsAlias;
                }
                else
                {
                    ReportTemplateMetadata.TextObjectInfo trunits = new ReportTemplateMetadata.TextObjectInfo();
                    trunits.Name = trunits.ProgName = "Units";
                    trunits.Text = "(" + distUnitsAlias + ")";
                    m_templateMeta.TextObjects.Add(trunits);

                }

                //Report title.
                m_reportTitle = m_paramsSupport.GetStringValue(GPAverageDTReport.IN_REPORT_TITLE);
            }
            catch (CancelException) 
            {
                throw;
            }
            catch (Exception ex)
            {
                // Wraps every other failure with code 80004 and the tool's display name.
                throw new BAGPException(80004, ex, this.DisplayName);
            }
            return retVal; 

        }
        protected override void ExecuteFunction(IGPMessages messages)
        {
            // The builder is created before the try block so that finally can release it.
            IAverageDTReportBuilder averageDTReport = new BABusinessObjectsLib.AverageDTReportBuilderClass();
            try
            {
                base.ExecuteFunction(messages);

                averageDTReport.TALayer = m_boundary.Layer as IFeatureLayer;
                averageDTReport.AreaLinkFieldName = m_boundary.StoreIDField; 
                averageDTReport.AreaDescFieldName = m_boundary.AreaDescField;
                ((IBASelectionParameters)averageDTReport).UseSelectedFeaturesOnly = m_boundary.UseSelectedFeatures;
                averageDTReport.UseCentroid = m_useCentroid;
                averageDTReport.ReportTitle = m_reportTitle;
                   
                // StoreLayer is assigned only when a store layer was given, while the store ID
                // field name is always passed.
                if (m_storeFL != null)
                   averageDTReport.StoreLayer = m_storeFL;
                averageDTReport.StoreIDFieldName = m_storeIDField;

                // Linear search of DRIVE_TIME_UNITS for the chosen ID. If no entry matches,
                // DriveTimeUnits is never assigned here.
                for (int i = 0; i < Utilities.DRIVE_TIME_UNITS.Length; i++)
                {
                    if (m_distUnits == Utilities.DRIVE_TIME_UNITS[i].ID)
                    {
                        averageDTReport.DriveTimeUnits = Utilities.GetDriveTimeUnits(Utilities.DRIVE_TIME_UNITS[i].Value);
                        break;
                    }
                }
                //
                // Create report folder
                //
                List<object> outputItems1;
                // Creates the report folder with report.rpt and the title under the workspace
                // path. The items it produces are added to the tool's outputs.
                IReportMetadata repMeta = ReportFrameworkUtilities.CreateReportFolder(m_templateMeta, m_workspacePath, "report.rpt", m_reportTitle, out outputItems1);
                m_outputItems.AddRange(outputItems1);

                // The template's data table with the prog name "table" becomes the builder's
                // output table.
                ReportTemplateMetadata.ReportTableInfo tableInfo = m_templateMeta.GetDataTableByProgName("table");
                ITable rptTable = tableInfo.ITable;

                averageDTReport.OutTable = rptTable;
                averageDTReport.Network = NWDataset.Instance().NetworkDataset; 

                // Get network settings for snaptolerance
                //
                esriUnits tolUnit;
                double maxTolerance;
                double searchTol;
                // Only the tolerance unit and the maximum tolerance are passed on to the builder.
                BAPropertiesUtilities.GetSnapToleranceProperties(out searchTol, out maxTolerance, out tolUnit);
                ISnapToleranceParameters snapParams = averageDTReport as ISnapToleranceParameters;
                snapParams.SnapToleranceDistanceUnit = (int)tolUnit;
                snapParams.MaxSnapTolerance = maxTolerance;

                // Copies the drive time roads settings onto the builder.
                GPFunctionUtilities.PassDriveTimeRoadsSettings((IDriveTimeRoadsSettings)averageDTReport);

                ((IBABusinessObject)averageDTReport).Start(m_trackCancel);


                // The table is closed and the builder released, with a forced collection and a
                // wait for finalizers, before CreateReport works from the same template metadata.
                rptTable = null;
                tableInfo.CloseITable();

                if (Marshal.IsComObject(averageDTReport)) Marshal.ReleaseComObject(averageDTReport);
                // Setting the variable to null keeps finally from releasing the builder a second
                // time.
                averageDTReport = null;

                GC.Collect();
                GC.WaitForPendingFinalizers();

                // Calculate report. 
                // In the modular templates - calculate both map and report object model
                List<object> outputItems2;
                // Renders the report in the formats held by the base class's ReportFormats and
                // adds the resulting items to the outputs.
                ReportFrameworkUtilities.CreateReport(repMeta, m_templateMeta, out outputItems2, this.ReportFormats);
                m_outputItems.AddRange(outputItems2);
            }
            finally 
            {
                // Defensive cleanup in case of exceptions thrown prior to any need for it
                if (averageDTReport != null) 
                    if (Marshal.IsComObject(averageDTReport)) Marshal.ReleaseComObject(averageDTReport); 
            } 
        }
    }
}
