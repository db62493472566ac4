using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using dalraRa.Common;

namespace dalraRa.GpFunctions
{
	/// <summary>
	/// Summary description for GPCreateDalraRaEmptyLayerBase.
	/// </summary>
	[ComVisible(false)]//do not remove me
	public abstract class GPCreateEmptyLayerBase : GPCustStoreSetupBase
	{
		#region constants

		/// <summary>
		/// Fields collection parameter
		/// </summary>
		public const string IN_FIELDS_COLLECTION = "FldsCollection";
		/// <summary>
		/// Name field parameter
		/// </summary>
		public const string IN_NAME_FIELD_NAME = "NameField";
		/// <summary>
		/// Link field parameter
		/// </summary>
		public const string IN_LINK_FIELD_NAME = "LinkField";
		/// <summary>
		/// ID field parameter
		/// </summary>
		public const string IN_ID_FIELD_NAME = "StoreIDField";
		/// <summary>
		/// Long desription field for stores only (not shown to user). If customer layers support this field in future then it should be moved to base class.
		/// </summary>
		public const string LONG_DESCR = "ST_DESC";


		#endregion
		#region member variables
		/// <summary>
		/// Structure with input fields collection. Used in Validate & Init functions
		/// </summary>
		protected Common.BA9Fields m_inFieldsCollection;
		/// <summary>
		/// Input name of input field used as name for stores or customers. Used in Init, Execute functions. Filled in Init function
		/// </summary>
		protected string m_inFieldUsedAsName;
		/// <summary>
		/// Input name of input field used as ID for stores or customers. Used in Init, Execute functions. Filled in Init function
		/// </summary>
		protected string m_inFieldUsedAsID;
		/// <summary>
		/// Input name of input field used as Link field for stores or customers. Used in Init, Execute functions. Filled in Init function
		/// </summary>
		protected string m_inFieldUsedAsStoreID;
		/// <summary>
		/// Output layer with features. Created in init function, used in execute function
		/// </summary>
		protected IFeatureLayer m_outFeatureLayer;

		#endregion
		#region constructors
		/// <summary>
		/// default constructor
		/// </summary>
		public GPCreateEmptyLayerBase()
		{
		}

		/// <summary>
		/// Constructor. Necessary because of mixing in BA9Object/GPFunction c++ like hierarchy and multiple inheritance 
		/// </summary>
		/// <param name="isCustomerLayer">flag CUSTOMER or STORE</param>
		public GPCreateEmptyLayerBase(bool isCustomerLayer)
		{
			// The flag decides which ID parameter is built, which domain is checked, and whether
			// the ST_DESC field and long-description metadata are added.
			m_customer = isCustomerLayer;
		}
		#endregion
		#region Function Members	

		/// <summary>
		/// Geoprocessing tool parameters definition should be returned by overloading ParameterInfo
		/// </summary>
		public override IArray ParameterInfo
		{
			get
			{
				// Each parameter gets a fresh GPStringTypeClass so the value created for it comes
				// from its own data type.
				IGPDataType geoDataType = null;

				try
				{
					// Param 0
					m_paramsSupport.Clear();
					m_paramsSupport.AddParameter(m_paramsSupport.CreateOutputFCParam("OutputFeatureClass", Common.RMW.GetStr("IDS_GPOUTPUTFC", this)));

					//Param #1
					IGPParameterEdit3 paramOutFeatureClass = new GPParameterClass() as IGPParameterEdit3;
					geoDataType = new GPStringTypeClass();
					paramOutFeatureClass.DataType = geoDataType as IGPDataType;
					paramOutFeatureClass.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
					paramOutFeatureClass.Name = IN_FIELDS_COLLECTION;
					if (m_customer)
						paramOutFeatureClass.DisplayName =  Common.RMW.GetStr("IDS_GPNEWCUSTLAYERFIELDS", this);
					else
						paramOutFeatureClass.DisplayName = Common.RMW.GetStr("IDS_GPNEWSTORELAYERFIELDS", this);
					paramOutFeatureClass.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
					paramOutFeatureClass.Value = geoDataType.CreateValue("");
					// The custom control is optional; if assigning it throws, the parameter keeps
					// the standard string control and the tool still loads.
					try
					{
						UID customParamHndlUID= new UIDClass();
						customParamHndlUID.Value = "dalraRa.Controls.GPControls.GPFieldsCollectionCtrl";
						paramOutFeatureClass.ControlCLSID = customParamHndlUID;
					}
					catch
					{
						// most probably GPFieldsCollectionCtrl was not registered. so we use standard control
					}
					m_paramsSupport.AddParameter(paramOutFeatureClass);
					
					// Param #2:
					IGPParameterEdit3 paramNameField = new GPParameterClass() as IGPParameterEdit3;
					geoDataType = new GPStringTypeClass();
					paramNameField.DataType = geoDataType as IGPDataType;
					paramNameField.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
					paramNameField.Name = IN_NAME_FIELD_NAME;
					paramNameField.DisplayName = Common.RMW.GetStr("IDS_GPNAMEFIELD", this);
					paramNameField.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
					paramNameField.Value = geoDataType.CreateValue("");
					// The name and ID parameters depend on the fields collection so their choice
					// lists can be refilled from it during validation.
					paramNameField.AddDependency(IN_FIELDS_COLLECTION);
					m_paramsSupport.AddParameter(paramNameField, IN_FIELDS_COLLECTION);
					
					// Customers get a link parameter (LinkField), stores get an ID parameter
					// (StoreIDField); both use the same display string.
					if(m_customer)
					{
						IGPParameterEdit3 paramIDField = new GPParameterClass() as IGPParameterEdit3;
						geoDataType = new GPStringTypeClass();
						paramIDField.DataType = geoDataType as IGPDataType;
						paramIDField.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
						paramIDField.Name = IN_LINK_FIELD_NAME;
						paramIDField.DisplayName = Common.RMW.GetStr("IDS_UNIQUESTOREID", this);
						paramIDField.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
						paramIDField.Value = geoDataType.CreateValue("");
						paramIDField.AddDependency(IN_FIELDS_COLLECTION);
						m_paramsSupport.AddParameter(paramIDField, IN_FIELDS_COLLECTION);
					}						
					else
					{
						IGPParameterEdit3 paramIDFieldStore = new GPParameterClass() as IGPParameterEdit3;
						geoDataType = new GPStringTypeClass();
						paramIDFieldStore.DataType = geoDataType as IGPDataType;
						paramIDFieldStore.Direction = esriGPParameterDirection.esriGPParameterDirectionInput;
						paramIDFieldStore.Name = IN_ID_FIELD_NAME;
						paramIDFieldStore.DisplayName = Common.RMW.GetStr("IDS_UNIQUESTOREID", this);
						paramIDFieldStore.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
						paramIDFieldStore.Value = geoDataType.CreateValue("");
						paramIDFieldStore.AddDependency(IN_FIELDS_COLLECTION);
						m_paramsSupport.AddParameter(paramIDFieldStore, IN_FIELDS_COLLECTION);
					}
					AddPictureSymbolParameters();
				}
				catch(Exception ex)
				{
					// Errors are shown to the user, but the parameters added before the failure
					// are still returned.
					MsgUtilities.ShowErrorDlg(ex);
				}
				return m_paramsSupport.Parameters;
			}
		}
		/// <summary>
		/// The Validate function allows you to perform input validation on your function that takes into account the other parameters values
		/// </summary>
		/// <param name="paramvalues">An array of geoprocessing parameter values</param>
		/// <param name="updateValues">Boolean: True=Update values, False = Just validate without updating</param>
		/// <param name="envMgr">The geoprocessing Environment Manager</param>
		/// <returns>The geoprocessing messages</returns>
		public override IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
		{
			try
			{
				Common.Logger.Trace("Start Validate function", "dalraRa.CustomerStoreSetup", System.Diagnostics.TraceLevel.Verbose);

				base.Validate(paramvalues, updateValues, envMgr);
				bool needUpdate = false;
				// mandatory call
                IGPValue value;
				// The output path is parsed on a plain validation pass or when the output has not
				// been validated yet; a default path is generated only when values may be updated.
				if ((!m_paramsSupport.Name2Parameter("OutputFeatureClass").HasBeenValidated) ||
					(!updateValues))
				{
					if (updateValues)
					{
						m_paramsSupport.GenerateDefaultOutputPath(null, "OutputFeatureClass", "");
						m_paramsSupport.PopulateOutputDataElement(null, "OutputFeatureClass");
					}
					value = m_paramsSupport.UnpackGPValue("OutputFeatureClass");
					GPFunctionUtilities.ParseOutputDEFeatureClass(value, m_paramsSupport.EnvManager, ref m_wsType, ref m_workspacePath, ref m_FCName, ref m_layerPath);
				}


				IGPCodedValueDomain fieldsDomain = new GPCodedValueDomainClass();
				// The list starts with an empty entry so a blank name or ID selection is still
				// accepted as a domain member.
				ArrayList	fieldList = new ArrayList(new string[] {""});//used to check whether name field is valid
				// Only one of the link and ID parameters exists for a given tool, so the one to
				// check is picked from the customer flag.
				string inIDFieldName	 = m_customer? IN_LINK_FIELD_NAME : IN_ID_FIELD_NAME;
				bool allHaveBeenValidated = m_paramsSupport.Name2Parameter(IN_FIELDS_COLLECTION).HasBeenValidated &&
											m_paramsSupport.Name2Parameter(IN_NAME_FIELD_NAME).HasBeenValidated&&
											m_paramsSupport.Name2Parameter(inIDFieldName).HasBeenValidated;


				// The fields list is rebuilt only when something is unvalidated or on a plain
				// validate pass, so repeated update calls skip the reparse.
				if (!allHaveBeenValidated || !updateValues)
				{
					if (!m_paramsSupport.IsParameterBad(IN_FIELDS_COLLECTION))
					{

						string		fieldListRaw = m_paramsSupport.GetStringValue(IN_FIELDS_COLLECTION);
						if ((fieldListRaw != null) && (fieldListRaw != ""))
						{

							if (m_inFieldsCollection == null)
								m_inFieldsCollection = new Common.BA9Fields();
							// SetAsText replaces the whole collection, so fields removed by the
							// user disappear from the choice lists.
							m_inFieldsCollection.SetAsText(fieldListRaw);//recreate list of fields

							foreach(Common.BA9Field fld in m_inFieldsCollection.Fields)//update domain values of field combo boxes
							{
								fieldsDomain.AddStringCode(fld.FieldName, fld.FieldName);
								fieldList.Add(fld.FieldName);							
							}
						}
					}
				}


				if (!allHaveBeenValidated || !updateValues)
				{
					m_paramsSupport.SetDomain(IN_NAME_FIELD_NAME, fieldsDomain as IGPDomain);
					string nameFieldInput = m_paramsSupport.GetStringValue(IN_NAME_FIELD_NAME);
					// While the fields collection itself is bad, the name field is not flagged
					// too, so only one error is reported.
					if (m_paramsSupport.IsParameterBad(IN_FIELDS_COLLECTION) || fieldList.Contains(nameFieldInput))
					{
						m_paramsSupport.SetGoodParameter(IN_NAME_FIELD_NAME);
					}
                    else
                        m_paramsSupport.BadDomainMember(IN_NAME_FIELD_NAME);

					
					m_paramsSupport.SetDomain(inIDFieldName, fieldsDomain as IGPDomain);
					string idFieldInput = m_paramsSupport.GetStringValue(inIDFieldName);
					if (m_paramsSupport.IsParameterBad(IN_FIELDS_COLLECTION) || fieldList.Contains(idFieldInput))
					{
						m_paramsSupport.SetGoodParameter(inIDFieldName);
					}
                    else
                        m_paramsSupport.BadDomainMember(inIDFieldName);


				}

				ValidatePictureSymbolParams(ref needUpdate);	
			}
			catch(Exception ex)
			{
				Common.Logger.Trace("error occured: " + ex.Message, "dalraRa.CustomerStoreSetup", System.Diagnostics.TraceLevel.Error);
				MsgUtilities.ShowErrorDlg(ex);
			}
			Common.Logger.Trace("Finish Validate function", "dalraRa.CustomerStoreSetup", System.Diagnostics.TraceLevel.Verbose);

			return m_paramsSupport.ParamMessages;
		}

		/// <summary>
		/// Check whether it is acceptable to proceed with function
		/// </summary>
		/// <param name="paramvalues">An array of geoprocessing parameter values.</param>
		/// <param name="messages">GP messages</param>
		/// <param name="envMgr">Object that implements IGPEnvironmentManager</param>
		/// <returns>True, if parameters good</returns>
		protected override bool CheckParameters(IArray paramvalues, IGPMessages messages, IGPEnvironmentManager envMgr)
		{
			// Three progress steps: initialising, executing and one more from the base class.
			ProgressorUtilities.SetRange(m_trackCancel, 0, 3, 1);

			return base.CheckParameters (paramvalues, messages, envMgr);//do the work
		}

		/// <summary>
		/// Initialisation before starting the creation of output layer
		/// </summary>
		/// <param name="messages">GP messages</param>
		/// <returns>True, if everything ok</returns>
		protected override bool InitFunction(IGPMessages messages)
		{
			//get values from dialog
			try
			{
				Common.Logger.Trace("Start init function", "dalraRa.CustomerStoreSetup", System.Diagnostics.TraceLevel.Verbose);

				ProgressorUtilities.SetMessage(m_trackCancel, Common.RMW.GetStr("IDS_GPINITIALIZING", this));
				ProgressorUtilities.DoStep(m_trackCancel);
				// Only one of the ID and link parameters exists for this tool, so one of these two
				// reads belongs to the other tool type.
				m_inFieldUsedAsID	 = m_paramsSupport.GetStringValue(IN_ID_FIELD_NAME );//parameter 2
				m_inFieldUsedAsName	 = m_paramsSupport.GetStringValue(IN_NAME_FIELD_NAME );//parameter 3
				m_inFieldUsedAsStoreID    = m_paramsSupport.GetStringValue(IN_LINK_FIELD_NAME );//parameter 5

				if (!m_paramsSupport.IsParameterBad(IN_FIELDS_COLLECTION))
				{
					string fieldListRaw = m_paramsSupport.GetStringValue(IN_FIELDS_COLLECTION);
					// With an empty fields string the previous collection is kept as it is.
					if (fieldListRaw != string.Empty && fieldListRaw != null)//recreate list of fields
					{
						if (m_inFieldsCollection == null)
							m_inFieldsCollection = new Common.BA9Fields();
						m_inFieldsCollection.SetAsText(fieldListRaw);
					}
				}


				//m_outFeatureLayer will hold the output feature class
				m_outFeatureLayer = new FeatureLayerClass();
				// The fields collection must be rebuilt before this call, because GetOutputFields
				// reads it through FillFields.
				IFeatureClass outFeatureClass = CreateOutputFeatureClass();
				m_outFeatureLayer.FeatureClass = outFeatureClass;//assign feature class to feature layer

			}
			catch(Exception ex)
			{
				Common.Logger.Trace("error occured: " + ex.Message, "dalraRa.CustomerStoreSetup", System.Diagnostics.TraceLevel.Error);
				MessageManager.AddMessage1Args(esriGPMessageType.esriGPMessageTypeError, 80004, DisplayName, messages);
				return false;
			}
			Common.Logger.Trace("Finish init function", "dalraRa.CustomerStoreSetup", System.Diagnostics.TraceLevel.Verbose);
			return true;
		}


		/// <summary>
		/// Function where the real work happens
		/// </summary>
		/// <param name="messages">GP messages</param>
		protected override void ExecuteFunction(IGPMessages messages)
		{		
			try
			{
				Common.Logger.Trace("Start execute function", "dalraRa.CustomerStoreSetup", System.Diagnostics.TraceLevel.Verbose);
				ProgressorUtilities.SetMessage(m_trackCancel, Common.RMW.GetStr("IDS_GPEXECUTING", typeof(GPCreateEmptyLayerBase)));
				ProgressorUtilities.DoStep(m_trackCancel);
				
				IGeoFeatureLayer geoFeatureLayer = (IGeoFeatureLayer)m_outFeatureLayer;
				CreateRenderer(geoFeatureLayer, "");

				// The layer takes its name from the folder that holds the layer file; for example
				// ...\Stores\layer.lyr gives "Stores".
				m_outFeatureLayer.Name = System.IO.Path.GetFileName(Path.GetDirectoryName(m_layerPath));
				// A failed save is reported as an error, but the metadata below is still filled
				// in.
				if (!Common.DBUtilities.SaveLayerFile(m_outFeatureLayer, m_layerPath))//if there was problem copying the layer file
					MessageManager.AddMessage(esriGPMessageType.esriGPMessageTypeError, 80007, messages);
			   


				// Null values are turned into empty strings so the metadata never stores null
				// field names.
				if (m_inFieldUsedAsID == null || m_inFieldUsedAsID == string.Empty)
					m_inFieldUsedAsID = string.Empty;
				if (m_inFieldUsedAsStoreID == null || m_inFieldUsedAsStoreID  == string.Empty)
					m_inFieldUsedAsStoreID = string.Empty;
				if (m_inFieldUsedAsName == null || m_inFieldUsedAsName == string.Empty)
					m_inFieldUsedAsName = string.Empty;

				m_metaValues.FeatureLayer     = m_outFeatureLayer;
				m_metaValues.IDField          = m_inFieldUsedAsID;
				m_metaValues.NameField        = m_inFieldUsedAsName;
				m_metaValues.LinkField        = m_inFieldUsedAsStoreID;
				if (!m_customer)//for stores only
				   m_metaValues.LongDescriptionFieldName	=m_fieldMap.OrigName2FixedName(LONG_DESCR);
			}
			catch(Exception ex)
			{
				Common.Logger.Trace("Error occured: " + ex.Message, "dalraRa.CustomerStoreSetup", System.Diagnostics.TraceLevel.Error);
				GPFunctionUtilities.AddError(messages, 80005, ex);
			}
			Common.Logger.Trace("Finish execute function", "dalraRa.CustomerStoreSetup", System.Diagnostics.TraceLevel.Verbose);
		}


		/// <summary>
		/// Cleanup after function's work is over
		/// </summary>
		protected override void CleanUpFunction()
		{			
			// Fields are reset after the base cleanup, so the next run starts with no collection
			// and no selected fields.
			base.CleanUpFunction();
			m_inFieldsCollection	 = null;
			m_inFieldUsedAsName = null;
			m_inFieldUsedAsID = null;
			m_inFieldUsedAsStoreID = null;
		}
		
		/// <summary>
		/// get output point fields
		/// </summary>
		/// <returns>output point fields, IFields</returns>
		protected override IFields GetOutputFields()
		{
			IFields layerFields = FillFields();
			IFieldsEdit newFields = new FieldsClass() as IFieldsEdit;

            // The user fields are copied into a new collection so the geometry field and ST_DESC
            // can be added after them.
            for (int i = 0; i <= layerFields.FieldCount - 1; i++)
            {
                newFields.AddField(layerFields.get_Field(i));
            }
			// add the geometry field
			DBUtilities.AddGeometryField(newFields, SRUtilities.CreateDefaultSR(DatasetUtilities.CurrentDataset), esriGeometryType.esriGeometryPoint);
			// add description (long name) for stores
			if (!m_customer)//stores only
			{
				IField fld = new FieldClass();
				IFieldEdit fldEdit = fld as IFieldEdit;
				fldEdit.Type	= ESRI.ArcGIS.Geodatabase.esriFieldType.esriFieldTypeString;
				fldEdit.Name	= LONG_DESCR;
				// ST_DESC is a string field of length 255.
				fldEdit.Length	= 255;
				newFields.AddField(fld);
			}
			return newFields;
		}
		#endregion
		#region Utility methods

		/// <summary>
		/// Converts the user-defined fields into ESRI fields; with no collection the result is
		/// empty.
		/// </summary>
		private IFields FillFields()
		{
			IFieldsEdit fields = new FieldsClass() as IFieldsEdit;
			// is our metadata here?
			if (m_inFieldsCollection != null)
			{
				// we are initialized ...

				// process pairs
				foreach (object obj in m_inFieldsCollection.Fields)
				{
					Common.BA9Field		simpleField	= obj as Common.BA9Field;
					IFieldEdit				esriField	= new FieldClass() as IFieldEdit;

					// copy data from simple to esri field
					esriField.Name		= simpleField.FieldName;
					esriField.AliasName	= simpleField.FieldAlias;
					esriField.Type		= simpleField.FieldType;

					switch (simpleField.FieldType)
					{
						case esriFieldType.esriFieldTypeSmallInteger:
						case esriFieldType.esriFieldTypeInteger:
							esriField.Precision = simpleField.Precision;
							break;

						case esriFieldType.esriFieldTypeString:
							// For string fields, Precision holds the field length.
							esriField.Length = simpleField.Precision;
							break;

						case esriFieldType.esriFieldTypeSingle:
						case esriFieldType.esriFieldTypeDouble:
							esriField.Precision = simpleField.Precision;
							esriField.Scale = simpleField.Scale;
							break;
					}


					fields.AddField((IField)esriField);
				}
			}
			return fields;
		}

		#endregion
	}
}
