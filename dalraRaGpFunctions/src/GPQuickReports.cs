/*
 * Sets up and runs a geoprocessing function that produces batch reports for a boundary over a data
 * feature class. ParameterInfo and ValidateDataLayer prepare and check the tool's parameters.
 * InitFunction then turns the parameter values into a configured BABatchReportsBuilder, and
 * ExecuteFunction uses that builder, so InitFunction has to succeed first. When no desktop
 * document is open, InitFunction may add the boundary layer to a standalone map.
 * DeleteLayersFromDefaultMap removes that layer again, both on an initialization failure and after
 * every build attempt.
 */
using System;
using System.Collections;
using System.IO;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.esriSystem;

using System.Collections.Generic;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.DataSourcesFile;
using System.Runtime.InteropServices;
using BAInterfaces;
using dalraRa.Common;
using dalraRa.FunctionFactory;
using dalraRa.ReportingRuntime;
using BusObj = dalraRa.BusinessObjects;


namespace dalraRa.GpFunctions
{

	/// <summary>
	/// Exposed to COM under a fixed GUID and ProgId; the constants below supply the identity values
	/// that the constructor copies into base-class fields.
	/// </summary>
	[Guid ("6D357114-D988-4f23-AB1E-2C75D8DBBB1B")]
	[ProgId ("dalraRa.Reports.GPQuickReports")]
	public class GPQuickReports : BaseSummReportsGPFunction
	{

		/// <summary>
		/// The parameter name is shared by DataLayerParameter, ValidateDataLayer and InitFunction,
		/// so all three lookups depend on it matching.
		/// </summary>
		public const string BDS_FEATURE_LAYER = "BDSFeatureClass";
		protected const string CATEGORY = "Reports";
		protected new static string DISPLAY_NAME = RMW.GetStr ("IDS_QUICK", typeof (GPQuickReports));
		protected const string FUNCTION_NAME = "QuickReports";
		protected static string DESCRIPTION = RMW.GetStr ("IDS_GENERATES_QUICK", typeof (GPQuickReports));
		protected const string METADATA_FILE = "QuickReports_ba.xml";

		/// <summary>
		/// Created in InitFunction only after the base initialization succeeds; ExecuteFunction and
		/// DeleteLayersFromDefaultMap read it afterwards.
		/// </summary>
		private BABatchReportsBuilder m_ReportsBuilder;
		/// <summary>
		/// Filled only on the no-document path of InitFunction, so layers in an open document's map
		/// are never recorded here and never deleted.
		/// </summary>
		private ArrayList m_insertedLayers;
		/// <summary>
		/// Class constructor
		/// </summary>
		/// 
		public GPQuickReports ()
		{
			m_name = FUNCTION_NAME;
			m_displayName = DISPLAY_NAME;
			m_category = CATEGORY;
			m_description = DESCRIPTION;
			m_funcFactory = FunctionFactoryClass.Instance;
			m_metadataFile = METADATA_FILE;
			
			m_helpContext = 15040005;
		}

		/// <summary>
		/// GP parameters property
		/// </summary>
		public override IArray ParameterInfo
		{
			// The list is rebuilt on every read: cleared, refilled from the base, extended, then
			// reordered; if a step throws, the error is shown and whatever was collected so far is
			// returned.
			get
			{
				try
				{
					IArray paramArray = base.ParameterInfo as IArray;
					m_paramsSupport.Clear ();
					
					if (paramArray != null)
					{
						m_paramsSupport.AddRangeParameters (paramArray);
					}
					
					base.AddAdditionalParameters();

					//move the boundary parameter after data feature class
					m_paramsSupport.RearrangeParameters ();
				}
				catch (Exception e)
				{
					MsgUtilities.ShowErrorDlg (e);
				}
				return m_paramsSupport.Parameters;
			}
		}

		/// <summary>
		/// Initializes the report builders
		/// </summary>
		/// <param name="messages"></param>
		/// <returns></returns>
		protected override bool InitFunction (IGPMessages messages)
		{
			Logger.Trace ("Enter InitFunction", "dalraRa.GPFunctions.GPQuickReports", System.Diagnostics.TraceLevel.Verbose);

			if (! base.InitFunction (messages))
				return false;

			m_ReportsBuilder = new BABatchReportsBuilder ();
			m_ReportsBuilder.BoundaryInfos = new BoundaryInfoCollection () as IBoundaryInfoCollection;
			m_ReportsBuilder.BoundaryInfos.Add (m_boundary as IBoundaryInfo);
			m_ReportsBuilder.AddRptDataToBoundary = m_AddRptDataToBoundary;
			
			//set the report templates
			string folderPath = Utilities.GetReportTemplatesFolderPath ();
			// Online template names are passed through unchanged, while any other name T becomes
			// Path.Combine(folderPath, T).
			ArrayList reportTemplates = m_paramsSupport.GetMultiValuesList ("ReportTemplates");
			IStringArray rsaTemplates = new StrArrayClass ();
			for (int i = 0 ; i < reportTemplates.Count ; i++)
			{
				string template = reportTemplates[i] as string;
				if (dalraRa.ReportingRuntime.OnlineReportsBuilder.IsOnlineTemplateName (template) == true)
				{
					rsaTemplates.Add (template);
				}
				else
				{
					rsaTemplates.Add (Path.Combine (folderPath, template));
				}
			}
			m_ReportsBuilder.ReportTemplates = rsaTemplates;
			m_ReportsBuilder.InsertMap = m_paramsSupport.GetBoolValue ("InsertMap");
			
			// The returned value is discarded; the choice depends on m_outputType, and for any
			// other value the builder keeps its own default OutputType.
			m_paramsSupport.GetStringValue ("ReportsOutputReportType"); //can be single file or multiple
			if (m_outputType == "SINGLE_REPORT")
				m_ReportsBuilder.OutputType = esriBAReportFrameworkOutputType.esriBAOTSingleReport;
			
			m_ReportsBuilder.OutputFolder = m_paramsSupport.GetGPValueAsText ("OutputFolder");
			m_ReportsBuilder.TrackCancel = m_trackCancel;
			
			//analysis extent
			if (m_useAnalysisExtent)
			{
				// A Business Analyst extension, when present, supplies the extent; otherwise it
				// comes from the geoprocessing environment. Without the flag, the extent is set to
				// null.
				IGeometry extent = null;
				IBAExtension baExt = Utilities.GetBAExtension () as IBAExtension;
				if (baExt != null)
				{
					extent = dalraRa.Common.Utilities.GetAnalysisExtentFromBAExtension (true);
				}
				else
				{
					extent = Utilities.GetAnalysisExtent (m_paramsSupport.EnvManager);
				}
				m_ReportsBuilder.AnalysisExtent = extent;
			}
			else
			{
				m_ReportsBuilder.AnalysisExtent = null;
			}

			// A feature class produced by the wizard takes priority over the value of the data
			// layer parameter.
			if (InvokedFromWizard && OutDataFeatureClass != null)
			{ 
				m_ReportsBuilder.DataFeatureClass = OutDataFeatureClass; 
			}
			else
			{
				m_ReportsBuilder.DataFeatureClass =
					m_paramsSupport.DecodeFeatureClass (BDS_FEATURE_LAYER);
			}
			
			if (m_ReportsBuilder.InsertMap == true)
			{
				IActiveView av = null;
				object application = Utilities.GetMxDocumentObject ();
				if (application != null)
				{
					m_ReportsBuilder.PageLayout = (Utilities.DesktopUtilities != null) ? Utilities.DesktopUtilities.GetMxDocumentProperty (application, "PageLayout") as IPageLayout : null;
					av = m_ReportsBuilder.PageLayout as IActiveView;
				}
				else
				{
					// With no open document, the map is loaded from the default MXD, or an empty
					// Map without a page layout is used. The boundary is added to it, wrapped in a
					// new FeatureLayer if it has no layer, and recorded for later removal. On any
					// failure, recorded layers are removed and the exception is rethrown.
					try
					{
						m_insertedLayers = new ArrayList();
						IMap map = dalraRa.Common.Utilities.GetMapFromDefaultMXD ();
						if (map == null)
						{
							map = new Map ();
							m_ReportsBuilder.PageLayout = null;
						}
						else
						{
							m_ReportsBuilder.PageLayout = dalraRa.Common.Utilities.GetDefaultMXDReader().PageLayout;
						}

						if (map != null)
						{
							ILayer layer = m_boundary.Layer;
							if (layer == null)
							{
								IFeatureLayer featLayer = new FeatureLayer ();
								featLayer.FeatureClass = m_boundary.FeatureClass;
								layer = featLayer as ILayer;
							}

							map.AddLayer (layer);
							m_insertedLayers.Add (layer);
						}
						av = map as IActiveView;
					}
					catch
					{
						DeleteLayersFromDefaultMap ();
						throw;
					}
				}
				// DeleteLayersFromDefaultMap later deletes the inserted layers from this focus
				// map.
				m_ReportsBuilder.FocusMap = av.FocusMap;
			}
			
			m_ReportsBuilder.ReportStyle = m_paramsSupport.GetStringValue ("ReportStyle");
			m_ReportsBuilder.ReportFormats = ReportFormats;

			Logger.Trace ("Finished InitFunction", "dalraRa.GPFunctions.GPQuickReports", System.Diagnostics.TraceLevel.Verbose);
			return true;
		}

		/// <summary>
		/// Generates the reports
		/// </summary>
		/// <param name="messages"></param>
		protected override void ExecuteFunction (IGPMessages messages)
		{
			Logger.Trace ("Enter ExecuteFunction", "dalraRa.GPFunctions.GPQuickReports", System.Diagnostics.TraceLevel.Verbose);

			try
			{
				try
				{
					// Build returns the generated report paths. When OutputReportsList is set,
					// they are written to that file one path per line.
					m_reports = Utilities.CreateArrayFromStringArray (m_ReportsBuilder.Build ());

					string outputReportList = m_paramsSupport.GetGPValueAsText("OutputReportsList");
					if (!string.IsNullOrEmpty(outputReportList))
					{
						File.WriteAllLines(outputReportList, m_reports);
					}

					// The last argument is true when no report at all was produced.
					ProcessOnlineErrors(messages, m_ReportsBuilder.GetOnlineResults(), m_reports.Length==0);

					DataForAppending = m_ReportsBuilder.DataForAppending;
				}
				catch (Exception ex)
				{
					// Matching files are collected in a separate list and appended after the loop,
					// so m_outputItems is not changed while it is being enumerated. The files
					// inside each existing output folder are then tracked alongside the folder
					// before the exception is rethrown.
					Logger.Trace ("Exception from Builder: " + ex.ToString (), "dalraRa.GPFunctions.GPQuickReports", System.Diagnostics.TraceLevel.Verbose);
					List <object> objects = new List<object>();
					foreach (string path in m_outputItems)
					{
						if (Directory.Exists (path))
						{
							objects.AddRange (Directory.GetFiles (path));
						}
					}
					m_outputItems.AddRange (objects);
					throw;
				}
			}
			finally
			{
				// Runs whether the build succeeded or threw, so the boundary layer never stays in
				// the default map.
				DeleteLayersFromDefaultMap();
			}

			Logger.Trace ("ExecuteFunction 2", "dalraRa.GPFunctions.GPQuickReports", System.Diagnostics.TraceLevel.Verbose);
			// Reached only after a successful build; the extension, if loaded, is given the new
			// report paths.
			IBAReportsAdds baExt = Utilities.GetBAExtension () as IBAReportsAdds;
			if (baExt != null)
			{
				baExt.AddGeneratedReports (m_reports);
			}

			Logger.Trace ("Exit ExecuteFunction", "dalraRa.GPFunctions.GPQuickReports", System.Diagnostics.TraceLevel.Verbose);
		}

		/// <summary>
		/// Gets the avaliable report templates for the given boundary
		/// </summary>
		/// <param name="dataLayer">IDataset</param>
		/// <returns></returns>
		protected override string[] GetReportTemplates (IDataset dataLayer)
		{
			// Offline, online and portal templates are concatenated in that order, and duplicates
			// are kept.
			List<string> allTemplates = new List<string>();

			// Get offline templates
			allTemplates.AddRange(ReportFrameworkUtilities.GetReportTemplates(dataLayer, reportMetadataCache));

			// Get online templates
			allTemplates.AddRange(GetOnlineReportTemplates());

			// Get online templates from portal
			allTemplates.AddRange(GetPortalTemplates());

			return allTemplates.ToArray();
		}
		
		protected override IGPParameter DataLayerParameter
		{
			get
			{
				return m_paramsSupport.CreateInputFLParam (BDS_FEATURE_LAYER, RMW.GetStr ("IDS_LAYER_TO_SUMMARIZE", this)) as IGPParameter;
			}
		}
		
		protected override IGPParameter BoundaryLayerParameter
		{
			get
			{			
				// The boundary is a required table-view input named "InputFeatureLayer" that
				// starts with an empty value.
				IGPParameterEdit3 inputTableEdit = new GPParameterClass ();
				IGPDataType dt = new GPTableViewTypeClass ();
				inputTableEdit.DataType = dt;
				inputTableEdit.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
				inputTableEdit.Name = "InputFeatureLayer";
				inputTableEdit.DisplayName = RMW.GetStr ("IDS_BOUNDARY2", this);
				inputTableEdit.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
				inputTableEdit.Value = dt.CreateValue ("");
				return inputTableEdit as IGPParameter;
			}
		}

		/// <summary>
		/// The return value is true when there is an error. Without an available dataset, the
		/// parameter is cleared of errors and false is returned with a null feature class. The full
		/// layer test runs only on a first validation, after a previous error, or when values are
		/// not being updated. Otherwise bdsFC stays null and only the wizard check counts. The
		/// result is kept in isLastDataLayerValidationError for the next call.
		/// </summary>
		protected override bool ValidateDataLayer (bool updateValues, out IFeatureClass bdsFC)
		{
			if (! DatasetUtilities.IsDatasetAvailable)
			{
				bdsFC = null;
				if (m_paramsSupport.IsParameterBad (BDS_FEATURE_LAYER))
				{
					m_paramsSupport.SetGoodParameter (BDS_FEATURE_LAYER);
				}
				return false;
			}

			bool bdsLayerParamError = false;
			bdsFC = null;
			int bdsLayerIndex = m_paramsSupport.Name2Index(BDS_FEATURE_LAYER);

			if (InvokedFromWizard && OutDataFeatureClass != null)
			{ 
				if (!Utilities.IsFeatureClassBDS (OutDataFeatureClass))
				{
					GPFunctionUtilities.MessageManager.SetMessageText (esriGPMessageType.esriGPMessageTypeError, 80013, GPFunctionUtilities.GetMessage (80013) + ".", bdsLayerIndex, m_paramsSupport.ParamMessages); 
					bdsLayerParamError = true;
				}
			}
			IGPParameter inputParam = m_paramsSupport.Parameters.get_Element (bdsLayerIndex) as IGPParameter;
			if (! inputParam.HasBeenValidated || isLastDataLayerValidationError || ! updateValues)
			{
				m_paramsSupport.TestInputBDSLayerParameter(BDS_FEATURE_LAYER, ref bdsLayerParamError, updateValues, out bdsFC);
			}

            isLastDataLayerValidationError = bdsLayerParamError;
            return bdsLayerParamError;
		}

		public ArrayList CalculatedSummarizations
		{
			get
			{
				// Always returns null.
				return null;
			}
		}

		private void DeleteLayersFromDefaultMap ()
		{
			// Does nothing unless a map was requested and layers were recorded; each recorded
			// layer is deleted from the builder's focus map.
			if (m_ReportsBuilder != null && m_ReportsBuilder.InsertMap && m_insertedLayers != null)
			{
				IMap map = m_ReportsBuilder.FocusMap;
				if (map != null)
				{
					foreach (ILayer layer in m_insertedLayers)
					{
						map.DeleteLayer (layer);
					}
				}
			}
		}
	}
}
