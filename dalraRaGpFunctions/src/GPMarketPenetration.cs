/*
 * Runs a market penetration analysis as a geoprocessing tool: it takes polygon areas, point
 * customers and a total market count, then writes an output feature class and an optional report.
 * ParameterInfo declares the inputs in four groups, and Validate switches the total-market-count
 * inputs between an area field, a geography level summarization and online data. InitFunction
 * copies the chosen values into a MarketPenetrationClass business object through its parameter
 * interfaces, and prepares report metadata when a report is requested. ExecuteFunction then runs
 * that object, builds the report, renders and saves the output layer and fills metadata.
 * InitFunction must run before ExecuteFunction, because it creates the business object and sets
 * the member fields that the later steps read.
 */
using System.Runtime.InteropServices;
using System.IO;

using esriGeometry = ESRI.ArcGIS.Geometry;
using esriGPInfo = ESRI.ArcGIS.DataSourcesGDB;
using esriDF = ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;

using dalraRa.Common;
using System;
using System.Collections.Generic;
using BACommonInterfacesLib;
using BABusinessObjectsLib;
using dalraRa.ReportingRuntime;
using dalraRa.Common.GEClient;

namespace dalraRa.GpFunctions
{
	/// <summary>
	/// COM registration identifiers for the tool class. The parameter name constants below are the
	/// keys that ParameterInfo, Validate and InitFunction all use to find the same parameter.
	/// </summary>
	[Guid("F5018C0F-F70C-4152-A304-77117B01483A")]
	[ProgId("dalraRa.TradeArea.GPMarketPenetration")]
	public class GPMarketPenetration : BaseReportsGPFunction
	{
		/// <summary>
		/// Optional polygon layer. It is only enabled when the total market count comes from a
		/// geography level summarization.
		/// </summary>
		private const string IN_GEOGRAPHY_LEVEL = "InputGeographyLevel";

		/// <summary>
		/// Name of the required polygon input. It must pass the polygon geometry check in Validate,
		/// and it seeds the default output feature class.
		/// </summary>
		private const string IN_MP_LAYER = "MarketPenetrationLayer";
		/// <summary>
		/// Boolean that restricts the analysis to selected areas; InitFunction passes it to the
		/// selection parameters, not to the market penetration parameters.
		/// </summary>
		private const string IN_USE_SELECTED_MP_AREAS = "MarketPenetrationUseSelectedMPAreas";
		/// <summary>
		/// Field that identifies each area; the field list is drawn from the areas layer and
		/// accepts numeric or string fields.
		/// </summary>
		private const string IN_MP_AREA_ID = "MarketPenetrationAreaID";
		public const string IN_MP_AREA_DESCR = "IN_MP_AREA_DESCR";
		/// <summary>
		/// Optional store ID field on the areas layer. Validate reports an error when the customer
		/// store link is set but this one is empty.
		/// </summary>
		public const string IN_MP_STORE_ID = "IN_MP_STORE_ID";
		/// <summary>
		/// Display name of the area store ID parameter, filled per instance from RMW.GetStr.
		/// </summary>
		private string IN_MP_STORE_ID_DISP = RMW.GetStr("IDS_STORE_ID", typeof(GPMarketPenetration));

		/// <summary>
		/// Name of the required customer layer parameter; Validate checks that it holds point
		/// geometry.
		/// </summary>
		private const string IN_CL_LAYER = "CustomerLayer";
		/// <summary>
		/// Optional field on the customer layer that links each customer to a store ID on the areas
		/// layer.
		/// </summary>
		public const string IN_CL_STORE_ID = "IN_CL_STORE_ID";

		/// <summary>
		/// Boolean that limits the customers to the current selection on the customer layer.
		/// </summary>
		private const string IN_USE_SELECTED_CUSTOMERS = "UseSelectedCustomers";

		/// <summary>
		/// Numeric field on the areas layer that holds the total market count; used only in the
		/// attribute table mode.
		/// </summary>
		private const string IN_MP_TMC_FIELD = "MarketPenetrationTMCField";
		/// <summary>
		/// Name of the summarization chosen from the geography level layer, the data collection
		/// variables or the online summarizations.
		/// </summary>
		private const string IN_MP_TMC_SUM = "MarketPenetrationTMCSummarization";
		/// <summary>
		/// Chooses the source of the total market count. Its value is compared with the English
		/// strings below, not with the display strings.
		/// </summary>
		private const string IN_MP_TMC_TYPE = "MarketPenetrationTMCType";

		/// <summary>
		/// Optional numeric customer weight field. Whether it is found on the customer layer
		/// decides which report template is used.
		/// </summary>
		private const string IN_CUSTOMER_WEIGHT_FIELD = "CustomerWeightField";
		/// <summary>
		/// Output report folder; it is only checked and used when report creation is on.
		/// </summary>
		private const string OUT_MP_REPORT_DIR = "MarketPenetrationReportDirectory";
		/// <summary>
		/// Display name of the customer store link parameter.
		/// </summary>
		private string IN_CL_STORE_ID_DISP = RMW.GetStr("IDS_ASSOCIATED_STORE_ID", typeof(GPMarketPenetration));

		/// <summary>
		/// Display text of the report title parameter.
		/// </summary>
		public string IN_REPORT_TITLE_DISP = RMW.GetStr("IDS_REPORT", typeof(GPMarketPenetration));

		public const string IN_REPORT_TITLE = "ReportTitle";
		/// <summary>
		/// Name of the long description field; ExecuteFunction maps it through the field map before
		/// storing it in metadata.
		/// </summary>
		private const string LONG_DESCR = "TA_DESC";

		/// <summary>
		/// Display names of the three total market count choices, paired with the English values
		/// below in the coded value domain.
		/// </summary>
		public static string c_tmcCodeField = RMW.GetStr("IDS_IN_THE_LAYER_ATTRIBUTE", typeof(GPMarketPenetration));
		public static string c_tmcCodeSum = RMW.GetStr("IDS_CALCULATE_USING_GEOGRAPHY", typeof(GPMarketPenetration));
		public static string c_tmcCodeOnline = RMW.GetStr("IDS_USE_ONLINE_DATA", typeof(GPMarketPenetration));

		/// <summary>
		/// English values stored for the total market count choice. Validate and InitFunction
		/// compare the parameter value with these, so the choice works the same in any display
		/// language.
		/// </summary>
		public static string c_tmcCodeFieldEng = "In the layer attribute table";
		public static string c_tmcCodeSumEng = "Calculate using Geography Level";
		public static string c_tmcCodeOnlineEng = "Calculate using online data";

		/// <summary>
		/// Name of the boolean that turns the report on. It defaults to true, and it is read in
		/// Validate, InitFunction and ExecuteFunction.
		/// </summary>
		public const string IN_CREATE_REPORT = "CreateReport";

		/// <summary>
		/// Field names written to the output feature class; ExecuteFunction builds the renderer on
		/// the market penetration field.
		/// </summary>
		public const string CustomersFieldname = "BA_CUST";
		public const string TotalCustomersFieldname = "BA_TCUST";
		public const string PercentCustomersFieldname = "BA_PCUST";
		public const string CustomersWeightFieldname = "BA_CUSTW";
		public const string TotalCustomersWeightFieldname = "BA_TCUSTW";
		public const string PercentCustomersWeightFieldname = "BA_PCUSTW";
		public const string BaseValueFieldname = "BA_BASEVAL";
		public const string MarketPenetrationFieldname = "BA_MKT_P";
		public const string AreaIdFieldname = "AREA_ID";
		public const string AreaDescriptionFieldname = "AREA_DESC";
		public const string StoreIdFieldname = "STORE_ID";

		/// <summary>
		/// Name of the global property that can override the multiplier in the base value formula;
		/// DefaultMultiplier is used when that property is missing or bad.
		/// </summary>
		public const string MultiplierPropertyName = "MarketPenetrationMultiplier";
		public const int DefaultMultiplier = 100;

		public const string FAKE_STORE_ID = "NULL";

		/// <summary>
		/// Report template folders: the first is used when a customer weight field is found, the
		/// second when it is not.
		/// </summary>
		public const string MARKET_PENETRATION_TEMPLATE_FOLDER = "Market Penetration";
		public const string MARKET_PENETRATION_WO_SALES_TEMPLATE_FOLDER = "Market Penetration Sales";

		/// <summary>
		/// Initializes a new instance of the <see cref="GPMarketPenetration"/> class.
		/// </summary>
		public GPMarketPenetration() : base()
		{
			// Sets the tool's name, category, description, function factory, metadata file and
			// help context, which the base class reports to the geoprocessing framework.
			m_name = "MarketPenetration";
			m_displayName = RMW.GetStr("IDS_MARKETPENETRATION_GP_CAPTION", this);
			m_category = "Trade Areas";
			m_description = RMW.GetStr("IDS_MARKETPENETRATION_CAPTION", this);
			m_funcFactory = FunctionFactory.FunctionFactoryClass.Instance;
			m_metadataFile = "MarketPenetration_ba.xml";

			//Help doc
			m_helpContext = 15090016;
		}

		/// <summary>
		/// Builds the full parameter list each time it is read. The base parameters are fetched
		/// first, the list is cleared so repeated reads do not add duplicates, the four groups are
		/// added, the base parameters are appended, and a create report flag with no group goes
		/// last before RearrangeParameters orders them.
		/// </summary>
		public override ESRI.ArcGIS.esriSystem.IArray ParameterInfo
		{
			get
			{
				// Numeric only domain, used for the weight field and the total market count field.
				IGPFieldDomain pFieldDomain_3A = new GPFieldDomainClass();
				pFieldDomain_3A.AddType(ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeSmallInteger);
				pFieldDomain_3A.AddType(ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeInteger);
				pFieldDomain_3A.AddType(ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeSingle);
				pFieldDomain_3A.AddType(ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeDouble);

				// Numeric or string domain for ID fields, because area and store IDs may be stored
				// either way.
				IGPFieldDomain pFieldDomain_3B = new GPFieldDomainClass();
				pFieldDomain_3B.AddType(ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeSmallInteger);
				pFieldDomain_3B.AddType(ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeInteger);
				pFieldDomain_3B.AddType(ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeSingle);
				pFieldDomain_3B.AddType(ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeDouble);
				pFieldDomain_3B.AddType(ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeString);

				IGPFieldDomain pFieldDomain_3C = new GPFieldDomainClass();
				pFieldDomain_3C.AddKeyField("<none>");
				pFieldDomain_3C.AddType(ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeString);

				IGPFieldDomain pFieldDomain_Customers = new GPFieldDomainClass();
				pFieldDomain_Customers.AddType(ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeString);

				// Coded value domain for the count source: each English constant is the stored
				// value and the localized string is its display name.
				IGPCodedValueDomain pStringTypeCodedValueDomain_Customers = new GPCodedValueDomainClass();
				pStringTypeCodedValueDomain_Customers.AddStringCode(c_tmcCodeFieldEng, c_tmcCodeField);
				pStringTypeCodedValueDomain_Customers.AddStringCode(c_tmcCodeSumEng, c_tmcCodeSum);
				pStringTypeCodedValueDomain_Customers.AddStringCode(c_tmcCodeOnlineEng, c_tmcCodeOnline);

				// Read before Clear so that the base class parameters survive; they are appended
				// later through AddRangeParameters.
				ESRI.ArcGIS.esriSystem.IArray paramArray = base.ParameterInfo;
				m_paramsSupport.Clear();

				var groupName = RMW.GetStr("IDS_1_AREAS", this);
				m_paramsSupport.AddParameter(groupName, m_paramsSupport.CreateInputFLParam(IN_MP_LAYER, RMW.GetStr("IDS_LAYER_FOR_CALCULATING", this)));

				// The use selected flag depends on the areas layer, so the framework can assess it
				// against that layer's selection.
				var useSelectedTmp = m_paramsSupport.CreateInputBoolParam(IN_USE_SELECTED_MP_AREAS, RMW.GetStr("IDS_USE_SELECTED", this), false);
				useSelectedTmp.AddDependency(IN_MP_LAYER);
				m_paramsSupport.AddParameter(groupName, useSelectedTmp);

				m_paramsSupport.AddParameter(groupName, m_paramsSupport.CreateInputFieldParam(IN_MP_AREA_ID, RMW.GetStr("IDS_AREA_ID", this), IN_MP_LAYER, pFieldDomain_3B));
				m_paramsSupport.AddParameter(groupName, m_paramsSupport.CreateInputFieldParam(IN_MP_AREA_DESCR, RMW.GetStr("IDS_DESCRIPTION", this), IN_MP_LAYER, pFieldDomain_3C));
				// The store ID is made optional here; Validate enforces it only when the customer
				// store link is given.
				IGPParameterEdit pGPParam_storeId = m_paramsSupport.CreateInputFieldParam(IN_MP_STORE_ID, IN_MP_STORE_ID_DISP, IN_MP_LAYER, pFieldDomain_3B);
				pGPParam_storeId.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
				m_paramsSupport.AddParameter(groupName, pGPParam_storeId);


				groupName = RMW.GetStr("IDS_2_CUSTOMERS", this);
				m_paramsSupport.AddParameter(groupName, m_paramsSupport.CreateInputFLParam(IN_CL_LAYER, RMW.GetStr("IDS_CUSTOMER", this)));

				var chkBoxParam = m_paramsSupport.CreateInputBoolParam(IN_USE_SELECTED_CUSTOMERS, RMW.GetStr("IDS_USE_SELECTED_CUSTOMERS", this), false);
				chkBoxParam.AddDependency(IN_CL_LAYER);
				m_paramsSupport.AddParameter(groupName, chkBoxParam);

				// Weight field is optional; when it is absent, the report formula uses "Total
				// Customers" as its numerator.
				IGPParameterEdit weightFieldParam = m_paramsSupport.CreateInputFieldParam(IN_CUSTOMER_WEIGHT_FIELD, RMW.GetStr("IDS_CUSTOMERS_WEIGHTS_FIELD", this), IN_CL_LAYER, pFieldDomain_3A);
				weightFieldParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
				m_paramsSupport.AddParameter(groupName, weightFieldParam);

				IGPParameterEdit pGPParam_storeId2 = m_paramsSupport.CreateInputFieldParam(IN_CL_STORE_ID, IN_CL_STORE_ID_DISP, IN_CL_LAYER, pFieldDomain_3B);
				pGPParam_storeId2.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
				m_paramsSupport.AddParameter(groupName, pGPParam_storeId2);


				groupName = RMW.GetStr("IDS_3_GEOGRAPHY", this);
				m_paramsSupport.AddParameter(groupName,
					m_paramsSupport.CreateInputStringParam(IN_MP_TMC_TYPE, RMW.GetStr("IDS_TOTAL_MARKET_COUNTS", this), pStringTypeCodedValueDomain_Customers, c_tmcCodeField));

				// The attribute table count field is optional at declaration; Validate enables and
				// checks it only in the attribute table mode.
				IGPParameterEdit pGPParam_totalMktCount = m_paramsSupport.CreateInputFieldParam(IN_MP_TMC_FIELD, RMW.GetStr("IDS_TOTAL_MARKET_COUNTS2", this), IN_MP_LAYER, pFieldDomain_3A);
				pGPParam_totalMktCount.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
				m_paramsSupport.AddParameter(groupName, pGPParam_totalMktCount);

				IGPParameterEdit pGPParam_geo = m_paramsSupport.CreateInputFLParam(IN_GEOGRAPHY_LEVEL, RMW.GetStr("IDS_GEOGRAPHY", this));
				pGPParam_geo.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
				m_paramsSupport.AddParameter(groupName, pGPParam_geo);

				// The summarization starts with an empty default. The third argument of
				// AddParameter ties it to the geography level parameter, and Validate fills its
				// domain at run time.
				IGPParameterEdit pGPParam_sum = m_paramsSupport.CreateInputStringParam(IN_MP_TMC_SUM, RMW.GetStr("IDS_SUMMARIZATION", this), "");
				pGPParam_sum.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
				m_paramsSupport.AddParameter(groupName, pGPParam_sum, IN_GEOGRAPHY_LEVEL);


				groupName = RMW.GetStr("IDS_4_OUTPUT", this);
				// The output feature class is linked to the areas layer; Validate derives its
				// default path from that layer.
				m_paramsSupport.AddParameter(groupName, m_paramsSupport.CreateOutputFCParam("OutputFeatureClass",
					RMW.GetStr("IDS_OUTPUT_FEATURE", this)), IN_MP_LAYER);

				// The report title defaults to the tool caption, which Validate also uses as the
				// fallback value.
				IGPParameterEdit dispNameParameter = m_paramsSupport.CreateInputStringParam(IN_REPORT_TITLE, IN_REPORT_TITLE_DISP, RMW.GetStr("IDS_MARKETPENETRATION_CAPTION", this));
				dispNameParameter.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
				m_paramsSupport.AddParameter(groupName, dispNameParameter);

				// Default report folder: a free file name based on "MarketPenetration" inside the
				// report folder, or an empty string when no report folder is set.
				string defaultReportFolder = ReportFrameworkUtilities.GetReportFolderPath();
				if (!string.IsNullOrEmpty(defaultReportFolder))
				{
					m_defaultDirectoryPath = IOUtilities.GetFreeFilename(defaultReportFolder, "MarketPenetration");
				}
				else
				{
					m_defaultDirectoryPath = "";
				}
				// The report output is a folder typed parameter and is optional, so the tool can
				// still run without a report.
				esriDF.DEFolderType defaultReportWorkspace = new esriDF.DEFolderTypeClass();
				IGPParameterEdit outputReportParam = m_paramsSupport.CreateOutputParam(OUT_MP_REPORT_DIR,
					RMW.GetStr("IDS_REPORT_OUTPUT", this),
					defaultReportWorkspace as IGPDataType, m_defaultDirectoryPath);

				outputReportParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
				m_paramsSupport.AddParameter(groupName, outputReportParam);


				// Base parameters are appended only when the base class returned any.
				if (paramArray != null)
				{
					m_paramsSupport.AddRangeParameters(paramArray);
				}
				//independent parameter for create report or not
				IGPParameterEdit createReportParam = m_paramsSupport.CreateInputBoolParam(IN_CREATE_REPORT, RMW.GetStr("IDS_CREATE_REPORT", this), true);
				// The create report flag is added outside every group, so it is not nested under
				// the output group.
				createReportParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
				m_paramsSupport.AddParameter(createReportParam);

				// RearrangeParameters orders the parameters before the list is returned.
				m_paramsSupport.RearrangeParameters();

				return m_paramsSupport.Parameters;
			}
		}

		/// <summary>
		/// Checks the parameters and updates them on each change in the tool dialog. A problem
		/// found by one check raises the shared bad flag, but the other checks still run. Any
		/// exception is shown in a dialog, and the parameter messages are still returned.
		/// </summary>
		public override IGPMessages Validate(ESRI.ArcGIS.esriSystem.IArray paramvalues, bool updateValues,
										   IGPEnvironmentManager envMgr)
		{
			using (new WaitCursor())
			{
				// The base validation runs first, so the tests below work on values it has already
				// prepared.
				base.Validate(paramvalues, updateValues, envMgr);

				try
				{
					// The default output is generated only when the areas layer passes the polygon
					// check, values may be updated, and the output has not yet been validated.
					// That way a path the user typed is not overwritten.
					bool bad = false;
					//0.1 output parameter
					m_paramsSupport.TestGeometryType(IN_MP_LAYER, new[] { ESRI.ArcGIS.Geometry.esriGeometryType.esriGeometryPolygon }, ref bad);
					if (!bad)
					{
						if (updateValues)
						{
							if (!m_paramsSupport.Name2Parameter("OutputFeatureClass").HasBeenValidated)
							{
								IGPValue gpValue = m_paramsSupport.UnpackGPValue(IN_MP_LAYER);
								IDETable gpDataElement = m_ipGPUtilities.DecodeDETable(gpValue);

								if (gpDataElement != null)
								{
									// update output field names
									m_paramsSupport.GenerateDefaultOutputPath(IN_MP_LAYER, "OutputFeatureClass", "");
									m_paramsSupport.PopulateOutputDataElement(gpDataElement, "OutputFeatureClass");
								}
							}
						}
					}
					//1
					m_paramsSupport.TestUseSelectedOnlyParameter(IN_USE_SELECTED_MP_AREAS, updateValues, ref bad);

					// The description is reset to good before it is tested, so an error from an
					// earlier pass does not remain once the field is changed.
					m_paramsSupport.SetGoodParameter(IN_MP_AREA_DESCR);
					m_paramsSupport.TestFieldParameter(IN_MP_AREA_DESCR, ref bad);

					//2
					bool bad2 = false;
					// Customer checks use their own flag and are merged later, so an area error
					// does not hide customer messages.
					m_paramsSupport.TestGeometryType(IN_CL_LAYER, new[] { ESRI.ArcGIS.Geometry.esriGeometryType.esriGeometryPoint }, ref bad2);
					m_paramsSupport.TestUseSelectedOnlyParameter(IN_USE_SELECTED_CUSTOMERS, updateValues, ref bad2);
					bad |= bad2;

					// Store IDs are checked in pairs. A customer link without an area store ID
					// cannot be matched, so error 80090 goes on the area store ID parameter.
					string mpStoreID = m_paramsSupport.GetStringValue(GPMarketPenetration.IN_MP_STORE_ID);
					string linkStoreID = m_paramsSupport.GetStringValue(GPMarketPenetration.IN_CL_STORE_ID);
					// Example: the link is "STORE" and the area store ID is "" → true && true →
					// the area store ID parameter is flagged. If both are empty, nothing is
					// flagged.
					if (CheckGood(linkStoreID) && !CheckGood(mpStoreID))
					{
						m_paramsSupport.SetBadParameter(GPMarketPenetration.IN_MP_STORE_ID, 80090);
					}

					//3
					bad |= m_paramsSupport.TestStringParam(IN_MP_TMC_TYPE, c_tmcCodeField);
					// The value read here is the English code from the domain, so it is compared
					// with the Eng constants.
					string tmcType = m_paramsSupport.GetStringValue(IN_MP_TMC_TYPE);
					// Attribute table mode: only the count field is enabled and tested. The
					// geography inputs are disabled and reset to good, so stale errors on them do
					// not block the run.
					if (tmcType == c_tmcCodeFieldEng)
					{
						m_paramsSupport.EnableParameter(IN_MP_TMC_FIELD, true);
						m_paramsSupport.EnableParameter(IN_GEOGRAPHY_LEVEL, false);
						m_paramsSupport.EnableParameter(IN_MP_TMC_SUM, false);

						m_paramsSupport.TestFieldParameter(IN_MP_TMC_FIELD, ref bad);
						m_paramsSupport.SetGoodParameter(IN_GEOGRAPHY_LEVEL);
						m_paramsSupport.SetGoodParameter(IN_MP_TMC_SUM);
					}
					else if (tmcType == c_tmcCodeSumEng)
					{
						m_paramsSupport.EnableParameter(IN_MP_TMC_FIELD, false);
						m_paramsSupport.EnableParameter(IN_GEOGRAPHY_LEVEL, true);
						m_paramsSupport.EnableParameter(IN_MP_TMC_SUM, true);

						// Geography mode: the summarization choices depend on whether a geography
						// layer is selected and what kind of layer it is.
						IFeatureLayer geoLevelLayer = m_paramsSupport.DecodeFeatureLayer(IN_GEOGRAPHY_LEVEL);
						if (geoLevelLayer != null)
						{
							IGPCodedValueDomain sumDomain = new GPCodedValueDomainClass();

							// if we have a BDS layer then we need to use the variables class instead of fields
							if (Utilities.IsLayerBDS(geoLevelLayer))
							{
								// For a BDS layer, the choices come from the reader's
								// summarizations, each given as a name and alias pair.
								BDSLib.IBDSReader bdsReader = Utilities.GetBDSReader(geoLevelLayer);
								for (int i = 0; i < bdsReader.Summarizations.Count; i++)
								{
									BDSLib.IBDSSummarization sum = bdsReader.Summarizations.GetSum(i);
									sumDomain.AddStringCode(sum.Name, sum.Alias);
								}
							}
							else
							{
								// For other layers, the domain is filled from the layer's field
								// names.
								GPFunctionUtilities.FillCodedValueDomainByFieldNames(sumDomain, new FeatureLayerWrap(geoLevelLayer), null);
							}

							m_paramsSupport.SetDomain(IN_MP_TMC_SUM, (IGPDomain)sumDomain);
						}
						else
						{
							// With no geography layer, the choices come from the data collection
							// variables; InitFunction then takes the same path.
							IGPCodedValueDomain sumDomain = new GPCodedValueDomainClass();
							foreach (Variable cur in DataCollectionHelper.GetVariables())
							{
								sumDomain.AddStringCode(cur.Name, cur.Alias);
							}
							m_paramsSupport.SetDomain(IN_MP_TMC_SUM, (IGPDomain)sumDomain);
						}

						// The chosen summarization must be one of the domain values that was just
						// set.
						m_paramsSupport.ValidateValue(IN_MP_TMC_SUM, true, ref bad);

						m_paramsSupport.SetGoodParameter(IN_MP_TMC_FIELD);
						m_paramsSupport.TestGeometryType(IN_GEOGRAPHY_LEVEL, new[] { ESRI.ArcGIS.Geometry.esriGeometryType.esriGeometryPolygon }, ref bad);
					}
					else if (tmcType == c_tmcCodeOnlineEng)
					{
						// Online mode: error 80307 is flagged when signed in with an
						// organizational level 2 account and the default country is global. The
						// domain is still filled below.
						if (AGOUtilities.SignedInWithOrganizationalLevel2Account && Geoenrichment.IsGlobal(Geoenrichment.DefaultCountryInfo))
						{
							m_paramsSupport.SetBadParameter(IN_MP_TMC_TYPE, 80307, this.DisplayName);
						}

						m_paramsSupport.EnableParameter(IN_MP_TMC_FIELD, false);
						m_paramsSupport.EnableParameter(IN_GEOGRAPHY_LEVEL, false);
						m_paramsSupport.EnableParameter(IN_MP_TMC_SUM, true);

						m_paramsSupport.SetGoodParameter(IN_MP_TMC_FIELD);
						// The online summarizations are fetched for the default country. A
						// BAUserInfoException from that call is shown on the summarization
						// parameter and does not end validation.
						IGPCodedValueDomain sumDomain = new GPCodedValueDomainClass();
						try
						{
							foreach (Variable cur in Geoenrichment.GetAllCountrySummarizations(dalraRa.Common.GEClient.Geoenrichment.DefaultCountryInfo))
							{
								sumDomain.AddStringCode(cur.Name, cur.Alias);
							}

							m_paramsSupport.SetDomain(IN_MP_TMC_SUM, (IGPDomain)sumDomain);
							m_paramsSupport.ValidateValue(IN_MP_TMC_SUM, true, ref bad);
						}
						catch (BAUserInfoException e)
						{
							this.m_paramsSupport.SetBadParameterText(IN_MP_TMC_SUM, e.Message, e.ID);
						}
					}

					// The report title and folder are tested only when a report is requested, so
					// an empty folder does not block a run without a report.
					bool createReportChk = m_paramsSupport.GetBoolValue(IN_CREATE_REPORT);
					if (createReportChk)
					{
						//4
						bad |= m_paramsSupport.TestStringParam(IN_REPORT_TITLE, RMW.GetStr("IDS_MARKETPENETRATION_CAPTION", this));
						//Output directory parameter
						bad |= m_paramsSupport.TestDirectoryParam(OUT_MP_REPORT_DIR, null, false);
					}

					//for the output processing
					IGPValue pGPValue = m_paramsSupport.UnpackGPValue("OutputFeatureClass");
					// Updates the output workspace type, workspace path, feature class name and
					// layer path fields from the output parameter; InitFunction parses them again
					// before use.
					GPFunctionUtilities.ParseOutputDEFeatureClass(pGPValue, m_paramsSupport.EnvManager,
						ref m_wsType, ref m_workspacePath, ref m_FCName,
						ref m_layerPath);
				}
				catch (Exception ex)
				{
					// Errors appear in a dialog, not as exceptions, so the framework always gets
					// the message array.
					MsgUtilities.ShowErrorDlg(ex);
				}
			}
			// The parameter messages are returned whether validation succeeded or an error was
			// shown.
			return m_paramsSupport.ParamMessages;
		}

		/// <summary>
		/// Returns true only for a non-null, non-empty string; for example, null → false, "" →
		/// false, "A" → true.
		/// </summary>
		private bool CheckGood(string param)
		{
			if (param != null && param.Length > 0)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Write-only flag for code that sets up this tool. It must be set before InitFunction,
		/// which passes it to the business object only when it is true.
		/// </summary>
		public bool AddRingAndRingDefnFields
		{
			set { m_inAddRingAndRingDefnFields = value; }
		}

		/// <summary>
		/// Write-only subtitle. It must be set before InitFunction; null or empty leaves the
		/// template's subtitle alone.
		/// </summary>
		public string ReportSubtitle
		{
			set { m_reportSubtitle = value; }
		}

		#region member variables

		/// <summary>
		/// Report folder text read in InitFunction; an empty value skips the report.
		/// </summary>
		private string m_outReportDir = "";

		private IFeatureLayer m_inGeographyLevel = null;
		private IFeatureLayer m_inMPAreasLayer = null;
		private IFeatureLayer m_inCustomerLayer = null;

		/// <summary>
		/// Index of the weight field on the customer feature class, or -1 when not found, which
		/// selects the template without sales.
		/// </summary>
		int m_inputCustomerWeightFieldIndex = -1;
		private string m_inputCustomerWeightFieldName;

		private string m_inTMCFieldName;
		private string m_inTMCSumName;

		string m_inMPAreaDescriptionFieldname;

		string m_mpStoreIDFieldname;
		int m_mpStoreIDFieldnameIndex = -1;

		private IFeatureClass m_outputFeatureClass;

		/// <summary>
		/// Mode flags set by InitFunction from the count source; CreateReportMetadata uses them to
		/// find the count alias.
		/// </summary>
		bool m_inUseGeographyLevel;
		bool m_useOnlineData;

		string m_ReportTitle = null;
		private string m_reportSubtitle = "Market Penetration Report";
		int m_multiplier;
		bool m_inAddRingAndRingDefnFields = false;

		private IBABusinessObject m_func;
		private IWorkspace m_workspace;
		private ReportTemplateMetadata m_templateMeta;
		private ReportMetadata m_reportMeta;

		#endregion member variables

		/// <summary>
		/// Default report folder computed in ParameterInfo and given as the report folder
		/// parameter's default.
		/// </summary>
		string m_defaultDirectoryPath;

		#region overridden protected routines

		/// <summary>
		/// Builds a new market penetration object from the validated parameters; it returns false
		/// only when the base setup fails. Report metadata is built at the end because it needs the
		/// weight field index, store index and count names set above. It also assigns the report's
		/// trade table to the object before ExecuteFunction starts it.
		/// </summary>
		protected override bool InitFunction(IGPMessages messages)
		{
			if (!base.InitFunction(messages))
			{
				return false;
			}

			// The same object is reached through three interfaces: analysis inputs, selection and
			// output.
			m_func = new MarketPenetrationClass();
			IMarketPenetrationParameters mpParams = (IMarketPenetrationParameters)m_func;
			IBASelectionParameters selectionParams = (IBASelectionParameters)m_func;
			IOutputParameters outputParams = (IOutputParameters)m_func;

			m_inMPAreasLayer = m_paramsSupport.DecodeFeatureLayer(IN_MP_LAYER);
			mpParams.BoundariesLayer = m_inMPAreasLayer;
			mpParams.AreaIDField = m_paramsSupport.GetField(IN_MP_AREA_ID).Name;

			m_inMPAreaDescriptionFieldname = m_paramsSupport.GetField(IN_MP_AREA_DESCR).Name;
			if (!String.IsNullOrEmpty(m_inMPAreaDescriptionFieldname) && m_inMPAreaDescriptionFieldname != "<none>")
			{
				mpParams.AreaDescField = m_inMPAreaDescriptionFieldname;
			}

			m_inCustomerLayer = m_paramsSupport.DecodeFeatureLayer(IN_CL_LAYER);
			mpParams.CustomerLayer = m_inCustomerLayer;
			// The weight field name is passed as given; the index lookup near the end decides
			// whether it exists.
			mpParams.CustomerWeightField = m_paramsSupport.GetField(IN_CUSTOMER_WEIGHT_FIELD).Name;
			mpParams.UseSelectedCustomers = m_paramsSupport.GetBoolValue(IN_USE_SELECTED_CUSTOMERS);

			string tmcType = m_paramsSupport.GetStringValue(IN_MP_TMC_TYPE);
			// Neither flag being set means the attribute table mode, which is the else branch
			// below.
			m_inUseGeographyLevel = (tmcType == c_tmcCodeSumEng);
			m_useOnlineData = (tmcType == c_tmcCodeOnlineEng);

			// The multiplier comes from global properties, or defaults to 100.
			m_multiplier = GetMultiplierValue();
			mpParams.Multiplier = m_multiplier;

			if (m_inAddRingAndRingDefnFields)
			{
				mpParams.AddRingAndRingDefnFields = true;
			}

			// Online: the chosen summarization is both the count field name and the single
			// variable of an online demographic method.
			if (m_useOnlineData)
			{
				m_inTMCSumName = m_paramsSupport.GetStringValue(IN_MP_TMC_SUM);
				mpParams.TotalMarketCountField = m_inTMCSumName;

				// Looks up the chosen name in the default summarizations to build the online
				// method's single variable.
				Variable[] variableArray = { Geoenrichment.GetDefaultSummarizations()[m_inTMCSumName] };
				((IDemoCalcSettingsGE)m_func).ExternalDemoCalcMethod = (IBADemoCalcMethodGE)new OnlineDemoCalcMethodGE(variableArray);

				mpParams.UseGeographyLevel = false;
			}
			else if (m_inUseGeographyLevel)
			{
				m_inGeographyLevel = m_paramsSupport.DecodeFeatureLayer(IN_GEOGRAPHY_LEVEL);

				// Summarization chosen but no geography layer: counts are computed from the data
				// collection variable named by the summarization.
				if (m_inGeographyLevel == null)
				{
					mpParams.UseGeographyLevel = false;

					m_inTMCSumName = m_paramsSupport.GetStringValue(IN_MP_TMC_SUM);
					mpParams.TotalMarketCountField = m_inTMCSumName;

					Variable[] variableArray = { DataCollectionHelper.GetVariablesDict()[m_inTMCSumName] };
					var method = new DataCollectionDemoCalcMethod(variableArray);
					// Registers cleanup of the method's cached data through AddCleanupHandler.
					AddCleanupHandler(() => method.CleanUpCachedData());

					((IDemoCalcSettingsGE)m_func).ExternalDemoCalcMethod = (IBADemoCalcMethodGE)method;
				}
				else
				{
					// With a geography layer, the counts are summarized from that layer's feature
					// class using the current dataset and data query.
					mpParams.UseGeographyLevel = true;

					m_inTMCSumName = m_paramsSupport.GetStringValue(IN_MP_TMC_SUM);
					mpParams.GeoLevelLayer = m_inGeographyLevel.FeatureClass;
					mpParams.TotalMarketCountField = m_inTMCSumName;

					IDSDataset currentDataset;
					IDataQuery dataQuery;
					DatasetUtilities.GetDSDQObjects(out currentDataset, out dataQuery);

					mpParams.CurrentDataset = currentDataset;
					mpParams.DataQuery = dataQuery;

					// we must set-up the demo-calc-settings so that the variables in the
					// geog-level get calculated...
					IPropertySet pPropertySet = Utilities.GetDemoCalcSettings(m_inGeographyLevel.FeatureClass);
					// Demographic settings taken from the geography feature class, given to the
					// business object so it calculates the layer's variables.
					IDemoCalcSettings pDCSet = m_func as IDemoCalcSettings;
					pDCSet.DemoCalcSettings = pPropertySet;
				}
			}
			else
			{
				m_inTMCFieldName = m_paramsSupport.GetField(IN_MP_TMC_FIELD).Name;
				mpParams.TotalMarketCountField = m_inTMCFieldName;
			}

			m_mpStoreIDFieldname = m_paramsSupport.GetField(IN_MP_STORE_ID).Name;
			// FindField returns -1 when the store ID field is missing; CreateReportMetadata then
			// turns off the map insert.
			m_mpStoreIDFieldnameIndex = m_inMPAreasLayer.FeatureClass.Fields.FindField(m_mpStoreIDFieldname);
			mpParams.StoreIDField = m_mpStoreIDFieldname;
			mpParams.CustomerLinkField = m_paramsSupport.GetField(IN_CL_STORE_ID).Name;

			// The analysis extent is set only when the environment supplies one.
			ESRI.ArcGIS.Geometry.IGeometry extent = Utilities.GetAnalysisExtent(m_paramsSupport.EnvManager);
			if (extent != null)
			{
				selectionParams.AnalysisExtent = extent;
			}
			// Single_Site and the area selection flag limit which areas are analysed.
			selectionParams.SingleStoreID = m_paramsSupport.GetStringValue("Single_Site");
			selectionParams.UseSelectedFeaturesOnly = m_paramsSupport.GetBoolValue(IN_USE_SELECTED_MP_AREAS);

			IGPValue gpValue = m_paramsSupport.UnpackGPValue("OutputFeatureClass");
			GPFunctionUtilities.ParseOutputDEFeatureClass(gpValue, m_paramsSupport.EnvManager,
				ref m_wsType, ref m_workspacePath, ref m_FCName, ref m_layerPath);

			// The output workspace is created from the parsed path and type, and its name goes to
			// the output parameters.
			m_workspace = base.CreateWorkspace(m_workspacePath, m_wsType);
			outputParams.AnalysisWS = m_workspace;
			outputParams.AnalysisFCName = m_FCName;

			m_inputCustomerWeightFieldName = m_paramsSupport.GetField(IN_CUSTOMER_WEIGHT_FIELD).Name;

			// FindField returns -1 when the weight field is not on the customer feature class.
			m_inputCustomerWeightFieldIndex = m_inCustomerLayer.FeatureClass.Fields.FindField(m_inputCustomerWeightFieldName);

			bool createReportChk = m_paramsSupport.GetBoolValue(IN_CREATE_REPORT);
			m_outReportDir = m_paramsSupport.GetGPValueAsText(OUT_MP_REPORT_DIR);
			// The report is prepared only when it is requested and a folder is given; otherwise
			// m_reportMeta stays null and ExecuteFunction skips the report.
			if (createReportChk && m_outReportDir != "")
			{
				m_ReportTitle = m_paramsSupport.GetStringValue(IN_REPORT_TITLE);
				CreateReportMetadata();
			}

			return true;
		}

		/// <summary>
		/// Reads the multiplier from the global properties and falls back to DefaultMultiplier.
		/// </summary>
		private int GetMultiplierValue()
		{
			int result = DefaultMultiplier;
			var globalProperties = BAPropertiesUtilities.GetBAGlobalProperties();
			if (globalProperties != null)
			{
				try
				{
					// For example, "250" → 250. A missing value (null) throws
					// ArgumentNullException, "abc" throws FormatException and "99999999999" throws
					// OverflowException, and each of these keeps 100.
					result = int.Parse((string) globalProperties.GetProperty(MultiplierPropertyName));
				}
				catch (ArgumentNullException)
				{
					// falls through to return default value
				}
				catch (FormatException)
				{
					// falls through to return default value
				}
				catch (OverflowException)
				{
					// falls through to return default value
				}
			}

			return result;
		}

		/// <summary>
		/// Runs the analysis with cancel tracking, then creates the report, because the report's
		/// trade table was given to the object in InitFunction. It then renders and saves the
		/// output layer and fills the metadata. The finally block releases the COM object, so
		/// InitFunction must run again before another execution.
		/// </summary>
		protected override void ExecuteFunction(IGPMessages messages)
		{
			try
			{
				// Run analysis on MarketPenetration object.
				m_func.Start(m_trackCancel);
				
				// Both metadata objects are null when no report was prepared, so the report is
				// skipped even if the flag is set.
				if (m_paramsSupport.GetBoolValue(IN_CREATE_REPORT) && m_reportMeta != null && m_templateMeta != null)
				{
					List<object> reportItems;
					// The created report items join the tool outputs.
					ReportFrameworkUtilities.CreateReport(m_reportMeta, m_templateMeta, out reportItems, (System.Collections.IEnumerable)ReportFormats);
					m_outputItems.AddRange(reportItems);
				}

				// set output
				IFeatureLayer overlayLayer = ((IOutputParameters)m_func).AnalysisFL;
				// The analysis output layer becomes the output feature class and the metadata
				// feature class.
				m_outputFeatureClass = overlayLayer.FeatureClass;
				m_metaValues.FeatureClass = m_outputFeatureClass;

				// The renderer symbolizes the market penetration field; if none can be built,
				// error 80006 stops the run.
				m_renderer = RendererUtilities.CreateSymbolsMarketPenetration(m_outputFeatureClass, GPMarketPenetration.MarketPenetrationFieldname);
				if (m_renderer == null)
				{
					throw new BAGPException(80006);
				}
				((((IOutputParameters)m_func).AnalysisFL as ESRI.ArcGIS.Carto.IGeoFeatureLayer)).Renderer = m_renderer;

				// The layer name comes from the folder that holds the layer file; for example,
				// "D:\work\Areas\out.lyr" → "Areas".
				overlayLayer.Name = Path.GetFileName(Path.GetDirectoryName(m_layerPath));

				// If the layer file cannot be saved, error 80007 stops the run.
				if (!DBUtilities.SaveLayerFile(overlayLayer, m_layerPath))
				{
					throw new BAGPException(80007);
				}

				// Build up meta values
				m_metaValues.LongDescriptionFieldName = m_fieldMap.OrigName2FixedName(LONG_DESCR);

				// Store layer details come from the areas layer's metadata, and the trade area
				// path is that layer's feature class.
				MetadataValues metaValues = new MetadataValues(m_inMPAreasLayer);
				m_metaValues.StoreLayerPath = metaValues.StoreLayerPath;
				m_metaValues.StoreLayerName = metaValues.StoreLayerName;
				m_metaValues.TradeAreaLayerPath = DBUtilities.GetFeatureClassPath(m_inMPAreasLayer.FeatureClass);
				m_metaValues.TradeAreaLayerName = metaValues.LayerName;

				metaValues = new MetadataValues(m_inCustomerLayer);
				m_metaValues.CustomerLayerPath = DBUtilities.GetFeatureClassPath(m_inCustomerLayer.FeatureClass);
				m_metaValues.CustomerLayerName = metaValues.LayerName;
			}
			catch (COMException ex)
			{
				// This COM error code is turned into a user message read from the
				// IDS_MARKET_PENETRATION_MULTIPLE_COUNTRY_ERROR string; other COM errors go
				// through the online handler and are rethrown.
				if (ex.ErrorCode == -2147217407)
				{
					throw new BAUserInfoException(dalraRa.Common.RMW.GetStr("IDS_MARKET_PENETRATION_MULTIPLE_COUNTRY_ERROR", this));
				}
				else
				{
					Utilities.HandleOnlineExceptionFromCom(ex);
					throw;
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
			finally
			{
				//clean up the func
				if (Marshal.IsComObject(m_func)) Marshal.ReleaseComObject(m_func);
			}
		}

		/// <summary>
		/// Returns the alias of the first variable whose name equals m_inTMCSumName, or else
		/// fieldName. Both callers pass m_inTMCSumName, so a miss returns the raw name.
		/// </summary>
		private string FindAlias(IEnumerable<Variable> vars, string fieldName)
		{
			foreach (Variable current in vars)
			{
				if (current.Name == m_inTMCSumName)
				{
					return current.Alias;
				}
			}
			return fieldName;
		}

		#endregion overridden protected routines

		/// <summary>
		/// Fills report template metadata: it picks the template, builds the base value formula,
		/// sets the subtitle, creates the report folder and links the trade table to the analysis.
		/// </summary>
		private void CreateReportMetadata()
		{
			// A weight field found on the customer layer selects the template with sales;
			// otherwise the template without sales is used.
			if (m_inputCustomerWeightFieldIndex != -1)
			{
				m_templateMeta = ReportFrameworkUtilities.FindReportTemplateMetadata(MARKET_PENETRATION_TEMPLATE_FOLDER);
			}
			else
			{
				m_templateMeta = ReportFrameworkUtilities.FindReportTemplateMetadata(MARKET_PENETRATION_WO_SALES_TEMPLATE_FOLDER);
			}

			string BASalesFieldname;
			if (m_inputCustomerWeightFieldIndex != -1)
			{
				BASalesFieldname = m_inputCustomerWeightFieldName;
			}
			else
			{
				BASalesFieldname = "Total Customers";
			}

			// The map insert is shown only when the areas layer has the store ID field.
			m_templateMeta.MapInfo.Insert = m_mpStoreIDFieldnameIndex != -1;

			string totalMktCountFieldname = string.Empty;

			// The count label in the formula is an alias: from BDS variables, from the geography
			// layer field, from data collection or online variables, or from the area count
			// field's alias.
			if (m_inUseGeographyLevel)
			{
				if (m_inGeographyLevel != null)
				{
					// for a dynamic geography layer the alias name comes from the BDS variables
					if (Utilities.IsLayerBDS(m_inGeographyLevel))
					{
						totalMktCountFieldname = Utilities.GetFieldAliasFromBDS(m_inGeographyLevel.FeatureClass, m_inTMCSumName);
					}
					else
					{
						totalMktCountFieldname = Utilities.GetField((ITableFields)m_inGeographyLevel, m_inTMCSumName).AliasName;
					}
				}
				else
				{
					var alias = FindAlias(DataCollectionHelper.GetVariables(), m_inTMCSumName);
					totalMktCountFieldname = alias;
				}
			}
			else if(m_useOnlineData) 
			{
				var alias = FindAlias(Geoenrichment.GetAllCountrySummarizations(dalraRa.Common.GEClient.Geoenrichment.DefaultCountryInfo), m_inTMCSumName);
				totalMktCountFieldname = alias;
			}
			else
			{
				totalMktCountFieldname = Utilities.GetField(m_inMPAreasLayer.FeatureClass, m_inTMCFieldName).AliasName;
			}

			// For example, with no weight field, alias "Households" and multiplier 100, the text
			// is "(Total Customers / Households) * 100".
			string baseValueFormula = string.Format("({0} / {1}) * {2}", BASalesFieldname, totalMktCountFieldname, m_multiplier);
			// Fills the formula into an existing report variable, or adds a new text object when
			// the template has none.
			if (m_templateMeta.ReportVariables.Contains("BaseValueFormula"))
			{
				m_templateMeta.ReportVariables.GetByName("BaseValueFormula").Text = baseValueFormula;
			}
			else
			{
				ReportTemplateMetadata.TextObjectInfo textObjectInfo = new ReportTemplateMetadata.TextObjectInfo();
				textObjectInfo.Name = textObjectInfo.ProgName = "BaseValueFormula";
				textObjectInfo.Text = baseValueFormula;
				m_templateMeta.TextObjects.Add(textObjectInfo);
			}

			// The subtitle fills the template variable when it exists, and is also added as a
			// "SubTitle" text object whenever it is non-empty.
			if (!String.IsNullOrEmpty(m_reportSubtitle) && m_templateMeta.ReportVariables.Contains("ReportSubTitle"))
			{
				m_templateMeta.ReportVariables["ReportSubTitle"].Text = m_reportSubtitle;
			}
			if (m_reportSubtitle != string.Empty & m_reportSubtitle != null)
			{
				ReportTemplateMetadata.TextObjectInfo textObjectInfo = new ReportTemplateMetadata.TextObjectInfo();
				textObjectInfo.Name = textObjectInfo.ProgName = "SubTitle";
				textObjectInfo.Text = m_reportSubtitle;
				m_templateMeta.TextObjects.Add(textObjectInfo);
			}

			List<object> outReportItems;
			// Creates the report folder from the template and title, and adds the items it creates
			// to the tool outputs.
			m_reportMeta = ReportFrameworkUtilities.CreateReportFolder(m_templateMeta,
															m_outReportDir,
															"Report.rpt",
															m_ReportTitle,
															out outReportItems) as ReportMetadata;

			if (m_reportSubtitle != string.Empty & m_reportSubtitle != null)
			{
				m_reportMeta.SubTitle = m_reportSubtitle;
			}

			m_outputItems.AddRange(outReportItems);

			// When the template has a "trade" table, the analysis writes into it, which is why
			// this must run before the object starts.
			ReportTemplateMetadata.ReportTableInfo tradeTable = m_templateMeta.GetDataTableByProgName("trade");
			if (tradeTable != null)
			{
				((IMarketPenetrationParameters)m_func).OutTable = tradeTable.ITable;
			}

			// Passes the weight field name to the template, so the report can label the weights.
			if (m_templateMeta.ReportVariables.Contains("WeightField"))
			{
				m_templateMeta.ReportVariables.GetByName("WeightField").Text = m_inputCustomerWeightFieldName;
			}
		}
	}
}
