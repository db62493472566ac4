using ESRI.ArcGIS.esriSystem;

namespace dalraRa.GpFunctions
{
    /// <summary>
    /// The parameters for the store setup tables (currently only the script-based version exists)
    /// </summary>
    public class StoreSetupByTableParams : CommonStoreAndCustomerSetupByTableParams
    {
        #region Tool parameters

        //WayToSpecifyStoreIDField
        private Common.GPParamsUtilities.BooleanParam CreateNewIDField;
        //StoreIDField
        private Common.GPParamsUtilities.FieldParam InIDField;
        //UsePictureSymbol
        private Common.GPParamsUtilities.BooleanParam InUseSymbol;
        //ImagePath
        private Common.GPParamsUtilities.StringParam InSymbolImagePath;    
        //PictureSymbolSize
        private Common.GPParamsUtilities.IntegerParam InSymbolSize;
        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// All own parameters are private, so they are reached only through GetScriptParameters.
        /// </summary>
        public StoreSetupByTableParams(IPropertySet resultsProperties,
            Common.GPParamsUtilities.IResultPropertyProvider component = null, string outFeatureClassPath = null,
            Common.BaseGPFunction function = null)
            : base(resultsProperties, component, outFeatureClassPath, function)
        {
            CreateNewIDField = new Common.GPParamsUtilities.BooleanParam(this, "WayToSpecifyStoreIDField", "CS_CreateNewIDField");

            InIDField = new Common.GPParamsUtilities.FieldParam(this, "StoreIDField", "CS_IDField", null);

            InUseSymbol = new Common.GPParamsUtilities.BooleanParam(this, "UsePictureSymbol", "CS_UsePictureSymbol");
            InSymbolImagePath = new Common.GPParamsUtilities.StringParam(this, "ImagePath", "CS_ImageFilePath");
            InSymbolSize = new Common.GPParamsUtilities.IntegerParam(this, "PictureSymbolSize", "CS_PictureSymbolSize");
        }

        #endregion

        #region TOOLPARAMS interface
        public override string ScriptToolName
        {
            get { return "BAStoreSetupByTableScript"; }
        }

        /// <summary>
        /// 'packs' all parameters in the correct order to an array - because referencing the parameters in the script task,
        /// you cannot name them. In order to reduce dependencies with the actual definition and order in the python script, we do it here in the code.
        /// </summary>
        public override object[] GetScriptParameters()
        {
            // Order must match the script tool's positional parameters; the first six follow the
            // same layout as the customer tool.
            return NormalizeValuesForScript(new object[]
            {
                InTable.Path,
                InLocator.Path,
                InAddressFields.Value,
                InNameField.Name,
                InIDField.Name,
                OutFeatureClass.Path,
                CreateNewIDField.Value ? "CREATE_NEW" : "USE_EXISTING", 
                InUseSymbol.Value, 
                InSymbolImagePath.Value,
                InSymbolSize.Value
            });
        }
        #endregion
    }
}
