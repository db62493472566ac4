/*
 * Implements a geoprocessing tool that builds a segmentation profile from a point layer of
 * customers. ParameterInfo declares the parameters and stores defaults, which Validate reuses as
 * fallbacks. InitFunction reads the chosen values into instance fields and checks that the
 * segmentation task, the segmentation layer and both feature classes exist and hold features.
 * ExecuteFunction calls CalculateProfileDataNoBlocksUsed to count customers, and optionally sum a
 * volume, per segment cluster. It then turns the totals into percentage weights and serializes
 * profile metadata into the output folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geoprocessing;
using dalraRa.Common;
using BACommonInterfacesLib;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using System.IO;
using ESRI.ArcGIS.DataSourcesFile;
using dalraRa.FunctionFactory;
using static dalraRa.Common.SegmentationTask;
using static dalraRa.Common.ProfileDataClass;

namespace dalraRa.GpFunctions
{
    /// <summary>
    /// These identifiers register the class with COM; anything that creates the tool through them
    /// depends on these values staying the same.
    /// </summary>
    [ProgId("dalraRa.BA9Segmentation.GPCreateSegProfileByLayer")]
    [Guid("ADFDDC4C-093D-4f65-9A1E-0D92CD674819")]
    public class GPCreateSegProfileByLayer : BaseSegmentationGPFunction
    {
        #region Public constants

        /// <summary>
        /// These are the parameter names through which ParameterInfo, Validate and InitFunction
        /// find each value in m_paramsSupport, so all three must use the same strings.
        /// </summary>
        public const String IN_CUSTOMERS_LAYER = "Dataset";
        public const String IN_VOLUME_INFO_FIELD_NAME = "InputVolumeInfoFieldName";
        public const String IN_PROFILE_BASE_NAME = "SegmentationBase";
        public const String IN_SEG_LAYER = "SegmentationLayer";
        public const String IN_PROFILE_FOLDER = "ProfileFolder";
        public const String IN_PROFILE_COMMENTS = "InputProfileComments";

        #endregion

        #region Private constants
        /// <summary>
        /// Shared by every instance, because MaxSegmCode updates it through a static method; it
        /// starts at -1, so the first code that parses to zero or more raises it.
        /// </summary>
        private static int maxSegmCode = -1;
        private const string GPNAME_CATEGORY = "Segmentation Profiles";
        private const string GPNAME_NAME = "CreateSegProfileByLayer";
        /// <summary>
        /// Returns true only when s parses as an integer that is greater than the maximum so far,
        /// and stores it as the new maximum; for "7" after a maximum of 3 it returns true and the
        /// maximum becomes 7. A non-numeric or smaller value leaves the maximum unchanged and
        /// returns false.
        /// </summary>
        private static bool MaxSegmCode(string s)
        {
            int nSegmCode = -1;
            if (int.TryParse(s, out nSegmCode))
            {
                if (nSegmCode > maxSegmCode)
                {
                    maxSegmCode = nSegmCode;
                    return true;
                }
            }

            return false;
        }
        #endregion

        #region Resource strings
        private String GPNAME_DISPLAYNAME;
        private String GPNAME_DESCRIPTION;
        private String CAPT_INPUT_LAYER;
        private String CAPT_VOLUME_INFO_FIELD;
        private String CAPT_SEG_PROFILE;
        private String CAPT_SEG_PROFILE_COMMENTS;
        private String CAPT_MAIN_LAYER;
        private String CAPT_DOMCODE_FIELD_NAME;

        private String ERR_BA9_NOT_LOADED;
        private String ERR_IN_LAYER_NOT_SET;
        private String ERR_NULL_GPVALUE;
        private String ERR_UNKNOWN_PARAMETER_TYPE;
        private String ERR_VOLUME_INFO_FIELD_NOT_FOUND;
        private String ERR_VOLUME_INFO_FIELD_NOT_NUMERIC;
        private String ERR_MAIN_LAYER_NOT_SET;
        private String ERR_DOMCODE_FIELD_NOT_FOUND;
        private String ERR_EMPTY_PARAMETER_FAILURE;
        private String ERR_UNKNOWN;
        private String ERR_CANT_CREATE_SEG_PROFILE_ITEM;
        private String ERR_CUSTOMERS_LAYER_NOT_SET;

        private String MSG_CREATE_NEW_SEG_PROFILE_ITEM;
        private String MSG_PARAMETER_VALID;
        private String MSG_CALC_SEG_PROFILE;
        private String MSG_WRITE_TO_SEG_PROFILE;
        #endregion

        #region Class attributes
        private String m_volumeInfoFieldName;
        /// <summary>
        /// Set to -1 by FindField when the customers class lacks the field; ExecuteFunction then
        /// uses customer counts in place of volumes and marks the profile as not volumetric.
        /// </summary>
        private int m_volumeInfoFieldIndex;
        /// <summary>
        /// The first profile base found when the parameters were built, or an empty string;
        /// Validate passes it to TestStringParam as the fallback.
        /// </summary>
        private String m_profileBaseDefault;
        private String m_segBaseName;
        private String m_profileFolder;
        /// <summary>
        /// A free folder name that ParameterInfo picks under the segmentation profiles folder;
        /// Validate reuses it when it tests the output folder.
        /// </summary>
        private String m_profileFolderDefault;
        private String m_domCodeFieldName;
        /// <summary>
        /// Stays -1 unless the selected base names a dominant code field; the constructor and
        /// CleanUpFunction both reset it so a later run does not keep an old index.
        /// </summary>
        private int m_domCodeFieldIndex;
        private String m_profileComments;

        private IFeatureClass m_segLayerFeatureClass;
        /// <summary>
        /// Filled by SegUtils.GetSegLayers through its ref argument while the parameters are built,
        /// and used as the Validate fallback.
        /// </summary>
        private String m_segLayerDefault;
        private String m_segLayerID;

        private IFeatureLayer m_customersLayer;
        private IFeatureClass m_customersFeatureClass;

        /// <summary>
        /// Built in ExecuteFunction and handed to SegProfileUtilities.Serialize; it is set to null
        /// when the output folder cannot be created.
        /// </summary>
        private SegProfileMetadataClass m_profileMetadata;

        /// <summary>
        /// Wraps the dataset's "Segmentation" task; set in InitFunction after the task is found.
        /// </summary>
        private SegmentationTask m_segTask;
        #endregion

        /// <summary>
        /// Loads every localized caption, error and message string through RMW.GetStr, then fills
        /// the base-class fields that name and describe the tool, its metadata file and its help
        /// context.
        /// </summary>
        public GPCreateSegProfileByLayer()
        {
            SegmentationTask segTask = SegUtils.GetSegmentationTask();
            m_domCodeFieldIndex = -1;

            #region Resource strings init
            GPNAME_DISPLAYNAME = dalraRa.Common.RMW.GetStr("IDS_CAPT_BL_GPFUNC_DISPAYNAME", this);
            GPNAME_DESCRIPTION = dalraRa.Common.RMW.GetStr("IDS_CAPT_BL_GPFUNC_DESCRIPTION", this);
            CAPT_INPUT_LAYER = dalraRa.Common.RMW.GetStr("IDS_CAPT_BL_GPFUNC_DESCRIPTION", this);
            CAPT_VOLUME_INFO_FIELD = dalraRa.Common.RMW.GetStr("IDS_CAPT_CCT_GPFUNC_VOLUME_INFO_FIELD", this);
            CAPT_SEG_PROFILE = dalraRa.Common.RMW.GetStr("IDS_CAPT_CCT_GPFUNC_SEG_PROFILE", this);
            CAPT_SEG_PROFILE_COMMENTS = dalraRa.Common.RMW.GetStr("IDS_CAPT_CCT_GPFUNC_SEG_PROFILE_COMMTS", this);
            CAPT_MAIN_LAYER = dalraRa.Common.RMW.GetStr("IDS_CAPT_MAIN_LAYER", this);
            CAPT_DOMCODE_FIELD_NAME = dalraRa.Common.RMW.GetStr("IDS_CAPT_DOMCODE_FIELD_NAME", this);

            ERR_BA9_NOT_LOADED = dalraRa.Common.RMW.GetStr("IDS_ERR_BA9_NOT_LOADED", this);
            ERR_IN_LAYER_NOT_SET = dalraRa.Common.RMW.GetStr("IDS_ERR_IN_LAYER_NOT_SET", this);
            ERR_NULL_GPVALUE = dalraRa.Common.RMW.GetStr("IDS_ERR_NULL_GPVALUE", this);
            ERR_UNKNOWN_PARAMETER_TYPE = dalraRa.Common.RMW.GetStr("IDS_ERR_UNKNOWN_PARAMETER_TYPE", this);
            ERR_VOLUME_INFO_FIELD_NOT_FOUND = dalraRa.Common.RMW.GetStr("IDS_ERR_VOLUME_INFO_FIELD_NOT_FOUND", this);
            ERR_VOLUME_INFO_FIELD_NOT_NUMERIC = dalraRa.Common.RMW.GetStr("IDS_ERR_VOLUME_INFO_FIELD_NOT_NUMERIC", this);
            ERR_MAIN_LAYER_NOT_SET = dalraRa.Common.RMW.GetStr("IDS_ERR_MAIN_LAYER_NOT_SET", this);
            ERR_DOMCODE_FIELD_NOT_FOUND = dalraRa.Common.RMW.GetStr("IDS_ERR_DOMCODE_FIELD_NOT_FOUND", this);
            ERR_EMPTY_PARAMETER_FAILURE = dalraRa.Common.RMW.GetStr("IDS_ERR_EMPTY_PARAMETER_FAILURE", this);
            ERR_UNKNOWN = dalraRa.Common.RMW.GetStr("IDS_ERR_UNKNOWN", this);
            ERR_CANT_CREATE_SEG_PROFILE_ITEM = dalraRa.Common.RMW.GetStr("IDS_ERR_CANT_CREATE_SEG_PROFILE_ITEM", this);
            ERR_CUSTOMERS_LAYER_NOT_SET = dalraRa.Common.RMW.GetStr("IDS_ERR_CUSTOMERS_LAYER_NOT_SET", this);

            MSG_CREATE_NEW_SEG_PROFILE_ITEM = dalraRa.Common.RMW.GetStr("IDS_MSG_CREATE_NEW_SEG_PROFILE_ITEM", this);
            MSG_PARAMETER_VALID = dalraRa.Common.RMW.GetStr("IDS_MSG_PARAMETER_VALID", this);
            MSG_CALC_SEG_PROFILE = dalraRa.Common.RMW.GetStr("IDS_MSG_CALC_SEG_PROFILE", this);
            MSG_WRITE_TO_SEG_PROFILE = dalraRa.Common.RMW.GetStr("IDS_MSG_WRITE_TO_SEG_PROFILE", this);
            #endregion

            // The internal name is the fixed constant, while the display name and description come
            // from the localized resources loaded above.
            m_name = GPNAME_NAME;
            m_displayName = GPNAME_DISPLAYNAME;
            m_category = GPNAME_CATEGORY;
            m_description = GPNAME_DESCRIPTION;
            m_funcFactory = FunctionFactoryClass.Instance;
            m_metadataFile = "CreateSegProfileByLayer_ba.xml";
            m_helpContext = 15060003;
        }

        #region GPFunction Overriden members

        /// <summary>
        /// The list is rebuilt on every read; the Clear call stops repeated reads from adding the
        /// parameters twice. If any step throws, the error is shown in a dialog and whatever
        /// parameters were added so far are still returned.
        /// </summary>
        public override IArray ParameterInfo
        {
            get
            {
                try
                {
                    m_paramsSupport.Clear();

                    // Input Customers Layer
                    m_paramsSupport.AddParameter(
                           m_paramsSupport.CreateInputFLParam(IN_CUSTOMERS_LAYER, RMW.GetStr("IDS_CUSTOMERS", this)));

                    // Volume Info field
                    var fieldDomain = new GPFieldDomainClass();
                    // Only integer and floating-point fields are offered, since the chosen field's
                    // values are later converted to double and summed per cluster.
                    fieldDomain.AddType(esriFieldType.esriFieldTypeSmallInteger);
                    fieldDomain.AddType(esriFieldType.esriFieldTypeInteger);
                    fieldDomain.AddType(esriFieldType.esriFieldTypeSingle);
                    fieldDomain.AddType(esriFieldType.esriFieldTypeDouble);
                    // The field list depends on IN_CUSTOMERS_LAYER, so the fields offered come
                    // from the chosen customers layer; the parameter is optional, and a run
                    // without it weights clusters by customer count.
                    var volumeInfoFieldParam = m_paramsSupport.CreateInputFieldParam(IN_VOLUME_INFO_FIELD_NAME, RMW.GetStr("IDS_CAPT_CCT_GPFUNC_VOLUME_INFO_FIELD", this), IN_CUSTOMERS_LAYER, fieldDomain);
                    volumeInfoFieldParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(volumeInfoFieldParam);

                    // Profile base name
                    var profileBaseNames = SegUtils.GetProfileBases();
                    // With no profile bases the default is an empty string, and the coded-value
                    // domain below stays empty.
                    m_profileBaseDefault = (profileBaseNames.Length > 0) ? profileBaseNames[0] : "";
                    var profileBasesDomain = new GPCodedValueDomainClass();
                    foreach (string baseName in profileBaseNames)
                    {
                        profileBasesDomain.AddStringCode(baseName, baseName);
                    }
                    m_paramsSupport.AddParameter(
                       m_paramsSupport.CreateInputStringParam(IN_PROFILE_BASE_NAME, RMW.GetStr("IDS_PROFILE", this),
                            profileBasesDomain, m_profileBaseDefault));

                    // Segmentation Layer
                    m_segLayerDefault = "";
                    // GetSegLayers both returns the names for the domain and writes the default
                    // layer into m_segLayerDefault through the ref argument.
                    var segLayerNames = SegUtils.GetSegLayers(ref m_segLayerDefault);
                    var segLayersDomain = new GPCodedValueDomainClass();
                    foreach (var segLayerName in segLayerNames)
                    {
                        segLayersDomain.AddStringCode(segLayerName, segLayerName);
                    }

                    m_paramsSupport.AddParameter(
                         m_paramsSupport.CreateInputStringParam(IN_SEG_LAYER, RMW.GetStr("IDS_SEGMENTATION4", this),
                            segLayersDomain, m_segLayerDefault));

                    // Profile folder
                    m_profileFolderDefault = IOUtilities.GetFreeFilename(SegProfileUtilities.GetSegProfilesFolderPath(), "Profile");
                    // The output folder parameter defaults to a free file name under the profiles
                    // folder, so a fresh run does not point at an existing profile.
                    m_paramsSupport.AddParameter(
                        m_paramsSupport.CreateOutputParam(IN_PROFILE_FOLDER,
                            RMW.GetStr("IDS_CAPT_CCT_GPFUNC_SEG_PROFILE", this),
                            (IGPDataType)new DEFolderTypeClass(), m_profileFolderDefault));

                    // Comments 
                    var param = m_paramsSupport.CreateInputStringParam(IN_PROFILE_COMMENTS, RMW.GetStr("IDS_CAPT_CCT_GPFUNC_SEG_PROFILE_COMMTS", this), "");
                    // Comments are optional and default to an empty string, which InitFunction
                    // copies into the metadata as it stands.
                    param.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;

                    m_paramsSupport.AddParameter(param);

                    m_paramsSupport.RearrangeParameters();
                }
                catch (Exception x)
                {
                    MsgUtilities.ShowErrorDlg(x);
                }

                return m_paramsSupport.Parameters;
            }
        }

        /// <summary>
        /// Runs the base validation first, then checks that the customers layer holds points, the
        /// profile base, the segmentation layer and the output folder. Exceptions are shown in a
        /// dialog, and the accumulated parameter messages are returned in every case.
        /// </summary>
        public override IGPMessages Validate(IArray paramvalues, bool updateValues,
           IGPEnvironmentManager envMgr)
        {
            try
            {
                base.Validate(paramvalues, updateValues, envMgr);
                bool paramsGood = false;

                // Customers layer
                m_paramsSupport.TestGeometryType(IN_CUSTOMERS_LAYER, new esriGeometryType[1] { esriGeometryType.esriGeometryPoint }, ref paramsGood);

                // Test profile base parameter
                paramsGood |= m_paramsSupport.TestStringParam(IN_PROFILE_BASE_NAME, m_profileBaseDefault);

                // Test if this layer is one of the sup layers
                string segLayerID = m_paramsSupport.GetStringValue(IN_SEG_LAYER);

                // The segmentation layer check runs only when a dataset is current; without one
                // the layer parameter is not tested here at all.
                BACommonInterfacesLib.IDSDataset dataset = DatasetUtilities.CurrentDataset;
                if (dataset != null)
                {
                    bool subSegmLayer = false;

                    SegmentationTask segTask = null;
                    segTask = new SegmentationTask(dataset.Tasks.FindTaskByID("Segmentation"));
                    SegmentationLevelInfo[] infos = segTask.GetSegmentationLevels();

                    // A layer passes when it is a level's own layer or one of that level's
                    // compatible layers. The inner break leaves only the inner loop, so the check
                    // after it is needed to stop the outer loop as well.
                    foreach (var segLevel in infos)
                    {
                        if (segLevel.LayerName == segLayerID)
                        {
                            subSegmLayer = true;
                            break;
                        }

                        foreach (string subLayerID in segLevel.CompatibleLayerIDs)
                        {
                            if (subLayerID == segLayerID)
                            {
                                subSegmLayer = true;
                                break;
                            }
                        }

                        if (subSegmLayer)
                        {
                            break;
                        }
                    }

                    // A layer that matches no level is still checked against the default through
                    // TestStringParam, while a matching layer is marked good at once.
                    if (!subSegmLayer)
                    {
                        paramsGood |= m_paramsSupport.TestStringParam(IN_SEG_LAYER,
                            m_segLayerDefault);
                    }
                    else
                    {
                        m_paramsSupport.SetGoodParameter(IN_SEG_LAYER);
                    }
                }

                // Profile folder
                m_paramsSupport.TestDirectoryParam(IN_PROFILE_FOLDER, m_profileFolderDefault, true);
            }
            catch (Exception x)
            {
                MsgUtilities.ShowErrorDlg(x);
            }

            return m_paramsSupport.ParamMessages;
        }

        /// <summary>
        /// Runs base initialization first and stops if it fails. It then copies the parameter
        /// values into fields and checks, in order, the dataset, its task list, the "Segmentation"
        /// task, the segmentation feature class, the dominant code field and that both classes hold
        /// a feature. Each failure adds an error message and returns false, and any exception is
        /// logged with false returned.
        /// </summary>
        protected override bool InitFunction(IGPMessages messages)
        {

            bool result = base.InitFunction(messages);
            if (!result)
            {
                return result;
            }

            // Get params values
            m_customersLayer = m_paramsSupport.DecodeFeatureLayer(IN_CUSTOMERS_LAYER);
            m_customersFeatureClass = m_customersLayer.FeatureClass;
            // The field name comes from the optional volume parameter, and the index is looked up
            // in the customers class; a missing field gives -1, which switches execution to
            // count-based weights.
            m_volumeInfoFieldName = m_paramsSupport.GetField(IN_VOLUME_INFO_FIELD_NAME).Name;
            m_volumeInfoFieldIndex = m_customersFeatureClass.FindField(m_volumeInfoFieldName);
            m_segBaseName = m_paramsSupport.GetStringValue(IN_PROFILE_BASE_NAME);
            m_segLayerID = m_paramsSupport.GetStringValue(IN_SEG_LAYER);
            m_profileComments = m_paramsSupport.GetStringValue(IN_PROFILE_COMMENTS);
            m_profileFolder = m_paramsSupport.GetGPValueAsText(IN_PROFILE_FOLDER);

            try
            {
                var dataQuery = DatasetUtilities.GetBADataQuery();

                var dataset = DatasetUtilities.CurrentDataset;
                if (dataset == null)
                {
                    MessageManager.AddMessage(esriGPMessageType.esriGPMessageTypeError, ErrorConstants.ERROR_NO_DATASET_SELECTED, messages);
                    return false;
                }

                BACommonInterfacesLib.IDSTasks tasks = dataset.Tasks;

                if (tasks == null)
                {
                    MessageManager.AddMessage(esriGPMessageType.esriGPMessageTypeError, ErrorConstants.ERROR_TASKS_IS_NULL, messages);
                    return false;
                }

                BACommonInterfacesLib.IDSTask task = tasks.FindTaskByID("Segmentation");

                if (task == null)
                {
                    MessageManager.AddMessage(esriGPMessageType.esriGPMessageTypeError, ErrorConstants.IDc_String_ERROR_SEGMENTATION_TASK_NOT_FOUND, messages);
                    return false;
                }

                m_segTask = new SegmentationTask(task);

                try
                {
                    // Both a null feature class and a throwing lookup end in the same
                    // "segmentation layer not set" message, because the thrown exception is caught
                    // by the handler just below.
                    m_segLayerFeatureClass = dataQuery.get_FeatureClass(m_segLayerID, dataset.ID);
                    if (m_segLayerFeatureClass == null)
                    {
                        throw new BAGPUserInfoException(ErrorConstants.IDc_String_ERROR_SEG_LAYER_NOT_SET);
                    }
                }
                catch
                {
                    MessageManager.AddMessage(esriGPMessageType.esriGPMessageTypeError, ErrorConstants.IDc_String_ERROR_SEG_LAYER_NOT_SET, messages);
                    return false;
                }

                // Check if we are using a block version of segmentation
                m_domCodeFieldName = m_segTask.GetDominantCodeField(m_segBaseName);
                if (m_domCodeFieldName.Length > 0)
                {
                    // Getting DomCode field index
                    m_domCodeFieldIndex = m_segLayerFeatureClass.FindField(m_domCodeFieldName);
                    if (m_domCodeFieldIndex == -1)
                    {
                        MessageManager.AddMessage(esriGPMessageType.esriGPMessageTypeError, ErrorConstants.IDc_String_ERROR_NO_DOM_CODE_FIELD, messages);
                        return false;
                    }

                    IField domCodeField = m_segLayerFeatureClass.Fields.get_Field(m_domCodeFieldIndex);
                }

                // Only the first feature is fetched, just to prove that the class is not empty;
                // the cursor is released right after the check.
                IQueryFilter qf = new QueryFilterClass();
                IFeatureCursor custCursor = m_customersFeatureClass.Search(qf, true);
                IFeature custFeature = custCursor.NextFeature();
                if (custFeature == null)
                {
                    MessageManager.AddMessage(esriGPMessageType.esriGPMessageTypeError, ErrorConstants.IDc_ERROR_NO_CUSTOMERS, messages);
                    return false;
                }
                if (Marshal.IsComObject(custCursor)) Marshal.ReleaseComObject(custCursor);

                // The same empty filter proves that the segmentation layer has at least one
                // feature before execution starts.
                IFeatureCursor segmLayerCursor = m_segLayerFeatureClass.Search(qf, true);
                IFeature segmLayerFeature = segmLayerCursor.NextFeature();
                if (segmLayerFeature == null)
                {
                    MessageManager.AddMessage(esriGPMessageType.esriGPMessageTypeError, ErrorConstants.IDc_ERROR_NO_SEGMENTATION_FEATURES, messages);
                    return false;
                }
                if (Marshal.IsComObject(segmLayerCursor)) Marshal.ReleaseComObject(segmLayerCursor);

            }
            catch (Exception x)
            {
                LogException(x, messages);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Resets the dominant code field index after the base cleanup, so the next InitFunction
        /// starts from -1.
        /// </summary>
        protected override void CleanUpFunction()
        {
            base.CleanUpFunction();

            m_domCodeFieldIndex = -1;
        }

        /// <summary>
        /// For each segmentation feature that intersects the customers' extent, it finds the
        /// feature's cluster and then counts the customers inside its shape. It also sums their
        /// volume field when present. Returns false with errCode set when no segmentation feature
        /// intersects that extent. customerOIDtoSegmentCode is filled only when the caller passes a
        /// non-null dictionary.
        /// </summary>
        public static bool CalculateProfileDataNoBlocksUsed(IFeatureClass inputCustomers, string segLayerID, string segBaseName, string volInfoFieldName, Action<double> reportProgress,
            out List<string> cluster_codes, out double[] customers_count, out double[] volume, out int errCode, ref Dictionary<int, object> customerOIDtoSegmentCode)
        {
            var task = new SegmentationTask(DatasetUtilities.CurrentDataset.Tasks.FindTaskByID("Segmentation"));
            // customers_count and volume are indexed in the same order as cluster_codes, so index
            // k of each array belongs to cluster_codes[k].
            cluster_codes = new List<string>(task.GetClusters());
            customers_count = new double[cluster_codes.Count];
            volume = new double[cluster_codes.Count];
            errCode = 0;

            int unclassifiedClusterIndex = -1;
            // The unclassified index receives customers whose shape is empty; it stays -1 when no
            // such code is found in the cluster list.
            string unclassifiedSegment = task.UnclassifiedSegment;
            if (!String.IsNullOrEmpty(unclassifiedSegment))
            {
                unclassifiedClusterIndex = cluster_codes.IndexOf(unclassifiedSegment);
            }
            else
            {//no "U"
                try
                {
                    // Without a named unclassified segment, the highest numeric code is used, and
                    // non-numeric codes count as -1. For codes "1", "2" and "10" this picks "10"
                    // at index 2. An empty code list makes Max throw, which is caught, so the
                    // index stays -1.
                    unclassifiedSegment = cluster_codes.Select(s => { int a; if (!int.TryParse(s, out a)) { a = -1; } return a; }).Max().ToString();
                    unclassifiedClusterIndex = cluster_codes.IndexOf(unclassifiedSegment);
                }
                catch { }
            }
            (inputCustomers as IFeatureClassManage).UpdateExtent();
            var customersExtent = (inputCustomers as IGeoDataset).Extent;

            // Count the segmentation features that intersect the customers extent
            var dataQuery = DatasetUtilities.GetBADataQuery();
            IFeatureClass segBlkFC = dataQuery.get_FeatureClass(segLayerID, DatasetUtilities.CurrentDatasetID);
            ISpatialFilter overlapFilter = new SpatialFilterClass();
            overlapFilter.SpatialRel = esriSpatialRelEnum.esriSpatialRelIntersects;
            overlapFilter.Geometry = customersExtent;
            overlapFilter.GeometryField = segBlkFC.ShapeFieldName;
            overlapFilter.SubFields = segBlkFC.HasOID ? segBlkFC.OIDFieldName : segBlkFC.ShapeFieldName;
            // Only the OID or shape field is requested here, because this query only counts
            // features; the same count is later the denominator for progress.
            int iBlocksCount = segBlkFC.FeatureCount(overlapFilter);

            if (iBlocksCount == 0)
            {
                errCode = ErrorConstants.IDc_ERROR_COMPUTING_SEG_PROFILE_NO_SEG_FEATURES;
                return false;
            }

            // Builds the field list for the main cursor: the shape plus either the dominant code
            // field or every per-cluster field.
            var segMainLayerFields = new List<string>();
            segMainLayerFields.Add(segBlkFC.ShapeFieldName);
            String domCodeFieldName = task.GetDominantCodeField(segBaseName);
            var domCodeFieldIndex = (domCodeFieldName.Length > 0) ? segBlkFC.FindField(domCodeFieldName) : -1;
            if (domCodeFieldIndex >= 0)
            {
                segMainLayerFields.Add(domCodeFieldName);
            }
            else
            {
                // The per-cluster fields are taken to follow one another, starting at the field
                // for cluster "1". If that field is at index 5 and there are three clusters, the
                // fields at 5, 6 and 7 are requested.
                String subLevelFirstClusterFN = task.GetFieldNameFromBaseProfile("1", segBaseName);
                var firstClusterFieldIndex = segBlkFC.FindField(subLevelFirstClusterFN);
                for (var i = 0; i < cluster_codes.Count; i++)
                {
                    var a = segBlkFC.Fields.get_Field(firstClusterFieldIndex + i).Name;
                    segMainLayerFields.Add(a);
                }
            }
            overlapFilter.SubFields = string.Join(",", segMainLayerFields);

            // Records customers already counted, so a customer inside several overlapping
            // segmentation features counts only for the first feature the cursor returns.
            HashSet<int> alreadyUsedCustomers = new HashSet<int>();
            int iSegmBlkCount = 0;

            using (var segBlkCursor = new FeatureCursorWrapper(segBlkFC.Search(overlapFilter, true)))
            {
                foreach (var segBlkFeature in segBlkCursor)
                {
                    // get cluster id from the base code
                    string clusterID = "";
                    if (domCodeFieldIndex >= 0)
                    {
                        object oDomCode = segBlkFeature.get_Value(domCodeFieldIndex);
                        if (oDomCode != null)
                        {
                            clusterID = oDomCode.ToString();
                        }

                        // The raw dominant code is normalized before it is looked up in
                        // cluster_codes; a null value is normalized from an empty string.
                        clusterID = SegProfileUtilities.NormalizedSegClusternID(clusterID);
                    }
                    else
                    {
                        // No dominant code field present (old version of segmentation _NonOverlapping tables)
                        int firstClusterFieldIndex = 0;
                        String subLevelFirstClusterFN = task.GetFieldNameFromBaseProfile("1", segBaseName);
                        firstClusterFieldIndex = segBlkFC.FindField(subLevelFirstClusterFN);

                        // Calc dominant cluster ID for the segmentation feature
                        int domClusterFieldIndex = firstClusterFieldIndex;
                        // Picks the cluster field with the largest value, and the strict
                        // greater-than keeps the first of any ties. For values 4, 9 and 9 the
                        // result is position 1, and so cluster_codes[1].
                        int maxClusterValue = -1;
                        for (int i = 0; i < cluster_codes.Count; i++)
                        {
                            int value = (int)segBlkFeature.get_Value(firstClusterFieldIndex + i);
                            if (value > maxClusterValue)
                            {
                                maxClusterValue = value;
                                domClusterFieldIndex = i;
                            }
                        }

                        clusterID = cluster_codes[domClusterFieldIndex];
                    }

                    // Features whose cluster is not in the list are skipped entirely, including
                    // their customers and the progress update.
                    int id = cluster_codes.IndexOf(clusterID);
                    if (id != -1)
                    {
                        var spFilter = new SpatialFilterClass();
                        spFilter.Geometry = segBlkFeature.Shape;
                        // With the feature's shape as the query geometry, Contains selects
                        // customers that lie inside that shape.
                        spFilter.SpatialRel = esriSpatialRelEnum.esriSpatialRelContains;
                        spFilter.GeometryField = inputCustomers.ShapeFieldName;
                        IQueryFilter custFilter = spFilter;
                        custFilter.SubFields = inputCustomers.OIDFieldName;
                        // The cursor fetches only the OID, the shape and, when present, the volume
                        // field.
                        custFilter.AddField(inputCustomers.ShapeFieldName);

                        var volInfoFieldIndex = inputCustomers.FindField(volInfoFieldName);
                        if (volInfoFieldIndex >= 0)
                        {
                            custFilter.AddField(volInfoFieldName);
                        }

                        using (var customerCursor = new FeatureCursorWrapper(inputCustomers.Search(custFilter, true)))
                        {
                            foreach (var customerFeature in customerCursor.Where(x => !alreadyUsedCustomers.Contains(x.OID)))
                            {
                                int customerOID = customerFeature.OID;
                                if (customerOIDtoSegmentCode != null)
                                    customerOIDtoSegmentCode[customerOID] = clusterID;

                                alreadyUsedCustomers.Add(customerOID);
                                // A customer with an empty shape is counted under the unclassified
                                // cluster index instead of this feature's cluster.
                                int indexInArray = customerFeature.Shape.IsEmpty ? unclassifiedClusterIndex : id;
                                customers_count[indexInArray]++;

                                if (volInfoFieldIndex >= 0)
                                {
                                    var oVolume = customerFeature.get_Value(volInfoFieldIndex);
                                    // A null volume adds 0, and any other value is converted to
                                    // double before it is added to the cluster total.
                                    double fVol = (System.Convert.IsDBNull(oVolume) ? 0.0 : System.Convert.ToDouble(oVolume));

                                    volume[indexInArray] += fVol;
                                }
                            } // foreach inputFeature (Customers)
                        }

                        // Progress is the share of intersecting features processed so far; after
                        // the 10th of 40 matched features it reports 0.25.
                        if (reportProgress != null)
                            reportProgress((double)++iSegmBlkCount / iBlocksCount);
                    }
                } // foreach main segm layer blocks
            }

            return true;
        }

        /// <summary>
        /// Calculates the per-cluster totals, builds a cluster record for each code and writes the
        /// profile folder and metadata. Calculation errors add the returned error code as a
        /// message; other exceptions are logged. The progressor is always completed in the finally
        /// block.
        /// </summary>
        protected override void ExecuteFunction(IGPMessages messages)
        {
            base.ExecuteFunction(messages);

            try
            {
                ProgressorUtilities.SetMessage(m_trackCancel, MSG_CREATE_NEW_SEG_PROFILE_ITEM);

                var dataset = DatasetUtilities.CurrentDataset;
                var task = new SegmentationTask(dataset.Tasks.FindTaskByID("Segmentation"));

                // Each progress report first checks for cancellation through m_trackCancel and
                // then moves the progress bar, so a cancel request is noticed between segmentation
                // features.
                Action<double> onProgress = relativePosition =>
                {
                    ProgressorUtilities.CheckCancel(m_trackCancel);
                    ProgressorUtilities.SetRelativePosition(m_trackCancel, relativePosition);
                };


                // Calculate profile data
                List<string> cluster_codes;
                double[] customers_count;
                double[] volume;
                int errCode;

                // To keep track of customers used for each seg code:
                Dictionary<int, object> customerOIDtoSegmentCode = null;

                if (!CalculateProfileDataNoBlocksUsed(m_customersFeatureClass, m_segLayerID, m_segBaseName, m_volumeInfoFieldName, onProgress, out cluster_codes, out customers_count, out volume, out errCode, ref customerOIDtoSegmentCode))
                {
                    MessageManager.AddMessage(esriGPMessageType.esriGPMessageTypeError, errCode, messages);
                    return;
                }

                ProgressorUtilities.SetMessage(m_trackCancel, MSG_WRITE_TO_SEG_PROFILE);

                // Without a volume field, the counts stand in for volumes, so weights become count
                // shares; counts of 1 and 3 give weights of 25 and 75 percent.
                if (m_volumeInfoFieldIndex < 0)
                    volume = customers_count;

                double totalVolume = volume.Sum();

                var clusters = new System.Collections.ArrayList();

                for (int k = 0; k < cluster_codes.Count; k++)
                {
                    var info = task.GetClusterInfo(cluster_codes[k]);

                    ProfileDataClass.ClusterDataClass aCluster = new ProfileDataClass.ClusterDataClass();
                    aCluster.ID = info.ClusterID;
                    aCluster.Name = info.ClusterName;

                    aCluster.Count = (long)customers_count[k];

                    aCluster.VolumeInfo = volume[k];
                    // Weight is the cluster's percentage of the total; volumes of 30 and 70 give
                    // 30 and 70. A total of zero sets every weight to 0 and avoids dividing by
                    // zero.
                    aCluster.Weight = (totalVolume > 0.0) ? volume[k] / totalVolume * 100.0 : 0.0;

                    clusters.Add(aCluster);
                }

                try
                {
                    // The folder is added to the output items only when this run creates it; a
                    // failure to create it is turned into a BAGPException that the outer catch
                    // logs.
                    if (!Directory.Exists(m_profileFolder))
                    {
                        Directory.CreateDirectory(m_profileFolder);

                        m_outputItems.Add(m_profileFolder);
                    }
                }
                catch
                {
                    m_profileMetadata = null;
                    throw new BAGPException(80202);
                }

                m_profileMetadata = new SegProfileMetadataClass(SegmentationTask.SegmentationSystem);
                m_profileMetadata.Comments = m_profileComments;
                m_profileMetadata.ProfileData.Clusters = clusters;
                m_profileMetadata.ProfileData.Base = m_segBaseName;
                // The profile is volumetric only when the customers class had the volume field,
                // the same test that chose between volumes and counts above.
                m_profileMetadata.ProfileData.HasVolumetricData = (m_volumeInfoFieldIndex == -1) ? false : true;

                // Serialize writes the metadata into the folder, and the items it returns are
                // added to the tool's outputs.
                m_outputItems.AddRange(SegProfileUtilities.Serialize(m_profileMetadata, m_profileFolder));
            }
            catch (Exception x)
            {
                LogException(x, messages);
            }
            finally
            {
                ProgressorUtilities.CompleteProgressor(m_trackCancel);
                GC.Collect();
            }
        }

        #endregion
    }
}
