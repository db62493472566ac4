/*
 * Calibrates Huff model exponents from real customers that already carry the ID of the store they
 * use. ParameterInfo declares the inputs, and Validate checks them and switches the cutoff and
 * report parameters on or off. InitFunction walks the geography polygons and counts, inside each
 * one, the customers assigned to each store. It looks up each store's location and attraction
 * values, computes store-to-polygon-centroid distances into a table, and builds three matrices
 * indexed by store and polygon. ExecuteFunction depends on those matrices: it fits the exponents,
 * writes them with metadata to the output folder and optionally a report. CleanUpFunction then
 * drops the references.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BACommonInterfacesLib;
using dalraRa.BAInterfaces;
using dalraRa.Common;
using dalraRa.FunctionFactory;
using dalraRa.ReportingRuntime;

using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Geometry;

namespace dalraRa.GpFunctions
{
	/// <summary>
	/// The Guid and ProgId attributes register the class for COM under fixed identifiers.
	/// </summary>
	[Guid("1B3B24D5-7F2A-459a-895C-28AB0CC61885")]
    [ProgId("dalraRa.Modeling.GPHuffModelCalibrationByRealData")]
	public class GPHuffModelCalibrationByRealData : BaseReportsGPFunction
	{
	    #region constants
		/// <summary>
		/// These names are the keys used to fetch values from m_paramsSupport and must match the
		/// names given when the parameters are created in ParameterInfo.
		/// </summary>
		public const string IN_BLOCKGROUP_LAYER = "PotenCustGeogLevel";
		public const string IN_BLOCKGROUP_ID_FIELD_NAME = "GeogIDField";
		public const string IN_CUSTOMER_LAYER = "CustomersWithAssignedStoreID";
		public const string IN_ASSOCIATED_STORE_ID_FIELD_NAME = "AssociatedStoreID";
		public const string IN_ANALIZE_SELECTED_ONLY = "AnalizeSelectedCustomersOnly";
		public const string IN_EXCLUDE_OUTLYING = "ExcludeOutlyingCustomers";
		public const string IN_CUTOFF_DISTANCE = "CutoffDistance";
		public const string IN_MEASURE_UNITS = "MeasureUnits";
		public const string IN_STORE_LAYER = "StoreLayer";
		public const string IN_STORE_ID_FIELD_NAME = "StoreIDField";
		public const string IN_STORE_ATTRACTION_FIELDS = "StoreAttractionFields";
		public const string IN_TRAVEL_TIME = "DistanceCalculationMethod";
		public const string OUT_CALIBRATION_RESULT_FOLDER = "OutputCalibrationFolder";
		#endregion

		/// <summary>
		/// Geography polygons; each polygon that keeps at least one counted customer becomes one
		/// column of the matrices.
		/// </summary>
		protected FeatureLayerWrap m_custBGFC;
		protected string m_BGIDFld;

		protected IFeatureClass m_custFC;
		protected string m_associatedStoreIDFld;

		protected bool m_analizeSelectedOnly;
		protected esriUnits m_CutoffUnits;
		/// <summary>
		/// Cutoff in the user's units (m_CutoffUnits); InitFunction converts it before comparing it
		/// with customer distances.
		/// </summary>
		protected double m_CutoffDistance;

		protected IFeatureClass m_storeFC;
		protected string m_storeIDFld;

		protected esriDistanceCalcType m_travelTimeType;

		protected string m_calibrationResultFolder;

		/// <summary>
		/// Attraction field names; their order fixes the column order of m_attractions and of the
		/// leading exponents returned by the calibration.
		/// </summary>
		protected ArrayList m_attractionFields;

		/// <summary>
		/// m_patronizeTable[i][j] is the share of polygon j's counted customers assigned to store
		/// i; e.g. 3 of 10 customers gives 0.3.
		/// </summary>
		protected double[][] m_patronizeTable;
		/// <summary>
		/// m_distances[i][j] is the distance from store i to the centroid of polygon j, as computed
		/// by the solver for the chosen travel type.
		/// </summary>
		protected double[][] m_distances;
		/// <summary>
		/// m_attractions[i][k] is the value of attraction field k at store i, with null or unread
		/// values stored as 0.
		/// </summary>
		protected double[][] m_attractions;

		/// <summary>
		/// Created in InitFunction for the output folder and serialized in ExecuteFunction after
		/// the variables file is written.
		/// </summary>
		protected HuffModelParametersMetadata m_hmMeta;

		/// <summary>
		/// Default output folder proposed by ParameterInfo; Validate uses it as the fallback, while
		/// m_calibrationResultFolder holds the value actually read at run time.
		/// </summary>
		protected string m_calibResultsFolder;

		protected string m_defaultReportPath;
		protected string m_reportFile;

	    /// <summary>
	    /// Built on the first Validate call and reused, so the geography ID field list follows
	    /// changes to the geography layer.
	    /// </summary>
	    private GPFieldParamHelper m_gpBgIdFieldDomainUpdater;
        #region constructor
        /// <summary>
        /// Only sets names, category, metadata file and help context; parameters are built in
        /// ParameterInfo.
        /// </summary>
        public GPHuffModelCalibrationByRealData()
		{
			m_name = "HuffModelCalibrationByRealData";
			m_displayName = RMW.GetStr("IDS_HUFF_MODEL_CALIBRATION", this);
			m_category = "Modeling";
			m_description = RMW.GetStr("IDS_CALIBRATES_ADVANCED_HUFF", this);
			m_funcFactory = FunctionFactoryClass.Instance;
			m_metadataFile = "HuffModelCalibrationByRealData_ba.xml";
			m_helpContext = 15030003;
		}
        #endregion

        #region IGPFunction overloaded functions
        /// <summary>
        /// Rebuilds the whole parameter list on every read. Any exception is shown in a dialog, and
        /// whatever was added so far is returned.
        /// </summary>
        public override IArray ParameterInfo
		{
			get
			{
				try
				{
					IArray paramarray = base.ParameterInfo;
					// Clearing first stops repeated reads from adding duplicate parameters.
					m_paramsSupport.Clear();

					//PotenCustGeogLevel
					//Geography layer to be used
					//Required
					IGPParameterEdit param = m_paramsSupport.CreateInputFLParam(IN_BLOCKGROUP_LAYER,
						RMW.GetStr("IDS_POTENTIAL_CUSTOMERS", this));
					m_paramsSupport.AddParameter(param);

					//GeogIDField
					//Geography ID field
					//Required
					param = m_paramsSupport.CreateInputFieldParam(IN_BLOCKGROUP_ID_FIELD_NAME,
						RMW.GetStr("IDS_GEOGRAPHY_ID", this), IN_BLOCKGROUP_LAYER);
					m_paramsSupport.AddParameter(param);

					//CustomersWithAssignedStoreID
					//Customer layer
					//Required
					param = m_paramsSupport.CreateInputFLParam(IN_CUSTOMER_LAYER,
						RMW.GetStr("IDS_CUSTOMERS", this));
					m_paramsSupport.AddParameter(param);

					//AssociatedStoreID
					//Field that includes outlet ID
					//Required
					param = m_paramsSupport.CreateInputFieldParamWithoutOID(IN_ASSOCIATED_STORE_ID_FIELD_NAME,
						RMW.GetStr("IDS_ASSOCIATED_STORE_ID", this), IN_CUSTOMER_LAYER);
					m_paramsSupport.AddParameter(param);

					//AnalizeSelectedOnly
					//Required
					param = m_paramsSupport.CreateInputBoolParam(IN_ANALIZE_SELECTED_ONLY,
						RMW.GetStr("IDS_ANALIZE_SELECTED", this), false);
					param.AddDependency(IN_CUSTOMER_LAYER);
					m_paramsSupport.AddParameter(param);

					//ExcludeOutlyingCustomers
					//Required
					param = m_paramsSupport.CreateInputBoolParam(IN_EXCLUDE_OUTLYING,
						RMW.GetStr("IDS_EXCLUDE_OUTLYING", this), false);
					m_paramsSupport.AddParameter(param);

					//CutoffDistance
					//Cutoff distance
					//Not Required
					param = m_paramsSupport.CreateInputParam(IN_CUTOFF_DISTANCE,
						RMW.GetStr("IDS_CUTOFF", this), new GPDoubleType(), "");
					// Optional here; Validate enables it and marks it empty only when outlying
					// customers are to be excluded.
					param.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
					m_paramsSupport.AddParameter(param);

					//MeasureUnits
					//Measure units
					//Not Required
					param = m_paramsSupport.CreateInputMeasureUnitParam(IN_MEASURE_UNITS,
						RMW.GetStr("IDS_MEASURE", this));
					param.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
					m_paramsSupport.AddParameter(param);

					//StoreLayer
					//Store layer
					//Required
					param = m_paramsSupport.CreateInputFLParam(IN_STORE_LAYER,
						RMW.GetStr("IDS_COMPETITIVE_STORE", this));
					m_paramsSupport.AddParameter(param);

					//StoreIDField
					//Store ID field
					//Required
					param = m_paramsSupport.CreateInputFieldParamWithoutOID(IN_STORE_ID_FIELD_NAME,
						RMW.GetStr("IDS_COMPETITIVE_STORE_ID", this), IN_STORE_LAYER);
					m_paramsSupport.AddParameter(param);

					//StoreAttractionFields
					//Numeric fields in store layer
					//Required
					param = m_paramsSupport.CreateInputMultiValueParam(IN_STORE_ATTRACTION_FIELDS,
						RMW.GetStr("IDS_STORE_ATTRACTION", this), new FieldTypeClass());
					// Restricts attraction fields to numeric types, since InitFunction turns their
					// values into doubles.
					GPFieldDomain domain = new GPFieldDomainClass();
					domain.AddType(esriFieldType.esriFieldTypeSmallInteger);
					domain.AddType(esriFieldType.esriFieldTypeInteger);
					domain.AddType(esriFieldType.esriFieldTypeSingle);
					domain.AddType(esriFieldType.esriFieldTypeDouble);
					param.Domain = domain;
					// The dependency makes the field choices come from the chosen store layer.
					param.AddDependency(IN_STORE_LAYER);
					m_paramsSupport.AddParameter(param);

					//DistanceCalculationMethod
					//Required
					param = m_paramsSupport.CreateInputTravelTimeOptionsParam(IN_TRAVEL_TIME,
						RMW.GetStr("IDS_TRAVEL_TIME_CALCULATION", this), false);
					m_paramsSupport.AddParameter(param);

				    // A fresh folder name based on "HuffModel" under the Huff model folder is
				    // picked on each read and offered as the default output folder.
				    m_calibResultsFolder = IOUtilities.GetFreeFilename(HuffModelUtilities.GetHuffModelFolder(), "HuffModel");

					//OutputCalibrationFolder
					//Required
					m_paramsSupport.AddParameter(
						m_paramsSupport.CreateOutputParam(OUT_CALIBRATION_RESULT_FOLDER,
						RMW.GetStr("IDS_OUTPUT_CALIBRATION", this), new DEFolderType(), m_calibResultsFolder));

					//NeedReportOutput
					m_paramsSupport.AddParameter(
						m_paramsSupport.CreateInputBoolParam("NeedReportOutput",
						HuffModelUtilities.IN_NEED_REPORT_OUTPUT_DISP, "CREATE_REPORT", "DONT_CREATE_REPORT", true)
					);

					//ReportTitle
					param = m_paramsSupport.CreateInputStringParam("ReportTitle",
						HuffModelUtilities.IN_REPORT_TITLE_DISP, RMW.GetStr("IDS_CALIBRATION_REPORT", this));
					param.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
					// Title and report file depend on NeedReportOutput, which Validate uses to
					// enable or disable them.
					m_paramsSupport.AddParameter(param, new string[] { "NeedReportOutput" });

					string reportFolder = IOUtilities.GetFreeFilename(ReportFrameworkUtilities.GetReportFolderPath(), "Calibration");
					m_defaultReportPath = Path.Combine(reportFolder, "CalibrationReport.rpt");
					param = m_paramsSupport.CreateOutputParam("ReportFile",
						HuffModelUtilities.OUT_REPORT_FILE_DISP, new DEFileType(), m_defaultReportPath);
					param.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
					m_paramsSupport.AddParameter(param, new string[] { "NeedReportOutput" });

					//Add parameters from base GP Function
					if (paramarray != null)
					{
						// Parameters of the base function are appended after this tool's own, and
						// RearrangeParameters then sets the final order.
						m_paramsSupport.AddRangeParameters(paramarray);
					}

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
		/// Runs on parameter changes and reports problems through m_paramsSupport, whose messages
		/// are returned. Exceptions are shown in a dialog rather than thrown.
		/// </summary>
		public override IGPMessages Validate(IArray paramvalues, bool updateValues, 
			IGPEnvironmentManager envMgr)
		{
			using (new WaitCursor())
			{
				try
				{
                    if (m_gpBgIdFieldDomainUpdater == null)
                        m_gpBgIdFieldDomainUpdater = new GPFieldParamHelper(paramvalues, m_paramsSupport, IN_BLOCKGROUP_LAYER, IN_BLOCKGROUP_ID_FIELD_NAME);
                    // Refreshes the ID field's domain from the current geography layer before the
                    // base checks run.
                    m_gpBgIdFieldDomainUpdater.UpdateDomainIfNeeded(paramvalues, updateValues);             
                    
				    base.Validate(paramvalues, updateValues, envMgr);

					//check potential customers
					bool provideHelp = false;
					bool empty = false;
					// Geography must be polygons because InitFunction reads each polygon's area
					// centroid.
					m_paramsSupport.TestInputDataElementParameter(new esriGeometryType[] { esriGeometryType.esriGeometryPolygon },
						IN_BLOCKGROUP_LAYER, ref provideHelp, m_checkDerived);
					IGPValue gpValue = m_paramsSupport.UnpackGPValue(IN_BLOCKGROUP_LAYER, out empty);
					IDETable de = m_ipGPUtilities.DecodeDETable(gpValue);
					m_paramsSupport.TestFieldParameter(IN_BLOCKGROUP_ID_FIELD_NAME, ref provideHelp, de, empty);

                    if (!m_gpBgIdFieldDomainUpdater.ValidateFieldParamValue())
					    provideHelp = true;

					//params related to customer dataset
					bool pr = false;
					// Customers may be points or polygons; InitFunction reduces polygon customers
					// to their centroid.
					m_paramsSupport.TestInputDataElementParameter(new esriGeometryType[] { 
						esriGeometryType.esriGeometryPoint, esriGeometryType.esriGeometryPolygon },
						IN_CUSTOMER_LAYER, ref pr, m_checkDerived);
					if (pr)
						provideHelp = pr;
					gpValue = m_paramsSupport.UnpackGPValue(IN_CUSTOMER_LAYER, out empty);
					de = m_ipGPUtilities.DecodeDETable(gpValue);
					m_paramsSupport.TestFieldParameter(IN_ASSOCIATED_STORE_ID_FIELD_NAME, ref provideHelp, de, empty);

					m_paramsSupport.TestUseSelectedOnlyParameter(IN_ANALIZE_SELECTED_ONLY, updateValues, ref pr);
					if (pr)
						provideHelp = pr;

					//params related to cutoff
					bool excludeOutlying = m_paramsSupport.GetBoolValue(IN_EXCLUDE_OUTLYING);
					// Cutoff distance and units are needed only with exclusion on; when missing
					// they are flagged empty so the tool cannot run.
					if (excludeOutlying)
					{
						m_paramsSupport.EnableParameter(IN_CUTOFF_DISTANCE, true);
						if (m_paramsSupport.UnpackGPValue(IN_CUTOFF_DISTANCE).IsEmpty())
							m_paramsSupport.ParameterEmpty(IN_CUTOFF_DISTANCE);

						m_paramsSupport.EnableParameter(IN_MEASURE_UNITS, true);
						if (m_paramsSupport.UnpackGPValue(IN_MEASURE_UNITS).IsEmpty())
							m_paramsSupport.ParameterEmpty(IN_MEASURE_UNITS);
					}
					else
					{
						m_paramsSupport.EnableParameter(IN_CUTOFF_DISTANCE, false);
						m_paramsSupport.EnableParameter(IN_MEASURE_UNITS, false);
					}

					//params related to competitive stores dataset
					m_paramsSupport.TestInputDataElementParameter(new esriGeometryType[] {
						esriGeometryType.esriGeometryPoint },
						IN_STORE_LAYER, ref provideHelp, m_checkDerived);
					IDETable des2 = m_ipGPUtilities.DecodeDETable(m_paramsSupport.UnpackGPValue(IN_STORE_LAYER));
					m_paramsSupport.TestFieldParameter(IN_STORE_ID_FIELD_NAME, ref provideHelp, des2, empty);

					//validate field multivalue
					pr = false;
					m_paramsSupport.TestRequiredParameter(IN_STORE_ATTRACTION_FIELDS, ref pr);
					if (pr)
						provideHelp = pr;

					//test types of the fields within the multivalue
					if (!pr)
					{
						IGPMultiValue mv = (IGPMultiValue)m_paramsSupport.UnpackGPValue(IN_STORE_ATTRACTION_FIELDS);
						IEnumGPValue enumt = mv.Values;

						enumt.Reset();
						IGPValue aValue = enumt.Next();
						while (aValue != null)
						{
							m_paramsSupport.TestFieldGPValue(aValue, IN_STORE_ATTRACTION_FIELDS, ref pr, des2, empty);
							if (pr)
							{
								provideHelp = pr;
								break;
							}

							aValue = enumt.Next();
						}
					}

					//check NeedReportOutput
					bool needReport = m_paramsSupport.GetBoolValue("NeedReportOutput");
					// With no report wanted, title and file are disabled and marked good so they
					// cannot block execution.
					if (!needReport)
					{
						m_paramsSupport.EnableParameter("ReportTitle", false);
						m_paramsSupport.SetGoodParameter("ReportTitle");
						m_paramsSupport.EnableParameter("ReportFile", false);
						m_paramsSupport.SetGoodParameter("ReportFile");
					}
					else
					{
						provideHelp |= m_paramsSupport.TestStringParam("ReportTitle",
							RMW.GetStr("IDS_CALIBRATION_REPORT", this));
						provideHelp |= m_paramsSupport.TestReportFileNameParam("ReportFile", m_defaultReportPath);
					}

					// The output folder is checked against the proposed default, and the
					// travel-time option falls back to straight-line distance.
					provideHelp |= m_paramsSupport.TestDirectoryParam(OUT_CALIBRATION_RESULT_FOLDER, 
						m_calibResultsFolder, true);
					provideHelp |= m_paramsSupport.TestStringParam(IN_TRAVEL_TIME, "STRAIGHT_LINE_DISTANCE");
				}
				catch (Exception e)
				{
					MsgUtilities.ShowErrorDlg(e);
				}
			} //using

			return m_paramsSupport.ParamMessages;
		}
        #endregion

		/// <summary>
		/// Reads all inputs and builds the store-by-polygon matrices that ExecuteFunction needs.
		/// Cancellation is rethrown as is; any other error is wrapped in BAGPException 80004.
		/// </summary>
		protected override bool InitFunction(IGPMessages messages)
		{			
			try
			{
				base.InitFunction(messages);

				FeatureLayerClass fc = new FeatureLayerClass();
				fc.FeatureClass = m_paramsSupport.DecodeFeatureClass(IN_BLOCKGROUP_LAYER);
				m_custBGFC = new FeatureLayerWrap(fc);
				m_BGIDFld = m_paramsSupport.GetField(IN_BLOCKGROUP_ID_FIELD_NAME).Name;

				m_custFC = m_paramsSupport.DecodeFeatureClass(IN_CUSTOMER_LAYER);
				m_associatedStoreIDFld = m_paramsSupport.GetField(IN_ASSOCIATED_STORE_ID_FIELD_NAME).Name;

				m_storeFC = m_paramsSupport.DecodeFeatureClass(IN_STORE_LAYER);
				m_storeIDFld = m_paramsSupport.GetField(IN_STORE_ID_FIELD_NAME).Name;

				m_travelTimeType = m_paramsSupport.GetTravelTimeType(IN_TRAVEL_TIME);
				// Any method other than straight-line distance requires the Network Analyst
				// extension, and this is checked before data is read.
				if (m_travelTimeType != esriDistanceCalcType.DC_STRAIGHT_LINE)
					Utilities.CheckNetworkAnalystExtension();

				//get block groups
				ISpatialFilter sf = new SpatialFilterClass();
				// Only the ID and shape fields are fetched for the polygons.
				sf.SubFields = m_BGIDFld;
				sf.AddField(m_custBGFC.ShapeFieldName);

				// The study-area geometry from the environment is used if set; otherwise polygons
				// are limited to those intersecting the customer class extent.
				Utilities.ApplySAGeometryFilter(sf, m_custBGFC.FeatureClass_, m_paramsSupport.EnvManager);
				if (sf.Geometry == null)
				{
					IGeoDataset geo = m_custFC as IGeoDataset;
					if (geo != null)
					{
						sf.Geometry = geo.Extent;
						sf.GeometryField = m_custBGFC.ShapeFieldName;
						sf.SpatialRel = esriSpatialRelEnum.esriSpatialRelIntersects;
					}
				}

				int count = m_custBGFC.FeatureCount(sf);
				// With no polygons in range there is nothing to calibrate, so a user-level error
				// is raised.
				if (count == 0)
				{
					throw new BAGPUserInfoException(80155);
				}

				ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_PREPARING_DATA", this));
				// The range is the polygon count plus two; one step is taken here and one at the
				// start of ExecuteFunction.
				ProgressorUtilities.SetRange(m_trackCancel, 0, count + 2, 1);
				ProgressorUtilities.DoStep(m_trackCancel);

				FeatureCursorWrap bgFCursor = m_custBGFC.Search(sf, ShapeValueRequirement.AllShapes, null);
				int bgFldIndex = m_custBGFC.FindField(m_BGIDFld);

				m_calibrationResultFolder = m_paramsSupport.GetGPValueAsText(OUT_CALIBRATION_RESULT_FOLDER);

				bool excludeOutlying = m_paramsSupport.GetBoolValue(IN_EXCLUDE_OUTLYING);
				m_analizeSelectedOnly = m_paramsSupport.GetBoolValue(IN_ANALIZE_SELECTED_ONLY);
				m_CutoffDistance = m_paramsSupport.GetDoubleValue(IN_CUTOFF_DISTANCE);
				m_CutoffUnits = m_paramsSupport.GetMeasureUnit(IN_MEASURE_UNITS);

				// The output folder and any missing parents are created before metadata and tables
				// are written into it.
				if (!System.IO.Directory.Exists(m_calibrationResultFolder))
				{
					IOUtilities.CreateFoldersChain(m_calibrationResultFolder);
				}

				m_hmMeta = new HuffModelParametersMetadata(m_calibrationResultFolder);
				m_hmMeta.TypeOfTravelTime = m_travelTimeType;

				IUnitConverter converter = new UnitConverterClass();
				// -1 means no cutoff. A cutoff is set only when exclusion is on and the distance
				// is positive, so 0 with exclusion on filters nothing. It is converted to the
				// default wizard units.
				double cutoff = -1.0;
				if ((m_CutoffDistance > 0.0) && excludeOutlying)
				{
					cutoff = converter.ConvertUnits(m_CutoffDistance, m_CutoffUnits, WizardUtilities.GetDefaultUnits());
				}

				m_attractionFields = m_paramsSupport.GetMultiValuesList(IN_STORE_ATTRACTION_FIELDS);
				
				// storeOIDs becomes the row order of the matrices; blockGroupIDs holds polygons
				// with counted customers in cursor order and becomes the column order.
				List<string> storeOIDs = new List<string>(5);
				ArrayList blockGroupIDs = new ArrayList(20);

				// Maps keyed by string IDs: polygon to store shares, polygon to store distances,
				// store to attraction values, and store to location.
				Hashtable tmpBLK2STOREOID = new Hashtable(5);
				Hashtable tmpBLK2STOREOID_DISTANCE = new Hashtable(5);
				Hashtable tmpSTOREOID_ATTRACTIONS = new Hashtable(5);
				Hashtable tmpSTOREOID_GEOM = new Hashtable(5);

				int idxCustAssocStoreID = m_custFC.FindField(m_associatedStoreIDFld);
				ISpatialFilter SpFilter = new SpatialFilterClass();
				SpFilter.SubFields = m_custFC.ShapeFieldName;
				SpFilter.AddField(m_associatedStoreIDFld);

				int idxStoreStoreID = m_storeFC.Fields.FindField(m_storeIDFld);
				// The store ID field's type decides whether the lookup where clause quotes the ID.
				esriFieldType storeIDType = m_storeFC.Fields.get_Field(idxStoreStoreID).Type;
				IQueryFilter qFilterCompetStore = new QueryFilterClass();

				// storeFieldNumbers[i] is the column index in the store class of
				// m_attractionFields[i]; the two arrays share their order.
				int[] storeFieldNumbers = new int[m_attractionFields.Count]; // coresponding field position in competitive store fc
				for (int i = 0; i < storeFieldNumbers.Length; i++)
					storeFieldNumbers[i] = m_storeFC.Fields.FindField((string)m_attractionFields[i]);

				// Rows go to the CustID, StoreID and Dist columns of the drive time table through
				// one insert cursor and a reused row buffer.
				ITable storeAttractionsTable = m_hmMeta.CreateDriveTimeTable();
				int idxStoreAttrTableBLK = storeAttractionsTable.FindField("CustID");
				int idxStoreAttrTableSTORE = storeAttractionsTable.FindField("StoreID");
				int idxStoreAttrTableDIST = storeAttractionsTable.FindField("Dist");
				ICursor cursorToInsert = storeAttractionsTable.Insert(false);
				IRowBuffer bufferToInsert = storeAttractionsTable.CreateRowBuffer();

				FeatureWrap blkGrpFeature = bgFCursor.NextFeature();
				// For each store, a multipoint of centroids of the polygons where it has
				// customers, and in htSTORE_BLK the matching polygon IDs in the same order, so
				// solver results line up by index.
				Dictionary<string, MultipointClass> dictSTORE_CUST = new Dictionary<string, MultipointClass>();
				Hashtable htSTORE_BLK = new Hashtable();
				while (blkGrpFeature != null)
				{
					// Lets the user cancel; the resulting cancel exception passes through the
					// catch unchanged.
					ProgressorUtilities.TrackCancel(m_trackCancel);
					string blockGroupOID = blkGrpFeature.get_Value(bgFldIndex).ToString();

					IGeometry geom = blkGrpFeature.ShapeCopy;
					IArea area = geom as IArea;
					// The polygon centroid stands for the whole polygon in all distance
					// calculations.
					IPoint pt = area.Centroid;
					
					SpFilter.Geometry = geom;
					SpFilter.GeometryField = m_custFC.ShapeFieldName;
					SpFilter.SpatialRel = esriSpatialRelEnum.esriSpatialRelIntersects;
					
					IFeatureCursor customerFeatureCursor = null;
					// In selected-only mode, the layer's selection set is searched with the same
					// spatial filter instead of the whole class.
					if (m_analizeSelectedOnly)
					{
						IFeatureLayer fLayer;
						IFeatureClass custFeatureClass;
						IQueryFilter qFilter;
						IGPFieldInfo fieldMappings;

						m_paramsSupport.DecodeFeatureLayerWithMapping(m_paramsSupport.UnpackGPValue(IN_CUSTOMER_LAYER), 
							out fLayer, out custFeatureClass, out qFilter, out fieldMappings);

						IFeatureSelection custFs = (IFeatureSelection) fLayer;
						ISelectionSet custSS = custFs.SelectionSet;
						ICursor tempCursor;
						custSS.Search(SpFilter, true, out tempCursor);
						customerFeatureCursor = tempCursor as IFeatureCursor;
					}
					else
						customerFeatureCursor = m_custFC.Search(SpFilter, false);

					IFeature featureCust = customerFeatureCursor.NextFeature();
					Dictionary<string, int> stores = new Dictionary<string, int>(5);
					int customerCount = 0;
					while (featureCust != null)
					{
						// Customer location is the point itself or, for polygon shapes, the
						// centroid; it is used only for the cutoff test.
						IPoint custPt = featureCust.ShapeCopy as IPoint;
						if (custPt == null && featureCust.Shape is IArea)
							custPt = ((IArea)featureCust.Shape).Centroid;
						string storeOID = featureCust.get_Value(idxCustAssocStoreID).ToString();
						if (storeOID == null)
						{
							featureCust = customerFeatureCursor.NextFeature();
							continue;
						}

						// Each store ID is looked up once and its location cached; IDs with no
						// matching store are not cached, so they are searched again for later
						// customers.
						if (tmpSTOREOID_GEOM[storeOID] == null)
						{
							//Find store by OID
							if (storeIDType == esriFieldType.esriFieldTypeString)
								qFilterCompetStore.WhereClause = string.Format("{0} = '{1}'", m_storeIDFld,
									storeOID.ToString().Replace("'", "''"));
							else
							{
								double numericStoreID;
								if (!double.TryParse(storeOID, NumberStyles.Float, CultureInfo.InvariantCulture, out numericStoreID))
								{
									featureCust = customerFeatureCursor.NextFeature();
									continue;
								}
								qFilterCompetStore.WhereClause = string.Format("{0} = {1}", m_storeIDFld,
									storeOID.ToString());
							}

							IFeatureCursor storeFeatureCursor = m_storeFC.Search(qFilterCompetStore, false);
							IFeature userStoreFeature = storeFeatureCursor.NextFeature();
							// Only the first matching store is used, and the cursor is released at
							// once.
							if (Marshal.IsComObject(storeFeatureCursor)) Marshal.ReleaseComObject(storeFeatureCursor);
							if (userStoreFeature == null)
							{
								featureCust = customerFeatureCursor.NextFeature();
								continue;
							}
							IPoint storePt = userStoreFeature.ShapeCopy as IPoint;
							tmpSTOREOID_GEOM[storeOID] = storePt;
							Hashtable tmpHt1 = (Hashtable)tmpSTOREOID_ATTRACTIONS[storeOID];
							if (tmpHt1 == null)
							{
								tmpHt1 = new Hashtable(storeFieldNumbers.Length);
								tmpSTOREOID_ATTRACTIONS[storeOID] = tmpHt1;
							}

							// Values are stored raw per field name. A failed read leaves the entry
							// missing, which later yields 0.
							for (int i = 0; i < storeFieldNumbers.Length; i++)
							{
								try
								{
									tmpHt1[m_attractionFields[i]] = userStoreFeature.get_Value(storeFieldNumbers[i]);
								}
								catch
								{}
							}
						}

						// The cutoff test always uses straight-line distance whatever travel type
						// was chosen. Customers beyond it are skipped and do not count toward
						// customerCount.
						double dstTmp = HuffModelUtilities.GetDistance(esriDistanceCalcType.DC_STRAIGHT_LINE,
							(IPoint)tmpSTOREOID_GEOM[storeOID], custPt);
						if ((cutoff > 0) && (dstTmp > cutoff))
							featureCust = customerFeatureCursor.NextFeature();
						else
						{
							// Counts this polygon's customers per store.
							if (!stores.ContainsKey(storeOID))
							{
								stores.Add(storeOID, 1);
							}
							else
							{
								int cnt = stores[storeOID];
								stores[storeOID] = ++cnt;
							}

							customerCount++;

							featureCust = customerFeatureCursor.NextFeature();
						}
					} //inner while feature
					
					if (Marshal.IsComObject(customerFeatureCursor)) Marshal.ReleaseComObject(customerFeatureCursor);

					// Polygons with no counted customers are dropped and get no column.
					if (customerCount > 0)
					{
						Dictionary<string, double> stPat = new Dictionary<string, double>(5);
						List<string> sorted = stores.Keys.ToList<string>();
						sorted.Sort();
						foreach (string storeId in sorted)
						{
							// Share equals the store's count over all counted customers, so shares
							// per polygon sum to 1; e.g. 3 customers to store "12" and 1 to store
							// "7" give 0.75 and 0.25.
							stPat.Add(storeId, Convert.ToDouble(stores[storeId]) / Convert.ToDouble(customerCount));
						}

						tmpBLK2STOREOID[blockGroupOID] = stPat;
						blockGroupIDs.Add(blockGroupOID);

						foreach (string storeOID in sorted)
						{
							if (!dictSTORE_CUST.ContainsKey(storeOID))
								dictSTORE_CUST.Add(storeOID, new MultipointClass());

							IPointCollection ptc = dictSTORE_CUST[storeOID];
							// The centroid and polygon ID are appended in the same order, keeping
							// solver output index i matched to polygon blksTemp[i].
							HuffModelUtilities.AddToPointCollection(ref ptc, pt);

							if (!htSTORE_BLK.Contains(storeOID))
								htSTORE_BLK[storeOID] = new ArrayList();
							((ArrayList)htSTORE_BLK[storeOID]).Add(blockGroupOID);
						}
					} //if count>0
					
					blkGrpFeature = bgFCursor.NextFeature();
				} //outer while feature

                IExternalODMatrixSolver odm = null;
			    // The solver follows the travel type, and stores are processed in sorted ID order,
			    // which becomes the row order.
			    odm = HuffModelUtilities.GetODMSolver(m_travelTimeType);

                List<string> sortedStoreOIDs = dictSTORE_CUST.Keys.ToList<string>();
                sortedStoreOIDs.Sort();
                foreach (string storeOID in sortedStoreOIDs)
				{
                    IPointCollection blockGroups = dictSTORE_CUST[storeOID];

                    if (blockGroups.PointCount > 0)
                    {
                        // One distance per centroid, in the order the centroids were added for
                        // this store.
                        double[] dists = (double[])odm.CalculateDistances((IPoint)tmpSTOREOID_GEOM[storeOID], blockGroups);
                        ArrayList blksTemp = (ArrayList)htSTORE_BLK[storeOID];
                        for (int i = 0; i < blksTemp.Count; i++)
                        {
                            //fill in accompanying table with drive times

                            try
                            {
                                // A failed row is logged and skipped, which leaves no distance
                                // entry for that store and polygon.
                                bufferToInsert.set_Value(idxStoreAttrTableBLK, blksTemp[i]);
                                bufferToInsert.set_Value(idxStoreAttrTableSTORE, storeOID);
                                bufferToInsert.set_Value(idxStoreAttrTableDIST, dists[i]);

                                cursorToInsert.InsertRow(bufferToInsert);

                                if (!tmpBLK2STOREOID_DISTANCE.Contains(blksTemp[i]))
                                    tmpBLK2STOREOID_DISTANCE.Add(blksTemp[i], new Hashtable());

                                ((Hashtable)tmpBLK2STOREOID_DISTANCE[blksTemp[i]]).Add(storeOID, dists[i]);
                            }
                            catch (Exception ex)
                            {
                                Logger.Trace(ex.ToString(), TraceLevel.Error);
                            }

                            if (!storeOIDs.Contains(storeOID))
                                storeOIDs.Add(storeOID);
                        }
                    }
                }

                // Cursors are released only after all rows are inserted.
                if (Marshal.IsComObject(cursorToInsert)) Marshal.ReleaseComObject(cursorToInsert);
				bgFCursor.Release();

				// Rows are stores and columns are polygons.
				m_patronizeTable = new double[storeOIDs.Count][];
				m_distances = new double[storeOIDs.Count][];
				m_attractions = new double[storeOIDs.Count][];
				for (int i = 0; i < storeOIDs.Count; i++)
				{
					m_patronizeTable[i] = new double[blockGroupIDs.Count];
					m_distances[i] = new double[blockGroupIDs.Count];
					for (int j = 0; j < blockGroupIDs.Count; j++)
					{
						Dictionary<string, double> tmpBG2STOREOID = (Dictionary<string, double>)tmpBLK2STOREOID[blockGroupIDs[j]];
						// A store with no customers in the polygon gets a share of 0.
						m_patronizeTable[i][j] = tmpBG2STOREOID.ContainsKey(storeOIDs[i]) ? tmpBG2STOREOID[storeOIDs[i]] : 0;
						Hashtable tmpBG2STOREOID_DISTANCE = (Hashtable)tmpBLK2STOREOID_DISTANCE[blockGroupIDs[j]];
						m_distances[i][j] = Convert.ToDouble(tmpBG2STOREOID_DISTANCE[storeOIDs[i]]);
					}

					m_attractions[i] = new double[m_attractionFields.Count];
					Hashtable tmpSTOREOID_ATTRACTIONS1 = (Hashtable)tmpSTOREOID_ATTRACTIONS[storeOIDs[i]];
					for (int k = 0; k < m_attractionFields.Count; k++)
					{
						object attrValue = tmpSTOREOID_ATTRACTIONS1[m_attractionFields[k]];
						// Both DBNull and missing values (null) become 0.
						m_attractions[i][k] = Convert.IsDBNull(attrValue) ? 0 : Convert.ToDouble(attrValue);
					}
				}
			} //try for function initialization
			catch (CancelException)
			{
				throw;
			}
			catch (Exception e)
			{
				throw new BAGPException(80004, e, DisplayName);
			}

			return true;
		}

		/// <summary>
		/// Needs the matrices from InitFunction. With no store rows it shows an error and returns
		/// without writing anything.
		/// </summary>
		protected override void ExecuteFunction(IGPMessages messages)
		{
			try
			{
				if ((m_patronizeTable != null) && (m_distances != null) && (m_attractions != null))
				{
					ProgressorUtilities.DoStep(m_trackCancel);
					ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_CALIBRATION", this));
					if (m_patronizeTable.Length == 0)
					{
						MsgUtilities.ShowErrorMessage(IntPtr.Zero,
							"No customers with selected store ID were found, Huff Model Calibration failed");
						return;
					}

					CalibrationModel cm = new CalibrationModel(m_patronizeTable, m_attractions, m_distances);
					// The first m_attractionFields.Count exponents belong to the attraction fields
					// in order, and the last one to distance.
					double[] tempAlpha = cm.Calibrate();

					HuffModelVariables vars = new HuffModelVariables();
					vars.RMSError = cm.RMSError;
					vars.RMSErrorLinear = cm.RMSErrorLinear;
					for (int i = 0; i < m_attractionFields.Count; i++)
					{
						HuffModelVariables.AttractionVariable s1 = new HuffModelVariables.AttractionVariable();
						s1.Name = m_attractionFields[i].ToString();
						s1.Exponent = tempAlpha[i];
						vars.Attractions.Add(s1);
					}

					HuffModelVariables.DistanceVariable s2 = new HuffModelVariables.DistanceVariable();
					s2.Exponent = tempAlpha[tempAlpha.Length - 1];
					vars.Distance = s2;

					// Writes the variables under a fixed file name, and the metadata records that
					// name relative to the result folder.
					string outputVarsName = Path.Combine(m_calibrationResultFolder, "HuffModelVariables.hmd");
					vars.Serialize(outputVarsName);
					
					//serialize parameters metadata
					m_hmMeta.HuffModelVariablesFileName = "HuffModelVariables.hmd";
					m_hmMeta.Serialize(m_calibrationResultFolder);

					//report
					bool needReport = m_paramsSupport.GetBoolValue("NeedReportOutput");
					if (needReport)
					{
						string reportTitle = m_paramsSupport.GetStringValue("ReportTitle");
						string reportFile = m_paramsSupport.GetStringValue("ReportFile");
						List<object> listOutputReports;
						// Generated report items are added to the tool's output items.
						HuffModelUtilities.CreateCalibrationReport(vars, reportFile, reportTitle,
							out listOutputReports, base.ReportFormats);
						((List<object>)m_outputItems).AddRange(listOutputReports);
					}
				}
			} // try
			finally
			{
				// The progressor is completed even after an exception or the early return.
				ProgressorUtilities.CompleteProgressor(m_trackCancel);
			}
		}

		/// <summary>
		/// Drops references to the distance and attraction matrices, metadata and feature classes
		/// after the base cleanup.
		/// </summary>
		protected override void CleanUpFunction()
		{
			base.CleanUpFunction();
			m_distances = null;
			m_attractions = null;
			m_hmMeta = null;
			m_custFC = null;
			m_custBGFC = null;
			m_storeFC = null;
		}
	}
}
