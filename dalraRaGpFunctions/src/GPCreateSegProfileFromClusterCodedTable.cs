/*
 * Builds a segmentation profile from a table in which each row carries a cluster code and,
 * optionally, a numeric volume. It counts rows and sums volume per cluster of the current
 * segmentation task, then turns each cluster's share of the total into a percentage weight. The
 * profile metadata is written to an output folder, and the files produced are reported as outputs.
 * ParameterInfo declares the parameters and Validate checks the folder. InitFunction decodes the
 * inputs, configures a business object and opens a table cursor that ExecuteFunction later
 * consumes and releases. CleanUpFunction releases whatever COM objects are still held.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Reflection;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.DataSourcesGDB;
using dalraRa.Common;

namespace dalraRa.GpFunctions
{
    /// <summary>
    /// The fixed Guid and ProgId give the class a stable COM identity under which the geoprocessing
    /// framework creates it.
    /// </summary>
    [Guid("2CADFF61-37A5-424e-8F64-D636DD6DC700")]
    [ProgId("dalraRa.BA9Segmentation.GPCreateSegProfileFromClusterCodedTable")]
    public class GPCreateSegProfileFromClusterCodedTable : BaseSegmentationGPFunction
	{
        /// <summary>
        /// Parameter names: ParameterInfo registers them, and InitFunction and Validate look the
        /// values up by these same keys.
        /// </summary>
        public const string IN_DATASET = "Dataset";
        public const string IN_CLUSTER_CODE_FIELD_NAME = "ClusterCodeFieldName";
        public const string IN_VOLUME_INFO_FIELD_NAME = "InputVolumeInfoFieldName";
        public const string IN_PROFILE_FOLDER = "ProfileFolder";
        public const string IN_PROFILE_COMMENTS = "InputProfileComments";

        private const string GPNAME_CATEGORY = "Segmentation Profiles";
        private const string GPNAME_NAME = "CreateSegProfileFromSegmentationCodedTable";
		//---------------------------------------------------------

        private BACommonInterfacesLib.IBABusinessObject m_func;

        /// <summary>
        /// Localized captions and messages, all loaded from resources in the constructor so that
        /// later code only reads fields.
        /// </summary>
        private string GPNAME_DISPLAYNAME;
        private string GPNAME_DESCRIPTION;
        private string CAPT_INPUT_DATASET;
        private string CAPT_CLUSTER_CODE_FIELD;
        private string CAPT_VOLUME_INFO_FIELD;
        private string CAPT_SEG_PROFILE;
        private string CAPT_SEG_PROFILE_COMMENTS;

        private string ERR_NULL_GPVALUE;
        private string ERR_IN_TABLE_NOT_SET;
        private string ERR_DATASET_IS_NOT_TABLE;
        private string ERR_EMPTY_PARAMETER_FAILURE;
        private string ERR_UNKNOWN_PARAMETER_TYPE;
        private string ERR_BA9_NOT_LOADED;
        private string ERR_VOLUME_INFO_FIELD_NOT_FOUND;
        private string ERR_VOLUME_INFO_FIELD_NOT_NUMERIC;
        private string ERR_CLUSTER_CODE_FIELD_NOT_FOUND;
        private string ERR_CLUSTER_CODE_FIELD_NOT_INTEGER;
        private string ERR_CANT_CREATE_SEG_PROFILE_ITEM;
        private string ERR_UNKNOWN;

        private string MSG_CREATE_NEW_SEG_PROFILE_ITEM;
        private string MSG_CALC_SEG_PROFILE;
        private string MSG_WRITE_TO_SEG_PROFILE;
        private string MSG_PARAMETER_VALID;

		private ITable m_DatasetAttributeTable;
        /// <summary>
        /// Total row count, read in InitFunction; it rejects an empty table and sets the progressor
        /// range in ExecuteFunction.
        /// </summary>
        private int m_nRowCount = 0;
		/// <summary>
		/// Opened in InitFunction and walked once in ExecuteFunction, which releases it and sets it
		/// to null in its finally block.
		/// </summary>
		private ICursor m_tableCursor = null;

        /// <summary>
        /// Column positions from ITable.FindField, which is -1 when the name is absent; a volume
        /// index of -1 switches ExecuteFunction to count-based weights.
        /// </summary>
        private int m_iClusterCodeFieldIndex;
        private int m_iVolumeInfoFieldIndex;
        private string m_volumeInfoFieldName;
        private string m_clusterCodeFieldName;

        // Output
        private SegProfileMetadataClass m_profileMetadata;
        private string m_profileFolder;
        private string m_profileFolderDefault;
        private string m_profileComments;

        /// <summary>
        /// Calls SegUtils.GetSegmentationTask before anything else, then loads every localized
        /// string and fills the base-class descriptors (name, category, metadata file and help
        /// context).
        /// </summary>
        public GPCreateSegProfileFromClusterCodedTable()
		{
            SegUtils.GetSegmentationTask();

            GPNAME_DISPLAYNAME = RMW.GetStr("IDS_CAPT_CCT_GPFUNC_DISPAYNAME", this);
            GPNAME_DESCRIPTION = RMW.GetStr("IDS_CAPT_CCT_GPFUNC_DESCRIPTION", this);
            CAPT_INPUT_DATASET = RMW.GetStr("IDS_CAPT_CCT_GPFUNC_INPUT_DATASET", this);
            CAPT_CLUSTER_CODE_FIELD = RMW.GetStr("IDS_CAPT_CCT_GPFUNC_CLUSTER_CODE_FIELD", this);
            CAPT_VOLUME_INFO_FIELD = RMW.GetStr("IDS_CAPT_CCT_GPFUNC_VOLUME_INFO_FIELD", this);
            CAPT_SEG_PROFILE = RMW.GetStr("IDS_CAPT_CCT_GPFUNC_SEG_PROFILE", this);
            CAPT_SEG_PROFILE_COMMENTS = RMW.GetStr("IDS_CAPT_CCT_GPFUNC_SEG_PROFILE_COMMTS", this);

            ERR_IN_TABLE_NOT_SET = RMW.GetStr("IDS_ERR_IN_TABLE_NOT_SET", this);
            ERR_NULL_GPVALUE = RMW.GetStr("IDS_ERR_NULL_GPVALUE", this);
            ERR_DATASET_IS_NOT_TABLE = RMW.GetStr("IDS_ERR_DATASET_IS_NOT_TABLE", this);
            ERR_EMPTY_PARAMETER_FAILURE = RMW.GetStr("IDS_ERR_EMPTY_PARAMETER_FAILURE", this);
            ERR_UNKNOWN_PARAMETER_TYPE = RMW.GetStr("IDS_ERR_UNKNOWN_PARAMETER_TYPE", this);
            ERR_BA9_NOT_LOADED = RMW.GetStr("IDS_ERR_BA9_NOT_LOADED", this);
            ERR_VOLUME_INFO_FIELD_NOT_NUMERIC = RMW.GetStr("IDS_ERR_VOLUME_INFO_FIELD_NOT_NUMERIC", this);
            ERR_VOLUME_INFO_FIELD_NOT_FOUND = RMW.GetStr("IDS_ERR_VOLUME_INFO_FIELD_NOT_FOUND", this);
            ERR_CLUSTER_CODE_FIELD_NOT_FOUND = RMW.GetStr("IDS_ERR_CLUSTER_CODE_FIELD_NOT_FOUND", this);
            ERR_CLUSTER_CODE_FIELD_NOT_INTEGER = RMW.GetStr("IDS_ERR_CLUSTER_CODE_FIELD_NOT_INTEGER", this);
            ERR_CANT_CREATE_SEG_PROFILE_ITEM = RMW.GetStr("IDS_ERR_CANT_CREATE_SEG_PROFILE_ITEM", this);
            ERR_UNKNOWN = RMW.GetStr("IDS_ERR_UNKNOWN", this);

            MSG_CREATE_NEW_SEG_PROFILE_ITEM = RMW.GetStr("IDS_MSG_CREATE_NEW_SEG_PROFILE_ITEM", this);
            MSG_CALC_SEG_PROFILE = RMW.GetStr("IDS_MSG_CALC_SEG_PROFILE", this);
            MSG_WRITE_TO_SEG_PROFILE = RMW.GetStr("IDS_MSG_WRITE_TO_SEG_PROFILE", this);
            MSG_PARAMETER_VALID = RMW.GetStr("IDS_MSG_PARAMETER_VALID", this);

            m_name = GPNAME_NAME;
            m_displayName = GPNAME_DISPLAYNAME;
            m_category = GPNAME_CATEGORY;
            m_description = GPNAME_DESCRIPTION;
            m_funcFactory = FunctionFactory.FunctionFactoryClass.Instance;
			m_metadataFile = "CreateSegProfileFromClusterCodedTable_ba.xml";
            m_helpContext = 15060005;
		}

        #region override / interface IGPFunction
        /// <summary>
        /// Rebuilds the whole parameter list on every read, because Clear runs first; an exception
        /// is shown in a dialog and the partial list is still returned.
        /// </summary>
        public override IArray ParameterInfo
        {
            get
            {
                try
                {
                    m_paramsSupport.Clear();

                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputParam(IN_DATASET, RMW.GetStr("IDS_CAPT_IN_GEOCODE_TABLE", this), new DETableTypeClass(), ""));

                    // The cluster code field also accepts strings, because ExecuteFunction reads
                    // the value through ToString and normalizes it before lookup.
                    IGPFieldDomain fieldDomain = new GPFieldDomainClass();
                    fieldDomain.AddType(esriFieldType.esriFieldTypeSmallInteger);
                    fieldDomain.AddType(esriFieldType.esriFieldTypeInteger);
                    fieldDomain.AddType(esriFieldType.esriFieldTypeSingle);
                    fieldDomain.AddType(esriFieldType.esriFieldTypeDouble);
                    fieldDomain.AddType(esriFieldType.esriFieldTypeString);
                    IGPParameterEdit param = m_paramsSupport.CreateInputFieldParam(IN_CLUSTER_CODE_FIELD_NAME, RMW.GetStr("IDS_SEGMENTATION_ID", this), IN_DATASET, fieldDomain);
                    m_paramsSupport.AddParameter(param);

                    fieldDomain = new GPFieldDomainClass();
                    fieldDomain.AddType(esriFieldType.esriFieldTypeSmallInteger);
                    fieldDomain.AddType(esriFieldType.esriFieldTypeInteger);
                    fieldDomain.AddType(esriFieldType.esriFieldTypeSingle);
                    fieldDomain.AddType(esriFieldType.esriFieldTypeDouble);

                    param = m_paramsSupport.CreateInputFieldParam(IN_VOLUME_INFO_FIELD_NAME, RMW.GetStr("IDS_CAPT_CCT_GPFUNC_VOLUME_INFO_FIELD", this), IN_DATASET, fieldDomain);
                    param.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(param);

                    // Default segmentation profile 'project' name.
                    m_profileFolderDefault = IOUtilities.GetFreeFilename(SegProfileUtilities.GetSegProfilesFolderPath(), "Profile");

                    // The default output folder is a free name under the profiles folder, computed
                    // afresh each time the parameter list is built.
                    param = m_paramsSupport.CreateOutputParam(IN_PROFILE_FOLDER, RMW.GetStr("IDS_CAPT_CCT_GPFUNC_SEG_PROFILE", this), new DEFolderTypeClass(), m_profileFolderDefault);
                    m_paramsSupport.AddParameter(param);

                    param = m_paramsSupport.CreateInputStringParam(IN_PROFILE_COMMENTS, RMW.GetStr("IDS_CAPT_CCT_GPFUNC_SEG_PROFILE_COMMTS", this), "");
                    param.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(param);

                    m_paramsSupport.RearrangeParameters();
                }
                catch (Exception e)
                {
                    MsgUtilities.ShowErrorDlg(e);
                }

                return m_paramsSupport.Parameters;
            }
        }

        /// <summary>
        /// Runs base validation first and then checks the output folder against
        /// m_profileFolderDefault, a field that only ParameterInfo sets.
        /// </summary>
        public override IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            try
            {
                base.Validate(paramvalues, updateValues, envMgr);

                m_paramsSupport.TestDirectoryParam(IN_PROFILE_FOLDER, m_profileFolderDefault, true);
            }
            catch (Exception e)
            {
                MsgUtilities.ShowErrorDlg(e);
            }

            return m_paramsSupport.ParamMessages;
        }
		#endregion

        protected override bool InitFunction(IGPMessages messages)
		{
            bool bSuccess = false;

			// Assignment inside the condition: bSuccess keeps the base result, so a base failure
			// returns false before any table is decoded.
			if ((bSuccess = base.InitFunction(messages)) == false)
			{
				return(bSuccess);
			}

            // Creates a new business object on each initialization; the code below fills its
            // table, ID field and volume field, and ExecuteFunction adds the segmentation task
            // before calling Start.
            m_func = new BABusinessObjectsLib.SegProfileFromTableClass();

            m_DatasetAttributeTable = m_paramsSupport.DecodeTable(IN_DATASET);
            m_clusterCodeFieldName = m_paramsSupport.GetField(IN_CLUSTER_CODE_FIELD_NAME).Name;
            m_iClusterCodeFieldIndex = m_DatasetAttributeTable.FindField(m_clusterCodeFieldName);
            m_volumeInfoFieldName = m_paramsSupport.GetField(IN_VOLUME_INFO_FIELD_NAME).Name;
            m_iVolumeInfoFieldIndex = m_DatasetAttributeTable.FindField(m_volumeInfoFieldName);

            m_profileFolder = m_paramsSupport.GetGPValueAsText(IN_PROFILE_FOLDER);
            m_profileComments = m_paramsSupport.GetStringValue(IN_PROFILE_COMMENTS);

            ((BACommonInterfacesLib.ISegProfileFromTableParameters)m_func).Table = m_DatasetAttributeTable;
            // The volume field goes to the business object only when the table has it; CountField
            // is always set to an empty string.
            if (m_iVolumeInfoFieldIndex >= 0)
                ((BACommonInterfacesLib.ISegProfileFromTableParameters)m_func).VolumeField = m_volumeInfoFieldName;
            ((BACommonInterfacesLib.ISegProfileFromTableParameters)m_func).IDField = m_clusterCodeFieldName;
            ((BACommonInterfacesLib.ISegProfileFromTableParameters)m_func).CountField = "";

            try
			{
				// The cursor is created as a recycling cursor, so the same row object may be
				// reused; ExecuteFunction reads each value straight away and keeps no row.
				m_nRowCount = m_DatasetAttributeTable.RowCount(new QueryFilterClass());
				m_tableCursor = m_DatasetAttributeTable.Search(new QueryFilterClass(), true);

                // An empty table throws here, and the catch below wraps it, like any other failure
                // in this block, in BAGPException 80004 with the display name.
                if (m_nRowCount == 0)
                    throw new BAGPException(80186);
            }
			catch(Exception e)
			{
                throw new BAGPException(80004, e, DisplayName);
			}

			return(bSuccess);
		}

        /// <summary>
        /// Tallies every cursor row by cluster, computes weights, serializes the profile and starts
        /// the business object. Any exception is passed to LogException rather than rethrown, and
        /// the finally block always completes the progressor and frees the cursor.
        /// </summary>
        protected override void ExecuteFunction(IGPMessages messages)
        {
            try
            {
                base.ExecuteFunction(messages);

                ProgressorUtilities.SetMessage(m_trackCancel, MSG_CREATE_NEW_SEG_PROFILE_ITEM);

                // Initialize profile metadata.
                try
                {
                    // A failure in building the metadata or creating the folder nulls the metadata
                    // and throws BAGPException 80224, which the outer catch logs.
                    m_profileMetadata = new SegProfileMetadataClass(SegmentationTask.SegmentationSystem);
                    m_profileMetadata.Comments = m_profileComments;

                    // The folder is added to the outputs only when this run creates it; an
                    // existing folder is reused and not listed.
                    if (!System.IO.Directory.Exists(m_profileFolder))
                    {
                        System.IO.Directory.CreateDirectory(m_profileFolder);
                        m_outputItems.Add(m_profileFolder);
                    }
                }
                catch
                {
                    m_profileMetadata = null;
                    throw new BAGPException(80224);
                }

                // The rest of this code uses the DSD and DataQuery objects.

                BAInterfaces.IBA9PropertySet ps = BAPropertiesUtilities.GetCurrentDatasetProperties();
                ps.GetProperty("SegmentationDataLayer");

                BACommonInterfacesLib.IDSDataset CurrentDsd = DatasetUtilities.CurrentDataset;
                SegmentationTask segmentation = new SegmentationTask(CurrentDsd.Tasks.FindTaskByID("Segmentation"));

                BACommonInterfacesLib.IDSDataset dsd;
                BACommonInterfacesLib.IDataQuery dq;
                DatasetUtilities.GetDSDQObjects(out dsd, out dq);

                BACommonInterfacesLib.IDSTask segTask = dsd.Tasks.FindTaskByID("Segmentation");
                ((BACommonInterfacesLib.ISegProfileFromTableParameters)m_func).SegTask = segTask;

                // count, volume and the index table are all sized and ordered by this cluster
                // list, so index i always means clusters[i].
                string[] clusters = segmentation.GetClusters();
                double[] count = new double[clusters.Length];
                double[] volume = new double[clusters.Length];

                double totalVolume = 0;

                int i;
                // Maps each cluster ID to its position in the arrays; Hashtable.Add throws
                // ArgumentException if GetClusters returns a duplicate ID.
                Hashtable htClusterIndices = new Hashtable(clusters.Length);

                for (i = 0; i<clusters.Length; i++)
                {
                    count[0] = 0;
                    volume[0] = 0;
                    htClusterIndices.Add(clusters[i], i);
                }

                ProgressorUtilities.SetMessage(m_trackCancel, MSG_CALC_SEG_PROFILE);
                ProgressorUtilities.SetRange(m_trackCancel, 0, m_nRowCount, 1);

                IRow row;
                string segCode = "";
                while ((row = m_tableCursor.NextRow()) != null)
                {
                    // The cell text is normalized with NormalizedSegClusternID before lookup, so
                    // integer, float and string code columns are all matched as text.
                    segCode = SegProfileUtilities.NormalizedSegClusternID(row.get_Value(m_iClusterCodeFieldIndex).ToString());

                    try
                    {
                        object oIndex = htClusterIndices[segCode];
                        // A Hashtable indexer returns null for a missing key, so rows whose code
                        // is not a cluster of the current task are skipped without being counted.
                        if (oIndex == null)
                            continue;
                        int index = (int)oIndex;

                        count[index]++;

                        if (m_iVolumeInfoFieldIndex >= 0)
                        {
                            object valuesObject = row.get_Value(m_iVolumeInfoFieldIndex);
                            // A DBNull volume adds 0, but the row still counts toward
                            // count[index].
                            double value = Convert.IsDBNull(valuesObject) ? 0 : Convert.ToDouble(valuesObject);

                            volume[index] += value;
                        }
                    }
                    catch(NotSupportedException)
                    {
                        continue;
                    }

                    // Checks for user cancellation on each counted row, then advances the
                    // progressor by one step.
                    ProgressorUtilities.TrackCancel(m_trackCancel);
                    ProgressorUtilities.DoStep(m_trackCancel);
                }

                // Nothing to do if there are no rows that contain clusters we used.

                for (i = 0; i < clusters.Length; i++)
                {
                    // The loop stops at the first cluster that has any rows, so i equals
                    // clusters.Length only if none of the table's codes matched.
                    if (count[i] > 0)
                        break;
                }


                // Could be if same table was used from a different round.
                if (i == clusters.Length)
                {
                    // Throws a user-info exception (80225) rather than writing a profile in which
                    // every cluster is empty.
                    throw new BAGPUserInfoException(80225);
                }
                ProgressorUtilities.SetMessage(m_trackCancel, MSG_WRITE_TO_SEG_PROFILE);
                ProgressorUtilities.SetPosition(m_trackCancel, 0);

                if (m_iVolumeInfoFieldIndex < 0)
                {
                    // Without a volume field the volume array is made to refer to the count array,
                    // so weights come from row counts and VolumeInfo equals Count.
                    volume = count;
                }

                for(i=0; i<clusters.Length; i++)
                {
                    totalVolume += volume[i];
                }

                ArrayList listOfClusters = new ArrayList();

                for (i = 0; i < clusters.Length; i++)
                {
                    SegmentationTask.ClusterInfo info = segmentation.GetClusterInfo(clusters[i]);

                    ProfileDataClass.ClusterDataClass clusterData = new ProfileDataClass.ClusterDataClass();

                    clusterData.ID = info.ClusterID;
                    clusterData.Name = info.ClusterName;
                    clusterData.Count = (long) count[i];
                    clusterData.VolumeInfo = volume[i];

                    // Weight is the cluster's percentage of the total: volumes 30 and 10 give a
                    // total of 40 and weights 75 and 25. A total of 0 gives every cluster a weight
                    // of 0 instead of dividing by zero.
                    clusterData.Weight = totalVolume > 0 ? ((volume[i] / totalVolume) * 100.0) : 0;

                    listOfClusters.Add(clusterData);
                }

                m_profileMetadata.ProfileData.Clusters = listOfClusters;
                // Records whether the weights came from a real volume field or from row counts.
                m_profileMetadata.ProfileData.HasVolumetricData = (m_iVolumeInfoFieldIndex != -1);

                // Add the filenames that serialize will write to the output list.
                m_outputItems.AddRange(SegProfileUtilities.Serialize(m_profileMetadata, m_profileFolder));

                // Runs the business object configured in InitFunction, with the segmentation task
                // set above, only after the profile files are serialized.
                m_func.Start(m_trackCancel);
			}
			catch (Exception e)
			{
                LogException(e, messages);
			}
			finally
			{
                ProgressorUtilities.CompleteProgressor(m_trackCancel);
			    // The cursor is released here whether or not the run succeeded; setting it to null
			    // keeps CleanUpFunction from releasing it again.
			    if (Marshal.IsComObject(m_tableCursor)) Marshal.ReleaseComObject(m_tableCursor);
                m_tableCursor = null;

				// Forces a full garbage collection at the end of every run, successful or not.
				GC.Collect();
			}
		}

        /// <summary>
        /// Releases the table and any cursor still held, for example when ExecuteFunction never
        /// ran, and drops the profile metadata.
        /// </summary>
        protected override void CleanUpFunction()
        {
            base.CleanUpFunction();

            if (m_DatasetAttributeTable != null)
            {
                if (Marshal.IsComObject(m_DatasetAttributeTable)) Marshal.ReleaseComObject(m_DatasetAttributeTable);
                m_DatasetAttributeTable = null;
            }
            if (m_tableCursor != null)
            {
                if (Marshal.IsComObject(m_tableCursor)) Marshal.ReleaseComObject(m_tableCursor);
                m_tableCursor = null;
            }
            m_profileMetadata = null;
        }
    }
}
