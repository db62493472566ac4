namespace dalraRa.GpFunctions
{
	using System;
	using System.Runtime.InteropServices;
	using ESRI.ArcGIS.Geoprocessor;
	using ESRI.ArcGIS.Geoprocessing;
	using ESRI.ArcGIS.Geodatabase;
	using ESRI.ArcGIS.esriSystem;
	using ESRI.ArcGIS.Carto;
	using ESRI.ArcGIS.DataSourcesFile;
	using ESRI.ArcGIS.Geometry;
	using ESRI.ArcGIS.DataSourcesGDB;
	using System.Linq;

	using dalraRa.Common;

	/// <summary> 
	///	This geoprocessing function performs the following:
	///
	///  Thematic Mapping/Symbolize by Dot Density
	///
	///	<para>This class is decorated with Guid and Progid attributes so it can
	///	be registered on the machine as COM component for arcToolbox integration.
	/// </para>
	/// </summary>	
	[Guid("5DD9E03A-6E98-436e-8569-CEA03D82D8AA")]
	[ProgId("dalraRa.BA9ThematicMapping.GPThematicMappingPolygonDotDensity")]
	public class GPThematicMappingPolygonDotDensity : BaseGPFunction, IGPToolBackground
	{
		private readonly string CATEGORY = "";
		private readonly string DESCRIPTION = "";
		private readonly string DISPLAY_NAME = "";
		private readonly string dotSizeParameterOverflowError = "";
		private readonly string dotSizeParameterFormatError = "";
		private readonly string fieldParameterNonNumericError = "";
		private readonly string fieldParameterError = "";
		private readonly string layerParameterError = "";
		public const string IN_LAYER = "InputFeatureLayer";
		const int layerParameterErrorCode = 1;
		public const string IN_FIELD = "Field";
		const int fieldParameterErrorCode = 2;
		const int fieldParameterNonNumericErrorCode = 3;
		public const string featuresFilterParameterName = "FeaturesFilterParameterName";
		public const string IN_DOT_SIZE = "DotSizeParameterName";
		/// <summary>
		/// These codes share values with the field codes above; they are only unique within their
		/// own parameter.
		/// </summary>
		const int dotSizeParameterFormatErrorCode = 2;
		const int dotSizeParameterOverflowErrorCode = 3;
		public const string IN_COLOR = "ColorParameterName";

		const int HELP_CONTEXT = 15080004;
		private const string METADATA_FILE = "SymbolizeByDotDensity_ba.xml";
		private const string NAME = "SymbolizeByDotDensity";

		IFeatureLayer m_FeatureLayer;
		string m_FieldName;
		bool m_UseOnlySelectedFeatures;
		int m_ColorARGB;
		double m_DotSize;

		/// <summary>
		/// GPThematicMappingPolygonDotDensity constructor.
		/// Default constructor requried by COM registration.
		/// </summary>
		public GPThematicMappingPolygonDotDensity()
		{
			CATEGORY = RMW.GetStr("IDS_THEMATIC_MAPPING", this);
			DESCRIPTION = RMW.GetStr("IDS_SYMBOLIZE_BY_DOT_DEN", this);
			DISPLAY_NAME = RMW.GetStr("IDS_SYMBOLIZE_BY_DOT_DEN", this);
			dotSizeParameterOverflowError = RMW.GetStr("IDS_THE_SPECIFIED_DOT_SI2", this);
			dotSizeParameterFormatError = RMW.GetStr("IDS_THE_SPECIFIED_DOT_SI", this);
			fieldParameterNonNumericError = RMW.GetStr("IDS_FIELD_IS_NOT_NUMERIC", this);
			fieldParameterError = RMW.GetStr("IDS_THERE_ARE_SOME_ERROR2", this);
			layerParameterError = RMW.GetStr("IDS_THERE_ARE_SOME_ERROR", this);

			m_name = NAME;// SymbolizeByDotDensity
			m_displayName = DISPLAY_NAME;
			m_category = CATEGORY;
			m_description = DESCRIPTION;
			m_funcFactory = FunctionFactory.FunctionFactoryClass.Instance;
			m_metadataFile = METADATA_FILE;
			// Set the help context.
			m_helpContext = HELP_CONTEXT;
		}
		#region Overriden Class Methods

		/// <summary>
		/// Defines the GeoProcessing function's parmaters.
		/// <para>Called by the framework to create a list of paramaters for the function.</para> 
		/// </summary>
		public override ESRI.ArcGIS.esriSystem.IArray ParameterInfo
		{
			get
			{
				try
				{
					// Parameters are rebuilt from scratch on every read, so the list never
					// collects duplicates across repeated calls.
					m_paramsSupport.Clear();
					// Input Feature Layer
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam(IN_LAYER,
						RMW.GetStr("IDS_INPUT_LAYER", this)));

					// Input Field
					IGPFieldDomain ipFldDomain = new GPFieldDomainClass();
					// Only numeric field types are allowed here.
					ipFldDomain.AddType(esriFieldType.esriFieldTypeDouble);
					ipFldDomain.AddType(esriFieldType.esriFieldTypeInteger);
					ipFldDomain.AddType(esriFieldType.esriFieldTypeSingle);
					ipFldDomain.AddType(esriFieldType.esriFieldTypeSmallInteger);

					IGPParameterEdit ipFieldParam = m_paramsSupport.CreateInputFieldParam(IN_FIELD, RMW.GetStr("IDS_FIELD_TO_SYMBOLIZE", this), IN_LAYER, ipFldDomain);
					m_paramsSupport.AddParameter(ipFieldParam);

					m_paramsSupport.AddParameter(
						m_paramsSupport.CreateInputParam(IN_DOT_SIZE, RMW.GetStr("IDS_DOT_SIZE", this), new GPDoubleTypeClass(), "")
						);

					IGPParameterEdit ipColorParam = m_paramsSupport.CreateInputParam(IN_COLOR, RMW.GetStr("IDS_DOT_COLOR", this), new GPLongTypeClass(), "");
					// Assigning the custom colour control can throw when it is not registered; the
					// error is ignored and the colour parameter stays a plain long value.
					try
					{
						ipColorParam.ControlCLSID = m_paramsSupport.CreateUID("dalraRa.Controls.GPControls.GPSelectColorCtrl");
					}
					catch
					{
					}
					m_paramsSupport.AddParameter(ipColorParam);

					// "Use only selected features?" parameter.
					m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam("UseSelectedFeatures",
						RMW.GetStr("IDS_USE_SELECTED_FEATURE", this), false), new string[] { IN_LAYER });
				}
				catch (System.Exception e)
				{
					// Errors are shown to the user and the parameters built so far are still
					// returned, which may be an incomplete list.
					MsgUtilities.ShowErrorDlg(e);
				}
				return m_paramsSupport.Parameters;
			}
		}

		/// <summary>
		/// Validates function parameters.
		/// <para>Called by the framework after the user changes any of the function
		/// parameters.</para>
		/// </summary>
		public override IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
		{
			using (WaitCursor cursor = new WaitCursor())
			{

				try
				{
					base.Validate(paramvalues, updateValues, envMgr);
					bool bParameterValidationErrors = false;
					// Feature Layer
					if (!m_paramsSupport.Name2Parameter(IN_LAYER).HasBeenValidated || !updateValues)
					{
						m_paramsSupport.TestGeometryType(IN_LAYER, new esriGeometryType[] { esriGeometryType.esriGeometryPolygon }, ref bParameterValidationErrors);

						// The input layer must come from the map.
						IFeatureLayer ipFLayer = m_paramsSupport.DecodeFeatureLayer(IN_LAYER);
						if (ipFLayer != null)
						{
							// The layer is looked up by name in the map, so a layer decoded from
							// the parameter but not added to the open map is rejected with message
							// 80269.
							if (m_ipGPUtilities.FindMapLayer(ipFLayer.Name) == null)
							{
								m_paramsSupport.SetBadParameter(IN_LAYER, 80269);
							}
						}
					}
					

					// Use Selected Only flag
					m_paramsSupport.TestUseSelectedOnlyParameter("UseSelectedFeatures", updateValues, ref bParameterValidationErrors);

				}
				catch (System.Exception e)
				{
					// A failure during validation is shown in a dialog rather than raised, and the
					// messages gathered up to that point are still returned.
					MsgUtilities.ShowErrorDlg(e);
				}
			}


			return m_paramsSupport.ParamMessages;
		}

		/// <summary>
		/// Initialize the function - overriden to decode the user inputs.
		/// </summary> 
		protected override bool InitFunction(IGPMessages messages)
		{
			// Decoding the inputs is skipped when the base initialisation fails, and the failure
			// is passed on so execution does not start.
			if (base.InitFunction(messages) == false)
				return false;

			// Find the input layer.
			m_FeatureLayer = m_paramsSupport.DecodeFeatureLayer(IN_LAYER);

			// " Use only selected features" flag.
			m_UseOnlySelectedFeatures = m_paramsSupport.GetBoolValue("UseSelectedFeatures");

			// name of the field to symbolize
			m_FieldName = m_paramsSupport.GetField(IN_FIELD).Name;

			// Dot Color
			m_ColorARGB = m_paramsSupport.GetLongValue(IN_COLOR);
			// Dot Size
			m_DotSize = m_paramsSupport.GetDoubleValue(IN_DOT_SIZE);

			return true;
		}

		/// <summary>
		/// Execute the function - overriden to perform the actual task.
		/// </summary>
		/// <param name="messages"></param>
		protected override void ExecuteFunction(IGPMessages messages)
		{
			base.ExecuteFunction(messages);

			((IGeoFeatureLayer)m_FeatureLayer).Renderer = ThematicMappingUtilities.CreatePolygonDotDensityRenderer(m_FeatureLayer, m_FieldName, m_ColorARGB, m_DotSize);
			((IGeoFeatureLayer)m_FeatureLayer).RendererPropertyPageClassID = RendererUtilities.s_multiDotDensityPropertyPageClassUID;
			// The map document is refreshed only after both renderer properties are set, so the
			// redraw shows the finished symbology.
			ThematicMappingUtilities.RefreshDocument(Utilities.GetMxDocumentObject(Utilities.GetApplicationObject()));
		}

		/// <summary>
		/// Clean up the function - overriden to clean up the progressor.
		/// </summary> 
		protected override void CleanUpFunction()
		{
			// Release the progressor.
			ProgressorUtilities.CompleteProgressor(m_trackCancel);

			// The progressor is completed before base clean-up so it is closed while the tracking
			// object is still available.
			base.CleanUpFunction();
		}

		#endregion //Overriden Methods		

		#region IGPToolBackground Implementation

		/// <summary>
		/// Background execution is always refused because the tool changes the renderer of a layer
		/// in the open map document.
		/// </summary>
		public bool CanRunInBackground
		{
			get
			{
				return false;
			}
			// Requests to change this are ignored, so the value stays false.
			set
			{
				//No implementation
			}
		}//Returns True if the Tool can run in background, false otherwise.



		#endregion IGPToolBackground Implementation
	}  // class GPThematicMappingPolygonDotDensity
} //namespace
