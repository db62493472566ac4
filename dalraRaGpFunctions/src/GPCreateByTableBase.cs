/*
 * Geocodes a table of stores or customers against an address locator and saves the result as a
 * point feature class, a layer file and metadata. ParameterInfo builds the tool's parameters and
 * Validate keeps the address-field mapping, field choices and output location up to date as the
 * user edits them. InitFunction and Init read the parameters into instance fields, and
 * ExecuteFunction uses those fields, so Init must run first. ExecuteFunction builds the extra
 * fields, rejects output that would be too large, geocodes, fills the new fields through
 * FillNewFields, can create a segmentation profile, and ends in CreateLayerOfGeocodedCustomers. A
 * locator given through AddressLocator takes the place of the locator parameter.
 */
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Location;
using ESRI.ArcGIS.Output;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Display;
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.IO;
using System.Runtime.InteropServices;
using System.ComponentModel;
using dalraRa.Common;
using ESRI.ArcGIS.DataSourcesGDB;
using Interop.ebCommunity10;
using System.Reflection;
using System.Runtime.InteropServices.ComTypes;
using System.Collections.Concurrent;


namespace dalraRa.GpFunctions
{
	/// <summary>
	/// Shared base for the store and customer variants; the m_customer flag set by the constructor
	/// picks the branch in almost every method, so a change to one variant's path usually needs
	/// checking in ParameterInfo, Validate, Init, ExecuteFunction and GetOutputFields together.
	/// </summary>
	[ComVisible(false)]
	public abstract class GPCreateByTableBase : GPCustStoreSetupBase, BAInterfaces.IBALocatorReceiver
	{
		#region Constants

		/// <summary>
		/// Parameter names used as lookup keys with m_paramsSupport (Name2Parameter,
		/// GetStringValue, UnpackGPValue), so each must match the name used when the parameter was
		/// created in ParameterInfo.
		/// </summary>
		public const string IN_TABLE = "Table";
		public const string IN_LOCATOR = "Locator";
		public const string IN_MATCH_FIELDS = "MatchFields";
		public const string IN_NAME_FIELD_NAME = "NameField"; //Store or Customer name field
        public const string IN_LINK_FIELD_NAME = "LinkField";
        public const string IN_WAY_TO_SPECIFY_STORE_ID_FIELD = "WayToSpecifyStoreIDField";
		/// <summary>
		/// Only created for stores; Init checks it against the input table, and the rule depends on
		/// IN_WAY_TO_SPECIFY_STORE_ID_FIELD.
		/// </summary>
		public const string IN_ID_FIELD_NAME = "StoreIDField"; // Optional. Use if field exists in input table, auto-generate if not
		/// <summary>
		/// Name of the 255-character string field added to store output; FillNewFields copies the
		/// standardized or matched address into it, and the layer metadata records it as the long
		/// description field.
		/// </summary>
		public const string LONG_DESCR = "ST_DESC";

        public const string IN_APPEND_SEGMENTATION_CODES = "CS_AppendsegmentationCodes";
        public const string IN_CREATE_CUSTOMER_PROFILE = "CS_CreateCustomerProfile";
        public const string IN_CUSTOMER_PROFILE_NAME = "CS_CustomerProfileName";
        public const string IN_SEGMENTATION_BASE = "SegmentationBase";
        public const string IN_VOLUME_INFO_FIELD = "InputVolumeInfoFieldName";

        /// <summary>
        /// Field added to customer output when segmentation codes are appended; ExecuteFunction
        /// finds it by this name in the geocoded feature class and passes its index to the profile
        /// creator.
        /// </summary>
        public const string TapestryCodeFieldName = "TapCode";


        #endregion Constants
        #region Fields

        /// <summary>
        /// Set by Init and also by GetOutputFields; ExecuteFunction reads rows and fields from it.
        /// </summary>
        protected ITable m_inTable = null;
        /// <summary>
        /// True when the store ID mode is "CREATE_NEW"; in that case the named field must not
        /// already exist in the table, and FillNewFields numbers the rows.
        /// </summary>
        protected bool m_createNewStoreIDField = false;

        protected ILocator m_inLocator = null;
        /// <summary>
        /// Set to true only by the AddressLocator setter; Validate then reads address fields from
        /// m_inLocator, and Init skips unpacking the locator parameter and resets this flag to
        /// false.
        /// </summary>
        protected bool m_notUseDELocator = false;

        /// <summary>
        /// Static cache shared by all instances and filled on first successful lookup in
        /// SegmentationProfileCreator.
        /// </summary>
        private static ISegmentationProfileCreator m_segmentationProfileCreator = null;
        /// <summary>
        /// Checked before the COM fallback, so setting it before the first access decides which
        /// creator gets cached.
        /// </summary>
        public static ISegmentationProfileCreatorProvider SegmentationProfileCreatorProvider;

        private bool m_appendSegmentationCodes = false;
        private bool m_createCustomerProfile = false;
        private string m_customerProfileName = null;
        private string m_profileBaseName = null;
        /// <summary>
        /// Receives the first profile base name when ParameterInfo fills the segmentation base
        /// list, and stays "" when there is none; it is then the parameter's default value.
        /// </summary>
        private string m_profileBaseDefault = "";
        private string m_volumeInfoFieldName = null;

        protected string m_inNameField = "";
        protected string m_inLinkField = "";
        protected string m_inStoreIDField = "";
        /// <summary>
        /// Comma-joined list built by Init with one entry per match-field row; an unmapped row
        /// becomes a single space so entry positions stay aligned with the locator's address
        /// fields.
        /// </summary>
        protected string m_inMatchFields = "";


        #endregion Fields
        #region Constructors

        /// <summary>
        /// isCustomerLayer selects customer (true) or store (false) behaviour for the whole
        /// instance.
        /// </summary>
        internal GPCreateByTableBase(bool isCustomerLayer)
            : base()		// will call base class constructor with no params
        {
			m_customer = isCustomerLayer;
        }


        #endregion Constructors
        #region Properties

        /// <summary>
        /// Tries the provider first, then a COM type lookup by ProgID; the result is cached only
        /// when non-null, so if both fail the lookup runs again on the next access.
        /// </summary>
        public static ISegmentationProfileCreator SegmentationProfileCreator
        {
            get
            {
                if (m_segmentationProfileCreator == null && SegmentationProfileCreatorProvider != null)
                {
                    m_segmentationProfileCreator = SegmentationProfileCreatorProvider.GetSegmentationProfileCreator();
                }
                if (m_segmentationProfileCreator == null)
                {
                    Type typeSegmentationProfileCreator = ComTypeFinder.FromProgID("dalraRa.BA9Segmentation.GPCreateSegProfileByTableGeocoding");
                    if (typeSegmentationProfileCreator != null)
                        m_segmentationProfileCreator = Activator.CreateInstance(typeSegmentationProfileCreator) as ISegmentationProfileCreator;
                }
                return m_segmentationProfileCreator;
            }
        }


		/// <summary>
		/// Rebuilds the full parameter list on each read; the customer branch adds link,
		/// segmentation and profile parameters, and the store branch adds the store ID mode and
		/// field.
		/// </summary>
		public override IArray ParameterInfo
		{
			get
			{
				try
				{
					// Each read starts from an empty list, so parameters added by an earlier read
					// are not added again.
					m_paramsSupport.Clear();

					string displayName;
					if (m_customer)	
						displayName = RMW.GetStr("IDS_CUSTDATA",this);
					else
						displayName = RMW.GetStr("IDS_STOREDATA", this);

                    // The table and locator parameters come first because later parameters name
                    // them as the parameters they are tied to.
                    m_paramsSupport.AddParameter( m_paramsSupport.CreateInputParam( IN_TABLE, displayName, new GPTableViewTypeClass() as IGPDataType, "" ) );

                    m_paramsSupport.AddParameter( m_paramsSupport.CreateInputParam( IN_LOCATOR, RMW.GetStr("IDS_GPADDRESSLOCATOR",this), new DEAddressLocatorTypeClass(), "" ) );

                    IGPParameterEdit matchFields = m_paramsSupport.CreateInputParam( IN_MATCH_FIELDS, RMW.GetStr("IDS_GPINPUTADDRESSFIELDS",this), new GPFieldInfoTypeClass(), "" );
                    // The custom mapping control is optional; if its UID cannot be created, the
                    // empty catch lets the parameter be added with its default control.
                    try
                    {
                        matchFields.ControlCLSID = m_paramsSupport.CreateUID("esriGeoprocessingUI.MdAssignFieldAliasCtrl");
                    }
                    catch{}
                    m_paramsSupport.AddParameter( matchFields, new string[]{ IN_TABLE, IN_LOCATOR} );

					// Restricts the name field to string and numeric fields; the same five types
					// are repeated for the optional link-field domain below.
					IGPFieldDomain matchFieldsFieldDomain =  new GPFieldDomainClass();
					matchFieldsFieldDomain.AddType( esriFieldType.esriFieldTypeString );
					matchFieldsFieldDomain.AddType( esriFieldType.esriFieldTypeInteger );
					matchFieldsFieldDomain.AddType( esriFieldType.esriFieldTypeSmallInteger );
					matchFieldsFieldDomain.AddType( esriFieldType.esriFieldTypeSingle );
					matchFieldsFieldDomain.AddType( esriFieldType.esriFieldTypeDouble );

					if (m_customer)
                        displayName = RMW.GetStr("IDS_GPCUSTNAMEFIELD", this); 
					else 
                        displayName = RMW.GetStr("IDS_GPSTORENAMEFIELD", this);
					
					IGPParameterEdit nameField = m_paramsSupport.CreateInputFieldParam( IN_NAME_FIELD_NAME, displayName, IN_TABLE, matchFieldsFieldDomain);
					m_paramsSupport.AddParameter( nameField, new string[]{ IN_TABLE } );

                    // Declared outside the customer branch so it can be made optional after
                    // RearrangeParameters has run.
                    IGPParameterEdit i_segmentationBase = null;

					if (m_customer)
					{
						IGPFieldDomain optionalFieldDomain =  new GPFieldDomainClass();
						optionalFieldDomain.AddKeyField("<none>");
						optionalFieldDomain.AddType( esriFieldType.esriFieldTypeString );
						optionalFieldDomain.AddType( esriFieldType.esriFieldTypeInteger );
						optionalFieldDomain.AddType( esriFieldType.esriFieldTypeSmallInteger );
						optionalFieldDomain.AddType( esriFieldType.esriFieldTypeSingle );
						optionalFieldDomain.AddType( esriFieldType.esriFieldTypeDouble );

                        IGPParameterEdit linkField = m_paramsSupport.CreateInputFieldParam( IN_LINK_FIELD_NAME, RMW.GetStr("IDS_GPASSOCIATEDSTOREIDFIELD",this), IN_TABLE, optionalFieldDomain);
						linkField.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
						m_paramsSupport.AddParameter( linkField, new string[]{ IN_TABLE } );


                        // Two independent flags; ExecuteFunction calls the profile creator when
                        // either one is set.
                        string APPEND_SC_PARAM_DISPLAY_NAME = RMW.GetStr("IDS_GPAPPENDSEGMENTATIONCODES", this);
                        IGPParameterEdit appendSegmentationCodes = m_paramsSupport.CreateInputBoolParam(IN_APPEND_SEGMENTATION_CODES, APPEND_SC_PARAM_DISPLAY_NAME, false);
                        m_paramsSupport.AddParameter(appendSegmentationCodes);

                        string CreateProfileparamDisplayName = RMW.GetStr("IDS_GPCREATECUSTOMERPROFILE", this);
                        IGPParameterEdit createCustomerProfile = m_paramsSupport.CreateInputBoolParam(IN_CREATE_CUSTOMER_PROFILE, CreateProfileparamDisplayName, false);
                        m_paramsSupport.AddParameter(createCustomerProfile);

                        // Optional here, but Validate marks it bad when the create-profile flag is
                        // set and the name is empty.
                        IGPParameterEdit customerProfileName = m_paramsSupport.CreateInputStringParam(IN_CUSTOMER_PROFILE_NAME, RMW.GetStr("IDS_CUSTOMERPROFILENAME", this), "");
                        customerProfileName.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                        m_paramsSupport.AddParameter(customerProfileName);


						// Volume field may only be numeric; unlike the name and link fields,
						// string fields are not offered.
						IGPFieldDomain volumeInfoFieldDomain =  new GPFieldDomainClass();
						volumeInfoFieldDomain.AddType( esriFieldType.esriFieldTypeSmallInteger );
						volumeInfoFieldDomain.AddType( esriFieldType.esriFieldTypeInteger );
						volumeInfoFieldDomain.AddType( esriFieldType.esriFieldTypeSingle );
						volumeInfoFieldDomain.AddType( esriFieldType.esriFieldTypeDouble );

                        IGPParameterEdit volumeInfoFieldName = m_paramsSupport.CreateInputFieldParam(IN_VOLUME_INFO_FIELD, RMW.GetStr("IDS_CAPT_CCT_GPFUNC_VOLUME_INFO_FIELD", this), IN_TABLE, volumeInfoFieldDomain);
                        volumeInfoFieldName.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                        m_paramsSupport.AddParameter(volumeInfoFieldName);

                        // The domain stays empty unless a segmentation task exists and a creator
                        // can be obtained, in which case the default value stays "".
                        IGPCodedValueDomain profileNamesDomain = new GPCodedValueDomainClass();
                        if (DatasetUtilities.SegmentationTaskExists() && SegmentationProfileCreator != null)
                        {
                            string[] profileBases = SegmentationProfileCreator.GetProfileBases();
                            // With bases { "A", "B" }, "A" becomes the default and both become
                            // choices; with an empty array the default is "".
                            m_profileBaseDefault = profileBases.Length > 0 ? profileBases[0] : "";
                            foreach (string baseName in profileBases)
                            {
                                profileNamesDomain.AddStringCode(baseName, baseName);
                            }
                        }
                        i_segmentationBase = m_paramsSupport.CreateInputStringParam(IN_SEGMENTATION_BASE, RMW.GetStr("IDS_PROFILE", this), profileNamesDomain, m_profileBaseDefault);
                        m_paramsSupport.AddParameter(i_segmentationBase);
					}
					else
					{
                        // A boolean parameter whose two states are the keywords "CREATE_NEW" and
                        // "USE_EXISTING"; Validate, Init and GetOutputFields compare the string
                        // value against these exact words.
                        IGPParameterEdit param = m_paramsSupport.CreateInputBoolParam(IN_WAY_TO_SPECIFY_STORE_ID_FIELD, RMW.GetStr("IDS_GPCREATENEWSTOREIDFIELD", this),
							"CREATE_NEW", "USE_EXISTING", false );
                        m_paramsSupport.AddParameter(param);
						// Tied to both the table and the mode parameter, because Validate builds
						// its choice list from the table only in "USE_EXISTING" mode.
						m_paramsSupport.AddParameter( m_paramsSupport.CreateInputStringParam( IN_ID_FIELD_NAME, RMW.GetStr("IDS_GPSTOREIDFIELD",this),""), new string[]{IN_TABLE,IN_WAY_TO_SPECIFY_STORE_ID_FIELD} );				// Optional. Use if field exists in input table, auto-generate if not
					}
                    m_paramsSupport.AddParameter( m_paramsSupport.CreateOutputFCParam( "OutputFeatureClass", RMW.GetStr("IDS_GPOUTPUTFC",this) ), new string[]{IN_TABLE});
					// Adds the picture-symbol parameters from the base class after the output
					// parameter and before the list is rearranged.
					AddPictureSymbolParameters();
					m_paramsSupport.RearrangeParameters();
                    // Set after RearrangeParameters, so the optional type is applied to the
                    // parameter object that ends up in the list.
                    if (m_customer && i_segmentationBase != null)
                    {
                        i_segmentationBase.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    }
				}
				catch(Exception ex)
				{
					// On error the dialog is shown and whatever parameters were added before the
					// failure are still returned.
					MsgUtilities.ShowErrorDlg( ex );
				}
				return m_paramsSupport.Parameters;
			}
		}

		#endregion Properties

		/// <summary>
		/// Re-checks only parameters not yet validated, or all of them when updateValues is false;
		/// bad collects failures, and the messages gathered in m_paramsSupport are returned.
		/// </summary>
		public override IGPMessages Validate( IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr )
		{
			try
			{
				base.Validate(paramvalues, updateValues, envMgr);

				// Accumulates failures from each check below and is passed by reference to the
				// helper tests.
				bool bad = false;		// init on every Validate

				// Runs at most once: every path inside ends in break, so the loop serves as a
				// block that can be left early.
				while (!m_paramsSupport.Name2Parameter(IN_MATCH_FIELDS).HasBeenValidated || !updateValues)
				{
					IDETable deTable = null;
					if (!m_paramsSupport.IsParameterBad(IN_TABLE))
					{
						IGPValue tableValue = m_paramsSupport.UnpackGPValue(IN_TABLE);
						deTable = (IDETable) m_paramsSupport.GetDETable(tableValue);
					}

					ILocator locator = null;
					// With an injected locator the locator parameter is not read, and locator
					// stays null.
					if (!m_notUseDELocator)
					{
						string locatorString = m_paramsSupport.GetStringValue(IN_LOCATOR);
						BAInterfaces.IBALocatorManager bALocatorManager = BALocatorManager.Instance;
						locator =   bALocatorManager.GetLocatorFromString(locatorString);
					}
					IGPFieldInfo matchFields = m_paramsSupport.UnpackGPValue( IN_MATCH_FIELDS ) as IGPFieldInfo;
					IFields dqFields = null;

					IFields tableFields = null;
					// Nothing is mapped yet, so only the value check runs and the rest of the
					// mapping work is skipped.
					if (matchFields == null) 
					{
						m_paramsSupport.ValidateValue( IN_MATCH_FIELDS, true, ref bad );
						break;
					}

					IGPCodedValueDomain codedValueDomain = new GPCodedValueDomainClass();
					IFieldEdit pFieldEdit = new FieldClass();				
					pFieldEdit.Name = "<none>";
					codedValueDomain.AddCode((IGPValue) pFieldEdit,"<none>");					// add the <none> choice (alias) for each valid input field

					if (deTable!=null)
					{
						tableFields = deTable.Fields;
						for (int f = 0; f < tableFields.FieldCount; f++)
						{
							IField field = tableFields.get_Field(f);
						
							codedValueDomain.AddCode( field as IGPValue, field.Name);	// add the valid input fields when table is set/changed
						}
					}
                                                
					IGPFieldInfoDomain fieldInfoDomain = new GPFieldInfoDomainClass();
					fieldInfoDomain.CodedValueDomain = codedValueDomain;
					m_paramsSupport.SetDomain( IN_MATCH_FIELDS, fieldInfoDomain );	

					// No locator could be resolved from the parameter, so on update the mapping
					// rows are cleared and dqFields stays null, which leads to error 80113 below.
					if (!m_notUseDELocator && locator == null) 
					{
                        if(updateValues )
                            matchFields.RemoveAll();
					}

					if (m_notUseDELocator)
					{
						dqFields = ((IAddressInputs)m_inLocator).AddressFields;   
					}
					else if (locator != null)
					{
						dqFields = ((IAddressInputs)locator).AddressFields;  
					}
					
					// Without address fields there is nothing to map; on update the rows are
					// cleared.
					if (dqFields == null) 
					{
                        m_paramsSupport.SetBadParameter(IN_MATCH_FIELDS, 80113);
						bad = true;
                        if (updateValues)
                            matchFields.RemoveAll();
					}
					else if (!m_notUseDELocator)			// only perform loop below if locator was set from the locator parameter
					{
						// The mapping is rebuilt when the row count differs from the locator's
						// address-field count or any row name differs at the same position; for
						// example, 3 locator fields against 2 rows forces a rebuild.
						bool mustInit = false;
						int length1 = matchFields.Count;
						int length2 = dqFields.FieldCount;
						if (length1 != length2) 
                            mustInit = true;
						else
						{
							for (int i = 0; i < length2; i++) 
							{
								string value1 = matchFields.GetFieldName(i);
								string value2 = dqFields.get_Field(i).Name;
								if (value1 != value2) 
								{
									mustInit = true;
									break;
								}
							}
						}
						if (!mustInit)
						{
							IDETable table2 = null;
							if (deTable != null && table2 != null)
							{
								IClone clone1 = deTable as IClone;
								IClone clone2 = table2 as IClone;
								if (!clone1.IsEqual(clone2)) 
									mustInit = true;
							}
							else if (deTable != null || table2 != null)
                                mustInit = true;
						}
						if (mustInit) 
						{
							if (updateValues)
								matchFields.RemoveAll();
						}

						bool inputFieldsRequired = false;
						// Walks each locator address field: on rebuild it appends a row, otherwise
						// it reads the table field already assigned at that position.
						for (int index1 = 0; index1 < length2; index1++) 
						{
							IField field = dqFields.get_Field(index1);
							string dqFieldName = field.Name;
							string outFieldName = null;
							if (mustInit && updateValues != false) 
							{
								if (tableFields != null)
								{
									string[] possibleNames = (string[]) (locator as IAddressInputs).get_DefaultInputFieldNames(dqFieldName);
									outFieldName = "<none>";
									for(int i1 = 0;i1 < possibleNames.Length;i1++)
									{
										if (tableFields.FindField(possibleNames[i1]) > -1)
										{
											outFieldName = possibleNames[i1];
											break;
										}
									}
								}
								// When tableFields is null the row is added with a null table
								// field name.
								matchFields.AddField(-1, dqFieldName, outFieldName, true, esriGPFieldInfoSplitRule.esriGPFieldInfoNoSplit);
							} 
							else
							{
								outFieldName = matchFields.GetNewName(index1);
							}
							if (! inputFieldsRequired)
							{
                                inputFieldsRequired = field.Required && (outFieldName == "" || outFieldName == "<none>");
							}
						}

                        if (inputFieldsRequired)
                        {
                            m_paramsSupport.SetBadParameter(IN_MATCH_FIELDS, 80114);
                            bad = true;
                        }
					}
					m_paramsSupport.ValidateValue( IN_MATCH_FIELDS, true, ref bad );

					break;
				}

                // An injected locator makes the locator parameter's own value irrelevant, so it is
                // always marked good.
                if (m_notUseDELocator)
				{
					m_paramsSupport.SetGoodParameter(IN_LOCATOR);
				}

				// Cleared first so the field test below decides the final state.
				if (!m_paramsSupport.Name2Parameter(IN_NAME_FIELD_NAME).HasBeenValidated || !updateValues)					// only perform if value was not validated before
				{
					m_paramsSupport.SetGoodParameter( IN_NAME_FIELD_NAME);
					m_paramsSupport.TestFieldParameter( IN_NAME_FIELD_NAME, ref bad );
				}

				if (m_customer)
				{
					if (updateValues && m_paramsSupport.GetStringValue(IN_LINK_FIELD_NAME).Trim() == "")
					{
						m_paramsSupport.SetValueAsText(IN_LINK_FIELD_NAME, "<none>" );
					}
					m_paramsSupport.SetGoodParameter(IN_LINK_FIELD_NAME);
					m_paramsSupport.TestFieldParameter(IN_LINK_FIELD_NAME, ref bad );
				}
				else
				{
					// The mode keyword decides whether the ID field is chosen from existing fields
					// or typed as a new name.
					string s = m_paramsSupport.GetStringValue(IN_WAY_TO_SPECIFY_STORE_ID_FIELD);		// "CREATE_NEW" or "USE_EXISTING"
					if (!m_paramsSupport.Name2Parameter(IN_ID_FIELD_NAME).HasBeenValidated || !updateValues)   // only build the domain if this the first time through
					{
						m_paramsSupport.SetGoodParameter(IN_ID_FIELD_NAME);
					
						// Runs at most once, as a block that can be left early when the table
						// cannot be decoded; the choice list holds numeric and string fields only.
						while (s == "USE_EXISTING")
						{
							IGPValue inTableValue = m_paramsSupport.UnpackGPValue(IN_TABLE);
							IDETable inTable = m_ipGPUtilities.DecodeDETable(inTableValue);
							if (inTable == null)
								break;						// just need to set the default value later on
							esriFieldType[] fieldTypes =new esriFieldType[]{ esriFieldType.esriFieldTypeSmallInteger, esriFieldType.esriFieldTypeInteger,
																				 esriFieldType.esriFieldTypeSingle,esriFieldType.esriFieldTypeDouble,
																				 esriFieldType.esriFieldTypeString };

							string[] strArray = DBUtilities.GetFieldNames(inTable.Fields, fieldTypes);
						    IGPCodedValueDomain pMvDomain = new	GPCodedValueDomainClass();
						             
						    foreach (string item in strArray)
						           pMvDomain.AddStringCode(item, item);

							m_paramsSupport.SetDomain(IN_ID_FIELD_NAME, pMvDomain );
							break;
						}

						// Clears any choice list left from "USE_EXISTING" mode before the string
						// value is tested.
						if (s == "CREATE_NEW") 
							m_paramsSupport.SetDomain(IN_ID_FIELD_NAME, null );
						m_paramsSupport.TestStringParameter( IN_ID_FIELD_NAME, ref bad );
					}
				}
				// (Below) Assign a default location for output FC
				if (!m_paramsSupport.Name2Parameter("OutputFeatureClass").HasBeenValidated || !updateValues)			// only perform if value was not validated before
				{
					if (updateValues && !m_paramsSupport.IsParameterBad(IN_TABLE))
					{
						// Fills in a default output location based on the input table, and only
						// when the table parameter is valid.
						m_paramsSupport.GenerateDefaultOutputPath(IN_TABLE, "OutputFeatureClass", "");
						m_paramsSupport.PopulateOutputDataElement(null, "OutputFeatureClass");
					}

					IGPValue outVal = m_paramsSupport.UnpackGPValue( "OutputFeatureClass");
					// Splits the output into workspace type, workspace path, feature class name
					// and layer path; ExecuteFunction creates the workspace, geocodes and saves
					// the layer from these fields, so it relies on this step having run.
					GPFunctionUtilities.ParseOutputDEFeatureClass( outVal, m_paramsSupport.EnvManager, ref m_wsType,
						ref m_workspacePath, ref m_FCName, ref m_layerPath );
				}
                if (m_customer)
                {
                    try
                    {
                        // The segmentation base and volume field are enabled only when a
                        // segmentation task exists.
                        bool segmentationTaskExists = DatasetUtilities.SegmentationTaskExists();
                        m_paramsSupport.EnableParameter(IN_SEGMENTATION_BASE, segmentationTaskExists);
                        m_paramsSupport.EnableParameter(IN_VOLUME_INFO_FIELD, segmentationTaskExists);

                        bool createCustProfile = m_paramsSupport.GetBoolValue(IN_CREATE_CUSTOMER_PROFILE);
                        IGPParameter customerProfileName = m_paramsSupport.Name2Parameter(IN_CUSTOMER_PROFILE_NAME);
                        ((IGPParameterEdit)customerProfileName).Enabled = createCustProfile;
                        if (createCustProfile)
                        {
                            string custProfileName = m_paramsSupport.GetStringValue(IN_CUSTOMER_PROFILE_NAME);
                            if (string.IsNullOrEmpty(custProfileName))
                            {
                                m_paramsSupport.SetBadParameter(IN_CUSTOMER_PROFILE_NAME, 80292, "Profile name is required.");
                                bad = true;
                            }
                            else
                            {
                                //Check of Invalid Path Characters
                                List<char> invalidPathChars = new List<char>(Path.GetInvalidPathChars());
                                invalidPathChars.AddRange(new char[] { Path.VolumeSeparatorChar, Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
                                List<string> badCharacters = new List<string>();
                                // Each bad character is listed once; for example, "a/b:c/" reports
                                // "Invalid characters in profile name: / :".
                                foreach (var ch in custProfileName)
                                {
                                    if (invalidPathChars.Contains(ch) && !badCharacters.Contains(ch.ToString()))
                                    {
                                        badCharacters.Add(ch.ToString());
                                    }
                                }
                                if (badCharacters.Count > 0)
                                {
                                    m_paramsSupport.SetBadParameter(IN_CUSTOMER_PROFILE_NAME, 80292, "Invalid characters in profile name: " + string.Join(" ", badCharacters.ToArray()));
                                }
                                bad = badCharacters.Count > 0;
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                // Picture-symbol parameters from the base class are checked last, for both
                // variants.
                ValidatePictureSymbolParams(ref bad);
			}
			catch( Exception ex )
			{
				MsgUtilities.ShowErrorDlg( ex );
			}
			return m_paramsSupport.ParamMessages;
		}

		/// <summary>
		/// Called by the framework before ExecuteFunction; reads this tool's own parameter values
		/// into instance fields.
		/// </summary>
		protected override bool InitFunction(IGPMessages messages)
		{
            return Init(m_paramsSupport, messages);
		}

		/// <summary>
		/// Deletes any existing output, reads the table, locator, match-field mapping and name,
		/// link or store ID fields into instance fields, and wraps any failure other than
		/// cancellation as error 80004.
		/// </summary>
		public bool Init(GPParametersSupport paramsSupport, IGPMessages messages)
		{
			try
			{
				// Unpack parameters
                IDataElement df = paramsSupport.UnpackDataElement("OutputFeatureClass");
                try
                {
                    // Any existing output is removed first; a failed delete is ignored.
                    DeleteOutput(df);
                }
                catch { }

				ProgressorUtilities.SetMessage( m_trackCancel, RMW.GetStr("IDS_GPINITIALIZING",this));			

                m_inTable = paramsSupport.DecodeTable(IN_TABLE);

                if (!m_notUseDELocator)
                    UnpackLocator(paramsSupport);
                IAddressGeocoding aAG = null;
                try
                {
                    // A locator that is missing, is not an address geocoder or fails its own
                    // validation is reported as user error 80108.
                    aAG = (IAddressGeocoding) m_inLocator;
                    aAG.Validate();
                }
                catch
                {
                    throw new BAGPUserInfoException(80108);
                }

                // Reset here so a later run reads the locator parameter again unless a locator is
                // injected again.
                m_notUseDELocator = false;
                m_inMatchFields = "";
                IGPFieldInfo inputFields = paramsSupport.UnpackGPValue(IN_MATCH_FIELDS) as IGPFieldInfo;
                for (int i = 0; i < inputFields.Count; i++)
                {
                    string fieldName = inputFields.GetNewName(i);
                     
                    if (fieldName == "" || fieldName == "<none>")
                        fieldName = " "; // can't skip a field - blank could be first field in match fields => " " must be used to skip
                    if (m_inMatchFields == "")
                        m_inMatchFields = fieldName;
                    else
                        m_inMatchFields += "," + fieldName;
                }


                m_inNameField = paramsSupport.GetField(IN_NAME_FIELD_NAME).Name;

                if (m_customer)
                {
                    IField linkField = paramsSupport.GetField(IN_LINK_FIELD_NAME);
                    m_inLinkField = linkField.Name;
                }
                else
                {
                    // An existing ID field must be present in the table (80110); a new ID field
                    // name must not already be present (80111).
                    m_createNewStoreIDField = paramsSupport.GetStringValue(IN_WAY_TO_SPECIFY_STORE_ID_FIELD) == "CREATE_NEW";
                    m_inStoreIDField = paramsSupport.GetStringValue(IN_ID_FIELD_NAME);
                    if (!m_createNewStoreIDField)
                    {
                        if (m_inTable.Fields.FindField(m_inStoreIDField) < 0)
                            throw new BAGPException(80110);
                    }
                    else
                    {
                        if (m_inTable.Fields.FindField(m_inStoreIDField) >= 0)
                            throw new BAGPException(80111);
                    } 
                }

                if (m_customer)
                {
                    m_appendSegmentationCodes = paramsSupport.GetBoolValue(IN_APPEND_SEGMENTATION_CODES);

                    m_createCustomerProfile = paramsSupport.GetBoolValue(IN_CREATE_CUSTOMER_PROFILE);
                    m_customerProfileName = paramsSupport.GetStringValue(IN_CUSTOMER_PROFILE_NAME);
                    // These two values are read from the instance's own m_paramsSupport rather
                    // than from the paramsSupport argument.
                    m_profileBaseName = m_paramsSupport.GetStringValue(IN_SEGMENTATION_BASE);
                    m_volumeInfoFieldName = m_paramsSupport.GetStringValue(IN_VOLUME_INFO_FIELD);
                }

				// (End unpack)
			}
            catch (CancelException)
            {
                // Cancellation passes through unchanged; every other error becomes 80004 with the
                // tool name.
                throw;
            }
			catch(Exception ex)
			{
				throw new BAGPException( 80004, ex, Name );	// error unpacking parameters
			}
			return true;
		}

		/// <summary>
		/// Turns the locator parameter's text into a locator through the shared locator manager and
		/// stores it in m_inLocator, replacing any injected one.
		/// </summary>
		private void UnpackLocator(GPParametersSupport paramsSupport)
		{
            string locatorString = paramsSupport.GetStringValue(IN_LOCATOR);
            BAInterfaces.IBALocatorManager bALocatorManager = BALocatorManager.Instance;
            m_inLocator = bALocatorManager.GetLocatorFromString(locatorString);
		}

        /// <summary>
        /// Builds the field sets for geocoding. shortFields holds "ARC_" copies of the locator's
        /// address fields, adjusted for the target workspace. addFields holds the fields to add to
        /// the output: a new store ID, shortFields, ST_DESC and the tapestry code. totalFields
        /// estimates the whole output schema for the size check. The two strings are comma lists of
        /// the adjusted input names and the locator match-field names.
        /// </summary>
        public static void CreateAdditionalFields(ITable table, ILocator locator,
            bool isCustomersSetup, bool addTapestryCodeField, // for customers only
            bool createNewStoreIdField, string storeIDFieldName, // for stores only
            IWorkspace workspace,
            out string strInputFields, out string strMatchFields,
            out IFields addFields,
            out IFields shortFields,
            out IFields totalFields)
        {
            // All outputs get values even when locator is null; then the strings stay "" and
            // shortFields stays empty.
            strInputFields = "";
            strMatchFields = "";
            totalFields = new FieldsClass();
            addFields = new FieldsClass();
            shortFields = new FieldsClass();
            if (locator != null)
            {
                IFields otherFields = new FieldsClass(); // related addr fields, "ARC_"
                IFields locFields = (locator as IAddressInputs).AddressFields;
                IFields locMatchFields = (locator as IAddressGeocoding).MatchFields;
                for (int i = 0; i < locFields.FieldCount; i++)
                {
                    IField field = locFields.get_Field(i);
                    // Cloned so that renaming to "ARC_" does not change the locator's own field.
                    field = ((ESRI.ArcGIS.esriSystem.IClone)field).Clone() as IField;
                    (field as IFieldEdit).Name = "ARC_" + field.Name;
                    (otherFields as IFieldsEdit).AddField(field);
                }

                IFieldChecker pFieldChecker = new FieldCheckerClass();
                pFieldChecker.ValidateWorkspace = workspace;
                IEnumFieldError outEnumFieldError;
                // FieldChecker adjusts the "ARC_" names for the target workspace and returns them
                // in shortFields, replacing the empty set created above.
                pFieldChecker.Validate(otherFields, out outEnumFieldError, out shortFields);
                // Releases the COM field checker right after use.
                if (System.Runtime.InteropServices.Marshal.IsComObject(pFieldChecker)) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(pFieldChecker);

                // Reads the adjusted names position by position against the locator's address
                // fields.
                for (int i = 0; i < locFields.FieldCount; i++)
                {
                    if (strInputFields != "") strInputFields += ",";

                    strInputFields += shortFields.get_Field(i).Name;
                }

                for (int i = 0; i < locMatchFields.FieldCount; i++)
                {
                    if (strMatchFields != "") strMatchFields += ",";

                    strMatchFields += locMatchFields.get_Field(i).Name;
                }
            }

            IFieldsEdit pFieldsEdit = totalFields as IFieldsEdit;
            // totalFields is filled only when both table and locator are present, so the size
            // check in ExecuteFunction sees only the store extras otherwise.
            if (table != null && locator != null)
            {
                IFields matchFields = (locator as IAddressGeocoding).MatchFields;
                for (int i = 0; i < matchFields.FieldCount; i++)
                {
                    pFieldsEdit.AddField(matchFields.get_Field(i));
                }
                for (int i = 0; i < table.Fields.FieldCount; i++)
                {
                    if (table.Fields.get_Field(i).Type != esriFieldType.esriFieldTypeOID)
                    {
                        pFieldsEdit.AddField(table.Fields.get_Field(i));
                    }
                }
            }

            IFieldsEdit addFieldsEdit = addFields as IFieldsEdit;
            // Only for stores in "CREATE_NEW" mode: an integer field is added to both the added
            // fields and the estimate.
            if (!isCustomersSetup && !string.IsNullOrEmpty(storeIDFieldName))
            {
                if (createNewStoreIdField)
                {
                    IField fields = new FieldClass();
                    (fields as IFieldEdit).Type = esriFieldType.esriFieldTypeInteger;
                    (fields as IFieldEdit).Name = storeIDFieldName;
                    addFieldsEdit.AddField(fields);
                    pFieldsEdit.AddField(fields);
                }
            }

            for (int i = 0; i < shortFields.FieldCount; i++)
            {
                addFieldsEdit.AddField(shortFields.get_Field(i));
                pFieldsEdit.AddField(shortFields.get_Field(i));
            }

            // ST_DESC is added only when the estimate does not already hold a field of that name,
            // for example one from the input table.
            if (!isCustomersSetup && totalFields.FindField(LONG_DESCR) == -1) // StoreName
            {
                IField storeDescField = new FieldClass();
                (storeDescField as IFieldEdit).Type = esriFieldType.esriFieldTypeString;
                (storeDescField as IFieldEdit).Name = LONG_DESCR;
                (storeDescField as IFieldEdit).Length = 255;
                addFieldsEdit.AddField(storeDescField);
                pFieldsEdit.AddField(storeDescField);
            }
            if (isCustomersSetup)
            {
                //add tapestry code field
                IField tapMAIDField = new FieldClass();
                // The tapestry field goes into addFields only, so it is not counted in totalFields
                // for the size check.
                if (addTapestryCodeField)
                {
                    IFieldEdit fieldEditTap = tapMAIDField as IFieldEdit;
                    fieldEditTap.Name = TapestryCodeFieldName;
                    fieldEditTap.AliasName = "Tapestry Code";
                    fieldEditTap.Type = esriFieldType.esriFieldTypeString;
                    addFieldsEdit.AddField(tapMAIDField);
                }
            }
        }

        /// <summary>
        /// Uses the fields set by Init and by Validate's output parsing; geocodes inside a block
        /// whose cleanup restores uninterrupted batching and manages the workspace lifetime.
        /// </summary>
        protected override void ExecuteFunction( IGPMessages messages )
		{
            string linkField, addrKeyField;
            IFields addFields, shortFields, totalFields, fixedAddFields;

            if (m_customer)
            {
                ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_GPGEOCODINGCUSTS", this));
            }
            else
            {
                ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_GPGEOCODINGSTORES", this));
            }

            // Uninterrupted batching is turned off when called from the wizard; the action given
            // to the first AutoCleanup sets it back to true.
            if (InvokedFromWizard)
                GeocodingUtilities.SetCentrusUninterruptedBatching(false);
            else
                GeocodingUtilities.SetCentrusUninterruptedBatching(true);

            IWorkspace workspace = CreateWorkspace(m_workspacePath, m_wsType);
            using (var restoreLimit = new AutoCleanup(() =>
                    {
                            GeocodingUtilities.SetCentrusUninterruptedBatching(true);
                    }))
            using (var manageWorkspace = new AutoCleanup(() => ManageLifetime(workspace)))
            {
                // The two string outputs land in linkField and addrKeyField and are later passed
                // to CreateLayerOfGeocodedCustomers as the input and match field lists.
                CreateAdditionalFields(m_inTable, m_inLocator, m_customer, m_appendSegmentationCodes, m_createNewStoreIDField, m_inStoreIDField, workspace,
                    out linkField, out addrKeyField, out addFields, out shortFields, out totalFields);

                bool useMultiVersionGeocodeTable = false;
                int maxRecordLength = 0;
                // Row count and summed field lengths give a rough output size; the long casts
                // below keep the product from overflowing int.
                int inputRowCount = m_inTable.RowCount(null);
                switch (m_wsType)
                {
                    case DBUtilities.WorkspaceType.PersonalGDB:
						// The Personal Geodatabase format has a 2 GB file limit. If you are working with a feature
						// dataset contained by a personal geodatabase, this limit applies to the geodatabase as a whole,
						// not to each feature class or table within the feature dataset. All feature classes
						// within a personal geodatabase are stored in the <Database>.mdb Microsoft Access file.
						// The limit includes the field data, system tables, system indexes, feature indexes (spatial
						// and attribute), and any other custom tables.
						for(int iField=0; iField<totalFields.FieldCount; iField++)
                        {
                            // The summed Length of every field is used as the record size.
                            maxRecordLength += totalFields.get_Field(iField).Length;
                        }
						// We need extra overhead for indexing and other gdb overhead
						if ( (long)inputRowCount * maxRecordLength > 2147221504L)
                        {
                            useMultiVersionGeocodeTable = true;
                        }
                        break;

                    case DBUtilities.WorkspaceType.FileGDB:
                        // File geodatabases start from 1 for the object ID before adding field
                        // lengths; for example, 1,000,000 rows of 2,200 bytes make 2,200,000,000,
                        // above 2,147,418,112, so the table is rejected.
                        maxRecordLength = 1; // For object id
                        for (int iField = 0; iField < totalFields.FieldCount; iField++)
                        {
                            maxRecordLength += totalFields.get_Field(iField).Length;
                        }
						// We need extra overhead for indexing and other gdb overhead
						if ((long)inputRowCount * maxRecordLength > 2147418112L)
                        {
                            useMultiVersionGeocodeTable = true;
                        }
                        break;
                }
                // Only the personal and file geodatabase cases can set the flag; other workspace
                // types skip the size check.
                if (useMultiVersionGeocodeTable)
                {
                    // The just-created workspace is removed before reporting user error 80112: for
                    // a file geodatabase the .gdb directory itself, otherwise the directory
                    // containing the workspace path.
                    DBUtilities.DeleteWorkspace(workspace);
                    if (m_wsType == DBUtilities.WorkspaceType.SDE || m_wsType == DBUtilities.WorkspaceType.PersonalGDB)
                    {
                        IOUtilities.DeleteDirectory(Path.GetDirectoryName( m_workspacePath));
                    }
                    else if (m_wsType == DBUtilities.WorkspaceType.FileGDB)
                    {
                        IOUtilities.DeleteDirectory(m_workspacePath);// is a GDB
                    }
                    throw new BAGPUserInfoException(80112); // the table is too big for the output workspace
                }
                string customerProfilePath = "";
                IPropertySet fieldsToCopy;

                // Produces the feature class together with fieldsToCopy (output field name to
                // original input field name) and fixedAddFields (the added fields under the names
                // they received in the output).
                IFeatureClass featureClass = GeocodingUtilities.GeocodeTable((IFeatureWorkspace)workspace, m_FCName, m_inTable,
                                                               m_inLocator, m_inMatchFields, m_trackCancel, out fieldsToCopy, addFields, out fixedAddFields, out customerProfilePath);

                // The feature class is released with the managed objects when the function ends.
                ManageLifetime(featureClass);

                int volumeInfoFieldIndex = -1;

                // Runs after geocoding because it writes into the geocoded features.
                FillNewFields(featureClass, fieldsToCopy, m_inLinkField, addFields, shortFields, fixedAddFields, m_inMatchFields, m_customer, m_createNewStoreIDField, m_inStoreIDField,
                    volumeInfoFieldIndex, Name, messages);

                if (m_customer)
                {
                    // Runs only for customers with profile creation or code appending selected,
                    // and only when a creator is available; failures are wrapped as error 80022.
                    if (m_createCustomerProfile || m_appendSegmentationCodes)
                    {
                        if (GPCreateByTableBase.SegmentationProfileCreator != null)
                        {
                            try
                            {
                                GPCreateByTableBase.SegmentationProfileCreator.InitCreateProfile(m_profileBaseName, messages);
                                // Index -1 tells the creator there is no tapestry field when codes
                                // are not appended.
                                int tapCodeFieldIndex = m_appendSegmentationCodes ? featureClass.FindField(TapestryCodeFieldName) : -1;
                                string customProfilePath = Path.Combine(GPCreateByTableBase.SegmentationProfileCreator.SegProfilesFolder, m_customerProfileName);
                                GPCreateByTableBase.SegmentationProfileCreator.CreateProfile(customProfilePath, m_profileBaseName, featureClass, tapCodeFieldIndex, m_volumeInfoFieldName, messages);
                            }
                            catch(Exception ex)
                            {
                                throw new BAGPException(80022, ex, Name);
                            }
                        }
                    }
                }

                // Runs for both variants; the negated customer flag is passed as isStoreSetup.
                CreateLayerOfGeocodedCustomers(featureClass, m_layerPath, m_inLocator, fieldsToCopy, linkField, addrKeyField,
                    m_inLinkField, m_inStoreIDField, m_inNameField, m_metaValues, !m_customer, m_trackCancel);

            }
            return;
        }

        // extracted for use by geocoding wizard, which performs geocoding one record at time.
        public static void FillNewFields(IFeatureClass featureClass, IPropertySet fieldsToCopy,
            string linkField, IFields addFields, IFields shortFields, IFields fixedAddFields, 
            string matchFields, bool isCustomerSetup, bool createNewStoreIDField, string storeIDFieldName, 
            int volumeInfoFieldIndex, string gpFunctionName, IGPMessages messages)
        {
            // The first "ARC_" field, or null when the locator had no address fields; its values
            // are later shortened where needed.
            string overflowFieldName = shortFields.FieldCount > 0 ? shortFields.get_Field(0).Name : null; // could be empty addr fields

            // Starts as a no-op so that later += steps always have a delegate to combine with.
            Action<IFeature> updates = (f) => { };

            if (!isCustomerSetup && !string.IsNullOrEmpty(storeIDFieldName))
            {
                if (createNewStoreIDField)
                {
                    // The field is looked up in addFields and then renamed through fixedAddFields
                    // at the same index, because the output may hold it under a changed name.
                    int index = addFields.FindField(storeIDFieldName);
                    string fld = fixedAddFields.get_Field(index).Name;
                    // Find store id field in geocoding table.
                    index = featureClass.Fields.FindField(fld);
                    int counter = 0;
                    updates += (f) =>
                    {
                        // The captured counter numbers features 1, 2, 3, … in cursor order within
                        // a single FillNewFields call.
                        f.set_Value(index, ++counter);
                    };
                }
            }

			object dataFieldsH;
            object dataFieldsV;

            string[] matchFieldArray = matchFields.Split(',');
            // Property names are output field names and values are the original input field names,
            // so a value can be traced back to its output field.
            fieldsToCopy.GetAllProperties(out dataFieldsH, out dataFieldsV );
			object[] matchFieldsO = (object[]) dataFieldsV;
		
            // Translates each entry of the match list (an input field name) into its output field
            // name, then copies that field's value into the "ARC_" field at the same position.
            for (int i = 0; i < matchFieldArray.Length; i++)
            {
                string inputFieldAlias = matchFieldArray[i];
                for (int j = 0; j < matchFieldsO.Length; j++)
                {
                    if (inputFieldAlias == (string) matchFieldsO[j])
                    {
                        inputFieldAlias = ((string[])dataFieldsH)[j];
                        break;
                    }
                }

				// look up the arc field in the matched output, populate the new cloned fields from the datasource
                int dstIdx = featureClass.Fields.FindField(shortFields.get_Field(i).Name);
                int srcIdx = featureClass.Fields.FindField(inputFieldAlias);

                // These fields might have different names
                if (dstIdx >= 0 && srcIdx >= 0)
                {
                    updates += (f) =>
                    {
                        f.set_Value(dstIdx, f.get_Value(srcIdx));
                    };
                }
            }

            // For stores, ST_DESC is filled from "Addr_std", or from "Match_addr" when that field
            // is missing; the step is skipped when either side is not found.
            if (!isCustomerSetup)
            {
                // Description field
                int index = addFields.FindField(LONG_DESCR);
                string fld = index >= 0 ? fixedAddFields.get_Field(index).Name : null;
                // Find description field in geocoding table.
                index = fld != null ? featureClass.Fields.FindField(fld) : -1;
                int addrStdIndex = featureClass.Fields.FindField("Addr_std");
                if (addrStdIndex == -1)
                {
                    addrStdIndex = featureClass.Fields.FindField("Match_addr");
                }
                if (addrStdIndex != -1 && index != -1)
                {
                    updates += (f) =>
                    {
                        f.set_Value(index, f.get_Value(addrStdIndex));
                    };
                }
            }

            // Values in the first "ARC_" field are shortened by a helper when needed.
            if(overflowFieldName != null)
            {
                int idxArcAddressField = featureClass.FindField(overflowFieldName);
                updates += (f) =>
                {
                    DBUtilities.CutStringValueIfNeeded(f, idxArcAddressField);
                };
            }

            // An empty query filter covers all features, so every feature receives each collected
            // update.
            CursorUtilities.UpdateFeatures(featureClass, new QueryFilterClass(), updates);
        }

        /// <summary>
        /// Maps the link, store ID and name fields to their output names, builds a feature layer
        /// with aliases and an attached locator, saves it to layerPath and fills metaValues; used
        /// for both stores and customers.
        /// </summary>
        public void CreateLayerOfGeocodedCustomers(IFeatureClass featureClass, string layerPath,
            ILocator inLocator, IPropertySet fieldsToCopy,
            string strInputFields, string strMatchFields, // created above
            string linkField, string storeIDField, string nameField, //optional
			MetadataValues metaValues, 
			bool isStoreSetup, ITrackCancel trackCancel)
        {
            string newLinkField = linkField;
            string newStoreIDField = storeIDField;
            string newNameField = nameField;
            object tmpO;
            object tmpF;
            // Here the values (input names) are compared with the given field names and replaced
            // by the matching output names; a name with no match keeps its input value.
            fieldsToCopy.GetAllProperties(out tmpO, out tmpF);
            object[] fieldsH = (object[]) tmpF;
            for (int i = 0; i < fieldsH.Length; i++)
            {
                string key = fieldsH[i] as string;
                string val = ((object[])tmpO)[i] as string;
                if (key == linkField)
                {
                    newLinkField = val;
                }
                if (key == storeIDField)
                {
                    newStoreIDField = val;
                }
                if (key == nameField)
                {
                    newNameField = val;
                }
            }

			ProgressorUtilities.SetMessage(trackCancel, RMW.GetStr("IDS_GPCREATINGNEWLAYER",this));
			IGeoFeatureLayer geoLayer = new FeatureLayerClass();
			geoLayer.FeatureClass = featureClass;

			ProgressorUtilities.SetMessage(trackCancel, RMW.GetStr("IDS_GPCREATINGNEWFIELD",this));
			// The feature count sets the progress range, one step per feature plus one.
			int numRows = geoLayer.DisplayFeatureClass.FeatureCount(new QueryFilterClass());
			ProgressorUtilities.SetRange(trackCancel, 0, numRows+1, 1);
			ProgressorUtilities.SetMessage(trackCancel, RMW.GetStr("IDS_SAVINGNEWLAYER",this));

            // display geocoded fields' original (i.e. input data) field names as field alias in geocoded layer
			ITableFields layerFields = geoLayer as ITableFields;
			for(int f = 0; f < layerFields.FieldCount; f++)
            {
                IField field = layerFields.get_Field(f);
                try
                {
                    // Each output field is shown under its original input name; a missing property
                    // throws and is ignored, and an empty alias is skipped.
                    string newAlias = (string)fieldsToCopy.GetProperty(field.Name);
                    if (newAlias != "")
                        layerFields.get_FieldInfo(f).Alias = newAlias;
                }
                catch
                {
                }
            }
			// Relative paths are turned off before the locator is attached to the feature class
			// using the two comma lists; errors in either step are ignored.
			if (inLocator != null)
			{
				try
				{
					(inLocator as IGeocodingProperties).UseRelativePaths = false;
				}
				catch
				{
				}
				ILocatorDataset locDS = inLocator as ILocatorDataset;
				ILocatorWorkspace locWS = locDS.LocatorWorkspace;

				ILocatorAttach2 attach =  locWS as ILocatorAttach2;
				try
				{
					// create a "relationship" between the location and locator
				    attach.AttachLocator(inLocator, featureClass as ITable, strInputFields, strMatchFields);
				}
				catch
				{
				}
			}
            if (!isStoreSetup)
            {
                // Customer output gets an attribute index on the link field.
                GPFunctionUtilities.CreateAttributeIndex(featureClass as ITable, newLinkField);
            }

            ProgressorUtilities.TrackCancel(trackCancel);
			try
			{
				// A failed renderer leaves the layer with its default drawing.
				CreateRenderer( geoLayer, newLinkField);
			}
			catch (Exception)
			{
			}

            // The layer is named after the folder that holds the layer file; a layerPath ending in
            // "Stores\x.lyr" gives "Stores".
            geoLayer.Name = Path.GetFileName(Path.GetDirectoryName(layerPath));
            // A failed save is error 80007; after saving, the layer is disconnected from its data.
            if (!DBUtilities.SaveLayerFile(geoLayer, layerPath))
                throw new BAGPException(80007);
            (geoLayer as IDataLayer2).Disconnect();

            // Customers record the link field and stores the ID field; both record the name field,
            // and stores also record ST_DESC as the long description field.
            metaValues.FeatureClass = featureClass;
            if (!isStoreSetup)
            {
                metaValues.LinkField = newLinkField;
            }
            else
            {
                metaValues.IDField = newStoreIDField;
            }
            metaValues.NameField = newNameField;
			if (isStoreSetup)
			{
				metaValues.LongDescriptionFieldName = GPCreateByTableBase.LONG_DESCR;
			}
        }

		/// <summary>
		/// Drops references to the input table and locator after the base cleanup.
		/// </summary>
		protected override void CleanUpFunction()
		{
            base.CleanUpFunction();

			// destroy local vars
			m_inTable = null;
			m_inLocator = null;
			m_inNameField = "";
			
		}
		//INTERFACE IBALocatorReceiver Members

		public virtual  ILocator AddressLocator
		{
			// Returns whichever locator is current: injected, or unpacked by Init or
			// GetOutputFields.
			get
			{
				return m_inLocator;
			}
			// Stores the locator and marks it as injected, so Validate and Init use it instead of
			// the locator parameter.
			set
			{
				m_inLocator = value;
				m_notUseDELocator = true;
			}
		}

        /// <summary>
        /// Builds a preview of the output schema: the locator's match fields, every non-OID table
        /// field, and for stores the optional new ID field and ST_DESC; it returns an empty set
        /// when the table or locator cannot be read.
        /// </summary>
        protected override IFields GetOutputFields()
        {
            IFields newFields = new FieldsClass();
            IFieldsEdit fieldsEdit = newFields as IFieldsEdit;

            // Also sets m_inTable as a side effect.
            m_inTable = m_paramsSupport.DecodeTable(IN_TABLE);

            // Always reads the locator parameter, replacing a locator set through AddressLocator.
            UnpackLocator(m_paramsSupport);

 
            if (m_inTable == null || m_inLocator == null) 
                return newFields;


            IAddressGeocoding aAG = null;
            aAG = (IAddressGeocoding) m_inLocator;

            IFields matchFields = aAG.MatchFields;
            for (int i = 0; i < matchFields.FieldCount; i++)
            {
                IClone clone = matchFields.get_Field(i) as IClone;
                fieldsEdit.AddField(clone.Clone() as IField);
            }

            for (int i = 0; i < m_inTable.Fields.FieldCount; i++)
            {
                if (m_inTable.Fields.get_Field(i).Type != esriFieldType.esriFieldTypeOID)
                {
                    IClone field = m_inTable.Fields.get_Field(i) as IClone;
                    fieldsEdit.AddField(field.Clone() as IField);
                }
            }

            if (!m_customer)
            {
                // Updates the store ID mode and field name in the instance fields as a side
                // effect.
                m_createNewStoreIDField = m_paramsSupport.GetStringValue(IN_WAY_TO_SPECIFY_STORE_ID_FIELD) == "CREATE_NEW";
                if (m_createNewStoreIDField)
                {
                    m_inStoreIDField = m_paramsSupport.GetStringValue(IN_ID_FIELD_NAME);
                    IField fields = new FieldClass();
                    (fields as IFieldEdit).Type = esriFieldType.esriFieldTypeInteger;
                    (fields as IFieldEdit).Name = m_inStoreIDField;
                    fieldsEdit.AddField(fields);
                }

                {
                    IField field = new FieldClass();
                    (field as IFieldEdit).Type = esriFieldType.esriFieldTypeString;
                    (field as IFieldEdit).Name = LONG_DESCR;
                    (field as IFieldEdit).Length = 255;
                    fieldsEdit.AddField(field);
                }
            }

            return newFields;
        }
    }
}
