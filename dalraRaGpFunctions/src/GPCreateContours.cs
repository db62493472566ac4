using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Location;

using dalraRa.Common;
using dalraRa.FunctionFactory;


namespace dalraRa.GpFunctions
{
	/// <summary>
	/// Create contour/donut theme for a feature class with variable contour
	/// values based on one of it fields. The output contours are given the same distance ranking
	/// values as the source contour points values.
	/// </summary>
	/// <remarks>
	/// Input parameters to this contstructor:
	///   input features layer
	///   contour/distance ranking field (0, 5, 10, 15)
	///   use selected features only
	///   contour (ranking) values (comma separated list)
	///   output feature class
	///   donut (checkbox)
	///
	/// This tool is accessible under the name Dissolve by attribute range.
	/// </remarks>
	[Guid("19474446-54B2-400e-AAC7-841360A5B2BD")][ProgId("dalraRa.Modeling.GPCreateContours")]
	public class GPCreateContours : BaseGPFunction
	{
		public const String IN_FEATURE_LAYER = "InputFeatureLayer";
		public const String IN_FIELD_CONTOUR = "IDField";
		public const String IN_DONUT = "Donut";
		public const String SELECTED_FEATURES_ONLY = "SelectedFeaturesOnly";
		public const String CONTOURS_VALUES = "ContoursValues";

		private FeatureLayerWrap m_inFeatureLayer;

		private String m_inContourField;
		private Boolean m_ContoursForSelectedFeaturesOnly;
		private ArrayList m_ContourValues = null;
		private Boolean m_CreateDonutContours;

		// fields needed while execution of even single contour creation.
		// done as fields to avoid recreation of fields in various functions
		private IFeatureCursor m_outputFeatureCursor = null;
		private IFeatureBuffer m_outputBuffer = null;


		private GPFieldParamHelper m_gpContourFieldDomainUpdater;

		private readonly String ERR_SALES_FIELD = RMW.GetStr("IDS_SPECIFY_THE_SALES", typeof(GPCreateContours));

		public GPCreateContours()
		{
			m_name = "DissolveByAttributeRange";
			m_displayName = RMW.GetStr("IDS_DISSOLVE_BY_ATTRIBUTE", this);
			m_category = "Trade Areas";
			m_description = RMW.GetStr("IDS_DISSOLVE_BY_ATTRIBUTE", this);
			m_funcFactory = FunctionFactoryClass.Instance;
			m_metadataFile = "DissolveByAttributeRange_ba.xml";
			m_helpContext = 15090014;
		}

		public override IArray ParameterInfo
		{
			get
			{
				try
				{
					m_paramsSupport.Clear();
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam(IN_FEATURE_LAYER, RMW.GetStr("IDS_LAYER_CONTAINING", this)));

					IGPFieldDomain gpFieldDomainNumeric = new GPFieldDomainClass();
					gpFieldDomainNumeric.AddType(esriFieldType.esriFieldTypeSmallInteger);
					gpFieldDomainNumeric.AddType(esriFieldType.esriFieldTypeInteger);
					gpFieldDomainNumeric.AddType(esriFieldType.esriFieldTypeSingle);
					gpFieldDomainNumeric.AddType(esriFieldType.esriFieldTypeDouble);

					IGPParameterEdit inFieldParam = m_paramsSupport.CreateInputFieldParam(IN_FIELD_CONTOUR, RMW.GetStr("IDS_DISSOLVE", this), IN_FEATURE_LAYER, gpFieldDomainNumeric);
					m_paramsSupport.AddParameter(inFieldParam);

					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam(SELECTED_FEATURES_ONLY, RMW.GetStr("IDS_USE_SELECTED_FEATURES", this), false), IN_FEATURE_LAYER);
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputMultiValueParam(CONTOURS_VALUES, RMW.GetStr("IDS_ENTER_VALUE_FOR_EACH", this), new GPDoubleTypeClass()));
					m_paramsSupport.AddParameter(m_paramsSupport.CreateOutputFCParam("OutputFeatureClass", RMW.GetStr("IDS_OUTPUT_FEATURE", this)), IN_FEATURE_LAYER);
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam(IN_DONUT, RMW.GetStr("IDS_CREATE", this), false));

					m_paramsSupport.RearrangeParameters();
				}
				catch (Exception e)
				{
					MsgUtilities.ShowErrorDlg(e);
				}

				return m_paramsSupport.Parameters;
			}
		}


		public override IGPMessages Validate(IArray paramvalues,
			Boolean updateValues, IGPEnvironmentManager envMgr)
		{
			using (var wait = new WaitCursor())
			{
				try
				{
					if (m_gpContourFieldDomainUpdater == null) {
						m_gpContourFieldDomainUpdater = new GPFieldParamHelper(paramvalues, m_paramsSupport, GPCreateContours.IN_FEATURE_LAYER, GPCreateContours.IN_FIELD_CONTOUR);
					}
					m_gpContourFieldDomainUpdater.UpdateDomainIfNeeded(paramvalues, updateValues);

					base.Validate(paramvalues, updateValues, envMgr);

					Boolean result = false;

					if (! m_gpContourFieldDomainUpdater.ValidateFieldParamValue())
					{
						result = true;
					}

					if ((! m_paramsSupport.Name2Parameter(IN_FEATURE_LAYER).HasBeenValidated) || (! updateValues))
					{
						m_paramsSupport.TestGeometryType(IN_FEATURE_LAYER, new esriGeometryType[] { esriGeometryType.esriGeometryPolygon }, ref result);
						m_inFeatureLayer = new FeatureLayerWrap(m_paramsSupport.DecodeFeatureLayer(GPCreateContours.IN_FEATURE_LAYER));
					}

					if (!result)
					{
						if (updateValues)
						{
							if (! m_paramsSupport.Name2Parameter("OutputFeatureClass").HasBeenValidated)
							{
								IGPValue gpValue = m_paramsSupport.UnpackGPValue(IN_FEATURE_LAYER);
								IDETable deLayer = m_ipGPUtilities.DecodeDETable(gpValue);
								m_paramsSupport.GenerateDefaultOutputPath(IN_FEATURE_LAYER, "OutputFeatureClass");
								m_paramsSupport.PopulateOutputDataElement(deLayer, "OutputFeatureClass");
							}
						}
					}

					m_paramsSupport.TestUseSelectedOnlyParameter(SELECTED_FEATURES_ONLY, updateValues, ref result);

					IGPValue gpValue1 = m_paramsSupport.UnpackGPValue("OutputFeatureClass");
					GPFunctionUtilities.ParseOutputDEFeatureClass(gpValue1, m_paramsSupport.EnvManager, ref m_wsType, ref m_workspacePath, ref m_FCName, ref m_layerPath);

				} catch (Exception e)
				{
					MsgUtilities.ShowErrorDlg(e);
				}
			}
			return m_paramsSupport.ParamMessages;
		}



		protected override void ExecuteFunction(IGPMessages messages)
		{
			base.ExecuteFunction(messages);

			m_inFeatureLayer = new FeatureLayerWrap(m_paramsSupport.DecodeFeatureLayer(IN_FEATURE_LAYER));
			m_inContourField = m_paramsSupport.GetField(IN_FIELD_CONTOUR).Name;
			m_ContoursForSelectedFeaturesOnly = m_paramsSupport.GetBoolValue(SELECTED_FEATURES_ONLY);
			m_ContourValues = m_paramsSupport.GetMultiValuesList(CONTOURS_VALUES);
			m_CreateDonutContours = m_paramsSupport.GetBoolValue(IN_DONUT);

			ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_INITIALIZING", this));

			//create the empty output feature class
			IFeatureClass outFC = CreateOutputFeatureClass();
			int outFC_IDField = outFC.FindField("ID");
			int outFC_RadiusField = outFC.FindField("Radius");
			if (outFC_IDField == -1)
			{
				throw new BAException("`Trade Area ID` field have not been created in output feature class");
			}
			if (outFC_RadiusField == -1)
			{
				throw new BAException("`Radius` field have not been created in output feature class");
			}

			// used to put created features into the output feature class. Class instance
			// is created once which is later used multiple times
			m_outputFeatureCursor = outFC.Insert(false);
			// feature buffer is used to define values for each out contour field (TradeAreaID, Radius)
			m_outputBuffer = outFC.CreateFeatureBuffer();

			// this filter is used to get features from the input source:
			//    - search for features which matches the current contour condition
			//    - prefetch contour field (required for double filtering)
			IQueryFilter qf = Utilities.CreateSAGeometryFilter(m_inFeatureLayer.DisplayFC, m_paramsSupport.EnvManager);
			qf.SubFields = m_inContourField + "," + m_inFeatureLayer.ShapeFieldName + "," + m_inFeatureLayer.OIDFieldName;

			// Creating donut contours
			if (m_CreateDonutContours)
			{
				//if donut contours selected then insert zero into contour list to take
				// donut contour condition into account
				m_ContourValues.Insert(0, 0);
			}

			// In donut mode the list has gained a leading 0 and yields one ring per adjacent pair,
			// so the step count is one less than the list size; e.g. values 5,10,15 become
			// 0,5,10,15 and give three steps.
			ProgressorUtilities.SetRange(m_trackCancel, 0, (!m_CreateDonutContours ? m_ContourValues.Count : m_ContourValues.Count - 1), 1);
			ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_WORKING", this));
			// this calculation is resulted from previous logic in execute function in following background loop
			// loop should go to 0 (not -1 for composite index ranges) 
			int i = (!m_CreateDonutContours ? m_ContourValues.Count - 1 : m_ContourValues.Count - 2);
			while (i >= 0)
			{
				// filter definition `WhereClause` based on the fact that the input dataset may
				// be a summarized data (by `SUM` or `STDDEV` summarizing rules) so `bdsGISWhereClause`
				// (magic word for BDSAccess extension) if used for summarized data.
				// if input dataset is locate data `WhereClause=""` for this is blank
				FiltersForSummarizations bdsFilters = new FiltersForSummarizations();
				Boolean sumRefIsShb;
				sumRefIsShb = m_inFeatureLayer.IsBDS && m_inFeatureLayer.IsSummarization(m_inContourField);
				if (!m_CreateDonutContours)
				{
					if (sumRefIsShb)
					{
						// The lambda reads i when the filter is applied, not when it is added; it
						// relies on the filter being used within this same iteration, before i is
						// decremented.
						bdsFilters.Add(m_inContourField, v => (v >= 0 && v <= Convert.ToDouble(m_ContourValues[i])));
					}
					else
					{
						// Nested mode: every area starts at 0, so larger areas contain the smaller
						// ones; values below 0 are never included.
						qf.WhereClause = String.Format("{0} >= {1} AND {0} <= {2}", m_inContourField, 0,
							ConvertToQueryString(m_ContourValues[i]));
					}
				}
				else
				{
					// Only the innermost ring includes its lower bound, so a feature whose value
					// equals 0 lands in ring 1; outer rings use a strict lower bound so a value
					// sitting on a boundary, e.g. exactly 5, belongs only to the ring ending at 5.
					if (i == 0)
					{
						if (sumRefIsShb)
						{
							bdsFilters.Add(m_inContourField, v => (v >= Convert.ToDouble(m_ContourValues[i])
								&& v <= Convert.ToDouble(m_ContourValues[i + 1])));
						}
						else
						{
							qf.WhereClause = String.Format("{0} >= {1} AND {0} <= {2}", m_inContourField,
								ConvertToQueryString(m_ContourValues[i]),
								ConvertToQueryString(m_ContourValues[i + 1]));
						}
					}
					else
					{
						if (sumRefIsShb)
						{
							bdsFilters.Add(m_inContourField, v => (v > Convert.ToDouble(m_ContourValues[i])
								&& v <= Convert.ToDouble(m_ContourValues[i + 1])));
						}
						else
						{
							qf.WhereClause = String.Format("{0} > {1} AND {0} <= {2}", m_inContourField,
								ConvertToQueryString(m_ContourValues[i]),
								ConvertToQueryString(m_ContourValues[i + 1]));
						}
					}
				}
				// A null filter set tells the cursor wrappers that no in-memory filtering is
				// needed for this pass.
				if (bdsFilters.Count == 0) bdsFilters = null;

				IFeatureSelection inFeatureSelectionLayer = m_inFeatureLayer.FeatureLayer_ as IFeatureSelection;
				FeatureCursorWrap inFeatureCursor;
				// An empty selection falls back to the whole layer rather than producing empty
				// areas, even when the selected-only option is set.
				if (m_ContoursForSelectedFeaturesOnly && (inFeatureSelectionLayer != null)
					&& inFeatureSelectionLayer.SelectionSet != null
					&& inFeatureSelectionLayer.SelectionSet.Count > 0)
				{
					if (sumRefIsShb)
					{
						// Summarized values are filtered in memory, so the selection's IDs are
						// passed unfiltered together with the predicate instead of searching the
						// selection with the where clause.
						inFeatureCursor = new FeatureCursorWrap(inFeatureSelectionLayer.SelectionSet.IDs.AsEnumerable(),
							qf.SubFields, m_inFeatureLayer, bdsFilters);
					}
					else
					{
						ICursor qf_cursor;
						inFeatureSelectionLayer.SelectionSet.Search(qf, true, out qf_cursor);
						inFeatureCursor = new FeatureCursorWrap(new EnumOIDsFromCursor(qf_cursor).AsEnumerable(), qf.SubFields, m_inFeatureLayer);
					}
				}
				else
				{
					if (sumRefIsShb)
					{
						// The clause is cleared on a clone so the shared filter keeps its
						// subfields and spatial part for later passes, while summarized values are
						// checked only by the in-memory predicate.
						IQueryFilter qfClone = (IQueryFilter)((IClone)qf).Clone();
						qfClone.WhereClause = "";
						inFeatureCursor =  m_inFeatureLayer.SearchDisplayFC(qfClone, bdsFilters);
					}
					else
					{
						inFeatureCursor =  m_inFeatureLayer.SearchDisplayFC(qf, null);
					}
				}

				// The buffer is reused for every insert, so ID and Radius must be set before each
				// union; ID is 1-based, e.g. i = 0 gives ID 1.
				m_outputBuffer.set_Value(outFC_IDField, (i + 1));
				// In donut mode the Radius is the ring's upper bound, skipping the inserted
				// leading 0, so it equals the value the user entered.
				m_outputBuffer.set_Value(outFC_RadiusField, m_ContourValues[i + (m_CreateDonutContours ? 1 : 0)]);

				UnionFeatures(inFeatureCursor);

				ProgressorUtilities.DoStep(m_trackCancel);
				ProgressorUtilities.CheckCancel(m_trackCancel);
				i--;
			}
			// The inserted 0 is removed so the list again holds only the user's values after the
			// loop.
			if (m_CreateDonutContours)
			{
				m_ContourValues.RemoveAt(0);
			}

			try
			{
				ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_CREATING_RENDERER_AND", this));
				IFeatureLayer outFeatureLayer = null;
				outFeatureLayer = CreateOutputFeatureLayer(outFC);
				IGeoFeatureLayer outGeoFeatureLayer = outFeatureLayer as IGeoFeatureLayer;
				RendererUtilities.CreateSymbolsContours(outGeoFeatureLayer, m_CreateDonutContours);
				m_renderer = outGeoFeatureLayer.Renderer;
				// The layer takes the name of the folder that holds the layer file, not the
				// feature class name.
				outFeatureLayer.Name = Path.GetFileName(Path.GetDirectoryName(m_layerPath));

				if (!DBUtilities.SaveLayerFile(outFeatureLayer, m_layerPath))
					throw new BAGPException(80007);
			}
			catch (Exception e)
			{
				// Renderer or layer-file failures are reported as a tool error and end execution
				// early; the output feature class has already been written by then.
				GPFunctionUtilities.AddError(messages, 80005, e);
				return;
			}

			if (Marshal.IsComObject(outFC)) Marshal.ReleaseComObject(outFC);
		}


		protected override void CleanUpFunction()
		{
			base.CleanUpFunction();
			m_inFeatureLayer = null;
			m_inContourField = null;
			// Reset to an empty list rather than null, so later code that reads the list does not
			// meet null before the next run sets it.
			m_ContourValues = new ArrayList();
			m_ContoursForSelectedFeaturesOnly = false;
			m_CreateDonutContours = false;
			if (m_outputFeatureCursor != null)
			{
				if (Marshal.IsComObject(m_outputFeatureCursor)) Marshal.ReleaseComObject(m_outputFeatureCursor);
				m_outputFeatureCursor = null;
			}
			m_outputBuffer = null;
		}

		/// <summary>
		/// Unions every feature from the cursor into one polygon and inserts it with the attribute
		/// values already held in the shared buffer. An empty cursor still inserts a feature, with
		/// an empty polygon.
		/// </summary>
		private void UnionFeatures(FeatureCursorWrap cursor)
		{
			// to calculate a union of geometries we are going to use `constructUnion` method of 
			// topological operator. This requires to combine many geometries into single enumerable
			// list and put this to a method. Input feature list (soruce trade areas) may have too many
			// polygonal parts so `GeometryBag` class instance is used
			GeometryBagClass geometryBag = new GeometryBagClass();
			IGeometry geometryUnioned = new PolygonClass();

			FeatureWrap currentFeature = null;
			while ((currentFeature = cursor.NextFeature()) != null)
			{
				try
				{
					IGeometry geometry = currentFeature.ShapeCopy;
					// The result takes the spatial reference of the first readable feature; later
					// features are assumed to share it.
					if (geometryUnioned.SpatialReference == null)
					{
						geometryUnioned.SpatialReference = geometry.SpatialReference;
					}
					ITopologicalOperator2 topoOp = (ITopologicalOperator2)geometry;
					topoOp.IsKnownSimple = false;
					// Each shape is simplified first so self-intersecting or badly oriented input
					// does not spoil the union.
					topoOp.Simplify();
					object before = Type.Missing;
					object after = Type.Missing;
					geometryBag.AddGeometry((IGeometry)topoOp, ref after, ref before);
				}
				catch (Exception e)
				{
					// A feature whose shape cannot be read or simplified is logged and left out of
					// the area instead of failing the whole run.
					Logger.Trace(e.ToString());
					continue;
				}
			}

			ITopologicalOperator2 geometryUnioned_topoOp = (ITopologicalOperator2)geometryUnioned;
			geometryUnioned_topoOp.IsKnownSimple = false;
			// The empty target is simplified before the union and the result again afterwards, so
			// the stored shape is topologically simple.
			geometryUnioned_topoOp.Simplify();
			geometryUnioned_topoOp.ConstructUnion(geometryBag);
			geometryUnioned_topoOp.IsKnownSimple = false;
			geometryUnioned_topoOp.Simplify();

			// now generate a new feature
			m_outputBuffer.Shape = geometryUnioned;

			// create a feature in output feature class (most accurate attribute mapping apply here)
			m_outputFeatureCursor.InsertFeature(m_outputBuffer);
		}


		/// <summary>
		/// Build the fields of the Output Feature Class 
		/// </summary>
		/// <returns></returns>
		protected override IFields GetOutputFields()
		{
			IFields outFields = new FieldsClass();
			IFieldsEdit outFieldsEdit = (IFieldsEdit)outFields;

			// Without a decoded input layer no shape field can be copied, so an empty field set is
			// returned.
			if (m_inFeatureLayer == null || m_inFeatureLayer.FeatureLayer_ == null)
			{
				return outFields;
			}
			// Shape field definition
			int inFeatureLayer_ShapeFieldIndex = m_inFeatureLayer.FindField(m_inFeatureLayer.ShapeFieldName);
			IField inFeatureLayer_ShapeField = m_inFeatureLayer.GetField(inFeatureLayer_ShapeFieldIndex, true);
			// The shape field is cloned from the input so the output keeps its geometry type and
			// spatial reference.
			outFieldsEdit.AddField( (IField)Utilities.Clone(inFeatureLayer_ShapeField) );

			IFieldEdit outField = null;
			outField = new FieldClass();
			outField.Type_2 = esriFieldType.esriFieldTypeOID;
			outField.Name_2 = "OID";
			outField.AliasName_2 = "Object ID";
			outField.IsNullable_2 = false;
			outFieldsEdit.AddField(outField);

			outField = new FieldClass();
			outField.Type_2 = esriFieldType.esriFieldTypeInteger;
			// Execution looks up the ID and Radius fields by these names and throws if either is
			// missing, so renaming them here breaks execution.
			outField.Name_2 = "ID";
			outField.AliasName_2 = "Trade Area ID";
			outField.IsNullable_2 = false;
			outFieldsEdit.AddField(outField);

			outField = new FieldClass();
			outField.Type_2 = esriFieldType.esriFieldTypeDouble;
			outField.Name_2 = "Radius";
			outField.AliasName_2 = "Radius";
			outField.IsNullable_2 = false;
			outFieldsEdit.AddField(outField);

			return outFields;
		}


		/// <summary>
		/// Generate a new Output Feature Layer based on the output feature class.
		/// </summary>
		/// <returns></returns>
		private IFeatureLayer CreateOutputFeatureLayer(IFeatureClass outFeatureClass)
		{
			IFeatureLayer localFeatureLayer = new FeatureLayerClass();
			localFeatureLayer.FeatureClass = outFeatureClass;
			return localFeatureLayer;
		}

		/// <summary>
		/// The value's ToString follows the current culture, which may use a comma as decimal
		/// separator; SQL needs a dot, e.g. "2,5" becomes "2.5".
		/// </summary>
		private string ConvertToQueryString(object obj)
		{
			// need to replace "," to "."
			return obj.ToString().Replace(",", ".");
		}
	}
}// end namespace
