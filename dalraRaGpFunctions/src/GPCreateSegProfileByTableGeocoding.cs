/*
 * Turns a table of customer addresses into a segmentation profile: the table is geocoded into a
 * shapefile, each geocoded customer gets a segment code, and per-segment customer counts, volumes
 * and percentage weights are written to a profile folder. Validate sets up the locator and chooses
 * the counter (a Zip+4 lookup or geography-level tables), and must run before InitFunction, which
 * reads the parameters and checks the segmentation task; ExecuteFunction then geocodes and calls
 * CreateProfile. Counters buffer customers, look up segment codes for their IDs in batches, and
 * add into count arrays they share with CreateProfile. A static OID-to-segment-code map collects
 * each customer's code so SetFieldValues can write it back into the geocoded features.
 */
namespace dalraRa.GpFunctions
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Data;
	using System.Diagnostics.CodeAnalysis;
	using System.IO;
	using System.Linq;
	using System.Text;
	using System.Runtime.InteropServices;
	using DocumentFormat.OpenXml.VariantTypes;
	using esriBA;
	using dalraRa.Common;
	using dalraRa.FunctionFactory;
	using ESRI.ArcGIS.esriSystem;
	using ESRI.ArcGIS.Geoprocessing;
	using ESRI.ArcGIS.Geodatabase;
	using ESRI.ArcGIS.Location;
	using BAInterfaces = esriBA.Common.Interfaces;

	using BAGPException = dalraRa.Common.BAGPException;

	[Guid("79E4B74E-92C5-49fa-93A8-50A515CED25C")]
	[ProgId("dalraRa.BA9Segmentation.GPCreateSegProfileByTableGeocoding")]
	public class GPCreateSegProfileByTableGeocoding : BaseSegmentationGPFunction, ISegmentationProfileCreator
	{
		#region messages
		/// <summary>
		/// Localized captions, error texts and progress texts, each read from resources once in the
		/// constructor, the only place readonly fields can be assigned.
		/// </summary>
		private readonly string GPNAME_DISPLAYNAME;
		private readonly string GPNAME_DESCRIPTION;
		readonly string CAPT_IN_GEOCODE_TABLE;
		readonly string CAPT_GEOCODE_MATCH_FIELDS;
		readonly string CAPT_VOLUME_INFO_FIELD;
		readonly string CAPT_MAIN_LAYER;
		readonly string CAPT_QMS_GEOCODING_PARAMS;
		readonly string CAPT_DOMCODE_FIELD_NAME;
		readonly string CAPT_SEG_PROFILE;
		readonly string CAPT_SEG_PROFILE_COMMENTS;

		readonly string ERR_BA9_NOT_LOADED;
		readonly string ERR_NULL_GPVALUE;
		readonly string ERR_DATASET_IS_NOT_TABLE;
		readonly string ERR_UNKNOWN_PARAMETER_TYPE;
		readonly string ERR_UNKNOWN;
		readonly string ERR_BA9_CANT_GET_REPOSITORY;
		readonly string ERR_DOMCODE_FIELD_NOT_FOUND;
		readonly string ERR_MAIN_LAYER_NOT_SET;
		readonly string ERR_DOMCODE_FIELD_NOT_INTEGER;
		readonly string ERR_EMPTY_PARAMETER_FAILURE;
		readonly string ERR_IN_TABLE_NOT_SET;
		readonly string ERR_VOLINFO_FIELD_NOT_FOUND_IN_TABLE;
		readonly string ERR_VOLUME_INFO_FIELD_NOT_NUMERIC;
		readonly string ERR_EMPTY_MAIN_LAYER;
		readonly string ERR_CANT_CREATE_SEG_PROFILE_ITEM;
		readonly string ERR_NULL_INTERSECT_CUST_LAYER_AND_MAIN_LAYER;
		readonly string ERR_CANT_GET_GEOCODER_PARAMS;
		readonly string ERR_DOMCODE_FIELD_NOT_SPECIFIED;

		readonly string MSG_PARAMETER_VALID;
		readonly string MSG_CREATE_NEW_SEG_PROFILE_ITEM;

		readonly string MSG_IN_TABLE_GEOCODE;
		readonly string MSG_CALC_SEG_PROFILE;
		readonly string MSG_WRITE_TO_SEG_PROFILE;

		#endregion

		/// <summary>
		/// Parameter names; ParameterInfo registers them and Validate and InitFunction look values
		/// up by these exact strings, so a rename must match everywhere.
		/// </summary>
		public const string IN_TABLE = "Dataset";
		public const string IN_MATCH_FIELDS = "MatchFields";
		public const string IN_VOLUME_INFO_FIELD_NAME = "InputVolumeInfoFieldName";
		public const string IN_PROFILE_BASE_NAME = "SegmentationBase";
		public const string IN_PROFILE_FOLDER = "ProfileFolder";
		public const string IN_PROFILE_COMMENTS = "InputProfileComments";
		public const string IN_CREATE_CUSTOMER_LAYER = "CreateCustomerLayerForSegmentationProfile";
		public const string IN_GEOCODED_CUSTOMER_FEATURE_CLASS = "GeocodedCustomerFeatureClass";

		// create geocoded requests batches of 5 records
		const int m_geocodingBatchRecordCount = 5;

		private const string GPNAME_CATEGORY = "Segmentation Profiles";
		private const string GPNAME_NAME = "CreateSegProfileByTableGeocoding";

		/// <summary>
		/// Set in InitFunction or InitCreateProfile; CreateProfile reads the cluster list and
		/// cluster info from it, so one of those must run first.
		/// </summary>
		private dalraRa.Common.SegmentationTask m_SegmentationTask = null;
		/// <summary>
		/// Created in InitFunction or InitCreateProfile, then filled and serialized at the end of
		/// CreateProfile.
		/// </summary>
		private dalraRa.Common.SegProfileMetadataClass m_profileMetadata = null;

		private string m_volumeInfoFieldName;
		/// <summary>
		/// Index of the volume field in the input table, not in the geocoded output; it is passed
		/// to FillNewFields.
		/// </summary>
		private int m_idxVolumeInfoField;
		/// <summary>
		/// First profile base offered by ParameterInfo, or empty when there are none; Validate
		/// tests the base parameter against it.
		/// </summary>
		private string m_profileBaseDefault;
		private string m_profileBaseName;

		private string m_profileFolder;
		/// <summary>
		/// Free folder name under the profiles folder, computed by ParameterInfo as the default
		/// output folder and reused by Validate's directory test.
		/// </summary>
		private string m_profileFolderDefault;
		private string m_profileComments = "";
		private bool m_createCustomerLayer;
		/// <summary>
		/// Read only when the customer layer option is on; ExecuteFunction writes the geocoded
		/// shapefile here and a .lyr file with the same name beside it.
		/// </summary>
		private string m_geocodedCustomerFeatureClassPath;

		private ITable m_inTable = null;
		/// <summary>
		/// Chosen in Validate from the Zip+4 option; InitFunction validates it and ExecuteFunction
		/// geocodes with it.
		/// </summary>
		private ILocator m_Locator;
		/// <summary>
		/// Comma-separated input field names in geocoder-field order, with a single space for each
		/// unmatched field; built by InitFunction and passed to the geocoding calls.
		/// </summary>
		private string m_matchFields;
		/// <summary>
		/// Set in Validate; false selects the geography-level counter and the standard segmentation
		/// locator.
		/// </summary>
		private bool m_useZip4 = false;
		/// <summary>
		/// Zip4CustomerCounter or GeographyLevelInfoCollection, chosen in Validate;
		/// InitCreateProfile always sets the latter. CreateProfile feeds every geocoded feature
		/// through it.
		/// </summary>
		private ICounter m_counter;

		/// <summary>
		/// Shared by all instances: CreateProfile clears it, the counters (or the layer-based path)
		/// fill it with a segment code per geocoded feature OID, and SetFieldValues writes those
		/// codes into the feature class.
		/// </summary>
		public static Dictionary<int, object> CustomerOIDtoSegmentCode = new Dictionary<int, object>();

		/// <summary>
		/// Table seen by the previous Validate call, compared with the current one to decide
		/// whether the match-field list must be rebuilt.
		/// </summary>
		private IDETable ipOldTable;

		/// <exclude/>
		public GPCreateSegProfileByTableGeocoding()
		{
			// This is a must, because pull down segmentation profile base list uses SegmentationTask object.
			SegUtils.GetSegmentationTask();

			// Each text is resolved by its resource ID once, at construction.
			GPNAME_DISPLAYNAME = RMW.GetStr("IDS_CAPT_BGT_GPFUNC_DISPAYNAME", this);
			GPNAME_DESCRIPTION = RMW.GetStr("IDS_CAPT_BGT_GPFUNC_DESCRIPTION", this);
			CAPT_IN_GEOCODE_TABLE = RMW.GetStr("IDS_CAPT_IN_GEOCODE_TABLE", this);
			CAPT_GEOCODE_MATCH_FIELDS = RMW.GetStr("IDS_CAPT_GEOCODE_MATCH_FIELDS", this);
			CAPT_VOLUME_INFO_FIELD = RMW.GetStr("IDS_CAPT_CCT_GPFUNC_VOLUME_INFO_FIELD", this);
			CAPT_MAIN_LAYER = RMW.GetStr("IDS_CAPT_MAIN_LAYER", this);
			CAPT_DOMCODE_FIELD_NAME = RMW.GetStr("IDS_CAPT_DOMCODE_FIELD_NAME", this);
			CAPT_SEG_PROFILE = RMW.GetStr("IDS_CAPT_CCT_GPFUNC_SEG_PROFILE", this);
			CAPT_SEG_PROFILE_COMMENTS = RMW.GetStr("IDS_CAPT_CCT_GPFUNC_SEG_PROFILE_COMMTS", this);
			CAPT_QMS_GEOCODING_PARAMS = RMW.GetStr("IDS_CAPT_QMS_GEOCODING_PARAMS", this);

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
			ERR_DOMCODE_FIELD_NOT_SPECIFIED = RMW.GetStr("IDS_ERR_DOMCODE_FIELD_NOT_SPECIFIED", this);

			MSG_IN_TABLE_GEOCODE = RMW.GetStr("IDS_MSG_IN_TABLE_GEOCODE", this);
			MSG_PARAMETER_VALID = RMW.GetStr("IDS_MSG_PARAMETER_VALID", this);
			MSG_CREATE_NEW_SEG_PROFILE_ITEM = RMW.GetStr("IDS_MSG_CREATE_NEW_SEG_PROFILE_ITEM", this);
			MSG_CALC_SEG_PROFILE = RMW.GetStr("IDS_MSG_CALC_SEG_PROFILE", this);
			MSG_WRITE_TO_SEG_PROFILE = RMW.GetStr("IDS_MSG_WRITE_TO_SEG_PROFILE", this);

			// Identity, category, help and metadata settings kept in fields inherited from the
			// base class.
			m_name = GPNAME_NAME;
			m_displayName = GPNAME_DISPLAYNAME;
			m_category = GPNAME_CATEGORY;
			m_description = GPNAME_DESCRIPTION;
			m_funcFactory = FunctionFactoryClass.Instance;
			m_metadataFile = "CreateSegProfileByTableGeocoding_ba.xml";
			m_helpContext = 15060006;
		}

		/// <summary>
		/// Rebuilds the whole parameter list on every read: input table, address match fields tied
		/// to the table, an optional numeric volume field, a profile base picked from a coded list,
		/// the output profile folder, optional comments, the customer-layer switch (default true),
		/// the optional output feature class tied to the table so a value can be derived for it,
		/// and the Zip+4 switch (default false). An exception is shown in an error dialog and the
		/// parameters added so far are still returned.
		/// </summary>
		public override IArray ParameterInfo
		{
			get
			{
				try
				{
					// Clear parameters before creating anew.
					m_paramsSupport.Clear();

					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputParam(IN_TABLE, CAPT_IN_GEOCODE_TABLE, new DETableTypeClass(), ""));

					IGPParameterEdit p = m_paramsSupport.CreateInputParam(IN_MATCH_FIELDS, RMW.GetStr("IDS_INPUT_ADDRESS", this), new GPFieldInfoTypeClass(), "");
					// The field alias control is optional; if its class cannot be created the
					// parameter keeps its default control.
					try
					{
						p.ControlCLSID = m_paramsSupport.CreateUID("esriGeoprocessingUI.MdAssignFieldAliasCtrl");
					}
					catch
					{}

					m_paramsSupport.AddParameter(p, IN_TABLE);

					// Only small integer, integer, single and double fields can be chosen as the
					// volume field.
					IGPFieldDomain gpFieldDomain = new GPFieldDomainClass();
					gpFieldDomain.AddType(esriFieldType.esriFieldTypeSmallInteger);
					gpFieldDomain.AddType(esriFieldType.esriFieldTypeInteger);
					gpFieldDomain.AddType(esriFieldType.esriFieldTypeSingle);
					gpFieldDomain.AddType(esriFieldType.esriFieldTypeDouble);

					IGPParameterEdit inputFieldParam = m_paramsSupport.CreateInputFieldParam(
														IN_VOLUME_INFO_FIELD_NAME,
														RMW.GetStr("IDS_CAPT_CCT_GPFUNC_VOLUME_INFO_FIELD", this),
														IN_TABLE,
														gpFieldDomain);
					inputFieldParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
					m_paramsSupport.AddParameter(inputFieldParam);

					string[] profileBases = SegUtils.GetProfileBases();
					// Example: bases A and B make A the default; with no bases the default is
					// empty.
					m_profileBaseDefault = profileBases.Length > 0 ? profileBases[0] : "";

					IGPCodedValueDomain pathCds = new GPCodedValueDomainClass();
					foreach (string profileBase in profileBases)
						pathCds.AddStringCode(profileBase, profileBase);

					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputStringParam(IN_PROFILE_BASE_NAME, RMW.GetStr("IDS_PROFILE", this), pathCds, m_profileBaseDefault));

					// Default profile folder.
					m_profileFolderDefault = IOUtilities.GetFreeFilename(SegProfileUtilities.GetSegProfilesFolderPath(), "Profile");

					IGPParameterEdit outputFolderParam = m_paramsSupport.CreateOutputParam(
																			IN_PROFILE_FOLDER,
																			RMW.GetStr("IDS_CAPT_CCT_GPFUNC_SEG_PROFILE", this),
																			new ESRI.ArcGIS.DataSourcesFile.DEFolderTypeClass(),
																			m_profileFolderDefault);
					m_paramsSupport.AddParameter(outputFolderParam);

					IGPParameterEdit commentsParam =
						m_paramsSupport.CreateInputStringParam(IN_PROFILE_COMMENTS,
											RMW.GetStr("IDS_CAPT_CCT_GPFUNC_SEG_PROFILE_COMMTS", this),
											"");
					commentsParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
					m_paramsSupport.AddParameter(commentsParam);

					IGPParameterEdit createCustomerLayerParam =
						m_paramsSupport.CreateInputBoolParam(
							IN_CREATE_CUSTOMER_LAYER,
							RMW.GetStr("IDS_CAPT_CCT_GPFUNC_SEG_PROFILE_CREATE_CUSTOMER_LAYER", this),
							true);
					createCustomerLayerParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
					m_paramsSupport.AddParameter(createCustomerLayerParam);

					IGPParameterEdit geocodedCustomersParam =
						m_paramsSupport.CreateOutputFCParam(
							IN_GEOCODED_CUSTOMER_FEATURE_CLASS,
							RMW.GetStr("IDS_CAPT_CCT_GPFUNC_SEG_PROFILE_GEOCODED_CUSTOMER_FEATURE_CLASS", this));
					// Need for the setting derived value for this parameter
					m_paramsSupport.AddParameter(geocodedCustomersParam, IN_TABLE);
					geocodedCustomersParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;

					IGPParameterEdit useZip4Locator = m_paramsSupport.CreateInputBoolParam(
														 /* name */ "UseZip4Locator",
														 /* display_name */ RMW.GetStr("IDS_SEG_USE_ZIP4_LOCATOR", this),
														 /* default_value */ false);
					useZip4Locator.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
					m_paramsSupport.AddParameter(useZip4Locator);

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
		/// Runs on each parameter change: resolves the input table, picks the locator and counter,
		/// keeps the address match-field list in step with the locator and table, and derives a
		/// default output feature-class path. Problems are reported through parameter messages; an
		/// exception goes to an error dialog and the messages gathered so far are returned.
		/// </summary>
		public override IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
		{
			try
			{
				base.Validate(paramvalues, updateValues, envMgr);
				bool paramsAreBad = false;

				// The table parameter may hold a table, a table view or a feature layer; each is
				// reduced to its table element, and any other value leaves ipTable null.
				IDETable ipTable = null;
				if (!m_paramsSupport.IsParameterBad(IN_TABLE))
				{
					IGPValue ipGPVal = m_paramsSupport.UnpackGPValue(IN_TABLE);
					ipTable = ipGPVal as IDETable;
					if (ipTable == null)
					{
						IGPTableView ipTableView = ipGPVal as IGPTableView;
						if (ipTableView != null)
						{
							ipTable = ipTableView.DETable;
						}
						else
						{
							ESRI.ArcGIS.Carto.IGPFeatureLayer ipFeatureLayer = ipGPVal as ESRI.ArcGIS.Carto.IGPFeatureLayer;
							if (ipFeatureLayer != null)
							{
								IDEFeatureClass ipFC = ipFeatureLayer.DEFeatureClass;
								ipTable = ipFC as IDETable;
							}
						}
					}
				}

				// When the Zip+4 locator is not available the option is forced off and disabled,
				// so it cannot be switched back on.
				ILocator ipGeocodeLocator = LocatorUtilities.GetSegmentationLocator(true);
				if (ipGeocodeLocator == null)
				{
					m_paramsSupport.SetBoolValue("UseZip4Locator", false);
					m_paramsSupport.EnableParameter("UseZip4Locator", false);
				}

				m_useZip4 = m_paramsSupport.GetBoolValue("UseZip4Locator");

				if (m_useZip4)
				{
					m_Locator = ipGeocodeLocator;
				}
				else
				{
					m_Locator = LocatorUtilities.GetSegmentationLocator(false);
				}

				m_Locator = LocatorUtilities.GetSegmentationLocator(m_useZip4);

				// A new counter is made on every Validate, so it always matches the current Zip+4
				// setting.
				m_counter = m_useZip4 ? ((ICounter)new Zip4CustomerCounter()) : ((ICounter)new GeographyLevelInfoCollection());

				IAddressInputs addrInputs = m_Locator as IAddressInputs;

				IGPFieldInfo matchFields = m_paramsSupport.UnpackGPValue(IN_MATCH_FIELDS) as IGPFieldInfo;
				IFields geocoderFields = null;
				IFields tableFields = null;
				if (matchFields != null)
				{
					IGPCodedValueDomain pDomain = new GPCodedValueDomainClass();
					IFieldEdit pFld = new FieldClass();
					// field name for <none>
					pFld.Name = "<none>";
					pDomain.AddCode((IGPValue)pFld, "<none>");
					if (ipTable != null)
					{
						tableFields = ipTable.Fields;
						int nNumFields = tableFields.FieldCount;
						IField pField = null;
						string strFieldName = null;
						for (int i = 0; i < nNumFields; i++)
						{
							pField = tableFields.get_Field(i);
							strFieldName = pField.Name;
							// field name providing the matching to the geocoder inputs
							pDomain.AddCode((IGPValue)pField, strFieldName);
						}
					}

					IGPFieldInfoDomain pFieldDomain = new GPFieldInfoDomainClass();
					pFieldDomain.CodedValueDomain = pDomain;
					m_paramsSupport.SetDomain(IN_MATCH_FIELDS, (IGPDomain)pFieldDomain);

					// Get the field matching to the geocoder inputs (addressing fields)
					// and restore correct value in certain cases.

					if (m_Locator == null)
					{
						// all fields should be 'none'
						if (updateValues) matchFields.RemoveAll();
					}
					else if ((geocoderFields = addrInputs.AddressFields) == null)
					{
						// Set message to user, null settings will be setting <none> for all fields
						m_paramsSupport.SetBadParameter(IN_MATCH_FIELDS, 80113);
						paramsAreBad = true;
						if (updateValues) matchFields.RemoveAll();
					}
					else
					{
						// Detect, whether a table has been changed
						bool bNeedToClear = false;
						// Check whether mactch fields correspond to allowed by the locator
						int nFldCountOld = matchFields.Count, nFldCountNew = geocoderFields.FieldCount;
						// The saved mapping is kept only if it lists the same geocoder fields in
						// the same order; e.g. saved names Address, Zip against locator fields
						// Address, City force a rebuild, as does any difference in count.
						if (nFldCountOld == nFldCountNew)
						{
							// Analyze fields by names
							for (int i = 0; i < nFldCountNew; i++)
							{
								string strOldName = matchFields.GetFieldName(i);
								IField newField = geocoderFields.get_Field(i);
								string strNewName = newField.Name;
								if (strOldName != strNewName)
								{
									bNeedToClear = true;
									break;
								}
							}
						}
						else
						{
							// Changes are detected in field numbers
							bNeedToClear = true;
						}
						// With matching geocoder fields, a rebuild is still needed when the table
						// differs from the one seen last time or no table is set.
						if (!bNeedToClear)
						{
							// Analyze, whether the table is the same
							if (ipTable != null && ipOldTable != null)
							{
								bool bIsSameTable = (ipTable as IClone).IsEqual(ipOldTable as IClone);
								if (!bIsSameTable) bNeedToClear = true;
							}
							else if (ipTable == null) bNeedToClear = true;
						}
						// Remember this table for the next Validate call, whether or not a rebuild
						// happens.
						ipOldTable = ipTable;

						// clear matching fields each time, if the table or geocoder were changed
						if (bNeedToClear) matchFields.RemoveAll();

						// Fetch matching field properties.

						bool allReqFldsAreNone = false;
						for (int i = 0; i < nFldCountNew; i++)
						{
							IField geocoderField = geocoderFields.get_Field(i);
							string geocoderFieldName = geocoderField.Name;
							string matchFieldName = null;
							// find a new match field
							if (bNeedToClear)
							{
								// try to match by some name
								if (tableFields != null)
								{
									object defNames = addrInputs.get_DefaultInputFieldNames(geocoderFieldName);
									string[] defaultInputFieldNames = (string[])defNames;
									int nNum = defaultInputFieldNames.Length;
									bool bContinued = false;
									for (int j = 0; !bContinued && j < nNum; j++)
									{
										if (tableFields.FindField(defaultInputFieldNames[j]) > -1)
										{
											matchFieldName = defaultInputFieldNames[j];
											bContinued = true;
										}
									}
									if (!bContinued)
									{
										// couldn't find required match for the geocoder field
										matchFieldName = "<none>";
									}
								}
								// Entries are added in geocoder-field order, which InitFunction
								// relies on when it joins the chosen names by position.
								matchFields.AddField(-1, geocoderFieldName, matchFieldName, true, esriGPFieldInfoSplitRule.esriGPFieldInfoSplitDefault);
							}
							else
							{
								// Keep the user's current choice for this geocoder field.
								matchFieldName = matchFields.GetNewName(i);
							}
							// Check, if all required fields match to "None"
							if (!allReqFldsAreNone)
							{
								bool fldRequired = geocoderField.Required;
								allReqFldsAreNone = fldRequired && (matchFieldName == "" || matchFieldName == "<none>");
							}
						} // for (i = ...)

						// Alert, if for all required match fields "None" is selected
						if (allReqFldsAreNone)
						{
							m_paramsSupport.SetBadParameter(IN_MATCH_FIELDS, 80218);
							paramsAreBad = true;
						}
					} // Else
				} // if matchFields != null
				m_paramsSupport.ValidateValue(IN_MATCH_FIELDS, true, ref paramsAreBad);

				// The result of the base test feeds paramsAreBad; the folder test checks the
				// output folder against its default.
				paramsAreBad |= m_paramsSupport.TestStringParam(IN_PROFILE_BASE_NAME, m_profileBaseDefault);
				m_paramsSupport.TestDirectoryParam(IN_PROFILE_FOLDER, m_profileFolderDefault, true);

				// The output feature-class parameter is editable only while the customer-layer
				// switch is on.
				bool bCreateCustomerLayer = m_paramsSupport.GetBoolValue(IN_CREATE_CUSTOMER_LAYER);
				IGPParameter pParam = m_paramsSupport.Name2Parameter(IN_GEOCODED_CUSTOMER_FEATURE_CLASS);
				((IGPParameterEdit)pParam).Enabled = bCreateCustomerLayer;
				if (bCreateCustomerLayer)
				{
					var strGeocodedFC = m_paramsSupport.GetGPValueAsText(IN_GEOCODED_CUSTOMER_FEATURE_CLASS);
					// With no user path, one is derived from the profile folder name: folder
					// ...\My Profile gives <project customers
					// folder>\Customers_for_My_Profile\GeocodedTable.shp.
					if (String.IsNullOrEmpty(strGeocodedFC))
					{
						var strProfilePath = m_paramsSupport.GetGPValueAsText(IN_PROFILE_FOLDER);
						var strProfileName = Path.GetFileName(strProfilePath);

						object objForApplication = Utilities.GetApplicationObject();
						BAInterfaces.IBARepository repos = Utilities.GetRepository();
						BAInterfaces.IBAProject project = repos.GetProject(Utilities.GetProjectProperty(objForApplication));

						// Fill in derived value for IN_GEOCODED_CUSTOMER_FEATURE_CLASS parameter
						var strDerivedGeocodedFC =
							Path.Combine(project.CustomersFolder.Path, Path.Combine("Customers_for_" + strProfileName.Replace(" ", "_"), "GeocodedTable.shp"));
						m_paramsSupport.SetValueAsText(IN_GEOCODED_CUSTOMER_FEATURE_CLASS, strDerivedGeocodedFC);
					}
					// Read back after deriving; a path that is still empty marks the parameter bad
					// with message 80292.
					strGeocodedFC = m_paramsSupport.GetGPValueAsText(IN_GEOCODED_CUSTOMER_FEATURE_CLASS);
					if (String.IsNullOrEmpty(strGeocodedFC))
					{
						m_paramsSupport.SetBadParameter(IN_GEOCODED_CUSTOMER_FEATURE_CLASS, 80292,
						                                "Feature Class is not specified.");
						paramsAreBad = true;
					}
				}
			}
			catch (Exception e)
			{
				MsgUtilities.ShowErrorDlg(e);
			}
			return m_paramsSupport.ParamMessages;
		}

		/// <summary>
		/// Reads parameter values into fields and checks everything ExecuteFunction needs,
		/// returning false after adding an error message on the first failure. It uses m_Locator
		/// and m_counter as left by the last Validate call.
		/// </summary>
		protected override bool InitFunction(IGPMessages messages)
		{
			bool result = base.InitFunction(messages);

			if (!result)
				return result;

			m_inTable = m_paramsSupport.DecodeTable(IN_TABLE);

			// Get Match fields input collection.
			m_matchFields = "";
			IGPFieldInfo matchFields = (IGPFieldInfo)m_paramsSupport.UnpackGPValue(IN_MATCH_FIELDS);
			for (int i = 0; i < matchFields.Count; i++)
			{
				string matchField = matchFields.GetNewName(i);
				if (matchField == "" || matchField == "<none>")
				{
					matchField = " ";
				}
				if (m_matchFields == "")
				{
					m_matchFields = matchField;
				}
				else
				{
					m_matchFields += "," + matchField;
				}
			}

			// The volume field index is found in the input table; CreateProfile looks the same
			// name up again in the geocoded output.
			m_volumeInfoFieldName = m_paramsSupport.GetField(IN_VOLUME_INFO_FIELD_NAME).Name;
			m_idxVolumeInfoField = m_inTable.FindField(m_volumeInfoFieldName);

			m_profileBaseName = m_paramsSupport.GetStringValue(IN_PROFILE_BASE_NAME);

			m_profileFolder = m_paramsSupport.GetGPValueAsText(IN_PROFILE_FOLDER);
			m_profileComments = m_paramsSupport.GetStringValue(IN_PROFILE_COMMENTS);
			m_createCustomerLayer = m_paramsSupport.GetBoolValue(IN_CREATE_CUSTOMER_LAYER);
			if (m_createCustomerLayer)
			{
				m_geocodedCustomerFeatureClassPath = m_paramsSupport.GetGPValueAsText(IN_GEOCODED_CUSTOMER_FEATURE_CLASS);
			}

			try
			{
				try
				{
					// Creating a missing profile folder also records it as an output item; any
					// failure in this block aborts with message 80219.
					m_profileMetadata = new dalraRa.Common.SegProfileMetadataClass(dalraRa.Common.SegmentationTask.SegmentationSystem);

					if (!System.IO.Directory.Exists(m_profileFolder))
					{
						System.IO.Directory.CreateDirectory(m_profileFolder);
						m_outputItems.Add(m_profileFolder);
					}
				}
				catch
				{
					MessageManager.AddMessage(esriGPMessageType.esriGPMessageTypeError, 80219, messages);
					return false;
				}

				// Verify BA segmentation
				m_SegmentationTask = new dalraRa.Common.SegmentationTask(dalraRa.Common.DatasetUtilities.CurrentDataset.Tasks.FindTaskByID("Segmentation"));
				if (m_SegmentationTask == null)
				{
					MessageManager.AddMessage(esriGPMessageType.esriGPMessageTypeError, 80220, messages);
					return false;
				}

				// If no valid records in input table, return false and do nothing.
				var queryFilter = new QueryFilterClass();
				// Reading one row is enough to show the table is not empty; an empty table aborts
				// with message 80186.
				var pCursor = m_inTable.Search(queryFilter, true);
				var pRow = pCursor.NextRow();
				if (pRow == null)
				{
					MessageManager.AddMessage(esriGPMessageType.esriGPMessageTypeError, 80186, messages);
					return false;
				}
				if (Marshal.IsComObject(pCursor)) Marshal.ReleaseComObject(pCursor); pCursor = null;

				// The segmentation task and its table-geocoding sub-task must both exist; a
				// missing one throws a coded exception, which the outer catch logs and turns into
				// false.
				BACommonInterfacesLib.IDSTask bgSegTask = dalraRa.Common.DatasetUtilities.CurrentDataset.Tasks.FindTaskByID("Segmentation");
				if (bgSegTask == null)
					throw new dalraRa.Common.BAGPException(80185);	// "Data Layer not selected"

				BACommonInterfacesLib.IDSTask bgSegTaskProfTableGeocode = bgSegTask.SubTasks.FindTaskByID("Segmentation.ProfileByTableGeocoding");
				if (bgSegTaskProfTableGeocode == null)
					throw new dalraRa.Common.BAGPException(80213);	// "Task layer is not selected "Create seg profile by table geocoding Task" ");

				// The geography-level counter opens its level tables now for the chosen base and
				// needs at least one level; the Zip+4 counter needs no setup here.
				if (!this.m_useZip4)
				{
					GeographyLevelInfoCollection geoLevelInfoColl = (GeographyLevelInfoCollection)m_counter;
					string strDomCodeName = m_SegmentationTask.GetDominantCodeField(m_profileBaseName);
					geoLevelInfoColl.Populate(bgSegTaskProfTableGeocode, m_profileBaseName, strDomCodeName);

					// Check, whether the collection of geography levels contain definitions.
					if (geoLevelInfoColl.GeoLevelsCount == 0)
					{
						throw new BAGPException(80215);				// "No geography level definition is found for customer geocoding"
					}
				}

				IAddressGeocoding geocoder = m_Locator as IAddressGeocoding;
				try
				{
					// A locator that fails its own validation stops the run with message 80221.
					geocoder.Validate();
				}
				catch
				{
					MessageManager.AddMessage(esriGPMessageType.esriGPMessageTypeError, 80221, messages);
					return false;
				}

			}
			catch (Exception ex)
			{
				LogException(ex, messages);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Geocodes the input table into a shapefile, builds the profile from it and, when the
		/// shapefile is kept, saves a customer layer. The shapefile goes to the user's path when
		/// the customer layer is requested; otherwise it goes to a temporary folder and is deleted
		/// with its workspace in the finally block.
		/// </summary>
		protected override void ExecuteFunction(IGPMessages messages)
		{
			bool deleteFC = false;
			IFeatureClass ipFeatureClass = null;
			try
			{
				ProgressorUtilities.SetMessage(m_trackCancel, this.MSG_CREATE_NEW_SEG_PROFILE_ITEM);

				base.ExecuteFunction(messages);

				ProgressorUtilities.SetMessage(m_trackCancel, this.MSG_IN_TABLE_GEOCODE);

				int rowCount = m_inTable.RowCount(new QueryFilterClass());
				// The progress range is twice the row count; the counting loop in CreateProfile
				// steps it only while below the maximum. Example: 100 rows give a range of 0 to
				// 200.
				ProgressorUtilities.SetRange(m_trackCancel, 0, rowCount * 2, 1);

				IAddressGeocoding geocoder = (IAddressGeocoding)m_Locator;
				geocoder.Validate();

				string strOutputFolderPath = string.Empty, strFilename = string.Empty;
				// Example: path C:\Out\Cust.shp gives folder C:\Out and name Cust.
				if (m_createCustomerLayer && !string.IsNullOrEmpty(m_geocodedCustomerFeatureClassPath))
				{
					strOutputFolderPath = Path.GetDirectoryName(m_geocodedCustomerFeatureClassPath);
					strFilename = Path.GetFileNameWithoutExtension(m_geocodedCustomerFeatureClassPath);
				}
				else
				{
					// Temporary output: a project temporary subfolder when a project is active,
					// else a new GUID-named folder under the TEMP folder; the feature class is
					// named TempFC and marked for deletion.
					esriBA.Common.Interfaces.IBAProject project = dalraRa.Common.Utilities.GetActiveProject();
					if (project != null)
					{
						strOutputFolderPath = project.TemporaryFolder.CreateTemporarySubFolder();
					}
					else
					{
						strOutputFolderPath = Path.Combine(System.Environment.GetEnvironmentVariable("TEMP"), Guid.NewGuid().ToString());
					}

					strFilename = "TempFC";
					deleteFC = true;
				}

				if (!System.IO.Directory.Exists(strOutputFolderPath))
				{
					System.IO.Directory.CreateDirectory(strOutputFolderPath);
				}

				IWorkspace workspace = CreateWorkspace(strOutputFolderPath, DBUtilities.WorkspaceType.shp);

				// The input table is wrapped in a standalone table object, which is what the
				// geocoding call receives.
				ESRI.ArcGIS.Carto.IStandaloneTable inputStandaloneTable = new ESRI.ArcGIS.Carto.StandaloneTableClass();
				inputStandaloneTable.Name = "NewStandAloneTable";
				inputStandaloneTable.Table = m_inTable;

				//
				// Create needed fields for the tables. Avoid none, since no address inputs provided consciously in some cases
				//

				string strAddressName = null;
				bool bRequiredOnly = true, bAddOnlyNew = true;
				string strNewAddressName, strNewTableName;
				IFields addressFields, additionalFields, outputFields;
				// Works out which address and extra fields the output needs (required only, new
				// only); the out values shape both geocoding and field filling.
				GPCreateByTableBase.CreateAdditionalFields(m_inTable, m_Locator,
														   bRequiredOnly, bAddOnlyNew, false,
														   null, workspace, out strNewAddressName,
														   out strNewTableName, out addressFields,
														   out additionalFields, out outputFields);

				// Geocode table.
				IPropertySet resultFieldMap;
				IFields geocodedFields;
				string strGeocodeInfo;
				// Geocodes with the match-field string built in InitFunction, reporting progress
				// through m_trackCancel, and returns the new feature class plus the map from
				// result fields to output fields.
				ipFeatureClass = GeocodingUtilities.GeocodeTable((IFeatureWorkspace)workspace, strFilename, inputStandaloneTable as ITable, m_Locator, m_matchFields, m_trackCancel, out resultFieldMap, addressFields, out geocodedFields, out strGeocodeInfo);

				// Copies values into the new fields, including the volume field located by its
				// input-table index.
				GPCreateByTableBase.FillNewFields(ipFeatureClass, resultFieldMap, strAddressName, addressFields, additionalFields, geocodedFields, m_matchFields, bRequiredOnly, false, null, m_idxVolumeInfoField, Name, messages);

				// Segment codes are later written to the TapCode field; if it is missing the index
				// is -1 and SetFieldValues writes nothing.
				int idxTapFld = ipFeatureClass.FindField("TapCode");

				// Create BaseName profile.
				CreateProfile(m_profileFolder, m_profileBaseName, ipFeatureClass, idxTapFld, m_volumeInfoFieldName, messages);

				// A kept shapefile gets a layer file beside it: Cust.shp becomes Cust.lyr.
				if (!deleteFC)
				{
					var gpCustomers = new GPCreateCustomersByTable();
					var strShpCustomersLayerPath = m_geocodedCustomerFeatureClassPath.Replace(".shp", ".lyr");
					gpCustomers.CreateLayerOfGeocodedCustomers(ipFeatureClass, strShpCustomersLayerPath, m_Locator, resultFieldMap, "", "", "", "", "", m_metaValues, false, m_trackCancel);
				}
			}
			finally
			{
				// Drop temporary feature class
				if (deleteFC && ipFeatureClass != null)
				{
					// Only the temporary feature class and its workspace are removed; a
					// user-chosen output stays.
					IWorkspace workspace = (ipFeatureClass as IDataset).Workspace;
					DBUtilities.DeleteDataset(ipFeatureClass as IDataset);
					DBUtilities.DeleteWorkspace(workspace);
				}

				ProgressorUtilities.CompleteProgressor(m_trackCancel);
				GC.Collect();
			}
		}

		/// <summary>
		/// Finds the layer ID of the segmentation level whose name equals the current dataset's
		/// SegmentationDataLayer property; returns empty when the task is missing or no level
		/// matches. CreateProfile's layer-based path uses it.
		/// </summary>
		private string GetDefaultSegmentationLayerID()
		{
			string defaultVal = string.Empty;

	        BACommonInterfacesLib.IDSTask bgSegTask = dalraRa.Common.DatasetUtilities.CurrentDataset.Tasks.FindTaskByID("Segmentation");

			if (bgSegTask != null)
			{
				BAInterfaces.IBA9PropertySet props = BAPropertiesUtilities.GetCurrentDatasetProperties();
	            string layerNameByBase = props.GetProperty("SegmentationDataLayer") as string;

				SegmentationTask sTask = new SegmentationTask(bgSegTask);
				SegmentationTask.SegmentationLevelInfo[] SegLevelInfoArray = sTask.GetSegmentationLevels();

				//go through each levelinfo, until I find one that corresponds to the selected Base
				foreach (var levelInfo in SegLevelInfoArray)
				{
					if (levelInfo.Name == layerNameByBase)
					{
						defaultVal = levelInfo.LayerName;
						break;
					}
				}
			}
			return defaultVal;
		}

		// Segmentation profile creator interface.
		public void InitCreateProfile(string profileBaseName, IGPMessages messages)
		{
			// Prepares this instance for CreateProfile when it is driven through
			// ISegmentationProfileCreator instead of a geoprocessing run: sets the base, the
			// segmentation task and a geography-level counter (never Zip+4), and creates the
			// metadata object. Missing tasks or levels throw, while a metadata failure only adds
			// message 80219.
			m_profileBaseName = profileBaseName;

			BACommonInterfacesLib.IDSTask bgSegTask = dalraRa.Common.DatasetUtilities.CurrentDataset.Tasks.FindTaskByID("Segmentation");
			if (bgSegTask == null)
				throw new dalraRa.Common.BAGPException(80185);	// "Data Layer not selected"

			// Verify BA segmentation
			m_SegmentationTask = new dalraRa.Common.SegmentationTask(bgSegTask);
			if (m_SegmentationTask == null)
			{
				MessageManager.AddMessage(esriGPMessageType.esriGPMessageTypeError, 80220, messages);
				return;
			}

			BACommonInterfacesLib.IDSTask bgSegTaskProfTableGeocode = bgSegTask.SubTasks.FindTaskByID("Segmentation.ProfileByTableGeocoding");
			if (bgSegTaskProfTableGeocode == null)
				throw new dalraRa.Common.BAGPException(80213);	// "Task layer is not selected "Create seg profile by table geocoding Task" ");

			// Any non-empty DEBUG_BA_SEGMENTATION_PROFILES environment variable shows a message
			// box with the base name before the levels are loaded.
			if (!String.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("DEBUG_BA_SEGMENTATION_PROFILES")))
			{
				System.Windows.Forms.MessageBox.Show("Calling m_SegmentationTask.GetDominantCodeField and m_GeographyLevelInfos.Populate with profileBaseName=" + profileBaseName, "BA");
			}

			string strDomCodeName = m_SegmentationTask.GetDominantCodeField(profileBaseName);
			GeographyLevelInfoCollection geoLevelInfoColl = new GeographyLevelInfoCollection();
			m_counter = geoLevelInfoColl;
			geoLevelInfoColl.Populate(bgSegTaskProfTableGeocode, profileBaseName, strDomCodeName);

			// Check, whether the collection of geography levels contain definitions.
			if (geoLevelInfoColl.GeoLevelsCount == 0)
			{
				throw new BAGPException(80215); // "No geography level definition is found for customer geocoding"
			}

			try
			{
				m_profileMetadata = new dalraRa.Common.SegProfileMetadataClass(dalraRa.Common.SegmentationTask.SegmentationSystem);
			}
			catch
			{
				MessageManager.AddMessage(esriGPMessageType.esriGPMessageTypeError, 80219, messages);
			}
		}

		/// <summary>
		/// Counts geocoded customers per segment, writes their codes back to the features and
		/// writes the profile. It needs a feature class with at least one feature,
		/// m_SegmentationTask and, on the counter path, m_counter, as set up by InitFunction or
		/// InitCreateProfile. The first feature is read here to test for emptiness and is then the
		/// first one counted.
		/// </summary>
		public void CreateProfile(string profileFolder, string profileBaseName, IFeatureClass geocodedInputTableFC, int tapestryCodeFieldIndex, string volumeInfoFieldName, IGPMessages messages)
		{
			// Calculate profile.
			IFeatureCursor pFeatCur = null;
			IFeature pFeat = null;
			int nVolumeInfoFieldIndex = -1;

			if (geocodedInputTableFC != null)
			{
				try
				{
					// A missing volume field gives -1, and an exception from FindField is ignored
					// so the index stays -1; either way the profile is built without volumes.
					nVolumeInfoFieldIndex = geocodedInputTableFC.FindField(volumeInfoFieldName);
				}
				catch { }

				pFeatCur = geocodedInputTableFC.Search(new QueryFilterClass(), true);
				pFeat = pFeatCur.NextFeature();
				if (pFeat == null)
				{
					MessageManager.AddMessage(esriGPMessageType.esriGPMessageTypeError, 80222, messages);
					return;
				}
			}
			else
			{
				MessageManager.AddMessage(esriGPMessageType.esriGPMessageTypeError, 80223, messages);
				return;
			}

			// Calculate segment counts
			ProgressorUtilities.SetMessage(m_trackCancel, MSG_CALC_SEG_PROFILE);

			// Cluster codes from the segmentation task fix the slot order of both count arrays,
			// whose values start at zero.
			List<string> listOfStrClusters = new List<string>(m_SegmentationTask.GetClusters());
			double[] dblCountsOfCustomers = new double[listOfStrClusters.Count];
			double[] dblCountsOfVolumes = new double[listOfStrClusters.Count];

			BACommonInterfacesLib.IDSTask segTask = dalraRa.Common.DatasetUtilities.CurrentDataset.Tasks.FindTaskByID("Segmentation");
            BACommonInterfacesLib.IDSTask bgSegTaskProfTableGeocode = segTask.SubTasks.FindTaskByID("Segmentation.ProfileByTableGeocoding");
			BACommonInterfacesLib.IDSComplexProperty cpTaskSegLocatorsSettings = bgSegTaskProfTableGeocode.ComplexProperties.GetPropertyByName("SegLocatorSettings");
            // Cleared for every profile, so the map holds only codes from the current run.
            if (CustomerOIDtoSegmentCode == null)
                CustomerOIDtoSegmentCode = new Dictionary<int, object>();
            CustomerOIDtoSegmentCode.Clear();
			// if SegLocatorSettings property doesn't exist, calculate seg profile by old method (by layer)
			if (cpTaskSegLocatorsSettings == null)
			{
				// Without SegLocatorSettings, the layer-based calculation replaces the cluster
				// list and both arrays through its out parameters and fills the OID map itself; on
				// failure its error code is reported and nothing is written.
				string strSegDataLayerID = GetDefaultSegmentationLayerID();
				int errorCode;
				bool success = GPCreateSegProfileByLayer.CalculateProfileDataNoBlocksUsed(geocodedInputTableFC, strSegDataLayerID, profileBaseName, volumeInfoFieldName, null,
					out listOfStrClusters, out dblCountsOfCustomers, out dblCountsOfVolumes,
					out errorCode, ref CustomerOIDtoSegmentCode);

				if (!success)
				{
					MessageManager.AddMessage(esriGPMessageType.esriGPMessageTypeError, errorCode, messages);
					return;
				}
			}
			else
			{
                // The counter keeps references to these arrays and adds into them, so after the
                // loop dblCountsOfCustomers and dblCountsOfVolumes hold the totals. Volumes are
                // summed only when the volume field was found.
                m_counter.SetSegmentationData(listOfStrClusters.ToArray(), dblCountsOfCustomers, dblCountsOfVolumes, nVolumeInfoFieldIndex >= 0);
                m_counter.VolumeInfoFieldIndex = nVolumeInfoFieldIndex;
				while (pFeat != null)
				{
                    m_counter.ProcessFeature(pFeat);

					ProgressorUtilities.TrackCancel(m_trackCancel);

					if (m_trackCancel != null)
					{
						IStepProgressor sp = m_trackCancel.Progressor as IStepProgressor;
						if (sp != null)
						{
							// Stepping stops at the maximum so the progressor never runs past its
							// range.
							if (sp.Position < sp.MaxRange)
								ProgressorUtilities.DoStep(m_trackCancel);
						}
					}
					pFeat = pFeatCur.NextFeature();
				}
				if (Marshal.IsComObject(pFeatCur)) Marshal.ReleaseComObject(pFeatCur);
                // Counters work in batches of 500 customers; this call counts the last, partial
                // batch.
                m_counter.ProcessCustomers();
			}

			// Write segment codes to the geocoded features
			SetFieldValues((ITable)geocodedInputTableFC, tapestryCodeFieldIndex, CustomerOIDtoSegmentCode);

			// Write profile items.
			ProgressorUtilities.SetMessage(m_trackCancel, MSG_WRITE_TO_SEG_PROFILE);

			// An empty folder skips writing the profile; the codes were still written to the
			// features above.
			if (!String.IsNullOrEmpty(profileFolder))
			{
				if (!Directory.Exists(profileFolder))
				{
					Directory.CreateDirectory(profileFolder);
				}

				// Without volume data, customer counts stand in as volumes, so weights become
				// shares of customers.
				if (nVolumeInfoFieldIndex < 0)
				{
					dblCountsOfVolumes = dblCountsOfCustomers;
				}

				double dblSumVolume = dblCountsOfVolumes.Sum();

				ArrayList clustersInfo = new ArrayList();

				for (int i = 0; i < listOfStrClusters.Count; ++i)
				{
					dalraRa.Common.SegmentationTask.ClusterInfo cInfo = m_SegmentationTask.GetClusterInfo(listOfStrClusters[i]);

					var clusterInfo = new dalraRa.Common.ProfileDataClass.ClusterDataClass();
					clusterInfo.ID = cInfo.ClusterID;
					clusterInfo.Name = cInfo.ClusterName;
					clusterInfo.Count = (long) dblCountsOfCustomers[i];
					clusterInfo.VolumeInfo = dblCountsOfVolumes[i];
					// Weight is the cluster's percentage of total volume: volumes 30 and 10 give
					// weights 75 and 25, and a zero total gives 0 for every cluster. Count is
					// truncated to long.
					clusterInfo.Weight = dblSumVolume > 0 ? dblCountsOfVolumes[i] / dblSumVolume * 100 : 0;
					clustersInfo.Add(clusterInfo);
				}

				m_profileMetadata.Comments = m_profileComments;
				m_profileMetadata.ProfileData.Clusters = clustersInfo;
				m_profileMetadata.ProfileData.Base = profileBaseName;
				m_profileMetadata.ProfileData.HasVolumetricData = (nVolumeInfoFieldIndex == -1) ? false : true;

				// Serialize returns the written file paths, which join the function's output
				// items.
				m_outputItems.AddRange(SegProfileUtilities.Serialize(m_profileMetadata, profileFolder));
			}
		}

		/// <summary>
		/// Writes each OID's value from the map into one field through a single update cursor
		/// limited to the map's OIDs. A null map or table, a table without OIDs or an out-of-range
		/// field index returns at once, and any exception during the update is swallowed.
		/// </summary>
		public static void SetFieldValues(ITable table, int fieldIndex, Dictionary<int, object> oidToFieldValue)
		{
			try
			{
				// Fast exit
				if (oidToFieldValue == null ||
				    table == null || !table.HasOID || 
					fieldIndex < 0 || fieldIndex >= table.Fields.FieldCount)
				{
					return;
				}

				IField field = table.Fields.get_Field(fieldIndex);
				if (field == null)
				{
					return;
				}

				// Builds "<OID field> IN (4,7,9)" from the keys; a comma follows every key except
				// the last.
				StringBuilder sbWhereClause = new StringBuilder(table.OIDFieldName + " IN (");
				int nTotalCount = oidToFieldValue.Count;
				int nProcessed = 0;
				foreach (KeyValuePair<int, object> val in oidToFieldValue)
				{
					int ItemID = val.Key;
					sbWhereClause.Append(ItemID);
					if (nProcessed++ != (nTotalCount - 1))
					{
						sbWhereClause.Append(",");
					}
				}
				sbWhereClause.Append(")");

				IQueryFilter queryFilter = new QueryFilterClass();
				// Only the OID and the target field are fetched, which is all the update needs.
				queryFilter.SubFields = table.OIDFieldName + "," + field.Name;
				queryFilter.WhereClause = sbWhereClause.ToString();
				ICursor cursor = table.Update(queryFilter, true);
				{
					IRow row = null;
					while ((row = cursor.NextRow()) != null)
					{
						int nOID = row.OID;
						// Rows come back in any order, so each is looked up in the map before
						// being written.
						if (oidToFieldValue.ContainsKey(nOID))
						{
							object fieldVal = oidToFieldValue[nOID];
							row.set_Value(fieldIndex, fieldVal);
							cursor.UpdateRow(row);
						}
					}
				}
			}
			catch (Exception)
			{ }
		}

		public void ViewProfile(string baseProfileName)
		{ }

		public string SegProfilesFolder
		{
			get
			{
				return SegProfileUtilities.GetSegProfilesFolderPath();
			}
		}

		public string[] GetProfileBases()
		{
			return SegUtils.GetProfileBases();
		}

		/// <summary>
		/// Counter contract: SetSegmentationData and VolumeInfoFieldIndex first, then
		/// ProcessFeature for each geocoded feature, then ProcessCustomers once to count anything
		/// still buffered.
		/// </summary>
		private interface ICounter
		{
			void SetSegmentationData(string[] cluster_codes, double[] customers_count, double[] volume, bool bUseVolumeInfo);

			void ProcessFeature(IFeature geocodedFeature);

			void ProcessCustomers();

			int VolumeInfoFieldIndex { get; set; }
		}

		#region Helper Classes
		/// <summary>
		/// Buffers customers and resolves their segment codes in batches: every 500 customers, or
		/// on an explicit ProcessCustomers call, the IDs are looked up through FindPairs and each
		/// customer's count and volume are added to the slot of its code.
		/// </summary>
		private abstract class CustomerCounter : ICounter
		{
			/// <summary>
			/// Customers not yet counted; emptied after each batch.
			/// </summary>
			List<CustomerInfo> m_customers = new List<CustomerInfo>();
			
			public CustomerCounter()
			{
				this.ClusterCodeToIndex = new Dictionary<String, int>();
			}

			public string[] ClusterCodes { get; private set; }
			public Dictionary<string, int> ClusterCodeToIndex { get; private set; }
			public double[] CustomersCount { get; private set; }
			public bool UseVolumeInfo { get; private set; }
			public double[] Volume { get; private set; }
			public int VolumeInfoFieldIndex { get; set; }
			
			/// <summary>
			/// Adding the 500th customer counts the batch at once.
			/// </summary>
			public void ProcessCustomer(CustomerInfo customer)
			{
				m_customers.Add(customer);
				if (m_customers.Count == 500)
					ProcessCustomers();
			}

			/// <summary>
			/// Counts the buffered batch and empties it; nothing happens when the buffer is empty.
			/// </summary>
			public void ProcessCustomers()
			{
				if (m_customers.Count == 0)
					return;

				// Customers and pairs are both sorted by ID with the same string ordering, which
				// lets the loop below walk the two lists forward in step.
				m_customers.Sort();

				// note: Id fields could be repeated across the table, need for a search query
				var searchIDs = new HashSet<string>(m_customers.Select(x => x.IdFieldValue));
				if (Common.Logger.IsCategoryEnabled("Performance.TableGeocodingProfile"))
				{
					Common.Logger.Trace("Search IDs: " + string.Join(" ", searchIDs.ToArray()), "Performance.TableGeocodingProfile");
				}

				// Pairs sort by ID and then by code text, so for an ID with several codes the one
				// lowest in string order is tried first.
				var pairs = FindPairs(searchIDs);
				pairs.Sort();
				if (Common.Logger.IsCategoryEnabled("Performance.TableGeocodingProfile"))	
				{
					var str = new List<string>();
					str.Add("Found pairs: ");
					str.AddRange(pairs.Select(x => x.IdFieldValue + "-" + x.nDomCode));
					Common.Logger.Trace(string.Join(Environment.NewLine, str), "Performance.TableGeocodingProfile");
				}

				int idxCust = 0;
				string lastPairId = null;
				// Merge walk, e.g. customers A, A, B and pairs (A,3), (A,5), (B,9) with codes 3,
				// 5, 9 at slots 0, 1, 2: both A customers go to slot 0, (A,5) is skipped as a
				// repeat ID, and B goes to slot 2. A pair whose code has no slot is skipped before
				// the repeat check, so a later pair for the same ID can still count it.
				for (int idxPair = 0; idxPair < pairs.Count; ++idxPair)
				{
					// all customers are processed
					if (idxCust == m_customers.Count)
						break;

					var pair = pairs[idxPair];
					int index;
					if (!ClusterCodeToIndex.TryGetValue(pair.nDomCode, out index))
						continue; // can not map a segment code/index

					// customers with this id were already counted by an earlier pair
					if (pair.IdFieldValue == lastPairId)
						continue;
					lastPairId = pair.IdFieldValue;

					var customer = m_customers[idxCust];
					// Skips customers whose IDs had no usable pair; reaching the end leaves
					// idxCust at Count, which ends the outer loop.
					while (pair.IdFieldValue != customer.IdFieldValue)
					{
						if (++idxCust == m_customers.Count)
							break;
						customer = m_customers[idxCust];
					}

					// get to the end of customers with the same id
					while (idxCust < m_customers.Count && pair.IdFieldValue == customer.IdFieldValue)
					{
						CustomersCount[index]++;
						// keep the map across ProcessCustomers() calls
						var ht = GPCreateSegProfileByTableGeocoding.CustomerOIDtoSegmentCode;
						// An OID already in the map keeps its first code; negative OIDs are not
						// recorded.
						if (ht != null && customer.GeocodedFeatureOID >= 0 && !ht.ContainsKey(customer.GeocodedFeatureOID))
						{
							ht.Add(customer.GeocodedFeatureOID, pair.nDomCode);
						}

						// Volume is assigned by SetSegmentationData only when volume use is on, so
						// it is added to only then.
						if (UseVolumeInfo)
							Volume[index] += customer.fVolumeInfo;

						if (++idxCust == m_customers.Count)
							break;

						customer = m_customers[idxCust];
					}
				}
				m_customers.Clear();
			}

			/// <summary>
			/// Raw features are rejected here; Zip4CustomerCounter overrides this, while geography
			/// levels receive customers from their collection through ProcessCustomer.
			/// </summary>
			public virtual void ProcessFeature(IFeature geocodedFeature)
			{
				throw new NotSupportedException();
			}

			/// <summary>
			/// Stores the caller's arrays by reference, so counts land in them directly. Each
			/// code's slot is its position in cluster_codes, and duplicate codes make
			/// Dictionary.Add throw. Volume is replaced only when volume use is on.
			/// </summary>
			public void SetSegmentationData(string[] cluster_codes, double[] customers_count, double[] volume, bool bUseVolumeInfo)
			{
				this.ClusterCodes = cluster_codes;
				this.CustomersCount = customers_count;
				UseVolumeInfo = bUseVolumeInfo;
				if (bUseVolumeInfo)
				{
					this.Volume = volume;
				}
				ClusterCodeToIndex.Clear();
				for (int i = 0; i < cluster_codes.Length; ++i)
				{
					ClusterCodeToIndex.Add(cluster_codes[i], i);
				}
			}

			/// <summary>
			/// Returns ID and segment-code pairs for the given IDs; an ID may appear in several
			/// pairs or in none.
			/// </summary>
			protected abstract List<Id2DomCode> FindPairs(HashSet<string> searchIDs);
		}

		/// <summary>
		/// One geography level: a dataset table with a string ID field and a dominant segment code
		/// field, plus an optional index table mapping IDs to row OIDs, used to find the segment
		/// code for customer IDs at that level.
		/// </summary>
		private class GeographyLevelInfo : CustomerCounter
		{
			#region private data members

			// name of GeographyLevel ( name of collection/propert of children )
			string m_name;

			string m_layerId;
			// Table for geocoding
			ITable m_Table = null;
			// name of id field
			string m_IdFieldName;
			// index of id field
			int m_IdFieldIndex;

			// data type of DomCode field
			esriFieldType m_DomCodeFieldType;
			// name of alternative dominant code field
			string m_DomCodeFieldName;
			// index of the dominant code field
			int m_DomCodeFieldIndex;

			// Index table - String ID to OID
			ITable m_indexTable;
			/// <summary>
			/// Field indexes in the index table; -1 until found.
			/// </summary>
			int m_idxIndexTableIDField = -1;
			string m_indexTableIDFieldName = "";
			int m_idxIndexTableOIDField = -1;
			string m_indexTableOIDFieldName = "";
			#endregion
			/// <summary>
			/// ID length rules read in Create and applied by the collection's IsIDGood.
			/// </summary>
			IdFieldParams m_idFieldParams;

			/// <summary>
			/// Expected ID length, and the offset and length of a digit run that must not parse to
			/// zero or less; a length of 0 or less means no rule.
			/// </summary>
			public struct IdFieldParams
			{
				public int m_nIdFieldLength;
				public int m_nNonZeroDigitsOffset;
				public int m_nNonZeroDigitsLength;
			}

			public void GetIdFieldParams(ref IdFieldParams idFieldParams)
			{
				idFieldParams = m_idFieldParams;
			}

			public ITable Table
			{
				set { m_Table = value; }
			}

			/// <summary>
			/// Opens the level's table named by LayerName, reads the ID field with its length
			/// rules, and resolves the dominant code field. The table must be set before the
			/// IDField and DomCodeField setters run, since both look their field up in it.
			/// Int32.Parse throws if a length property is missing or not numeric.
			/// </summary>
			public void Create(BACommonInterfacesLib.IDSComplexProperty cpGlProp, string strDomCodeName)
			{
				m_name = cpGlProp.Name;
				BACommonInterfacesLib.IDataQuery pDQ = dalraRa.Common.DatasetUtilities.GetBADataQuery();
				m_layerId = cpGlProp.SimpleProperties.GetValueByName("LayerName");
				ITable pTable = pDQ.get_Table(this.m_layerId, dalraRa.Common.DatasetUtilities.CurrentDatasetID);
				if (pTable == null)
				{
					throw new BAGPException(80209, null, m_layerId);	// Failed to open a dataset layer: {0}
				}
				Table = pTable;

				BACommonInterfacesLib.IDSComplexProperty cpIdField = cpGlProp.ComplexProperties.GetPropertyByName("IdField");
				BACommonInterfacesLib.IDSSimpleProperties spIdProps = cpIdField.SimpleProperties;
				string strIdFieldName = spIdProps.GetValueByName("IdFieldName");
				string strIdFieldLength = spIdProps.GetValueByName("IdFieldLength");
				string strNonZeroDigitsOffset = spIdProps.GetValueByName("NonZeroDigitsOffset");
				string strNonZeroDigitsLength = spIdProps.GetValueByName("NonZeroDigitsLength");
				m_idFieldParams.m_nIdFieldLength = Int32.Parse(strIdFieldLength);
				m_idFieldParams.m_nNonZeroDigitsOffset = Int32.Parse(strNonZeroDigitsOffset);
				m_idFieldParams.m_nNonZeroDigitsLength = Int32.Parse(strNonZeroDigitsLength);
				IDField = strIdFieldName;

				DomCodeField = strDomCodeName;

				string indexTableId = cpGlProp.SimpleProperties.GetValueByName("IndexTableID");
				m_indexTableIDFieldName = cpGlProp.SimpleProperties.GetValueByName("IndexIDFieldName");
				m_indexTableOIDFieldName = cpGlProp.SimpleProperties.GetValueByName("IndexOIDFieldName");
				// The index table is used only when its ID, ID field and OID field properties are
				// all present, the table opens and both fields exist; otherwise lookups go
				// straight to the level table.
				if (indexTableId != null && m_indexTableIDFieldName != null && m_indexTableOIDFieldName != null)
				{
					m_indexTable = pDQ.get_Table(indexTableId, dalraRa.Common.DatasetUtilities.CurrentDatasetID);
					if (m_indexTable != null)
					{
						m_idxIndexTableIDField = m_indexTable.Fields.FindField(m_indexTableIDFieldName);
						m_idxIndexTableOIDField = m_indexTable.Fields.FindField(m_indexTableOIDFieldName);
						if (m_idxIndexTableIDField == -1 || m_idxIndexTableOIDField == -1)
						{
							m_indexTable = null;
						}
					}
				}
			}

			private string IDField
			{
				set
				{
					// Throws a user-facing exception naming the level when the field is absent.
					int idx = m_Table.Fields.FindField(value);
					if (idx == -1)
					{
						throw new dalraRa.Common.BAGPUserInfoException(80211, null, m_name);	// Specified column doesn't exist in the {0} data
					}
					m_IdFieldName = value;
					m_IdFieldIndex = idx;
				}
			}

			private string DomCodeField
			{
				set
				{
					int idx = m_Table.Fields.FindField(value);
					if (idx == -1)
					{
						throw new dalraRa.Common.BAGPUserInfoException(80212, null, m_name);	// Dominant code column doesn't exist in the {0} data
					}
					// The field type is kept so dominant code values can be converted by type.
					m_DomCodeFieldType = m_Table.Fields.get_Field(idx).Type;
					m_DomCodeFieldName = value;
					m_DomCodeFieldIndex = idx;
				}
			}

			/// <summary>
			/// Returns the dominant code, as an integer, of the first row whose ID matches the
			/// value through LIKE, or -1 when no row matches; single quotes are doubled, so O'B
			/// becomes 'O''B'.
			/// </summary>
			public int FindDomCodeByIdFieldVal(string IdFieldVal)
			{
				int val = -1;
				IQueryFilter queryFilter = new QueryFilterClass();
				queryFilter.WhereClause = m_IdFieldName + " LIKE '" + (IdFieldVal ?? "").Replace("'", "''") + "'";
				queryFilter.SubFields = m_IdFieldName + "," + m_DomCodeFieldName;
				ITable table = m_Table;
				ICursor cursor = table.Search(queryFilter, true);
				IRow row = cursor.NextRow();
				if (row != null)
				{
					object domCodeObj = row.get_Value(m_DomCodeFieldIndex);
					val = SegProfileUtilities.GetIntFromEsriNumeric(domCodeObj, m_DomCodeFieldType);
				}
				if (Marshal.IsComObject(cursor)) Marshal.ReleaseComObject(cursor); cursor = null;
				table = null;
				cursor = null;
				row = null;
				queryFilter = null;
				return val;
			}

			/// <summary>
			/// Finds pairs for a batch of upper-cased IDs. Without an index table one query runs on
			/// the level table; with one, the index table yields OIDs for the IDs and those rows
			/// are fetched, and any IDs still missing are then queried on the level table directly.
			/// </summary>
			protected override List<Id2DomCode> FindPairs(System.Collections.Generic.HashSet<string> searchIDs)
			{
				ICursor tableCursor = null;
				// using index table search
				if (m_indexTable == null)
				{
					// Search by field
					string strSqlQuery = CreateSqlQuery(m_IdFieldName, searchIDs);
					Common.Logger.Trace("Begin search for features, GeogrpahyLevel " + m_name, "Performance.TableGeocodingProfile");

					tableCursor = CreatePureSDCSearchCursor(
										  strSqlQuery,
										  m_IdFieldName,
										  m_DomCodeFieldName,
										  m_Table);
					
					Common.Logger.Trace("End search for features, GeogrpahyLevel " + m_name, "Performance.TableGeocodingProfile");
				}
				else
				{
					// Search by index table, calculate row ids
					string strSqlQuery = CreateSqlQuery(m_indexTableIDFieldName, searchIDs);
					IQueryFilter queryFilter = new QueryFilterClass();
					queryFilter.WhereClause = strSqlQuery;
					queryFilter.SubFields = m_indexTableOIDFieldName + ", " + m_indexTableIDFieldName;

					ArrayList rowIds = new ArrayList();
					ICursor indexCursor = m_indexTable.Search(queryFilter, true);
					IRow row;
					while ((row = indexCursor.NextRow()) != null)
					{
						rowIds.Add((Int32)row.get_Value(m_idxIndexTableOIDField));
					}
					// build the search cursor from the row OIDs found in the index table
					int[] goodRowIds = new int[rowIds.Count];
					rowIds.CopyTo(goodRowIds);
					tableCursor = m_Table.GetRows(goodRowIds, true);
				}
				List<Id2DomCode> result = new List<Id2DomCode>();
				HashSet<string> foundIDs = null;

				Common.Logger.Trace("Begin iterate features, GeogrpahyLevel " + m_name, "Performance.TableGeocodingProfile");
				FindPairs(tableCursor, result, m_IdFieldIndex, m_DomCodeFieldIndex, searchIDs, out foundIDs);
				Common.Logger.Trace("End iterate features, GeogrpahyLevel " + m_name, "Performance.TableGeocodingProfile");

				if (Common.Logger.IsCategoryEnabled("Performance.TableGeocodingProfile"))
				{
					string strFound = "";
					foreach (string str in foundIDs)
					{
						strFound += str + " ";
					}
					Common.Logger.Trace("Found IDs: " + strFound, "Performance.TableGeocodingProfile");
				}

				// IDs searched for but not found in any returned row.
				HashSet<string> missedIDs = new HashSet<string>(searchIDs);
				missedIDs.ExceptWith(foundIDs);

				if (Common.Logger.IsCategoryEnabled("Performance.TableGeocodingProfile"))
				{
					string strMissed = "";
					foreach (string str in missedIDs)
					{
						strMissed += str + " ";
					}
					Common.Logger.Trace("Missed IDs: " + strMissed, "Performance.TableGeocodingProfile");
				}

                if (missedIDs.Count == 0)
					missedIDs = null;
				if (missedIDs != null && m_indexTable != null)
				{
					// satisy the missed IDs by table directly
					string strSqlQuery = CreateSqlQuery(m_IdFieldName, missedIDs);
					Common.Logger.Trace("Begin search for features, GeogrpahyLevel " + m_name, "Performance.TableGeocodingProfile");

					tableCursor = CreatePureSDCSearchCursor(
						  strSqlQuery,
						  m_IdFieldName,
						  m_DomCodeFieldName,
						  m_Table);
			
					Common.Logger.Trace("End search for features, GeogrpahyLevel " + m_name, "Performance.TableGeocodingProfile");

					FindPairs(tableCursor, result, m_IdFieldIndex, m_DomCodeFieldIndex, missedIDs, out foundIDs);
				}
				return result;
			}

			/// <summary>
			/// Search cursor over the matched rows, fetching only the ID and code fields; a null
			/// query, which CreateSqlQuery gives for an empty ID set, yields a null cursor.
			/// </summary>
			private static ICursor CreatePureSDCSearchCursor(
				string strSqlQuery,
				string IdFieldName,
				string DomCodeFieldName,
				ITable table)
			{
				if (strSqlQuery == null)
					return null;

				IQueryFilter queryFilter = new QueryFilterClass();
				queryFilter.WhereClause = strSqlQuery;
				queryFilter.SubFields = IdFieldName + "," + DomCodeFieldName;

				ICursor cursor = null;
				cursor = table.Search(queryFilter, true);
				return cursor;
			}

			/// <summary>
			/// Reads every row and keeps those whose upper-cased ID is in searchIDs as pairs with
			/// the code's text form, recording each such ID in foundIDs; one ID can produce several
			/// pairs. The cursor is released when done.
			/// </summary>
			private static void FindPairs(ICursor tableCursor,
				List<Id2DomCode> foundPairs,
				int idxIDField, int idxDomeCodeField,
				HashSet<string> searchIDs, out HashSet<string> foundIDs)
			{
				foundIDs = new HashSet<string>();
				IRow row;
				Id2DomCode idPair;
				while ((row = tableCursor.NextRow()) != null)
				{
					// The ID field must hold strings; upper-casing matches the upper-cased IDs
					// used for searching.
					idPair.IdFieldValue = ((String)row.get_Value(idxIDField)).ToUpper();
					if (searchIDs.Contains(idPair.IdFieldValue))
					{
						var domObj = row.get_Value(idxDomeCodeField);
						idPair.nDomCode = domObj.ToString();
						foundPairs.Add(idPair);
						foundIDs.Add(idPair.IdFieldValue);
					}
				}
				row = null;
				if (Marshal.IsComObject(tableCursor)) Marshal.ReleaseComObject(tableCursor); tableCursor = null;
			}

			/// <summary>
			/// Builds a case-insensitive IN list with doubled quotes, e.g. field GEOID and IDs ab,
			/// c'd give UPPER("GEOID") IN ('AB', 'C''D'); null or empty input gives null.
			/// </summary>
			private static string CreateSqlQuery(string IDFieldName, IEnumerable<string> searchIDs)
			{
				// Created SQL query.
				if (searchIDs == null || !searchIDs.Any())
					return null;

				string strSqlQuery = "UPPER(\"" + IDFieldName + "\") IN ('";
				strSqlQuery += searchIDs.First().ToUpper().Replace("'", "''") + "'";
				foreach (string ID in searchIDs.Skip(1))
				{
					strSqlQuery += ", '" + ID.ToUpper().Replace("'", "''") + "'";
				}
				strSqlQuery += ")";
				return strSqlQuery;
			}
		}

		/// <summary>
		/// Counter that sends each geocoded customer to the geography level its ID belongs to; each
		/// level counts its own customers into the shared arrays.
		/// </summary>
		private class GeographyLevelInfoCollection : ICounter
		{
			public int VolumeInfoFieldIndex { get; set; }

			public GeographyLevelInfoCollection()
			{
				VolumeInfoFieldIndex = -1;
			}

			/// <summary>
			/// Level names in the order the selected base lists them, used as the fallback search
			/// order.
			/// </summary>
			ArrayList m_arrlstGeoLevelsHierarchy = new ArrayList();

			/// <summary>
			/// Level name to GeographyLevelInfo, one entry per distinct level.
			/// </summary>
			Hashtable m_hashGeographyLevels = new Hashtable();
			SegLocatorsSettings m_segLocSettings = new SegLocatorsSettings();

			string m_strVolumeInfoFldName = String.Empty;
			/// <summary>
			/// String type marks "not yet read"; the real volume field type is taken from the first
			/// feature processed.
			/// </summary>
			esriFieldType m_fldtypeVolumeInfoFldType = esriFieldType.esriFieldTypeString;

			/// <summary>
			/// Rebuilds the levels for a base: names come from the locator settings and from the
			/// base's GeographyLevels list, and a GeographyLevelInfo is created for each distinct
			/// name from its GeoLayersSettings entry. A level whose table or fields cannot be
			/// opened throws from Create.
			/// </summary>
			public void Populate(BACommonInterfacesLib.IDSTask profileByTableGeocodeSubTask, string segBaseSelected, string strDomCodeName)
			{
				ArrayList arrlstGeoLevelsSelected = new ArrayList();
				m_arrlstGeoLevelsHierarchy.Clear();
				m_hashGeographyLevels.Clear();

				// Populate geo levels selected in profiles
				BACommonInterfacesLib.IDSComplexProperty cpTaskSegLocatorsSettings = profileByTableGeocodeSubTask.ComplexProperties.GetPropertyByName("SegLocatorSettings");
				m_segLocSettings.Init(cpTaskSegLocatorsSettings, ref arrlstGeoLevelsSelected);

				// Populate geo levels hierarchy
				BACommonInterfacesLib.IDSComplexProperty cpLayersFromBase = profileByTableGeocodeSubTask.ComplexProperties.GetPropertyByName("LayersFromBase");
				BACommonInterfacesLib.IDSComplexProperty cpSegBaseSelected = cpLayersFromBase.ComplexProperties.GetPropertyByName(segBaseSelected);
				BACommonInterfacesLib.IDSArrayProperty arrpGeoLevels = cpSegBaseSelected.ArrayProperties.GetPropertyByName("GeographyLevels");
				for (int i = 0; i < arrpGeoLevels.Count; ++i)
				{
					BACommonInterfacesLib.IDSComplexProperty cp = (BACommonInterfacesLib.IDSComplexProperty)arrpGeoLevels.GetProperty(i);
					string strName = cp.Name;
					arrlstGeoLevelsSelected.Add(strName);
					m_arrlstGeoLevelsHierarchy.Add(strName);
				}

				BACommonInterfacesLib.IDSArrayProperty arrpGeoLayerSettings = profileByTableGeocodeSubTask.ArrayProperties.GetPropertyByName("GeoLayersSettings");
				foreach (string strGeoLevelName in arrlstGeoLevelsSelected)
				{
					// A name listed twice is created only once.
					if (m_hashGeographyLevels[strGeoLevelName] == null)
					{
						BACommonInterfacesLib.IDSComplexProperty cpGlProp = arrpGeoLayerSettings.GetPropertyByName(strGeoLevelName);
						GeographyLevelInfo gli = new GeographyLevelInfo();
						gli.Create(cpGlProp, strDomCodeName);
						m_hashGeographyLevels.Add(strGeoLevelName, gli);
					}
				}
			}

			/// <summary>
			/// All levels share the same arrays, so counts from every level add up in one place.
			/// </summary>
			public void SetSegmentationData(string[] cluster_codes, double[] customers_count, double[] volume, bool bUseVolumeInfo)
			{
				foreach (DictionaryEntry de in m_hashGeographyLevels)
				{
					GeographyLevelInfo gli = de.Value as GeographyLevelInfo;
					gli.SetSegmentationData(cluster_codes, customers_count, volume, bUseVolumeInfo);
				}
			}

			public void ProcessCustomers()
			{
				foreach (DictionaryEntry de in m_hashGeographyLevels)
				{
					GeographyLevelInfo gli = de.Value as GeographyLevelInfo;
					gli.ProcessCustomers();
				}
			}

			public void ProcessFeature(IFeature geocodedFeature)
			{
				string strIdFldVal = string.Empty;
				string strSpecificLayerName = string.Empty;
				// The settings supply this feature's ID value and, where known, the specific level
				// it belongs to.
				m_segLocSettings.GetIdAndLayer(geocodedFeature, out strIdFldVal, out strSpecificLayerName);

				double volumeVal = 0;
				if (VolumeInfoFieldIndex >= 0)
				{
					if (m_fldtypeVolumeInfoFldType == esriFieldType.esriFieldTypeString)
					{
						m_fldtypeVolumeInfoFldType = geocodedFeature.Fields.get_Field(VolumeInfoFieldIndex).Type;
					}
					var volObj = geocodedFeature.get_Value(VolumeInfoFieldIndex);
					volumeVal = SegProfileUtilities.GetDoubleFromEsriNumeric(volObj, m_fldtypeVolumeInfoFldType);
				}

				// Depsatch feature into appropriate geography layer
				GeographyLevelInfo gli = GetAppropriateGeoLevelInfo(strSpecificLayerName, ref strIdFldVal);
				if (gli == null)
				{
					return;
				}
				CustomerInfo cust;
				// Upper-cased to match the upper-cased IDs returned by FindPairs.
				cust.IdFieldValue = strIdFldVal.ToUpper();
				cust.fVolumeInfo = 0;
				if (VolumeInfoFieldIndex >= 0)
				{
					cust.fVolumeInfo = volumeVal;
				}
				cust.GeocodedFeatureOID = geocodedFeature.OID;
				gli.ProcessCustomer(cust);
			}

			public int GeoLevelsCount
			{
				get { return m_hashGeographyLevels.Count; }
			}

			/// <summary>
			/// Picks the level for an ID. A named level must accept the ID or the feature is
			/// dropped. Otherwise levels are tried in hierarchy order and the first that accepts
			/// wins; if none accepts, the last level tried is returned with the ID unchanged, and
			/// an empty hierarchy returns null. An accepted ID may come back shortened.
			/// </summary>
			private GeographyLevelInfo GetAppropriateGeoLevelInfo(string specificLayerName, ref string strIdFldVal)
			{
				// Check Id field val
				if (strIdFldVal == null || strIdFldVal == String.Empty)
				{
					return null;
				}
				string strIdFldValChecked = strIdFldVal;

				GeographyLevelInfo gli = m_hashGeographyLevels[specificLayerName] as GeographyLevelInfo;
				if (gli == null)
				{
					// go up the hierarchy to find something
					foreach (String layerName in m_arrlstGeoLevelsHierarchy)
					{
						try
						{
							gli = m_hashGeographyLevels[layerName] as GeographyLevelInfo;
							if (IsIDGood(ref strIdFldValChecked, gli))
								break;
						}
						catch { }
					}
				}
				else // A good GeographyLevelInfo was found
				{
					bool bIDIsGood = IsIDGood(ref strIdFldValChecked, gli);
					if (!bIDIsGood) return null;
				}

				strIdFldVal = strIdFldValChecked;
				return gli;
			}

			/// <summary>
			/// Applies a level's ID rules: without a length rule anything passes; a shorter ID
			/// fails and a longer one is cut to the length; then a digit run that parses to zero or
			/// less fails, while a non-numeric run passes. Example with length 5, offset 0 and run
			/// length 5: 123456789 becomes 12345 and passes, 00000 fails, 0123 fails. Any
			/// exception, such as a run beyond the ID, also fails.
			/// </summary>
			private bool IsIDGood(ref string strIdFldVal, GeographyLevelInfo gli)
			{
				// check length of customer ID, it should be the same as in
				// GeographyLevel Configuration manager
				string strIdFldValKeep = strIdFldVal;
				try
				{
					GeographyLevelInfo.IdFieldParams idFldParams;
					idFldParams.m_nIdFieldLength = 0;
					idFldParams.m_nNonZeroDigitsLength = 0;
					idFldParams.m_nNonZeroDigitsOffset = 0;
					gli.GetIdFieldParams(ref idFldParams);
					if (idFldParams.m_nIdFieldLength <= 0)
					{
						// no restrictions on ID length
						return true;
					}
					else
					{
						if (strIdFldValKeep.Length < idFldParams.m_nIdFieldLength)
						{
							return false;
						}
						else if (strIdFldValKeep.Length > idFldParams.m_nIdFieldLength)
						{
							strIdFldValKeep = strIdFldValKeep.Substring(0, idFldParams.m_nIdFieldLength);
						}
						int offset = idFldParams.m_nNonZeroDigitsOffset;
						int len = idFldParams.m_nNonZeroDigitsLength;
						int num;
						if (Int32.TryParse(strIdFldValKeep.Substring(offset, len), out num) && num <= 0)
						{
							return false;
						}
						// copy back to the id field value
						strIdFldVal = strIdFldValKeep;
					}
				}
				catch
				{
					return false;
				}
				return true;

			}
		}

		/// <summary>
		/// Counter whose customer ID is the ZIP code followed by the ZIP+4 code of the geocoded
		/// result, resolved to a segment code through the ebCommunity10 Tapestry component.
		/// </summary>
		private class Zip4CustomerCounter : CustomerCounter
		{
			Interop.ebCommunity10.ITapestry tapestry = null;

			protected override List<Id2DomCode> FindPairs(HashSet<string> searchIDs)
			{
				// The component is created on the first batch and reused; its data files are found
				// under the AddressCoderPath registry value, and any setup failure becomes a
				// BAException.
				if (tapestry == null)
				{
					try
					{
						tapestry = new Interop.ebCommunity10.TapestryClass();
						tapestry.LicenseCode = "<TAPESTRY_LICENSE_CODE>";
						string acPath = (string)Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ESRI\Address Coder").GetValue("AddressCoderPath");
						tapestry.PointerFile = Path.Combine(acPath, "CommunityPoint93.tdf");
						tapestry.Zip4PtrFile = Path.Combine(acPath, @"Tapestry\zip4.ptr");
						tapestry.Zip4DataFile = Path.Combine(acPath, @"Tapestry\zip4.dat");
						tapestry.LoadPointers93();
					}
					catch (Exception ex)
					{
						throw new BAException("Address Coder is not available", ex);
					}
				}
				// based on Tapestry, but maybe something else in the future
				var result = new List<Id2DomCode>(searchIDs.Count);
				int iErr;
				int testID;
				int clusterCode, censusYear, persok1;

				string strClusterCode;
				foreach (string id in searchIDs)
				{
					tapestry.FindPointers93(id, out iErr, out testID, out clusterCode, out censusYear, out persok1);
					// Id2DomCode contains strings for generality, so convert
					strClusterCode = clusterCode.ToString();
					// Add clusters that are present in the cluster index
					if (ClusterCodeToIndex.ContainsKey(strClusterCode))
					{
						// Customers whose code has no slot stay uncounted by ProcessCustomers.
						result.Add(new Id2DomCode { IdFieldValue = id, nDomCode = strClusterCode });
					}
				}

				return result;
			}

			/// <summary>
			/// String means "type not read yet", as in the geography-level collection.
			/// </summary>
			esriFieldType m_volumeInfoFieldType = esriFieldType.esriFieldTypeString;

			int m_zipFieldIndex = -1;
			int m_zip4FieldIndex = -1;

			public override void ProcessFeature(IFeature geocodedFeature)
			{
				double volumeVal = 0;
				if (VolumeInfoFieldIndex >= 0)
				{
					if (m_volumeInfoFieldType == esriFieldType.esriFieldTypeString)
					{
						m_volumeInfoFieldType = geocodedFeature.Fields.get_Field(VolumeInfoFieldIndex).Type;
					}
					var volObj = geocodedFeature.get_Value(VolumeInfoFieldIndex);
					volumeVal = SegProfileUtilities.GetDoubleFromEsriNumeric(volObj, m_volumeInfoFieldType);
				}

				// Field indexes are found on the first feature and reused; a missing Zip field
				// throws, and a missing Zip4 field leaves the ZIP code alone as the ID.
				if (m_zipFieldIndex == -1)
				{
					m_zipFieldIndex = geocodedFeature.Fields.FindField("Zip");
					m_zip4FieldIndex = geocodedFeature.Fields.FindField("Zip4");
					if (m_zipFieldIndex == -1)
					{
						throw new ArgumentException("'Zip' field was not found in geocoding results");
					}
				}

				// Example: Zip 12345 and Zip4 6789 give ID 123456789. The ID is not upper-cased.
				string strIdFldVal = Convert.ToString(geocodedFeature.get_Value(m_zipFieldIndex));
				if (m_zip4FieldIndex >= 0)
				{
					strIdFldVal += Convert.ToString(geocodedFeature.get_Value(m_zip4FieldIndex));
				}
				
				CustomerInfo cust;
				cust.IdFieldValue = strIdFldVal;
				cust.fVolumeInfo = 0;
				if (VolumeInfoFieldIndex >= 0)
				{
					cust.fVolumeInfo = volumeVal;
				}
				cust.GeocodedFeatureOID = geocodedFeature.OID;
				ProcessCustomer(cust);
			}
		}
		#endregion
	}
}
