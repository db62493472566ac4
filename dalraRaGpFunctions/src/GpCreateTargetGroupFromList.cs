/*
 * Saves a target group, given as an XML string, into a named folder under the target groups path.
 * Validate parses the string into the target group data, rejects empty input, drops targets that
 * have no clusters, and stores the folder name and comments in instance fields. InitFunction fills
 * each cluster's name from the segmentation task by cluster code. ExecuteFunction creates the
 * folder if needed and serializes the metadata there. The state passes between these calls only
 * through the instance fields, so ExecuteFunction writes whatever the last Validate call left in
 * them.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

using dalraRa.Common;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;

namespace dalraRa.GpFunctions 
{
	[Guid("120867F6-C7FE-4c1f-9D15-F7413AD8D373")]
	[ProgId("dalraRa.BA9Segmentation.GpCreateTargetGroupFromList")]
	public class GpCreateTargetGroupFromList: BaseSegmentationGPFunction
    {
        #region Constants

        /// <summary>
        /// Category and name used when FullName builds the function's name object.
        /// </summary>
        private const string GPNAME_CATEGORY = "Segmentation Profiles";
        private const string GPNAME_NAME = "CreateTargetGroupFromList";

        #endregion

        #region Params body

        public const string IN_TG_STRING_REPRESENTATION = "InputTargetGroupStringRepresentation";
		public const string IN_TG_FOLDER = "InputTargetGroupFolder";
		public const string IN_TG_COMMENTS = "InputTargetGroupComments";

        #endregion

        #region Params support

        /// <summary>
        /// Set by Validate from parameter values and read by InitFunction and ExecuteFunction.
        /// </summary>
        private string m_tgStringRepresentation = string.Empty;

        /// <summary>
        /// Starts empty and is replaced by each successful parse in Validate.
        /// </summary>
        private TargetGroupDataClass m_TGdata = new TargetGroupDataClass();
		private TargetGroupMetadataClass m_TGMetadata = new TargetGroupMetadataClass(SegmentationTask.SegmentationSystem);

        private string m_tgFolderName = string.Empty;
        private string m_tgComments = string.Empty;

        #endregion

 


        public GpCreateTargetGroupFromList()
        {
            SegUtils.GetSegmentationTask();
            m_metadataFile = "CreateTargetGroupFromList_ba.xml";
            m_helpContext = 15060004;
        }

        #region Help

		/// <summary>
		/// Static, so these strings are looked up once, when the type is first used.
		/// </summary>
		private static string GPNAME_DESCRIPTION = RMW.GetStr("IDS_CREATE_TARGET_GROUP_FROM", typeof(GpCreateTargetGroupFromList));
		private static string GPNAME_DISPLAYNAME = RMW.GetStr("IDS_CREATE_TARGET", typeof(GpCreateTargetGroupFromList));

        #endregion

        #region IGPFunction Members

        public override string DisplayName { get { return GPNAME_DISPLAYNAME; } }

        /// <summary>
        /// Builds a new name object on every access, carrying the category, description, display
        /// name, name and factory.
        /// </summary>
        public override IName FullName
        {
            get
            {
                IGPName _GPName = new GPFunctionNameClass() as IGPName;
                _GPName.Category = GPNAME_CATEGORY;
                _GPName.Description = GPNAME_DESCRIPTION;
                _GPName.DisplayName = GPNAME_DISPLAYNAME;
                _GPName.Name = GPNAME_NAME;
                _GPName.Factory = new FunctionFactory.FunctionFactoryClass();

                return _GPName as IName;
            }
        }

        public override string Name { get { return GPNAME_NAME; } }

        public override UID DialogCLSID { get { return null; } }
        public override string HelpFile { get { return "ArcInfoMain.chm"; } }

        public override IArray ParameterInfo
        {
            get
            {
                IArray paramarray = new ArrayClass();

                #region Parameter 0: Target Groups StringRepresentation

                IGPParameterEdit3 paramTGSR = new GPParameterClass() as IGPParameterEdit3;
                IGPDataType datatypeENV;
                datatypeENV = new GPStringTypeClass();

                paramTGSR.DataType = datatypeENV;
                paramTGSR.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                paramTGSR.Name = IN_TG_STRING_REPRESENTATION;
                // Any failure assigning the custom control is swallowed, and the parameter is
                // still added.
                try
                {
                    UID pCtrl = new UIDClass();
                    pCtrl.Value = "dalraRa.BA9Segmentation.GpCreateTargetGroupFromListCtrl";
                    paramTGSR.ControlCLSID = pCtrl;
                }
                catch
                {
                }
                paramTGSR.DisplayName = RMW.GetStr("IDS_CREATE4", this);
                paramTGSR.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                paramTGSR.Value = datatypeENV.CreateValue("");

                paramarray.Add(paramTGSR);
                #endregion

                #region Parameter 1: TargetGroup folder

                IGPParameterEdit3 paramTGFolder = new GPParameterClass() as IGPParameterEdit3;
                datatypeENV = new GPStringTypeClass();

                paramTGFolder.DataType = datatypeENV;
                paramTGFolder.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                paramTGFolder.Name = IN_TG_FOLDER;
                paramTGFolder.DisplayName = RMW.GetStr("IDS_TARGET_GROUP", this);
                paramTGFolder.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
                // The default folder name is the last segment of a free empty folder path under
                // the target groups folder, based on "TargetGroup".
                string _tgFolderParentPath = SegTGsUtilities.GetTargetGroupsFolderPath();
                string _tgFolderPath = IOUtilities.GetFreeEmptyFolder(_tgFolderParentPath, "TargetGroup");
                paramTGFolder.Value = datatypeENV.CreateValue(System.IO.Path.GetFileName(_tgFolderPath));

                paramarray.Add(paramTGFolder);
                #endregion

                #region Parameter 2: TargetGroup Comments

                IGPParameterEdit3 paramTGComments = new GPParameterClass() as IGPParameterEdit3;
                datatypeENV = new GPStringTypeClass();

                paramTGComments.DataType = datatypeENV;
                paramTGComments.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
                paramTGComments.Name = IN_TG_COMMENTS;
                paramTGComments.DisplayName = RMW.GetStr("IDS_TARGET_GROUP2", this);
                // Comments is optional with an empty default; Folder and the string representation
                // are required.
                paramTGComments.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                paramTGComments.Value = datatypeENV.CreateValue("");

                paramarray.Add(paramTGComments);

                #endregion

                return paramarray;
            }
        }

        public override IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            IGPMessages validateMessages = new GPMessagesClass();

            // Handles each parameter by name. Inside the switch, continue moves to the next
            // parameter without adding the "valid" message, and break adds nothing further. A null
            // value adds error 80233 and stops checking every remaining parameter.
            for (int i = 0; i < paramvalues.Count; i++)
            {
                object obj = paramvalues.get_Element(i);
                IGPParameter3 param = obj as IGPParameter3;
                IGPValue gpValue = Utilities.UnwrapGPValue(param.Value);

                if (gpValue == null)
                {
                    MessageManager.AddMessage(esriGPMessageType.esriGPMessageTypeError, 80233, validateMessages);
                    break;
                }

                switch (param.Name)
                {
                    #region Checking TargetGroup String Representation parameter for validity.

                    case IN_TG_STRING_REPRESENTATION:

                        m_tgStringRepresentation = gpValue.GetAsText();
                        if (m_tgStringRepresentation.Length > 0)
                        {
                            // The old targets are cleared first, so a failed parse leaves no
                            // targets from an earlier pass.
                            m_TGdata.Targets.Clear();
                            try
                            {
                                // Turns literal backslash-n sequences in the text into CRLF before
                                // the XML is parsed.
                                m_tgStringRepresentation = m_tgStringRepresentation.Replace("\\n", "\r\n");
                                m_TGdata = XMLUtilities.DeserializeFromXml(m_tgStringRepresentation, typeof(TargetGroupDataClass)) as TargetGroupDataClass;
                            }
                            catch
                            {
                                MessageManager.AddMessage(esriGPMessageType.esriGPMessageTypeError, 80234, validateMessages);
                                continue;
                            }
                        }
                        else
                        {
                            MessageManager.AddMessage(esriGPMessageType.esriGPMessageTypeError, 80238, validateMessages);
                            continue;
                        }

                        // Checks run in order: no targets gives 80235; no target with clusters
                        // gives 80236; some empty targets gives warning 80237.
                        if (m_TGdata.Targets.Count == 0)
                        {
                            MessageManager.AddMessage(esriGPMessageType.esriGPMessageTypeError, 80235, validateMessages);
                            continue;
                        }

                        if (!SegTGsUtilities.TGHasNonEmptyTargets(m_TGdata))
                        {
                            MessageManager.AddMessage(esriGPMessageType.esriGPMessageTypeError, 80236, validateMessages);
                            continue;
                        }

                        if (SegTGsUtilities.TGHasEmptyTargets(m_TGdata))
                        {
                            // remove empty targets
                            ArrayList delTargets = new ArrayList();
                            foreach (TargetGroupDataClass.TargetInfo target in m_TGdata.Targets)
                            {
                                if (target.Clusters.Count == 0)
                                {
                                    delTargets.Add(target);
                                }
                            }
                            foreach (TargetGroupDataClass.TargetInfo target in delTargets)
                            {
                                m_TGdata.Targets.Remove(target);
                            }

                            MessageManager.AddMessage(esriGPMessageType.esriGPMessageTypeWarning, 80237, validateMessages);
                            continue;
                        }
                        validateMessages.AddMessage(RMW.GetStr("IDS_MSG_PARAMETER_VALID", this) + param.DisplayName);
                        break;

                    #endregion

                    #region Checking TargetGroup Folder parameter for validity.
                
                    case IN_TG_FOLDER:

                        m_tgFolderName = gpValue.GetAsText();

                        // An empty folder name reports 80238, the same code as an empty string
                        // representation.
                        if (m_tgFolderName.Length <= 0)
                        {
                            MessageManager.AddMessage(esriGPMessageType.esriGPMessageTypeError, 80238, validateMessages);
                            continue;
                        }

                        validateMessages.AddMessage(RMW.GetStr("IDS_MSG_PARAMETER_VALID", this) + param.DisplayName);
                        break;

                    #endregion

                    #region Checking TargetGroup Comments parameter for validity.

                    case IN_TG_COMMENTS:
                        m_tgComments = gpValue.GetAsText();
                        validateMessages.AddMessage(RMW.GetStr("IDS_MSG_PARAMETER_VALID", this) + param.DisplayName);
                        break;

                    #endregion

                    // Any parameter name other than the three declared ones is reported as error
                    // 80001.
                    default:
                        MessageManager.AddMessageText(esriGPMessageType.esriGPMessageTypeError, 80001,
                            "Unknown parameter type.", validateMessages);
                        break;
                }
            }

            return validateMessages;
        }

        protected override bool InitFunction(IGPMessages messages)
        {
            SegmentationTask task = new SegmentationTask(DatasetUtilities.CurrentDataset.Tasks.FindTaskByID("Segmentation"));
            if (task == null)
            {
                MessageManager.AddMessage(esriGPMessageType.esriGPMessageTypeError, 80187, messages);
                return false;
            }

            // Copies the task's name for each cluster code into the parsed data, so the serialized
            // target group carries cluster names as well as codes.
            foreach (TargetGroupDataClass.TargetInfo target in m_TGdata.Targets)
            {
                foreach (TargetGroupDataClass.ClusterInfo cluster in target.Clusters)
                {
                    SegmentationTask.ClusterInfo ci = task.GetClusterInfo(cluster.ClusterCode);
                    cluster.ClusterName = ci.ClusterName;
                }
            }
            return true;
        }

        protected override void ExecuteFunction(IGPMessages messages)
        {
            ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_CREATING_TARGET_GROUP", this));

            try
            {
                try
                {
                    // The folder name from Validate is combined with the target groups path, and
                    // the folder is created only when missing.
                    string _tgFolderPath = System.IO.Path.Combine(SegTGsUtilities.GetTargetGroupsFolderPath(), m_tgFolderName);
                    if (!System.IO.Directory.Exists(_tgFolderPath))
                    {
                        System.IO.Directory.CreateDirectory(_tgFolderPath);
                    }
                    
                    // Data and comments are attached just before serializing into the folder.
                    m_TGMetadata.TargetGroupData = m_TGdata;
                    m_TGMetadata.Comments = m_tgComments;
                    m_TGMetadata.Serialize(_tgFolderPath);
                }
				catch
				{
					throw new BAGPException(80023);
				}
            }
            catch (Exception e)
            {
                LogException(e, messages);
            }
            finally
            {
                // Runs on success and on failure, so the progressor is always completed.
                ProgressorUtilities.CompleteProgressor(m_trackCancel);
                GC.Collect();
            }
        }

        #endregion
    }
}
