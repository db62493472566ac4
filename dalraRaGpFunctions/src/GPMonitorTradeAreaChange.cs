/*
 * Compares two sets of trade-area polygons by pairing each feature of the first layer with the
 * second-layer features whose ID matches. For each overlapping pair it writes a feature whose
 * shape is the union minus the intersection, with area ratios A1 to A4 and a shape-change index U.
 * ParameterInfo declares the inputs, and Validate checks them and resolves the output into
 * m_layerPath and related fields. InitFunction then decodes layers and fields, builds where-clause
 * templates, and opens insert cursors on the output feature class and, when CreateReport holds, on
 * the report table. ExecuteFunction walks the pairs, fills both buffers through
 * SetFeatureParameters, writes and registers one JPEG per pair, then builds the report and saves a
 * layer file.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Output;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.DataSourcesFile;

using esriBA;
using esriBA.Controls;


namespace dalraRa.GpFunctions
{
	/// <summary>
	/// The fixed GUID and ProgId give the class a stable COM identity, so changing either changes
	/// how the tool is found through COM.
	/// </summary>
	[Guid("086D8F38-702C-4b65-A127-648FD645F3EE")]
	[ProgId("dalraRa.TradeArea.GPMonitorTradeAreaChange")]
	public class GPMonitorTradeAreaChange : ReportingRuntime.BaseReportsGPFunction
	{
    #region Parameter Names
    /// <summary>
    /// These parameter names are the keys by which m_paramsSupport finds each parameter in
    /// ParameterInfo, Validate and InitFunction, so a renamed constant has to stay consistent
    /// across all three.
    /// </summary>
    public const string IN_TRADE_AREA_LAYER1 = "InputLayerParameterName1";
    public const string IN_TRADE_AREA_LAYER_ID_FIELD1 = "IDFieldParameterName1";
    public const string IN_TRADE_AREA_LAYER_NAME_FIELD1 = "NameFieldParameterName1";

    public const string IN_TRADE_AREA_LAYER2 = "InputLayerParameterName2";
    public const string IN_TRADE_AREA_LAYER_ID_FIELD2 = "IDFieldParameterName2";
    public const string IN_TRADE_AREA_LAYER_NAME_FIELD2 = "NameFieldParameterName2";
    /// <summary>
    /// The store layer and both store-ID fields are optional; without a store layer
    /// GetDistributionPoint falls back to each trade area's centroid.
    /// </summary>
    public const string IN_STORE_LAYER = "StoreLayerParameterName";
    public const string IN_STORE_LAYER_ID_FIELD = "StoreIDFieldParameterName";
    /// <summary>
    /// Field of the first trade-area layer that holds each trade area's store ID;
    /// GetDistributionPoint reads it from period-one features to find the matching store.
    /// </summary>
    public const string IN_TA_STORE_ID_FIELD = "TAStoreIDFieldParameterName";
		public const string IN_REPORT_NAME = "ReportNameParameterName";
    public const string IN_REPORT_TITLE = "ReportTitleParameterName";
    /// <summary>
    /// Folder for the report output; its default is computed in ParameterInfo and passed to the
    /// directory test in Validate.
    /// </summary>
    public const string OUT_REPORT_FOLDER = "ReportOutputDirectoryParameterName";
		public const string ParameterNameOutputFeatureClass = "OutputFeatureClassParameterName";

    /// <summary>
    /// Name of the long-description field. The field map may rename it, so the code reaches it
    /// through OrigName2FixedName or the report hash rather than by this literal.
    /// </summary>
    private const string LONG_DESCR = "TA_DESC";
    #endregion

    /// <summary>
    /// Sets the tool identity and metadata that the base class exposes; the display name and
    /// description come from the resource lookup Common.RMW.GetStr.
    /// </summary>
    public GPMonitorTradeAreaChange()
		{
      m_name = "MonitorTradeAreaChange";
			m_displayName = Common.RMW.GetStr("IDS_MONITOR_TRADE_AREA", this);
			m_category = "Trade Areas";
      m_description = Common.RMW.GetStr("IDS_MEASURES_THE_AMOUNT_OF2", this);
			m_funcFactory = FunctionFactory.FunctionFactoryClass.Instance;
      m_metadataFile = "MonitorTradeAreaChange_ba.xml";
			m_helpContext = 15090006;
		}

    #region IGPFunction members
    /// <summary>
    /// Rebuilds the parameter list on every read. The list is cleared first so repeated reads do
    /// not pile up duplicates, then the tool's own parameters are added, any base-class parameters
    /// are appended, and RearrangeParameters orders the whole set. On failure an error dialog is
    /// shown and whatever was built so far is returned.
    /// </summary>
    public override IArray ParameterInfo
    {
      get
      {
        try
        {
          IArray pParamArray = base.ParameterInfo;

          m_paramsSupport.Clear();
          // return all the parameters as an array
          m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam(IN_TRADE_AREA_LAYER1, Common.RMW.GetStr("IDS_FIRST_TRADE", this)));
          // The ID field parameter names IN_TRADE_AREA_LAYER1 as the layer it depends on, so its
          // field choices come from the first trade-area layer.
          m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFieldParamWithoutOID(IN_TRADE_AREA_LAYER_ID_FIELD1, Common.RMW.GetStr("IDS_FIRST_TRADE_AREA_ID", this), IN_TRADE_AREA_LAYER1, null));

          // Name fields accept string, integer, small integer, single and double fields; a new
          // domain object is built for each field parameter rather than shared.
          IGPFieldDomain pFDStore = new GPFieldDomainClass();
          pFDStore.AddType(esriFieldType.esriFieldTypeString);
          pFDStore.AddType(esriFieldType.esriFieldTypeInteger);
          pFDStore.AddType(esriFieldType.esriFieldTypeSmallInteger);
          pFDStore.AddType(esriFieldType.esriFieldTypeSingle);
          pFDStore.AddType(esriFieldType.esriFieldTypeDouble);
          m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFieldParam(IN_TRADE_AREA_LAYER_NAME_FIELD1, Common.RMW.GetStr("IDS_FIRST_TRADE_AREA_NAME", this), IN_TRADE_AREA_LAYER1, pFDStore));

          m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam(IN_TRADE_AREA_LAYER2, Common.RMW.GetStr("IDS_SECOND_TRADE", this)));
          m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFieldParamWithoutOID(IN_TRADE_AREA_LAYER_ID_FIELD2, Common.RMW.GetStr("IDS_SECOND_TRADE_AREA_ID", this), IN_TRADE_AREA_LAYER2, null));

          pFDStore = new GPFieldDomainClass();
          pFDStore.AddType(esriFieldType.esriFieldTypeString);
          pFDStore.AddType(esriFieldType.esriFieldTypeInteger);
          pFDStore.AddType(esriFieldType.esriFieldTypeSmallInteger);
          pFDStore.AddType(esriFieldType.esriFieldTypeSingle);
          pFDStore.AddType(esriFieldType.esriFieldTypeDouble);
          m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFieldParam(IN_TRADE_AREA_LAYER_NAME_FIELD2, Common.RMW.GetStr("IDS_SECOND_TRADE_AREA_NAME", this), IN_TRADE_AREA_LAYER2, pFDStore));

          // The store parameters are created as optional, so the tool runs with only the two
          // trade-area layers.
          IGPParameterEdit pParam = m_paramsSupport.CreateInputFLParam(IN_STORE_LAYER, Common.RMW.GetStr("IDS_STORE", this));
          pParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
          m_paramsSupport.AddParameter(pParam);

          pParam = m_paramsSupport.CreateInputFieldParamWithoutOID(IN_STORE_LAYER_ID_FIELD, Common.RMW.GetStr("IDS_STORE_ID", this), IN_STORE_LAYER, null);
          pParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
          m_paramsSupport.AddParameter(pParam);

          pFDStore = new GPFieldDomainClass();
          pFDStore.AddType(esriFieldType.esriFieldTypeString);
          pFDStore.AddType(esriFieldType.esriFieldTypeInteger);
          pFDStore.AddType(esriFieldType.esriFieldTypeSmallInteger);
          pFDStore.AddType(esriFieldType.esriFieldTypeSingle);
          pFDStore.AddType(esriFieldType.esriFieldTypeDouble);
          // The associated store ID field depends on the first trade-area layer, not the store
          // layer, because GetDistributionPoint reads it from period-one features.
          pParam = m_paramsSupport.CreateInputFieldParam(IN_TA_STORE_ID_FIELD, Common.RMW.GetStr("IDS_ASSOCIATED_STORE_ID", this), IN_TRADE_AREA_LAYER1, pFDStore);
          pParam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
          m_paramsSupport.AddParameter(pParam);

          // The report name is added with an extra string array holding the tool's display string,
          // while the report title takes that same string as its initial value.
          m_paramsSupport.AddParameter(m_paramsSupport.CreateInputStringParam(IN_REPORT_NAME, Common.RMW.GetStr("IDS_REPORT2", this), ""), new string[] { Common.RMW.GetStr("IDS_MONITOR_TRADE_AREA", this) });
          m_paramsSupport.AddParameter(m_paramsSupport.CreateInputStringParam(IN_REPORT_TITLE, Common.RMW.GetStr("IDS_REPORT3", this), Common.RMW.GetStr("IDS_MONITOR_TRADE_AREA", this)));

          // m_ReportOutputDirectoryDefault is recomputed on each read and later handed to
          // TestDirectoryParam in Validate.
          string reportFolderPath = ReportingRuntime.ReportFrameworkUtilities.GetReportFolderPath();
          m_ReportOutputDirectoryDefault = Common.IOUtilities.GetFreeFilename(reportFolderPath, "MonitorTAChange");

          IGPParameterEdit pParameter = m_paramsSupport.CreateOutputParam(OUT_REPORT_FOLDER, Common.RMW.GetStr("IDS_OUTPUT_REPORT", this), new DEFolderTypeClass() as IGPDataType, m_ReportOutputDirectoryDefault);
          m_paramsSupport.AddParameter(pParameter);

          // The output feature class is registered under the literal name "OutputFeatureClass",
          // the key Validate uses to read it, with the first trade-area layer as its dependency.
          IGPParameterEdit OutputFCParameter = m_paramsSupport.CreateOutputFCParam("OutputFeatureClass", Common.RMW.GetStr("IDS_OUTPUT_FEATURE", this));
          m_paramsSupport.AddParameter(OutputFCParameter, new string[] { IN_TRADE_AREA_LAYER1 });

          // Base-class parameters come after the tool's own, and RearrangeParameters then reorders
          // the combined list.
          if (pParamArray != null)
          {
              m_paramsSupport.AddRangeParameters(pParamArray);
          }
          m_paramsSupport.RearrangeParameters();
        }
        catch (Exception ex)
        {
          Common.MsgUtilities.ShowErrorDlg(ex);
        }
        return m_paramsSupport.Parameters;
      }
    }

    #region IGPBBDataSourcesValidation members
    /// <summary>
    /// Runs the checks in order. TestGeometryType and TestEmptiness set exceptionRaised by
    /// reference, and the string and directory tests are ORed into it. Only the first geometry test
    /// decides whether a default output path is generated; the later tests run regardless. On
    /// success it ends by parsing the output feature class into m_wsType, m_workspacePath, m_FCName
    /// and m_layerPath, which ExecuteFunction later uses for the layer file. Exceptions are shown
    /// in a dialog, and the messages gathered so far are returned.
    /// </summary>
    public override IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
    {
      using (new Common.WaitCursor())
      {
        try
        {
          // Base validation of the report parameters runs only when CreateReport holds.
          if (CreateReport)
          {
              base.Validate(paramvalues, updateValues, envMgr);
          }

          bool exceptionRaised = false;
          // check trade areas' geometry types
          m_paramsSupport.TestGeometryType(IN_TRADE_AREA_LAYER1, new esriGeometryType[] { esriGeometryType.esriGeometryPolygon }, ref exceptionRaised);

          if (!exceptionRaised)
          {
            // A default output path is filled in only while values may be updated and the output
            // parameter has not yet been validated, so it is not regenerated once validated.
            if (updateValues && !m_paramsSupport.Name2Parameter("OutputFeatureClass").HasBeenValidated)
            {
              IGPValue pGPValue = m_paramsSupport.UnpackGPValue(IN_TRADE_AREA_LAYER1);
              m_ipGPUtilities.DecodeDETable(pGPValue);
              m_paramsSupport.GenerateDefaultOutputPath(IN_TRADE_AREA_LAYER1, "OutputFeatureClass");
              m_paramsSupport.PopulateOutputDataElement(null, "OutputFeatureClass");
            }
          }

          // The second layer's geometry is tested whatever the first test found.
          m_paramsSupport.TestGeometryType(IN_TRADE_AREA_LAYER2, new esriGeometryType[] { esriGeometryType.esriGeometryPolygon }, ref exceptionRaised);
          IGPValue pStoreValue = m_paramsSupport.UnpackGPValue(IN_STORE_LAYER);
          IDETable store = m_ipGPUtilities.DecodeDETable(pStoreValue);
          // The two store ID fields are tested for emptiness only when a store table was decoded;
          // otherwise neither is checked.
          if (store != null)
          {
              m_paramsSupport.TestEmptiness(IN_STORE_LAYER_ID_FIELD, ref exceptionRaised);
              m_paramsSupport.TestEmptiness(IN_TA_STORE_ID_FIELD, ref exceptionRaised);
          }

          if (CreateReport)
          {
              exceptionRaised |= m_paramsSupport.TestStringParam(IN_REPORT_NAME, Common.RMW.GetStr("IDS_MONITOR_TRADE_AREA", this));
              exceptionRaised |= m_paramsSupport.TestStringParam(IN_REPORT_TITLE, Common.RMW.GetStr("IDS_MONITOR_TRADE_AREA", this));
              exceptionRaised |= m_paramsSupport.TestDirectoryParam(OUT_REPORT_FOLDER, m_ReportOutputDirectoryDefault, false);
          }

          IGPValue outputVal = m_paramsSupport.UnpackGPValue("OutputFeatureClass");
          Common.GPFunctionUtilities.ParseOutputDEFeatureClass(outputVal, m_paramsSupport.EnvManager, ref m_wsType, ref m_workspacePath, ref m_FCName, ref m_layerPath);
        }
        catch (Exception ex)
        {
          Common.MsgUtilities.ShowErrorDlg(ex);
        }
        
		return m_paramsSupport.ParamMessages;
      }
    }
    #endregion

    /// <summary>
    /// Returns an empty field set until both trade-area layers and all four field names are set,
    /// which InitFunction does before it creates the output feature class. The geometry field
    /// copies the first layer's. A1 to A4 and U are doubles, ID and NAME are 255-character strings
    /// for the combined "x (item) vs. y (item)" text, and ID1, ID2, NAME1 and NAME2 take the type
    /// of their source fields so that SetTypedValue can store raw values.
    /// </summary>
    protected override IFields GetOutputFields()
    {
      IFieldsEdit fields = new FieldsClass();

      if (m_TradeAreaLayerPeriodOne != null && m_TradeAreaLayerPeriodTwo != null &&
        m_IDFieldNamePeriodOne != "" && m_NameFieldNamePeriodOne != "" &&
        m_IDFieldNamePeriodTwo != "" && m_NameFieldNamePeriodTwo != "")
      {
        fields.AddField(AnalysisUtilities.GetGeomtryField(m_TradeAreaLayerPeriodOne.FeatureClass));
        fields.AddField(AnalysisUtilities.CreateField("A1", 10, esriFieldType.esriFieldTypeDouble));
        fields.AddField(AnalysisUtilities.CreateField("A2", 10, esriFieldType.esriFieldTypeDouble));
        fields.AddField(AnalysisUtilities.CreateField("A3", 10, esriFieldType.esriFieldTypeDouble));
        fields.AddField(AnalysisUtilities.CreateField("A4", 10, esriFieldType.esriFieldTypeDouble));
        fields.AddField(AnalysisUtilities.CreateField("ID", 255, esriFieldType.esriFieldTypeString));
        fields.AddField(AnalysisUtilities.CreateField("NAME", 255, esriFieldType.esriFieldTypeString));
        fields.AddField(AnalysisUtilities.CreateField("U", 10, esriFieldType.esriFieldTypeDouble));

        IField field = AnalysisUtilities.GetField(m_TradeAreaLayerPeriodOne.FeatureClass, m_IDFieldNamePeriodOne);
        fields.AddField(AnalysisUtilities.CreateField("ID1", 255, field.Type, true));

        field = AnalysisUtilities.GetField(m_TradeAreaLayerPeriodTwo.FeatureClass, m_IDFieldNamePeriodTwo);
        fields.AddField(AnalysisUtilities.CreateField("ID2", 255, field.Type, true));

        field = AnalysisUtilities.GetField(m_TradeAreaLayerPeriodOne.FeatureClass, m_NameFieldNamePeriodOne);
        fields.AddField(AnalysisUtilities.CreateField("NAME1", 255, field.Type));

        field = AnalysisUtilities.GetField(m_TradeAreaLayerPeriodTwo.FeatureClass, m_NameFieldNamePeriodTwo);
        fields.AddField(AnalysisUtilities.CreateField("NAME2", 255, field.Type));

        // The long-description field is built directly instead of through CreateField;
        // ExecuteFunction finds its index through the field map, and SetFeatureParameters fills it
        // with "name1 vs. name2".
        IFieldEdit feLongDescr = new FieldClass();
        feLongDescr.Type_2 = esriFieldType.esriFieldTypeString;
        feLongDescr.Name_2 = LONG_DESCR;
        feLongDescr.Length_2 = 255;
        fields.AddField(feLongDescr);
      }

      return fields;
    }

    #endregion

    #region Properties
    /// <summary>
    /// Gates all report work: base init and validation, the report folder and table, report rows,
    /// image registration and final report creation. Feature-class output and the image files are
    /// produced either way.
    /// </summary>
    bool CreateReport
    {
        get
        {
            return Common.DatasetUtilities.IsDatasetAvailable;
        }
    }
    /// <summary>
    /// The public property always reads false and its setter discards the value; map drawing is
    /// decided by m_ShowMap in InitFunction.
    /// </summary>
    [Obsolete("This parameter is ignored")]
    public bool ShowMap
    {
				get
				{
					return false;
				}
				set
				{
				}
    }
    #endregion

    #region private members
    /// <summary>
    /// Number of rays cast around the distribution point when computing U; each step turns the ray
    /// by 2π/K, which is 10 degrees for 36.
    /// </summary>
    public const int K = 36;
		/// <summary>
		/// Pixel size used by CreatePixelBounds and so by CreateExporter.
		/// </summary>
		public const int ImageHeight = 871;
		public const int ImageWidth = 1232;

    /// <summary>
    /// Per-period state filled by InitFunction: the layer, the chosen ID and name field names, and
    /// their indexes in that layer's feature class. SetFeatureParameters and ExecuteFunction read
    /// these values.
    /// </summary>
    IFeatureLayer m_TradeAreaLayerPeriodOne;
    string m_IDFieldNamePeriodOne;
    int m_IDFieldIndexPeriodOne;
    string m_NameFieldNamePeriodOne;
    int m_NameFieldIndexPeriodOne;

    IFeatureLayer m_TradeAreaLayerPeriodTwo;
    string m_IDFieldNamePeriodTwo;
    int m_IDFieldIndexPeriodTwo;
    string m_NameFieldNamePeriodTwo;
    int m_NameFieldIndexPeriodTwo;

    /// <summary>
    /// Query templates for period-two lookups, built once in InitFunction with the period-two
    /// workspace's identifier delimiters; {0} takes the field name and {1} the ID.
    /// </summary>
    string m_WhereClauseForNumber;
    string m_WhereClauseForString;

    private IFeatureLayer m_StoreLayer;
    private string m_StoreIDFieldName;
    private bool m_StoreIDFieldIsString;
    private string m_TradeAreaStoreIDFieldName;

    private string m_ReportName;
    private string m_ReportTitle;

    private string m_reportOutputDirectory;
    private string m_ReportOutputDirectoryDefault;
    /// <summary>
    /// True only when this run created the report output directory, so CheckCancelMessage deletes
    /// only a folder that this run made.
    /// </summary>
    private bool m_reportOutputDirectoryCreated;

		/// <summary>
		/// Output feature class with its reusable buffer and insert cursor; the buffer is refilled
		/// and inserted for each overlapping pair.
		/// </summary>
		private IFeatureClass m_OutputFeatureClass;
		private IFeatureBuffer m_OutputBuffer;
		private IFeatureCursor m_OutputCursor;

		private Hashtable m_VisitedPolygons = new Hashtable();
  	private BAInterfaces.IReportTemplateMetadata m_ReportTemplateMetadata;
		private BAInterfaces.IReportMetadata m_ReportMetadata;
		/// <summary>
		/// View used for map images: the document's active view or, when there is none, a map whose
		/// two trade-area layers are added in InitFunction and removed again afterwards.
		/// </summary>
		private IActiveView m_CurrentView;

    /// <summary>
    /// Report table with its row buffer and insert cursor, opened only when CreateReport holds;
    /// otherwise they stay null and the finally block in ExecuteFunction skips them.
    /// </summary>
    private ITable m_reportTable;
		private IRowBuffer m_reportOutputBuffer;
		private ICursor m_reportOutputCursor;

		/// <summary>
		/// Maps a report field's program name, such as "A1" or "ID", to its index in the report
		/// table; SetFeatureParameters uses it when it is given a Hashtable.
		/// </summary>
		private Hashtable m_reportProgName2FieldIndex = new Hashtable();

		/// <summary>
		/// Index of the long-description field in the output class, set in ExecuteFunction before
		/// any row is written.
		/// </summary>
		int m_idxLongDescr = -1;
		/// <summary>
		/// Labels for the two periods that appear in the ID and NAME text; InitFunction makes them
		/// differ when both layers would give the same name.
		/// </summary>
		private string m_Item1Name = string.Empty;
		private string m_Item2Name = string.Empty;

		/// <summary>
		/// The switch that actually controls map drawing, settled in InitFunction; when it is
		/// false, each pair gets a 1×1 white JPEG instead.
		/// </summary>
		private bool m_ShowMap = true;
		/// <summary>
		/// Report template folder that supplies the template metadata, its ReportNameVar variable
		/// and the Analysis table.
		/// </summary>
		private const string MEASURE_CANNIBALIZATION_TEMPLATE_FOLDER = "Measure Cannibalization";
		private string m_reportFileName = string.Empty;


    /// <summary>
    /// Rectangle from (0,0) to (ImageWidth, ImageHeight), that is 1232 by 871 pixels.
    /// </summary>
    private ESRI.ArcGIS.esriSystem.tagRECT CreatePixelBounds()
    {
      tagRECT pixelBounds = new tagRECT();

        pixelBounds.left = 0;
        pixelBounds.top = 0;
        pixelBounds.right = ImageWidth;
        pixelBounds.bottom = ImageHeight;

      return pixelBounds;
    }

    /// <summary>
    /// JPEG exporter at 96 dpi whose pixel bounds are the 1232 by 871 rectangle from
    /// CreatePixelBounds.
    /// </summary>
    private IExport CreateExporter(IActiveView activeView)
    {
      IExport pExporter = new ExportJPEGClass();
      pExporter.Resolution = 96;
      tagRECT pbounds = CreatePixelBounds();
      IEnvelope pEnv = new EnvelopeClass();
      pEnv.PutCoords(pbounds.left, pbounds.top, pbounds.right, pbounds.bottom);
      pExporter.PixelBounds = pEnv;

      return pExporter;
    }

    #endregion

    #region Overridable Class Implementation
    /// <summary>
    /// Layers and field names are decoded before the output feature class is created, and
    /// GetOutputFields returns fields only once they are set. The output insert cursor is buffered,
    /// so inserts are complete only after Flush. The method also prepares the map view, sets up the
    /// report folder and table when CreateReport holds, and reads the store ID field type. It
    /// returns the base result, or true when no report is made.
    /// </summary>
    protected override bool InitFunction(IGPMessages messages)
    {
      bool initialized = true;
      if (CreateReport)
      {
        initialized = base.InitFunction(messages);
      }

      m_TradeAreaLayerPeriodOne = m_paramsSupport.DecodeFeatureLayer(IN_TRADE_AREA_LAYER1);
      m_IDFieldNamePeriodOne = m_paramsSupport.GetField(IN_TRADE_AREA_LAYER_ID_FIELD1).Name;
      m_NameFieldNamePeriodOne = m_paramsSupport.GetField(IN_TRADE_AREA_LAYER_NAME_FIELD1).Name;

      m_TradeAreaLayerPeriodTwo = m_paramsSupport.DecodeFeatureLayer(IN_TRADE_AREA_LAYER2);
      m_IDFieldNamePeriodTwo = m_paramsSupport.GetField(IN_TRADE_AREA_LAYER_ID_FIELD2).Name;
      m_NameFieldNamePeriodTwo = m_paramsSupport.GetField(IN_TRADE_AREA_LAYER_NAME_FIELD2).Name;

      // both layers get a distinguishing suffix if their names coincide
      m_Item1Name = GenerateItemName(m_TradeAreaLayerPeriodOne);
      m_Item2Name = GenerateItemName(m_TradeAreaLayerPeriodTwo);
      if (m_Item1Name == m_Item2Name)
      {
        m_Item1Name = string.Format(Common.RMW.GetStr("IDS_TRACK_TRADE_AREA_CHANGE_ITEM1_POSTFIX", this), m_Item1Name);
        m_Item2Name = string.Format(Common.RMW.GetStr("IDS_TRACK_TRADE_AREA_CHANGE_ITEM2_POSTFIX", this), m_Item2Name);
      }

      // The delimiters come from the period-two workspace because both templates only query that
      // layer. For example, with double-quote delimiters, field CODE and ID 7 give "CODE" = 7, and
      // for a text field "CODE" LIKE '7'.
      ISQLSyntax sqlSyntax = (m_TradeAreaLayerPeriodTwo as IDataset).Workspace as ISQLSyntax;
      string leftDelim = sqlSyntax.GetSpecialCharacter(esriSQLSpecialCharacters.esriSQL_DelimitedIdentifierPrefix);
      string rightDelim = sqlSyntax.GetSpecialCharacter(esriSQLSpecialCharacters.esriSQL_DelimitedIdentifierSuffix);
      m_WhereClauseForNumber = leftDelim + "{0}" + rightDelim + " = {1}";
      m_WhereClauseForString = leftDelim + "{0}" + rightDelim + " LIKE '{1}'";

      m_StoreLayer = m_paramsSupport.DecodeFeatureLayer(IN_STORE_LAYER);
      m_StoreIDFieldName = m_paramsSupport.GetField(IN_STORE_LAYER_ID_FIELD).Name;
      m_TradeAreaStoreIDFieldName = m_paramsSupport.GetField(IN_TA_STORE_ID_FIELD).Name;

      m_ReportName = m_paramsSupport.GetStringValue(IN_REPORT_NAME);
      m_ReportTitle = m_paramsSupport.GetStringValue(IN_REPORT_TITLE);
      m_reportOutputDirectory = m_paramsSupport.GetGPValueAsText(OUT_REPORT_FOLDER);

      // Field indexes are looked up once here and reused for every feature; FindField yields -1 if
      // a name is absent.
      m_IDFieldIndexPeriodOne = m_TradeAreaLayerPeriodOne.FeatureClass.Fields.FindField(m_IDFieldNamePeriodOne);
      m_IDFieldIndexPeriodTwo = m_TradeAreaLayerPeriodTwo.FeatureClass.Fields.FindField(m_IDFieldNamePeriodTwo);
      m_NameFieldIndexPeriodOne = m_TradeAreaLayerPeriodOne.FeatureClass.Fields.FindField(m_NameFieldNamePeriodOne);
      m_NameFieldIndexPeriodTwo = m_TradeAreaLayerPeriodTwo.FeatureClass.Fields.FindField(m_NameFieldNamePeriodTwo);

      m_OutputFeatureClass = CreateOutputFeatureClass();
      m_OutputBuffer = m_OutputFeatureClass.CreateFeatureBuffer();
      // Insert(true) requests a buffered cursor, so rows may stay in memory until Flush runs in
      // ExecuteFunction's finally block or in CleanUpFunction.
      m_OutputCursor = m_OutputFeatureClass.Insert(true);

      // The flag is set before the folder is created, so it records whether this run made the
      // folder.
      m_reportOutputDirectoryCreated = !Directory.Exists(m_reportOutputDirectory);
      if (m_reportOutputDirectoryCreated)
        Directory.CreateDirectory(m_reportOutputDirectory);

      // The template metadata is loaded whether or not a report is made, because ExecuteFunction
      // reads its map size and MonitorType text in both cases; its ReportNameVar text is
      // overwritten with this tool's report name.
      m_ReportTemplateMetadata = ReportingRuntime.ReportFrameworkUtilities.FindReportTemplateMetadata(MEASURE_CANNIBALIZATION_TEMPLATE_FOLDER);
      BAInterfaces.IReportVariableInfo reportNameVariable = ((Common.ReportTemplateMetadata)m_ReportTemplateMetadata).ReportVariables.GetByName("ReportNameVar");
      reportNameVariable.Text = Common.RMW.GetStr("IDS_TRACK_TA_REPORT_NAME", this);

      if (CreateReport)
      {
        List<object> reportItems;
        // CreateReportFolder fills the output folder from the template and hands back report
        // items, which are added to the tool outputs.
        m_ReportMetadata = ReportingRuntime.ReportFrameworkUtilities.CreateReportFolder(m_ReportTemplateMetadata, m_reportOutputDirectory, "Report.rpt", m_ReportTitle, out reportItems);
        m_outputItems.AddRange(reportItems);
      }

      // map images are only drawn when a view with a screen display is at hand
      m_ShowMap = false;
      try
      {
        // Without a document view, the map from the default document, or else a new empty map, is
        // used instead and gets both trade-area layers so that they can be drawn.
        m_CurrentView = Common.Utilities.GetDocumentActiveView();
        if (m_CurrentView == null)
        {
          IMap map = Common.Utilities.GetMapFromDefaultMXD();
          if (map == null)
            map = new MapClass();

          m_CurrentView = map as IActiveView;
          map.AddLayer(m_TradeAreaLayerPeriodOne);
          map.AddLayer(m_TradeAreaLayerPeriodTwo);
        }
        m_ShowMap = m_CurrentView != null && m_CurrentView.ScreenDisplay != null;
      }
      catch
      {
        // On any failure, map images are turned off and the temporary layers are removed from the
        // view's focus map.
        m_ShowMap = false;
        if (m_CurrentView != null)
        {
          m_CurrentView.FocusMap.DeleteLayer(m_TradeAreaLayerPeriodOne);
          m_CurrentView.FocusMap.DeleteLayer(m_TradeAreaLayerPeriodTwo);
        }
      }

      if (CreateReport)
      {
        // Any earlier Analysis feature class in the report folder is deleted first; a failure
        // there is only traced and does not stop initialization.
        IWorkspace reportWorkspace = base.CreateWorkspace(m_reportOutputDirectory, Common.DBUtilities.WorkspaceType.Shapefile);
        try
        {
          IDataset oldAnalysis = ((IFeatureWorkspace)reportWorkspace).OpenFeatureClass("Analysis") as IDataset;
          Common.DBUtilities.DeleteDataset(oldAnalysis);
        }
        catch (Exception ex)
        {
          Common.Logger.Trace(ex.ToString());
        }

        // The report's Analysis table and its field indexes are cached so that every report row
        // can be filled by program name.
        Common.ReportTemplateMetadata.ReportTableInfo tableInfo = m_ReportTemplateMetadata.GetDataTableByProgName("Analysis") as Common.ReportTemplateMetadata.ReportTableInfo;
        m_reportTable = tableInfo.ITable;
        m_outputItems.Add(m_reportTable);

        m_reportProgName2FieldIndex = new Hashtable();
        foreach (object fieldItem in tableInfo.Fields)
        {
          Common.ReportTemplateMetadata.ReportTableInfo.FieldInfo fieldInfo = fieldItem as Common.ReportTemplateMetadata.ReportTableInfo.FieldInfo;
          m_reportProgName2FieldIndex[fieldInfo.ProgName] = tableInfo.GetFieldByProgName(fieldInfo.ProgName).FieldIndex;
        }

        m_reportOutputBuffer = m_reportTable.CreateRowBuffer();
        // The report cursor is unbuffered, unlike the feature-class cursor.
        m_reportOutputCursor = m_reportTable.Insert(false);
      }

      m_StoreIDFieldIsString = false;
      if (m_StoreLayer != null)
      {
        IFields storeFields = m_StoreLayer.FeatureClass.Fields;
        m_StoreIDFieldIsString = storeFields.get_Field(storeFields.FindField(m_StoreIDFieldName)).Type == esriFieldType.esriFieldTypeString;
      }

      return initialized;
    }

    /// <summary>
    /// Throws a user-info exception if either layer has no features, then pairs each period-one
    /// feature with the period-two features found by its ID. Only pairs whose shapes intersect are
    /// written, each to the output class and, with CreateReport, to the report table, along with
    /// one JPEG per pair. Cursors are flushed and released in the finally block even on cancel. If
    /// no pair overlapped it throws; otherwise it builds the report and saves the output layer
    /// file.
    /// </summary>
    protected override void ExecuteFunction(IGPMessages messages)
    {
      base.ExecuteFunction(messages);

      if (m_TradeAreaLayerPeriodOne.FeatureClass.FeatureCount(null) == 0)
        throw new Common.BAGPUserInfoException(80151);
      if (m_TradeAreaLayerPeriodTwo.FeatureClass.FeatureCount(null) == 0)
        throw new Common.BAGPUserInfoException(80152);

      // The long-description index is found through the field map, because the stored field name
      // may differ from LONG_DESCR.
      m_idxLongDescr = m_OutputFeatureClass.FindField(m_fieldMap.OrigName2FixedName(LONG_DESCR));
      
      // The view's extent is saved here and restored after the loop, because drawing each pair
      // moves the view to that pair's extent.
      IEnvelope reportMapExtent = null;
      if (m_ShowMap)
      {
	    // create the pixel bounds
		tagRECT pixelBounds = CreatePixelBounds();
        // save original extent
        reportMapExtent = m_CurrentView.Extent;
      }

      // Counts overlapping pairs; a count of zero after the loop stops the run with a user-info
      // exception.
      int cannibalizedCount = 0;

			// Numbers the per-pair image files. It rises only for overlapping pairs, so the names
			// run MeasureCannibalization0.jpg, MeasureCannibalization1.jpg and so on.
			int exportIndex = 0;
      IFeatureCursor cursorOne = m_TradeAreaLayerPeriodOne.Search(null, false);
      try
      {
        IFeature tradeAreaFeatureOne;

      double reportMapWidth = 0;
      double reportMapHeight = 0;

    {
      // The template's map frame size is scaled by 96/1440, from 1/1440-inch units to 96-dpi
      // pixels; for example, a width of 14400 gives 960 pixels.
      tagPOINT pSZ = ReportingRuntime.ReportFrameworkUtilities.GetExportRect(m_ReportTemplateMetadata, m_ReportTemplateMetadata.MapInfo.Name, true);
      reportMapWidth = pSZ.x * 96.0 / 1440.0;
      reportMapHeight = pSZ.y * 96.0 / 1440.0;
    }

    tagRECT pixelBounds = new tagRECT();
    {
        pixelBounds.top = 0;
        pixelBounds.left = 0;
        // Adding 0.5 before the int cast rounds to the nearest pixel, so 959.6 becomes 960.
        pixelBounds.right = (int) (0.5 + reportMapWidth);
        pixelBounds.bottom = (int) (0.5 + reportMapHeight);
    }

        // CheckCancelMessage either returns true or throws, so the loop ends only when the cursor
        // is exhausted or the user cancels.
        while ((tradeAreaFeatureOne = cursorOne.NextFeature()) != null && CheckCancelMessage())
        {
          // Shapes are marked as not known to be simple and then simplified before the topological
          // operations that follow.
          ITopologicalOperator2 leftGeom = (ITopologicalOperator2)tradeAreaFeatureOne.Shape;
          leftGeom.IsKnownSimple = false;
          leftGeom.Simplify();

          IFeatureCursor cursorTwo = null;
          try
          {
          // Period-two features are found by the period-one ID converted to text;
          // GetTradeAreaFeatureCursor chooses equality or LIKE based on the period-two field type.
          cursorTwo = GetTradeAreaFeatureCursor(Convert.ToString(tradeAreaFeatureOne.get_Value(m_IDFieldIndexPeriodOne)));
          // A null cursor means the ID could not be parsed for a numeric field. continue skips only
          // this feature, so the remaining features of the first layer are still compared.
          if (cursorTwo == null)
            continue;

          IFeature tradeAreaFeatureTwo;
          while ((tradeAreaFeatureTwo = cursorTwo.NextFeature()) != null && CheckCancelMessage())
          {
            ITopologicalOperator2 rightGeom = (ITopologicalOperator2)tradeAreaFeatureTwo.Shape;
            rightGeom.IsKnownSimple = false;
            rightGeom.Simplify();

            // Intersection and union are computed on shape copies, which leaves the features' own
            // shapes untouched.
            IGeometry intersection = AnalysisUtilities.IntersectGeometries(tradeAreaFeatureOne.ShapeCopy, tradeAreaFeatureTwo.ShapeCopy);

            // Only overlapping pairs produce output; pairs with matching IDs but disjoint shapes
            // are skipped.
            if (!intersection.IsEmpty)
            {
              cannibalizedCount++;

              IGeometry union = AnalysisUtilities.UnionGeometries(tradeAreaFeatureOne.ShapeCopy, tradeAreaFeatureTwo.ShapeCopy);

              #region calculate U
              // Rays start at the matching store point when the store layer supplies one, and
              // otherwise at the period-one trade area's centroid.
              IPoint distributionPoint = GetDistributionPoint(tradeAreaFeatureOne);

              IPoint toPoint = new PointClass();
              // The ray length is the distance from the start point to the farthest corner of the
              // union envelope, so every ray reaches the polygon edges. From the centre of a 6 by 8
              // envelope that is 5.
              toPoint.X = distributionPoint.X + FarthestCornerDistance(distributionPoint, union.Envelope);
              toPoint.Y = distributionPoint.Y;

              // The ray first points along +X and is then turned a quarter turn counterclockwise
              // to point along +Y before the loop starts.
              IPolyline line = new PolylineClass();
              line.FromPoint = distributionPoint;
              line.ToPoint = toPoint;
              ((ITransform2D)line).Rotate(distributionPoint, Math.PI / 2);

              double sum = 0.0;
              double sumX = 0.0;
              double sumY = 0.0;

              // Each pass turns the ray 2π/K clockwise before measuring, so the 36 rays sit at
              // 10-degree steps and the last one ends back on +Y. For every ray the loop records
              // how much of it lies inside each trade area.
              for (int i = 0; i < K; i++)
              {
                ((ITransform2D)line).Rotate(distributionPoint, -Math.PI / K * 2);

                double segment1 = 0.0;
                double segment2 = 0.0;
                int dataset = 0;
                // If either length fails, the failure is traced and that length stays 0; dataset
                // records which layer failed, 0 for the first and 1 for the second.
                try
                {
                  segment1 = IntersectionLength(tradeAreaFeatureOne.ShapeCopy, line);
                  dataset++;
                  segment2 = IntersectionLength(tradeAreaFeatureTwo.ShapeCopy, line);
                }
                catch (Exception exc)
                {
                  Common.Logger.Trace(string.Format("IntersectionLength failed: Layer {0}, FID={1}, i={2}\n", dataset, tradeAreaFeatureOne.OID, i) + exc.Message);
                }

                sum += Math.Pow(segment1 - segment2, 2);
                sumX += Math.Pow(segment1, 2);
                sumY += Math.Pow(segment2, 2);
              }

              // U is the root-mean-square difference of the ray lengths divided by the sum of the
              // two root-mean-square lengths, so it lies between 0 and 1. Identical lengths on
              // every ray give 0. Lengths 3 and 0 on every ray give sqrt(9)/(3+0)=1. If both sums
              // are 0 the result is NaN.
              double U = Math.Sqrt(sum / K) / (Math.Sqrt(sumX / K) + Math.Sqrt(sumY / K));
              #endregion

              ITopologicalOperator2 uGeom = (ITopologicalOperator2)union;
              // Union minus intersection is the area covered by only one of the two periods; it
              // becomes both the output shape and the mapped polygon.
              IGeometry simDifference = uGeom.Difference(intersection);

              // m_fieldMap could be Hashtable or FieldMapUtils
              SetFeatureParameters(m_OutputBuffer, m_fieldMap,tradeAreaFeatureOne, tradeAreaFeatureTwo, union, intersection, simDifference, U);

              // The same buffer is reused for every pair; the values set in SetFeatureParameters
              // replace the previous pair's values before each insert.
              m_OutputCursor.InsertFeature(m_OutputBuffer);

              if (CreateReport)
              {
                  SetFeatureParameters(m_reportOutputBuffer, m_reportProgName2FieldIndex, tradeAreaFeatureOne, tradeAreaFeatureTwo, union, intersection, simDifference, U);
                  m_reportOutputCursor.InsertRow(m_reportOutputBuffer);
              }

              // The image path is built before drawing so that the report can reference it whether
              // a map image or a placeholder is written.
              string imPath = Path.Combine(m_reportOutputDirectory, "MeasureCannibalization" + (exportIndex++) + ".jpg");
              string id1 = Convert.ToString(tradeAreaFeatureOne.get_Value(m_IDFieldIndexPeriodOne));
              string id2 = Convert.ToString(tradeAreaFeatureTwo.get_Value(m_IDFieldIndexPeriodTwo));

              if (m_ShowMap)
              {
                  #region Create bitmap file
                  // The symmetric-difference polygon is drawn in semi-transparent green with alpha
                  // 100, and the view is zoomed to the union's envelope before ImageCreator
                  // renders it at the pixel size derived from the template.
                  using (GPMeasureCannibalization.MapPainter mapPainter = new GPMeasureCannibalization.MapPainter(m_CurrentView))
                  {
                    // draw map image
                    mapPainter.DrapPolygon(simDifference as IPolygon, Color.FromArgb(100, 0, 210, 0));
                    m_CurrentView.Extent = union.Envelope;

                    Common.ImageCreator imageCreator = new Common.ImageCreator(m_CurrentView);
                    imageCreator.CreateImage(imPath, union.Envelope, pixelBounds);
                  }
                  #endregion
              }
              else
              {
                  // Without a map, a 1×1 white JPEG is still written at imPath, so every report
                  // image entry points to an existing file.
                  Bitmap bitmap = new Bitmap(1,1);
                  Graphics graphics = Graphics.FromImage(bitmap);
                  graphics.FillRectangle(new SolidBrush(Color.White), 0, 0, 1, 1);
                  bitmap.Save(imPath, System.Drawing.Imaging.ImageFormat.Jpeg);
              }

              if (CreateReport)
              {
                  // The doubled braces in the format produce literal braces. With table name T,
                  // IDs 7 and 7 and item names A and B, the condition reads {T.ID} <> '7 (A) vs. 7
                  // (B)'.
                  Common.ReportTemplateMetadata.ReportTableInfo table = m_ReportMetadata.Tables.get_item(0) as Common.ReportTemplateMetadata.ReportTableInfo;
                  // The image is suppressed on every report row whose ID differs from "id1 (item1)
                  // vs. id2 (item2)".
                  string template = string.Format("{{{0}.{1}}} <> '{2}'", table.Name, "ID", string.Format("{0} ({1}) vs. {2} ({3})", id1, m_Item1Name, id2, m_Item2Name));

                  BAInterfaces.IImageInfo image = m_ReportMetadata.Images.CreateItem();
                  image.FileName = imPath;
                  image.SuppressCondition = template;
                  m_ReportMetadata.Images.Add(image);
              }
            }
          }
          }
          finally
          {
          // The period-two cursor is released after each period-one feature, including after
          // continue or an exception.
          if (cursorTwo != null)
            if (Marshal.IsComObject(cursorTwo)) Marshal.ReleaseComObject(cursorTwo);
          }
        }
      }
      finally
      {
        // Both insert cursors are flushed so that buffered rows are written, then released and set
        // to null so that CleanUpFunction does not flush them a second time.
        if (cursorOne != null)
          if (Marshal.IsComObject(cursorOne)) Marshal.ReleaseComObject(cursorOne);

        if (m_OutputCursor != null)
        {
          m_OutputCursor.Flush();
          if (Marshal.IsComObject(m_OutputCursor)) Marshal.ReleaseComObject(m_OutputCursor);
          m_OutputCursor = null;
        }

        if (m_reportOutputCursor != null)
        {
          m_reportOutputCursor.Flush();
          if (Marshal.IsComObject(m_reportOutputCursor)) Marshal.ReleaseComObject(m_reportOutputCursor);
          m_reportOutputCursor = null;
        }

        // When no map document is present, the trade-area layers added in InitFunction are removed
        // from the view again.
        if (Common.Utilities.GetMxDocumentObject() == null && m_CurrentView != null)
        {
          m_CurrentView.FocusMap.DeleteLayer(m_TradeAreaLayerPeriodOne);
          m_CurrentView.FocusMap.DeleteLayer(m_TradeAreaLayerPeriodTwo);
        }
      }

			// With no overlapping pair there is nothing to report, so the run stops here with a
			// user-info exception, after the cursors have been closed.
			if (cannibalizedCount < 1)
				throw new Common.BAGPUserInfoException(80153);

			if (m_ShowMap)
			{
				// restore original extent
				m_CurrentView.Extent = reportMapExtent;
			}

      // Custom Report work

            Common.ReportTemplateMetadata.TextObjectInfo info = ((Common.ReportTemplateMetadata)m_ReportTemplateMetadata).TextObjects.GetByName("MonitorType");
            // The template's MonitorType text, if the template has one, is set to this tool's
            // caption.
            if (info != null)
            {
                info.Text = Common.RMW.GetStr("IDS_TRACK_TA_CHANGES_CAPTION", this);
            }


            // The report is written to Report.rpt inside the output folder, and ReportFileName
            // returns that path afterwards.
            if (CreateReport)
            {
                m_ReportMetadata.Report.Title = m_ReportTitle;

                m_reportFileName = Path.Combine(m_reportOutputDirectory, "Report.rpt");
                m_ReportMetadata.Report.FileName = m_reportFileName;
                List<object> outItems;
                ReportingRuntime.ReportFrameworkUtilities.CreateReport(m_ReportMetadata, m_ReportTemplateMetadata, out outItems, base.ReportFormats);

                m_outputItems.AddRange(outItems);
            }

            #region Create Feature Layer
            // The output class is wrapped in a new layer that uses the analysis renderer and is
            // named after the folder holding m_layerPath, so a path ending in Out\result.lyr gives
            // the name Out. The layer is then saved to m_layerPath, and a failed save throws.
            IFeatureLayer pFL = new FeatureLayerClass();
            pFL.FeatureClass = m_OutputFeatureClass;
            m_outputItems.Add(pFL);
            (pFL as IGeoFeatureLayer).Renderer = AnalysisUtilities.CreateRenderer();
            // The metadata values point at the output class and at its long-description field
            // under the name the field map gave it.
            m_metaValues.FeatureClass = m_OutputFeatureClass;
            m_metaValues.LongDescriptionFieldName = m_fieldMap.OrigName2FixedName(LONG_DESCR);
            pFL.Name = Path.GetFileName(Path.GetDirectoryName(m_layerPath));
            if (!Common.DBUtilities.SaveLayerFile(pFL, m_layerPath))
            {
                throw new Common.BAGPException(80146);
            }
            #endregion
      
    }

		/// <summary>
		/// On cancel the whole report output directory, if this run created it, is deleted before
		/// the cancel exception is rethrown.
		/// </summary>
		private bool CheckCancelMessage()
        {
			try
			{
				Common.ProgressorUtilities.CheckCancel(m_trackCancel);
			}
			catch (Common.CancelException e)
			{
                // The cancelling message is posted first, and the rethrow ends both pair loops;
                // the finally blocks in ExecuteFunction still flush and release the cursors.
                Common.ProgressorUtilities.SetMessage(m_trackCancel, Common.RMW.GetStr("IDS_CANCELLING", this));
				if (m_reportOutputDirectoryCreated && Directory.Exists(m_reportOutputDirectory))
					Directory.Delete(m_reportOutputDirectory, true);
				throw e;
			}

			return true;
		}

		/// <summary>
		/// Fills one buffer for a pair. With FieldMapUtils, indexes come from OrigName2FixedIndex,
		/// and ID1, ID2, NAME1 and NAME2 keep their source type through SetTypedValue. With a
		/// Hashtable, indexes come from program names and every text field receives a string. Any
		/// other map type throws. Only a feature buffer receives the symmetric-difference shape; a
		/// plain row buffer gets none.
		/// </summary>
		private void SetFeatureParameters(IRowBuffer buffer,  object fieldMap,IFeature feature1, IFeature feature2, IGeometry union, IGeometry intersection, IGeometry simDifference, double U)
		{
          // m_fieldMap could be Hashtable or FieldMapUtils
          Hashtable fieldMapHash = fieldMap as Hashtable;
          Common.BaseGPFunction.FieldMapUtils fieldMapUtils = fieldMap as Common.BaseGPFunction.FieldMapUtils;

			double area_i = AnalysisUtilities.PolygonArea(intersection);
			double area_u = AnalysisUtilities.PolygonArea(union);
			double area1 = AnalysisUtilities.PolygonArea(feature1.Shape);
			double area2 = AnalysisUtilities.PolygonArea(feature2.Shape);

			// All four values are percentages: A1 compares the two areas, A2 compares the overlap
			// to the union, and A3 and A4 compare the overlap to each area. For example, areas 50
			// and 40 with overlap 20 and union 70 give A1=125, A2≈28.6, A3=40 and A4=50.
			double A1 = area1 / area2 * 100;
			double A2 = area_i / area_u * 100;
			double A3 = area_i / area1 * 100;
			double A4 = area_i / area2 * 100;

            if (fieldMapUtils != null)
            {
                buffer.set_Value(fieldMapUtils.OrigName2FixedIndex("A1"), A1);
                buffer.set_Value(fieldMapUtils.OrigName2FixedIndex("A2"), A2);
                buffer.set_Value(fieldMapUtils.OrigName2FixedIndex("A3"), A3);
                buffer.set_Value(fieldMapUtils.OrigName2FixedIndex("A4"), A4);
                buffer.set_Value(fieldMapUtils.OrigName2FixedIndex("U"), U);

                SetStringValue(buffer, fieldMapUtils.OrigName2FixedIndex("NAME"),
                    string.Format("{0} ({1}) vs. {2} ({3})",
                    feature1.get_Value(m_NameFieldIndexPeriodOne), m_Item1Name,
                    feature2.get_Value(m_NameFieldIndexPeriodTwo), m_Item2Name));

                SetStringValue(buffer, fieldMapUtils.OrigName2FixedIndex("ID"),
                    string.Format("{0} ({1}) vs. {2} ({3})",
                    feature1.get_Value(m_IDFieldIndexPeriodOne), m_Item1Name,
                    feature2.get_Value(m_IDFieldIndexPeriodTwo), m_Item2Name));

                SetTypedValue(buffer, fieldMapUtils.OrigName2FixedIndex("ID1"),
                    feature1.get_Value(m_IDFieldIndexPeriodOne),
                    string.Format("{0} ({1})",
                    feature1.get_Value(m_IDFieldIndexPeriodOne), m_Item1Name));

                SetTypedValue(buffer, fieldMapUtils.OrigName2FixedIndex("ID2"),
                    feature2.get_Value(m_IDFieldIndexPeriodTwo),
                    string.Format("{0} ({1})",
                    feature2.get_Value(m_IDFieldIndexPeriodTwo), m_Item2Name));

                SetTypedValue(buffer, fieldMapUtils.OrigName2FixedIndex("NAME1"),
                    feature1.get_Value(m_NameFieldIndexPeriodOne),
                    Convert.ToString(feature1.get_Value(m_NameFieldIndexPeriodOne)));
                SetTypedValue(buffer, fieldMapUtils.OrigName2FixedIndex("NAME2"),
                    feature2.get_Value(m_NameFieldIndexPeriodTwo),
                    Convert.ToString(feature2.get_Value(m_NameFieldIndexPeriodTwo)));

                // m_idxLongDescr is the index found in ExecuteFunction rather than one taken from
                // the map, so this branch relies on that lookup having already run.
                SetStringValue(buffer, m_idxLongDescr,
                    string.Format("{0} vs. {1}",
                    feature1.get_Value(m_NameFieldIndexPeriodOne),
                    feature2.get_Value(m_NameFieldIndexPeriodTwo)));

            }
            else if (fieldMapHash != null)
            {
                buffer.set_Value((int)fieldMapHash["A1"], A1);
                buffer.set_Value((int)fieldMapHash["A2"], A2);
                buffer.set_Value((int)fieldMapHash["A3"], A3);
                buffer.set_Value((int)fieldMapHash["A4"], A4);
                buffer.set_Value((int)fieldMapHash["U"], U);

                SetStringValue(buffer, (int)fieldMapHash["NAME"],
                    string.Format("{0} ({1}) vs. {2} ({3})",
                    feature1.get_Value(m_NameFieldIndexPeriodOne), m_Item1Name,
                    feature2.get_Value(m_NameFieldIndexPeriodTwo), m_Item2Name));

                SetStringValue(buffer, (int)fieldMapHash["ID"],
                    string.Format("{0} ({1}) vs. {2} ({3})",
                    feature1.get_Value(m_IDFieldIndexPeriodOne), m_Item1Name,
                    feature2.get_Value(m_IDFieldIndexPeriodTwo), m_Item2Name));

                SetStringValue(buffer, (int)fieldMapHash["ID1"],
                    string.Format("{0} ({1})",
                    feature1.get_Value(m_IDFieldIndexPeriodOne), m_Item1Name));

                SetStringValue(buffer, (int)fieldMapHash["ID2"],
                    string.Format("{0} ({1})",
                    feature2.get_Value(m_IDFieldIndexPeriodTwo), m_Item2Name));

                SetStringValue(buffer, (int)fieldMapHash["NAME1"],
                    Convert.ToString(feature1.get_Value(m_NameFieldIndexPeriodOne)));
                SetStringValue(buffer, (int)fieldMapHash["NAME2"],
                    Convert.ToString(feature2.get_Value(m_NameFieldIndexPeriodTwo)));

                // Report tables without a long-description program name skip this field.
                if (fieldMapHash.Contains(LONG_DESCR))
                {
                    SetStringValue(buffer, (int)fieldMapHash[LONG_DESCR],
                        string.Format("{0} vs. {1}",
                        feature1.get_Value(m_NameFieldIndexPeriodOne),
                        feature2.get_Value(m_NameFieldIndexPeriodTwo)));
                }
            }
            else
                throw new Common.BAException("Unknown type of field map");

      IFeatureBuffer featureBuffer = buffer as IFeatureBuffer;

      if (featureBuffer != null)
        featureBuffer.Shape = simDifference;
		}

    /// <summary>
    /// Truncates the value to the field's declared length, so a 300-character ID written into a
    /// 255-character field keeps its first 255 characters; shorter values are stored whole.
    /// </summary>
    private void SetStringValue(IRowBuffer buffer, int fieldIdx, string value)
    {
      int maxLength = Math.Min(buffer.Fields.get_Field(fieldIdx).Length, value.Length);
      buffer.set_Value(fieldIdx, value.Substring(0, maxLength));
    }

    /// <summary>
    /// Text fields get the text, cut to the field length. Other fields get the raw value.
    /// </summary>
    private void SetTypedValue(IRowBuffer buffer, int fieldIdx, object value, string text)
    {
      if (buffer.Fields.get_Field(fieldIdx).Type == esriFieldType.esriFieldTypeString)
        SetStringValue(buffer, fieldIdx, text);
      else
        buffer.set_Value(fieldIdx, value);
    }

    /// <summary>
    /// Distance from a point to the envelope corner farthest from it.
    /// </summary>
    private double FarthestCornerDistance(IPoint from, IEnvelope env)
    {
      // For example, from (0,0) to an envelope spanning x from -1 to 6 and y from 2 to 10, dx=6
      // and dy=10, giving about 11.66.
      double dx = Math.Max(Math.Abs(env.XMin - from.X), Math.Abs(env.XMax - from.X));
      double dy = Math.Max(Math.Abs(env.YMin - from.Y), Math.Abs(env.YMax - from.Y));
      return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// The one-dimensional intersection of a polygon with the ray is a polyline made of every piece
    /// of the ray inside the polygon, so a ray that crosses a concave shape twice counts both
    /// pieces.
    /// </summary>
    double IntersectionLength(IGeometry geometry, IPolyline line)
		{
			ITopologicalOperator tOp = (ITopologicalOperator)geometry;
			IPolyline polyline = (IPolyline) tOp.Intersect(line, esriGeometryDimension.esriGeometry1Dimension);
			return polyline.Length;
		}

    /// <summary>
    /// Looks up the store whose ID equals the feature's associated store ID and returns a copy of
    /// that store's point, reading only the first match. The trade area's centroid is used instead
    /// when there is no store layer, when the store ID field is numeric and the ID does not parse
    /// as a number, or when no store matches. A missing store ID field throws.
    /// </summary>
    private IPoint GetDistributionPoint(IFeature feature)
    {
      IPoint point = null;

      if (m_StoreLayer != null)
      {
        IQueryFilter queryFilter = new QueryFilterClass();

        // The store-ID index comes from the period-one layer, and ExecuteFunction passes only
        // period-one features to this method.
        int tradeAreaStoreIdx = m_TradeAreaLayerPeriodOne.FeatureClass.Fields.FindField(m_TradeAreaStoreIDFieldName);
        ISQLSyntax pSQL = (m_StoreLayer.FeatureClass as IDataset).Workspace as ISQLSyntax;
        string leftDelim = pSQL.GetSpecialCharacter(esriSQLSpecialCharacters.esriSQL_DelimitedIdentifierPrefix);
        string rightDelim = pSQL.GetSpecialCharacter(esriSQLSpecialCharacters.esriSQL_DelimitedIdentifierSuffix);

        IFields pFields = m_StoreLayer.FeatureClass.Fields;
        int idx = pFields.FindField(m_StoreIDFieldName);
        if (idx == -1)
          throw new dalraRa.Common.BAException("Store ID Field not found");
        IField pField = m_StoreLayer.FeatureClass.Fields.get_Field(idx);

        string quote = string.Empty;

        string storeId = feature.get_Value(tradeAreaStoreIdx).ToString();
        // Text IDs are wrapped in single quotes with inner quotes doubled, so A'1 becomes 'A''1';
        // numeric IDs are inserted unquoted once they parse as a number.
        if (pField.Type == esriFieldType.esriFieldTypeString)
        {
          quote = "'";
          storeId = storeId.Replace("'", "''");
        }
        else
        {
          double numericStoreId;
          if (!double.TryParse(storeId, out numericStoreId))
            return (feature.ShapeCopy as IArea).Centroid;
        }

        // With double-quote delimiters, field SID and store ID 12 give "SID" = 12.
        queryFilter.WhereClause = string.Format("{0}{1}{2} = {3}{4}{5}", leftDelim, m_StoreIDFieldName, rightDelim, quote, storeId, quote);

        IFeatureCursor cursor = m_StoreLayer.Search(queryFilter, false);
        IFeature storeFeature = cursor.NextFeature();
        if (storeFeature != null)
          point = storeFeature.ShapeCopy as IPoint;
        else
          point = (feature.ShapeCopy as IArea).Centroid;
        if (Marshal.IsComObject(cursor)) Marshal.ReleaseComObject(cursor);
      }
      else
      {
        point = (feature.ShapeCopy as IArea).Centroid;
      }
      return point;
    }

    /// <summary>
    /// Builds the period-two query for one ID. Text fields use the LIKE template with single quotes
    /// doubled; other fields use the equality template with the ID inserted as text once
    /// double.Parse accepts it. A null return tells ExecuteFunction to skip that feature.
    /// </summary>
    private IFeatureCursor GetTradeAreaFeatureCursor(string id)
    {
      IQueryFilter queryFilter = new QueryFilterClass();

      int idx = m_TradeAreaLayerPeriodTwo.FeatureClass.FindField(m_IDFieldNamePeriodTwo);
      esriFieldType fieldType = m_TradeAreaLayerPeriodTwo.FeatureClass.Fields.get_Field(idx).Type;
      if (fieldType == esriFieldType.esriFieldTypeString)
      {
        queryFilter.WhereClause = string.Format(m_WhereClauseForString, m_IDFieldNamePeriodTwo, id.Replace("'", "''"));
      }
      else
      {
        try
        {
          double d = double.Parse(id);
        }
        catch
        {
          return null;
        }
        queryFilter.WhereClause = string.Format(m_WhereClauseForNumber, m_IDFieldNamePeriodTwo, id);
      }

      return m_TradeAreaLayerPeriodTwo.Search(queryFilter, false);
    }

    /// <summary>
    /// Chooses the label for a period: the layer name for group polygon layers, otherwise the name
    /// from the layer's metadata. If the layer name is empty, the dataset name is used in either
    /// case.
    /// </summary>
    private string GenerateItemName(IFeatureLayer featureLayer)
    {
        string itemName = string.Empty;

		Common.MetadataValues metaValues = new Common.MetadataValues(featureLayer);
		if (metaValues.LayerType == Common.MetadataValues.LayerTypes.Group_Polygon)
		{
			itemName = featureLayer.Name;
		}
		else
			itemName = metaValues.LayerName;

        if (string.IsNullOrEmpty(featureLayer.Name))
        {
            itemName = (featureLayer.FeatureClass as IDataset).Name;
        }

        return itemName;
    }

    /// <summary>
    /// Cursors left open, for example when execution never reached its finally block, are flushed
    /// and released here; cursors already set to null by ExecuteFunction are skipped.
    /// </summary>
    protected override void CleanUpFunction()
    {
			base.CleanUpFunction();

			if (m_OutputCursor != null)
			{
				m_OutputCursor.Flush();
				if (Marshal.IsComObject(m_OutputCursor)) Marshal.ReleaseComObject(m_OutputCursor);
				m_OutputCursor = null;
			}
			
			if (m_reportOutputCursor != null)
			{
				m_reportOutputCursor.Flush();
				if (Marshal.IsComObject(m_reportOutputCursor)) Marshal.ReleaseComObject(m_reportOutputCursor);
				m_reportOutputCursor = null;
			}

			m_VisitedPolygons.Clear();
    }

    /// <summary>
    /// Path of the written Report.rpt; it stays empty until ExecuteFunction has created a report.
    /// </summary>
    public string ReportFileName
    {
        get
        {
            return m_reportFileName;
        }
    }
    #endregion
	}
}
