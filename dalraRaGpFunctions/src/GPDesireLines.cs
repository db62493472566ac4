/*
 * Wraps a desire-lines builder as a geoprocessing tool. ParameterInfo declares the store,
 * customer, cutoff, distance and barrier parameters. Validate enables and checks those parameters
 * as they are edited, and parses the output path into workspace fields. InitFunction copies the
 * parameter values into fields and configures a DesireLinesBuilderClass with them. ExecuteFunction
 * runs the builder, renders the output layer and saves it as a layer file. Validate must run
 * before InitFunction, which relies on the workspace type, path, feature class name and layer path
 * that Validate stores; CleanUpFunction then clears the per-run state.
 */
using System;
using System.Linq;
using System.Windows.Forms;

using System.Threading;

using System.Runtime.InteropServices;
using System.IO;

using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Geoprocessor;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Output;

using BACommonInterfacesLib;
using BABusinessObjectsLib;
using dalraRa.Common;
using dalraRa.FunctionFactory;

namespace dalraRa.GpFunctions
{
	/// <summary>
	/// Implementation of the toolbox function Desire Lines.
	/// </summary>
	[ComVisible(true)]
	[Guid("9B4667B0-7BEE-497b-AE43-AC6953FBDCA0")]
	[ProgId("dalraRa.Analysis.GPDesireLines")]
	public class GPDesireLines : BaseGPFunction 
	{
		/// <summary>
		/// Parameter names shared by ParameterInfo, Validate and InitFunction; renaming one here
		/// changes the key used in all three places.
		/// </summary>
		public const string IN_EXCLUDE_OUTLYING                 = "ExcludeOutlyingCustomers";
		public const string IN_CUTOFF_DISTANCE                  = "CutoffDistance";        
		public const string IN_MEASURE_UNITS                    = "MeasureUnits";
		public const string IN_MEASURE_UNITS_FOR_DIST_FIELD     = "MeasureUnitsForDistanceField";
		public const string IN_WAY_TO_DEFINE_DISTANCE_FIELD     = "WayToDefineDistanceField";
        public const string IN_DISTANCE_ADD_TO_BUSINESS         = "AddDistanceToBusiness";

		public const string BARRIER_FEATURE_CLASSES				= "BarrierFeatureClasses";

		public const string IN_DISTANCE_ADD_TO_BUSINESS_DISP    = "Add distance to business";


		private IFeatureLayer		m_storeFeatureLayer;
		private IFeatureLayer		m_custFeatureLayer;
		private string				m_storeIDField;
		private string				m_storeNameField;
		private bool				m_useSelectedCustomers;
		private IWorkspace			m_outputWorkspace;
		private string				m_custLinkField;
		/// <summary>
		/// A value of -1 means outlying customers are not excluded. InitFunction forces -1 whenever
		/// the exclude option is off, and CleanUpFunction restores it.
		/// </summary>
		private double				m_cutoffDistance    = -1;
		private esriUnits			m_cutoffUnits;
		private esriUnits			m_distanceUnits;
		private string				m_distanceField;
		/// <summary>
		/// When true, the builder writes each customer's distance back into a field on the customer
		/// layer.
		/// </summary>
		private bool				m_AddBack = false;
		private	esriDistanceCalcType m_CalculateMethod;


		/// <summary>
		/// Created only when the online solver is chosen, and kept so that ExecuteFunction can
		/// report its ErrorMessage if the run fails.
		/// </summary>
		protected dalraRa.Common.BAOnlineTools.DesireLines.ODMatrixOnline m_odmOnline = null;

		/// <summary>
		/// Non-null only in the controlling process when background execution is enabled.
		/// ExecuteFunction uses it to hand off the run and always disposes and clears it
		/// afterwards.
		/// </summary>
		private BackgroundGpExecutorHelper m_backgroundGpExecutor;

		/// <summary>
		/// Backs SuppressLinkFieldExistenceChecking; when set, Validate skips the existence test
		/// for the customer link field.
		/// </summary>
		bool m_suppressLinkFieldExistenceChecking;



		/// <summary>
		/// Initializes new instance of the GPDesireLines class.
		/// </summary>
		public GPDesireLines() : base()
		{
			// Sets the tool's identity, its localized captions, its metadata file and its help
			// topic; m_name is also passed to the background executor as the tool name.
			m_name          = "DesireLines";
            m_displayName   = RMW.GetStr("IDS_DESIRELINES_GP_CAPTION", this);
            m_category      = "Analysis";
			m_description   = RMW.GetStr("IDS_GPDESLINESDESCRIPTION", this);
			m_funcFactory   = FunctionFactoryClass.Instance;
			m_metadataFile  = "DesireLines_ba.xml";
			m_helpContext   = 15010003;
		}


		public override IArray ParameterInfo
		{
			// Rebuilds the whole parameter list from scratch on every read. The string passed as
			// the last argument of several AddParameter and Create calls (such as
			// "InputFeatureLayer") names the parameter that the new one depends on.
			get
			{
				// If building fails, the error is shown in a dialog and whatever parameters were
				// added so far are still returned.
				try
				{
					// Clear the parameter support
					m_paramsSupport.Clear();

					// Add "in" parameters
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam("InputFeatureLayer", RMW.GetStr("IDS_GPPARAMSTORELAYER", this)));
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFieldParamWithoutOID("IDField", RMW.GetStr("IDS_GPPARAMSTOREIDFIELD", this), "InputFeatureLayer"));

					IGPParameterEdit whereClause, useSelectedFeatures, filterWorkSpace;
					// Creates the where-clause, selected-only and workspace parts of the site
					// filter; InitFunction later reads the resulting choice as
					// "All_Or_Single_Or_Selected" and "Single_Site".
					m_paramsSupport.CreateInputSitesFilterParam(out whereClause, out useSelectedFeatures, out filterWorkSpace);

					m_paramsSupport.AddParameter(whereClause, "InputFeatureLayer", "IDField");
					m_paramsSupport.AddParameter(useSelectedFeatures);
					m_paramsSupport.AddParameter(filterWorkSpace);

					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam("CustomerLayer", RMW.GetStr("IDS_GPPARAMCUSTLAYER", this)));

					// The link field may be a string or any numeric field type, so customers can
					// refer to stores by either text or numeric IDs.
					IGPFieldDomain fieldDomain = new GPFieldDomainClass();
					fieldDomain.AddType(esriFieldType.esriFieldTypeString);
					fieldDomain.AddType(esriFieldType.esriFieldTypeSmallInteger);
					fieldDomain.AddType(esriFieldType.esriFieldTypeInteger);
					fieldDomain.AddType(esriFieldType.esriFieldTypeSingle);
					fieldDomain.AddType(esriFieldType.esriFieldTypeDouble);
					
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFieldParam("LinkField", RMW.GetStr("IDS_GPPARMASSSTOREID", this), "CustomerLayer",fieldDomain));					
							
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam("UseSelectedFeatures", RMW.GetStr("IDS_GPPARAMUSESELECTEDFEATURESONLY", this), false), "CustomerLayer");
					
					IGPParameterEdit paramExludeOutlying = m_paramsSupport.CreateInputBoolParam(IN_EXCLUDE_OUTLYING, RMW.GetStr("IDS_GPPARAMEXCLUEOUTLYING", this), false);
					m_paramsSupport.AddParameter(paramExludeOutlying);             
				
					// Cut off distance
					IGPParameterEdit     paramCutOffDist  = m_paramsSupport.CreateInputParam(IN_CUTOFF_DISTANCE, RMW.GetStr("IDS_GPPARAMCUTOFFDIST", this), new GPDoubleType(), "");
					// Optional because it only matters when outlying customers are excluded;
					// Validate enables it only in that case.
					paramCutOffDist.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
					m_paramsSupport.AddParameter(paramCutOffDist);

					// Cut off units
					IGPParameterEdit paramCutOffUnits = m_paramsSupport.CreateInputMeasureUnitParam(IN_MEASURE_UNITS, RMW.GetStr("IDS_GPPARAMMEASUREUNITS", this));
					paramCutOffUnits.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
					m_paramsSupport.AddParameter(paramCutOffUnits);

					// The chosen method (straight line, drive time or drive distance) drives the
					// units domain, the barrier parameter and the solver setup later on.
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputTravelTimeOptionsParam("DistanceCalculateMethod", RMW.GetStr("IDS_GPPARAMDISTCALCMETHOD", this), false));

					IGPParameterEdit paramMeasureUnitsForDistFld = m_paramsSupport.CreateInputMeasureUnitParam(IN_MEASURE_UNITS_FOR_DIST_FIELD, RMW.GetStr("IDS_GPPARAMMEASUNITSFORDISTANCECALC", this));
					m_paramsSupport.AddParameter(paramMeasureUnitsForDistFld);					
					
					IGPParameterEdit paramOutputFeatureClass = m_paramsSupport.CreateOutputFCParam("OutputFeatureClass", RMW.GetStr("IDS_GPPARAMOUTPUTFC", this));

					m_paramsSupport.AddParameter(paramOutputFeatureClass, "InputFeatureLayer");

					// Distance adding option
					IGPParameterEdit addDistanceParam = m_paramsSupport.CreateInputBoolParam(IN_DISTANCE_ADD_TO_BUSINESS, RMW.GetStr("IDS_GPPARAMADDDISTTOCUST", this), false);
					m_paramsSupport.AddParameter(addDistanceParam);

					// Distance adding option
					IGPParameterEdit way2definedistField = m_paramsSupport.CreateInputBoolParam(IN_WAY_TO_DEFINE_DISTANCE_FIELD, RMW.GetStr("IDS_GPPARAMUSEEXISTINGDISTFIELD", this), "USE_EXISTING","CREATE_NEW", false);
					m_paramsSupport.AddParameter(way2definedistField);

					// Optional and free text here. Validate turns it into a pick list of customer
					// fields for USE_EXISTING; if it is left empty, InitFunction chooses a default
					// name.
					IGPParameterEdit paramDistField = m_paramsSupport.CreateInputStringParam("DesireLinesDistanceField", RMW.GetStr("IDS_GPPARAMDISTANCEFIELD", this), "");
					paramDistField.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
					m_paramsSupport.AddParameter(paramDistField);  

					// Name Field
						
					fieldDomain = new GPFieldDomainClass();
					fieldDomain.AddType(esriFieldType.esriFieldTypeString);				

					IGPParameterEdit  storeNameField = m_paramsSupport.CreateInputFieldParamWithoutOID("NameField", RMW.GetStr("IDS_GPPARAMSTORENAMEFIELD", this), "InputFeatureLayer");
					storeNameField.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
					m_paramsSupport.AddParameter(storeNameField);

					// Barrier feature classes
					IGPParameterEdit paramBarriers = m_paramsSupport.CreateInputMultiValueParam(BARRIER_FEATURE_CLASSES, RMW.GetStr("IDS_DESIRELINE_BARRIERS", this), new GPFeatureLayerType());
					paramBarriers.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
					m_paramsSupport.AddParameter(paramBarriers);

					// Arrange all parameters in the desired order
					m_paramsSupport.RearrangeParameters();
				}
				catch (System.Exception err)
				{
					MsgUtilities.ShowErrorDlg(err);
				}

				return m_paramsSupport.Parameters;
			}
		}


		/// <summary>
		/// Validates a set of parameter values and updates invalid ones if requested.
		/// </summary>
		/// <param name="paramvalues">Set of parameter values to validate.</param>
		/// <param name="updateValues">Flag representing whether invalid values must be updated or not.</param>
		/// <param name="envMgr">Geoprocessing environment.</param>
		/// <returns>IGPMessages interface which specifies the list of parameter errors</returns>
        public override IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
		{
			// Shows a wait cursor for the whole check. Any exception goes to an error dialog, and
			// the messages gathered so far are still returned.
			using (new WaitCursor())
			{
				try
				{
					base.Validate(paramvalues, updateValues, envMgr);

					// "Input feature layer" checking
					bool isAnyBad = false;
					// Stores must be point features; isAnyBad collects failures so that later
					// steps can be skipped.
					m_paramsSupport.TestGeometryType(
						"InputFeatureLayer",
						new esriGeometryType[]{esriGeometryType.esriGeometryPoint},
						ref isAnyBad);

					// "Output feature class" auto populating
					//
					if ((!isAnyBad) && (updateValues) && (!m_paramsSupport.Name2Parameter("OutputFeatureClass").HasBeenValidated))
					{
						IGPValue gpValue = m_paramsSupport.UnpackGPValue("InputFeatureLayer");
						m_ipGPUtilities.DecodeDETable(gpValue);

						m_paramsSupport.GenerateDefaultOutputPath("InputFeatureLayer", "OutputFeatureClass", "");
						m_paramsSupport.PopulateOutputDataElement(null, "OutputFeatureClass");
					}

					// Sites filtering parameters checking
					isAnyBad |= m_paramsSupport.TestSitesFilterParams(isAnyBad);

					// Check "CustomerLayer" parameter
					bool isCustomerLayerBad = false;
					// Customers may be points or polygons.
					m_paramsSupport.TestGeometryType("CustomerLayer", 
						new esriGeometryType[]{ esriGeometryType.esriGeometryPoint, esriGeometryType.esriGeometryPolygon },
						ref isCustomerLayerBad);

					m_paramsSupport.TestUseSelectedOnlyParameter("UseSelectedFeatures", updateValues, ref isCustomerLayerBad);

					isAnyBad |= isCustomerLayerBad;
				 
					// Cut off distance checking
					bool doesCutOffDistUsed = m_paramsSupport.GetBoolValue(IN_EXCLUDE_OUTLYING);
					// The cutoff distance and its units are required only when outlying customers
					// are excluded. A value of zero or below is flagged with message 80042; for
					// example, 0 fails and 2.5 passes.
					if (doesCutOffDistUsed)
					{
						m_paramsSupport.EnableParameter(IN_CUTOFF_DISTANCE,true);         
						
						if (m_paramsSupport.UnpackGPValue(IN_CUTOFF_DISTANCE).IsEmpty())                
							m_paramsSupport.ParameterEmpty(IN_CUTOFF_DISTANCE);                 
						else
						{
							double cutOffDist = m_paramsSupport.GetDoubleValue(IN_CUTOFF_DISTANCE);
							if (cutOffDist <= 0)
								m_paramsSupport.SetBadParameter(IN_CUTOFF_DISTANCE, 80042);    
						}

						m_paramsSupport.EnableParameter(IN_MEASURE_UNITS, true);
						if (m_paramsSupport.UnpackGPValue(IN_MEASURE_UNITS).IsEmpty())                
							m_paramsSupport.ParameterEmpty(IN_MEASURE_UNITS); 


					}
					else
					{
						m_paramsSupport.EnableParameter(IN_CUTOFF_DISTANCE, false);
						m_paramsSupport.EnableParameter(IN_MEASURE_UNITS, false);
					}
					 
					//calc method checking
					isAnyBad |= m_paramsSupport.TestStringParam("DistanceCalculateMethod", "STRAIGHT_LINE_DISTANCE");
					string method = m_paramsSupport.GetStringValue("DistanceCalculateMethod");
					// Barriers only affect network routing, so the barrier list is enabled only
					// for DRIVE_TIME and DRIVE_DISTANCE.
					bool barrierParamEnabled = (method == "DRIVE_TIME") || (method == "DRIVE_DISTANCE");
					m_paramsSupport.EnableParameter(BARRIER_FEATURE_CLASSES, barrierParamEnabled);
					
					// Measure units for distance field check 
					m_paramsSupport.SetGoodParameter(IN_MEASURE_UNITS_FOR_DIST_FIELD);
					// Builds the allowed units from the calculation method. If the current units
					// value falls outside that domain, it is replaced with a value taken from the
					// domain.
					m_paramsSupport.CreateDriveTimeDomain("DistanceCalculateMethod", IN_MEASURE_UNITS_FOR_DIST_FIELD);
					m_paramsSupport.TestDomain(IN_MEASURE_UNITS_FOR_DIST_FIELD, ref isAnyBad);
					m_paramsSupport.CreateParamValueFromDomainIfParamIsBad(IN_MEASURE_UNITS_FOR_DIST_FIELD);
					
					//distance field check
					m_paramsSupport.SetGoodParameter("DesireLinesDistanceField");

					// add distance block checking
					bool addDistance =  m_paramsSupport.GetBoolValue(IN_DISTANCE_ADD_TO_BUSINESS);
					m_paramsSupport.EnableParameter("DesireLinesDistanceField", addDistance);
					m_paramsSupport.EnableParameter(IN_WAY_TO_DEFINE_DISTANCE_FIELD, addDistance);

					if (addDistance)
					{
						string way2DefineDistanceField = m_paramsSupport.GetStringValue(IN_WAY_TO_DEFINE_DISTANCE_FIELD);
						// For USE_EXISTING, the choice is limited to the customer layer's numeric
						// fields, offered as a coded-value list.
						if (way2DefineDistanceField == "USE_EXISTING")
						{
							IGPValue gpValue = m_paramsSupport.UnpackGPValue("CustomerLayer");
							IDETable ipDETable = m_ipGPUtilities.DecodeDETable(gpValue);
							if (ipDETable != null)
							{
								// The first slot keeps the enum's zero value; the other three add
								// integer, single and double types.
								esriFieldType[] fieldTypes = new esriFieldType[4];
								fieldTypes[1] = esriFieldType.esriFieldTypeInteger;
								fieldTypes[2] = esriFieldType.esriFieldTypeSingle;
								fieldTypes[3] = esriFieldType.esriFieldTypeDouble;

								string[] fieldNames = DBUtilities.GetFieldNames(ipDETable.Fields, fieldTypes);
								IGPCodedValueDomain ipCodedValDomain = new GPCodedValueDomainClass();
								foreach (string name in fieldNames)
								{
									ipCodedValDomain.AddStringCode(name,name);
								}
								m_paramsSupport.SetDomain("DesireLinesDistanceField", (IGPDomain)ipCodedValDomain);
							}

							m_paramsSupport.TestDomain("DesireLinesDistanceField", ref isAnyBad);
						}
						else if (way2DefineDistanceField == "CREATE_NEW")
							m_paramsSupport.SetDomain("DesireLinesDistanceField", null);
  
						m_paramsSupport.TestEmptiness("DesireLinesDistanceField", ref isAnyBad);
					}
					

					//Link field checking
					m_paramsSupport.SetGoodParameter("LinkField");
					bool isIMDVariable = false;
					
					// Skips the link-field existence test when the first element of paramvalues
					// holds a model variable (IMdVariable), or when checking is suppressed.
					IGPParameter ipLinkFieldParam = (IGPParameter) paramvalues.get_Element(0);
					isIMDVariable = ipLinkFieldParam.Value is IMdVariable;
					if (!SuppressLinkFieldExistenceChecking && !isIMDVariable)
						m_paramsSupport.TestFieldParameter("LinkField", ref isAnyBad);

					// Workspace for output: extracting wsType, workspacePath, FCName from the "OutputFeatureClass" parameter
					IGPValue ipOutputFCParam = m_paramsSupport.UnpackGPValue("OutputFeatureClass");
					// Stores the workspace type, workspace path, feature class name and layer path
					// in base fields; InitFunction and ExecuteFunction read them later.
					GPFunctionUtilities.ParseOutputDEFeatureClass(ipOutputFCParam, m_paramsSupport.EnvManager, ref m_wsType, ref m_workspacePath, ref m_FCName, ref m_layerPath);

			  
				}
				catch (System.Exception err)
				{
					MsgUtilities.ShowErrorDlg(err);
				}
			}

			return m_paramsSupport.ParamMessages;
		}

		/// <summary>
		/// All three conditions must hold, and they are evaluated in order, so the portal and
		/// sign-in checks run only when the global property is true.
		/// </summary>
		public static bool IsOnlineDesireLinesEnabled
		{
			get
			{
				return BAGlobalProperties.GetBooleanValue("EnableOnlineDesireLines") &&
					   BAOnlineTools.DesireLines.ODMatrixOnline.IsServiceAvailableOnPortal &&
					   AGOUtilities.SignedInWithOrganizationalLevel2Account;
			}
		}

		/// <summary>
		/// Initializes resources
		/// </summary>
		protected override bool InitFunction(IGPMessages messages)
		{
			// Sets up a 0–100 progress range and the building message before any work starts.
			ProgressorUtilities.SetRange(m_trackCancel, 0, 100, 1);
			ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_GPPROGRESSBUIDINGDL", this));

			try
			{
				//create workspace
				base.InitFunction(messages);

				// In the controlling process of a background run, the builder is not configured at
				// all; it returns straight away and leaves the work to ExecuteFunction's
				// background hand-off. In the worker process, the helper is discarded and local
				// configuration continues.
				if (Utilities.IsEnabledBackgroundExecuting())
				{
					m_backgroundGpExecutor = new BackgroundGpExecutorHelper(m_paramsSupport, m_name);
					if (!m_backgroundGpExecutor.IsWorkerProcess())
						return true;

					m_backgroundGpExecutor.Dispose();
					m_backgroundGpExecutor = null;
				}

				m_storeFeatureLayer		= m_paramsSupport.DecodeFeatureLayer("InputFeatureLayer");
				m_storeIDField			= m_paramsSupport.GetField("IDField").Name;
                m_storeNameField        = m_paramsSupport.GetField("NameField").Name;


				m_custFeatureLayer		= m_paramsSupport.DecodeFeatureLayer("CustomerLayer"); 
				m_custLinkField			= m_paramsSupport.GetField("LinkField").Name;

				m_CalculateMethod		= m_paramsSupport.GetTravelTimeType("DistanceCalculateMethod");

				m_useSelectedCustomers	= m_paramsSupport.GetBoolValue("UseSelectedFeatures");

				m_cutoffDistance        = m_paramsSupport.GetDoubleValue(IN_CUTOFF_DISTANCE);
				m_cutoffUnits           = m_paramsSupport.GetMeasureUnit(IN_MEASURE_UNITS);

				m_AddBack               = m_paramsSupport.GetBoolValue(IN_DISTANCE_ADD_TO_BUSINESS);
				m_distanceField			= m_paramsSupport.GetStringValue("DesireLinesDistanceField");
				m_distanceUnits			= m_paramsSupport.GetMeasureUnit(IN_MEASURE_UNITS_FOR_DIST_FIELD);

				// Overrides any cutoff value left in the parameter when the exclude option is off,
				// so the builder receives -1.
				bool doesCutOffDistUsed = m_paramsSupport.GetBoolValue(IN_EXCLUDE_OUTLYING);
				if (!doesCutOffDistUsed)
				{
					m_cutoffDistance = -1;
				}
				// Chooses a field name from the method when none is given; for example, drive time
				// with an empty field gives "DRTIME". Any other method leaves the name empty.
				if (m_distanceField.Length == 0)
				{
					if (m_CalculateMethod == esriDistanceCalcType.esriDriveDistance)
						m_distanceField = "DRDISTANCE";
					else if (m_CalculateMethod == esriDistanceCalcType.esriDriveTime)
						m_distanceField = "DRTIME";
					else if (m_CalculateMethod == esriDistanceCalcType.esriStraightLine)
						m_distanceField = "SLDISTANCE";
				}

				//create output workspace
				m_outputWorkspace = base.CreateWorkspace(m_workspacePath, m_wsType);

				// Create GP Function
				m_baboFunction = new DesireLinesBuilderClass();

				IDesireLinesParameters2 ipBAParams = (IDesireLinesParameters2)m_baboFunction;

				GPFunctionUtilities.PassDriveTimeRoadsSettings((IDriveTimeRoadsSettings)m_baboFunction);

				((IOutputParameters)m_baboFunction).AnalysisWS = m_outputWorkspace;
				((IOutputParameters)m_baboFunction).AnalysisFCName = m_FCName;
				ipBAParams.AddDistanceBack = m_AddBack;

				// With CREATE_NEW, an existing field of that name fails with 80028; otherwise a
				// double field with precision 10 and scale 4 is added to the customer layer. With
				// USE_EXISTING, a missing field fails with 80037. Both errors reach the caller
				// wrapped as 80038 by the outer catch.
				if (m_AddBack)
				{
					//check that field is exists
					if (m_paramsSupport.GetStringValue(IN_WAY_TO_DEFINE_DISTANCE_FIELD) == "CREATE_NEW")
					{
						if (m_custFeatureLayer.FeatureClass.FindField(m_distanceField) != -1)
							throw new BAGPUserInfoException(80028);

						Utilities.AddFieldToFeatureClass(
							m_paramsSupport.UnpackGPValue("CustomerLayer"),
							m_distanceField,
							esriFieldType.esriFieldTypeDouble,
							10, //precision
							4); //scale
					}
					else if (m_custFeatureLayer.FeatureClass.FindField(m_distanceField) == -1)
						throw new BAGPUserInfoException(80037);
				}

				#region MaxSnapTolerance
				// For BA8.1+
				double dSnapTolerance, dMaxSnapTol;
				esriUnits unit;
				// The snap tolerance properties are always read but applied only when the builder
				// implements ISnapToleranceParameters.
				BACommonInterfacesLib.ISnapToleranceParameters ipSnapTol = m_baboFunction as ISnapToleranceParameters;
				BAPropertiesUtilities.GetSnapToleranceProperties(out dSnapTolerance, out dMaxSnapTol, out unit);
				if (ipSnapTol != null)
				{
					ipSnapTol.SnapToleranceDistanceUnit = (int)unit;
					ipSnapTol.SnapTolerance = dSnapTolerance;
					ipSnapTol.MaxSnapTolerance = dMaxSnapTol;
				}
				#endregion
				ipBAParams.CalculationMethod = this.m_CalculateMethod;

				ipBAParams.CustomerLayer = m_custFeatureLayer;
				ipBAParams.CustomerLinkField = m_custLinkField;

				ipBAParams.StoreLayer = m_storeFeatureLayer;
				ipBAParams.StoreIDField = m_storeIDField;

				ipBAParams.DistanceField = m_distanceField;
				ipBAParams.DistanceUnit = m_distanceUnits;

				ipBAParams.CutOffDistance = this.m_cutoffDistance;
				ipBAParams.CutOffUnits = this.m_cutoffUnits;
                ipBAParams.StoreNameField = m_storeNameField;
                //Site version
                string sSiteVersion = m_paramsSupport.GetStringValue("All_Or_Single_Or_Selected");
                BACommonInterfacesLib.IBASelectionParameters ipBASelectionParams = (BACommonInterfacesLib.IBASelectionParameters)m_baboFunction;
                if (sSiteVersion == "ALL")
                    ipBASelectionParams.UseSelectedFeaturesOnly = false;
                else if (sSiteVersion == "SELECTED")
                    ipBASelectionParams.UseSelectedFeaturesOnly = true;
                else if (sSiteVersion == "SINGLE")
                    ipBASelectionParams.SingleStoreID = m_paramsSupport.GetStringValue("Single_Site");

				ipBAParams.UseSelectedCustomers = m_useSelectedCustomers;
				// With the analyst extension present, the extent comes from the extension as an
				// envelope; otherwise it comes from the geoprocessing environment.
				BAInterfaces.IBAExtension baExtension = (BAInterfaces.IBAExtension)Utilities.GetBAExtension(); // Check analyst extension is available
				if (baExtension != null)
				{
					// SQL analysis
					ipBASelectionParams.AnalysisExtent = Utilities.GetAnalysisExtentFromBAExtension(true /* Use envelope */);
				}
				else
				{
					// File analysis
					ipBASelectionParams.AnalysisExtent = Utilities.GetAnalysisExtent(m_paramsSupport.EnvManager); // Get current analysis extent
				}

				if (m_CalculateMethod == esriDistanceCalcType.esriDriveDistance ||
					m_CalculateMethod == esriDistanceCalcType.esriDriveTime)
				{
					// Barriers are set only for drive-based methods and only if the builder
					// implements INetworkBarriersManager. An exception while reading or assigning
					// them does not stop initialisation.
					try
					{
						if (m_baboFunction is BACommonInterfacesLib.INetworkBarriersManager)
						{
							//1. get "Barriers" featureclasses
							//2. set it to the method that takes featureclass array
							(m_baboFunction as BACommonInterfacesLib.INetworkBarriersManager).NetworkBarriers =
								m_paramsSupport.GetFeatureClassArrayFromMultiValue(BARRIER_FEATURE_CLASSES);
						}
					}
					catch
					{
					}
				}

				// For non-straight-line methods with online access, routing goes through the
				// online OD matrix. Otherwise the local network dataset is attached when street
				// data is available, and any external solver that is found is used, even for
				// straight-line runs.
				if (m_CalculateMethod != esriDistanceCalcType.esriStraightLine && IsOnlineDesireLinesEnabled) // Check if the user has access to online tool
				{
					m_odmOnline = new BAOnlineTools.DesireLines.ODMatrixOnline();
					ipBAParams.ExternalRouteSolver = (IExternalODMatrixSolver)m_odmOnline;
				}
				else // Use ODMatrix local
				{
					if (m_CalculateMethod != esriDistanceCalcType.esriStraightLine && Utilities.StreetMapDataIsAvailable())
					{
						ipBAParams.Network = NWDataset.Instance().NetworkDataset;
					}

					IExternalODMatrixSolver solver = ODMatrixUtilities.GetExternalODMatrixSolver();
					if (solver != null)
						ipBAParams.ExternalRouteSolver = solver;
				}
			}

			catch (Exception err)
			{
				// Every failure during setup is rethrown as message 80038 with the original as the
				// inner exception.
				throw new BAGPException(80038,err);
			}

			return true;
		}


		/// <summary>
		/// Executes function
		/// </summary>
		/// <param name="messages">To place error descriptions to</param>
		protected override void ExecuteFunction(IGPMessages messages)
		{
			// Set when only some customers could not be matched. The output is still rendered and
			// saved, and message 80041 is raised only at the end.
			bool bSomeStoreIDsAreWrong = false;
			IOutputParameters ipOutputParams;
			ipOutputParams = (IOutputParameters)m_baboFunction;

			try
			{
				// When the run is handed to a background process, this method returns at once; the
				// finally block still disposes the helper.
				if (m_backgroundGpExecutor != null)
				{
					if (m_backgroundGpExecutor.ExecuteInBackground(m_trackCancel))
						return;
				}

				m_baboFunction.Start(m_trackCancel);
			}
			catch (Exception err)
			{
				// The output layer is registered even when the builder fails, so partial output is
				// still listed.
				base.AddOutputItem(ipOutputParams.AnalysisFL);

				// An error message from the online solver takes priority over the builder's
				// exception.
				if (m_odmOnline != null && m_odmOnline.ErrorMessage != null)
				{
					throw new BAUserInfoException(m_odmOnline.ErrorMessage);
				}

				// Decides what happens from the exception text. "Some customers were not found"
				// allows the run to continue, "Customers are not found" becomes 80039, and any
				// other text becomes 80040.
				if (err.Message == "Some customers were not found")
					bSomeStoreIDsAreWrong = true;
				else if (err.Message == "Customers are not found")
					throw new BAGPUserInfoException(80039, err);
				else if (err.Message != "Some customers were not found" &&
						err.Message != "Customers are not found")
					throw new BAGPUserInfoException(80040, err);
			}
			finally
			{
				if (m_backgroundGpExecutor != null)
					m_backgroundGpExecutor.Dispose();

				m_backgroundGpExecutor = null;
			}

			try
			{
				ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_GPPROGRESSCREATINGRENDERE", this));

				IFeatureLayer ipFeatureLayer;
				ipFeatureLayer = ipOutputParams.AnalysisFL;

				IGeoFeatureLayer ipGeoFeatureLayer;
				ipGeoFeatureLayer = ipFeatureLayer as IGeoFeatureLayer;

				m_metaValues.FeatureClass = ipFeatureLayer.FeatureClass;

				m_renderer = RendererUtilities.CreateSymbolDesireLines((IFeatureLayer)ipGeoFeatureLayer, m_custLinkField);

				// Names the layer after the folder that contains the layer file; for example, a
				// path ending in "Lines\out.lyr" gives "Lines".
				ipFeatureLayer.Name = Path.GetFileName(Path.GetDirectoryName(m_layerPath));

				// The 80007 thrown here is caught just below and reaches the caller wrapped as
				// 80005.
				if (!DBUtilities.SaveLayerFile(ipFeatureLayer, m_layerPath))
					throw new BAGPException(80007);
			}
			catch (Exception err)
			{
				throw new BAGPException(80005,err);
			}

			if (bSomeStoreIDsAreWrong)
				throw new BAGPUserInfoException(80041); 
		}


		/// <summary>
		/// Closes resources
		/// </summary>
		protected override void CleanUpFunction()
		{
			// Resets the per-run fields to their initial values so that the next run starts from
			// the parameters alone; the store name field, cutoff units, add-back flag and
			// calculation method are left as they are.
			base.CleanUpFunction();
			m_storeFeatureLayer     = null;
			m_custFeatureLayer      = null;
			m_storeIDField          = "";
			m_useSelectedCustomers  = false;
			m_custLinkField         = "";
			m_cutoffDistance        = -1;
			m_distanceUnits         = esriUnits.esriMiles;
			m_layerPath             = "";
			m_distanceField         = "";
			m_outputWorkspace       = null;
		}

		/// <summary>
		/// Lets a caller turn off Validate's existence test for the customer link field.
		/// </summary>
		public bool SuppressLinkFieldExistenceChecking
		{
			get { return m_suppressLinkFieldExistenceChecking; }
			set
			{
				m_suppressLinkFieldExistenceChecking = value;
			}
		}
	}
}
