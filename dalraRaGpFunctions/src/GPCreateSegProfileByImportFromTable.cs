/*
 * Builds a segmentation profile from a table that holds a cluster code, a customer count and an
 * optional volume value per row, and writes the profile into a folder. ParameterInfo declares the
 * table, the three field parameters drawn from it, the output folder and comments, and Validate
 * checks them. InitFunction reads the chosen fields' names, indexes and types into instance fields
 * and rejects an empty table. ExecuteFunction relies on those fields to match rows to the
 * segmentation task's cluster codes, collect counts and volumes, derive each cluster's weight as
 * its share of the total volume and serialize the result. Whether a volume field was given is
 * carried only by m_volumeInfoFieldIndex, which InitFunction sets and ExecuteFunction branches on.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Collections;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.DataSourcesFile;
using dalraRa.Common;
using dalraRa.FunctionFactory;

namespace dalraRa.GpFunctions
{
    /// <summary>
    /// Geoprocessing function exposed to COM under the fixed Guid and ProgId; m_paramsSupport,
    /// m_trackCancel, m_outputItems and the m_name-style fields it uses are inherited from
    /// BaseSegmentationGPFunction.
    /// </summary>
    [Guid("7977B64A-B709-4873-940E-F766E49960B1")]
    [ProgId("dalraRa.BA9Segmentation.GPCreateSegProfileByImportFromTable")]
    public class GPCreateSegProfileByImportFromTable : BaseSegmentationGPFunction
    {
        #region Constants

        const string GPNAME_CATEGORY = "Segmentation Profiles";
        const string GPNAME_NAME = "CreateProfileByImportFromTable";

        /// <summary>
        /// Parameter names shared by ParameterInfo, which creates the parameters, and InitFunction,
        /// which reads their values back by the same names; the field parameters also name IN_TABLE
        /// as the table their field choices come from.
        /// </summary>
        public const string IN_TABLE = "Dataset";
        public const string IN_CLUSTER_CODE_FIELD_NAME = "InputClusterCodeFieldName";
        public const string IN_CUSTOMER_COUNT_FIELD_NAME = "InputCustomerCountFieldName";
        public const string IN_VOLUME_INFO_FIELD_NAME = "InputVolumeInfoFieldName";
        public const string IN_PROFILE_FOLDER = "ProfileFolder";
        public const string IN_PROFILE_COMMENTS = "InputProfileComments";

        #endregion

        #region Properties

        /// <summary>
        /// As instance field initializers these lookups run for every new instance rather than once
        /// per process.
        /// </summary>
        private string GPNAME_DESCRIPTION = RMW.GetStr("IDS_CREATE_PROFILE_BY_IMPORT",
            typeof(GPCreateSegProfileByImportFromTable));

        private string GPNAME_DISPLAYNAME = RMW.GetStr("IDS_CREATE_PROFILE_BY_IMPORT2",
            typeof(GPCreateSegProfileByImportFromTable));

        #endregion

        #region Fields

        /// <summary>
        /// Localized captions and messages, filled in the constructor so they follow the language
        /// current when the object is created.
        /// </summary>
        private string CAPT_SEG_PROFILE;
        private string CAPT_SEG_PROFILE_COMMENTS;
        private string CAPT_VOLUME_INFO_FIELD;

        private string ERR_BA9_NOT_LOADED;
        private string ERR_NULL_GPVALUE;
        private string ERR_DATASET_IS_NOT_TABLE;
        private string ERR_UNKNOWN_PARAMETER_TYPE;
        private string ERR_UNKNOWN;
        private string ERR_BA9_CANT_GET_REPOSITORY;

        private string ERR_DOMCODE_FIELD_NOT_FOUND;
        private string ERR_MAIN_LAYER_NOT_SET;
        private string ERR_DOMCODE_FIELD_NOT_INTEGER;
        private string ERR_EMPTY_PARAMETER_FAILURE;
        private string ERR_IN_TABLE_NOT_SET;
        private string ERR_VOLINFO_FIELD_NOT_FOUND_IN_TABLE;
        private string ERR_VOLUME_INFO_FIELD_NOT_NUMERIC;
        private string ERR_EMPTY_MAIN_LAYER;
        private string ERR_CANT_CREATE_SEG_PROFILE_ITEM;
        private string ERR_NULL_INTERSECT_CUST_LAYER_AND_MAIN_LAYER;
        private string ERR_CANT_GET_GEOCODER_PARAMS;
        private string ERR_CANNOT_GEOCODE;
        private string ERR_DOMCODE_FIELD_NOT_SPECIFIED;
        private string ERR_CANT_INIT_GEOCODER;
        private string MSG_PARAMETER_VALID;
        private string MSG_WRITE_TO_SEG_PROFILE;
        private string MSG_CALC_SEG_PROFILE;
        #endregion

        #region Private members

        /// <summary>
        /// State handed from InitFunction to ExecuteFunction: the input table and, for each chosen
        /// field, its name, its index in m_inTable and its type, which the numeric conversion
        /// helpers need to read row values.
        /// </summary>
        private ITable m_inTable;
        private string m_clusterCodeFieldName;
        private int m_clusterCodeFieldIndex;
        private esriFieldType m_clusterCodeFieldType;
        private string m_customersCountFieldName;
        private int m_customersCountFieldIndex;
        private esriFieldType m_customersCountFieldType;
        private string m_volumeInfoFieldName;
        /// <summary>
        /// -1 when no volume field was chosen; ExecuteFunction then uses customer counts as volumes
        /// and marks the profile as not volumetric.
        /// </summary>
        private int m_volumeInfoFieldIndex;
        private esriFieldType m_volumeInfoFieldType;
        private string m_profileFolder;
        /// <summary>
        /// Default output folder computed in ParameterInfo and passed to the folder check in
        /// Validate.
        /// </summary>
        private string m_profileFolderDefault;
        private string m_profileComments;
        /// <summary>
        /// Set in InitFunction; ExecuteFunction takes cluster IDs and names from it for each code.
        /// </summary>
        private SegmentationTask m_SegmentationTask;

        #endregion

        #region Init & properties
        /// <summary>
        /// Loads the localized strings and sets the identity the base class reports for the tool:
        /// name, display name, category, description, function factory, metadata file and help
        /// context.
        /// </summary>
        public GPCreateSegProfileByImportFromTable()
        {
            SegUtils.GetSegmentationTask();

            // BAGPFunctions are loaded in each BA process only once and 
            // once only its static constructor is executed 
            // before the first call (usually the creation of the object).  
            // If properties for localization were initialized in constructor  
            // then they would be initialized (fixed) for whole BA process, even
            // if current language is changed later.

            CAPT_SEG_PROFILE = RMW.GetStr("IDS_CAPT_CCT_GPFUNC_SEG_PROFILE", this);
            CAPT_SEG_PROFILE_COMMENTS = RMW.GetStr("IDS_CAPT_CCT_GPFUNC_SEG_PROFILE_COMMTS", this);
            CAPT_VOLUME_INFO_FIELD = RMW.GetStr("IDS_CAPT_CCT_GPFUNC_VOLUME_INFO_FIELD", this);

            ERR_BA9_NOT_LOADED = RMW.GetStr("IDS_ERR_BA9_NOT_LOADED", this);
            ERR_NULL_GPVALUE = RMW.GetStr("IDS_ERR_NULL_GPVALUE", this);
            ERR_DATASET_IS_NOT_TABLE = RMW.GetStr("IDS_ERR_DATASET_IS_NOT_TABLE", this);
            ERR_UNKNOWN_PARAMETER_TYPE = RMW.GetStr("IDS_ERR_UNKNOWN_PARAMETER_TYPE", this);
            ERR_UNKNOWN = RMW.GetStr("IDS_ERR_UNKNOWN", this);
            ERR_BA9_CANT_GET_REPOSITORY = RMW.GetStr("IDS_ERR_BA9_CANT_GET_REPOSITORY", this);
            ERR_CANT_GET_GEOCODER_PARAMS = RMW.GetStr("IDS_ERR_CANT_GET_GEOCODER_PARAMS", this);
            ERR_DOMCODE_FIELD_NOT_FOUND = RMW.GetStr("IDS_ERR_DOMCODE_FIELD_NOT_FOUND", this);
            ERR_MAIN_LAYER_NOT_SET = RMW.GetStr("IDS_ERR_MAIN_LAYER_NOT_SET", this);
            ERR_DOMCODE_FIELD_NOT_FOUND = RMW.GetStr("IDS_ERR_DOMCODE_FIELD_NOT_FOUND", this);
            ERR_DOMCODE_FIELD_NOT_INTEGER = RMW.GetStr("IDS_ERR_DOMCODE_FIELD_NOT_INTEGER", this);
            ERR_EMPTY_PARAMETER_FAILURE = RMW.GetStr("IDS_ERR_EMPTY_PARAMETER_FAILURE", this);
            ERR_IN_TABLE_NOT_SET = RMW.GetStr("IDS_ERR_IN_TABLE_NOT_SET", this);
            ERR_VOLINFO_FIELD_NOT_FOUND_IN_TABLE = RMW.GetStr("IDS_ERR_VOLINFO_FIELD_NOT_FOUND_IN_TABLE", this);
            ERR_VOLUME_INFO_FIELD_NOT_NUMERIC = RMW.GetStr("IDS_ERR_VOLUME_INFO_FIELD_NOT_NUMERIC", this);
            ERR_EMPTY_MAIN_LAYER = RMW.GetStr("IDS_ERR_EMPTY_MAIN_LAYER", this);
            ERR_CANT_CREATE_SEG_PROFILE_ITEM = RMW.GetStr("IDS_ERR_CANT_CREATE_SEG_PROFILE_ITEM", this);
            ERR_NULL_INTERSECT_CUST_LAYER_AND_MAIN_LAYER = RMW.GetStr("IDS_ERR_NULL_INTERSECT_CUST_LAYER_AND_MAIN_LAYER", this);

            ERR_CANNOT_GEOCODE = RMW.GetStr("IDS_ERR_CANNOT_GEOCODE", this);
            ERR_DOMCODE_FIELD_NOT_SPECIFIED = RMW.GetStr("IDS_ERR_DOMCODE_FIELD_NOT_SPECIFIED", this);
            ERR_CANT_INIT_GEOCODER = RMW.GetStr("IDS_ERR_CANT_INIT_GEOCODER", this);
            MSG_PARAMETER_VALID = RMW.GetStr("IDS_MSG_PARAMETER_VALID", this);
            MSG_WRITE_TO_SEG_PROFILE = RMW.GetStr("IDS_MSG_WRITE_TO_SEG_PROFILE", this);
            MSG_CALC_SEG_PROFILE = RMW.GetStr("IDS_MSG_CALC_SEG_PROFILE", this);

            // m_name stays the fixed CreateProfileByImportFromTable, while display name and
            // description come from the localized lookups made for this instance.
            m_name = GPNAME_NAME;
            m_displayName = GPNAME_DISPLAYNAME;
            m_category = GPNAME_CATEGORY;
            m_description = GPNAME_DESCRIPTION;
            m_funcFactory = FunctionFactoryClass.Instance;
            m_metadataFile = "CreateProfileByImportFromTable_ba.xml";
            m_helpContext = 15060007;
        }

        #endregion

        #region GP Function

        #region ParameterInfo
        /// <summary>
        /// Rebuilds the parameter list on every read: input table, cluster code field, customer
        /// count field, optional volume field, output folder and optional comments.
        /// </summary>
        public override ESRI.ArcGIS.esriSystem.IArray ParameterInfo
        {
            get
            {
                try
                {
                    // Clearing first keeps repeated reads of this property from adding the same
                    // parameters twice.
                    m_paramsSupport.Clear();
                    // 0 (In)
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputParam(IN_TABLE,
                        RMW.GetStr("IDS_IMPORT", this),
                        new DETableTypeClass(), ""));
                    // 1 (In)
                    IGPFieldDomain fd = new GPFieldDomainClass();
                    // The cluster code field accepts numeric and string types because
                    // ExecuteFunction converts every code to text before matching it.
                    fd.AddType(esriFieldType.esriFieldTypeSmallInteger);
                    fd.AddType(esriFieldType.esriFieldTypeInteger);
                    fd.AddType(esriFieldType.esriFieldTypeSingle);
                    fd.AddType(esriFieldType.esriFieldTypeDouble);
                    fd.AddType(esriFieldType.esriFieldTypeString);
                    IGPParameterEdit ipc = m_paramsSupport.CreateInputFieldParam(IN_CLUSTER_CODE_FIELD_NAME,
                        RMW.GetStr("IDS_SEGMENTATION_ID", this), IN_TABLE, fd);
                    m_paramsSupport.AddParameter(ipc);
                    // 2 (In)
                    fd = new GPFieldDomainClass();
                    // Customer counts must come from a numeric field; string is left out of this
                    // domain.
                    fd.AddType(esriFieldType.esriFieldTypeSmallInteger);
                    fd.AddType(esriFieldType.esriFieldTypeInteger);
                    fd.AddType(esriFieldType.esriFieldTypeSingle);
                    fd.AddType(esriFieldType.esriFieldTypeDouble);
                    IGPParameterEdit cc = m_paramsSupport.CreateInputFieldParam(IN_CUSTOMER_COUNT_FIELD_NAME,
                        RMW.GetStr("IDS_CUSTOMER_COUNT", this), IN_TABLE, fd);
                    m_paramsSupport.AddParameter(cc);
                    // 2.5 (In)
                    fd = new GPFieldDomainClass();
                    fd.AddType(esriFieldType.esriFieldTypeSmallInteger);
                    fd.AddType(esriFieldType.esriFieldTypeInteger);
                    fd.AddType(esriFieldType.esriFieldTypeSingle);
                    fd.AddType(esriFieldType.esriFieldTypeDouble);
                    IGPParameterEdit vif = m_paramsSupport.CreateInputFieldParam(IN_VOLUME_INFO_FIELD_NAME,
                        RMW.GetStr("IDS_CAPT_CCT_GPFUNC_VOLUME_INFO_FIELD", this), IN_TABLE, fd);
                    // Marked optional; with no volume field the profile uses customer counts as
                    // volumes.
                    vif.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(vif);

                    // 3 (Out)
                    m_profileFolderDefault = IOUtilities.GetFreeFilename(
                        SegProfileUtilities.GetSegProfilesFolderPath(), "Profile");
                    // The default is a free file name based on "Profile" inside the segmentation
                    // profiles folder, recomputed on each read so the proposed folder is not one
                    // already taken.
                    IGPParameterEdit pf = m_paramsSupport.CreateOutputParam(IN_PROFILE_FOLDER,
                        RMW.GetStr("IDS_CAPT_CCT_GPFUNC_SEG_PROFILE", this),
                        new DEFolderTypeClass(),
                        m_profileFolderDefault);
                    m_paramsSupport.AddParameter(pf);

                    // 4 (In optional)
                    IGPParameterEdit pc = m_paramsSupport.CreateInputStringParam(IN_PROFILE_COMMENTS,
                        RMW.GetStr("IDS_CAPT_CCT_GPFUNC_SEG_PROFILE_COMMTS", this), "");
                    pc.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(pc);

                    m_paramsSupport.RearrangeParameters();
                }
                catch (Exception e)
                {
                    // On failure the error is shown in a dialog and the parameters added so far
                    // are still returned.
                    MsgUtilities.ShowErrorDlg(e);
                }
                return m_paramsSupport.Parameters;
            }
        }
        #endregion

        #region Validate
        /// <summary>
        /// Runs the base validation of all parameters, then checks the output folder against the
        /// current default.
        /// </summary>
        public override IGPMessages Validate(
            ESRI.ArcGIS.esriSystem.IArray paramvalues,
            bool updateValues,
            IGPEnvironmentManager envMgr)
        {
            try
            {
                // This will check all parameters
                base.Validate(paramvalues, updateValues, envMgr);

                // Uses the default computed in ParameterInfo, so ParameterInfo must have been read
                // before Validate.
                m_paramsSupport.TestDirectoryParam(IN_PROFILE_FOLDER, m_profileFolderDefault, true);
            }
            catch (Exception e)
            {
                // Exceptions are shown rather than rethrown, so the messages gathered up to that
                // point are still returned.
                MsgUtilities.ShowErrorDlg(e);
            }
            return m_paramsSupport.ParamMessages;
        }
        #endregion
        #region InitFunction

        /// <summary>
        /// Returns false with an error message when the table has no rows, which stops the run
        /// before ExecuteFunction; otherwise fills the field state ExecuteFunction reads.
        /// </summary>
        protected override bool InitFunction(IGPMessages messages)
        {
            m_inTable = m_paramsSupport.DecodeTable(IN_TABLE);
            // FindField in ArcObjects returns -1 for a name it cannot find; the index found here
            // is the one ExecuteFunction reads values by.
            m_clusterCodeFieldName = m_paramsSupport.GetField(IN_CLUSTER_CODE_FIELD_NAME).Name;
            // Find Index of InputClusterCodeFieldName field in the table
            m_clusterCodeFieldIndex = m_inTable.FindField(m_clusterCodeFieldName);
            // Find Field Type of InputClusterCodeFieldName field in the table
            m_clusterCodeFieldType = m_inTable.Fields.get_Field(m_clusterCodeFieldIndex).Type;

            m_customersCountFieldName = m_paramsSupport.GetField(IN_CUSTOMER_COUNT_FIELD_NAME).Name;
            // Find Index of InputCustomerCountFieldName field in the table
            m_customersCountFieldIndex = m_inTable.FindField(m_customersCountFieldName);
            // Find Field Type of InputCustomerCountFieldName field in the table
            m_customersCountFieldType = m_inTable.Fields.get_Field(m_customersCountFieldIndex).Type;

            // Only the volume field is checked for a -1 index before its type is read, since it
            // may be left empty.
            m_volumeInfoFieldName = m_paramsSupport.GetField(IN_VOLUME_INFO_FIELD_NAME).Name;
            // Find Index of InputVolumInfoFieldName field in the table
            m_volumeInfoFieldIndex = m_inTable.FindField(m_volumeInfoFieldName);
            // Find Field Type of InputVolumInfoFieldName field in the table
            // Note: Volume info field can be omitted
            if (m_volumeInfoFieldIndex >= 0)
                m_volumeInfoFieldType = m_inTable.Fields.get_Field(m_volumeInfoFieldIndex).Type;

            m_profileFolder = m_paramsSupport.GetGPValueAsText(IN_PROFILE_FOLDER);
            m_profileComments = m_paramsSupport.GetStringValue(IN_PROFILE_COMMENTS);

            // Message code 80186 is reported when the table has no rows.
            if (!SegProfileUtilities.IsTableNotEmpty(m_inTable))
            {
                MessageManager.AddMessage(esriGPMessageType.esriGPMessageTypeError,
                        80186, messages);
                return false;
            }

            var currentDataset = DatasetUtilities.CurrentDataset;
            // The task with ID "Segmentation" in the current dataset supplies the cluster
            // information used later.
            m_SegmentationTask = new SegmentationTask(currentDataset.Tasks.FindTaskByID("Segmentation"));

            if (m_SegmentationTask == null)
            {
                MessageManager.AddMessage(esriGPMessageType.esriGPMessageTypeError,
                        80187, messages);
                return false;
            }


            return true;
        }
        #endregion

        #region ExecuteFunction

        /// <summary>
        /// Reads every row once, keeps the count and volume of the first row for each known cluster
        /// code, computes weights, builds one cluster record per code and serializes the profile
        /// into m_profileFolder.
        /// </summary>
        protected override void ExecuteFunction(IGPMessages messages)
        {
            // Declared outside the try so the finally block can release the cursor even when the
            // loop throws or is cancelled.
            ICursor searchRes = null;
            ProgressorUtilities.SetMessage(m_trackCancel,
                RMW.GetStr("IDS_PROCESSING_INPUT_TABLE", this));

            try
            {
                BAInterfaces.IBA9PropertySet props = 
                    BAPropertiesUtilities.GetCurrentDatasetProperties();
                props.GetProperty("SegmentationDataLayer");

                var currentDataset = DatasetUtilities.CurrentDataset;
                // The list of cluster codes comes from this task, while names and IDs later come
                // from m_SegmentationTask.
                SegmentationTask segmentationTask = new SegmentationTask(currentDataset.Tasks.FindTaskByID("Segmentation"));

                //test for unique codes
                string[] codes = segmentationTask.GetClusters();

                // All three arrays are indexed by a code's position in codes; clusters that no row
                // matches keep 0.
                double[] myCounts = new double[codes.Length];
                double[] myVolumes = new double[codes.Length];
                double[] myWeights1 = new double[codes.Length];


                for (int i = 0; i < codes.Length; i++)
                {
                    myCounts[0] = 0; myVolumes[0] = 0; myWeights1[0] = 0;
                }

                // Maps each code to its array index; after a row is used its entry is overwritten
                // with -1, so the same map also records which codes were filled.
                Hashtable segs=new Hashtable(codes.Length );
                for (int i = 0; i < codes.Length; i++)
                {                  
                    // A code listed twice by the task aborts the run with error 80199, since two
                    // array slots could not share one key.
                    if (segs.Contains(codes[i]))
                    {
                        throw new BAGPException(80199);
                    }
                    else
                    {
                        segs.Add(codes[i],i);
                    }
                }

                // recordsIgnored counts extra rows for a code already filled; unknownIgnored
                // counts rows whose code is not a known cluster.
                int recordsIgnored = 0;
                int unknownIgnored = 0;

                // Only the cluster, count and optional volume columns are fetched; the same filter
                // gives the row count for the progress range.
                IQueryFilter filter = new QueryFilterClass();
                filter.SubFields = m_clusterCodeFieldName;
                filter.AddField(m_customersCountFieldName);
                if (m_volumeInfoFieldIndex >= 0)
                    filter.AddField(m_volumeInfoFieldName);
                int numOfRecords = m_inTable.RowCount(filter);

                ProgressorUtilities.SetMessage(m_trackCancel, MSG_CALC_SEG_PROFILE);
                // Set up the step Progressor.  
                ProgressorUtilities.SetRange(m_trackCancel, 0, numOfRecords, 1);
                // A recycling cursor reuses one row object, so each row's values are read before
                // NextRow is called.
                searchRes = m_inTable.Search(filter, true);
                filter = null; // Release reference (RCW)

                IRow iRow = (IRow)searchRes.NextRow();
                double sumVolume = 0;
                while (iRow != null)
                {
                    ProgressorUtilities.TrackCancel(m_trackCancel);
                    ProgressorUtilities.DoStep(m_trackCancel);
                    // The raw value is converted to text and normalized so that numeric and string
                    // codes can match the keys from GetClusters.
                    string clusterId = SegProfileUtilities.NormalizedSegClusternID(iRow.get_Value(m_clusterCodeFieldIndex).ToString());
                    object idx=segs[clusterId];
                    // Codes absent from the map are skipped and counted, not treated as errors.
                    if (idx==null)
                    {
                        unknownIgnored++;
                        iRow=searchRes.NextRow();
                        continue;
                    }
                    int id=(int)idx;


                    // -1 marks a code already filled by an earlier row; only the first row per
                    // code is used. Example: codes "1","2","3" and rows "2"(5), "2"(7), "9"(4)
                    // give myCounts[1]=5, recordsIgnored=1, unknownIgnored=1.
                    if (id == -1)
                    {
                        recordsIgnored++;
                        iRow=searchRes.NextRow();
                        continue;
                    }

                    // The count is converted according to the field's type.
                    var cnt = iRow.get_Value(m_customersCountFieldIndex);
                    myCounts[id] = SegProfileUtilities.GetIntFromEsriNumeric(cnt, m_customersCountFieldType);
                    // With a volume field its value is stored and summed; without one the count
                    // stands in as the volume, so the sum is then the total customer count.
                    if (m_volumeInfoFieldIndex >= 0)
                    {
                        var vol = iRow.get_Value(m_volumeInfoFieldIndex);
                        myVolumes[id] = SegProfileUtilities.GetDoubleFromEsriNumeric(vol, m_volumeInfoFieldType);
                        sumVolume += myVolumes[id];

                    }
                    else
                    {
                        myVolumes[id] = myCounts[id];
                        sumVolume += myCounts[id];
                    }

                    // mark as processed
                    segs[clusterId]=-1;
                    iRow = searchRes.NextRow();
                }

                // handle weights
                int ind = 0;
                // Each weight is the cluster's share of the summed volume. Example: volumes 30, 10
                // and 0 give a sum of 40 and weights 0.75, 0.25 and 0; a sum of 0 or less leaves
                // all weights 0.
                foreach (double s in myVolumes)
                {
                    double volume = s;
                    double QUOTIENT = 0;
                    if (sumVolume > 0)
                        QUOTIENT = volume / sumVolume;
                    myWeights1[ind] = QUOTIENT;
                    ind++;

                }
                int segIndex;
                // Looks for any code marked -1, that is, any cluster filled from the table.
                for (segIndex = 0; segIndex < codes.Length; segIndex++)
                {
                    if ((int)segs[codes[segIndex]]==-1)
                        break;
                }
                // No row matched any cluster, so the run stops with user message 80200 and nothing
                // is written.
                if (segIndex == codes.Length)
                {
                    throw new BAGPUserInfoException(80200);
                }

                // Without a volume field the two arrays already hold the same values; this makes
                // myVolumes refer to the counts array itself.
                if (m_volumeInfoFieldIndex<0)
                    myVolumes=myCounts;

                ProgressorUtilities.SetMessage(m_trackCancel, MSG_WRITE_TO_SEG_PROFILE);
                // Set up the step Progressor.  
                ProgressorUtilities.SetPosition(m_trackCancel, 0);

                // One record per cluster code in the task's order, including codes with no rows,
                // whose count, volume and weight stay 0.
                ArrayList clusters = new ArrayList();
                for (int i = 0; i < codes.Length; i++)
                {
                    var cluster = m_SegmentationTask.GetClusterInfo(codes[i]);
                    ProfileDataClass.ClusterDataClass cdc = new ProfileDataClass.ClusterDataClass();
                    cdc.ID = cluster.ClusterID;
                    cdc.Name = cluster.ClusterName;
                    // Counts are held as doubles and truncated to long here.
                    cdc.Count = (long)myCounts[i];
                    cdc.VolumeInfo = myVolumes[i];
                    cdc.Weight = myWeights1[i];
                    clusters.Add(cdc);
                }

                // A folder created here is also added to the outputs; an existing folder is reused
                // without being added.
                if (!System.IO.Directory.Exists(m_profileFolder))
                {
                    // If the directory doesn't exist then create it.
                    System.IO.Directory.CreateDirectory(m_profileFolder);
                    // add the output folder to the GP output list
                    m_outputItems.Add(m_profileFolder);
                }

                // HasVolumetricData is false exactly when no volume field was found, the same test
                // that decides volumes above.
                SegProfileMetadataClass segProfileMetadata = new SegProfileMetadataClass(SegmentationTask.SegmentationSystem);
                segProfileMetadata.Comments = m_profileComments;
                segProfileMetadata.ProfileData.Clusters = clusters;
                segProfileMetadata.ProfileData.HasVolumetricData = !(m_volumeInfoFieldIndex == -1);

                // The items Serialize returns for the written profile are added to the function's
                // outputs.
                m_outputItems.AddRange(SegProfileUtilities.Serialize(
                    segProfileMetadata, m_profileFolder));

                // Both kinds of skipped rows are reported in one warning 80201, with a line and
                // count for each kind that occurred.
                if (recordsIgnored > 0 || unknownIgnored > 0)
                {
                    string info = "";
                    if (recordsIgnored > 0)
                        info += "\n" + RMW.GetStr("IDS_SOME_SEGMENTS_RECORDS", this) +
                            RMW.GetStr("IDS_THESE_RECORDS_WERE", this) +
                            RMW.GetStr("IDS_IGNORED_RECORDS", this) + recordsIgnored;
                    if (unknownIgnored > 0)
                        info += "\n" + RMW.GetStr("IDS_SOME_SEGMENTS_RECORDS2", this) +
                            RMW.GetStr("IDS__THESE_RECORDS_WERE", this) +
                            RMW.GetStr("IDS__IGNORED_RECORDS", this) + unknownIgnored;
                    MessageManager.AddMessage1Args(esriGPMessageType.esriGPMessageTypeWarning,
                        80201, info, messages);
                }
            }
            finally
            {
                // Flush progress bar and reset. Flush progress reporting, 
                // preventing any messages on the progress dialog from lingering after process has finished. 
                ProgressorUtilities.CompleteProgressor(m_trackCancel);

                // The cursor is a COM object; releasing it here frees it without waiting for the
                // garbage collector.
                if (searchRes != null)
                {
                    if (Marshal.IsComObject(searchRes)) Marshal.ReleaseComObject(searchRes);
                    searchRes = null;
                }

                // Forces a collection so other COM wrappers created during the run, such as rows
                // from the cursor, are finalized now.
                GC.Collect();
            }
        }
        #endregion

        #endregion

    }
}
