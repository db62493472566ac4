namespace dalraRa.GpFunctions
{
	using System;
	using System.IO;
	using System.Collections.Generic;
	using System.Collections;
	using System.Linq;
	using System.Runtime.InteropServices;
	using System.Reflection;
	using ESRI.ArcGIS;
	using ESRI.ArcGIS.esriSystem;
	using ESRI.ArcGIS.Geometry;
	using ESRI.ArcGIS.Geodatabase;
	using ESRI.ArcGIS.Geoprocessing;
	using ESRI.ArcGIS.Geoprocessor;
	using ESRI.ArcGIS.DataSourcesGDB;
	using ESRI.ArcGIS.DataSourcesFile;
	using ESRI.ArcGIS.Location;
	using ESRI.ArcGIS.Carto;
	using BAInterfaces;
	using dalraRa.ReportingRuntime;
	using dalraRa.FunctionFactory;
	using dalraRa.Common;
	using ESRI.ArcGIS.Display;
	using dalraRa.ReportingCoreBase;
	using dalraRa.Reports;
  using BAShared;
  using SpatialMetadata = dalraRa.Common.MetadataValues;

	#region Business Analyst Batch Reports
	/// <summary>
	/// This function generates a batch of standard reports.
	/// </summary>
	[Guid("6A11CA2E-94B1-44c5-A3DA-0B2A8C240C52")]
	[ProgId("dalraRa.Reports.GPBatchReports")]
  public class GPBatchReports : BaseReportsGPFunction, IBatchReports
	{

		#region Constants

		/// <summary>
		/// Input parameter for this class.
		/// </summary>
		public const string IN_BOUNDARIES = "Boundaries";

		/// <summary>
		/// Input parameter for this class.
		/// </summary>
		public const string IN_REPORT_TEMPLATES = "ReportTemplates";

		/// <summary>
		/// Input parameter for this class.
		/// </summary>
		public const string IN_STITCH_REPORTS = "StitchReports";

		/// <summary>
		/// Input parameter for this class.
		/// </summary>
		public const string BDS_FEATURE_LAYER = "BDSFeatureClass";

		/// <summary>
		/// Output parameter for this class.
		/// </summary>
		public const string OUT_FOLDER = "OutputFolder";

		/// <summary>
		/// Input parameter for this class.
		/// </summary>
		public const string IN_INSERT_MAP = "InsertMap";

		#endregion

		#region Class specific constants

		/// <summary>
		/// Display name for the class used when listing the function in the Arctoolbox.
		/// </summary>
		protected static string DISPLAY_NAME = RMW.GetStr("IDS_BATCH", typeof(GPBatchReports));

		/// <summary>
		/// Description of the class used when listing the function in the Arctoolbox.
		/// </summary>
		protected static string DESCRIPTION = RMW.GetStr("IDS_GENERATES_A_BATCH_OF", typeof(GPBatchReports));

		/// <summary>
		/// Category of this class used when listing the function in the Arctoolbox.
		/// </summary>
		protected const string CATEGORY = "Reports";

		/// <summary>
		/// Name of the class used when listing the function in the Arctoolbox.
		/// </summary>
		protected const string FUNCTION_NAME = "BatchReports";

		/// <summary>
		/// Name of the metadata file.
		/// </summary>
		protected const string METADATA_FILE = "BatchReports_ba.xml";

    /// <summary>
    /// Represents batch outputs files as multiple files.
    /// </summary>
    public const string MULTIPLE_REPORT_FILES = "MULTIPLE_REPORT_FILES";

    /// <summary>
    /// Represents batch outputs files as multiple report type files.
    /// </summary>
    public const string STITCHED_REPORT_FILES_BY_TYPE = "STITCHED_BY_REPORT_TYPE";

		#endregion

		#region Class specific fields

		protected readonly string ERR_BOUNDARIES;
		protected readonly string ERR_EMPTY_PARAM;
		protected readonly string ERR_REPORT_TEMPLATES;
		protected readonly string ERR_OUT_FOLDER;
    protected readonly string MSG_CREATE_FIELD_COLL;
    protected readonly string MSG_INIT_DEMO_CALC;
    protected readonly string MSG_CALC_DEMO_VALUES;
    protected readonly string MSG_CREATE_REPORT_TABLES;
    protected readonly string MSG_CREATE_REPORT_IMAGES;
    protected readonly string MSG_WRITE_REPORT_FILE;

		#endregion

		#region Private fields

		private string m_executionErrors = "";
		protected string[] m_reportTemplates;

		protected string m_inReportsFolder = "";
		protected string[] m_reports;
		/// <summary>
		/// Collection of information about input boundaries.
		/// </summary>
		private IBoundaryInfoCollection m_boundaries;

		/// <summary>
		/// Helper remote component for this function.
		/// </summary>
		private BABatchReportsBuilder m_batchReportsBuilder;

		private System.Collections.ArrayList m_insertedLayers;
    protected string m_outputType;
	#endregion

		/// <summary>
		/// Constructor.
		/// </summary>
    public GPBatchReports()
		{
      ERR_BOUNDARIES = RMW.GetStr("IDS_ERR_BOUNDARIES", this);
      ERR_EMPTY_PARAM = RMW.GetStr("IDS_ERR_EMPTY_PARAM", this);
      ERR_REPORT_TEMPLATES = RMW.GetStr("IDS_ERR_REPORT_TEMPLATES", this);
      ERR_OUT_FOLDER = RMW.GetStr("IDS_ERR_OUT_FOLDER", this);
      MSG_CREATE_FIELD_COLL = RMW.GetStr("IDS_MSG_CREATE_FIELD_COLL", this);
      MSG_INIT_DEMO_CALC = RMW.GetStr("IDS_MSG_INIT_DEMO_CALC", this);
      MSG_CALC_DEMO_VALUES = RMW.GetStr("IDS_MSG_CALC_DEMO_VALUES", this);
      MSG_CREATE_REPORT_TABLES = RMW.GetStr("IDS_MSG_CREATE_REPORT_TABLES", this);
      MSG_CREATE_REPORT_IMAGES = RMW.GetStr("IDS_MSG_CREATE_REPORT_IMAGES", this);
      MSG_WRITE_REPORT_FILE = RMW.GetStr("IDS_MSG_WRITE_REPORT_FILE", this);

			m_name = FUNCTION_NAME;
			m_displayName = DISPLAY_NAME;
			m_category = CATEGORY;
			m_description = DESCRIPTION;
			m_funcFactory = FunctionFactoryClass.Instance;
			m_metadataFile = METADATA_FILE;
			m_helpContext = 15040001;
		}

		// Called by ArcGIS geoprocessing to obtain the parameter information necessary.
		public override ESRI.ArcGIS.esriSystem.IArray ParameterInfo
		{
			get
			{
				try
				{
					IGPParameterEdit gpParam = null;
          
					IArray array = base.ParameterInfo;

					m_paramsSupport.Clear();

					IGPValueTableType gpType = new GPValueTableTypeClass();

					IGPValueTable gpValTab = new GPValueTableClass();

					IGPDataType gpDataType;


          gpDataType = new GPFeatureLayerTypeClass();
          gpType.AddDataType(gpDataType, RMW.GetStr("IDS_LAYER", this), 100, null);
					gpValTab.AddDataType(gpDataType);

          gpDataType = new GPStringTypeClass();
          gpType.AddDataType(gpDataType, RMW.GetStr("IDS_ID_FIELD", this), 100, null);
					gpValTab.AddDataType(gpDataType);

          gpDataType = new GPStringTypeClass();
          gpType.AddDataType(gpDataType, RMW.GetStr("IDS_STORE_ID", this), 100, null);
					gpValTab.AddDataType(gpDataType);

          gpDataType = new GPStringTypeClass();
          gpType.AddDataType(gpDataType, RMW.GetStr("IDS_RING_ID", this), 100, null);
          gpValTab.AddDataType(gpDataType);

          gpDataType = new GPBooleanTypeClass();
          gpType.AddDataType(gpDataType, RMW.GetStr("IDS_USE", this), 100, null);
          gpValTab.AddDataType(gpDataType);

          gpDataType = new GPStringTypeClass();
          gpType.AddDataType(gpDataType, RMW.GetStr("IDS_SUMMARIZATION_OPTIONS", this), 150, null);
          gpValTab.AddDataType(gpDataType);

          gpDataType = new GPStringTypeClass();
          gpType.AddDataType(gpDataType, RMW.GetStr("IDS_STORE_NAME_FIELD", this), 100, null);
          gpValTab.AddDataType(gpDataType);

          gpParam = m_paramsSupport.CreateInputParam(IN_BOUNDARIES, RMW.GetStr("IDS_BOUNDARY", this), (IGPDataType)gpType, "");
					gpParam.Value = (IGPValue)gpValTab;
					m_paramsSupport.AddParameter(gpParam);

					m_paramsSupport.AddParameter(
									m_paramsSupport.CreateInputFLParam(BDS_FEATURE_LAYER, RMW.GetStr("IDS_LAYER_TO_SUMMARIZE", this)));

          m_paramsSupport.AddParameter(
                  m_paramsSupport.CreateInputMultiValueParam(IN_REPORT_TEMPLATES, RMW.GetStr("IDS_CREATE", this), new GPStringTypeClass()),
                                                                                             BDS_FEATURE_LAYER);

          m_paramsSupport.AddParameter(
							  m_paramsSupport.CreateInputParam(OUT_FOLDER, RMW.GetStr("IDS_OUTPUT", this), new DEFolderTypeClass(), ReportFrameworkUtilities.GetReportFolderPath()));

          IGPCodedValueDomain cpdRTypes = new GPCodedValueDomainClass();
          {///"REPORT_PER_BOUNDARY", "STITCH_REPORTS", "SINGLE_REPORT", "STITCHED_BY_BOUNDARY"
            cpdRTypes.AddStringCode("REPORT_PER_BOUNDARY", "REPORT_PER_BOUNDARY");
            cpdRTypes.AddStringCode("STITCH_REPORTS", "STITCH_REPORTS");
            cpdRTypes.AddStringCode("SINGLE_REPORT", "SINGLE_REPORT");
            cpdRTypes.AddStringCode("STITCHED_BY_BOUNDARY", "STITCHED_BY_BOUNDARY");
          }

          // Optional output type. An empty value later falls back to REPORT_PER_BOUNDARY.
          gpParam = m_paramsSupport.CreateInputStringParam(IN_STITCH_REPORTS, RMW.GetStr("IDS_STITCH", this), cpdRTypes, "REPORT_PER_BOUNDARY");
          gpParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
		      m_paramsSupport.AddParameter(gpParam);

          m_paramsSupport.AddParameter(gpParam = m_paramsSupport.CreateInputBoolParam(IN_INSERT_MAP, RMW.GetStr("IDS_INSERT_MAP", this), true));
          gpParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;

          // Create coded values for Report Styles
        IGPCodedValueDomain gpRFCodedValues = new GPCodedValueDomainClass();
        // Without local data, style choices come from the online report builder.
        if (DatasetUtilities.IsDatasetAvailable)
        {
          IList<string> reportStyles = ReportStyles.GlobalStyles.ViewStyles;
          foreach (string format in reportStyles)
          {
            gpRFCodedValues.AddStringCode(format, format);
          }
        }
        else
        {
          foreach (OnlineReportStyleInfo styleInfo in OnlineReportsBuilder.GetSupportedStyles())
          {
            gpRFCodedValues.AddStringCode(styleInfo.Name, styleInfo.Name);
          }
        }

          // Report Styles
          const string REPORT_STYLE = "ReportStyle";
          IGPParameterEdit gpStyleParam = m_paramsSupport.CreateInputStringParam(
                                                    REPORT_STYLE,
                                                    RMW.GetStr("IDS_REPORT_STYLE", this),
                                                    gpRFCodedValues,
                                                    string.Empty);
          gpStyleParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
          m_paramsSupport.AddParameter(gpStyleParam);

          // Base class parameters are added after this tool's own parameters.
          if (array != null)
            m_paramsSupport.AddRangeParameters(array);
        }
				catch (Exception ex)
				{
          // Errors are shown in a dialog, and whatever parameters were built before the error are
          // still returned.
          MsgUtilities.ShowErrorDlg(ex);
				}

				return m_paramsSupport.Parameters;
			}
		}

		#region Validation methods

		/// <summary>
		/// Called by ArcGIS geoprocessing to validate the parameters during their edit.
		/// </summary>
		/// <param name="paramvalues">Values of parameters to validate.</param>
		/// <param name="updateValues">Specifies whether values of parameters can be updated.</param>
		/// <param name="envMgr">Geoprocessing environment.</param>
		/// <returns></returns>
		public override IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
		{
			//ensure dialog behaves in a waiting manner
			WaitCursor crsrWait = new WaitCursor();

			//set up the flag for bad parameters
			bool bBadParams = false;

			try
			{
				// Pre-process the gp parameter values. The gp parameter values supplied is an array which contains
				// the values of all the parameters that we have supplied. At this point we have the parameters that 
				// are filled in by the users. We get a copy of the gp parameter info which defines all the parameters 
				// in this function. By pre-processing that information we only validate the parameters that needs 
				// validations as well as the org parameters that affects these parameters.
				base.Validate(paramvalues, updateValues, envMgr);

				//	{ *** Test input Parameters ***
				#region Boundaries

				//set up the flag for bad boundary values
				bool bBadBoundaries = false;

				IGPValue gpValue = m_paramsSupport.UnpackGPValue(IN_BOUNDARIES);
				// Columns are rebuilt only on first validation or when updates are allowed,
				// because building the field lists opens every boundary table.
				if (!m_paramsSupport.Name2Parameter(IN_BOUNDARIES).HasBeenValidated || updateValues)
				{
					// Not Empty
					m_paramsSupport.TestRequiredParameter(IN_BOUNDARIES, ref bBadParams);

					// Check Initialized
					IGPParameter gpParameter = m_paramsSupport.Name2Parameter(IN_BOUNDARIES);
					IGPValueTableType gpType = (IGPValueTableType)gpParameter.DataType;

					// create composite domain to hold table values
					IGPCompositeDomain gpCompDom = new GPCompositeDomainClass();

					// field types that can be used as id fields
					esriFieldType[] fieldTypes = new esriFieldType[]
					{
						esriFieldType.esriFieldTypeOID,
						esriFieldType.esriFieldTypeString,
						esriFieldType.esriFieldTypeSmallInteger,
						esriFieldType.esriFieldTypeInteger,
						esriFieldType.esriFieldTypeSingle,
						esriFieldType.esriFieldTypeDouble
					};

					// dont check first datatype - featurelayer
					gpCompDom.AddDomain(null);

					// test valid gpCodedValueDomain list
					List<IGPValue> gpFeatureValues = new List<IGPValue>();
					List<IDETable> deTableList = new List<IDETable>();
					List<IFeatureLayer> ipFeatLyrList = new List<IFeatureLayer>();
					// collect the layer value of each row
          for (int row = 0; row < ((IGPValueTable)gpValue).RecordCount; row++)
					{
						IGPValue gpFeature = ((IGPValueTable)gpValue).GetValue(row, 0);
						gpFeatureValues.Add(gpFeature);
						deTableList.Add(m_ipGPUtilities.DecodeDETable(gpFeature));
						ipFeatLyrList.Add(m_paramsSupport.DecodeFeatureLayer(gpFeature));
					}

					#region check domains for table columns

					// Column 0 holds the feature layer and already got a null domain, so the loop
					// starts at 1. Each column gets one composite domain that holds a coded domain
					// per row, in the same row order as the value table.
					for (int col = 1; col < ((IGPValueTable)gpValue).DataTypeCount; col++)
					{
						IGPCompositeDomain newCompDom = new GPCompositeDomainClass();
						for (int row = 0; row < ((IGPValueTable)gpValue).RecordCount; row++)
						{
							IGPValue gpPlace = gpFeatureValues[row];
							IDETable deTable = deTableList[row];
							IFeatureLayer ipFeatLayer = ipFeatLyrList[row];
							IGPCodedValueDomain newCodedDom = new GPCodedValueDomainClass();

							// Column indexes follow the order of AddDataType in ParameterInfo: 0
							// layer, 1 ID field, 2 store ID, 3 ring ID, 4 use-selected flag, 5
							// summarization, 6 store name. Reordering the columns there requires
							// changing these numbers here, in the default-value calls and in
							// InitFunction.
							if (col == 5)
							{
								// summarization options
								newCodedDom.AddStringCode("INDIVIDUAL_FEATURES", "INDIVIDUAL_FEATURES");
								newCodedDom.AddStringCode("WHOLE_LAYER", "WHOLE_LAYER");
								newCodedDom.AddStringCode("BOTH_FEATURES_AND_LAYER", "BOTH_FEATURES_AND_LAYER");
							}
							else if (col == 4)
							{
								// False is always allowed. True is added only when the layer has a
								// non-empty selection, so the flag cannot be set for a layer with
								// nothing selected.
								IGPBoolean gpFalse = new GPBooleanClass();
								gpFalse.Value = false;
								newCodedDom.AddCode((IGPValue)gpFalse, "false");

								/*---- determine if the layer has features selected ---------------*/
								IFeatureSelection ipFSel = ipFeatLayer as IFeatureSelection;
								if (ipFSel != null)
								{
									ISelectionSet ipSelSet = ipFSel.SelectionSet;
									if (ipSelSet != null && ipSelSet.Count > 0)
									{
										IGPBoolean gpTrue = new GPBooleanClass();
										gpTrue.Value = true;
										newCodedDom.AddCode((IGPValue)gpTrue, "true");
									}
								}
							}
							else
							{
								// check if feature layer is derived
								bool isDerived = m_ipGPUtilities.IsDerived(gpPlace);

								//  (col == 1) is Layer_ID field
								if (col == 1)
								{
									// do not check derived feature layers
									//      unless CheckDerived is true at start of function
									if (isDerived && !m_checkDerived)
									{ }
									else
									{
										// Derived layers may not exist yet during validation, so
										// they are checked only when m_checkDerived is set.
										if (!m_ipGPUtilities.ValidateExists(gpPlace, m_checkDerived))
										{
											m_paramsSupport.SetBadParameter(IN_BOUNDARIES, 80160, gpPlace.GetAsText());
											bBadBoundaries = true;
										}
									}
								}
								if (deTable != null)
								{
									string[] fields = DBUtilities.GetFieldNames(deTable.Fields, fieldTypes);

									if (col != 1)
										newCodedDom.AddStringCode("<none>", "<none>");

									foreach (string field in fields)
									{
										newCodedDom.AddStringCode(field, field);
									}

									#region set default values for id fields
									// This while loop runs at most once and is used only so that
									// break can skip the defaults when the layer has no feature
									// class.
									while (updateValues)
									{
										if (ipFeatLayer.FeatureClass == null)
											break;

										SpatialMetadata EditWorkspaceMetadata = new SpatialMetadata(ipFeatLayer.FeatureClass);

										// Only empty cells are filled, so values the user typed
										// are kept. The metadata field is used if the layer has
										// it, otherwise the first field in the list.
										CheckAndUpdateValue(gpValue, row, 1, fields, EditWorkspaceMetadata.IDField);
										CheckAndUpdateValue(gpValue, row, 2, fields, EditWorkspaceMetadata.StoreIDField);
										CheckAndUpdateValue(gpValue, row, 3, fields, EditWorkspaceMetadata.RingDefField);
										CheckAndUpdateValue(gpValue, row, 6, fields, EditWorkspaceMetadata.NameField);

										break;
									}

									#endregion // set default values for id fields
								}
							}
							newCompDom.AddDomain((IGPDomain)newCodedDom);

							// Once one row has been marked bad, later cells are not tested, so
							// only the first error is reported.
							if (!bBadBoundaries)
							{
                IGPValue gpCurrent = ((IGPValueTable)gpValue).GetValue(row, col);
                if (gpCurrent.IsEmpty() && newCodedDom.CodeCount > 0)
                {
                  IGPValue defaultVal = newCodedDom.get_Value(0);
                  gpCurrent.SetAsText(defaultVal.GetAsText());
                }
								IGPMessage testMessage = ((IGPDomain)newCodedDom).MemberOf(gpCurrent);
								if (testMessage.Type != esriGPMessageType.esriGPMessageTypeEmpty)
								{
									m_paramsSupport.SetBadParameter(IN_BOUNDARIES, 80064, gpType.get_DisplayName(col));
									bBadBoundaries = true;
								}
							}
						}
						/*----- if a parameter is bad, the multivalue becomes bad as well ---*/
						if (bBadBoundaries)
							bBadParams = true;

						/*-------------------------------------------------------------------*/
						/* Note: GPMultiValueClass is a derived class of GPCompositeDomain   */
						/*       per soap doc.                                               */
						/*-------------------------------------------------------------------*/
						gpCompDom.AddDomain((IGPDomain)newCompDom);
					}

					#endregion // check domains for table columns

					((IGPParameterEdit)gpParameter).Altered = false;
					((IGPParameterEdit)gpParameter).Domain = (IGPDomain)gpCompDom;
				}

				#endregion

				#region BDS Feature Layer
        // Without local Business Analyst data the summarization layer is not required, so any
        // earlier error on it is cleared instead of testing it.
        if (DatasetUtilities.IsDatasetAvailable)
        {
          if (!m_paramsSupport.Name2Parameter(BDS_FEATURE_LAYER).HasBeenValidated || updateValues)
          {
            m_paramsSupport.TestInputBDSLayerParameter(BDS_FEATURE_LAYER, ref bBadParams, m_checkDerived);
          }
        }
        else //remove error if BusinessAnalyst Data is not available
        {
          if (m_paramsSupport.IsParameterBad(BDS_FEATURE_LAYER))
          {
            m_paramsSupport.SetGoodParameter(BDS_FEATURE_LAYER);
          }
        }
				#endregion

        #region Selected Report Templates

        if (!m_paramsSupport.Name2Parameter(IN_REPORT_TEMPLATES).HasBeenValidated || updateValues)
        {
          IGPParameterEdit3 ipReportTemplateParam = (IGPParameterEdit3)m_paramsSupport.Name2Parameter(IN_REPORT_TEMPLATES);

          ipReportTemplateParam.Altered = false;
          IGPCodedValueDomain ipCodedValueDom = null;

          // create coded value list
          if (!InvokedFromWizard)
          {
            IDataset ipFCDataset = m_paramsSupport.DecodeFeatureClass(BDS_FEATURE_LAYER) as IDataset;
            List<string> templateList = new List<string>();
            templateList.AddRange(ReportFrameworkUtilities.GetReportTemplates(ipFCDataset));
            templateList.AddRange(GetOnlineReportTemplates());
            templateList.AddRange(GetPortalTemplates());

            ipCodedValueDom = new GPCodedValueDomainClass();
            foreach (string template in templateList)
            {
              ipCodedValueDom.AddStringCode(template, template);
            }

            ipReportTemplateParam.Domain = (IGPDomain)ipCodedValueDom;
          }

          m_paramsSupport.TestRequiredParameter(IN_REPORT_TEMPLATES, ref bBadParams);
          if (!m_paramsSupport.IsParameterBad(IN_REPORT_TEMPLATES))
          {
            // see if values exist in coded values scheme
            IGPMultiValue gpTplts = (IGPMultiValue)m_paramsSupport.UnpackGPValue(IN_REPORT_TEMPLATES);
            IEnumGPValue ieGPValues = gpTplts.Values;
            ArrayList gpVals = new ArrayList();
            ieGPValues.Reset();
            IGPValue tgpval;
            while ((tgpval = ieGPValues.Next()) != null)
            {
              if (!InvokedFromWizard)
              {

                IGPMessage ipMessage = ((IGPDomain)ipCodedValueDom).MemberOf(tgpval);
                // An empty template list counts as a failure, so a selection cannot pass when no
                // templates are available.
                if (ipMessage.Type != esriGPMessageType.esriGPMessageTypeEmpty
                      || ipCodedValueDom.CodeCount == 0)
                {
                  m_paramsSupport.SetBadParameter(IN_REPORT_TEMPLATES, 80164, tgpval.GetAsText());
                  bBadParams = true;
                  // Validation stops at the first unknown template, and only that one is reported.
                  break;  //OR continue to show where the error occurs
                }
              }

              string tName = tgpval.GetAsText();
              // existing value, produce error
              if (gpVals.Contains(tName))
              {
                m_paramsSupport.SetBadParameter(IN_REPORT_TEMPLATES, 80024, tgpval.GetAsText());
                bBadParams = true;
                break;
              }
              else
                gpVals.Add(tName);
            }
          }

        }

        ValidateDataLayerForOnlineTemplates(BDS_FEATURE_LAYER, IN_REPORT_TEMPLATES);

				#endregion

				#region Folder where reports will be saved
				// The report folder path is passed as the default when the folder parameter is
				// empty.
				bBadParams |= m_paramsSupport.TestDirectoryParam(OUT_FOLDER, ReportFrameworkUtilities.GetReportFolderPath(), true);
				#endregion

				#region Stitch Reports

				bBadParams |= m_paramsSupport.TestStringParam(IN_STITCH_REPORTS, "REPORT_PER_BOUNDARY");

				#endregion
			}
			catch (Exception ex)
			{
        MsgUtilities.ShowErrorDlg(ex);
			}
			finally
			{
				crsrWait.Dispose();
			}

			//return the messages in the object
			return m_paramsSupport.ParamMessages;
		}

		/// <summary>
		/// Fills an empty cell in the value table with fieldName if it is in fields, otherwise with
		/// fields[0]. An empty fields array throws IndexOutOfRangeException here.
		/// </summary>
		private static void CheckAndUpdateValue(IGPValue gpValueTable, int row, int col, string[] fields, string fieldName)
		{
			IGPValueTable gpValueTab = gpValueTable as IGPValueTable;
			IGPValue gpValue = gpValueTab.GetValue(row, col);
			if (!string.IsNullOrEmpty(gpValue.GetAsText()))
				return;

			// If fields[0] is null or empty the cell is left unchanged.
			string str = fields.Contains(fieldName) ? fieldName : fields[0];
			if (!string.IsNullOrEmpty(str))
			{
				IGPValue newValue = new GPStringClass();
				newValue.SetAsText(str);
				gpValueTab.SetValue(row, col, newValue);
			}
		}

		#endregion

		/// <summary>
		/// Initializes script local variables.
		/// </summary>
		/// <param name="messages">GP messages</param>
		/// <returns></returns>
		protected override bool InitFunction(IGPMessages messages)
		{
			if (!base.InitFunction(messages))
				return false;

			try
			{
				IGPValueTable ipTableValues = (IGPValueTable)m_paramsSupport.UnpackGPValue(IN_BOUNDARIES);
				m_boundaries = new BoundaryInfoCollection();
				for (int iRow = 0; iRow < ipTableValues.RecordCount; iRow++)
				{
					IBoundaryInfo info = new BoundaryInfo();
					info.AreaIDField = ipTableValues.GetValue(iRow, 1).GetAsText();
					info.StoreIDField = ipTableValues.GetValue(iRow, 2).GetAsText();
					info.RingIDField = ipTableValues.GetValue(iRow, 3).GetAsText();
					info.UseSelectedFeatures = ((IGPBoolean)ipTableValues.GetValue(iRow, 4)).Value;
					// Defaults the description field to AREA_DESC when BoundaryInfo leaves it
					// empty.
					if(string.IsNullOrEmpty(info.AreaDescField))
						info.AreaDescField = "AREA_DESC";
					// Set up summarization options, unknown values fall back to individual features
					esriBAReportSummarizationOptions summarizationOptions = esriBAReportSummarizationOptions.ReportSummarizationOptionOnlyFeatures;
					string sumValue = ipTableValues.GetValue(iRow, 5).GetAsText();
					if (sumValue == "WHOLE_LAYER")
					{
						summarizationOptions = esriBAReportSummarizationOptions.ReportSummarizationOptionAllLayerFeatures;
					}
					else if (sumValue == "BOTH_FEATURES_AND_LAYER")
					{
						summarizationOptions = esriBAReportSummarizationOptions.ReportSummarizationOptionSelectedFeaturesAndAllLayerFeatures;
					}
					else
					{
						summarizationOptions = esriBAReportSummarizationOptions.ReportSummarizationOptionOnlyFeatures;
					}
          info.SummarizationOptions = summarizationOptions;

					IGPValue gpValue = ipTableValues.GetValue(iRow, 0);
					IQueryFilter ipQueryFilter = null;
					IGPFieldInfo ipGpFieldInfo = null;
					//initial sets, in case there is no gpValue
					IFeatureClass ipFeatureClass = null;
					IFeatureLayer ipFeatureLayer = null;
					//extract the Layer stored in gp string
					m_paramsSupport.DecodeFeatureLayerWithMapping(gpValue, out ipFeatureLayer, out ipFeatureClass, out ipQueryFilter, out ipGpFieldInfo);
					info.Layer = ipFeatureLayer;
					info.FeatureClass = ipFeatureClass;
					string storeNameField = ipTableValues.GetValue(iRow, 6).GetAsText();
					if(storeNameField == "" || storeNameField == null || storeNameField == "<none>")
					{
						SpatialMetadata EditWorkspaceMetadata = new SpatialMetadata(info.FeatureClass);
						info.StoreNameField = EditWorkspaceMetadata.NameField;
					}
					else
					{
						info.StoreNameField = storeNameField;
					}
					// Add to collection of boundaries
					m_boundaries.Add(info);
				}
				// Check if features are in extent
				for (int iRow = 0; iRow < m_boundaries.Count; iRow++)
				{
					IDataset pDataset;
					//Check if there is Feature Layer in the table
					if (m_boundaries.GetItem(iRow).Layer != null)
						pDataset = (IDataset)m_boundaries.GetItem(iRow).Layer;
					else
						pDataset = (IDataset)m_boundaries.GetItem(iRow).FeatureClass;
					// Stays -1 if the check does not set the count.
					int iFeaturesCount = -1;
					if (!ReportFrameworkUtilities.CheckBoundariesInExtent(pDataset, m_boundaries.GetItem(iRow).UseSelectedFeatures, m_paramsSupport.EnvManager, 
            true, out iFeaturesCount))
					{
						throw new BAGPUserInfoException(80163);
					}
					m_boundaries.GetItem(iRow).NumOfRecords = iFeaturesCount;
				}

        m_outputType = m_paramsSupport.GetStringValue(IN_STITCH_REPORTS);

        m_batchReportsBuilder = new BABatchReportsBuilder();

        m_batchReportsBuilder.BoundaryInfos = m_boundaries;

        // Create report templates array.
        string reportFolder = Utilities.GetReportTemplatesFolderPath();

        // The user selected some templates from the coded values in the tool param.
        ArrayList selectItems = m_paramsSupport.GetMultiValuesList(IN_REPORT_TEMPLATES);
        IStringArray reportsArray = new StrArrayClass();
        for (int i = 0; i < selectItems.Count; i++)
        {
          string currentTemplate = selectItems[i] as string;
          // Online templates go to the builder by name. Local templates are resolved against the
          // templates folder.
          if (OnlineReportsBuilder.IsOnlineTemplateName(currentTemplate))
          {
            // Online templates are passed by name
            reportsArray.Add(currentTemplate);
          }
          else
          {
            reportsArray.Add(Path.Combine(reportFolder, currentTemplate));
          }
        }

        m_batchReportsBuilder.ReportTemplates = reportsArray;

        switch (m_outputType)
        {
          case "REPORT_PER_BOUNDARY":
            m_batchReportsBuilder.OutputType = esriBAReportFrameworkOutputType.ReportFrameworkOutputTypeSingle;
            break;
          case "STITCH_REPORTS":
            m_batchReportsBuilder.OutputType = esriBAReportFrameworkOutputType.ReportFrameworkOutputTypeStitched;
            break;
          case "SINGLE_REPORT":
            m_batchReportsBuilder.OutputType = esriBAReportFrameworkOutputType.ReportFrameworkOutputTypeMultiPage;
            break;
          case "STITCHED_BY_BOUNDARY":
            m_batchReportsBuilder.OutputType = esriBAReportFrameworkOutputType.ReportFrameworkOutputTypeStitchedByBoundary;
            break;
          // Unknown or empty values produce one report per boundary, the same as the parameter's
          // default.
          default:
            m_batchReportsBuilder.OutputType = esriBAReportFrameworkOutputType.ReportFrameworkOutputTypeSingle;
            break;
        }

        m_batchReportsBuilder.OutputFolder = m_paramsSupport.GetGPValueAsText(OUT_FOLDER);

        m_batchReportsBuilder.TrackCancel = m_trackCancel;

        // Set analysis extent
        IGeometry pAnalysisExtent = null;
        BAInterfaces.IBAExtension baExt = (BAInterfaces.IBAExtension)Utilities.GetBAExtension();
        if (baExt != null)
        {
          pAnalysisExtent = Utilities.GetAnalysisExtent(m_paramsSupport.EnvManager);
        }
        m_batchReportsBuilder.AnalysisExtent = pAnalysisExtent;

        m_batchReportsBuilder.DataFeatureClass = m_paramsSupport.DecodeFeatureClass(BDS_FEATURE_LAYER);
        
        m_batchReportsBuilder.InsertMap = m_paramsSupport.GetBoolValue(IN_INSERT_MAP);

        // A page layout from the open document is preferred. Without one, the default document's
        // map is used, or a new empty map, and the boundary layers are added to it so a map can be
        // drawn.
        IActiveView pActiveView = null;
        IPageLayout pPage = Utilities.GetDocumentPageLayout();
        if (pPage != null)
        {
          m_batchReportsBuilder.PageLayout = pPage;
          pActiveView = pPage as IActiveView;
        }
        else
        {
          try
          {
            // Layers added here are recorded so they can be removed after the run. A failure while
            // adding them removes the ones already added before the error is rethrown.
            m_insertedLayers = new System.Collections.ArrayList();
            IMap pMap = Utilities.GetMapFromDefaultMXD();
            // No map found. Create a new one.
            if (pMap == null)
            {
              pMap = new MapClass();
              // The new map has no page layout.
              m_batchReportsBuilder.PageLayout = null;
            }
            else
              m_batchReportsBuilder.PageLayout = Utilities.GetDefaultMXDReader().PageLayout;

            if (pMap != null)
            {
              // Add boundary layers to the map.
              for (int i = 0; i < m_boundaries.Count; i++)
              {
                IBoundaryInfo info = m_boundaries.GetItem(i);
                ILayer layer = info.Layer;
                if (layer == null)
                {
                  // Rows with only a feature class are wrapped in a new layer so they can be added
                  // to the map.
                  IFeatureLayer newLayer = new FeatureLayerClass();
                  newLayer.FeatureClass = info.FeatureClass;
                  layer = newLayer;
                }
                pMap.AddLayer(layer);
                m_insertedLayers.Add(layer);
              }
            }
            pActiveView = pMap as IActiveView;
          }
          catch
          {
            DeleteLayersFromDefaultMap(); //clear up
            throw;
          }
        }
        // pActiveView stays null if the new or default map is not an IActiveView, and that throws
        // here.
        m_batchReportsBuilder.FocusMap = pActiveView.FocusMap;
        m_batchReportsBuilder.ReportStyle = m_paramsSupport.GetStringValue("ReportStyle");
        m_batchReportsBuilder.ReportFormats = base.ReportFormats;
			}
			catch (BAUserInfoException)
			{
				// User information exceptions pass through with their message. Any other failure
				// makes initialization return false.
				throw;	//just write a message without details
			}
			catch
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Executes the function.
		/// </summary>
		/// <param name="messages"></param>
		protected override void ExecuteFunction(IGPMessages messages)
		{
      try
      {
          m_reports = Utilities.CreateArrayFromStringArray(m_batchReportsBuilder.Build());
          // The last argument tells the error handling whether no report was produced.
          base.ProcessOnlineErrors(messages, m_batchReportsBuilder.GetOnlineResults(), m_reports.Length == 0);

      }
      catch
      {
        //batch builder might created folders for errors
        var folderList = new List<Object>();
        foreach (string folder in m_outputItems.OfType<string>())
        {
          if (Directory.Exists(folder))
            folderList.AddRange(Directory.GetFiles(folder));
        }
        m_outputItems.AddRange(folderList);
        throw;
      }
      finally
      {
        // Layers added to the default map are removed whether the build succeeds or fails.
        DeleteLayersFromDefaultMap();
      }

      // Reports are registered only after a successful build. If the extension is missing this
      // step is skipped.
      IBAReportsAdds addItems = (IBAReportsAdds)Utilities.GetBAExtension();
      if (addItems != null)
        addItems.AddGeneratedReports(m_reports);
    }

    private void DeleteLayersFromDefaultMap()
    {
      // Layers are removed only when InsertMap is on, which ties the cleanup to that flag and not
      // to whether layers were added.
      if (m_batchReportsBuilder != null && m_batchReportsBuilder.InsertMap && m_insertedLayers != null)
      {
        IMap pMap = m_batchReportsBuilder.FocusMap;
        if (pMap != null)
        {
          // Delete added layers.
          foreach (ILayer layer in m_insertedLayers)
          {
            pMap.DeleteLayer(layer);
          }
        }
      }
    }

    #region IGPBatchReports Members

    /// <summary>
    /// Storing resulting reports after execution.
    /// </summary>
    public string[] ResultReports
    {
      get { return m_reports; }
    }

    /// <summary>
    /// Executing Batch reports with given parameters.
    /// </summary>
    /// <param name="parameters"></param>
    public void Execute(IBatchReportsParameters parameters)
    {
      // Runs the tool from code. The parameter set is built from ParameterInfo, and each value is
      // set from text under its parameter name.
      GPParametersSupport tSupport = new GPParametersSupport(null);

      tSupport.AddRangeParameters(ParameterInfo);
      tSupport.SetValueAsText(IN_BOUNDARIES, parameters.Boundaries);
      tSupport.SetValueAsText(BDS_FEATURE_LAYER, parameters.BDSFeatureClass);
      tSupport.SetValueAsText(IN_REPORT_TEMPLATES, parameters.ReportTemplates);
      tSupport.SetValueAsText(OUT_FOLDER, parameters.OutputFolder);
      tSupport.SetValueAsText(IN_STITCH_REPORTS, parameters.StitchReports);
      tSupport.SetValueAsText(IN_INSERT_MAP, parameters.InsertMap);
      tSupport.SetValueAsText("ReportStyle", parameters.ReportStyle);
      tSupport.SetValueAsText("ReportFormats", parameters.ReportFormats);

      // Execute writes into a copy of the parameter messages, and those messages are checked for
      // errors afterwards.
      IGPMessages gpMessages = (IGPMessages)((IClone)tSupport.ParamMessages).Clone();

      try
      {
        // A cancel tracker is taken from the geoprocessing environment only when none has been
        // set.
        if (m_trackCancel == null)
          m_trackCancel = base.GetTrackCancelFromGPEnvironment();

        IGPComHelper gpComHelper = new GpDispatchClass();
        IGPEnvironmentManager gpEnvMgr = gpComHelper.EnvironmentManager;
        Execute(tSupport.Parameters, m_trackCancel, gpEnvMgr, gpMessages);
      }
      finally
      {
        //in case internal errors are produced, we need to throw a new execution exception
        //to determine GPJob completion status
        m_executionErrors = CheckErrorMessages(gpMessages);
        if(m_executionErrors.Length>0)
          throw new BAUserInfoException(m_executionErrors);
      }
    }

    /// <summary>
    /// Execution errors encountered during the function run.
    /// </summary>
    public string ExecutionErrors
    {
      get { return m_executionErrors; }
    }

    #endregion
  }
	#endregion
}
