/*
 * Builds a benchmark-style report table from a list of trade-area features and a set of demo
 * fields. SummProps works out per-field metadata (text flag, decimal places, indexability, alias).
 * It gets these either from a BDS layer's summarizations or from online variables, and rebuilds
 * them each time DemoFields, VarsUsedForOnlineData or BDSFL is set. VarInfo lays out the columns:
 * static title columns, then demo fields, then TA fields, each widened to four columns when
 * benchmarking, and records which columns are text or hidden. WrapperDataSupport takes one row per
 * trade area through AddTA, builds an object grid with GenerateOutputTableWithFormat, and hands it
 * out by rows or transposed by columns through GetNextRow.
 */
using System;
using System.Data;
using System.Linq;
using System.Collections;
using System.Collections.Generic;

using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Output;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.Geoprocessor;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;

using BAInterfaces;

using BABusinessObjectsLib;

namespace dalraRa.GpFunctions
{
  /// <summary>
  /// Describes one output column: ID is the column index for static columns, or the position in the
  /// demo or TA field list for data columns, shared by every column of that field's group.
  /// </summary>
  public class IdLayerType
	{
    public int ID;
    public bool isTextField;
    public esriBABenchmarkSortOptions SortOpt;
		public esriBAUsedLayers UsedLayer;

    public IdLayerType(int id, bool isText, esriBABenchmarkSortOptions sortOpt, esriBAUsedLayers usedLayer)
		{
			ID = id;
			SortOpt = sortOpt;
      isTextField = isText;
      UsedLayer = usedLayer; 
		}
	}

  public class TAInfo
  {
    /// <summary>
    /// Number of leading static columns when the layer-name column is shown; VarInfo uses one fewer
    /// without it.
    /// </summary>
    public const int titleFieldsNum = 5;
    private int m_taIndex;
    private IFeatureLayer m_featureLayer;
    private IFeature m_feature;
    private IEnvelope m_envelope;
    private string m_taName;

    /// <summary>
    /// Stays -1 until WrapperDataSupport.AddTA assigns the zero-based data row position.
    /// </summary>
    private int m_lvIndex = -1;
    private string m_id = "";
    private string m_storeName = "";
    private string m_desc = "";
    private string[] m_textValues;

    public TAInfo(int taIndex, IFeatureLayer featureLayer, IFeature feature)
    {
      m_taIndex = taIndex;
      m_featureLayer = featureLayer;
      m_feature = feature;
      // The extent is captured once here; later edits to the feature do not update it, but the
      // Envelope setter can replace it.
      m_envelope = feature == null ? null : feature.Extent;
      m_taName = featureLayer == null ? "" : featureLayer.Name;
    }

    public int TAIndex
    {
      get { return m_taIndex; }
    }

    public string UniqueName
    {
      get 
      {
        if (m_featureLayer == null)
          return null;
        // The name is built from the layer and the current ID, so it changes if ID is set after
        // construction.
        return GPBenchmarkReport.GetUniqueTAName(m_featureLayer, m_id);
      }
    }

    public IFeatureLayer FeatureLayer
    {
      get { return m_featureLayer; }
    }
    
    public IFeature Feature
    {
      get { return m_feature; }
    }

    public IEnvelope Envelope
    {
      get { return m_envelope; }
      set { m_envelope = value; }
    }

    /// <summary>
    /// Looks the field up in the layer's feature class when a layer is present, otherwise in the
    /// feature's own fields, and returns defaultValue when there is no feature or the field is not
    /// found.
    /// </summary>
    public object GetFieldValue(string fieldName, object defaultValue)
    {
      if (m_feature == null)
        return defaultValue;
      int fieldIndex = -1;
      if ( m_featureLayer != null )
        fieldIndex = m_featureLayer.FeatureClass.Fields.FindField(fieldName);
      else
        fieldIndex = m_feature.Fields.FindField(fieldName);
      return fieldIndex == -1 ? defaultValue : m_feature.get_Value(fieldIndex);
    }

    public string TAName 
    {
      get { return m_taName; }
      set { m_taName = value; }
    }

    public string LayerName
    {
      get 
      { 
        return m_featureLayer != null ? m_featureLayer.Name : null ;
      }
    }

    public int LVIndex 
    {
      get { return m_lvIndex; }
      set { m_lvIndex = value; }
    }

    public string ID 
    {
      get { return m_id; }
      set { m_id = value; }
    }

    public string StoreName 
    {
      get { return m_storeName; }
      set { m_storeName = value; }
    }

    public string Desc 
    {
      get { return m_desc; }
      set { m_desc = value; }
    }

    public string[] TextValues
    {
      get { return m_textValues; }
      set { m_textValues = value; }
    }
  }

  /// <summary>
  /// Holds per-demo-field metadata arrays that VarInfo and WrapperDataSupport read while laying out
  /// and rounding columns; each array is indexed in step with DemoFields.
  /// </summary>
  public class SummProps
  {
    #region Variables

    protected int[] m_decPlace;
    protected bool[] m_isIndexable;
    protected string[] m_demoFields;
    protected bool[] m_demoFieldsTxt;
    protected IFeatureLayer m_bdsFL;
    protected string[] m_demoFieldsAliases;
    protected dalraRa.Common.Variable[] m_varsUsedForOnlineData;

    #endregion

    #region Static functions

    /// <summary>
    /// Blob, date, geometry, GUID, raster, string and XML count as text; numeric types and OID do
    /// not, so only those get numeric formatting and rounding.
    /// </summary>
    public static bool IsTextField(esriFieldType fieldType)
    {
      switch (fieldType)
      {
        case esriFieldType.esriFieldTypeBlob:
        case esriFieldType.esriFieldTypeDate:
        case esriFieldType.esriFieldTypeGeometry:
        case esriFieldType.esriFieldTypeGlobalID:
        case esriFieldType.esriFieldTypeGUID:
        case esriFieldType.esriFieldTypeRaster:
        case esriFieldType.esriFieldTypeString:
        case esriFieldType.esriFieldTypeXML:
          return true;
      }

      return false;
    }

    /// <summary>
    /// CopyTo into a string array requires every element to be a string, otherwise it throws
    /// InvalidCastException.
    /// </summary>
    public static string[] ArrayList2Strings(ArrayList list)
    {
      string[] retVal = new string[list.Count];
      list.CopyTo(retVal);
      return retVal;
    }

    #endregion

    #region Properties

    /// <summary>
    /// Each of the three setters reruns Worker, so the derived arrays always reflect the values
    /// present at the time of the last set.
    /// </summary>
    public string[] DemoFields
    {
      get { return m_demoFields; }
      set
      {
        m_demoFields = value;
        Worker();
      }
    }

    public dalraRa.Common.Variable[] VarsUsedForOnlineData
        {
            get { return m_varsUsedForOnlineData; }
            set
            {
                m_varsUsedForOnlineData = value;
                Worker();
            }
        }

    public IFeatureLayer BDSFL
    {
      get { return m_bdsFL; }
      set
      {
        m_bdsFL = value;
        Worker();
      }
    }

    #endregion

    #region Methods

    /// <summary>
    /// Rebuilds the metadata arrays; m_demoFieldsTxt is always resized to the demo field count, so
    /// any previous text flags are lost.
    /// </summary>
    private void Worker()
    {
      if (m_demoFields == null)
        m_demoFields = new string[0];
      m_demoFieldsTxt = new bool[m_demoFields.Length];
      // With no demo fields, or with no BDS layer outside online mode, there is nothing to look
      // up, and the nullable arrays are cleared; Round and Worker(bool) check for null.
      if (m_demoFields.Length == 0 || (m_bdsFL == null && ! GPBenchmarkReport.UseOnlineDataInCurrentRunOfGPTool))
      {
        m_decPlace = null;
        m_demoFieldsAliases = null;
        m_isIndexable = null;
        return;
      }

      IFields fields = null;
      BDSLib.IBDSSummarizations summs = null;

      if (GPBenchmarkReport.UseOnlineDataInCurrentRunOfGPTool)
      {
          if(this.m_varsUsedForOnlineData != null)
          {
            // In online mode the arrays are sized by the variable count, and position i of a
            // variable is written into the demo-field text flags at the same position.
            this.m_decPlace = new int[this.m_varsUsedForOnlineData.Length];
            this.m_isIndexable = new bool[this.m_varsUsedForOnlineData.Length];
            this.m_demoFieldsAliases = new string[this.m_varsUsedForOnlineData.Length];
            for (int i = 0; i < this.m_varsUsedForOnlineData.Length; i++)
            {
              dalraRa.Common.Variable v = this.m_varsUsedForOnlineData[i];

              if (v.FieldType.HasValue)
                this.m_demoFieldsTxt[i] = IsTextField(v.FieldType.Value); 

              this.m_demoFieldsAliases[i] = v.Alias;
              // A variable without precision gets 0 decimal places.
              this.m_decPlace[i] = v.Precision.HasValue ? v.Precision.Value : 0;
              
              // Not available in online mode
              this.m_isIndexable[i] = false;
            }
          }
      }
      else
      {
      // Offline, metadata comes from the BDS layer's fields and its summarization list.
      m_decPlace = new int[m_demoFields.Length];
      m_isIndexable = new bool[m_demoFields.Length];
      m_demoFieldsAliases = new string[m_demoFields.Length];
      fields = m_bdsFL.FeatureClass.Fields;
      summs = dalraRa.Common.DBUtilities.GetBDSSummarizations(m_bdsFL.FeatureClass);
      for ( int i = 0; i < m_demoFields.Length; ++i )
        {
          // int.MaxValue marks a field with no known precision; Round leaves such values
          // unrounded.
          m_decPlace[i] = int.MaxValue;
          m_isIndexable[i] = false;
          string fieldName = m_demoFields[i];
          int fieldIdx = fields.FindField(fieldName);
          // The alias comes from the feature class field when it exists, otherwise from a
          // summarization of the same name, else stays empty.
          m_demoFieldsAliases[i] = fieldIdx < 0 ? "" : fields.get_Field(fieldIdx).AliasName;
          if ( fieldIdx < 0 )
          {
            int summIdx = summs.FindSummarization(fieldName);
            if ( summIdx >= 0 )
            {
              BDSLib.IBDSSummarization bdsSumm = summs.GetSum(summIdx);
              m_demoFieldsAliases[i] = bdsSumm.Alias;
            }
          }
          // This second lookup runs even when the field exists in the class, so whenever a
          // summarization is found its type, decimal places and indexability take precedence.
          int bdsIdx = summs.FindSummarization(fieldName);
          if ( bdsIdx >= 0 )
          {
            BDSLib.IBDSSummarization3 bdsSumm = summs.GetSum(bdsIdx) as BDSLib.IBDSSummarization3;
            if ( bdsSumm != null )
            {
              m_demoFieldsTxt[i] = IsTextField(bdsSumm.Type);
              BDSLib.IBDSSummarizationDefaults2 bdsDef = bdsSumm as BDSLib.IBDSSummarizationDefaults2;
              if ( bdsDef != null )
              {
                m_decPlace[i] = bdsDef.DefaultDecimalPlaces;
                m_isIndexable[i] = bdsDef.IsIndexable;
              } // if IBDSSummarizationDefaults2
            } // if IBDSSummarization3
          } // if bdsIdx >= 0
        } // for ( i )
      }

    }

    #endregion
  }

  /// <summary>
  /// Adds the column layout on top of the field metadata: counts, title strings, text and hidden
  /// flags, and an IdLayerType per column.
  /// </summary>
  public class VarInfo: SummProps
  {
    #region Fields

    /// <summary>
    /// Total columns including hidden ones; m_colNumNotHidden counts only visible ones.
    /// </summary>
    protected int m_colNum;
    protected int m_colNumNotHidden;

    protected string[] m_titleRow;
    protected string[] m_taFields; 
    protected string[] m_taAliases;
    protected bool[] m_isColText;
    protected bool[] m_isColWaste;
    protected bool[] m_taFieldsTxt;

    /// <summary>
    /// Position in TAFields of the object-ID field, or -1 if none has been seen.
    /// </summary>
    protected int m_oidField = -1;
    protected bool m_isBenchmarking;
    protected bool m_isLayerNameField;
    protected bool m_isColumnsOrientation;
    /// <summary>
    /// Becomes 1 or 4 only in the IsBenchmarking setter, so that property must be set before any
    /// layout is built.
    /// </summary>
    protected int m_columnsPerField = -1;
    private IdLayerType[] m_layerTypes;

    #endregion
    
    #region Properties
    
    /// <summary>
    /// Setting the TA fields resets the OID position and all text flags; they are filled again by
    /// AddTA.
    /// </summary>
    public string[] TAFields
    {
      get { return m_taFields; }
      set 
      {
        m_oidField = -1;
        m_taFields = value;
        if (m_taFields == null)
          m_taFields = new string[0];
        m_taFieldsTxt = new bool[m_taFields.Length];
        for (int i = 0; i < m_taFieldsTxt.Length; ++i)
          m_taFieldsTxt[i] = false;
      }
    }

    /// <summary>
    /// Requires TAFields to be set first. Aliases are taken only on the first call, while text
    /// flags and the OID position accumulate over every feature class added.
    /// </summary>
    public void AddTA(IFeatureClass fc)
    {
      if (fc == null)
        return;
      bool isFirstTime = false;
      if (m_taAliases == null)
      {
        m_taAliases = new string[m_taFields.Length];
        isFirstTime = true;
      }

      for (int i = 0; i < m_taFields.Length; ++i)
      {
        int fieldIndex = fc.FindField(m_taFields[i]);
        if ( fieldIndex != -1 )
        {
          if (isFirstTime)
            m_taAliases[i] = fc.Fields.get_Field(fieldIndex).AliasName;
          esriFieldType fieldType = fc.Fields.get_Field(fieldIndex).Type;
          if (fieldType == esriFieldType.esriFieldTypeOID)
            m_oidField = i;
          if (IsTextField(fieldType))
            m_taFieldsTxt[i] = true;
        }
      }
    }

    public bool IsBenchmarking
    {
      get { return m_isBenchmarking; }
      set 
      { 
        m_isBenchmarking = value;
        // Four columns per field when benchmarking: value, difference, percent and index.
        m_columnsPerField = m_isBenchmarking ? 4 : 1;
      }
    }

    public bool IsLayerNameField
    {
      get { return m_isLayerNameField; }
      set { m_isLayerNameField = value; }
    }

    public bool IsColumnsOrientation
    {
      get { return m_isColumnsOrientation; }
      set { m_isColumnsOrientation = value; }
    }

    /// <summary>
    /// Builds the layout with raw field names as headings instead of aliases.
    /// </summary>
    public void GenerateTitleRow()
    {
      Worker(false);
    }

    public bool[] IsText
    {
      get { return m_isColText; }
    }

    public bool[] IsWaste
    {
      get { return m_isColWaste; }
    }

    public string[] TitleRow
    {
      get { return m_titleRow; }
    }

    public int ColumnsPerField
    {
      get { return m_columnsPerField; }
    }

    /// <summary>
    /// idx is a position in the full layout, hidden columns included.
    /// </summary>
    public IdLayerType GetFieldInfo(int idx)
    {
      return m_layerTypes[idx];
    }
    #endregion

    #region Methods

    #region Protected

    /// <summary>
    /// Computes the column layout. For example, with the layer-name column on, benchmarking, two
    /// demo fields and one TA field: 5 static + 2×4 + 1×4 = 17 columns.
    /// </summary>
    protected void Worker(bool useAliases)
    {
      int idx = 0;

      int taFields = m_taFields.Length;
      int demoFieldsnum = m_demoFields.Length;
      // Five static columns with the layer-name column, four without.
      int titleStaticFields = m_isLayerNameField ? TAInfo.titleFieldsNum : TAInfo.titleFieldsNum - 1;
      m_colNum = titleStaticFields + (taFields * m_columnsPerField) ;
      for ( int i = 0; i < demoFieldsnum; i++ )
       m_colNum += m_columnsPerField;

      m_isColText = new bool[m_colNum];
      m_isColWaste = new bool[m_colNum];

      //prepare columns content per column.

      for ( int j = 0; j < titleStaticFields; j++ )
      {
        m_isColWaste[j] = false;
        m_isColText[j] = true;
      }

      int threshold = titleStaticFields;

      //for Demos:
      for ( int j = 0; j < demoFieldsnum; j++ )
      {
        // Only the value column of each group receives the field's text flag; the difference,
        // percent and index columns keep the default false.
        int fieldIndex = threshold + j * m_columnsPerField;
        m_isColWaste[fieldIndex] = false;
        m_isColText[fieldIndex] = m_demoFieldsTxt[j];
      }

      //for TAFields:
       threshold = titleStaticFields + demoFieldsnum * m_columnsPerField;
      for (int j=0; j < taFields; j++)
      {
        int fieldIndex = threshold + j * m_columnsPerField;
        m_isColWaste[fieldIndex] =  false;
        m_isColText[fieldIndex] =  m_taFieldsTxt[j];
      }

      m_layerTypes = new IdLayerType[m_colNum]; 

      m_titleRow = new string[m_colNum];
      // The first heading depends on orientation, since in column mode the table is read
      // transposed.
      m_titleRow[idx] = m_isColumnsOrientation ? dalraRa.Common.RMW.GetStr("IDS_BM_COL_VAR_TA", this) : dalraRa.Common.RMW.GetStr("IDS_BM_COL_TA_VAR", this);
      int id = idx;
      m_layerTypes[idx++] = new IdLayerType(id, true, esriBABenchmarkSortOptions.BM_COMPARE_BY_ID, esriBAUsedLayers.USED_LAYER_NONE);

      if (m_isLayerNameField)
      {
        m_titleRow[idx] = dalraRa.Common.RMW.GetStr("IDS_BM_COL_LAYER_NAME", this);
        id = idx;
        m_layerTypes[idx++] = new IdLayerType(id, true, esriBABenchmarkSortOptions.BM_COMPARE_BY_ID, esriBAUsedLayers.USED_LAYER_NONE);
      }
      m_titleRow[idx] = dalraRa.Common.RMW.GetStr("IDS_BM_COL_AREA_ID", this);
      id = idx;
      m_layerTypes[idx++] = new IdLayerType(id, true, esriBABenchmarkSortOptions.BM_COMPARE_BY_ID, esriBAUsedLayers.USED_LAYER_NONE);
      m_titleRow[idx] = dalraRa.Common.RMW.GetStr("IDS_BM_COL_STORE_NAME", this);
      id = idx;
      m_layerTypes[idx++] = new IdLayerType(id, true, esriBABenchmarkSortOptions.BM_COMPARE_BY_ID, esriBAUsedLayers.USED_LAYER_NONE);
      m_titleRow[idx] = dalraRa.Common.RMW.GetStr("IDS_BM_COL_AREA_DESC", this);
      id = idx;
      m_layerTypes[idx++] = new IdLayerType(id, true, esriBABenchmarkSortOptions.BM_COMPARE_BY_ID, esriBAUsedLayers.USED_LAYER_NONE);

      for (int i = 0; i < demoFieldsnum; ++i)
      {
        // id is the field's position in the demo list, shared by all four columns of its group.
        id = i;
        m_titleRow[idx] = useAliases ? m_demoFieldsAliases[i] : m_demoFields[i];
        m_layerTypes[idx++] = new IdLayerType(id, m_demoFieldsTxt[i], esriBABenchmarkSortOptions.BM_COMPARE_BY_ID, esriBAUsedLayers.BDS_LAYER_USED);
        if (m_isBenchmarking)
        {
          m_titleRow[idx] = GPBenchmarkReport.DifferenceTitle;
          m_layerTypes[idx++] = new IdLayerType(id, false, esriBABenchmarkSortOptions.BM_COMPARE_BY_DIFFERENCE, esriBAUsedLayers.BDS_LAYER_USED);
          m_titleRow[idx] = GPBenchmarkReport.PercentTitle;
          m_layerTypes[idx++] = new IdLayerType(id, false, esriBABenchmarkSortOptions.BM_COMPARE_BY_PERCENT, esriBAUsedLayers.BDS_LAYER_USED);
          m_titleRow[idx] = GPBenchmarkReport.IndexTitle;
          // The index column is hidden for non-indexable fields; when m_isIndexable is null it
          // stays visible.
          if (m_isIndexable != null)
            m_isColWaste[idx] = !m_isIndexable[i]; 
          m_layerTypes[idx++] = new IdLayerType(id, false, esriBABenchmarkSortOptions.BM_COMPARE_BY_INDEX, esriBAUsedLayers.BDS_LAYER_USED);
        }
      }

      for (int i = 0; i < taFields; ++i)
      {
        id = i;
        if (useAliases && m_taAliases != null && ! string.IsNullOrEmpty(m_taAliases[i]))
          m_titleRow[idx] = m_taAliases[i];
        else
          m_titleRow[idx] = m_taFields[i];
        m_layerTypes[idx++] = new IdLayerType(id, m_taFieldsTxt[i], esriBABenchmarkSortOptions.BM_COMPARE_BY_ID, esriBAUsedLayers.TA_LAYER_USED);
        if (m_isBenchmarking)
        {
          m_titleRow[idx] = GPBenchmarkReport.DifferenceTitle;
          // Writes the three extra columns with explicit offsets and then advances idx by 3,
          // giving the same layout as the demo loop.
          m_layerTypes[idx] = new IdLayerType(id, false, esriBABenchmarkSortOptions.BM_COMPARE_BY_DIFFERENCE, esriBAUsedLayers.TA_LAYER_USED);
          m_titleRow[idx+1] = GPBenchmarkReport.PercentTitle;
          m_layerTypes[idx + 1] = new IdLayerType(id, false, esriBABenchmarkSortOptions.BM_COMPARE_BY_PERCENT, esriBAUsedLayers.TA_LAYER_USED);
          m_titleRow[idx+2] = GPBenchmarkReport.IndexTitle;
          m_layerTypes[idx + 2] = new IdLayerType(id, false, esriBABenchmarkSortOptions.BM_COMPARE_BY_INDEX, esriBAUsedLayers.TA_LAYER_USED);
          // Difference and percent are hidden for the OID field and for text fields; the index
          // column is hidden for every TA field.
          if (i == m_oidField || m_taFieldsTxt[i])
            m_isColWaste[idx] = m_isColWaste[idx+1] = true;
          m_isColWaste[idx+2] = true;

          idx += 3;
        }
      }

      // Counts the visible columns, which GetNextRow uses to size rows in row orientation.
      m_colNumNotHidden = 0;
      for (idx = 0; idx < m_colNum; ++idx)
      {
        if (false == m_isColWaste[idx])
          m_colNumNotHidden++;
      }
    }

    #endregion
    #endregion
  }

  /// <summary>
  /// Collects trade-area rows and turns them into the final table, adding rounding, formatting and
  /// row-by-row or transposed iteration.
  /// </summary>
  public class WrapperDataSupport : VarInfo
  {
    #region Fields

    /// <summary>
    /// Starts at 1 for the title row; each AddTA adds one.
    /// </summary>
    private int m_rowNum = 1;
    /// <summary>
    /// -1 means before the first row or column; GetNextRow pre-increments it.
    /// </summary>
    private int m_currentRow = -1;
    private bool m_isRounding;
    private int m_benchIndex = -1;
    private object[][] m_outputTable;

    /// <summary>
    /// These lists are parallel and indexed by the order in which TAs were added.
    /// </summary>
    private List<TAInfo> m_taInfo = new List<TAInfo>();
    private List<double[]> m_indexes = new List<double[]>();
    private List<double[]> m_percents = new List<double[]>();
    private List<double[]> m_difference = new List<double[]>();
    private List<object[]> m_fieldValuesAsObjects = new List<object[]>();

    private BAInterfaces.IReportMetadata m_reportMeta = null;
    private BAInterfaces.IReportTemplateMetadata m_reportTemplateMeta = null;

    #endregion

    #region Methods

    #region Public

    public void AddTA(TAInfo info, object[] fieldValuesAsObjects, double[] difference, double[] percents, double[] indexes)
    {
      // Pre-increment makes the first TA's LVIndex 0 (m_rowNum goes 1→2, 2−2=0); table row =
      // LVIndex + 1.
      info.LVIndex = ++m_rowNum - 2;
      m_taInfo.Add(info);
      m_indexes.Add(indexes);
      m_percents.Add(percents);
      m_difference.Add(difference);
      m_fieldValuesAsObjects.Add(fieldValuesAsObjects);
      IFeature feature = info.Feature;
      // A TA without a feature is still kept as a row but does not update the field aliases or
      // flags.
      if (feature == null)
        return;
      IFeatureClass fc = info.FeatureLayer.FeatureClass;
      bool isFirstTime = false;
      if (m_taAliases == null)
      {
        m_taAliases = new string[m_taFields.Length];
        isFirstTime = true;
      }

      for (int i = 0; i < m_taFields.Length; ++i)
      {
        // The index comes from the layer's feature class but is used against the feature's own
        // Fields, so both must share field order.
        int idx = fc.FindField(m_taFields[i]);
        esriFieldType type = feature.Fields.get_Field(idx).Type;
        if (type == esriFieldType.esriFieldTypeOID)
          m_oidField = i;
        if (isFirstTime)
          m_taAliases[i] = feature.Fields.get_Field(idx).AliasName;
        if (IsTextField(type))
          m_taFieldsTxt[i] = true;
      }
    }

    public void GenerateOutputTable()
    {
      GenerateOutputTableWithFormat(false);
    }

    public void GenerateOutputTableWithFormat(bool isFormatOutput)
    {
      // Rebuilds the layout with aliases as headings before filling rows, so the column count
      // matches the current field lists.
      Worker(true);

      int taFieldNum = m_taFields.Length;
      int demoFields = m_demoFields.Length;
      bool isBenchmarking = m_isBenchmarking;

      m_outputTable = new object[m_rowNum][];
      // Row 0 is the title array itself, not a copy.
      m_outputTable[0] = m_titleRow;
      for (int i = 1; i < m_rowNum; ++i)
        m_outputTable[i] = new object[m_colNum];

      // A BDS reader is needed only when data comes from the layer, not in online mode.
      BDSLib.IBDSReader bdsReader = GPBenchmarkReport.UseOnlineDataInCurrentRunOfGPTool ? null : dalraRa.Common.Utilities.GetBDSReader((ILayer)m_bdsFL);

      for (int i = 1; i < m_rowNum; ++i)
      {
        int colidx = 0;
        int ti = i - 1; // TA index 
        object[] row = m_outputTable[i];
        row[colidx++] = m_taInfo[ti].TAName;
        if (m_isLayerNameField)
          row[colidx++] = m_taInfo[ti].LayerName;
        row[colidx++] = m_taInfo[ti].ID;
        row[colidx++] = m_taInfo[ti].StoreName;
        row[colidx++] = m_taInfo[ti].Desc;
        for (int j = 0; j < demoFields; ++j)
        {
          bool isSum = false;
          // Defaults of non-currency and 2 decimals stay in effect whenever the lookup below
          // fails, since the catch swallows any error.
          int dom = 2;
          bool isNumeric = !m_demoFieldsTxt[j];
          try
          {
            if (GPBenchmarkReport.UseOnlineDataInCurrentRunOfGPTool && this.VarsUsedForOnlineData != null)
            {
                dalraRa.Common.Variable v = dalraRa.Common.GEClient.Geoenrichment.GetDefaultSummarizations()[m_demoFields[j]];
                isSum = string.Compare(v.Units, "currency", true) == 0;
                dom = v.Precision.HasValue ? v.Precision.Value : 0;
            }
            else
            {
                int bdsSummIdx = ((BDSLib.IBDSSummarizations)bdsReader.Summarizations).FindSummarization(m_demoFields[j]);
                if (bdsSummIdx >= 0 && bdsReader != null)
                {
                    BDSLib.IBDSSummarizationDefaults summ = (BDSLib.IBDSSummarizationDefaults)((BDSLib.IBDSSummarizations)bdsReader.Summarizations).GetSum(bdsSummIdx);
                    isSum = summ.DefaultValueType == BDSLib.esriCalculationValueType.esriCalcValueTypeSum;
                    dom = summ.DefaultDecimalPlaces;
                }
            }
          }
          catch { }
          // Builds a .NET standard format string, e.g. a currency sum with 2 decimals gives "c2"
          // and anything else "n2".
          string format = (isSum ? "c" : "n") + dom.ToString();
          object objDemoVal = null;
          // Numeric values are read directly; for text a null value array yields an empty string.
          if ( isNumeric )
            objDemoVal = m_fieldValuesAsObjects[ti][j];
          else // text - demographics can be NULL
            objDemoVal = m_fieldValuesAsObjects[ti] != null ? m_fieldValuesAsObjects[ti][j] : "";
          if ( isNumeric )
          {
            double d = Round(Convert.ToDouble(objDemoVal), j, 0);
            row[colidx++] = d.ToString(format);
          }
          else  // text
          {
            // Text values are blank when the TA has no feature.
            row[colidx++] = m_taInfo[ti].Feature == null ? "" : objDemoVal.ToString();
          }
          if (isBenchmarking)
          {
            // Formatted output stores strings; otherwise the rounded doubles are stored so callers
            // can sort or compute.
            if (isFormatOutput)
            {
              row[colidx++] = Round(m_difference[ti][j], j, 1).ToString(format);
              row[colidx++] = Round(m_percents[ti][j], j, 2).ToString("n2");
              // Index is shown as a whole number.
              row[colidx++] = Round(m_indexes[ti][j], j, 3).ToString("n0");
            }
            else
            {
              row[colidx++] = Round(m_difference[ti][j], j, 1);
              row[colidx++] = Round(m_percents[ti][j], j, 2);
              row[colidx++] = Round(m_indexes[ti][j], j, 3);
            }
          }
        }
        for (int j = 0; j < taFieldNum; ++j)
        {
          // TA field values follow the demo values in the same arrays, e.g. with two demo fields
          // the first TA field is at position 2.
          int fieldIdx = j + demoFields;
          if (!m_taFieldsTxt[j])
          {
            // This unboxing cast requires the stored object to be a boxed double.
            double fieldVal = (double)m_fieldValuesAsObjects[ti][fieldIdx];
            string fieldValStr = "";
            // Whole numbers are shown without decimals and others with two.
            if ( Math.Truncate(fieldVal) == fieldVal )
            {
              double d = Round(fieldVal, j, 0);
              fieldValStr = d.ToString("n0");
            }
            else
            {
              double d = Round(fieldVal, j, 2);
              fieldValStr = d.ToString("n2");
            }
            row[colidx++] = fieldValStr;
          }
          else
            row[colidx++] = m_taInfo[ti].GetFieldValue(m_taFields[j], "");
          if (isBenchmarking)
          {
            if (isFormatOutput)
            {
              // TA differences always use "n2", unlike demo fields, which use the field's format.
              row[colidx++] = Round(m_difference[ti][fieldIdx], fieldIdx, 1).ToString("n2");
              row[colidx++] = Round(m_percents[ti][fieldIdx], fieldIdx, 2).ToString("n2");
              row[colidx++] = Round(m_indexes[ti][fieldIdx], fieldIdx, 3).ToString("n0");
            }
            else
            {
              row[colidx++] = Round(m_difference[ti][fieldIdx], fieldIdx, 1);
              row[colidx++] = Round(m_percents[ti][fieldIdx], fieldIdx, 2);
              row[colidx++] = Round(m_indexes[ti][fieldIdx], fieldIdx, 3);
            }
          }
        }
      }

      // Resets the cursor so GetNextRow starts again from the title row or first column.
      ResetCurrentRow();
    }

    public void ResetCurrentRow()
    {
      m_currentRow = -1;
    }

    /// <summary>
    /// In row orientation returns each table row in turn, title first, keeping only visible
    /// columns. In column orientation returns each visible column across all rows, which transposes
    /// the table. Returns null when exhausted.
    /// </summary>
    public object[] GetNextRow()
    {
      object[] retVal = null;
      if ( ! m_isColumnsOrientation )
      {
        if ((++m_currentRow) >= m_rowNum)
          return null;
        int colidx = 0;
        retVal = new object[m_colNumNotHidden];
        for (int i = 0; i < m_colNum; ++i)
        {
          if (!m_isColWaste[i])
            retVal[colidx++] = m_outputTable[m_currentRow][i];
        }
      }
      else
      {
        do
        {
          if ((++m_currentRow) >= m_colNum)
            return null;
        }
        while (m_isColWaste[m_currentRow]);
        retVal = new object[m_rowNum];
        for (int i = 0; i < m_rowNum; ++i)
        {
          retVal[i] = m_outputTable[i][m_currentRow];
        }
      }

      return retVal;
    }

    /// <summary>
    /// Linear search by LVIndex; returns null if no TA has that index.
    /// </summary>
    public TAInfo GetTAInfo(int lvIndex)
    {
      foreach (TAInfo info in m_taInfo)
        if (info.LVIndex == lvIndex)
          return info;
      return null;
    }

    /// <summary>
    /// Row and column counts swap with orientation, and hidden columns are excluded on whichever
    /// side represents columns.
    /// </summary>
    public int GetRowCount()
    {
      if (!m_isColumnsOrientation)
        return m_rowNum;
      else
        return m_isColWaste.Where(x => x == false).Count();
    }

    public int GetCoulmnCount()
    {
      if (!m_isColumnsOrientation)
        return m_isColWaste.Where(x => x == false).Count();
      else
        return m_rowNum;
    }

    #endregion

    #region Private


    /// <summary>
    /// fdpi selects the kind of value: 0 value, 1 difference, 2 percent, 3 index. Percent and index
    /// round to 2 decimals. Value and difference use the demo field's decimal places, and nothing
    /// changes without rounding enabled, known precision or a demo field index.
    /// </summary>
    private double Round(double num, int fieldIndex, int fdpi)
    {
      if (!m_isRounding)
        return num;
      if (fdpi == 2 || fdpi == 3)
        return Math.Round(num, 2);
      if ((fdpi != 0) && (fdpi != 1))
        return num;
      if (fieldIndex >= m_demoFields.Length)
        return num;
      if (m_decPlace == null || fieldIndex >= m_decPlace.Length || fieldIndex < 0)
        return num;
      int dec = m_decPlace[fieldIndex];
      if (dec == int.MaxValue)
        return num;
      if (dec < 0)
        dec = 0;
      // Math.Round accepts only 0 to 15 digits, so e.g. a precision of 20 is clamped to 15 and −1
      // to 0.
      if (dec > 15)
        dec = 15;
      return Math.Round(num, dec);
    }

    #endregion
    #endregion

    #region Properties

    /// <summary>
    /// Stored and returned only.
    /// </summary>
    public int BenchIndex
    {
      get { return m_benchIndex; }
      set { m_benchIndex = value; }
    }

    public bool IsRounding
    {
      get { return m_isRounding; }
      set { m_isRounding = value; }
    }

    public BAInterfaces.IReportMetadata ReportMeta
    {
      get { return m_reportMeta; }
      set { m_reportMeta = value; }
    }

    public BAInterfaces.IReportTemplateMetadata ReportTemplateMeta
    {
      get { return m_reportTemplateMeta; }
      set { m_reportTemplateMeta = value; }
    }

    public string[] ReportFormats
    {
        get;
        set;
    }

    #endregion
  }

}
