/*
 * Builds the inputs shared by the store and customer setup-by-table tools: a source table, a
 * locator, address match fields, a name field and an output feature class. Each one is created
 * against this parameter object with a parameter name and a second key string. Subclasses run this
 * constructor first and then add their own parameters on top.
 */
using ESRI.ArcGIS.esriSystem;
using dalraRa.Common.GPParamsUtilities;

namespace dalraRa.GpFunctions
{
    /// <summary>
    /// Common parameters for the store/customers setup by table script-based tools
    /// </summary>
    public abstract class CommonStoreAndCustomerSetupByTableParams : BaseToolParameters
    {
        #region tool parameters

        //Table
        protected StandaloneTableParam InTable;
        //Locator
        protected LocatorParam InLocator;
        //MatchFields
        protected AddressFieldsParam InAddressFields;
        //NameField
        protected FieldParam InNameField;
        
        //OutputFeatureClass
        protected OutFeatureClassParam OutFeatureClass;

        #endregion

        #region constructors and detructors

        public CommonStoreAndCustomerSetupByTableParams(IPropertySet resultsProperties,
            Common.GPParamsUtilities.IResultPropertyProvider component, string outFeatureClassPath = null,
            Common.BaseGPFunction function = null)
            : base(resultsProperties, component, function)
        {
            InTable = new StandaloneTableParam(this,"Table", "BaseDataset");
            InLocator = new LocatorParam(this,"Locator", "G_Locator");

            // The short locator value "World" is swapped for the full path of the ready-to-use
            // world geocoding service before anything else reads the path.
            if (InLocator.Path == "World")
            {
                InLocator.Path = "Ready-To-Use Services\\Geocoding\\World.GeocodeServer";
            }

            // Created after the locator and its path substitution, so the address fields receive
            // InLocator.Locator from the final locator.
            InAddressFields = new AddressFieldsParam(this, "MatchFields", "G_AddressAliases", InLocator.Locator);
            //if it is a DataAnalystFunction 
            if (function != null)//DataAnalystFunction
            {
                // The fourth argument depends on whether a function was passed:
                // NoneStringLowercased when one was given, otherwise an empty string.
                InNameField = new FieldParam(this, "NameField", "CS_NameField", Common.WizardUtilities.NoneStringLowercased);
            }
            else
            {
                InNameField = new FieldParam(this, "NameField", "CS_NameField", "");
            }
            // outFeatureClassPath is passed straight through from the caller and may be null.
            OutFeatureClass = new OutFeatureClassParam(this,"OutputFeatureClass", null, outFeatureClassPath);
        }
        #endregion
    }

    
}
