/*
 * Base for store and customer setup geoprocessing tools. It adds optional picture-symbol
 * parameters, validates them and chooses the layer renderer. All three steps share the
 * parameter-name constants. When m_customer is true, which is the default, the picture-symbol
 * parameters are neither added nor read, and the renderer assigns symbols by a link field.
 * CreateRenderer reads the values that AddPictureSymbolParameters registered, so for non-customer
 * tools those parameters must be defined before it runs.
 */
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;

using dalraRa.Common;
using dalraRa.GpFunctions;
using ESRI.ArcGIS.Carto;

namespace dalraRa.GpFunctions
{
	[System.Runtime.InteropServices.ComVisible(false)]
	public abstract class GPCustStoreSetupBase : BaseGPFunction
	{
		public const string IN_USE_PICTURE_SYMBOL = "UsePictureSymbol";
		public const string IN_PICTURE_SYMBOL_SIZE = "PictureSymbolSize";
		public const string IN_IMAGE_FILE_PATH = "ImagePath";
		/// <summary>
		/// Subclasses set this to false to get the picture-symbol parameters and the store
		/// renderer.
		/// </summary>
		protected bool m_customer = true;

		public GPCustStoreSetupBase()
		{}

		protected void AddPictureSymbolParameters()
		{
			if (!m_customer)
			{
				// Use Picture Symbol
				IGPParameterEdit usePSParam = m_paramsSupport.CreateInputBoolParam(
					IN_USE_PICTURE_SYMBOL, 
					RMW.GetStr("IDS_USE_PICTURE_SYMBOL", this),
					false);

				// All three parameters are optional, so the tool runs without them. The symbol
				// size defaults to 32.
				usePSParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;

				m_paramsSupport.AddParameter(usePSParam);

				// Input Image File
				IGPParameterEdit fileParam = m_paramsSupport.CreateInputParam(
					IN_IMAGE_FILE_PATH, 
					RMW.GetStr("IDS_IMAGE_FILE_PATH", this),
					new DEFileTypeClass() as IGPDataType,
					"");


				fileParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;

				m_paramsSupport.AddParameter(fileParam);

				// Symbol size
				IGPParameterEdit symbolSizeParam  = m_paramsSupport.CreateInputParam(
					IN_PICTURE_SYMBOL_SIZE,
					RMW.GetStr("IDS_PICTURE_SYMBOL_SIZE", this),
					new GPLongTypeClass(),
					"32");


				symbolSizeParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;

				m_paramsSupport.AddParameter(symbolSizeParam);
			}
		}

		protected bool ValidatePictureSymbolParams(ref bool badParameters)
		{
			if (!m_customer)
			{
				// The flag is tested only when a value was entered. An empty value leaves the
				// enabled state of the size and image parameters untouched.
				string str = m_paramsSupport.GetStringValue(IN_USE_PICTURE_SYMBOL);
				if (str != "" && str != null)
				{
					m_paramsSupport.TestBoolParameter(IN_USE_PICTURE_SYMBOL, ref badParameters);
					bool flag = m_paramsSupport.GetBoolValue(IN_USE_PICTURE_SYMBOL);

					// The size and image inputs are enabled only while the checkbox is on.
					m_paramsSupport.EnableParameter(IN_PICTURE_SYMBOL_SIZE, flag);
					m_paramsSupport.EnableParameter(IN_IMAGE_FILE_PATH, flag);

				

					if (flag)
					{
						// A blank image path with picture symbols requested marks the image
						// parameter bad directly, and the file test is skipped.
						if (m_paramsSupport.GetGPValueAsText(IN_IMAGE_FILE_PATH) == "")
						{
							m_paramsSupport.SetBadParameter(IN_IMAGE_FILE_PATH, 80099);
						}
						else
						{
							m_paramsSupport.TestInputDEFileParameter(IN_IMAGE_FILE_PATH, ref badParameters);
						}
						m_paramsSupport.TestLongParameter(IN_PICTURE_SYMBOL_SIZE, ref badParameters);
					}
				}
			}
			// Returns the flag it was given, after any of the tests have set it. For customer
			// tools it comes back unchanged.
			return badParameters;
		}

		/// <summary>
		/// Builds the renderer, stores it in m_renderer and assigns it to the layer.
		/// </summary>
		protected void CreateRenderer(IGeoFeatureLayer geoFLayer, string linkField)
		{
			bool usePictureSymbol = false;

			if (!m_customer)
			{
				// An unset checkbox counts as false, so the default store symbols are used.
				string str = m_paramsSupport.GetStringValue(IN_USE_PICTURE_SYMBOL);
				if (str != "" && str!= null)
				{
					usePictureSymbol = m_paramsSupport.GetBoolValue(IN_USE_PICTURE_SYMBOL);					
				}
			}

			if (!m_customer)
			{
				if (usePictureSymbol)
				{
					string imagePath = m_paramsSupport.GetStringValue(IN_IMAGE_FILE_PATH);
					int symbolSize = m_paramsSupport.GetLongValue(IN_PICTURE_SYMBOL_SIZE);
					ESRI.ArcGIS.Display.IPictureMarkerSymbol picSym = CSSUtilities.CreatePictureMarkerSymbol(imagePath, symbolSize);
					m_renderer = RendererUtilities.CreateSymbolsStoreSetup(picSym as ESRI.ArcGIS.Display.ISymbol);
					geoFLayer.Renderer = m_renderer;
				}
				else
				{
					m_renderer = RendererUtilities.CreateSymbolsStoreSetup();
					geoFLayer.Renderer = m_renderer;
				}
			}
			else
			{
				// Customer layers are symbolized by the values of linkField.
				m_renderer = RendererUtilities.CreateSymbolsByAssignField(geoFLayer, linkField);
				geoFLayer.Renderer = m_renderer;				
			}									
		}
	}
}
