/*
 * Assigns each customer point to its geodesically nearest store point and writes that store's ID
 * into a link field on the customers. ParameterInfo declares eight parameters, and Validate checks
 * them and derives the output location fields (m_wsType, m_layerPath and related). InitFunction
 * reads the parameters into the member fields. ExecuteFunction may first copy the customers to a
 * new feature class. It then recreates the link field by cloning the store ID field and updates
 * every customer with the nearest store's ID. Finally it builds symbols from the distinct IDs,
 * saves a layer file, indexes the link field and records metadata, and CleanUpFunction resets the
 * member fields afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;

using dalraRa.Common;

using GPFunctionUtilities = dalraRa.Common.GPFunctionUtilities;

namespace dalraRa.GpFunctions
{
  /// <summary>
  /// The Guid and ProgId attributes give this geoprocessing function a fixed COM identity, so it
  /// can be registered and created by ProgId.
  /// </summary>
  [
  Guid("aeffb9de-0673-4de1-bd07-52bdaa5a21c2"),
  ProgId("dalraRa.AssignCS.GPAssignStoresByLocation")
  ]
  public class GPAssignStoresByLocation : Common.BaseGPFunction
  {
    #region GPFunction member variables

    private const string GPNAME_NAME = "AssignCustomersByLocation";

    /// <summary>
    /// Public because the same name serves as the parameter name in ParameterInfo and as the lookup
    /// key in Validate and ExecuteFunction; renaming it here renames the parameter everywhere.
    /// </summary>
    public const string IN_CREATE_NEW_FEATURE_CLASS = "CreateNewFeatureClass";

    /// <summary>
    /// Message texts filled from localized resources in the constructor.
    /// </summary>
    private readonly string
      MSG_PARAMETRNULL = "",
      MSG_FIELDSTOREID = "",
      MSG_FIELDCUSTOMERID = "",
      MSG_FIELDCUSTOMERCTOREID = "",
      MSG_FIELDEXIS = "";

    private readonly string
      OUTFLCUSTOMER_DISPLAYNAME = "";

    private readonly string
      GPNAME_CATEGORY = "",
      GPNAME_DESCRIPTION = "",
      GPNAME_DISPLAYNAME = "";

    /// <summary>
    /// Per-run state: InitFunction fills these fields from the parameter values, ExecuteFunction
    /// reads them, and CleanUpFunction restores the same defaults the constructor sets.
    /// </summary>
    private bool m_useSelectedCustomers;
    private IFeatureLayer m_storeFL;
    private IFeatureLayer m_custFL;
    private int m_storeIndex;
    private string m_storeName;
    private int m_custLinkIndex;
    private string m_custLinkName;
    private bool m_createNew;


    private ESRI.ArcGIS.esriSystem.ITrackCancel m_TrackCancel;

    #endregion

    /// <summary>
    /// Loads the localized names and messages first, because m_displayName and m_description are
    /// copied from them further down, and then resets the run state.
    /// </summary>
    public GPAssignStoresByLocation()
    {
      MSG_PARAMETRNULL = Common.RMW.GetStr("IDS_PARAMETR_IS", this);
      MSG_FIELDSTOREID = Common.RMW.GetStr("IDS_SPECIFY_THE_FIELD", this);
      MSG_FIELDCUSTOMERID = Common.RMW.GetStr("IDS_SPECIFY_THE_FIELD2", this);
      MSG_FIELDCUSTOMERCTOREID = Common.RMW.GetStr("IDS_SPECIFY_THE_FIELD3", this);
      MSG_FIELDEXIS = Common.RMW.GetStr("IDS_THE_ID_FIELD_WITH_THE", this);
      OUTFLCUSTOMER_DISPLAYNAME = Common.RMW.GetStr("IDS_OUTPUT_CUSTOMER_FEATURE", this); 
      GPNAME_CATEGORY = "Customer Setup";
      GPNAME_DESCRIPTION = Common.RMW.GetStr("IDS_BUSINESS_ANALYST_ASSIGN", this); 
      GPNAME_DISPLAYNAME = Common.RMW.GetStr("IDS_ASSIGN_BY_CLOSEST_STORES", this); 


      m_chain = true;

      m_storeFL = null;
      m_custFL = null;
      m_storeIndex = 0;
      m_storeName = "";
      m_custLinkIndex = 0;
      m_custLinkName = "";
      m_createNew = true;
      m_useSelectedCustomers = false;

      m_TrackCancel = null;

      //Retrieve the needed strings from the resource file
      m_name = GPNAME_NAME;
      m_displayName = GPNAME_DISPLAYNAME;
      m_category = GPNAME_CATEGORY;
      m_description = GPNAME_DESCRIPTION;

      m_funcFactory = dalraRa.FunctionFactory.FunctionFactoryClass.Instance;

      m_metadataFile = "AssignCustomersByLocation_ba.xml";
      m_helpContext = 15020001;
    }

    #region GPFunction overriden methods

    /// <summary>
    /// Rebuilds the parameter list from scratch on every read, so the order of the AddParameter
    /// calls fixes the indices 0 to 7 noted beside them. Validate, InitFunction and ExecuteFunction
    /// look parameters up by these names, not by index. If any step throws, the error dialog is
    /// shown and whatever parameters were added so far are still returned.
    /// </summary>
    public override IArray ParameterInfo
    {
      get
      {
        try
        {
          m_paramsSupport.Clear();

          //0
          m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam(
            "InputFeatureLayer",
            Common.RMW.GetStr("IDS_STORE", this)));

          //1
          m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFieldParam(
            "IDField",
            Common.RMW.GetStr("IDS_STORE_ID", this),
            "InputFeatureLayer",
            null));

          //2
          m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam(
            "CustomerLayer",
            Common.RMW.GetStr("IDS_CUSTOMERS", this)));

          //3
          m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam(
            "UseSelectedFeatures",
            Common.RMW.GetStr("IDS_USE_SELECTED_FEATURES", this),
            false),
            new string[] { "CustomerLayer" });

          //4
          IGPParameterEdit lpInParam = m_paramsSupport.CreateInputBoolParam(
            "WayToDefineLinkField",
            Common.RMW.GetStr("IDS_CREATE_NEW_STORE_ID", this),
            "CREATE_NEW",
            "USE_EXISTING",
            false);
          // WayToDefineLinkField is a boolean shown as the strings CREATE_NEW and USE_EXISTING;
          // Validate and InitFunction compare against those exact strings.
          m_paramsSupport.AddParameter(lpInParam);

          //5
          m_paramsSupport.AddParameter(m_paramsSupport.CreateInputStringParam(
            "LinkField",
            Common.RMW.GetStr("IDS_STORE_ID_LINK", this),
            ""));

          //6
          m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam(
            IN_CREATE_NEW_FEATURE_CLASS,
            Common.RMW.GetStr("IDS_CREATE_NEW_FEATURE", this),
            false));

          //7
          IGPParameterEdit vparam = m_paramsSupport.CreateOutputFCParam(
            "OutputFeatureClass", 
            Common.RMW.GetStr("IDS_OUTPUT_FEATURE", this));
          // Optional because when the customers are edited in place, Validate disables this
          // parameter and clears its text.
          vparam.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
          m_paramsSupport.AddParameter(vparam,
            new string[]{ "CustomerLayer", IN_CREATE_NEW_FEATURE_CLASS });

          // Rearrange further parameters in respect of the parameters added directly in this derived GP function
          m_paramsSupport.RearrangeParameters();
        }
        catch (Exception ex)
        {
          Common.MsgUtilities.ShowErrorDlg(ex);
        }

        return m_paramsSupport.Parameters;
      }
    }

    /// <summary>
    /// Runs the base checks, then requires point geometry for both layers. Next it fills
    /// LinkField's choices according to the link mode, and then switches the output parameter
    /// between a new feature class and the customer layer's own data. All of this runs inside a
    /// wait cursor, and exceptions go to an error dialog, so the accumulated ParamMessages are
    /// always returned.
    /// </summary>
    public override IGPMessages Validate(IArray paramvalues,
      bool updateValues, IGPEnvironmentManager envMgr)
    {
      using (var wc = new Common.WaitCursor())
      {
        try
        {
          base.Validate(paramvalues, updateValues, envMgr);
          bool bIsFeatureParameterBad;

          bool bIsWrongGeometry = false;
          m_paramsSupport.TestGeometryType("InputFeatureLayer",
                                            new esriGeometryType[] { esriGeometryType.esriGeometryPoint },
                                            ref bIsWrongGeometry);

          bIsFeatureParameterBad = false;
          m_paramsSupport.TestGeometryType("CustomerLayer",
                                            new esriGeometryType[] { esriGeometryType.esriGeometryPoint },
                                            ref bIsFeatureParameterBad);

          m_paramsSupport.TestUseSelectedOnlyParameter("UseSelectedFeatures", updateValues,
                                                       ref bIsFeatureParameterBad);
          // Folds the customer layer and selection results into the store geometry flag, and the
          // combined flag is then passed by reference to the LinkField string test below.
          bIsWrongGeometry |= bIsFeatureParameterBad;

          // Resets LinkField to good before its domain is rebuilt, so a message left by an earlier
          // validation pass does not persist.
          m_paramsSupport.SetGoodParameter("LinkField");
          string sWay2DefineLinkField = m_paramsSupport.GetStringValue("WayToDefineLinkField");
          if (sWay2DefineLinkField == "USE_EXISTING")
          {
            IGPValue catIGPValue = m_paramsSupport.UnpackGPValue("CustomerLayer");
            IDETable custDETable = m_ipGPUtilities.DecodeDETable(catIGPValue);
            if (!(null == custDETable))
            {
              // Only integer, floating-point and string fields are offered as an existing link
              // field, because the link field receives store ID values.
              esriFieldType[] nameFields = new esriFieldType[]
              {
                esriFieldType.esriFieldTypeSmallInteger,
                esriFieldType.esriFieldTypeInteger, 
                esriFieldType.esriFieldTypeSingle, 
                esriFieldType.esriFieldTypeDouble, 
                esriFieldType.esriFieldTypeString
              };

              String[] fieldsOfInterest = DBUtilities.GetFieldNames(custDETable.Fields, nameFields);

              IGPCodedValueDomain fieldDomain = new GPCodedValueDomainClass();
              foreach (string field in fieldsOfInterest)
              {
                fieldDomain.AddStringCode(field, field);
              }
              m_paramsSupport.SetDomain("LinkField", (IGPDomain)fieldDomain);
            }
          }
          else if (sWay2DefineLinkField == "CREATE_NEW")
          {
            // With CREATE_NEW the user types a free name, so the pick list from an earlier
            // USE_EXISTING pass is removed.
            m_paramsSupport.SetDomain("LinkField", null);
          }

          m_paramsSupport.TestStringParameter("LinkField", ref bIsWrongGeometry);

          #region parameter 6
          {
            // is parameter of interest?
            bool bIsCreateNewFC = m_paramsSupport.GetBoolValue(IN_CREATE_NEW_FEATURE_CLASS);
            m_paramsSupport.EnableParameter("OutputFeatureClass", bIsCreateNewFC);
            if (!bIsCreateNewFC)
            {
              m_paramsSupport.SetGoodParameter("OutputFeatureClass");
            }
            #endregion

            #region parameter 7

            IGPParameter outputParam = m_paramsSupport.Name2Parameter("OutputFeatureClass");

            // Recomputes the output only when the parameter has not yet been validated, or when
            // this is not an updating pass; this way a path the user typed is not overwritten on
            // every keystroke.
            if (!outputParam.HasBeenValidated || !updateValues )
            {
              IGPValue outIGPValue = null;

              if (bIsCreateNewFC)
              {
                m_paramsSupport.EnableParameter("OutputFeatureClass", true);

                // User wants to create a new featureclass
                if (updateValues &&
                    !m_paramsSupport.IsParameterBad("CustomerLayer"))
                {
                  // A default output path is generated only while values may be updated and the
                  // customer layer passed its checks, since the default is derived from that
                  // layer.
                  m_paramsSupport.GenerateDefaultOutputPath("CustomerLayer",
                                            "OutputFeatureClass",
                                            "");

                  m_paramsSupport.PopulateOutputDataElement(null, "OutputFeatureClass"); 
                }

                outIGPValue = m_paramsSupport.UnpackGPValue("OutputFeatureClass");
              }
              else
              {
                // Get the featureclass from the featurelayer and return it
                IFeatureLayer cutFL = m_paramsSupport.DecodeFeatureLayer("CustomerLayer");

                if (!(null == cutFL))
                {
                  IFeatureClass custFC = cutFL.FeatureClass;
                  // When editing in place, the output value becomes the customer feature class's
                  // own path. The parse below therefore yields the workspace type and layer path
                  // of the customer data, which ExecuteFunction uses for schema locks and saving.
                  outIGPValue = m_paramsSupport.Name2Parameter("OutputFeatureClass").DataType.CreateValue(
                    DBUtilities.GetDatasetFilePath(custFC as IDataset));

                  m_paramsSupport.EnableParameter("OutputFeatureClass", false);
                  m_paramsSupport.SetValueAsText("OutputFeatureClass", "");
                  m_paramsSupport.SetGoodParameter("OutputFeatureClass");
                }
              }

              // Fills m_wsType, m_workspacePath, m_FCName and m_layerPath by reference;
              // ExecuteFunction relies on these values, so they must be set here before execution.
              GPFunctionUtilities.ParseOutputDEFeatureClass(
                outIGPValue,
                m_paramsSupport.EnvManager,
                ref m_wsType,
                ref m_workspacePath,
                ref m_FCName,
                ref m_layerPath);
            }
          }
          #endregion
        }
        catch (Exception e)
        {
          Common.MsgUtilities.ShowErrorDlg(e);
        }
      }
      return m_paramsSupport.ParamMessages;
    }

    /// <summary>
    /// Captures the parameter values in the member fields before ExecuteFunction runs. m_storeIndex
    /// found here comes from the base feature class, and ExecuteFunction looks it up again on the
    /// display feature class.
    /// </summary>
    protected override bool InitFunction(IGPMessages messages)
    {
      bool bRet = base.InitFunction(messages);

      Common.ProgressorUtilities.SetMessage(m_TrackCancel,
        Common.RMW.GetStr("IDS_ASSIGN_CUSTOMERS_TO2", this));

      m_storeFL = m_paramsSupport.DecodeFeatureLayer("InputFeatureLayer");
      m_storeName = m_paramsSupport.GetField("IDField").Name;
      m_storeIndex = m_storeFL.FeatureClass.FindField(m_storeName);

      m_custFL = m_paramsSupport.DecodeFeatureLayer("CustomerLayer");

      m_createNew = m_paramsSupport.GetStringValue("WayToDefineLinkField") == "CREATE_NEW";
      m_custLinkName = m_paramsSupport.GetStringValue("LinkField");
      m_useSelectedCustomers = m_paramsSupport.GetBoolValue("UseSelectedFeatures");

      return bRet;
    }

    /// <summary>
    /// Ordered steps: optional copy, removal of any old link field, addition of the new field,
    /// nearest-store assignment, symbols, layer file, index and metadata. The link field must exist
    /// before the update loop, which writes to m_custLinkIndex.
    /// </summary>
    protected override void ExecuteFunction(IGPMessages messages)
    {
      base.ExecuteFunction(messages);

      // Using the same layer for stores and customers produces no output at all.
      if (m_storeFL.Equals(m_custFL))
      {
        return;
      }

      // storing in case memory workspaces are used
      string custLinkName = BaseClass.RemovePrefix(m_custLinkName);
      
      // By default the customer layer itself is edited; it is replaced by a layer over the new
      // feature class only when a copy is requested.
      IFeatureLayer outloc = m_custFL;

      bool createNewFC = m_paramsSupport.GetBoolValue(IN_CREATE_NEW_FEATURE_CLASS);
      // Copy input features to output class only on user demand
      if (createNewFC)
      {
        try
        {
          IFeatureClass outFeatureClass = this.CreateOutputFeatureClass();
          outloc = this.CreateOutputFeatureLayer(outFeatureClass);
          IFeatureCursor inCur = outFeatureClass.Insert(true);
          IFeatureBuffer outBuffer = outFeatureClass.CreateFeatureBuffer();

          IFeatureCursor searchCursor = this.m_paramsSupport.GetSearchFeatureCursor(
            (IQueryFilter)new QueryFilterClass(), "CustomerLayer", false);

          IFeature inFeature = null;
          int count = 0;
          while ((inFeature = searchCursor.NextFeature()) != null)
          {
            this.TransferFeatureAttributes(inFeature, outBuffer);
            outBuffer.Shape = inFeature.ShapeCopy; // Copy shape ignoring shape settings for input fc
            inCur.InsertFeature(outBuffer);
            // Flushes the insert buffer every 1000 features to bound its memory; for example, with
            // 2500 customers it flushes at 1000 and 2000, and the flush after the loop writes the
            // last 500.
            if (++count % 1000 == 0) inCur.Flush();
          }
          inCur.Flush();

          // Releases the insert cursor and buffer explicitly, so their COM references do not wait
          // for garbage collection.
          if (Marshal.IsComObject(inCur)) Marshal.ReleaseComObject(inCur);
          if (Marshal.IsComObject(outBuffer)) Marshal.ReleaseComObject(outBuffer);
        }
        catch (Exception e)
        {
          throw new Common.BAGPException(80012, e);
        
        }
      }
      // A full collection, then pending finalizers, then another collection, so that COM wrappers
      // no longer referenced are released before the schema changes that follow.
      GC.Collect();
      GC.WaitForPendingFinalizers();
      GC.Collect();

      IFeatureClass storeFC = outloc.FeatureClass;

      // Get a schema lock for file and sde geodatabases
      ISchemaLock wsSchemaLock = storeFC as ISchemaLock;
      try
      {
        // Delete the output loc field already exists
        int fieldPosition = storeFC.Fields.FindField(custLinkName);
        // An existing field with the link name is deleted, so that the field added below always
        // has the store ID field's type.
        if (fieldPosition != -1)
        {
          // Only file and SDE geodatabases get an exclusive schema lock; the finally block returns
          // the lock to shared in every case.
          if (m_wsType == DBUtilities.WorkspaceType.FileGDB ||
              m_wsType == DBUtilities.WorkspaceType.SDE)
          {
            wsSchemaLock.ChangeSchemaLock(esriSchemaLock.esriExclusiveSchemaLock);
          }
          IField deleteField = storeFC.Fields.get_Field(fieldPosition);
          storeFC.DeleteField(deleteField);
        }
      }
      catch (Exception e)
      {
        // The error code depends on the workspace type; only the non-file-geodatabase error
        // carries the field name.
        if (m_wsType == DBUtilities.WorkspaceType.FileGDB)
        {
          throw new Common.BAGPException(80045, e);
        }
        else
        {
          throw new Common.BAGPException(80046, e, custLinkName);
        }
      }
      finally
      {
        // Release the schema lock
        wsSchemaLock.ChangeSchemaLock(esriSchemaLock.esriSharedSchemaLock);
      }

      // Store values are read through the display feature class, so joined or display-level fields
      // on the store layer are found by m_storeName.
      IGeoFeatureLayer geoStoreFL = m_storeFL as IGeoFeatureLayer;
      IFeatureClass storeDispFC = geoStoreFL.DisplayFeatureClass;
      m_storeIndex = storeDispFC.Fields.FindField(m_storeName);
      IField oldField = storeDispFC.Fields.get_Field(m_storeIndex);
      if (Marshal.IsComObject(storeDispFC)) Marshal.ReleaseComObject(storeDispFC);
      IClone cloneField = oldField as IClone;
      // The link field is cloned from the store ID field, so it inherits that field's type and
      // length and can hold any store ID. It is made editable and nullable, named in upper case,
      // and keeps the original spelling as its alias.
      IFieldEdit newField = cloneField.Clone() as IFieldEdit;
      newField.Editable_2 = true;
      newField.IsNullable_2 = true;
      newField.Name_2 = custLinkName.ToUpper();
      newField.AliasName_2 = custLinkName;
      if (Marshal.IsComObject(oldField)) Marshal.ReleaseComObject(oldField);

      try
      {
        if (m_wsType == DBUtilities.WorkspaceType.FileGDB || 
            m_wsType == DBUtilities.WorkspaceType.SDE)
        {
          wsSchemaLock.ChangeSchemaLock(esriSchemaLock.esriExclusiveSchemaLock);
        }

        storeFC.AddField(newField);

       string sInputLayer = m_paramsSupport.GetStringValue("CustomerLayer");
        ILayer pLayer;
        //Check if this attribute table is visible in the mxdocument and get its IGPLayer.
        ESRI.ArcGIS.DataSourcesFile.IGPLayer pGPLayer =
          this.m_ipGPUtilities.FindMapLayer2(sInputLayer, out pLayer);
        // When the customer layer is open in the map, its data element gets the updated field
        // list, so it reflects the new link field.
        if (pGPLayer != null)
        {
          IDETable pDETable = pGPLayer.DataElement as IDETable;
          pDETable.Fields = storeFC.Fields;
        }
      }
      catch (Exception e)
      {
        throw new Common.BAGPUserInfoException(80011, e);
      }
      finally
      {
        wsSchemaLock.ChangeSchemaLock(esriSchemaLock.esriSharedSchemaLock);
      }

      // The field is looked up by the uppercased name it was given; if the workspace stored it
      // differently, the last field is used instead, because AddField appends.
      m_custLinkIndex = storeFC.Fields.FindField(custLinkName.ToUpper());
      if (m_custLinkIndex == -1)
      {
        m_custLinkIndex = storeFC.Fields.FieldCount - 1; // try to locate it at the end
      }

      ITableFields pTableFields = outloc as ITableFields;
      // When prefix removal changed nothing, m_custLinkName takes the name exactly as the output
      // layer reports it; symbols and metadata below use that name.
      if (m_custLinkName == custLinkName)
      {
        m_custLinkName = pTableFields.get_Field(m_custLinkIndex).Name;
      }

      IGeoDataset custGeoDS = storeFC as IGeoDataset;
      var custSR = custGeoDS.SpatialReference;

      // Collects each distinct store ID actually assigned, compared ordinally; a null ID is
      // recorded as the key produced by an empty string. CreateSymbols receives this set.
      var assignIds = new HashSet<string>(StringComparer.Ordinal);

      // The progress range covers the customers plus 3 for the three steps after the loop; with 50
      // customers the range is 0 to 53.
      int count2 = createNewFC
        ? storeFC.FeatureCount(null)
        : (m_custFL as IDisplayTable).DisplaySelectionSet.Count;
      Common.ProgressorUtilities.SetRange(m_TrackCancel, 0, count2 + 3, 1);

      // Fetches only the store shape, plus the ID field when it was found, to keep the store read
      // light.
      var queryFilter = new QueryFilterClass();
      queryFilter.SubFields = geoStoreFL.DisplayFeatureClass.ShapeFieldName;
      if (m_storeIndex >= 0)
        queryFilter.AddField(m_storeName);

      var geomServer = new GeometryServerClass() as IGeometryServer3;
      // Defines a unit of 1000 base units, so the geodesic distances come out in kilometres; only
      // their order matters for picking the nearest store.
      var unit = new LinearUnitClass() as ILinearUnit;
      (unit as ILinearUnitEdit).Define("km", "km", "km", "km", 1000);

      using (var storeSearch = new Common.FeaturesReleasingFeatureCursorWrapper(
        geoStoreFL.SearchDisplayFeatures, queryFilter, recycling: true))
      {
        // Skips stores with empty geometry and pairs each remaining store's ID value with a copy
        // of its shape. The list is materialized because it is scanned once for every customer.
        var stores = storeSearch
          .Where((IFeature store) => !store.Shape.IsEmpty)
          .Select((IFeature store) => new ay<object, IGeometry>(
            store.get_Value(m_storeIndex), store.ShapeCopy))
          .ToList();
        // Projects every store copy into the customer spatial reference, because the distance call
        // below takes a single spatial reference for both shapes.
        stores.ForEach((s) => s.Shape.Project(custSR));

        // Only customers passing the output layer's definition query are visited.
        var updQFilter = new QueryFilterClass
          { WhereClause = (outloc as IFeatureLayerDefinition).DefinitionExpression,
            SubFields = "*" };

        // When editing in place with the selected-features option, only selected customers are updated.
        HashSet<int> selectedIds = !createNewFC && m_useSelectedCustomers
          ? new HashSet<int>((m_custFL as IFeatureSelection).SelectionSet.IDs.AsEnumerable()) : null;

        // Each visited customer gets the store with the smallest geodesic distance, a linear scan
        // over all stores for each customer. The store's raw ID value is written into the link
        // field, and progress advances one step.
        Common.CursorUtilities.UpdateFeatures(storeFC, updQFilter, (IFeature customer) =>
          {
            if (selectedIds != null && !selectedIds.Contains(customer.OID))
              return;
            var closestStore = stores.MinBy((x) => geomServer.GetDistanceGeodesic(
              custSR, x.Shape, customer.Shape, unit));
            
            var closest = (closestStore.ID ?? "").ToString();
            if (!assignIds.Contains(closest))
              assignIds.Add(closest);

            customer.set_Value(m_custLinkIndex, closestStore.ID);
            Common.ProgressorUtilities.DoStep(m_TrackCancel);
          });
      }

      Common.ProgressorUtilities.DoStep(m_TrackCancel);
      Common.ProgressorUtilities.SetMessage(m_TrackCancel,
        Common.RMW.GetStr("IDS_CREATE", this));

      GPFunctionUtilities.CreateSymbols(
        outloc as IGeoFeatureLayer, m_custLinkName, assignIds);

      Common.ProgressorUtilities.DoStep(m_TrackCancel);

      m_renderer = (outloc as IGeoFeatureLayer).Renderer;

      Common.ProgressorUtilities.DoStep(m_TrackCancel);
      Common.ProgressorUtilities.SetMessage(m_TrackCancel,
        Common.RMW.GetStr("IDS_SAVING", this));

      // refresh the layer name in order to be the same with the name of the directory
      // where data is stored
      if (string.IsNullOrEmpty(outloc.Name) ||
        InvokedFromWizard)
      {
        if (String.IsNullOrEmpty(m_layerPath))
        {
          string outputPath = DBUtilities.GetDatasetFilePath(outloc.FeatureClass as IDataset);
          outloc.Name = System.IO.Path.GetFileName(
            System.IO.Path.GetDirectoryName(outputPath));
        }
        else
        {
          outloc.Name = System.IO.Path.GetFileName(
            System.IO.Path.GetDirectoryName(m_layerPath));
        }
      }

      // A layer file that cannot be saved fails the whole run, after the data edits have already
      // been written.
      if (!DBUtilities.SaveLayerFile(outloc, m_layerPath, isFC: true))
      {
        throw new dalraRa.Common.BAGPException(80007);
      }

      // Indexes the link field, so lookups by store ID on the customers are indexed.
      GPFunctionUtilities.CreateAttributeIndex(
        outloc.FeatureClass as ITable, custLinkName);

      BaseClass.SaveToMetadata(outloc, m_custLinkName);

      //Calling the Refresh function to specify the updated custFL in the TOC.
      if (null != dalraRa.Common.Utilities.DesktopUtilities)
      {
        dalraRa.Common.Utilities.DesktopUtilities.RefreshDocument(
          dalraRa.Common.Utilities.GetMxDocumentObject());
      }
      Common.ProgressorUtilities.CompleteProgressor(m_TrackCancel);
    }

    /// <summary>
    /// Restores the same defaults the constructor sets, so a later run starts from a clean state.
    /// </summary>
    protected override void CleanUpFunction()
    {
      base.CleanUpFunction();

      m_storeFL = null;
      m_custFL = null;
      m_storeIndex = 0;
      m_storeName = "";
      m_custLinkIndex = 0;
      m_custLinkName = "";
      m_createNew = true;
      m_useSelectedCustomers = false;
    }

    /// <summary>
    /// Describes the schema of a copied customer feature class. It defines a point Shape field in
    /// the customer layer's spatial reference, with one spatial grid of size 10, followed by clones
    /// of every customer field except geometry and ObjectID. Without a customer layer or feature
    /// class it returns an empty field set.
    /// </summary>
    protected override IFields GetOutputFields()
    {
      IFieldsEdit outputFields = new FieldsClass() as IFieldsEdit;

      if (m_custFL == null || m_custFL.FeatureClass == null)
      {
        return outputFields;
      }

      IGeoDataset inputFCGeoDataset = m_custFL.FeatureClass as IGeoDataset;
      ISpatialReference SR = inputFCGeoDataset.SpatialReference;
      IFieldEdit outputField = new FieldClass() as IFieldEdit;

      IGeometryDefEdit outputFCGeometryDefEdit = new GeometryDefClass() as IGeometryDefEdit;
      outputFCGeometryDefEdit.GeometryType_2 = esriGeometryType.esriGeometryPoint;
      outputFCGeometryDefEdit.GridCount_2 = 1;
      outputFCGeometryDefEdit.set_GridSize(0, 10.0);
      outputFCGeometryDefEdit.AvgNumPoints_2 = 2;
      outputFCGeometryDefEdit.HasM_2 = false;
      outputFCGeometryDefEdit.HasZ_2 = false;
      outputFCGeometryDefEdit.SpatialReference_2 = SR;

      // Shape field creation
      outputField = new FieldClass() as IFieldEdit;
      outputField.Name_2 = "Shape";
      outputField.AliasName_2 = "geometry";
      outputField.Type_2 = esriFieldType.esriFieldTypeGeometry;
      outputField.GeometryDef_2 = outputFCGeometryDefEdit as IGeometryDef;
      outputFields.AddField(outputField);

      // Add all fields from m_custFL except the OID and Shape field
      IFields inputFields = m_custFL.FeatureClass.Fields;
      for (int i = 0; i < inputFields.FieldCount; ++i)
      {
        if (inputFields.get_Field(i).Type != esriFieldType.esriFieldTypeGeometry &&
            inputFields.get_Field(i).Type != esriFieldType.esriFieldTypeOID)
        {
          IClone fieldClone = inputFields.get_Field(i) as IClone;
          IField newField = fieldClone.Clone() as IField;
          outputFields.AddField(newField);
        }
      }

      return outputFields;
    }
    #endregion

    #region Helper methods

    /// <summary>
    /// Wraps the given feature class in a new feature layer, so the copied output can be symbolized
    /// and saved like the customer layer.
    /// </summary>
    public IFeatureLayer CreateOutputFeatureLayer(IFeatureClass outFeatureClass)
    {
      IFeatureLayer outFeatureLayer = new FeatureLayerClass();
      outFeatureLayer.FeatureClass = outFeatureClass;
      return outFeatureLayer;
    }


    #endregion
  }
}
