/*
 * Builds threshold rings or drive-time areas around store points as a geoprocessing tool, then
 * saves the result as a feature class and a layer file. ParameterInfo declares the tool's
 * parameters, and Validate checks them against either a local threshold layer or online
 * Geoenrichment summarizations. Validate also parses the output path into m_wsType,
 * m_workspacePath, m_FCName and m_layerPath, which later steps read, so it must run before
 * InitFunction and ExecuteFunction. InitFunction picks and configures the ring builder in
 * m_baboFunction, and ExecuteFunction starts it and writes metadata, the renderer and the layer
 * file. The nested online calculators answer ring queries through the Geoenrichment service in
 * place of local data.
 */
using System;
using System.Linq;
using dalraRa.Common;
using dalraRa.FunctionFactory;
using ESRI.ArcGIS.Geoprocessing;
using BAInterfaces;
using esriBA.BAInterfaces.PublicInterfaces;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geodatabase;
using System.Runtime.InteropServices;
using BACommonInterfacesLib;
using BABusinessObjectsLib;
using BDSLib;
using ESRI.ArcGIS.DataSourcesGDB;
using dalraRa.Common.GEClient;
using System.IO;
using ESRI.ArcGIS.NetworkAnalyst;
using System.Collections;

namespace dalraRa.GpFunctions
{
    /// <summary>
    /// COM registration attributes; the ProgId and Guid are how COM clients find this class, so
    /// changing either makes it a different class to them.
    /// </summary>
    [ProgId("dalraRa.TradeArea.GPThresholdRing")]
    [Guid("8C20896C-9765-4b3e-AA5C-5936EED16AD0")]
    public class GPThresholdRing : BaseGPFunction, BAInterfaces.IGPFunctionParams
    {
        /// <summary>
        /// Parameter names used as lookup keys in m_paramsSupport; each must match the name given
        /// when the parameter is created in ParameterInfo.
        /// </summary>
        public const string IN_FEATURE_LAYER = "InputFeatureLayer";
        public const string IN_ID_FIELD_NAME = "IDField";
        public const string IN_POINTS_FILTER = "PointsFilter";
        public const string IN_RINGS_COLLECTION = "RingsCollection";
        public const string IN_DISTANCE_UNIT = "MeasureUnits";
        public const string IN_REMOVE_OVERLAP = "RemoveOverlap";
        public const string IN_DONUT = "Donut";
        public const string IN_THRESHOLD_FEATURE_LAYER = "ThresholdFeatureLayer";
        public const string IN_THRESHOLD_POP_FIELD = "ThresholdPopulationField";
		public const string BARRIER_FEATURE_CLASSES = "BarrierFeatureClasses";
        /// <summary>
        /// Holds one of the two AlghoritmUsed strings, and Validate and InitFunction compare
        /// against them by exact text.
        /// </summary>
        public const string IN_USED_THRESHOLD_ALGHORITM = "UsedAlghoritm";

        /// <summary>
        /// Measure unit value treated as drive-time minutes; every other unit value is handled as
        /// drive distance in kilometres, both in InitDriveTimeRingsBuilder and in the online
        /// calculator choice.
        /// </summary>
        private const int DRIVE_TIME_MINUTES_UNIT = 0;

        public enum ThresholdMethodSelector
        {
            StandartMethod = 1,
            DriveTimeIsochroneMethod = 2
        }

        /// <summary>
        /// These strings are both the coded-value domain entries and the text shown to the user, so
        /// any edit must keep the domain and the comparisons in step.
        /// </summary>
        public struct AlghoritmUsed
        {
            public const string ALGHORITM_STANDART = "Use Standard Threshold Rings";
            public const string ALGHORITM_DRIVETIME = "Use Threshold Drive Times";
        }

		public GPThresholdRing()
		{
			m_name = "ThresholdStaticRing";
            m_displayName = RMW.GetStr("IDS_GP_THRESHOLD_STATIC_RING_GP_CAPTION", this);
			m_category = "Trade Areas";
            m_description = RMW.GetStr("IDS_GP_THRESHOLD_STATIC_RING_DESCR", this);
            m_funcFactory = FunctionFactoryClass.Instance;
            m_metadataFile = "ThresholdStaticRing_ba.xml";
            m_helpContext = 15090011;
		}

		/// <summary>
		/// Set in InitFunction and read again in ExecuteFunction for the metadata path and name.
		/// </summary>
		protected IFeatureLayer m_inFeatureLayer;
        /// <summary>
        /// Resource strings are resolved once per instance, when the field initializer runs.
        /// </summary>
        protected readonly string ERR_INVALID_THRESHOLD = RMW.GetStr("IDS_ERR_THREASHOLD_LYR_IS_NOT_FLYR", typeof(GPThresholdRing));
        protected readonly string ERR_THRESHOLD_ENTER_NAME = RMW.GetStr("IDS_ERR_ENTER_NAME_THRESHOLD_FLYR", typeof(GPThresholdRing));
		/// <summary>
		/// Captured in InitFunction so the builder choice and the calculator choice read the same
		/// value.
		/// </summary>
		private bool m_useOnlineData;
        /// <summary>
        /// When false, InitFunction does not pass the environment's analysis extent to the builder
        /// even if one is set.
        /// </summary>
        public bool m_IsExtentNeeded = true;
        /// <summary>
        /// Cache of online summarizations; after a failed fetch it holds an empty array, so the
        /// next Validate tries again.
        /// </summary>
        private Variable[] m_sumsFromGE;
        /// <summary>
        /// Domain for the population field in online mode, rebuilt from m_sumsFromGE whenever the
        /// code count no longer matches.
        /// </summary>
        private IGPCodedValueDomain m_selGESummDomain;
        /// <summary>
        /// Chooses between a spatial filter built from the environment and an unfiltered query when
        /// InitFunction reads the store points.
        /// </summary>
        private BAInterfaces.PointsSelectionMethodEnum m_PointsSelectionMethod = BAInterfaces.PointsSelectionMethodEnum.SpatialFilter;

		/// <summary>
		/// Rebuilds the full parameter list on every get; on any error a dialog is shown and
		/// whatever parameters were added so far are returned.
		/// </summary>
		public override IArray ParameterInfo
		{
			get
			{
		        try
				{
					// Clearing first keeps repeated reads of this property from appending
					// duplicate parameters.
					m_paramsSupport.Clear();

					m_paramsSupport.AddParameter(
						m_paramsSupport.CreateInputFLParam(
							IN_FEATURE_LAYER,
                            RMW.GetStr("IDS_STORE_LAYER", this)
							)
					);

					// Bound to the store layer, so the field list comes from that layer and
					// excludes the object ID field.
					m_paramsSupport.AddParameter(
						m_paramsSupport.CreateInputFieldParamWithoutOID(
							IN_ID_FIELD_NAME,
                            RMW.GetStr("IDS_STORE_ID_FIELD", this),
							IN_FEATURE_LAYER,
							null
							)
					);



                    // The sites filter is three parameters; InitFunction reads their values as
                    // "All_Or_Single_Or_Selected" and "Single_Site".
                    IGPParameterEdit siteSelMethodParam, siteSelMethodById, siteSelMethodITS;
                    m_paramsSupport.CreateInputSitesFilterParam(out siteSelMethodParam, out siteSelMethodById, out siteSelMethodITS);
                    siteSelMethodParam.AddDependency(IN_FEATURE_LAYER);
                    siteSelMethodParam.AddDependency(IN_ID_FIELD_NAME);

                    m_paramsSupport.AddParameter(siteSelMethodParam);
                    m_paramsSupport.AddParameter(siteSelMethodById);
                    m_paramsSupport.AddParameter(siteSelMethodITS);

                    m_paramsSupport.AddParameter(
                        m_paramsSupport.CreateInputFLParam(
							IN_THRESHOLD_FEATURE_LAYER,
                            RMW.GetStr("IDS_GP_P_THRESHOLD_LAYER", this)
							)
					);
				
					// Field list comes from the threshold layer; in online mode Validate replaces
					// its domain with the summarization names.
					m_paramsSupport.AddParameter(
						m_paramsSupport.CreateInputFieldParamWithoutOID(
							IN_THRESHOLD_POP_FIELD,
                            RMW.GetStr("IDS_GP_P_FIELD_TO_AGREGATE", this),
							IN_THRESHOLD_FEATURE_LAYER,
							null
							)
					);

					// Optional, defaults to the standard method, and limited to the two
					// AlghoritmUsed strings.
					IGPParameterEdit distanceCalcParam = m_paramsSupport.CreateInputStringParam(IN_USED_THRESHOLD_ALGHORITM,
                        RMW.GetStr("IDS_DISTANCE_METHOD", this), AlghoritmUsed.ALGHORITM_STANDART);
					IGPCodedValueDomain distanceMethods = new GPCodedValueDomainClass();
                    distanceMethods.AddStringCode( AlghoritmUsed.ALGHORITM_STANDART,  AlghoritmUsed.ALGHORITM_STANDART);
                    distanceMethods.AddStringCode( AlghoritmUsed.ALGHORITM_DRIVETIME,  AlghoritmUsed.ALGHORITM_DRIVETIME);
					distanceCalcParam.Domain = (IGPDomain)distanceMethods;
                    distanceCalcParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(distanceCalcParam);

					// The integer value of this unit is compared with DRIVE_TIME_MINUTES_UNIT when
					// builders and calculators are set up.
					m_paramsSupport.AddParameter(
						m_paramsSupport.CreateInputDriveTimeMeasureUnitParam(
							IN_DISTANCE_UNIT,
                            RMW.GetStr("IDS_GP_P_MEASURE_UNITS", this),
							false
							)
					);

					// Ring thresholds are entered as doubles but read back in InitFunction as
					// strings and parsed.
					m_paramsSupport.AddParameter(
						m_paramsSupport.CreateInputMultiValueParam(
							IN_RINGS_COLLECTION,
                            RMW.GetStr("IDS_GP_P_THRESHOLD_VALUES", this),
							new GPDoubleTypeClass() as IGPDataType
							)
					);

					// Validate fills its default path from the store layer once, before the user
					// has validated it.
					m_paramsSupport.AddParameter(
						m_paramsSupport.CreateOutputFCParam(
							"OutputFeatureClass",
                            RMW.GetStr("IDS_OUTPUT_FC", this)
							), IN_FEATURE_LAYER
					);

					m_paramsSupport.AddParameter(
						m_paramsSupport.CreateInputBoolParam(
							IN_DONUT,
                            RMW.GetStr("IDS_GP_P_CREATE_DONUT", this),
                            false
							)
					);

					// Borrows its caption from GPDriveTime; Validate enables it only when the
					// drive-time algorithm is chosen.
					IGPParameterEdit multiVal = m_paramsSupport.CreateInputMultiValueParam(BARRIER_FEATURE_CLASSES,
							RMW.GetStr("IDS_DRIVETIME_BARRIERS", (typeof(GPDriveTime))), new GPFeatureLayerTypeClass() as IGPDataType);
					multiVal.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
					m_paramsSupport.AddParameter(multiVal);

					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam(
						"UseOnlineData",
						Common.RMW.GetStr("IDS_USE_ONLINE_DATA", this),
						false
						));

					// Runs after RearrangeParameters so the display order it reads for the
					// threshold layer is the final one; UseOnlineData is then shown just after
					// that layer.
					m_paramsSupport.RearrangeParameters();

                    m_paramsSupport.ModifyDisplayOrder("UseOnlineData", m_paramsSupport.Name2Parameter(IN_THRESHOLD_FEATURE_LAYER).DisplayOrder + 1);
				}
				catch (Exception ex)
				{
				    MsgUtilities.ShowErrorDlg(ex);
				}
		        return m_paramsSupport.Parameters;
			}
		}

        public BAInterfaces.PointsSelectionMethodEnum PointsSelectionMethod
        {
            get { return m_PointsSelectionMethod; }
            set { m_PointsSelectionMethod = value; }
        }

        /// <summary>
        /// Checks each parameter and toggles dependent ones, then parses the output location into
        /// the fields InitFunction uses. Errors go to a dialog, and the collected parameter
        /// messages are still returned.
        /// </summary>
        public override IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            using (var waitCursor = new WaitCursor())
            {
                try
                {
                    base.Validate(paramvalues, updateValues, envMgr);

                    bool bParametersModified = false;

					bool isBadParameter = false;
                    // Store layer geometry must be one of the base class's ValidInputParameterType
                    // values.
                    m_paramsSupport.TestGeometryType(IN_FEATURE_LAYER, ValidInputParameterType, ref bParametersModified);

					// A default output path is generated only when values are being updated,
					// nothing was just changed, and the output is not yet validated, so a path the
					// user typed is kept.
					if (!bParametersModified && updateValues && !m_paramsSupport.Name2Parameter("OutputFeatureClass").HasBeenValidated)
					{
						IGPValue fcGPValue = m_paramsSupport.UnpackGPValue(IN_FEATURE_LAYER, out isBadParameter);
						IDETable table = m_ipGPUtilities.DecodeDETable(fcGPValue);
						m_paramsSupport.GenerateDefaultOutputPath(IN_FEATURE_LAYER, "OutputFeatureClass", "");
						m_paramsSupport.PopulateOutputDataElement(table, "OutputFeatureClass");
					}
					
					bParametersModified |= m_paramsSupport.TestSitesFilterParams(bParametersModified);

					bool useOnlineData = m_paramsSupport.GetBoolValue("UseOnlineData");

					// The threshold layer is disabled online because the population values then
					// come from the service.
					m_paramsSupport.EnableParameter(IN_THRESHOLD_FEATURE_LAYER, !useOnlineData);
					if (useOnlineData)
					{
                        try
                        {
                            // Summarizations are fetched only when the cache is empty, to avoid a
                            // service call on every validation.
                            if (m_sumsFromGE == null || m_sumsFromGE.Length == 0)
                            {
                                m_sumsFromGE = Geoenrichment.GetSummarizations(Geoenrichment.DefaultCountryInfo).ToArray();
                            }
                        }
                        catch (BAUserInfoException bex)
                        {
                            // On failure the cache is emptied and the error message is attached to
                            // the population field.
                            m_sumsFromGE = new Variable[0];
                            m_paramsSupport.SetBadParameterText(IN_THRESHOLD_POP_FIELD, bex.Message, bex.ID);
                        }
                        

						// The domain is rebuilt when absent or when its code count differs, e.g.
						// 12 cached summarizations against a 10-code domain; with equal counts the
						// existing domain is reused.
						bool updateOnlineDomain = m_selGESummDomain == null || m_sumsFromGE == null || (m_selGESummDomain.CodeCount != m_sumsFromGE.Length);
						if (updateOnlineDomain)
						{
							m_selGESummDomain = new GPCodedValueDomainClass();
							if (m_sumsFromGE != null)
							{
								foreach (Variable sumFromGE in m_sumsFromGE)
								{
									m_selGESummDomain.AddStringCode(sumFromGE.Name, sumFromGE.Name);
								}
							}
						}

						IGPDomain d = m_paramsSupport.Name2Parameter(IN_THRESHOLD_POP_FIELD).Domain;
						// Reference comparison skips reassigning the same domain object on each
						// pass.
						if ((object)d != (object)m_selGESummDomain)
						{
                            m_paramsSupport.SetDomain(IN_THRESHOLD_POP_FIELD, (IGPDomain)m_selGESummDomain);
						}

						// The unused threshold layer is blanked and marked good so it raises no
						// error in online mode.
						m_paramsSupport.SetValueAsText(IN_THRESHOLD_FEATURE_LAYER, "");
						m_paramsSupport.SetGoodParameter(IN_THRESHOLD_FEATURE_LAYER);
						
						// With no summarizations the field is not marked good, so an error set
						// earlier stays visible.
						if (m_sumsFromGE.Any())
						{
							m_paramsSupport.SetGoodParameter(IN_THRESHOLD_POP_FIELD);
						}
					}

                    else
                    {
                        // Local mode: a threshold layer counts as BDS only when its reader has at
                        // least one summarization.
                        IFeatureClass fcThreshold = m_paramsSupport.DecodeFeatureClass(IN_THRESHOLD_FEATURE_LAYER);
						IBDSReader bdsReader = Utilities.GetBDSReader(fcThreshold);

						bool isBDS = bdsReader != null && bdsReader.Summarizations.Count > 0;

						// Tests run when the parameter is not yet validated or when values are not
						// being updated.
						if (!m_paramsSupport.Name2Parameter(IN_THRESHOLD_FEATURE_LAYER).HasBeenValidated || !updateValues)
						{
							if (isBDS)
							{
							    m_paramsSupport.TestInputBDSLayerParameter(IN_THRESHOLD_FEATURE_LAYER, ref bParametersModified, m_checkDerived);
							}
							else
							{
								// A plain threshold layer must contain points or polygons.
								m_paramsSupport.TestGeometryType(IN_THRESHOLD_FEATURE_LAYER, new[] { 
									esriGeometryType.esriGeometryPoint,
									esriGeometryType.esriGeometryPolygon
									}, ref bParametersModified);
							}
						}
						// A plain layer needs only a non-empty field; a BDS layer also gets the
						// summary-type check in TestBDSPopulationField.
						if (!m_paramsSupport.Name2Parameter(IN_THRESHOLD_POP_FIELD).HasBeenValidated || !updateValues)
						{
							if (!isBDS)
							{
								m_paramsSupport.TestRequiredParameter(IN_THRESHOLD_POP_FIELD, ref bParametersModified);
							}
							else
							{
								TestBDSPopulationField(bdsReader, ref bParametersModified);
							}
						}
					}

					// A missing algorithm value is handled with the standard method as default.
					bParametersModified |= m_paramsSupport.TestStringParam(IN_USED_THRESHOLD_ALGHORITM,
                                                                AlghoritmUsed.ALGHORITM_STANDART);

                    bool bUseDriveTimeCalc = m_paramsSupport.GetStringValue(IN_USED_THRESHOLD_ALGHORITM) ==
                                             AlghoritmUsed.ALGHORITM_DRIVETIME;

                    m_paramsSupport.EnableParameter(BARRIER_FEATURE_CLASSES, bUseDriveTimeCalc);

					// Fills m_wsType, m_workspacePath, m_FCName and m_layerPath by ref;
					// InitFunction and ExecuteFunction depend on them.
					IGPValue outputValue = m_paramsSupport.UnpackGPValue("OutputFeatureClass");
					GPFunctionUtilities.ParseOutputDEFeatureClass(outputValue, m_paramsSupport.EnvManager,
						ref m_wsType, ref m_workspacePath, ref m_FCName, ref m_layerPath);
                }
                catch (Exception ex)
                {
                    MsgUtilities.ShowErrorDlg(ex);
                }
            }


            return m_paramsSupport.ParamMessages;
        }

		/// <summary>
		/// Validates the population field against the BDS summarizations and warns when it is not a
		/// summed value. It stops early if the field test fails or the name is empty.
		/// </summary>
		private void TestBDSPopulationField(IBDSReader bdsReader, ref bool bParametersModified)
		{
			// Cleared to good first so an error left by an earlier pass does not remain.
			m_paramsSupport.SetGoodParameter(IN_THRESHOLD_POP_FIELD);
			m_paramsSupport.TestBDSFieldParameter(IN_THRESHOLD_POP_FIELD, ref bParametersModified);
			if (m_paramsSupport.IsParameterBad(IN_THRESHOLD_POP_FIELD))
			{
				return;
			}

			string fieldName = m_paramsSupport.GetStringValue(IN_THRESHOLD_POP_FIELD);
			if (String.IsNullOrEmpty(fieldName))
			{
				m_paramsSupport.TestEmptiness(IN_THRESHOLD_POP_FIELD, ref bParametersModified);
				return;
			}

			IBDSSummarizations sums = bdsReader.Summarizations;
			// Looks up by summarization name first, then falls back to matching the
			// summarization's FieldName.
			int index = sums.FindSummarization(fieldName);
			if (index < 0)
			{
				for (int i = 0; i < sums.Count; i++)
				{
					IBDSSummarization sum = sums.GetSum(i);
					if (sum.FieldName == fieldName)
					{
						index = i;
						break;
					}
				}
			}

			IBDSSummarization pSum = ((IBDSSummarizations)bdsReader.Summarizations).GetSum(index);
			string sType = pSum.SummaryType;

			// Warning 80257 is raised unless the type is "SUM" or AscendFlag is set; e.g. type
			// "AVG" with AscendFlag false gives the warning.
			bool toWarn = sType != "SUM";
			if (toWarn && ((IBDSSummarization4)pSum).AscendFlag)
			{
				toWarn = false;
			}
			if (toWarn)
			{
				m_paramsSupport.SetWarningParameter(IN_THRESHOLD_POP_FIELD, 80257);
			}
		}


		/// <summary>
		/// Builds and configures the ring builder from the validated parameters. Cancellation
		/// passes through unchanged, and every other failure is wrapped as error 80004 with the
		/// tool's display name.
		/// </summary>
		protected override bool InitFunction(IGPMessages messages)
		{
			try
			{
			    base.InitFunction(messages);
				ProgressorUtilities.SetMessage(m_trackCancel, Common.RMW.GetStr("IDS_MSG_INITIALIZING", this));

				m_useOnlineData = m_paramsSupport.GetBoolValue("UseOnlineData");
				string thresholdAlgorithm = m_paramsSupport.GetStringValue(IN_USED_THRESHOLD_ALGHORITM);

                        // Online mode always uses ThresholdRingBuilderClass with an external
                        // calculator; locally, only the drive-time algorithm switches to the
                        // isochrone builder.
                        if (!m_useOnlineData)
						{
							switch (thresholdAlgorithm)
							{
								case (GPThresholdRing.AlghoritmUsed.ALGHORITM_DRIVETIME):
									m_baboFunction = InitDriveTimeRingsBuilder();
									break;
								default:
									m_baboFunction = new ThresholdRingBuilderClass();
									break;
							}
						}
						else
						{
							m_baboFunction = new ThresholdRingBuilderClass();
						}


					m_inFeatureLayer = m_paramsSupport.DecodeFeatureLayer(IN_FEATURE_LAYER);
					((IThresholdRingParameters)m_baboFunction).StoreLayer = m_inFeatureLayer;

					string populationField = (string)m_paramsSupport.GetStringValue(IN_THRESHOLD_POP_FIELD);
					((IThresholdRingParameters)m_baboFunction).PopulationField = populationField;

					ArrayList rings = m_paramsSupport.GetMultiValuesList(IN_RINGS_COLLECTION);
					// Each value is parsed with double.Parse under the current culture; a value
					// that will not parse throws and ends up as error 80004.
					double[] radiis = rings.Cast<string>().Select(s => double.Parse(s)).ToArray();
                    ((IThresholdRingParameters)m_baboFunction).Radii = radiis;
					((IThresholdRingParameters)m_baboFunction).Donut = m_paramsSupport.GetBoolValue(IN_DONUT);
					((IThresholdRingParameters)m_baboFunction).StoreIDField = m_paramsSupport.GetField(IN_ID_FIELD_NAME).Name;

					// Any existing output is deleted before the builder writes a new one.
					IDataElement outputFCDEL = m_paramsSupport.UnpackDataElement("OutputFeatureClass");
					DeleteOutput(outputFCDEL);
					
					((IOutputParameters)m_baboFunction).AnalysisWS = CreateWorkspace(m_workspacePath, m_wsType);
					((IOutputParameters)m_baboFunction).AnalysisFCName = m_FCName;

					// An unknown or empty selection value falls back to processing all features,
					// the same as "ALL".
					switch (m_paramsSupport.GetStringValue("All_Or_Single_Or_Selected"))
					{
						case "ALL":
							((IBASelectionParameters)m_baboFunction).UseSelectedFeaturesOnly = false;
							break;
						case "SELECTED":
							((IBASelectionParameters)m_baboFunction).UseSelectedFeaturesOnly = true;
							break;
						case "SINGLE":
							((IBASelectionParameters)m_baboFunction).SingleStoreID = m_paramsSupport.GetStringValue("Single_Site");
							break;
						default:
							((IBASelectionParameters)m_baboFunction).UseSelectedFeaturesOnly = false;
							break;
					}

					// Online drive times pick minutes or kilometres from the unit; otherwise a
					// ring buffer calculator is used, both asking the service for the population
					// field.
					if (m_useOnlineData)
					{
						IRingCalculator onlineCalculator = null;
						if (thresholdAlgorithm == (GPThresholdRing.AlghoritmUsed.ALGHORITM_DRIVETIME))
						{
							int inputUnit = (int)m_paramsSupport.GetMeasureUnit(GPThresholdRing.IN_DISTANCE_UNIT);
							if (inputUnit == DRIVE_TIME_MINUTES_UNIT)
							{
								onlineCalculator = new OnlineDriveTimeRingCalculator(esriDistanceCalcType.esriDCTDriveTimeMinutes, populationField);
							}
							else
							{
								onlineCalculator = new OnlineDriveTimeRingCalculator(esriDistanceCalcType.esriDCTDriveDistanceKillometers, populationField);
							}
						}
						else
						{
							onlineCalculator = new OnlineRingBufferCalculator(populationField);
						}
						(m_baboFunction as IThresholdRingParameters2).ExternalRingCalculator = onlineCalculator;
					}
					else
					{
						// Clearing the external calculator makes the builder read population from
						// the local threshold class.
						if (m_baboFunction is IThresholdRingParameters2)
						{
							(m_baboFunction as IThresholdRingParameters2).ExternalRingCalculator = null;
						}
						IFeatureClass fcThreshold = m_paramsSupport.DecodeFeatureClass(GPThresholdRing.IN_THRESHOLD_FEATURE_LAYER);
                        ((IThresholdRingParameters)m_baboFunction).ThresholdFC = fcThreshold;
						// For BDS data the demographic calculation settings come from the reader's
						// hierarchy, or from a null hierarchy when the reader lacks IBDSReader2.
						if (Utilities.IsFeatureClassBDS(fcThreshold))
						{
							IBDSReader2 bds = Utilities.GetBDSReader(fcThreshold) as IBDSReader2;
							IBDSHierarchy hierarchy = bds == null ? null : bds.Hierarchy;
							DemoCalcSettings dcs = new DemoCalcSettings();
							IPropertySet properties = dcs.GetPropertySet(hierarchy);
							(m_baboFunction as IDemoCalcSettings).DemoCalcSettings = properties;
							(m_baboFunction as IThresholdRingParameters).InitDemoCalc(DatasetUtilities.CurrentDataset, DatasetUtilities.GetBADataQuery());
						}
					}

					// A spatial filter limits the points to the environment's analysis area;
					// otherwise an empty filter reads every feature.
					IQueryFilter queryFilter;
				    if (PointsSelectionMethod == BAInterfaces.PointsSelectionMethodEnum.SpatialFilter)
				    {
				        queryFilter = Utilities.CreateSAGeometryFilter(m_inFeatureLayer.FeatureClass, m_paramsSupport.EnvManager);
				    }
				    else
                    {
                        queryFilter = new QueryFilterClass();
                    }
					IFeatureCursor searchCursor = m_paramsSupport.GetSearchFeatureCursor(
						queryFilter,
						m_paramsSupport.UnpackGPValue(IN_FEATURE_LAYER),
						m_paramsSupport.GetField(IN_ID_FIELD_NAME).Name);

					// Fails with 80021 when the cursor yields no point; the wrapper is disposed
					// right after the check.
					using (FeatureCursorWrapper pointsEnum = new FeatureCursorWrapper(searchCursor))
					{
					    if (!pointsEnum.Any())
					    {
					        throw new BAGPUserInfoException(80021);
					    }
					}

					IGeometry envelope = Utilities.GetAnalysisExtent(m_paramsSupport.EnvManager);
					if (envelope != null && m_IsExtentNeeded)
					{
						((IBASelectionParameters)m_baboFunction).AnalysisExtent = envelope;
					}

					((ICopyAttributes)m_baboFunction).CopyStoreAttributes = WizardUtilities.AttachStoreAttributes();
			}
			catch (CancelException)
			{
			    throw;
			}
			catch (Exception ex)
			{
                throw new BAGPException(80004, ex, DisplayName);
			}

			return true;
		}

		/// <summary>
		/// Creates the isochrone builder and sets its network, units, global property values, snap
		/// tolerances and optional barriers.
		/// </summary>
		private IBABusinessObject InitDriveTimeRingsBuilder()
		{
			IBABusinessObject driveTimeBO = new IsochroneThresholdRingBuilderClass();
            int inUnits = (int)m_paramsSupport.GetMeasureUnit(IN_DISTANCE_UNIT);
			if (inUnits == DRIVE_TIME_MINUTES_UNIT)
			{
				(driveTimeBO as IIsochroneThresholdRingParameters).CalculationMethod = esriDistanceCalcType.esriDCTDriveTimeMinutes;
			}
			else
			{
				(driveTimeBO as IIsochroneThresholdRingParameters).CalculationMethod = esriDistanceCalcType.esriDCTDriveDistanceKillometers;
			}
			(driveTimeBO as IIsochroneThresholdRingParameters).Network = NWDataset.Instance().NetworkDataset;
			(driveTimeBO as IIsochroneThresholdRingParameters).Network2 = NWDataset2.Instance().NetworkDataset;

			var baProperties = BAPropertiesUtilities.GetBAGlobalProperties();
			GPFunctionUtilities.PassDriveTimeRoadsSettings(driveTimeBO as IDriveTimeRoadsSettings);

            // ODMRingSize falls back to 20 when missing or not convertible; ODMSegmentsCount below
            // falls back to 6 the same way.
            int ringSize;
            try
            {
                ringSize = Convert.ToInt32(baProperties.GetProperty("ODMRingSize"));
            }
            catch
            {
                ringSize = 20;
            }

            int segsCount;
            try
            {
                segsCount = Convert.ToInt32(baProperties.GetProperty("ODMSegmentsCount"));
            }
            catch
            {
                segsCount = 6;
            }

			(driveTimeBO as IIsochroneThresholdRingParameters).ODMRingSize = ringSize;
			(driveTimeBO as IIsochroneThresholdRingParameters).ODMSegmentsCount = segsCount;

			IDataQuery dataQ = DatasetUtilities.GetBADataQuery();
			(driveTimeBO as IIsochroneThresholdRingParameters).StreetsDensity = dataQ.get_FeatureClass("Grid_Density", DatasetUtilities.CurrentDatasetID);
			(driveTimeBO as IIsochroneThresholdRingParameters).DistanceUnit = inUnits == DRIVE_TIME_MINUTES_UNIT ? (int)esriBADriveTimeExtendedUnits.esriBADriveTimeExtendedUnitsMinutes : inUnits;

			// Defaults for when properties are missing; reads stop at the first failure, so if
			// SnapToleranceMax fails, minSnap keeps its read value while maxSnap stays 6 and units
			// stay unknown.
			double minSnap = 0.0;
			double maxSnap = 6.0;
			
			esriUnits units = esriUnits.esriUnknownUnits;
			try
			{
                minSnap = Convert.ToDouble(baProperties.GetProperty("SnapToleranceMin"));
				maxSnap = Convert.ToDouble(baProperties.GetProperty("SnapToleranceMax"));
                units = (esriUnits)Convert.ToInt32(baProperties.GetProperty("SnapToleranceUnits"));
			}
			catch
			{
			}

			(driveTimeBO as IIsochroneThresholdRingParameters).MaxSnapTolerance = maxSnap;
			(driveTimeBO as IIsochroneThresholdRingParameters).SnapTolerance = minSnap;
            (driveTimeBO as IIsochroneThresholdRingParameters).SnapToleranceUnits = (int)units;

		    // Barriers are set only if the builder supports them and the list is not null; any
		    // error here leaves the builder without barriers.
		    try
		    {
                if (driveTimeBO is INetworkBarriersManager)
                {
                    var barriers = m_paramsSupport.GetFeatureClassArrayFromMultiValue(BARRIER_FEATURE_CLASSES);
                    if (barriers != null)
                    {
                        (driveTimeBO as INetworkBarriersManager).NetworkBarriers = barriers;
                    }
                }

		    }
		    catch
		    {
		    }

			return driveTimeBO;
		}

		/// <summary>
		/// Runs the builder, fills metadata for the output layer, then applies a renderer and saves
		/// the layer file.
		/// </summary>
		protected override void ExecuteFunction(IGPMessages messages)
		{
			IFeatureLayer outputFL = null;
			try
			{
				// AddOutputItem sits in finally so the output is registered even when Start
				// throws.
				try
				{
                    m_baboFunction.Start(m_trackCancel);
				}
				finally
				{
					AddOutputItem(m_baboFunction);
				}

                // Create the metadata values
                m_metaValues.StoreIDField = m_fieldMap.OrigName2FixedName(m_paramsSupport.GetField(IN_ID_FIELD_NAME).Name);
                // Fixed field names of the builder's output; the renderer below also relies on
                // RING_DEFN.
                m_metaValues.RingIDField = "RING";
                m_metaValues.RingDescField = "AREA_DESC";
                m_metaValues.RingDefField = "RING_DEFN";
				m_metaValues.IDField = "AREA_ID";

                outputFL = ((IOutputParameters)m_baboFunction).AnalysisFL;
                // Layer name is the parent folder name of m_layerPath, e.g. "a\Rings\out.lyr"
                // gives "Rings".
                outputFL.Name = Path.GetFileName(Path.GetDirectoryName(m_layerPath));
                m_metaValues.FeatureLayer = outputFL;
				
                m_metaValues.LongDescriptionFieldName = m_fieldMap.OrigName2FixedName("TA_DESC");

				// Copy metadata from the source
				m_metaValues.StoreLayerPath = DBUtilities.GetFeatureClassPath(m_inFeatureLayer.FeatureClass);
				MetadataValues srcMV = new MetadataValues(m_inFeatureLayer);
				m_metaValues.StoreLayerName = srcMV.LayerName;
				// Falls back to "NAME" when the source layer's metadata names no field.
				if (!string.IsNullOrEmpty(srcMV.NameField))
				{
					m_metaValues.NameField = srcMV.NameField;
				}
				else
				{
					m_metaValues.NameField = "NAME";
				}
			}
			catch (CancelException)
			{
			    throw;
			}
			catch (Exception ex)
			{
			    // Two specific COM error codes become user-facing errors 80082 and 80305; all
			    // other failures become 80256.
			    if (ex is COMException)
			    {
			        COMException cex = ex as COMException;
                    if (cex.ErrorCode == unchecked((int)0x80040205))
			        {
			            throw new BAGPUserInfoException(80082, ex);
			        }
                    if (cex.ErrorCode == unchecked((int)0x80040206))
			        {
			            throw new BAGPUserInfoException(80305, ex);
			        }
			    }

                throw new BAGPException(80256, ex);
			}
			
			ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_MSG_CREATING_RENDERER_SAVE_LYR", this));

			try
			{
				m_renderer = CreateRenderer(outputFL as IGeoFeatureLayer);
			}
			catch (Exception ex)
			{
				throw new BAGPException(80006, ex);
			}

			// A false result from SaveLayerFile is reported as error 80007.
			if (!DBUtilities.SaveLayerFile(outputFL, m_layerPath))
			{
				throw new BAGPException(80007);
			}
		}

		/// <summary>
		/// Symbolizes rings by RING_DEFN; fill is transparent only when the "Analysis Transparent"
		/// property is the exact string "true", so "True" or a non-string value gives an opaque
		/// fill.
		/// </summary>
		protected virtual IFeatureRenderer CreateRenderer(IGeoFeatureLayer GFL)
		{
            IBA9PropertySet p1 = BAPropertiesUtilities.GetBAGlobalProperties();
			bool bTransparentFill = false;
			var io = p1.GetProperty("Analysis Transparent");
			var io2 = io as string;
			bTransparentFill = (io2 == "true") ? true : false;
            RendererUtilities.CreateSymbolsRings(GFL, "RING_DEFN", "", bTransparentFill);

			return GFL.Renderer;
		}
		/// <summary>
		/// Base for online ring queries: the constructor resolves the summarization variable and
		/// the maximum radius with its unit, and subclasses supply the service request.
		/// </summary>
		private abstract class OnlineRingCalculator : BACommonInterfacesLib.IRingCalculator
		{
			private double m_maxRingRadius;
			protected Variable Variable;
			protected esriDistanceCalcType CalcType;
			protected int Units;

			public OnlineRingCalculator(esriDistanceCalcType calcType, string summ)
			{
				var summarizations = Geoenrichment.GetDefaultSummarizations();
				// The population field name must be a key in the default summarizations.
				Variable = summarizations[summ];
				CalcType = calcType;
				if (calcType == esriDistanceCalcType.esriDCTDriveTimeMinutes)
				{
					// Drive-time minutes use minute units; with no service limit the maximum is
					// 300.
					ServiceLimit limit = Geoenrichment.ServiceLimits.FindServiceLimit("MaximumRingSizeTime");
					Units = (int)esriBADriveTimeExtendedUnits.esriBADriveTimeExtendedUnitsMinutes;
					if (limit == null)
					{
						// With no "MaximumRingSizeTime" limit, the maximum stays at 300 minutes.
						m_maxRingRadius = 300;
						return;
					}
					var un = (esriBADriveTimeExtendedUnits) limit.ESRIUnits;
					m_maxRingRadius = Convert.ToDouble(limit.value);
					// Converts the limit to minutes, e.g. 2 hours gives 120 and 90 seconds gives
					// 1.5, before the assignment below.
					switch (un)
					{
						case esriBADriveTimeExtendedUnits.esriBADriveTimeExtendedUnitsHours:
							m_maxRingRadius = m_maxRingRadius * 60;
							break;
						case esriBADriveTimeExtendedUnits.esriBADriveTimeExtendedUnitsSeconds:
							m_maxRingRadius = m_maxRingRadius / 60;
							break;
					}
                    m_maxRingRadius = 300;  // OnDemand.Calculate: QueryString too long.
					return;
				}
				// Distance requests use metres; with no limit the maximum is 2000000, otherwise
				// 300 miles converted to metres, 482803.2.
				ServiceLimit sl = Geoenrichment.ServiceLimits.FindServiceLimit("MaximumRingSize");
				if (sl == null)
				{
					m_maxRingRadius = 2000000;
				}
				else
				{
					esriBADriveTimeExtendedUnits un = (esriBADriveTimeExtendedUnits)sl.ESRIUnits;
					IUnitConverter converter = new UnitConverterClass();
					m_maxRingRadius = converter.ConvertUnits(300, esriUnits.esriMiles, esriUnits.esriMeters);
				}
				Units = (int)esriUnits.esriMeters;
			}

			public double MaxRingRadius
			{
				get { return m_maxRingRadius; }
			}

			/// <summary>
			/// By default every radius is sent to the service; the drive-time subclass rejects
			/// small ones.
			/// </summary>
			protected virtual bool CheckRingSize(double radius)
			{
			    return true;
			}

			/// <summary>
			/// Asks the service once, and after any exception waits 100 ms and asks again, so a
			/// second failure propagates. A null response throws a COMException naming the
			/// variable, point, radius and units; a rejected radius returns zero population and no
			/// geometry.
			/// </summary>
			public virtual void CalculateRing(IPoint point, double radius, string populationVariable, bool cheapRequest, bool returnGeometry, out double outputPopVarValue, out IPolygon outputGeometry)
			{
			    if (CheckRingSize(radius))
			    {
			        OnlineDemocalcFeature demoFeature = null;
                    try
                    {
						demoFeature = GetGEResponse(point, radius, populationVariable, cheapRequest, returnGeometry);
                    }
                    catch
                    {
						System.Threading.Thread.Sleep(100);
						demoFeature = GetGEResponse(point, radius, populationVariable, cheapRequest, returnGeometry);
                    }

					if (demoFeature != null)
					{
                        outputGeometry = demoFeature.Geometry as IPolygon;
                        outputPopVarValue = demoFeature.Summary.get_Value(populationVariable);
					}
					else
					{
                        throw new COMException(String.Format("Cannot calculate value of '{0}' for ring x = {1} y = {2} with radius '{3}'. Units: {4}",
							populationVariable, point.X, point.Y, radius, Units));
					}
			    }
				else
				{
					outputPopVarValue = 0;
					outputGeometry = null;
				}
			}

			protected abstract OnlineDemocalcFeature GetGEResponse(IPoint point, double radius, string populationVariable, bool cheapRequest, bool returnGeometry);
		}

		/// <summary>
		/// Sends one point, one variable and one radius, and takes the first feature or null.
		/// </summary>
		private class OnlineRingBufferCalculator : OnlineRingCalculator
		{
			public OnlineRingBufferCalculator(string summ)
				: base(esriDistanceCalcType.esriDCTRadiusMiles, summ)
			{
			}

			protected override OnlineDemocalcFeature GetGEResponse(IPoint point, double radius, string populationVariable, bool cheapRequest, bool returnGeometry)
			{
				IPoint[] points = { point };
				Variable[] vars = { Variable };
				return
					GeoenrichmentDemoCalc.CalculateBuffers(points, vars, cheapRequest, (esriUnits)Units, new[] { radius }, returnGeometry).FirstOrDefault();
			}
		}

		/// <summary>
		/// Same single-point request as the buffer calculator, but for drive times with the chosen
		/// calculation type.
		/// </summary>
		private class OnlineDriveTimeRingCalculator : OnlineRingCalculator
		{
			public OnlineDriveTimeRingCalculator(esriDistanceCalcType calcType, string summ)
				: base(calcType, summ)
			{
			}

			protected override OnlineDemocalcFeature GetGEResponse(IPoint point, double radius, string populationVariable, bool cheapRequest, bool returnGeometry)
			{
				IPoint[] points = { point };
				Variable[] vars = { Variable };
				return GeoenrichmentDemoCalc.CalculateDriveTimes(points, vars, cheapRequest, CalcType, Units, new[] { radius }, returnGeometry).FirstOrDefault();
			}

            /// <summary>
            /// Only radii above 1/60 minute, or above 10 km for drive distance, are queried;
            /// exactly 10 km or 0.5 km returns false, so the ring gets zero population.
            /// </summary>
            protected override bool CheckRingSize(double radius)
            {
                if (CalcType == esriDistanceCalcType.esriDCTDriveTimeMinutes && radius > 1.0 / 60)
                {
                    return true;
                }
                if (CalcType == esriDistanceCalcType.esriDCTDriveDistanceKillometers && radius > 10)
                {
                    return true;
                }
                return false;
            }
		}
	}
}
