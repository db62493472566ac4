/*
 * Holds the parameter set of the customer setup-by-table script tool. On top of the shared table,
 * locator, address, name and output parameters, it adds a store link field, segmentation-code and
 * profile options, a segmentation base name and a volume info field. It then flattens all of them
 * into one positional array for the script named by ScriptToolName. Every parameter must be
 * created in the constructor before GetScriptParameters runs, because that method reads each of
 * them.
 */
using ESRI.ArcGIS.esriSystem;

namespace dalraRa.GpFunctions
{
    /// <summary>
    /// The parameters for the script-based version of the tool
    /// </summary>
    public class CustomerSetupByTableParameters : CommonStoreAndCustomerSetupByTableParams, Common.IToolParams
    {
        #region Tool parameters

        //CS_LinkField
        public Common.GPParamsUtilities.FieldParam InStoreIDField;
        //CS_AppendsegmentationCodes
        public Common.GPParamsUtilities.BooleanParam InAppendSegmentationCodes
        {
            get;
            set;
        }
        //CS_CreateCustomerProfile
        public Common.GPParamsUtilities.BooleanParam InCreateProfile
        {
            get;
            set;
        }
        //CS_CustomerProfileName
        public Common.GPParamsUtilities.StringParam InProfileName
        {
            get;
            set;
        }

        //SegmentationProfilesBaseName
        public Common.GPParamsUtilities.StringParam InSegmentationBase
        {
            get;
            set;
        }

        //SegmentationProfilesVolumeInfoField
        public Common.GPParamsUtilities.FieldParam InVolumeInfoField
        {
            get;
            set;
        }
        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="resultsProperties"></param>
        public CustomerSetupByTableParameters(IPropertySet resultsProperties,
            Common.GPParamsUtilities.IResultPropertyProvider component = null, string outFeatureClassPath = null,
           Common.BaseGPFunction function = null)
            : base(resultsProperties, component, outFeatureClassPath, function)
        {
            // Mirrors the name field in the base constructor. When a function is given, the link
            // field gets NoneStringLowercased as its fourth argument; otherwise it gets an empty
            // string.
            if (function != null)//DataAnalystFunction
            {
                InStoreIDField = new Common.GPParamsUtilities.FieldParam(this, "LinkField", "CS_LinkField", Common.WizardUtilities.NoneStringLowercased);
            }
            else
            {
                InStoreIDField = new Common.GPParamsUtilities.FieldParam(this, "LinkField", "CS_LinkField", "");
            }
           
            // These three option parameters use the same string for both the parameter name and
            // the key.
            InAppendSegmentationCodes = new Common.GPParamsUtilities.BooleanParam(this, "CS_AppendsegmentationCodes", "CS_AppendsegmentationCodes");
            InCreateProfile = new Common.GPParamsUtilities.BooleanParam(this, "CS_CreateCustomerProfile", "CS_CreateCustomerProfile");
            InProfileName = new Common.GPParamsUtilities.StringParam(this, "CS_CustomerProfileName", "CS_CustomerProfileName");

            InSegmentationBase = new Common.GPParamsUtilities.StringParam(this, "SegmentationBase", "SegmentationProfilesBaseName");
            // Unlike the link and name fields, the volume info field gets null as its fourth
            // argument in both cases.
            InVolumeInfoField = new Common.GPParamsUtilities.FieldParam(this, "InputVolumeInfoFieldName", "SegmentationProfilesVolumeInfoField", null);
        }

        #endregion

        #region TOOLPARAMS interface
        public override string ScriptToolName
        {
            // The script tool whose positional arguments GetScriptParameters supplies.
            get { return "BACustomersSetupByTableScript"; }
        }

        /// <summary>
        /// 'packs' all parameters in the correct order to an array - because referencing the parameters in the script task,
        /// you cannot name them. In order to reduce dependencies with the actual definition and order in the python script, we do it here in the code.
        /// </summary>
        public override object[] GetScriptParameters()
        {
            // The order is table path, locator path, address fields, name field, link field,
            // output path, append-codes flag, create-profile flag, profile name, segmentation base
            // and volume field. The script reads arguments by position, so reordering or inserting
            // an entry changes which value each script argument receives.
            return NormalizeValuesForScript(new object[]
            {
                InTable.Path,
                InLocator.Path,
                InAddressFields.Value,
                InNameField.Name,
                InStoreIDField.Name,
                OutFeatureClass.Path,
                InAppendSegmentationCodes.Value, 
                InCreateProfile.Value,
                InProfileName.Value, 
                InSegmentationBase.Value,
                InVolumeInfoField.Name
            });
        }
        #endregion
    }
}
