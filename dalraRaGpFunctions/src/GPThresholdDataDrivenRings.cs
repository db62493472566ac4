/*
 * Builds trade-area rings around each input site, one ring per radius value, where each polygon
 * comes from a ThresholdRings object that is given the site point, the radius, a second threshold
 * layer and the field to aggregate over it. ParameterInfo declares the tool's parameters, and
 * Validate checks them. For a BDS threshold layer, Validate also opens a reader and warns when the
 * chosen summarization is not a SUM. InitFunction then decodes the parameters, prepares the
 * filter, output and progress range, and builds the ring object. The inherited ring loop calls
 * BuildSingleOverlappingRing, which fills each output row through SetFeatureBufferValues. Validate
 * must run before InitFunction, because InitFunction reads m_thFeatureClass and m_bdsReader, which
 * only Validate sets.
 */
using System;

using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geoprocessor;
using ESRI.ArcGIS.esriSystem;

using dalraRa.Common;
using dalraRa.FunctionFactory;
using System.Runtime.InteropServices;
using BAInterfaces;
using BABusinessObjectsLib;
using BDSLib;
using BA9AlgorithmsLib;

namespace dalraRa.GpFunctions
{
	/// <summary>
	/// Summary description for GPThresholdDataDrivenRings.
	/// </summary> 
	[Guid("18254556-534C-49c4-9667-189DB533C2FF")]
	[ProgId("dalraRa.TradeArea.GPThresholdDataDrivenRings")]
	public class GPThresholdDataDrivenRings : GPDataDrivenRings
	{
		/// <summary>
		/// Parameter names for the threshold layer and its aggregated field; ParameterInfo,
		/// Validate and InitFunction all look parameters up by these exact strings.
		/// </summary>
		public const string IN_THRESHOLD_FEATURE_LAYER = "ThresholdFeatureLayer";
		public const string IN_THRESHOLD_POP_FIELD	   = "ThresholdPopulationField";

		/// <summary>
		/// Threshold layer handed to every CreateThresholdRing call; set in InitFunction.
		/// </summary>
		protected IFeatureLayer		m_thFeatureLayer		= null;
		/// <summary>
		/// Assigned only in Validate; InitFunction reads it to decide whether the threshold layer
		/// is BDS.
		/// </summary>
		protected IFeatureClass		m_thFeatureClass		= null;
		/// <summary>
		/// Passed by reference to the ring builder, so any change it makes carries over to later
		/// rings; for BDS it is replaced by the summarization's own name.
		/// </summary>
		protected string			m_thPopulationField		= "";
		/// <summary>
		/// Created in InitFunction and released as a COM object in CleanUpFunction.
		/// </summary>
		protected IThresholdRings	m_pTR					= null;
		protected IBADemoCalcDataSource	m_demoCalcDS		= null;
		/// <summary>
		/// Opened in Validate when a non-empty BDS summarization is chosen; InitFunction reuses it
		/// instead of reopening.
		/// </summary>
		protected IBDSReader		m_bdsReader				= null;
		protected bool				m_isBDS					= false;

		protected readonly string	ERR_INVALID_THRESHOLD		= RMW.GetStr("IDS_ERR_THREASHOLD_LYR_IS_NOT_FLYR",	typeof(GPThresholdDataDrivenRings));
		protected readonly string	ERR_THRESHOLD_ENTER_NAME	= RMW.GetStr("IDS_ERR_ENTER_NAME_THRESHOLD_FLYR", typeof(GPThresholdDataDrivenRings));

		/// <summary>
		/// Geometry types accepted for a non-BDS threshold layer: points and polygons only.
		/// </summary>
		protected ESRI.ArcGIS.Geometry.esriGeometryType[] m_thGeomType = { esriGeometryType.esriGeometryPoint, esriGeometryType.esriGeometryPolygon };

		public bool m_IsExtentNeeded = true;

		public GPThresholdDataDrivenRings()
		{
			m_name = "ThresholdDataDrivenRing";
			m_displayName = RMW.GetStr("IDS_GP_THRESHOLD_DATA_DRIVEN_RING_DNAME", this);
			m_category = "Trade Areas";
			m_description = RMW.GetStr("IDS_GP_THRESHOLD_DATA_DRIVEN_RING_DESCR", this);
			m_funcFactory = FunctionFactoryClass.Instance;

			// Set the context sensitive help location.
			m_metadataFile = "ThresholdDataDrivenRing_ba.xml";
			m_helpContext = 15090010;

			// Default unit for the inherited radius handling.
			m_inDistanceUnit = esriUnits.esriMiles;
		}

		/// <summary>
		/// Rebuilds the whole parameter list on every read; the Clear call keeps repeated reads
		/// from adding duplicates. If building fails, an error dialog is shown and the partly
		/// filled list is still returned.
		/// </summary>
		public override IArray ParameterInfo
		{
			get 
			{
				try
				{
					m_paramsSupport.Clear();

					// Layer to be analyzed
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam(IN_FEATURE_LAYER, RMW.GetStr("IDS_STORE_LAYER", this)));

					// Name of field in the layer to be analyzed that has unique identifier
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFieldParamWithoutOID(IN_ID_FIELD_NAME,
						RMW.GetStr("IDS_STORE_ID_FIELD", this), IN_FEATURE_LAYER, null));

					IGPParameterEdit siteFilterParam;
					IGPParameterEdit spatialFilterType;
					IGPParameterEdit spatialFilter;
					// The sites filter comes as three linked parameters; making the filter depend
					// on the layer and ID field makes it refresh when either changes.
					m_paramsSupport.CreateInputSitesFilterParam(out siteFilterParam, out spatialFilterType, out spatialFilter);

					siteFilterParam.AddDependency(IN_FEATURE_LAYER);
					siteFilterParam.AddDependency(IN_ID_FIELD_NAME);

					m_paramsSupport.AddParameter(siteFilterParam);
					m_paramsSupport.AddParameter(spatialFilterType);
					m_paramsSupport.AddParameter(spatialFilter);
				
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam(IN_THRESHOLD_FEATURE_LAYER, RMW.GetStr("IDS_GP_P_THRESHOLD_LAYER", this)));

					// Name of field in the threshold layer to aggregate
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFieldParamWithoutOID(IN_THRESHOLD_POP_FIELD,
					RMW.GetStr("IDS_GP_P_FIELD_TO_AGREGATE", this), IN_THRESHOLD_FEATURE_LAYER, null));

					// Limits the threshold field to numeric columns: short and long integers,
					// single and double.
					IGPFieldDomain dataFilter = new GPFieldDomainClass();
					dataFilter.AddType(esriFieldType.esriFieldTypeSmallInteger);
					dataFilter.AddType(esriFieldType.esriFieldTypeInteger);
					dataFilter.AddType(esriFieldType.esriFieldTypeSingle);
					dataFilter.AddType(esriFieldType.esriFieldTypeDouble);
					// Numeric field in the input layer with threshold information
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFieldParam(IN_RADIUS_FIELD_NAME,
						RMW.GetStr("IDS_GP_P_FIELD_CONTAINING_THRESHOLD", this), IN_FEATURE_LAYER, dataFilter));

					// The output feature from the geoprocessor.
					m_paramsSupport.AddParameter(m_paramsSupport.CreateOutputFCParam("OutputFeatureClass", RMW.GetStr("IDS_OUTPUT_FC", this)), 
					new string[] { IN_FEATURE_LAYER });
					// Should we create a donut effect?
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam(IN_DONUT, RMW.GetStr("IDS_GP_P_CREATE_DONUT", this), false));
			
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
		/// Runs the generic validation first, then tool-specific checks; changedDependency collects
		/// whether any test altered a parameter and is passed into later tests.
		/// </summary>
		public override IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
		{
			try
			{
				m_paramsSupport.Validate(paramvalues, updateValues, envMgr);

				bool changedDependency = false;
				bool changedPresetInOut = false;

				// Check for an invalid input layer
				m_paramsSupport.TestGeometryType(IN_FEATURE_LAYER, ValidInputParameterType, ref changedDependency);
				if (!changedDependency)
				{
					// The default output path is generated only on an updating pass while the
					// output is still unvalidated, so a path the user already edited is not
					// overwritten.
					if(updateValues && !m_paramsSupport.Name2Parameter("OutputFeatureClass").HasBeenValidated)
					{
						IGPValue inputLayerValue = m_paramsSupport.UnpackGPValue(IN_FEATURE_LAYER, out changedPresetInOut);
						IDETable deTable = m_ipGPUtilities.DecodeDETable(inputLayerValue);

						// generate path for output based on params (IN_FEATURE_LAYER)
						m_paramsSupport.GenerateDefaultOutputPath(IN_FEATURE_LAYER, "OutputFeatureClass", "");
						m_paramsSupport.PopulateOutputDataElement(deTable, "OutputFeatureClass");
					}
				}

				// Check for sites filter parameters.
				changedDependency |= m_paramsSupport.TestSitesFilterParams(changedDependency);

				// Validate required field name based on threshold layer saving it to 
				// determine repeat validations in the same call.
				if(!m_paramsSupport.Name2Parameter(IN_THRESHOLD_POP_FIELD).HasBeenValidated || !updateValues)
				{
					// Stored in a field because InitFunction later depends on it.
					m_thFeatureClass = m_paramsSupport.DecodeFeatureClass(IN_THRESHOLD_FEATURE_LAYER);
					m_isBDS = Utilities.IsFeatureClassBDS(m_thFeatureClass);

					// For BDS layers the field parameter holds a summarization name rather than a
					// column, so it is checked against the BDS instead of as a required field.
					if(m_isBDS)
					{
						m_paramsSupport.TestInputBDSLayerParameter(IN_THRESHOLD_FEATURE_LAYER, ref changedDependency, this.m_checkDerived);
						m_paramsSupport.SetGoodParameter(IN_THRESHOLD_POP_FIELD);
						m_paramsSupport.TestBDSFieldParameter(IN_THRESHOLD_POP_FIELD, ref changedDependency);
					}
					else
					{
						// Non-BDS threshold layers must be points or polygons, and the field must
						// be filled in.
						m_paramsSupport.TestGeometryType(IN_THRESHOLD_FEATURE_LAYER, m_thGeomType, ref changedDependency);
						m_paramsSupport.TestRequiredParameter(IN_THRESHOLD_POP_FIELD, ref changedDependency);
					}
					
					if(!m_paramsSupport.IsParameterBad(IN_THRESHOLD_POP_FIELD) && m_isBDS)
					{
						string summarizationName = m_paramsSupport.GetStringValue(IN_THRESHOLD_POP_FIELD);

						// Any summarization whose type is not exactly "SUM" only gets warning
						// 80257; it stays usable.
						if(summarizationName != null && summarizationName != "")
						{
							// Kept in m_bdsReader so InitFunction can resolve the same
							// summarization.
							m_bdsReader = Utilities.GetBDSReader(m_thFeatureClass);
							IBDSSummarizations summarizations = m_bdsReader.Summarizations;
							int sumToFind = summarizations.FindSummarization(summarizationName);
							IBDSSummarization foundSummarization = summarizations.GetSum(sumToFind);
							string summaryType = foundSummarization.SummaryType;

							if(summaryType != "SUM")
							{
								m_paramsSupport.SetWarningParameter(IN_THRESHOLD_POP_FIELD, 80257);
							}
						}
						else
						{
							m_paramsSupport.TestEmptiness(IN_THRESHOLD_POP_FIELD, ref changedDependency);
						}
					}
				}
		
				// Parse the user given layer path to set default workspace path
				IGPValue outputFC = m_paramsSupport.UnpackGPValue("OutputFeatureClass");
				// Splits the output path into workspace type, workspace path, class name and layer
				// path, which the inherited output creation uses.
				GPFunctionUtilities.ParseOutputDEFeatureClass(outputFC, m_paramsSupport.EnvManager,
					ref m_wsType, ref m_workspacePath, ref m_FCName, ref m_layerPath);
			}
			catch(Exception ex)
			{
				MsgUtilities.ShowErrorDlg(ex);
			}

			// If an exception was shown, the messages reflect only the checks completed before it.
			return m_paramsSupport.ParamMessages;
		}

		/// <summary>
		/// Decodes parameters, prepares the ring builder, site filter and output, and sets the
		/// progress range. A CancelException passes through unchanged; any other error is wrapped
		/// as 80004 with the tool's display name.
		/// </summary>
		protected override bool InitFunction(IGPMessages messages)
		{
			try
			{
				IBA9PropertySet props = BAPropertiesUtilities.GetBAGlobalProperties() as IBA9PropertySet;
				// Store attributes are attached unless the global property is exactly "false"; a
				// missing property gives null, which also means true.
				m_attachStoreAttributes = (props.GetProperty("AttachStoreAttributesToTradeAreas") as string != "false");

				ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_MSG_INITIALIZING", this));

				m_inFeatureClass = m_paramsSupport.DecodeFeatureClass(IN_FEATURE_LAYER);
				m_thFeatureLayer = m_paramsSupport.DecodeFeatureLayer(IN_THRESHOLD_FEATURE_LAYER);
				m_thPopulationField = m_paramsSupport.GetStringValue(IN_THRESHOLD_POP_FIELD);

				m_pTR = new ThresholdRingsClass();

				// This branch reads m_bdsReader from Validate, so it needs that earlier call to
				// have seen a non-empty summarization.
				if(Utilities.IsFeatureClassBDS(m_thFeatureClass))
				{
					IBDSSummarizations summarizations = m_bdsReader.Summarizations;

					int sumToUse = summarizations.FindSummarization(m_thPopulationField);
					IBDSSummarization actualSummarization = summarizations.GetSum(sumToUse);
					// The user's entry is swapped for the summarization's Name, which is what the
					// ring builder then receives.
					m_thPopulationField = actualSummarization.Name;

					// A one-field schema naming the summarization, used to initialise the
					// demographic data source over the threshold class.
					IFieldEdit field = new FieldClass();
					field.Name = m_thPopulationField;
					IFieldsEdit fields = new FieldsClass();
					fields.AddField(field);
					m_demoCalcDS = new BADemoCalcDataSourceClass();
					m_demoCalcDS.Init(DatasetUtilities.CurrentDataset, DatasetUtilities.GetBADataQuery(), fields, m_thFeatureClass);

					bool isSum = (actualSummarization.SummaryType == "SUM");
				}

				// The SA method builds a geometry filter from the environment; any other method
				// uses an unrestricted query filter.
				if(this.PointsSelectionMethod == PointsSelectionMethodEnum.SA)
				{
					m_spatialFilter = Utilities.CreateSAGeometryFilter(m_inFeatureClass, m_paramsSupport.EnvManager);
				}
				else
				{
					m_spatialFilter = new QueryFilterClass();
				}

				IDataElement outDataElement = m_paramsSupport.UnpackDataElement("OutputFeatureClass");

				// Any existing output is deleted before the new class is created.
				base.DeleteOutput(outDataElement);

				m_inIDFldOfPoint =  m_paramsSupport.GetField(IN_ID_FIELD_NAME).Name;

				// The cursor is opened only to probe for a first feature and is released at once;
				// an empty input raises 80021.
				IFeatureCursor featureCursor = m_paramsSupport.GetSearchFeatureCursor(m_spatialFilter,
					m_paramsSupport.UnpackGPValue(IN_FEATURE_LAYER), m_inIDFldOfPoint);
				IFeature feature = featureCursor.NextFeature();
				if (Marshal.IsComObject(featureCursor)) Marshal.ReleaseComObject(featureCursor);

				if(feature == null)
					throw new BAGPUserInfoException(80021);
			
				m_inFieldNameForDataDrivenRings = m_paramsSupport.GetField(
					IN_RADIUS_FIELD_NAME).Name;

				m_donut = m_paramsSupport.GetBoolValue(IN_DONUT);

				int iFeatureCount = CalculateStores();
				// One progress step per ring per store, e.g. 3 radii for 10 stores gives 30 steps.
				ProgressorUtilities.SetRange(m_trackCancel, 0, m_radiiColl.Count * iFeatureCount, 1);

				IFeatureClass newFeatureClass = CreateOutputFeatureClass(m_inFeatureClass);
			
				if (newFeatureClass == null)
				{
					MessageManager.AddMessage(esriGPMessageType.esriGPMessageTypeError, 80012, messages);
				}
			
				m_outFeatureLayer = CreateOutputFeatureLayer(newFeatureClass);
			}
			catch(CancelException)
			{
				throw;
			}
			catch(Exception e)
			{
				throw new BAGPException(80004, e, DisplayName);
			}

			return true;
		}

		protected override void ExecuteFunction(IGPMessages messages)
		{
			// All ring building runs in the base class, which calls back into the overrides below.
			base.ExecuteFunction(messages);
		}

		protected override void CleanUpFunction()
		{
			// The ring builder is released before base cleanup, and the data source reference is
			// dropped.
			if(m_pTR != null)
			{
				if (Marshal.IsComObject(m_pTR)) Marshal.ReleaseComObject(m_pTR);
				m_pTR = null;
			}

			m_demoCalcDS = null;

			base.CleanUpFunction();
		}

		/// <summary>
		/// An empty site point still yields a row, with an empty polygon. Any ring failure other
		/// than cancellation becomes 80268. Each shape is projected to m_spatialRef before the
		/// buffer is inserted.
		/// </summary>
		protected override void BuildSingleOverlappingRing(IFeature feature,
			IPoint centralPoint, double radius, int circleIndex)
		{
			IPolygon pPoly;
			
			if(!centralPoint.IsEmpty)
			{
				try
				{
					pPoly = CreateThresholdRing(centralPoint, radius);
				}
				catch(CancelException)
				{
					throw;
				}
				catch
				{
					throw new BAGPUserInfoException(80268);
				}
			}
			else
			{
				pPoly = new PolygonClass();
			}

			pPoly.Project(m_spatialRef);
			SetFeatureBufferValues(feature, circleIndex, radius, pPoly);
			m_outFeatureCursor.InsertFeature(m_outFeatureBuffer);
		}

		protected IPolygon CreateThresholdRing(IPoint centralPoint, double radius)
		{
			// Checks for cancellation before each ring, so a cancel arrives as a CancelException,
			// which the caller rethrows.
			ProgressorUtilities.TrackCancel(m_trackCancel);

			return m_pTR.CreateThresholdRing(centralPoint, radius,
				m_thFeatureLayer, ref m_thPopulationField);
		}

		/// <summary>
		/// Counts the sites to be processed, for the progress range only. With "Selected_Sites",
		/// the layer's selection count is used, e.g. 4 selected gives 4. When nothing is selected
		/// it falls back to counting through the spatial filter.
		/// </summary>
		protected int CalculateStores()
		{
			IFeatureLayer featureLayer;
			IFeatureClass featureClass;
			IQueryFilter queryFilter;
			IGPFieldInfo fieldMap;

			IGPValue gpLayer = m_paramsSupport.UnpackGPValue(IN_FEATURE_LAYER);
			m_paramsSupport.DecodeFeatureLayerWithMapping(gpLayer,
				out featureLayer, out featureClass, out queryFilter, out fieldMap);

			// NOTE:  Cannot update the definition query of the container feature layer since the underlying
			// layer in question could ALSO be referenced by a separate Thematic Search Layer in the same QueryLayer.  
			// Since definition queries are defined in the underlying layer as these Thematic Search Layers get turned on,
			// using the container feature layer to update the definition query in this function would update the definition
			// query of the underlying layer FOR ALL Thematic Search Layers referencing that underlying layer next time
			// the layer gets turned on.
			
			IGeoFeatureLayer geoFeatureLayer = featureLayer as IGeoFeatureLayer;
			IDisplayTable displayTable = featureLayer as IDisplayTable;
			
			if(m_paramsSupport.GetStringValue("All_Or_Single_Or_Selected") == "Selected_Sites")
			{
				int iCount = displayTable.DisplaySelectionSet.Count;
		
				if (iCount == 0) // no explicit selection...
				{
					iCount = DBUtilities.FeatureCount(geoFeatureLayer, m_spatialFilter);
				}

				return iCount;
			}
			else
			{
				return DBUtilities.FeatureCount(geoFeatureLayer, m_spatialFilter);
			}
		}

		/// <summary>
		/// Copies string, short, integer and OID values into output fields that m_fieldMap maps by
		/// original name. Unmapped fields (index -1) and other types are skipped. An exception on
		/// any field ends the loop, so later fields are not copied.
		/// </summary>
		private void AddStoreAttributes(IFeature feature, bool attachStoreAtr)
		{
			if(attachStoreAtr)
			{
				try
				{
					int fieldCount = feature.Fields.FieldCount;
					for(int i = 0; i < fieldCount; i++)
					{
						IField field = feature.Fields.get_Field(i);
						int outputFieldIndex = m_fieldMap.OrigName2FixedIndex(field.Name);
				
						if(outputFieldIndex > - 1)
						{
							object val = feature.get_Value(i);

							switch(field.Type)
							{
								case esriFieldType.esriFieldTypeString:
								{
									System.String str = (System.String)val;
									m_outFeatureBuffer.set_Value(outputFieldIndex, str);
									break;
								}
								case esriFieldType.esriFieldTypeSmallInteger:
								{
									System.Int16 it16 = (System.Int16)val;
									m_outFeatureBuffer.set_Value(outputFieldIndex, it16);
									break;
								}
								case esriFieldType.esriFieldTypeInteger:
								case esriFieldType.esriFieldTypeOID:
								{
									System.Int32 it32 = (System.Int32)val;
									m_outFeatureBuffer.set_Value(outputFieldIndex, it32);
									break;
								}
							}
						}
					}
				}
				catch
				{
					//do nothing
				}
			}
		}

		/// <summary>
		/// Fills one output row: store attributes, shape, ring number, radius, a range description,
		/// an area ID, then the transferred attributes.
		/// </summary>
		protected override void SetFeatureBufferValues(IFeature feature,
			int circleIndex, double radius, IPolygon pPoly)
		{
			AddStoreAttributes(feature, m_attachStoreAttributes);
			m_outFeatureBuffer.Shape = pPoly;
			// Ring numbers are 1-based: circleIndex 0 is stored as 1.
			m_outFeatureBuffer.set_Value(m_nRingFld, circleIndex + 1);
			m_outFeatureBuffer.set_Value(m_nRingDefnFld, radius);

			// For donuts, we'll set the From-To value as between rings.  On non-donuts, 
			// we're just defining the all-encompassing radii.
			if(m_donut)
			{
				// A donut ring spans the previous radius to its own, e.g. radii 1 and 3 give "0-1"
				// and then "1-3". Descriptions are cut to 100 characters.
				if (circleIndex > 0)
				{
					String sDonutRadius = m_radiiColl[circleIndex - 1].ToString() + "-" + radius.ToString();
					m_outFeatureBuffer.set_Value(m_nAreaDescFld, GpFunctions.GPSimpleRing.FitStringInFieldLength(sDonutRadius, 100));
				}
				else
				{
					String sDonutRadius = "0-" + radius.ToString();
					m_outFeatureBuffer.set_Value(m_nAreaDescFld, GpFunctions.GPSimpleRing.FitStringInFieldLength(sDonutRadius, 100));
				}
			}
			else
			{
				// Without donuts every ring is described from zero, e.g. "0-3".
				String sRadius = "0-" + radius.ToString();
				m_outFeatureBuffer.set_Value(m_nAreaDescFld, GpFunctions.GPSimpleRing.FitStringInFieldLength(sRadius, 100));
			}

			// Written only when the output has an area ID field.
			if(m_nAreaIDFld != -1)
			{
				string storeID = "";
				// Uses STORE_ID when attributes are attached and the field exists. Otherwise it
				// uses the numeric ID plus one, which requires that value to be an Int32.
				int orgStoreIDIdx = feature.Fields.FindField("STORE_ID");

				if(m_attachStoreAttributes && orgStoreIDIdx > -1)
				{
					storeID = feature.get_Value(orgStoreIDIdx).ToString();
				}
				else
				{
					int ID = (Int32)feature.get_Value(m_inNumIDFldOfPoint);
					storeID = (ID+1).ToString();
				}

				// The ring number is appended, e.g. store "A12" at circleIndex 1 gives "A12_2",
				// cut to 20 characters.
				storeID = storeID + "_" + (circleIndex+1);
				m_outFeatureBuffer.set_Value(m_nAreaIDFld, GpFunctions.GPSimpleRing.FitStringInFieldLength(storeID, 20));
			}
			TransferFeatureAttributes(feature, m_outFeatureBuffer);
		}
	}
}
