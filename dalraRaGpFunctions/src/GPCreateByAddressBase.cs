/*
 * Geocodes a list of addresses with a chosen address locator and writes each matched point into a
 * new feature class, then saves a layer file and records metadata fields. ParameterInfo declares
 * the locator, the address text, the output feature class and the symbol parameters. Validate and
 * CheckParameters resolve the locator from its parameter string and check the inputs. InitFunction
 * parses the addresses and creates the output class, and ExecuteFunction inserts one feature per
 * match, so InitFunction must run first. The locator, the parsed addresses and the output class
 * are kept in fields between these calls, and CleanUpFunction clears them.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesGDB;


using dalraRa.Common;
using dalraRa.Common.Interface;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.Location;

namespace dalraRa.GpFunctions
{ 
   /// <summary>
   /// Abstract base for a customer variant and a store variant. The constructor flag picks between
   /// them: customer layers get a STORE link field with an attribute index, and store layers get an
   /// ID field and a long description field.
   /// </summary>
   [ComVisible(false)]
   public abstract class GPCreateByAddressBase : GPCustStoreSetupBase
   {
      /// <summary>
      /// Parameter names are used both to create the parameters and to look them up later, so each
      /// name must stay identical in both places.
      /// </summary>
      public const string IN_LOCATOR = "Locator";
      public const string IN_ADDRESSES_COLLECTION = "AddressesCollection";
      public const string ADDRESS_ID_FLD_NAME = "ADDRESS_ID";
      public const string ADDRESS_FLD_NAME = "ADDRESS";
      public const string SITE_NAME_FLD_NAME = "SiteName";
      /// <summary>
      /// Added only to customer layers; the renderer is also keyed on this name.
      /// </summary>
      public const string LINK_FLD_NAME = "STORE";
      public const string IN_FIELD_USED_AS_NAME = "FieldUsedAsName";
      public const string IN_FIELD_USED_AS_ID = "FieldUsedAsID";
      public const string IN_FIELD_USED_AS_ID_OF_STORE = "FieldUsedAsIDOfStore";
      public const string IN_LAYER_NAME = "OutputLayerName";
      /// <summary>
      /// Added only to non-customer layers and filled with the address entries joined by commas.
      /// </summary>
      public const string LONG_DESCR = "ST_DESC";

      IGPUtilities m_gpUtilities = new GPUtilitiesClass();
      /// <summary>
      /// Rebuilt from the locator parameter string each time UnpackLocator runs, and set to null in
      /// CleanUpFunction.
      /// </summary>
      ILocator m_inLocator;
      AddressesCollection m_inAddressesCollection;
      IFeatureClass m_outFeatureClass;
      /// <summary>
      /// Built once from the current dataset. Every matched point is projected into it, and any
      /// geometry match field copied into the schema is given this reference.
      /// </summary>
      ISpatialReference m_srOutputSR = SRUtilities.CreateDefaultSR(DatasetUtilities.CurrentDataset);

      /// <summary>
      /// The flag is stored in the inherited m_customer, which the later steps read to choose
      /// fields, messages and metadata.
      /// </summary>
      internal GPCreateByAddressBase(bool isCustomerLayer)
      {
         m_customer = isCustomerLayer;
      }

      /// <summary>
      /// Overwrites m_inLocator on every call, so each caller sees the locator named by the current
      /// parameter value.
      /// </summary>
      void UnpackLocator(GPParametersSupport paramsSupport)
      {
         string inLocator = paramsSupport.GetStringValue(IN_LOCATOR);
         BAInterfaces.IBALocatorManager baLocMgr = BALocatorManager.Instance;
         m_inLocator = baLocMgr.GetLocatorFromString(inLocator);
      }

      /// <summary>
      /// The parameter list is cleared and rebuilt on every read, in the order locator, addresses,
      /// output feature class, symbol parameters. An exception shows a dialog, and whatever
      /// parameters were already added are still returned.
      /// </summary>
      public override IArray ParameterInfo
      {
         get
         {
            IGPDataType dataType = null;
            try
            {
               m_paramsSupport.Clear();

               dataType = new DEAddressLocatorType();
               IGPParameterEdit addressLoc = m_paramsSupport.CreateInputParam(IN_LOCATOR, RMW.GetStr("IDS_GPADDRESSLOCATOR", this), dataType, "");
               string strLocatorPath = "";
               // If no default locator path can be read, the error is swallowed and the locator
               // parameter starts empty.
               try
               {
                  BAInterfaces.IBALocatorManager baLocMgrTemp;
                  baLocMgrTemp = LocatorUtilities.GetBALocatorManager();
                  strLocatorPath = baLocMgrTemp.GetDefaultLocatorPath();
               }
               catch {}
               addressLoc.Value = dataType.CreateValue(strLocatorPath);
               m_paramsSupport.AddParameter(addressLoc);

               // We need composite address controller to allow user to input address based on locator fields
               IGPParameterEdit addressCollection = new GPParameterClass();
               dataType = new GPStringType();
               addressCollection.DataType = dataType;
               addressCollection.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
               addressCollection.Name = IN_ADDRESSES_COLLECTION;
               addressCollection.DisplayName = "Addresses";
               addressCollection.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
               addressCollection.Value = dataType.CreateValue("");
               try
               {
                  UID uid = new UIDClass();
                  uid.Value = "dalraRa.Controls.GPControls.GPAddressesCtrl";
                  addressCollection.ControlCLSID = uid;
               }
               catch {}
               // Registered as dependent on the locator parameter, because the address entries
               // follow the locator's fields.
               m_paramsSupport.AddParameter(addressCollection, new string[] { IN_LOCATOR });

               m_paramsSupport.AddParameter(m_paramsSupport.CreateOutputFCParam("OutputFeatureClass",
                  RMW.GetStr("IDS_GPOUTPUTFC", this)));

               AddPictureSymbolParameters();
            }
            catch (Exception ex)
            { MsgUtilities.ShowErrorDlg(ex); }
            return m_paramsSupport.Parameters;
         }
      }

      /// <summary>
      /// Runs the base checks, resolves the locator, then re-checks the addresses and the output
      /// path. The output path is parsed into the inherited workspace and layer fields that
      /// ExecuteFunction later uses. Errors go to a dialog rather than into the messages.
      /// </summary>
      public override IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
      {
         WaitCursor wcr = new WaitCursor();
         bool unspecifiedSymbolColumn = false;
         try
         {
            base.Validate(paramvalues, updateValues, envMgr);
            UnpackLocator(m_paramsSupport);
            if (m_inLocator != null)
            {
                m_paramsSupport.SetGoodParameter(IN_LOCATOR);
            }
            // Re-parses when the parameter has not been validated yet, or on a final pass with
            // updateValues false. For example, empty text gives zero items and marks the parameter
            // bad with 80109.
            if (!m_paramsSupport.Name2Parameter(IN_ADDRESSES_COLLECTION).HasBeenValidated || updateValues == false)
            {   
               string inAddresses = m_paramsSupport.GetStringValue(IN_ADDRESSES_COLLECTION);
               AddressesCollection testAddresses = new AddressesCollection();
               testAddresses.Locator = m_inLocator;
               testAddresses.SetAsText(inAddresses);
               if (testAddresses.Items.Count == 0)
               {
                  m_paramsSupport.SetBadParameter(IN_ADDRESSES_COLLECTION, 80109);
               }
            }
            if (!m_paramsSupport.Name2Parameter("OutputFeatureClass").HasBeenValidated || updateValues == false)
            {  
               // Only when values may be updated is a default output path generated; otherwise the
               // value the user typed is parsed as it stands.
               if (updateValues)
               {
                  m_paramsSupport.GenerateDefaultOutputPath(null, "OutputFeatureClass", "");
                  m_paramsSupport.PopulateOutputDataElement(null, "OutputFeatureClass");
               }
               IGPValue unpackedFC = m_paramsSupport.UnpackGPValue("OutputFeatureClass");
               GPFunctionUtilities.ParseOutputDEFeatureClass(unpackedFC, m_paramsSupport.EnvManager, 
                  ref m_wsType, ref m_workspacePath, ref m_FCName, ref m_layerPath);
            }

            ValidatePictureSymbolParams(ref unspecifiedSymbolColumn);
         }
         catch (Exception ex)
         { MsgUtilities.ShowErrorDlg(ex); }
         finally { wcr.Dispose(); }
         return m_paramsSupport.ParamMessages;
      }

      /// <summary>
      /// Sets the progress range to 0 to 3 in steps of 1. If the locator does not resolve, the cast
      /// gives null and Validate throws. That failure, like any locator validation failure, is
      /// reported as error 80108 and makes the check fail.
      /// </summary>
      protected override bool CheckParameters(IArray paramvalues, IGPMessages messages, IGPEnvironmentManager envMgr)
      {
         ProgressorUtilities.SetRange(m_trackCancel, 0, 3, 1);
         bool bRes = base.CheckParameters(paramvalues, messages, envMgr);
         try
         {
            UnpackLocator(m_paramsSupport);
            IAddressGeocoding addressGeocoding = (IAddressGeocoding)m_inLocator;
            addressGeocoding.Validate();
         }
         catch
         {
            MessageManager.AddMessage(esriGPMessageType.esriGPMessageTypeError, 80108, messages);
            return false;
         }
         return bRes;
      }

      /// <summary>
      /// An existing collection is reused, but it is re-bound to the current locator and re-parsed,
      /// so stale items are not kept. Any existing output is deleted before the new class is
      /// created; a null result is reported as 80012.
      /// </summary>
      protected override bool InitFunction(IGPMessages messages)
      {
         try
         {
            ProgressorUtilities.TrackCancel(m_trackCancel);
            ProgressorUtilities.SetMessage(m_trackCancel, "Initializing...");
            
            // Unpack input data
            if (m_inAddressesCollection == null)
            {
               m_inAddressesCollection = new AddressesCollection();
            }
            m_inAddressesCollection.Locator = m_inLocator;
            m_inAddressesCollection.SetAsText(m_paramsSupport.GetStringValue(IN_ADDRESSES_COLLECTION));

            IDataElement outputDataElem = m_paramsSupport.UnpackDataElement("OutputFeatureClass");
            DeleteOutput(outputDataElem);
            ProgressorUtilities.DoStep(m_trackCancel);

            // Create output feature class
            m_outFeatureClass = CreateOutputFeatureClass();
            if (m_outFeatureClass == null)
            {
               MessageManager.AddMessage(esriGPMessageType.esriGPMessageTypeError, 80012, messages);
               return false;
            }
         }
         catch (Exception ex)
         {
            LogException(ex, messages);
            return false;
         }
         return true;
      }

      /// <summary>
      /// Geocodes every parsed address into the output class, then attaches the locator to the new
      /// table, saves a layer file, indexes customer layers and fills the metadata. Exceptions are
      /// logged into the messages and do not end the run with a failure result.
      /// </summary>
      protected override void ExecuteFunction(IGPMessages messages)
      {
         try
         {
            ProgressorUtilities.TrackCancel(m_trackCancel);

            if (m_customer)
            {
               ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_GPCREATECUSTLAYERBYADDRESSES", this));
            }
            else
            {
               ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_GPCREATESTORELAYERBYADDRESSES", this));
            }

            ProgressorUtilities.DoStep(m_trackCancel);

            IFeatureCursor cursor = m_outFeatureClass.Insert(false);
            IFeatureBuffer buffer = m_outFeatureClass.CreateFeatureBuffer();
            IAddressGeocoding addressGeocoding = (IAddressGeocoding)m_inLocator;
            IFields matchFields = addressGeocoding.MatchFields;
            IFields locatorFields = ((IAddressInputs)(IGeocodingProperties)m_inLocator).AddressFields;
            int addressIDFldIndex = m_outFeatureClass.Fields.FindField(ADDRESS_ID_FLD_NAME);
            int addressFldIndex = m_outFeatureClass.Fields.FindField(ADDRESS_FLD_NAME);
            int siteNameFldIndex = m_outFeatureClass.Fields.FindField(SITE_NAME_FLD_NAME);
            int longDescrFldIndex = m_outFeatureClass.Fields.FindField(LONG_DESCR);
            int addressID = 1;
            // Clones the locator's input fields with the same ARC_ prefix that GetOutputFields
            // uses, then passes them through the field checker for the output workspace. The names
            // found here therefore match the columns that were actually created.
            IFields locFields = new FieldsClass();
            for (int i = 0; i < locatorFields.FieldCount; i++)
            {
               IField fld = locatorFields.get_Field(i);
               fld = ((IClone)fld).Clone() as IField;
               ((IFieldEdit)fld).Name = "ARC_" + fld.Name;
               ((IFieldsEdit)locFields).AddField(fld);
            }

            IFields fixedFields;
            IEnumFieldError fldError;
            string searchableFlds = "";
            IFieldChecker fldChecker = new FieldCheckerClass();
            fldChecker.ValidateWorkspace = DBUtilities.OpenWorkspace(m_workspacePath, m_wsType);
            fldChecker.Validate(locFields, out fldError, out fixedFields);
            // Indexes fixedFields by position, which relies on the checker returning the fields in
            // the same order and count as locatorFields. For example, Street and Zone become
            // "ARC_Street,ARC_Zone".
            for (int i = 0; i < locatorFields.FieldCount; i++)
            {
               if (searchableFlds != "")
               {
                  searchableFlds += ",";
               }
               searchableFlds += fixedFields.get_Field(i).Name;
            }

            // Addresses with no result or with status "U" are skipped, and addressID advances only
            // on insert. For example, if items one and three match and item two does not, the
            // inserted IDs are 1 and 2.
            foreach (object item in m_inAddressesCollection.Items)
            {
               ProgressorUtilities.TrackCancel(m_trackCancel);
               GeocodingAddress address = item as GeocodingAddress;
               IPropertySet inAddress;
               address.FillPropertySet(out inAddress);
               IPropertySet outAddress = addressGeocoding.MatchAddress(inAddress);
               if (outAddress != null && (string)outAddress.GetProperty("Status") != "U")
               {
                  IPoint outPoint = (IPoint)outAddress.GetProperty("Shape");
                  // Project changes the point in place into the output spatial reference before it
                  // becomes the shape.
                  outPoint.Project(m_srOutputSR);
                  buffer.Shape = (IGeometry)outPoint;
                  buffer.set_Value(addressIDFldIndex, (object)addressID);

                  // The field exists only in non-customer schemas. For example, entries "380 Main
                  // St", "" and "Springfield" join to "380 Main St, Springfield"; empty entries
                  // are left out with no extra separator.
                  if (longDescrFldIndex != -1)
                  {
                      string longDescr = "";
                     for (int i = 0; i < address.Entries.Count; i++)
                     {
                        string entryVal = ((AddressEntry)address.Entries[i]).CurrentValue;
                        if (entryVal != "")
                        {
                           if (longDescr != "")
                           {
                              longDescr += ", ";
                           }
                           longDescr += entryVal;
                        }
                     }
                     buffer.set_Value(longDescrFldIndex, (object)longDescr);
                  }

                  try { buffer.set_Value(addressFldIndex, inAddress.GetProperty("Address")); }
                  catch {}

                  // Uses the SiteName input when it is not empty and falls back to the Firm input
                  // otherwise. A missing property or field ends the step quietly.
                  try
                  { 
                     if (string.Empty != (string)inAddress.GetProperty(SITE_NAME_FLD_NAME))
                     {
                        buffer.set_Value(siteNameFldIndex, inAddress.GetProperty(SITE_NAME_FLD_NAME)); 
                     }
                     else
                     {
                        buffer.set_Value(siteNameFldIndex, inAddress.GetProperty("Firm"));
                     }
                  }
                  catch {}

                  // Copies each raw input value into its ARC_ column, found through the checker's
                  // fixed name. A missing property leaves "", and a value that is not a string
                  // becomes null through the as cast.
                  for (int i = 0; i < locatorFields.FieldCount; i++)
                  {
                     string inputValue = "";
                     try
                     {
                        inputValue = inAddress.GetProperty(locatorFields.get_Field(i).Name) as string;
                     }
                     catch {}
                     int outFldIndex = buffer.Fields.FindField(fixedFields.get_Field(i).Name);
                     buffer.set_Value(outFldIndex, inputValue);
                  }

                  // Match fields are looked up under the names recorded in m_fieldMap. Geometry
                  // fields, and fields with no column in the output, are skipped. Values are read
                  // by alias name, and a failed read writes null.
                  if (matchFields != null)
                  {
                     for (int i = 0; i < matchFields.FieldCount; i++)
                     {
                        IField matchOut = matchFields.get_Field(i);
                        string fixedName = m_fieldMap.OrigName2FixedName(matchOut.Name);
                        int outFldIndex = buffer.Fields.FindField(fixedName);
                        if (matchOut.Type != esriFieldType.esriFieldTypeGeometry && outFldIndex != -1)
                        {
                           object outValue = null;
                           try { outValue = outAddress.GetProperty(matchOut.AliasName); }
                           catch {}
                           buffer.set_Value(outFldIndex, outValue);
                        }
                     }
                  }

                  // One buffer is reused for every insert, so only the values set in this
                  // iteration change between features.
                  cursor.InsertFeature(buffer);
                  addressID++;
               }
            }

            // Releases the insert cursor and the buffer explicitly so the COM objects are freed
            // before the locator is attached to the table.
            if (Marshal.IsComObject(cursor)) Marshal.ReleaseComObject(cursor);
            if (Marshal.IsComObject(buffer)) Marshal.ReleaseComObject(buffer);

            ProgressorUtilities.TrackCancel(m_trackCancel);

            // Unlike searchableFlds, these are the locator's original match field names, joined by
            // commas.
            string unFixedNames = "";
            if (matchFields != null)
            {
               for (int i = 0; i < matchFields.FieldCount; i++)
               {
                  if (unFixedNames != "")
                  {
                     unFixedNames += ",";
                  }
                  unFixedNames += matchFields.get_Field(i).Name;
               }
            }
            // Turns off relative paths before attaching, and ignores any failure. A failed attach
            // is ignored too, so the feature class is still kept.
            try { ((IGeocodingProperties)m_inLocator).UseRelativePaths = false; }
            catch { }
            ILocatorDataset locDS = (ILocatorDataset)m_inLocator;
            ILocatorWorkspace locWS = locDS.LocatorWorkspace;
            ILocatorAttach2 locAttach = (ILocatorAttach2)locWS;
            try { locAttach.AttachLocator(m_inLocator, m_outFeatureClass as ITable, searchableFlds, unFixedNames); }
            catch { }
            IFeatureLayer featLayer = new FeatureLayerClass();
            featLayer.FeatureClass = m_outFeatureClass;
            IGeoFeatureLayer geoFeatLayer = (IGeoFeatureLayer)featLayer;
            CreateRenderer(geoFeatLayer, LINK_FLD_NAME);
            // Names the layer after the folder that holds the layer file. For example,
            // "proj\Stores\layer.lyr" gives "Stores".
            featLayer.Name = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(m_layerPath));
            // A failed save adds error 80007, but the index and metadata steps below still run.
            if (!DBUtilities.SaveLayerFile(featLayer, m_layerPath))
            {
               MessageManager.AddMessage(esriGPMessageType.esriGPMessageTypeError, 80007, messages);
            }

            if (m_customer)
            {
               GPFunctionUtilities.CreateAttributeIndex(m_outFeatureClass as ITable, LINK_FLD_NAME);
            }

            //Save Meta Properties
            m_metaValues.FeatureClass = m_outFeatureClass;
            // Customer layers record the link field and store layers record the ID field; both use
            // ADDRESS as the name field. The long description name goes through m_fieldMap because
            // the stored column may have been renamed.
            if (m_customer)
            {
               m_metaValues.LinkField = LINK_FLD_NAME;
            }
            else
            {
               m_metaValues.IDField = ADDRESS_ID_FLD_NAME;
            }
            m_metaValues.NameField = ADDRESS_FLD_NAME;
            if (!m_customer)
            {
               m_metaValues.LongDescriptionFieldName = m_fieldMap.OrigName2FixedName(LONG_DESCR);
            }
         }
         catch (Exception ex)
         { 
            LogException(ex, messages);
         }
      }

      /// <summary>
      /// Clearing these fields forces the next run to resolve the locator and parse the addresses
      /// again instead of reusing this run's objects.
      /// </summary>
      protected override void CleanUpFunction()
      {
         base.CleanUpFunction();
         m_inAddressesCollection = null;
         m_outFeatureClass = null;
         m_layerPath = "";

         m_inLocator = null;
      }

      /// <summary>
      /// Builds the schema in this order: ADDRESS_ID, STORE for customers, ADDRESS, SiteName, one
      /// ARC_ string field of length 255 per locator input, then the match fields. If the locator
      /// does not resolve, only the long description field for non-customer layers is returned, or
      /// no fields at all.
      /// </summary>
      protected override IFields GetOutputFields()
      {
         IFieldsEdit outFields = new FieldsClass() as IFieldsEdit;
         
         UnpackLocator(m_paramsSupport);
         if (m_inLocator != null)
         {
            IFieldEdit fld = null;
            fld = new FieldClass() as IFieldEdit;
            fld.Name = ADDRESS_ID_FLD_NAME;
            fld.AliasName = ADDRESS_ID_FLD_NAME;
            fld.Type = esriFieldType.esriFieldTypeInteger;
            outFields.AddField(fld);

            if (m_customer)
            {
               fld = new FieldClass() as IFieldEdit;
               fld.Name = LINK_FLD_NAME;
               fld.AliasName = LINK_FLD_NAME;
               fld.Type = esriFieldType.esriFieldTypeInteger;
               outFields.AddField(fld);
            }

            fld = new FieldClass() as IFieldEdit;
            fld.Name = ADDRESS_FLD_NAME;
            fld.AliasName = ADDRESS_FLD_NAME;
            fld.Type = esriFieldType.esriFieldTypeString;
            fld.Length = 255;
            outFields.AddField(fld);

            fld = new FieldClass() as IFieldEdit;
            fld.Name = SITE_NAME_FLD_NAME;
            fld.AliasName = SITE_NAME_FLD_NAME;
            fld.Type = esriFieldType.esriFieldTypeString;
            fld.Length = 255;
            outFields.AddField(fld);

            IFields locatorFields = ((IAddressInputs)(m_inLocator as IGeocodingProperties)).AddressFields;
            for (int i = 0; i < locatorFields.FieldCount; i++)
            {
               IField locFld = locatorFields.get_Field(i);
               fld = ((IClone)locFld).Clone() as IFieldEdit;
               fld.Name = "ARC_" + fld.Name;
               fld.AliasName = fld.Name;
               // Every ARC_ copy is forced to a string of length 255 whatever its type in the
               // locator, because ExecuteFunction writes string values into it.
               fld.Type = esriFieldType.esriFieldTypeString;
               fld.Length = 255;
               outFields.AddField(fld);
            }

            IAddressGeocoding addressGeocoding = (IAddressGeocoding)m_inLocator;
            IFields matchFields = addressGeocoding.MatchFields;
            if (matchFields != null) // The composite address path bypasses validate, so it is possible to have a successful run with null matchFields
            {
               for (int i = 0; i < matchFields.FieldCount; i++)
               {
                  IField matchFld = matchFields.get_Field(i);
                  IFields fields = outFields;
                  bool fldExists = false;
                  // Compares names without regard to case. For example, a match field "Address" is
                  // not added because ADDRESS already exists, and ExecuteFunction then writes the
                  // match value into that existing column.
                  for (int j = 0; j < fields.FieldCount; j++)
                  {
                     if (fields.get_Field(j).Name.ToLower() == matchFld.Name.ToLower())
                     {
                        fldExists = true;
                        break;
                     }
                  }
                  if (!fldExists)
                  {
                     IClone matchClone = matchFld as IClone;
                     IField matchClonedFld = matchClone.Clone() as IField;
                     // A geometry match field is cloned with its spatial reference replaced by the
                     // output one, so that the shape column and the projected points agree.
                     if (matchFld.Type == esriFieldType.esriFieldTypeGeometry)
                     {
                        IFieldEdit fldEdit = matchClonedFld as IFieldEdit;
                        if (fldEdit != null)
                        {
                           IGeometryDefEdit geomDefEdit = fldEdit.GeometryDef as IGeometryDefEdit;
                           geomDefEdit.SpatialReference = m_srOutputSR;
                           fldEdit.GeometryDef = (IGeometryDef)geomDefEdit;
                        }
                     }
                     outFields.AddField(matchClonedFld);
                  }
               }
            }
         }

         // Added outside the locator check, so non-customer schemas always carry this field even
         // when the locator does not resolve.
         if (!m_customer)
         {
            IField fldLongDescr = new FieldClass();
            ((IFieldEdit)fldLongDescr).Type = esriFieldType.esriFieldTypeString;
            ((IFieldEdit)fldLongDescr).Name = LONG_DESCR;
            ((IFieldEdit)fldLongDescr).Length = 255;
            outFields.AddField(fldLongDescr);
         }

         return outFields;
      }
   }
}
