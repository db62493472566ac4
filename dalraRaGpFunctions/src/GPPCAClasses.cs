/*
 * Runs a principal component analysis over chosen numeric fields of a geography-units table,
 * groups correlated variables into clusters, and turns the clusters into a field list, a
 * statistical report and a demographic report template and report. ExecuteFunction calls
 * CreateClusters and then ProcessClusters. That order is required because ProcessClusters reads
 * m_clusters, m_fieldsToProfile and m_pathOfClustersXMLFile, which CreateClusters sets.
 * CreateClusters writes the clusters to an XML file, and SaveFieldList, CreateStatisticalReport
 * and CreateDemographicReportTemplate each read them back from that file rather than from memory.
 * The file lives in a temporary path and is deleted at the end unless the user chose to keep it.
 * Analyze and GetCorrCoeff are static helpers that rank fields by their loading on each
 * eigenvector.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using System.Runtime.InteropServices;
using System.IO;
using System.Security.AccessControl;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geoprocessing;

using dalraRa.ReportTemplates;
using BAInterfaces;
using dalraRa.Common;
using dalraRa.ReportingCoreBase;
using dalraRa.ReportingRuntime;
using dalraRa.Analyst.PCA;

namespace dalraRa.GpFunctions
{
    [Guid("6D2940E4-78A9-4e99-808C-0C9AFB8D4A19")]
    [ProgId( "dalraRa.Analysis.GPPCAClasses" )]
    public class GPPCAClasses : BaseGPFunction
    {
        /// <summary>
        /// Parameter names shared by ParameterInfo, Validate and the execution methods. Each string
        /// is the key m_paramsSupport uses to find a parameter, so changing one here changes which
        /// parameter every lookup in this class resolves to.
        /// </summary>
        public class Consts
        {
            public const string IN_GEOGRAPHY_UNITS_TABLE = "InputGeographyUnitsTable";
            public const string IN_TRADE_AREA_LAYER = "PCATradeAreaLayer";
            public const string IN_BDS_LAYER = "PCABdsLayer";
            public const string IN_FIELDS_COLLECTION = "FldsCollection";
            //
            public const string OUTPUT_FOLDER = "OutputFolder";
            public const string IN_EDIT_CLUSTERS = "EditClusters";

            public const string IN_CREATE_FIELD_LIST = "PCA_CreateFieldsList";
            public const string IN_FIELDS_LIST_NAME = "FieldsListName";

            public const string IN_SAVE_CLUSTERS_XML_FILE = "PCA_SaveClustersToXmlFile";
            public const string IN_PATH_OF_CLUSTERS_XML_FILE = "PCA_FilePathOfClustersXmlFile";

            public const string IN_CREATE_STATISTICAL_REPORT = "PCA_CreateStatisticalReport";
            public const string IN_STATISTICAL_REPORT_NAME = "PCA_StatisticalReportName";            
            public const string IN_STATISTICAL_REPORT_TITLE = "PCA_StatisticalReportTitle";
            public const string IN_STATISTICAL_REPORT_FORMATS = "PCA_StatisticalReportFormats";
            public const string IN_STATISTICAL_REPORT_FOLDER = "PCAStatisticalReportFolder";

            public const string IN_CREATE_DEMOGRAPHIC_REPORT = "PCA_CreateDemographicReport";
            public const string IN_DEMOGRAPHIC_REPORT_NAME = "PCA_DemographicReportName";            
            public const string IN_DEMOGRAPHIC_REPORT_TITLE = "PCA_DemographicReportTitle";
            public const string IN_DEMOGRAPHIC_REPORT_FORMATS = "PCA_DemographicReportFormats";
            public const string IN_DEMOGRAPHIC_REPORT_FOLDER = "PCADemographicReportFolder";

            public const string IN_CREATE_DEMOGRAPHIC_REPORT_TEMPLATE = "PCA_CreateDemographicReportTemplate";
            public const string IN_DEMOGRAPHIC_REPORT_TEMPLATE_NAME = "PCA_DemographicReportTemplateName";
            public const string IN_DEMOGRAPHIC_REPORT_TEMPLATE_FOLDER = "PCADemographicReportTemplateFolder";

            public const string IN_TOLERANCE = "PCATolerance";
            public const string IN_CORRELATION = "PCACorrelation";
            public const string IN_PCA_EIGENVECTOR_NUMBER = "PCAEigenvectorNumber";
        }
        // We need a compare class so we can sort by percent
        public class VectorInfo
        {
            /// <summary>
            /// maxList holds the fields loading on the side of the eigenvector's larger-magnitude
            /// extremum. minList holds those on the opposite side, and Analyze fills it only when
            /// the two extrema have comparable size.
            /// </summary>
            public List<FieldInfo> maxList = new List<FieldInfo>();
            public List<FieldInfo> minList = new List<FieldInfo>();
        }
        /// <summary>
        /// One field's loading on an eigenvector as ranked by Analyze: the raw loading, its ratio
        /// to the extremum, and its correlation with the list's top field.
        /// </summary>
        public class FieldInfo : IComparable<FieldInfo>
        {
            public int FieldIndex { get; set; }
            public double Value { get; set; }
            public string FieldName { get; set; }
            public double PercentOfMax { get; set; }
            public double Correlation { get; set; }
            public override string ToString()
            {
                // Tab-separated dump of all five properties in a fixed order: name, index,
                // loading, ratio, correlation.
                return FieldName + "\t" + FieldIndex + "\t" + Value + "\t" + PercentOfMax + "\t" + Correlation;
            }

            #region IComparable<FieldInfo> Members
            /// <summary>
            /// Orders by the magnitude of PercentOfMax, so List.Sort yields ascending magnitude and
            /// Analyze reverses it. Example: 0.6 against -0.9 compares 0.6 with 0.9 and returns a
            /// negative value.
            /// </summary>
            public int CompareTo(FieldInfo other)
            {
                return Comparer<double>.Default.Compare(System.Math.Abs(PercentOfMax), System.Math.Abs(other.PercentOfMax));
            }
            #endregion
        }

        /// <summary>
        /// Set by CreateClusters and read by ProcessClusters and WriteClusters2XML. Each Cluster's
        /// BaseIndex and Indices refer to positions in m_fieldsToProfile.
        /// </summary>
        protected List<Cluster> m_clusters;
        /// <summary>
        /// The requested fields that exist in the input table, in parameter order. This order is
        /// also the row order of the profile matrix handed to the eigen solver.
        /// </summary>
        protected string[] m_fieldsToProfile;
        /// <summary>
        /// Non-null only when the input table is a feature class. FindFieldInInputTable and the row
        /// search in CreateClusters choose between this wrapper and m_inputTable on that basis.
        /// </summary>
        protected dalraRa.Common.FeatureLayerWrap m_inFC;
        protected ITable m_inputTable;        
        /// <summary>
        /// Indexed by Cluster.VectorIndex when each cluster's eigenvalue is written to the XML
        /// file.
        /// </summary>
        protected double[] m_eigenValues;
        /// <summary>
        /// Decides at the end of ProcessClusters whether the clusters XML file is kept or deleted.
        /// </summary>
        protected bool m_saveClustersXmlFile;
        /// <summary>
        /// Created at the end of ParameterInfo, so Validate depends on ParameterInfo having run
        /// first.
        /// </summary>
        private GPParametersValidationHelper m_validationHelper;
        /// <summary>
        /// Path of the clusters XML that connects CreateClusters to the report and field-list
        /// steps. It is either the user's path or a temporary file.
        /// </summary>
        private string m_pathOfClustersXMLFile;
        /// <summary>
        /// Lazily created cache behind the FieldListManager property.
        /// </summary>
        private IFieldListManager __FieldListManager;

        /// <summary>
        /// Name of existing feature class with Trade Area layer. If provided, uses this name for naming of some output items.
        /// </summary>
        public string ExternalLayerName { get; set; }

        /// <summary>
        /// Sets the tool's internal name, localized display name and description, its category, and
        /// the shared function factory used by the base class.
        /// </summary>
        public GPPCAClasses()
        {
            m_name = "GPPCAClasses";
            m_displayName = dalraRa.Common.RMW.GetStr("IDS_PCA_CLASSES_DISPLAY_NAME", this);
            m_category = "Analysis";
            m_description = dalraRa.Common.RMW.GetStr("IDS_PCA_CLASSES_DESCRIPTION", this);
            m_funcFactory = dalraRa.FunctionFactory.FunctionFactoryClass.Instance;
        }

        #region Validation
        /// <summary>
        /// Each call clears m_paramsSupport and rebuilds every parameter with its default. A
        /// parameter added with a string array is tied to the named controlling parameter. Validate
        /// later refers to those same controlling names when it toggles enabled states.
        /// </summary>
        public override ESRI.ArcGIS.esriSystem.IArray ParameterInfo
        {
            get
            {
                // Create and add parameters
                m_paramsSupport.Clear();

                IGPParameterEdit pTradeAreaLayer = m_paramsSupport.CreateInputFLParam          (Consts.IN_TRADE_AREA_LAYER                       , RMW.GetStr("IDS_GP_PARAM_PCA_TRADE_AREA_LAYER", this));
                m_paramsSupport.AddParameter( pTradeAreaLayer );

                // Add parameter to get BDS layer to produce demographic report
                IGPParameterEdit pBds = m_paramsSupport.CreateInputFLParam(Consts.IN_BDS_LAYER, RMW.GetStr("IDS_GP_PARAM_PCA_BDS_LAYER", this));
                m_paramsSupport.AddParameter(pBds);

                m_paramsSupport.AddParameter(
                    m_paramsSupport.CreateInputParam(Consts.IN_GEOGRAPHY_UNITS_TABLE,
                        RMW.GetStr("IDS_TABLE_PARAM_NAME", this),
                        ( new GPTableViewType() as IGPDataType ), "" ) );


                // Only integer, small integer, single and double fields are offered, because
                // CreateClusters converts every selected value to double.
                IGPFieldDomain pfieldTypes = new GPFieldDomainClass();
                pfieldTypes.AddType( esriFieldType.esriFieldTypeInteger );
                pfieldTypes.AddType( esriFieldType.esriFieldTypeSmallInteger );
                pfieldTypes.AddType( esriFieldType.esriFieldTypeSingle );
                pfieldTypes.AddType( esriFieldType.esriFieldTypeDouble );

                IGPParameterEdit pFlds = m_paramsSupport.CreateInputMultiValueParam( Consts.IN_FIELDS_COLLECTION,
                    dalraRa.Common.RMW.GetStr("IDS_FIELDS_PARAM_NAME", this),
                    new FieldType() as IGPDataType );

                try
                {
                    // The custom field-list control may fail to load. The empty catch keeps the
                    // parameter with its default control instead of failing the whole parameter
                    // list.
                    pFlds.ControlCLSID = m_paramsSupport.CreateUID( "esriGeoprocessingUI.MdFieldListCtrl" );
                }
                catch { }

                pFlds.Domain = (IGPDomain)pfieldTypes;
                // The fields parameter depends on the geography-units table, so the field choices
                // come from that table.
                m_paramsSupport.AddParameter( pFlds, new string[] { Consts.IN_GEOGRAPHY_UNITS_TABLE } );

                // The eigenvector count is entered as a number and truncated to int in
                // GetClusterParameters.
                IGPParameterEdit pNumberVectors = m_paramsSupport.CreateInputNumericParam( Consts.IN_PCA_EIGENVECTOR_NUMBER,
                    "Eigenvectors number", "10", 1.0 );
                m_paramsSupport.AddParameter( pNumberVectors );

                IGPParameterEdit pTolerance = m_paramsSupport.CreateInputNumericParam( Consts.IN_TOLERANCE,
                    "Tolerance", "0.85", 0.5 );
                m_paramsSupport.AddParameter( pTolerance );

                IGPParameterEdit pCorrelation = m_paramsSupport.CreateInputNumericParam( Consts.IN_CORRELATION,
                    "Correlation", "0.85", 0.5 );
                m_paramsSupport.AddParameter( pCorrelation );

                // <Demographic report parameters>
                string outReportFolder = ReportFrameworkUtilities.GetReportFolderPath();

                string defDemogrReportNameNoFolder = RMW.GetStr("IDS_PCA_DEFAULT_DEMOGRAPHIC_REPORT_NAME", this);
                // GetFreeFilenameWithoutPath picks a name not yet used in the report folder.
                // Path.GetFileName then strips it back to a bare name for the name parameter.
                string defDemogrReportNameNoPath = Path.GetFileName(IOUtilities.GetFreeFilenameWithoutPath(outReportFolder, defDemogrReportNameNoFolder));
                IGPParameterEdit pOutReportNameForDemographic = m_paramsSupport.CreateInputStringParam(Consts.IN_DEMOGRAPHIC_REPORT_NAME,
                                                                            RMW.GetStr("IDS_GP_PARAM_PCA_DEMOGRAPHIC_REPORT_NAME", this),
                                                                            defDemogrReportNameNoPath);
                pOutReportNameForDemographic.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                m_paramsSupport.AddParameter(pOutReportNameForDemographic, new string[] { Consts.IN_CREATE_DEMOGRAPHIC_REPORT });

                IGPParameterEdit pOutReportTitleForDemographic = m_paramsSupport.CreateInputStringParam(Consts.IN_DEMOGRAPHIC_REPORT_TITLE,
                                                RMW.GetStr("IDS_GP_PARAM_PCA_DEMOGRAPHIC_REPORT_TITLE", this),
                                                defDemogrReportNameNoFolder);
                pOutReportTitleForDemographic.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                m_paramsSupport.AddParameter(pOutReportTitleForDemographic, new string[] { Consts.IN_CREATE_DEMOGRAPHIC_REPORT });

                IGPParameterEdit pOutReportFormatsForDemographic = m_paramsSupport.CreateInputMultiValueParam(Consts.IN_DEMOGRAPHIC_REPORT_FORMATS,
                                                RMW.GetStr("IDS_GP_PARAM_PCA_DEMOGRAPHIC_REPORT_FORMATS", this),
                                                new GPStringType() as IGPDataType);
                pOutReportFormatsForDemographic.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                m_paramsSupport.AddParameter(pOutReportFormatsForDemographic, new string[] { Consts.IN_CREATE_DEMOGRAPHIC_REPORT });
                // The format choices use each supported format's HtmlExtType as the code and
                // DisplayName as the label. The statistical report parameter later reuses this
                // same domain.
                GPCodedValueDomain reportFormatsDomainForDemographic = new GPCodedValueDomain();
                foreach (FormatDescription desc in ReportFormatDescriptions.SupportedFormats)
                {
                    reportFormatsDomainForDemographic.AddStringCode(desc.HtmlExtType, desc.DisplayName);
                }
                pOutReportFormatsForDemographic.Domain = reportFormatsDomainForDemographic;
                // The default selection is copied from DefaultReportFormats into an ArrayList,
                // because SetMultiValue takes that list type.
                var defaultFormatsDemograhic = new ArrayList();
                foreach (string format in ReportFormatDescriptions.DefaultReportFormats)
                {
                    defaultFormatsDemograhic.Add(format);
                }
                m_paramsSupport.SetMultiValue(Consts.IN_DEMOGRAPHIC_REPORT_FORMATS, new GPStringType() as IGPDataType, defaultFormatsDemograhic);

                // The default demographic output folder is the report folder joined with the free
                // report name chosen above.
                string defOutputReportFolderForDemographic = Path.Combine(outReportFolder, defDemogrReportNameNoPath);
                IGPParameterEdit pDemograficReportFolder = m_paramsSupport.CreateOutputParam(
                                                                                    Consts.IN_DEMOGRAPHIC_REPORT_FOLDER,
                                                                                    RMW.GetStr("IDS_GP_PARAM_PCA_DEMOGRAPHIC_REPORT_FOLDER", this),
                                                                                    new DEFolderType() as IGPDataType, 
                                                                                    defOutputReportFolderForDemographic);
                pDemograficReportFolder.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                m_paramsSupport.AddParameter(pDemograficReportFolder, new string[] { Consts.IN_CREATE_DEMOGRAPHIC_REPORT });
                // <Demographic report parameters\>

                // <Demographic template parameters>
                string templateCategory = RMW.GetStr("IDS_GP_PARAM_CATEGORY_DEMOGRAPHIC_REPORT_TEMPLATE_OPTIONS", this);
                IGPParameterEdit pCreateDemographicReportTemplate = m_paramsSupport.CreateInputBoolParam(Consts.IN_CREATE_DEMOGRAPHIC_REPORT_TEMPLATE,
                                                                RMW.GetStr("IDS_GP_PARAM_PCA_CREATE_DEMOGRAPHIC_REPORT_TEMPLATE", this));
                pCreateDemographicReportTemplate.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                m_paramsSupport.AddParameter(templateCategory, pCreateDemographicReportTemplate);


                string defaultTemplatesFolder = dalraRa.Common.Utilities.GetReportTemplatesFolderPath();                
                // The template name starts from the free demographic report name and is made free
                // again inside the templates folder, so it does not clash with an existing
                // template.
                string reportTemplateNameNoPath = Path.GetFileName(IOUtilities.GetFreeFilenameWithoutPath(defaultTemplatesFolder, defDemogrReportNameNoPath));
                IGPParameterEdit pDemographicReportTemplateName = m_paramsSupport.CreateInputStringParam(Consts.IN_DEMOGRAPHIC_REPORT_TEMPLATE_NAME,
                                                                  RMW.GetStr("IDS_GP_PARAM_PCA_DEMOGRAPHIC_REPORT_TEMPLATE_NAME", this),
                                                                  reportTemplateNameNoPath);
                pDemographicReportTemplateName.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                m_paramsSupport.AddParameter(templateCategory, pDemographicReportTemplateName, new string[] { Consts.IN_CREATE_DEMOGRAPHIC_REPORT_TEMPLATE });

                // The default template output folder is the templates folder plus that free
                // template name.
                string defDirectoryGpFunUsesToWriteTemplate = Path.Combine(defaultTemplatesFolder, reportTemplateNameNoPath);
                IGPParameterEdit pDemographicReportTemplateFolder = m_paramsSupport.CreateOutputParam(
                                                                                        Consts.IN_DEMOGRAPHIC_REPORT_TEMPLATE_FOLDER,
                                                                                        RMW.GetStr("IDS_GP_PARAM_PCA_DEMOGRAPHIC_REPORT_TEMPLATE_FOLDER", this),
                                                                                        new DEFolderType() as IGPDataType,
                                                                                        defDirectoryGpFunUsesToWriteTemplate);
                pDemographicReportTemplateFolder.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                m_paramsSupport.AddParameter(templateCategory, pDemographicReportTemplateFolder, new string[] { Consts.IN_CREATE_DEMOGRAPHIC_REPORT_TEMPLATE });
                // <\Demographic template parameters>

                // <Field list parameters>
                string fieldListCategory = RMW.GetStr("IDS_GP_PARAM_CATEGORY_FIELD_LIST_OPTIONS", this);

                IGPParameterEdit pCreateFieldsList = m_paramsSupport.CreateInputBoolParam(
                    Consts.IN_CREATE_FIELD_LIST,
                    RMW.GetStr("IDS_GP_PARAM_PCA_CREATE_FIELD_LIST", this));
                pCreateFieldsList.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                m_paramsSupport.AddParameter(fieldListCategory, pCreateFieldsList);

                IGPParameterEdit pFieldsListName = m_paramsSupport.CreateInputStringParam(
                       Consts.IN_FIELDS_LIST_NAME,
                       RMW.GetStr("IDS_GP_PARAM_PCA_FIELDS_LIST_NAME", this), 
                       "");
                pFieldsListName.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                m_paramsSupport.AddParameter( fieldListCategory, pFieldsListName, new string[] { Consts.IN_CREATE_FIELD_LIST } );

                IGPParameterEdit pSaveFieldsList = m_paramsSupport.CreateInputBoolParam(
                    Consts.IN_SAVE_CLUSTERS_XML_FILE, 
                    RMW.GetStr("IDS_GP_PARAM_PCA_SAVE_CLUSTERS_XML_FILE", this));
                pSaveFieldsList.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                m_paramsSupport.AddParameter(fieldListCategory, pSaveFieldsList);

                IGPParameterEdit pPathOfClustersXmlFile = m_paramsSupport.CreateInputStringParam(
                    Consts.IN_PATH_OF_CLUSTERS_XML_FILE,
                    RMW.GetStr("IDS_GP_PARAM_PCA_PATH_OF_CLUSTERS_XML_FILE", this),
                    "");
                pPathOfClustersXmlFile.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                // The clusters XML path is only meaningful when saving is turned on. When saving
                // is off, CreateClusters ignores it and uses a temporary file.
                m_paramsSupport.AddParameter(fieldListCategory, pPathOfClustersXmlFile, new string[] { Consts.IN_SAVE_CLUSTERS_XML_FILE });
                // <\Field list parameters>

                // <Statistical report parameters>
                string statReportCategory = RMW.GetStr("IDS_GP_PARAM_CATEGORY_STATISTICAL_REPORT_OPTIONS", this);
                IGPParameterEdit pCreateStatisticalReport = m_paramsSupport.CreateInputBoolParam(Consts.IN_CREATE_STATISTICAL_REPORT,
                                                                RMW.GetStr("IDS_GP_PARAM_PCA_CREATE_STATISTICAL_REPORT", this), 
                                                                // keep compatibility with existing pages
                                                                true);
                // The statistical report is switched on by default, so it is produced unless the
                // user turns it off.
                pCreateStatisticalReport.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                m_paramsSupport.AddParameter(statReportCategory, pCreateStatisticalReport);

                string defReportNameNoFolder = RMW.GetStr("IDS_PCA_DEFAULT_STATISTICAL_REPORT_NAME", this);
                // Same free-name logic as the demographic report, but based on the statistical
                // report's default name.
                string defReportNameNoPath = Path.GetFileName(IOUtilities.GetFreeFilenameWithoutPath(outReportFolder, defReportNameNoFolder));
                IGPParameterEdit pOutReportName = m_paramsSupport.CreateInputStringParam( Consts.IN_STATISTICAL_REPORT_NAME,
                                                       RMW.GetStr("IDS_GP_PARAM_PCA_STATISTICAL_REPORT_NAME", this), 
                                                       defReportNameNoPath );
                m_paramsSupport.AddParameter( statReportCategory, pOutReportName, new string[] { Consts.IN_CREATE_STATISTICAL_REPORT } );

                IGPParameterEdit pOutReportTitle = m_paramsSupport.CreateInputStringParam( Consts.IN_STATISTICAL_REPORT_TITLE,
                                                        RMW.GetStr("IDS_GP_PARAM_PCA_STATISTICAL_REPORT_TITLE", this), 
                                                        defReportNameNoFolder );
                pOutReportTitle.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                m_paramsSupport.AddParameter( statReportCategory, pOutReportTitle, new string[] { Consts.IN_CREATE_STATISTICAL_REPORT } );

                IGPParameterEdit pOutReportFormats = m_paramsSupport.CreateInputMultiValueParam( Consts.IN_STATISTICAL_REPORT_FORMATS,
                                                        RMW.GetStr("IDS_GP_PARAM_PCA_STATISTICAL_REPORT_FORMATS", this), 
                                                        new GPStringType() as IGPDataType );
                pOutReportFormats.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                m_paramsSupport.AddParameter( statReportCategory, pOutReportFormats, new string[] { Consts.IN_CREATE_STATISTICAL_REPORT } );

                // The statistical report reuses the demographic format domain and the same default
                // format list, so both reports offer identical formats.
                pOutReportFormats.Domain = reportFormatsDomainForDemographic;
                m_paramsSupport.SetMultiValue(Consts.IN_STATISTICAL_REPORT_FORMATS, new GPStringType() as IGPDataType, defaultFormatsDemograhic);

                string defOutputReportFolder = Path.Combine(outReportFolder, defReportNameNoPath);
                IGPParameterEdit pReportFolder = m_paramsSupport.CreateOutputParam( Consts.IN_STATISTICAL_REPORT_FOLDER, RMW.GetStr("IDS_GP_PARAM_PCA_STATISTICAL_REPORT_FOLDER", this), 
                    new DEFolderType() as IGPDataType, defOutputReportFolder );
                pReportFolder.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                m_paramsSupport.AddParameter( statReportCategory, pReportFolder, new string[] { Consts.IN_CREATE_STATISTICAL_REPORT } );
                // <\Statistical report parameters>

                m_validationHelper = new GPParametersValidationHelper(this);

                return m_paramsSupport.Parameters;
            }
        }
        /// <summary>
        /// Reads the three numeric tuning values. Each read falls back to a constant if it throws:
        /// 10 eigenvectors, correlation 0.9, tolerance 0.1. MinSize 5 and ExcludeVariables true are
        /// fixed. The eigenvector count is truncated, so 7.9 becomes EigenCount 7.
        /// </summary>
        private ClusterParameters GetClusterParameters()
        {
            double eigs = 10.0;
            try {
                eigs = m_paramsSupport.GetDoubleValue( Consts.IN_PCA_EIGENVECTOR_NUMBER );
            }
            catch { }

            double cor = 0.9;
            try
            {
                cor = m_paramsSupport.GetDoubleValue( Consts.IN_CORRELATION );
            }
            catch { }

            double tol = 0.1;
            try
            {
                tol = m_paramsSupport.GetDoubleValue( Consts.IN_TOLERANCE );
            }
            catch { }

            return new ClusterParameters() { EigenCount = (int) eigs, MinSize = 5, MinCorrelation = cor, Tolerance = tol, ExcludeVariables = true };
        }
        /// <summary>
        /// Finds the field index in the input feature layer, if the input is a feature class. Otherwise, in the input ESRI.ArcGIS.Geodatabase.ITable.
        /// </summary>        
        private int FindFieldInInputTable(string fieldName)
        {
            // Uses m_inputTable when no feature class wrapper exists. Either path returns -1 for a
            // missing field, which is how CreateClusters drops unknown fields.
            if (m_inFC == null)
            {
                return m_inputTable.FindField(fieldName);
            }
            else
            {
                return m_inFC.FindField(fieldName);
            }
        }

        /// <summary>
        /// Loads the selected fields into a field-by-row matrix and gets eigenvectors, eigenvalues
        /// and a co-matrix from GetEigens. It builds clusters from those results and writes them to
        /// the clusters XML file. The method also sets m_inputTable, m_inFC, m_fieldsToProfile,
        /// m_eigenValues, m_clusters and the XML path for ProcessClusters.
        /// </summary>
        public void CreateClusters( ESRI.ArcGIS.esriSystem.ITrackCancel trackCancel )
        {
            m_inputTable = m_paramsSupport.DecodeTable( Consts.IN_GEOGRAPHY_UNITS_TABLE );
            // A feature class input is wrapped in a new feature layer, so field lookup and row
            // search go through FeatureLayerWrap.
            if( m_inputTable is IFeatureClass )
                m_inFC = new dalraRa.Common.FeatureLayerWrap( new FeatureLayerClass { FeatureClass = (IFeatureClass)m_inputTable } );

            System.Collections.ArrayList pAList = m_paramsSupport.GetMultiValuesList( Consts.IN_FIELDS_COLLECTION );
            // Requested fields missing from the table are dropped silently, and the remaining
            // fields keep their order. That order becomes the matrix row order and the meaning of
            // every cluster index.
            m_fieldsToProfile = pAList.OfType<string>().Where(fld => { return FindFieldInInputTable(fld) >= 0; }).ToArray();

            IQueryFilter queryFilter = new QueryFilterClass();
            // SubFields limits the search to the selected fields.
            queryFilter.SubFields = string.Join(",",m_fieldsToProfile);
            // The row count uses an empty filter, so it counts every row, and the matrix column
            // count is fixed before reading. Example: 3 fields and 100 rows give a 3 by 100
            // matrix.
            int rowsCount = ( m_inFC != null ? (ITable)m_inFC.FeatureClass_ : m_inputTable ).RowCount( new QueryFilterClass() );
            double[,] profileMatrix = new double[m_fieldsToProfile.Length, rowsCount];

            int[] fields = new int[m_fieldsToProfile.Length];
            for( int i = 0; i < m_fieldsToProfile.Length; ++i )
            {
                // Each selected field's index in the input table is resolved once, before the row
                // loop.
                fields[i] = FindFieldInInputTable( m_fieldsToProfile[i] );
            }

            // The feature path asks FeatureLayerWrap for the shape too. The table path goes
            // through SearchInTable without a shape requirement.
            IEnumerable<object[]> rows = m_inFC != null ? 
                m_inFC.Search2( queryFilter, dalraRa.Common.ShapeValueRequirement.Need, m_fieldsToProfile ) :
                dalraRa.Common.FeatureLayerWrap.SearchInTable( m_inputTable, queryFilter, m_fieldsToProfile );
             
            int rowIndex = 0;
            foreach( object[] row in rows )
            {
                for( int fieldIndex = 0; fieldIndex < fields.Length; ++fieldIndex )
                {
                    // Each value must convert to double. A DBNull cell makes Convert.ChangeType
                    // throw, which aborts the whole run.
                    profileMatrix[fieldIndex, rowIndex] = (double) Convert.ChangeType( row[fields[fieldIndex]], TypeCode.Double );
                }
                ++rowIndex;
            }

            double[,] eigenVectors;
            double[,] coMatrix;
            // m_eigenValues is filled here and kept for WriteClusters2XML, which looks up each
            // cluster's eigenvalue by VectorIndex.
            GetEigens( profileMatrix, out eigenVectors, out m_eigenValues, out coMatrix, trackCancel );

            ClusterParameters parameters = GetClusterParameters();
            // Cluster building takes the co-matrix, eigenvalues, eigenvectors and field names,
            // with the thresholds from GetClusterParameters.
            m_clusters = PCAClustersUtilities.CreateClusters( parameters, coMatrix, m_eigenValues, eigenVectors, m_fieldsToProfile );

            m_saveClustersXmlFile = m_paramsSupport.GetBoolValue(Consts.IN_SAVE_CLUSTERS_XML_FILE);
            // With saving on, the user's path is used. Otherwise GetTempFileName supplies a path
            // and creates an empty file there.
            m_pathOfClustersXMLFile = (m_saveClustersXmlFile == true) ?
                m_paramsSupport.GetStringValue(Consts.IN_PATH_OF_CLUSTERS_XML_FILE) : System.IO.Path.GetTempFileName();
            // Removes the empty temporary file, or an older file at the user's path, before the
            // XML is written. File.Delete does nothing when the file is absent.
            File.Delete(m_pathOfClustersXMLFile);

            // The table passed here supplies field aliases to the XML writer. It is the feature
            // class when the input was one.
            WriteClusters2XML( m_pathOfClustersXMLFile, m_clusters, m_fieldsToProfile,
                               m_eigenValues,
                               m_inFC != null ? (ITable)m_inFC.FeatureClass_ : m_inputTable );
        }

        /// <summary>
        /// Must run after CreateClusters, because it uses m_clusters, m_fieldsToProfile and
        /// m_pathOfClustersXMLFile. Each output is driven by a parameter: the field list, the
        /// statistical report, and the demographic template and report. It ends by deleting the XML
        /// file unless saving was requested.
        /// </summary>
        public void ProcessClusters( ESRI.ArcGIS.esriSystem.ITrackCancel trackCancel )
        {
            IArray fieldsArray = new ESRI.ArcGIS.esriSystem.ArrayClass();
            foreach( Cluster c in m_clusters )
            {
                fieldsArray.Add( m_fieldsToProfile[c.BaseIndex] );
            }

            // The trade-area layer feeds CreateDemographicReport, and the BDS layer feeds both the
            // template and the report.
            FeatureLayerWrap pOutFC = new FeatureLayerWrap( m_paramsSupport.DecodeFeatureLayer( Consts.IN_TRADE_AREA_LAYER ) );
            FeatureLayerWrap pBDS = new FeatureLayerWrap( m_paramsSupport.DecodeFeatureLayer( Consts.IN_BDS_LAYER ) );
            bool createFieldsList = m_paramsSupport.GetBoolValue( Consts.IN_CREATE_FIELD_LIST );
            if( createFieldsList == true )
            {
                // The field list is built from the clusters' primary field names in the XML file.
                string fieldListName = m_paramsSupport.GetStringValue( Consts.IN_FIELDS_LIST_NAME );
                SaveFieldList(fieldListName, m_pathOfClustersXMLFile );
            }

            bool bCreateStatisticalReport = m_paramsSupport.GetBoolValue( Consts.IN_CREATE_STATISTICAL_REPORT );
            if( bCreateStatisticalReport == true )
            {
                string outReportTitle = "";
                string outReportName = m_paramsSupport.GetStringValue(Consts.IN_STATISTICAL_REPORT_NAME);
                outReportTitle = m_paramsSupport.GetStringValue( Consts.IN_STATISTICAL_REPORT_TITLE );

                // Multi-value parameters are read back as a single string joined by semicolons, so
                // "a;b" becomes two format codes.
                string reportFormats_TODO = m_paramsSupport.GetStringValue(Consts.IN_STATISTICAL_REPORT_FORMATS);
                string[] reportFormats = reportFormats_TODO.Split(new char[] { ';' });

                string reportFolder = m_paramsSupport.GetStringValue(Consts.IN_STATISTICAL_REPORT_FOLDER);

                CreateStatisticalReport( reportFolder, outReportTitle, reportFormats, m_pathOfClustersXMLFile );
            }

            if (pBDS != null) // Produce demographic report, but only if BDS layer provided. // BDS layer is optional layer
            {
                #region <Create demographic report template>
                // The template is saved to demographicReportTemplateDir, and
                // CreateDemographicReport receives that same folder as its template path, so the
                // template must be written first.
                bool createDemographicReportTemplate = m_paramsSupport.GetBoolValue(Consts.IN_CREATE_DEMOGRAPHIC_REPORT_TEMPLATE);
                string demographicReportTemplateName = m_paramsSupport.GetStringValue(Consts.IN_DEMOGRAPHIC_REPORT_TEMPLATE_NAME);
                string demographicReportTemplateDir = m_paramsSupport.GetStringValue(Consts.IN_DEMOGRAPHIC_REPORT_TEMPLATE_FOLDER);
                
                string demographicReportTitle = m_paramsSupport.GetStringValue(Consts.IN_DEMOGRAPHIC_REPORT_TITLE);
                CreateDemographicReportTemplate(demographicReportTemplateDir, demographicReportTitle, pBDS.FeatureClass_, m_pathOfClustersXMLFile);
                #endregion// \Create demographic report template> 

                #region <Create demographic report>
                string demographicReportName = m_paramsSupport.GetStringValue(Consts.IN_DEMOGRAPHIC_REPORT_NAME);
                string demographicReportFormats_TODO = m_paramsSupport.GetStringValue(Consts.IN_DEMOGRAPHIC_REPORT_FORMATS);
                // Same semicolon split as the statistical formats.
                string[] demographicReportFormats = demographicReportFormats_TODO.Split(new char[] { ';' });
                string demographicReportFolder = m_paramsSupport.GetStringValue(Consts.IN_DEMOGRAPHIC_REPORT_FOLDER);

                CreateDemographicReport(pOutFC.FeatureLayer_, pBDS.FeatureLayer_, demographicReportTemplateDir, demographicReportFolder, demographicReportName, demographicReportTitle, demographicReportFormats, trackCancel);
                #endregion// \Create demographic report>                
            }

            // The XML file is removed only when the user did not ask to keep it. A kept file stays
            // at the user's path.
            if( m_saveClustersXmlFile == false &&
                System.IO.File.Exists(m_pathOfClustersXMLFile) )
            {
                System.IO.File.Delete(m_pathOfClustersXMLFile);
            }
        }        
        /// <summary>
        /// Runs both stages with no cancel tracker. The messages argument is not used here.
        /// </summary>
        protected override void ExecuteFunction(IGPMessages messages)
        {
            CreateClusters( null );

            ProcessClusters( null );
        }
        #endregion

        #region XML
        /// <summary>
        /// Null until CreateClusters has run. It then holds either the user's path or a temporary
        /// path that ProcessClusters may already have deleted.
        /// </summary>
        public string ClustersXmlFile 
        {
            get
            {
                return m_pathOfClustersXMLFile;
            }
        }
       
        /// <summary>
        /// Creates the field list manager once per instance through a COM factory found by CLSID,
        /// calls Update right after creation, and caches it. It throws BAException whenever no
        /// manager could be obtained.
        /// </summary>
        private BAInterfaces.IFieldListManager FieldListManager
        {
            get
            {
                if (__FieldListManager == null)
                {
                    Type factoryType = ComTypeFinder.FromCLSID(new System.Guid("0D82591D-579C-4be4-806A-05314F94DE8F"));
                    BAInterfaces.IFieldListManagerFactory factory = System.Activator.CreateInstance(factoryType) as BAInterfaces.IFieldListManagerFactory;
                    if (factory != null)
                    {
                        __FieldListManager = factory.GetFieldListManager;
                        __FieldListManager.Update();
                    }
                }

                if (__FieldListManager == null)
                {
                    throw new dalraRa.Common.BAException("Unable to create FieldListManager");
                }
                return __FieldListManager;
            }
        }

        /// <summary>
        /// Builds the "PCA Groups Report" from the clusters XML. Clusters are grouped by
        /// eigenvector, and each non-empty cluster becomes one row in the "groups" table with its
        /// variables in the "variables" table. The report variables are then set and the report
        /// builder runs with one output per requested format.
        /// </summary>
        public void CreateStatisticalReport(
                                            string reportFolder,
                                            string reportTitle,
                                            string[] reportFormats,
                                            string pathOfClustersXmlFile
            )
        {
            ReportBuilder reportBuilder = new ReportBuilder();
            string reportTemplatesFolder = dalraRa.Common.Utilities.GetReportTemplatesFolderPath();

            // The template configuration is loaded from the installed templates folder, so the
            // report depends on that template being present there.
            string reportName = Path.Combine(reportTemplatesFolder, @"PCA Groups Report");
            // Load report template configuration file
            dalraRa.Common.ReportTemplateMetadata metadata = dalraRa.Common.ReportTemplateMetadata.Deserialize(reportName);
            var dataSource = dalraRa.ReportingRuntime.DesktopReportDataSource.FromReportTemplateMetadata(metadata);

            var input = new dalraRa.ReportingRuntime.ReportInput();
            input.Initialize(reportName, dataSource);

            // Initialize report data source (container of report input and output)                   
            input.DataSource.SetLocation(reportFolder);

            // Add input to report builder object
            reportBuilder.Templates.Add(input);

            dalraRa.Common.ReportMetadata reportMeta = new dalraRa.Common.ReportMetadata();
            // Proceed the report formats that are presented in the input array
            foreach (string format in reportFormats)
            {
                // Title and FileName are overwritten on each pass, so the metadata names the last
                // format's output file. With an empty format array, both keep their defaults.
                var output = dalraRa.ReportTemplates.FileOutput.Create(reportFolder, format, reportBuilder.ReportStyle);
                reportBuilder.Outputs.Add(output);
                reportMeta.Report.Title = Path.GetFileName(reportFolder);
                reportMeta.Report.FileName = Path.GetFileName(output.Path);
            }

            // Serialize the metadata to the reportName\00000001.rptmeta
            reportMeta.Serialize(reportFolder);

            // Set data output and analysis area definition
            var variableTable = input.DataSource.Tables["variables"];
            // Rows are added to the "groups" and "variables" tables of the template's data source.
            // Their column names must match the template.
            var categoryTable = input.DataSource.Tables["groups"];

            ReportDataRow categoryRow;
            ReportDataRow variableRow;

            // Maps each vectorIndex attribute string to the positions of its Cluster elements.
            // Example: vector indexes "0", "0", "1" give {"0": [0, 1], "1": [2]}.
            Dictionary<string, List<int>> indecesOfClusterByVector = new Dictionary<string, List<int>>();

            int groupIndex = 0;
            string eigenValueString = string.Empty;
            if ( (string.IsNullOrEmpty(pathOfClustersXmlFile) == false) && System.IO.File.Exists( pathOfClustersXmlFile ) )
            {
                System.Xml.XmlNode xmlClusterList = dalraRa.Common.XMLUtilities.OpenXMLFile(pathOfClustersXmlFile);
                // The expected layout is the one WriteClusters2XML produces: a root
                // AutoVariableClusters holding Cluster elements, each with Variable children.
                System.Xml.XmlNode xmlClustersCollection = xmlClusterList.SelectSingleNode("AutoVariableClusters");
                System.Xml.XmlNodeList xmlClusters = xmlClustersCollection.ChildNodes;
                for( int i = 0; i < xmlClusters.Count; ++i )
                {
                    // A Cluster element without a vectorIndex attribute makes GetNamedItem return
                    // null and this line throw.
                    string vectorIndexString = xmlClusters[i].Attributes.GetNamedItem("vectorIndex").Value;
                    if( indecesOfClusterByVector.ContainsKey( vectorIndexString ) == false )
                        indecesOfClusterByVector.Add( vectorIndexString, new List<int>() );
                    indecesOfClusterByVector[vectorIndexString].Add( i );
                }

                foreach( List<int> idxs in indecesOfClusterByVector.Values )
                {
                    // eigenValueString keeps the value of the last vector processed, and that
                    // value is later shown as MinEigenValue. With no clusters it stays empty, and
                    // MinEigenValue is then left blank.
                    eigenValueString = xmlClusters[idxs[0]].Attributes.GetNamedItem("eigenValue").Value;
                    for( int idx = 0; idx < idxs.Count; ++idx )
                    {
                        int clusterIndex = idxs[idx];
                        System.Xml.XmlNode cluster = xmlClusters[clusterIndex];
                        
                        // A cluster with no Variable children is skipped and does not use up a
                        // rank.
                        if( cluster.ChildNodes.Count == 0 )
                            continue;

                        // The rank starts at 1 and runs across all vectors, so it also ends as the
                        // total group count.
                        groupIndex++;

                        // The field alias is preferred, and the primary field name is used when
                        // the alias is empty.
                        string samplingField = string.IsNullOrEmpty( cluster.Attributes.GetNamedItem( "alias" ).Value ) ? 
                            cluster.Attributes.GetNamedItem("primaryFieldName").Value : cluster.Attributes.GetNamedItem("alias").Value;                                                

                        categoryRow = categoryTable.NewRow();
                        categoryRow.SetValue( "RANK", groupIndex );
                        categoryRow.SetValue( "DESC", samplingField );
                        categoryRow.SetValue( "EIGENVAL", eigenValueString );
                        // The size counts the primary field plus its variables, so 3 Variable
                        // children give SIZE 4.
                        categoryRow.SetValue( "SIZE", cluster.ChildNodes.Count + 1 );
                        categoryRow.Store();

                        for( int childIndex = 0; childIndex < cluster.ChildNodes.Count; ++childIndex )
                        {
                            variableRow = variableTable.NewRow();
                            variableRow.SetValue("EIGENVAL", eigenValueString);
                            // G_RANK links each variable row to its group row through the shared
                            // rank.
                            variableRow.SetValue("G_RANK", groupIndex);
                            variableRow.SetValue
                                 ("I_VAL", cluster.ChildNodes[childIndex].Attributes.GetNamedItem("coefficient").InnerText);
                            // The varName alias is preferred, with fieldName as the fallback.
                            string name = string.IsNullOrEmpty(cluster.ChildNodes[childIndex].Attributes.GetNamedItem("varName").InnerText) ?
                                cluster.ChildNodes[childIndex].Attributes.GetNamedItem("fieldName").InnerText : cluster.ChildNodes[childIndex].Attributes.GetNamedItem("varName").InnerText;
                            variableRow.SetValue
                                 ("NAME", name);
                            variableRow.Store();
                        }
                    }
                }
            }
            // The title is used for both the title and the subtitle.
            input.DataSource.Title = input.DataSource.Subtitle = reportTitle;

            input.DataSource.Variables["GroupCount"] = groupIndex.ToString();
            // double.Parse uses the current culture, matching the ToString used when the file was
            // written. Example: 2.4567 is shown as "2.5".
            input.DataSource.Variables["MinEigenValue"] = string.IsNullOrEmpty( eigenValueString ) ? string.Empty :
                string.Format( "{0:0.#}", double.Parse( eigenValueString ) ); 			
            
            // A caller-supplied ExternalLayerName takes priority as the trade area name.
            if (!string.IsNullOrEmpty(ExternalLayerName))
            {
                input.DataSource.Variables["TradeAreaName"] = ExternalLayerName;
            }
            else
            {
                try
                {
                    // Any failure while decoding the input as a feature layer is swallowed, and
                    // TradeAreaName is then left unset.
                    IFeatureLayer inputLayer = m_paramsSupport.DecodeFeatureLayer(Consts.IN_GEOGRAPHY_UNITS_TABLE);
                    if (inputLayer != null && inputLayer.FeatureClass != null)
                    {
                        input.DataSource.Variables["TradeAreaName"] = inputLayer.FeatureClass.AliasName;
                    }
                }
                catch
                {
                }
            }
            
            // The data source is saved before the builder runs, so the builder reads the rows
            // added above.
            input.DataSource.Save();

            reportBuilder.Run();
        }

        /// <summary>
        /// Writes one Cluster element per cluster, carrying its primary field, alias, eigenvalue
        /// and vector index. Each Cluster holds one Variable element per weighted field. The other
        /// three methods that read the file depend on these element and attribute names.
        /// </summary>
        private void WriteClusters2XML(
                                            string pathOfClustersXmlFile,
                                            List<Cluster> clusters,
                                            string[] fields,
                                            double[] eigenValues,
                                            ITable inTable )
        {
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();

                // Creates the AutoVariableClusters root element that the readers select.
                XMLUtilities.WriteXMLProperty( doc, "/", "AutoVariableClusters", "" );

                System.Xml.XmlElement root = doc.DocumentElement;

            DBUtilities.WorkspaceType workspaceType = DBUtilities.WorkspaceType.GeoDatabase;
            string workspaceName = ""; string param1 = ""; string save2TOC = "";
            // Reads the geography-units parameter as an output dataset description to get the
            // save2TOC value, which is then opened as a layer file.
            IGPValue pSampledLayerDE = m_paramsSupport.UnpackGPValue(Consts.IN_GEOGRAPHY_UNITS_TABLE);
            dalraRa.Common.GPFunctionUtilities.ParseOutputDEFeatureClass(pSampledLayerDE, m_paramsSupport.EnvManager, 
                ref workspaceType, ref workspaceName, ref param1, ref save2TOC);

                // When this layer implements ITableFields, it supplies the field aliases.
                // Otherwise every alias is written as an empty string.
                ILayer gpFunctionsLayer = DBUtilities.OpenLayerFile(save2TOC, true);


                // Despite its name, the loop variable indexes clusters, not fields.
                for( int fieldIndex = 0; fieldIndex < clusters.Count; ++fieldIndex )
                {
                    Cluster cluster = clusters[fieldIndex];

                    // The eigenvalue comes from the vector the cluster was built on, so every
                    // cluster of one vector carries the same eigenvalue.
                    double currentEigenValue = eigenValues[cluster.VectorIndex];
                    string samplingField = fields[cluster.BaseIndex];
                    // The field's index in inTable is used to look up display info in the layer,
                    // so the layer and the table must share a field order.
                    IFieldInfo field = ( gpFunctionsLayer is ITableFields ) ? 
                        ( (ITableFields) gpFunctionsLayer ).get_FieldInfo( inTable.Fields.FindField( samplingField ) ) : null;
                    string alias = string.Empty;
                    if( field != null && string.IsNullOrEmpty( field.Alias ) == false )
                        alias = field.Alias;

                    //Define Cluster
                    System.Xml.XmlElement xmlCluster = doc.CreateElement("Cluster");
                    
                    System.Xml.XmlAttribute primaryFieldName = doc.CreateAttribute("primaryFieldName");
                    System.Xml.XmlAttribute samplingFieldAlias = doc.CreateAttribute("alias");
                    System.Xml.XmlAttribute eigenValue = doc.CreateAttribute("eigenValue");
                    System.Xml.XmlAttribute vectorIndex = doc.CreateAttribute("vectorIndex");

                    primaryFieldName.Value = samplingField;
                    samplingFieldAlias.Value = alias;
                    // Numbers are written with the current culture's ToString, and
                    // CreateStatisticalReport parses them with that culture.
                    eigenValue.Value = currentEigenValue.ToString();
                    vectorIndex.Value = cluster.VectorIndex.ToString();

                    xmlCluster.SetAttributeNode( primaryFieldName );
                    xmlCluster.SetAttributeNode( samplingFieldAlias );
                    xmlCluster.SetAttributeNode( eigenValue );
                    xmlCluster.SetAttributeNode( vectorIndex );
                    // Weights and Indices run in parallel, and each Indices entry is a position in
                    // the fields array.
                    for (int fId = 0; fId < cluster.Weights.Length; ++fId)
                    {
                        double weight = cluster.Weights[fId];
                        string childFieldName = fields[cluster.Indices[fId]];

                        IFieldInfo geogrUnitsField = (gpFunctionsLayer is ITableFields) ?
                            ((ITableFields)gpFunctionsLayer).get_FieldInfo(inTable.Fields.FindField(childFieldName)) : null;
                        string geogrUnitsFieldAlias = string.Empty;
                        if (geogrUnitsField != null && string.IsNullOrEmpty(geogrUnitsField.Alias) == false)
                            geogrUnitsFieldAlias = geogrUnitsField.Alias;

                        System.Xml.XmlElement xmlChildCluster = doc.CreateElement("Variable");
                        System.Xml.XmlAttribute xmlChildFieldName = doc.CreateAttribute("fieldName");
                        System.Xml.XmlAttribute xmlChildAlias = doc.CreateAttribute("varName");
                        System.Xml.XmlAttribute xmlChildCoefficient = doc.CreateAttribute("coefficient");

                        xmlChildFieldName.Value = childFieldName;
                        xmlChildAlias.Value = geogrUnitsFieldAlias;
                        xmlChildCoefficient.Value = weight.ToString();

                        xmlChildCluster.SetAttributeNode( xmlChildFieldName );
                        xmlChildCluster.SetAttributeNode( xmlChildAlias );
                        xmlChildCluster.SetAttributeNode( xmlChildCoefficient );

                        xmlCluster.AppendChild(xmlChildCluster);
                    }

                    root.AppendChild(xmlCluster);
                }

            // Saving replaces any file already at the path.
            doc.Save(pathOfClustersXmlFile);
        }

        /// <summary>
        /// Registers a custom field list named fieldListName that holds each cluster's primary
        /// field in file order. When the path is empty or the file is missing, nothing is
        /// registered.
        /// </summary>
        public void SaveFieldList(string fieldListName, string pathOfClustersXmlFile)
        {
            IArray fieldsArray = new ESRI.ArcGIS.esriSystem.ArrayClass();
            if ((string.IsNullOrEmpty(pathOfClustersXmlFile) == false) && System.IO.File.Exists(pathOfClustersXmlFile))
            {
                System.Xml.XmlNode xmlClusterList = dalraRa.Common.XMLUtilities.OpenXMLFile(pathOfClustersXmlFile);
                System.Xml.XmlNode xmlClustersCollection = xmlClusterList.SelectSingleNode("AutoVariableClusters");
                System.Xml.XmlNodeList xmlClusters = xmlClustersCollection.ChildNodes;
                for (int i = 0; i < xmlClusters.Count; ++i)
                {
                    string primaryFieldName = xmlClusters[i].Attributes.GetNamedItem("primaryFieldName").Value;
                    fieldsArray.Add(primaryFieldName);
                }
                FieldListManager.AddCustomFieldList(fieldListName, fieldsArray);
            }
        }

        /// <summary>
        /// Registers the primary fields as a field list and loads the "Area ID Brief" pattern
        /// against the BDS feature class. It fills the empty cells of default-type table sections
        /// with those fields, in order, with the aliases as column headers. The result is saved as
        /// a "Custom" template in directoryOfReportTemplate.
        /// </summary>
        public void CreateDemographicReportTemplate(string directoryOfReportTemplate, string reportTitle, IFeatureClass bdsFC, string pathOfClustersXmlFile)
        {
            // The list name is read from the same parameter SaveFieldList uses.
            string fieldListName = m_paramsSupport.GetStringValue(Consts.IN_FIELDS_LIST_NAME);
            List<KeyValuePair<string, string>> primaryFields = new List<KeyValuePair<string, string>>();
            IArray fieldsArray = new ESRI.ArcGIS.esriSystem.ArrayClass();
            if ((string.IsNullOrEmpty(pathOfClustersXmlFile) == false) && System.IO.File.Exists(pathOfClustersXmlFile))
            {
                System.Xml.XmlNode xmlClusterList = dalraRa.Common.XMLUtilities.OpenXMLFile(pathOfClustersXmlFile);
                System.Xml.XmlNode xmlClustersCollection = xmlClusterList.SelectSingleNode("AutoVariableClusters");
                System.Xml.XmlNodeList xmlClusters = xmlClustersCollection.ChildNodes;
                for (int i = 0; i < xmlClusters.Count; ++i)
                {
                    string primaryFieldName = xmlClusters[i].Attributes.GetNamedItem("primaryFieldName").Value;
                    string alias = xmlClusters[i].Attributes.GetNamedItem("alias").Value;
                    // Each primary field is paired with its alias, which later becomes the column
                    // header text. An empty alias gives an empty header.
                    primaryFields.Add(new KeyValuePair<string, string>(primaryFieldName, alias));
                    fieldsArray.Add(primaryFieldName);
                }
                FieldListManager.AddCustomFieldList(fieldListName, fieldsArray);
            }

            ReportTemplateEx template = new ReportTemplateEx();
            string patternPath = Path.Combine(dalraRa.Common.Utilities.GetTemplatePatternsFolderName(), "Area ID Brief");
            if (bdsFC != null)
            {
                string bdsPath = DBUtilities.GetFeatureClassPath(bdsFC);
                // The pattern is loaded only when a BDS feature class is given.
                template.LoadPattern(patternPath, bdsPath);
            }

            DemographicMeta demographics = (DemographicMeta)template.Meta.Calculators["demographics"];
            // Field references are keyed by each demographics field's MapTo name. ToDictionary
            // throws if two fields share a MapTo.
            Dictionary<string, FieldReference> fieldReferences = demographics.Fields.ToDictionary(
                f => f.MapTo,
                f => new FieldReference("demographics", f.Name));

            int fieldIndex = 0;
            ReportEditorConnection connection = (ReportEditorConnection)Activator.CreateInstance(
                ComTypeFinder.FromCLSID(new Guid("4611A350-3EA8-4B99-ADBF-6D5BBB93FCB2")));
            if (primaryFields.Count != 0)
            {
                foreach (Section section in template.Sections)
                {
                    // Only sections whose Type equals the enum's default value are filled.
                    if (section.Type == default(SectionType))
                    {
                        dalraRa.ReportingCoreBase.Table table = section.Table;
                        if (table != null)
                        {
                            foreach (TableCell cell in table)
                            {
                                // Cells that already hold content are left as they are, and only
                                // empty cells take a field.
                                if (cell.Content != null)
                                    continue;

                                string fieldName = primaryFields[fieldIndex].Key;
                                // Each primary field name must match a MapTo in the demographics
                                // calculator, or the lookup throws KeyNotFoundException.
                                FieldObject fieldObject = template.CreateFieldObject(fieldReferences[fieldName], connection);
                                cell.Content = fieldObject;
                                // The header cell is found through the cell's ColumnHeader and
                                // gets the alias as plain text.
                                TableCell headerCell = template.FindCell(cell.ColumnHeader);
                                if (headerCell != null)
                                {
                                    string headerText = primaryFields[fieldIndex].Value;
                                    headerCell.Content = new TextObject { Text = headerText };
                                }
                                fieldIndex++;
                                // Filling stops once every primary field is placed. When there are
                                // more fields than empty cells, the extra fields are left out.
                                if (fieldIndex >= primaryFields.Count)
                                    break;
                            }
                        }
                    }
                    if (fieldIndex >= primaryFields.Count)
                        break;
                }
            }

            // The title and the "Custom" type are written into the template metadata before
            // saving.
            template.Meta.Title = reportTitle;
            template.Meta.TemplateType = "Custom";
            template.Save(directoryOfReportTemplate);
        }

        /// <summary>
        /// Runs the batch report builder for the trade-area layer with the given template and BDS
        /// data. It moves the built files into reportFolder, renaming the main file after
        /// reportName, and then rewrites the report metadata there so the exported file names
        /// match.
        /// </summary>
        public void CreateDemographicReport(IFeatureLayer tradeAreaLayer, IFeatureLayer bdsLayer, string reportTemplatePath, string reportFolder,
                                            string reportName, string reportTitle, string[] reportFormats, ITrackCancel trackCancel)
        {
            BABatchReportsBuilder reportsBuilder = new BABatchReportsBuilder();
            dalraRa.Common.MetadataValues metadata = null;
            try
            {
                // Layer metadata is optional. If reading it throws, the field choices below fall
                // back to fixed field names.
                metadata = new dalraRa.Common.MetadataValues(tradeAreaLayer);
            }
            catch { }

            IBoundaryInfo boundaryInfo = new BoundaryInfo();
            boundaryInfo.Layer = tradeAreaLayer;
            boundaryInfo.FeatureClass = tradeAreaLayer.FeatureClass;
            boundaryInfo.UseSelectedFeatures = false;
            if (metadata != null)
            {
                // The first non-empty value wins: AreaIDField, then IDField, then RingIDField,
                // then an existing AREA_ID field, otherwise an empty string. Example: an empty
                // AreaIDField with IDField "ID" gives "ID".
                boundaryInfo.AreaIDField = !string.IsNullOrEmpty(metadata.AreaIDField) ? metadata.AreaIDField :
                    !string.IsNullOrEmpty(metadata.IDField) ? metadata.IDField :
                    !string.IsNullOrEmpty(metadata.RingIDField) ? metadata.RingIDField :
                    tradeAreaLayer.FeatureClass.FindField("AREA_ID") >= 0 ? "AREA_ID" : "";
            }
            else
            {
                boundaryInfo.AreaIDField = tradeAreaLayer.FeatureClass.FindField("AREA_ID") >= 0 ? "AREA_ID" : "";
            }
            if (metadata != null)
            {
                // Same chain for the description field: LongDescriptionFieldName, RingDescField,
                // NameField, then AREA_DESC, otherwise an empty string.
                boundaryInfo.AreaDescField = !string.IsNullOrEmpty(metadata.LongDescriptionFieldName) ? metadata.LongDescriptionFieldName :
                    !string.IsNullOrEmpty(metadata.RingDescField) ? metadata.RingDescField :
                    !string.IsNullOrEmpty(metadata.NameField) ? metadata.NameField :
                    tradeAreaLayer.FeatureClass.FindField("AREA_DESC") >= 0 ? "AREA_DESC" : "";
            }
            else
            {
                boundaryInfo.AreaDescField = tradeAreaLayer.FeatureClass.FindField("AREA_DESC") >= 0 ? "AREA_DESC" : "";
            }
            boundaryInfo.RingIDField = "";
            boundaryInfo.StoreIDField = "";
            boundaryInfo.StoreNameField = "";
            // The summarization options are set to the enum's default value.
            boundaryInfo.SummarizationOptions = default(esriBAReportSummarizationOptions);

            IBoundaryInfoCollection boundaryInfos = new BoundaryInfoCollection();
            boundaryInfos.Add(boundaryInfo);
            reportsBuilder.BoundaryInfos = boundaryInfos;

            IStringArray reportTemplates = new StrArrayClass();
            reportTemplates.Add(reportTemplatePath);
            reportsBuilder.ReportTemplates = reportTemplates;
            reportsBuilder.ReportFormats = reportFormats;
            reportsBuilder.OutputType = esriBAReportFrameworkOutputType.esriBAReportFrameworkOutputTypeFolder;
            reportsBuilder.OutputFolder = reportFolder;
            reportsBuilder.TrackCancel = null;
            // The analysis extent is the trade-area layer's area of interest.
            reportsBuilder.AnalysisExtent = (ESRI.ArcGIS.Geometry.IGeometry)tradeAreaLayer.AreaOfInterest;
            reportsBuilder.DataFeatureClass = bdsLayer != null ? bdsLayer.FeatureClass : null;
            reportsBuilder.InsertMap = true;
            reportsBuilder.PageLayout = null;
            reportsBuilder.FocusMap = dalraRa.Common.Utilities.GetDocumentFocusMap();
            reportsBuilder.TrackCancel = trackCancel;

            // Only the first returned path is used, and it is treated as a folder of built files.
            IStringArray builtReports = reportsBuilder.Build();
            string builtReportName = Path.GetFileName(builtReports.get_Element(0));
            Dictionary<string, string> renamedFiles = new Dictionary<string, string>();

            // Move the built files into the report folder, renaming them after the requested report name
            foreach (string filePath in Directory.GetFiles(builtReports.get_Element(0), "*.*", SearchOption.AllDirectories))
            {
                // Example: with reportFolder R and built folder R\Report1, the file
                // R\Report1\Report1.pdf gives the relative path "Report1.pdf" once the leading
                // separator is trimmed.
                string relativePath = filePath.Replace(Path.Combine(reportFolder, builtReportName), "");
                if (relativePath.StartsWith(Path.DirectorySeparatorChar.ToString()) ||
                    relativePath.StartsWith(Path.AltDirectorySeparatorChar.ToString()))
                {
                    relativePath = relativePath.Substring(1);
                }

                // The split is at the first dot, so "Report1.data.xml" gives the base "Report1"
                // and the extension "data.xml".
                int dotIndex = relativePath.IndexOf('.');
                string baseName = dotIndex >= 0 ? relativePath.Substring(0, dotIndex) : relativePath;
                string extension = dotIndex >= 0 ? relativePath.Substring(dotIndex + 1) : "";
                // Only files whose path before the first dot equals the built name are renamed.
                // Files in subfolders keep their names, because their base includes the folder.
                if (baseName == builtReportName)
                {
                    // For "Report1.pdf" with reportName "Sales", Path.GetDirectoryName returns an
                    // empty string and the result is "Sales.pdf".
                    relativePath = Path.Combine(Path.GetDirectoryName(relativePath), reportName) + "." + extension;
                }

                string targetPath = Path.Combine(reportFolder, relativePath);
                string targetDirectory = Path.GetDirectoryName(targetPath);
                if (!Directory.Exists(targetDirectory))
                {
                    Directory.CreateDirectory(targetDirectory);
                }

                // An existing target is replaced. When the move fails, the error is swallowed and
                // the file stays in the built folder, which the recursive delete below removes.
                try
                {
                    if (File.Exists(targetPath))
                    {
                        File.Delete(targetPath);
                    }
                    File.Move(filePath, targetPath);
                    // Keys are bare file names, which is how the exported entries in the metadata
                    // are matched.
                    renamedFiles.Add(Path.GetFileName(filePath), Path.GetFileName(targetPath));
                }
                catch
                {
                }
            }
            // The built folder is removed recursively, including anything that was not moved.
            Directory.Delete(builtReports.get_Element(0), true);

            // The metadata in reportFolder is reread, and each exported report whose file was
            // renamed gets its new file name.
            dalraRa.Common.ReportMetadata reportMeta = dalraRa.Common.ReportMetadata.Deserialize(reportFolder);
            for (int i = 0; i < reportMeta.ExportedReports.Count; ++i)
            {
                dalraRa.Common.ReportMetadata.ExportedReport exportedReport = reportMeta.ExportedReports[i];
                string fileName = exportedReport.FileName;
                if (renamedFiles.ContainsKey(fileName))
                {
                    fileName = renamedFiles[fileName];
                    exportedReport.FileName = fileName;
                    // Assigning the changed element back keeps the change whether ExportedReport
                    // is a class or a struct.
                    reportMeta.ExportedReports[i] = exportedReport;
                }
            }
            reportMeta.Serialize(reportFolder);
        }

        /// <summary>
        /// Sets a value only when the buffer has the named field. A missing field is skipped
        /// without error.
        /// </summary>
        private void SetBufferValue(IRowBuffer rowBuffer, string fieldName, object fieldValue)
        {
            int fieldIndex = rowBuffer.Fields.FindField(fieldName);
            if (fieldIndex != -1)
            {
                rowBuffer.set_Value(fieldIndex, fieldValue);
            }
        }

        private void GenerateReportFiles(dalraRa.Common.ReportTemplateMetadata reptemplateMetadata, dalraRa.Common.ReportMetadata reportMeta, string[] reportFormats)
        {
            List<object> outputItems;
            // The output items are appended to m_outputItems, which must hold a List<object> for
            // the cast to succeed.
            ReportFrameworkUtilities.CreateReport(reportMeta, reptemplateMetadata, out outputItems, reportFormats);
            ((List<object>)m_outputItems).AddRange(outputItems);
        }

            /// <summary>
            /// Creates the report folder if needed and records it as an output item. It writes
            /// report metadata for the "PCA Groups Report" template and creates the flat "table_"
            /// table in a new table.mdb personal database inside that folder.
            /// </summary>
            private void CreateStatisticalReportTable(string reportPath, string reportName, string reportTitle,
                                                    out dalraRa.Common.ReportTemplateMetadata reptemplateMetadata,
                                                    out dalraRa.Common.ReportMetadata reportMeta, out ITable table)
            {
                if (!Directory.Exists(reportPath))
                {
                    Directory.CreateDirectory( reportPath );
                    ((List<object>)m_outputItems).Add( reportPath );
                }

                reptemplateMetadata = ReportFrameworkUtilities.FindReportTemplateMetadata("PCA Groups Report");
                reportMeta = new dalraRa.Common.ReportMetadata(reptemplateMetadata, reportPath);
                reportMeta.Report.FileName = "Report.rpt";
                reportMeta.Report.Title = reportTitle;
                reportMeta.Serialize(reportPath);

                // The schema is ObjectID, VECTOR, EIGENVAL, then for groups 1 and 2 a size field
                // and ten name, value, percent and correlation fields. That makes 3 + 2 × (1 + 40)
                // = 85 fields.
                IFields pFields = new FieldsClass();
                IFieldsEdit pFieldsEdit = (IFieldsEdit)pFields;
                #region <Add fields to 'table_' table>
                IFieldEdit pObjectIdField = new FieldClass();
                pObjectIdField.Name_2 = "ObjectID"; 
                pObjectIdField.Type_2 = esriFieldType.esriFieldTypeOID;
                pFieldsEdit.AddField(pObjectIdField);

                IFieldEdit pVectorNameField = new FieldClass();
                pVectorNameField.Name_2 = "VECTOR";
                pVectorNameField.Type_2 = esriFieldType.esriFieldTypeString;
                pVectorNameField.Length_2 = 50;
                pFieldsEdit.AddField(pVectorNameField);

                IFieldEdit pEigenValueField = new FieldClass();
                pEigenValueField.Name_2 = "EIGENVAL";
                pEigenValueField.Type_2 = esriFieldType.esriFieldTypeDouble;
                pFieldsEdit.AddField(pEigenValueField);

                for (int j = 1; j <= 2; j++)
                {
                    IFieldEdit pGroupSizeField = new FieldClass();
                    pGroupSizeField.Name_2 = String.Format("G{0}_SIZE", j);
                    pGroupSizeField.Type_2 = esriFieldType.esriFieldTypeInteger;
                    pFieldsEdit.AddField(pGroupSizeField);

                    for (int i = 0; i < 10; i++)
                    {
                        IFieldEdit pNameField = new FieldClass();
                        // Example names: G1_N0, G1_V0, G1_P0, G1_C0 for the first slot of group 1.
                        pNameField.Name_2 = String.Format("G{0}_N{1}", j, i);
                        pNameField.Type_2 = esriFieldType.esriFieldTypeString;
                        pNameField.Length_2 = 50;
                        pFieldsEdit.AddField(pNameField);

                        IFieldEdit pValueField = new FieldClass();
                        pValueField.Name_2 = String.Format("G{0}_V{1}", j, i);
                        pValueField.Type_2 = esriFieldType.esriFieldTypeDouble;
                        pFieldsEdit.AddField(pValueField);

                        IFieldEdit pPercenteField = new FieldClass();
                        pPercenteField.Name_2 = String.Format("G{0}_P{1}", j, i);
                        pPercenteField.Type_2 = esriFieldType.esriFieldTypeDouble;
                        pFieldsEdit.AddField(pPercenteField);

                        IFieldEdit pCorrelationField = new FieldClass();
                        pCorrelationField.Name_2 = String.Format("G{0}_C{1}", j, i);
                        pCorrelationField.Type_2 = esriFieldType.esriFieldTypeDouble;
                        pFieldsEdit.AddField(pCorrelationField);
                    }
                }
                #endregion

                IFeatureWorkspace pWS = (IFeatureWorkspace)DBUtilities.CreateWorkspaceBase(reportPath + "\\table.mdb",
                                            dalraRa.Common.DBUtilities.WorkspaceType.PersonalDatabase);
                IFieldChecker fieldChecker = new FieldCheckerClass();
                fieldChecker.ValidateWorkspace = pWS as IWorkspace;
                IEnumFieldError fieldError = null;
                IFields validatedFields = null;
                // The field checker runs against the new workspace. Its validated field set goes
                // to validatedFields, while the table is created from pFields.
                fieldChecker.Validate(pFields, out fieldError, out validatedFields);

                string validatedName = null;
                fieldChecker.ValidateTableName("table_", out validatedName);

                table = pWS.CreateTable( "table_", pFields, null, null, string.Empty );

                pWS = null;
                // The workspace reference is dropped and a collection and finalizer pass is
                // forced, so the COM workspace is released right away.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }

            /// <summary>
            /// Hands the field-by-row matrix to the COM solver and casts its three object outputs
            /// to double arrays: a 2-D eigenvector matrix, a 1-D eigenvalue array and a 2-D
            /// co-matrix.
            /// </summary>
            private static void GetEigens( double[,] matrix, out double[,] eigenVectors, out double[] eigenValues, out double[,] coMatrix, ITrackCancel trackCancel)
            {
                BA9AlgorithmsLib.FindSimilarClass FS = new BA9AlgorithmsLib.FindSimilarClass();
                FS.SampleVectors = matrix;
                object eVal = null, eVec = null, coMat = null;
                FS.Eigenvectors(null, out eVal, out eVec, out coMat, trackCancel);
                eigenVectors = (double[,])eVec;
                eigenValues = (double[])eVal;
                coMatrix = (double[,])coMat;

                // The COM solver is released at once rather than left to garbage collection.
                if (System.Runtime.InteropServices.Marshal.IsComObject(FS)) System.Runtime.InteropServices.Marshal.ReleaseComObject(FS);
            }

        /// <summary>
        /// For each of the first meanVectorsCount eigenvectors (columns of eivectMatrix), finds the
        /// largest and smallest loadings. It keeps fields whose loading is on an extremum's side
        /// and more than half its magnitude. These go into maxList, and into minList when the
        /// opposite extremum is comparable. Each list is sorted by strength and annotated with each
        /// field's correlation to the list's top field.
        /// </summary>
        public static void Analyze(double[,] sampleMatrix, string[] inputFields, double[,] eivectMatrix, double[] eigVals,
                                    int meanVectorsCount, out List<VectorInfo> vectors)
        {
            vectors = new List<VectorInfo>();
            for (int q = 0; q < meanVectorsCount; q++)
            {
                VectorInfo vi = new VectorInfo();
                vectors.Add(vi);

                // Both extrema start from row 0 and are updated in a single pass over all rows.
                double max = eivectMatrix[0, q];
                double min = eivectMatrix[0, q];
                for (int r = 0; r < eivectMatrix.GetLength(0); r++)
                {
                    if (eivectMatrix[r, q] > max)
                        max = eivectMatrix[r, q];
                    else if (eivectMatrix[r, q] < min)
                        min = eivectMatrix[r, q];
                }

                // Now extract fields with values more than % and sort by percent of max or min value
                double minPercent = 0.5;
                // set up list filling delegate                        
                TempDelegate createLists = delegate(double extremum, List<FieldInfo> listToFill)
                                                {
                                                    for (int j = 0; j < eivectMatrix.GetLength(0); j++)
                                                    {
                                                        double value = eivectMatrix[j, q];
                                                        // Loadings of the opposite sign, or zero, are
                                                        // skipped, so each list holds only one sign.
                                                        if (extremum * value <= 0)
                                                            continue;

                                                        // The ratio is the loading's share of the extremum.
                                                        // It must be strictly above 0.5, so a field at
                                                        // exactly half is excluded.
                                                        double percentOfMax = Math.Abs(value) / Math.Abs(extremum);
                                                        if (percentOfMax > minPercent)
                                                        {
                                                            listToFill.Add(new FieldInfo { FieldIndex = j, Value = value, FieldName = inputFields[j], PercentOfMax = percentOfMax });
                                                        }
                                                    }

                                                    // Store the correlation of each field with the top field of the list
                                                    listToFill.Sort();
                                                    // After the ascending sort, reversing puts the
                                                    // strongest field first, and it becomes the
                                                    // reference for the correlations.
                                                    listToFill.Reverse();
                                                    for (int c = 0; c < listToFill.Count; c++)
                                                    {
                                                        // The first entry's correlation is with itself,
                                                        // which is 1 for a non-constant field.
                                                        double cc = GetCorrCoeff(sampleMatrix, listToFill[0].FieldIndex, listToFill[c].FieldIndex);
                                                        listToFill[c].Correlation = cc;
                                                    }
                                                };

                // Use the extremum with the larger magnitude as max
                if (Math.Abs(min) > Math.Abs(max))
                {
                    // After the swap, max holds the larger-magnitude extremum, whatever its sign.
                    double tDouble = min; min = max; max = tDouble;
                }

                createLists(max, vi.maxList);

                // opposing max and min of comparable magnitude
                if (max * min < 0 && Math.Abs(max / min) <= 2)
                {
                    // Example: a column [0.6, -0.3, 0.2, -0.5] gives max 0.6 and min -0.5. maxList
                    // keeps only 0.6, since 0.2/0.6 is 0.33. The signs differ and 0.6/0.5 = 1.2 ≤
                    // 2, so minList gets -0.5 (ratio 1.0) and -0.3 (ratio 0.6).
                    createLists(min, vi.minList);
                }
            }
        }
        /// <summary>
        /// Pearson correlation between rows i and j of a field-by-row matrix, taken over all
        /// columns. It is the sum of products of deviations from the means, divided by the square
        /// root of the product of the squared-deviation sums.
        /// </summary>
        private static double GetCorrCoeff(double[,] matrix, int i, int j)
        {
            int count = matrix.GetLength(1);
            double sumx = 0.0;
            double sumy = 0.0;
            double sumxy = 0.0;
            double sumx2 = 0.0;
            double sumy2 = 0.0;
            for (int k = 0; k < count; k++)
            {
                sumx += matrix[i, k];
                sumy += matrix[j, k];
                sumxy += matrix[i, k] * matrix[j, k];
                sumx2 += matrix[i, k] * matrix[i, k];
                sumy2 += matrix[j, k] * matrix[j, k];
            }

            double sum = 0.0;
            double cov = 0.0;
            double vxy = 0.0;
            double vx = 0.0;
            double vy = 0.0;

            for (int k = 0; k < count; k++)
            {
                // Both means are recomputed from the sums at each step. vxy collects row i's
                // squared deviations and vy collects row j's.
                sum = sum + (matrix[i, k] - sumx / (double)count) * (matrix[j, k] - sumy / (double)count);
                vxy = vxy + Math.Pow(matrix[i, k] - sumx / (double)count, 2);
                vy = vy + Math.Pow(matrix[j, k] - sumy / (double)count, 2);
            }

            cov = Math.Sqrt(vxy * vy);

            // If either row is constant, both the numerator and the denominator are 0, and double
            // division yields NaN instead of throwing.
            return sum / cov;
        }

        /// <summary>
        /// Method is called during validation in ArcGIS toolbox, and during the start of PCA tool in BA UI
        /// </summary>        
        public override IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            // The base validation runs first, and the checks below then adjust individual
            // parameters.
            base.Validate(paramvalues, updateValues, envMgr);

            System.Collections.ArrayList fieldsCollection = m_paramsSupport.GetMultiValuesList(Consts.IN_FIELDS_COLLECTION);
            IGPParameter param = m_paramsSupport.Name2Parameter(Consts.IN_FIELDS_COLLECTION);
            IGPParameterEdit paramEdit = (IGPParameterEdit)param;

            IGPValue paramVal = param.Value;
            IGPValue value = m_paramsSupport.UnpackGPValue(Consts.IN_FIELDS_COLLECTION);

            m_paramsSupport.TestDirectoryParam(Consts.OUTPUT_FOLDER,
                ReportFrameworkUtilities.GetDefaultReportPathWithReportName(Consts.IN_STATISTICAL_REPORT_NAME), false);

            // Each controlling boolean enables or disables the parameters tied to it in
            // ParameterInfo, and then each required dependent is flagged when empty.
            m_validationHelper.SetEnableStateOfDependentParameters(Consts.IN_CREATE_FIELD_LIST);
            m_validationHelper.SetErrorIfParameterIsEmpty(Consts.IN_FIELDS_LIST_NAME);

            IArray fieldListsList = FieldListManager.GetListsFields;
            string listName = m_paramsSupport.GetStringValue(Consts.IN_FIELDS_LIST_NAME);
            // The field list name is marked bad when a category 1 list already has the same name,
            // because registering would reuse that name. The first match ends the search.
            for( int listIdx = 0; listIdx < fieldListsList.Count; ++listIdx )
            {
                BAInterfaces.IFieldList list_ = fieldListsList.get_Element( listIdx ) as BAInterfaces.IFieldList;
                if( list_.CategoryNumber == 1 && list_.Name == listName )
                {
                    m_paramsSupport.SetBadParameter( Consts.IN_FIELDS_LIST_NAME, 80291, listName );
                    break;
                }
            }

            // The same enable-then-require pattern is applied to the clusters XML path, the
            // demographic template name and folder, and the statistical report name, formats and
            // folder.
            m_validationHelper.SetEnableStateOfDependentParameters(Consts.IN_SAVE_CLUSTERS_XML_FILE);
            m_validationHelper.SetErrorIfParameterIsEmpty(Consts.IN_PATH_OF_CLUSTERS_XML_FILE);

            m_validationHelper.SetEnableStateOfDependentParameters(Consts.IN_CREATE_DEMOGRAPHIC_REPORT_TEMPLATE);
            m_validationHelper.SetErrorIfParameterIsEmpty(Consts.IN_DEMOGRAPHIC_REPORT_TEMPLATE_NAME);
            m_validationHelper.SetErrorIfParameterIsEmpty(Consts.IN_DEMOGRAPHIC_REPORT_TEMPLATE_FOLDER);

            m_validationHelper.SetEnableStateOfDependentParameters(Consts.IN_CREATE_STATISTICAL_REPORT);
            m_validationHelper.SetErrorIfParameterIsEmpty(Consts.IN_STATISTICAL_REPORT_NAME);            
            m_validationHelper.SetErrorIfParameterIsEmpty(Consts.IN_STATISTICAL_REPORT_FORMATS);
            m_validationHelper.SetErrorIfParameterIsEmpty(Consts.IN_STATISTICAL_REPORT_FOLDER);

            return m_paramsSupport.ParamMessages;
        }

        public bool EditClusters 
        { 
            get
            {
                return m_editClusters;
            }
            set
            {
                m_editClusters = value;
            }
        }
        private bool m_editClusters;        
        #endregion
    }
}
