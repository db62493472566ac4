using System;
using System.IO;
using System.Runtime.InteropServices;

using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;

using dalraRa.Common;
using dalraRa.FunctionFactory;

namespace dalraRa.GpFunctions
{
    #region GPCreateByXYDataBase
    /* ******************************************************************
     * CLASS GPCreateByXYDataBase
     * ******************************************************************
     * This class is intended to be the base class for two very similar
     * objects CreateStoresByXYData and CreateCustomerWithXYData.  These
     * classes differ only in what info they include in their description
     * and in their function factory.  This structure allows us to have
     * our GUI classes / tools to be sub-classed from ba dialog structure
     * without having each of them have redundant code that simply sets
     * these two values.
     * 
     * ***************************************************************** */
    /// <summary>
    /// Base class for GPCreateCustomersByXYData and GPCreateStoresByXYData.
    /// </summary>
    [ComVisible(false)]
    public abstract class GPCreateByXYDataBase : GPCustStoreSetupBase
    {
        #region Constants

        /// <summary>
        /// Token used by ArcGIS geoprocessor to specify the input table.
        /// </summary>
        public const string IN_TABLE = "Table";
        /// <summary>
        /// Token used by ArcGIS geoprocessor to specify latitude field.
        /// </summary>
        public const string IN_LAT_FIELD_NAME = "LatitudeField";
        /// <summary>
        /// Token used by ArcGIS geoprocessor to specify longitude field.
        /// </summary>
        public const string IN_LON_FIELD_NAME = "LongitudeField";
        /// <summary>
        /// Token used by ArcGIS geoprocessor to specify store name field.
        /// </summary>
        public const string IN_NAME_FIELD_NAME = "NameField";
        /// <summary>
        /// Token used by ArcGIS geoprocessor to specify store link field.
        /// </summary>
        public const string IN_LINK_FIELD_NAME = "LinkField";
        /// <summary>
        /// Token used by ArcGIS geoprocessor to specify the store ID field.
        /// </summary>
        public const string IN_ID_FIELD_NAME = "StoreIDField";
        /// <summary>
        /// Token used by ArcGIS geoprocessor to specify if the default
        /// StoreID field should be used or if a StoreID should be entered.
        /// </summary>
        public const string IN_WAY_TO_SPECIFY_STORE_ID_FIELD = "WayToSpecifyStoreIDField";
        /// <summary>
        /// String constant used to denote the field in our target table in which
        /// to store a long description of the features.
        /// </summary>
        public const string LONG_DESCR = "ST_DESC";
        #endregion Constants

        #region Protected Member Variables
        /// <summary>
        /// Table to hold raw store data
        /// </summary>
        protected ITable m_inTable;
        /// <summary>
        /// Input raw store records field name containing store names
        /// </summary>
        protected string m_inNameField = "";
        /// <summary>
        /// Input raw store records field name containing store links to business data DB
        /// </summary>
        protected string m_inLinkField = "";

        /// <summary>
        /// Flag indicating whether or not we should apply a store ID to the output records
        /// </summary>
        protected bool m_createNewStoreIDField;

        protected int[] m_indices;
        protected int m_idxStoreID;
        protected IFields m_fixedFields;
        protected IFields m_originalFields;
        #endregion Protected Member Variables

        #region Protected Member Variables - GP Parameter Values
        /// <summary>
        /// Name of GP input field containing latitude values
        /// </summary>
        protected string m_latField = "";
        /// <summary>
        /// Name of GP input field containing longitude values
        /// </summary>
        protected string m_lonField = "";
        /// <summary>
        /// If the current tool is CreateStoreByXYData, user can specify
        /// store ID as they like.  However, CreateCustomerWithXYData does
        /// not have the users option, so this variable is not used.
        /// </summary>
        protected string m_inStoreIDField = "";
        #endregion Protected Member Variables - GP Parameter Values
        #region Constructors
        /// <summary>
        /// Constructor of base class
        /// </summary>
        /// <param name="customer"></param>
        internal GPCreateByXYDataBase(bool customer)
        {
            // This flag selects customer or store behaviour throughout: the parameter set, the
            // output fields and the metadata.
            m_customer = customer;
        }
        #endregion Constructors

        #region GPFunctionAbstractBC overrides
        /// <summary>
        /// Public property that returns the parameter info array to the calling process
        /// </summary>
        public override IArray ParameterInfo
        {
            get
            {
                try
                {
                    // The parameter list is rebuilt from scratch each time the property is read,
                    // so the order added here is the order the geoprocessor sees.
                    m_paramsSupport.Clear();

                    string pname = m_customer ? RMW.GetStr( "IDS_CUSTDATA", this ) :
                                                RMW.GetStr( "IDS_STOREDATA", this );

                    m_paramsSupport.AddParameter( m_paramsSupport.CreateInputParam(
                        IN_TABLE,
                        pname,
                        new ESRI.ArcGIS.Geoprocessing.GPTableViewTypeClass() as IGPDataType,
                        "" ) );

                    ESRI.ArcGIS.Geoprocessing.IGPFieldDomain fieldDomain = new ESRI.ArcGIS.Geoprocessing.GPFieldDomainClass();
                    // Latitude and longitude may be text fields, because ExecuteFunction parses
                    // strings.
                    fieldDomain.AddType( esriFieldType.esriFieldTypeString );
                    fieldDomain.AddType( esriFieldType.esriFieldTypeSingle );
                    fieldDomain.AddType( esriFieldType.esriFieldTypeDouble );

                    ESRI.ArcGIS.Geoprocessing.IGPParameterEdit latFieldPE = m_paramsSupport.CreateInputFieldParam(
                        IN_LAT_FIELD_NAME,
                        RMW.GetStr( "IDS_GPLATFIELD", this ),
                        IN_TABLE,
                        fieldDomain );
                    m_paramsSupport.AddParameter( latFieldPE, new string[] { IN_TABLE } );

                    ESRI.ArcGIS.Geoprocessing.IGPParameterEdit lonFieldPE = m_paramsSupport.CreateInputFieldParam(
                        IN_LON_FIELD_NAME,
                        RMW.GetStr( "IDS_GPLONFIELD", this ),
                        IN_TABLE,
                        fieldDomain );
                    m_paramsSupport.AddParameter( lonFieldPE, new string[] { IN_TABLE } );
                    
                    fieldDomain = new ESRI.ArcGIS.Geoprocessing.GPFieldDomainClass();
                    fieldDomain.AddKeyField( "<none>" );
                    fieldDomain.AddType( esriFieldType.esriFieldTypeString );
                    fieldDomain.AddType( esriFieldType.esriFieldTypeInteger );
                    fieldDomain.AddType( esriFieldType.esriFieldTypeSmallInteger );
                    fieldDomain.AddType( esriFieldType.esriFieldTypeSingle );
                    fieldDomain.AddType( esriFieldType.esriFieldTypeDouble );

                    pname = m_customer ? RMW.GetStr( "IDS_GPCUSTNAMEFIELD", this ) :
                                         RMW.GetStr( "IDS_GPSTORENAMEFIELD", this );

                    ESRI.ArcGIS.Geoprocessing.IGPParameterEdit custNameFieldPE = m_paramsSupport.CreateInputFieldParam(
                        IN_NAME_FIELD_NAME,
                        pname,
                        IN_TABLE,
                        fieldDomain);
                    m_paramsSupport.AddParameter( custNameFieldPE, new string[] { IN_TABLE } );
                    // Customers get a link-field parameter. Stores instead get a
                    // create-or-use-existing choice plus an ID field name, which depends on both
                    // the table and that choice.
                    if ( m_customer )
                    {
                        ESRI.ArcGIS.Geoprocessing.IGPParameterEdit linkFieldPE =
                            m_paramsSupport.CreateInputFieldParam(
                            IN_LINK_FIELD_NAME,
                            RMW.GetStr( "IDS_GPASSOCIATEDSTOREIDFIELD", this ),
                            IN_TABLE,
                            fieldDomain);
                        m_paramsSupport.AddParameter( linkFieldPE, new string[] { IN_TABLE } );
                    }
                    else
                    {
                        ESRI.ArcGIS.Geoprocessing.IGPParameterEdit wayToSpecifyPE =
                            m_paramsSupport.CreateInputBoolParam(
                            IN_WAY_TO_SPECIFY_STORE_ID_FIELD,
                            RMW.GetStr( "IDS_GPCREATENEWSTOREIDFIELD", this ),
                            "CREATE_NEW", "USE_EXISTING", false );
                        m_paramsSupport.AddParameter( wayToSpecifyPE );

                        m_paramsSupport.AddParameter( m_paramsSupport.CreateInputStringParam(
                            IN_ID_FIELD_NAME,
                            RMW.GetStr( "IDS_GPSTOREIDFIELD", this ),
                            "" ), new string[] { IN_TABLE, IN_WAY_TO_SPECIFY_STORE_ID_FIELD } );
                    }

                    m_paramsSupport.AddParameter( m_paramsSupport.CreateOutputFCParam(
						"OutputFeatureClass",
                        RMW.GetStr( "IDS_GPOUTPUTFC", this ) ),
                        new string[] { IN_TABLE } );

                    AddPictureSymbolParameters();
                }
                catch (Exception ex)
                {
                    // Errors are shown in a dialog and not thrown, so a partly filled parameter
                    // list may be returned.
                    MsgUtilities.ShowErrorDlg( ex );
                }
                return m_paramsSupport.Parameters;
            }
        }

        /// <summary>
        /// Method revalidating and adjusting the parameter values if any of the 
        /// parameters has been changed from the last validation by the host app.
        /// </summary>
        /// <param name="paramvalues"> The parameter values.</param>
        /// <param name="updateValues">bool</param>
        /// <param name="envMgr"> The environment manager.</param>
        /// <returns></returns>
        public override IGPMessages Validate( IArray paramvalues, bool updateValues, ESRI.ArcGIS.Geoprocessing.IGPEnvironmentManager envMgr )
        {
            try
            {
                base.Validate( paramvalues, updateValues, envMgr );

                bool bNeedUpdate = false;

                // Each field parameter is re-tested when it has not yet been validated, or on a
                // final (non-update) pass, so saved values are checked again before the tool runs.
                if ( !m_paramsSupport.Name2Parameter( IN_LAT_FIELD_NAME ).HasBeenValidated || !updateValues )
                {
                    m_paramsSupport.SetGoodParameter( IN_LAT_FIELD_NAME );
                    m_paramsSupport.TestFieldParameter( IN_LAT_FIELD_NAME, ref bNeedUpdate );
                }
                if ( !m_paramsSupport.Name2Parameter( IN_LON_FIELD_NAME ).HasBeenValidated || !updateValues )
                {
                    m_paramsSupport.SetGoodParameter( IN_LON_FIELD_NAME );
                    m_paramsSupport.TestFieldParameter( IN_LON_FIELD_NAME, ref bNeedUpdate );
                }
                if ( !m_paramsSupport.Name2Parameter( IN_NAME_FIELD_NAME ).HasBeenValidated || !updateValues )
                {
                    m_paramsSupport.SetGoodParameter( IN_NAME_FIELD_NAME );
                    m_paramsSupport.TestFieldParameter( IN_NAME_FIELD_NAME, ref bNeedUpdate );
                }

                if ( m_customer )
                {
                    if ( !m_paramsSupport.Name2Parameter( IN_LINK_FIELD_NAME ).HasBeenValidated || !updateValues )
                    {
                        m_paramsSupport.SetGoodParameter( IN_LINK_FIELD_NAME );
                        m_paramsSupport.TestFieldParameter( IN_LINK_FIELD_NAME, ref bNeedUpdate );
                    }
                }
                else
                {
                    string inStoreIDSelectionType = m_paramsSupport.GetStringValue( IN_WAY_TO_SPECIFY_STORE_ID_FIELD );

                    if ( !m_paramsSupport.Name2Parameter( IN_ID_FIELD_NAME ).HasBeenValidated || !updateValues )
                    {
                        m_paramsSupport.SetGoodParameter( IN_ID_FIELD_NAME );

                        // The while loop is used only so that break can stop early when the table
                        // cannot be resolved. It runs at most once, because it always ends in
                        // break.
                        while ( inStoreIDSelectionType == "USE_EXISTING" )
                        {
                            IGPValue inTableGPValue = m_paramsSupport.UnpackGPValue( IN_TABLE );

                            IDETable deTable = m_paramsSupport.GetDETable( inTableGPValue );
                            // If the table is not resolved, the previous domain is left in place
                            // and the string test below still runs.
                            if ( deTable == null ) break;

                            esriFieldType[] fieldtypefilter = new esriFieldType[]
                            {
                                esriFieldType.esriFieldTypeSmallInteger,
                                esriFieldType.esriFieldTypeInteger,
                                esriFieldType.esriFieldTypeSingle,
                                esriFieldType.esriFieldTypeDouble,
                                esriFieldType.esriFieldTypeString
                            };

                            string[] fieldNames = DBUtilities.GetFieldNames( deTable.Fields, fieldtypefilter );

                            IGPCodedValueDomain domain = new ESRI.ArcGIS.Geoprocessing.GPCodedValueDomainClass();

                            foreach ( string fieldName in fieldNames )
                            {
                                domain.AddStringCode( fieldName, fieldName );
                            }

                            m_paramsSupport.SetDomain( IN_ID_FIELD_NAME, (IGPDomain)domain );
                            break;
                        }
                        // CREATE_NEW clears the domain so the user can type any new field name.
                        // With any other value the domain is left as it is.
                        if ( inStoreIDSelectionType == "CREATE_NEW" )
                        {
                            m_paramsSupport.SetDomain( IN_ID_FIELD_NAME, null );
                        }
                        m_paramsSupport.TestStringParameter( IN_ID_FIELD_NAME, ref bNeedUpdate );
                    }
                }

                if ( !m_paramsSupport.Name2Parameter( "OutputFeatureClass" ).HasBeenValidated || !updateValues )
				{
                    // A default output path is generated only on interactive updates with a good
                    // input table, so a path the user set is not regenerated on the final pass.
                    if ( updateValues && !m_paramsSupport.IsParameterBad( IN_TABLE ) )
					{
						m_paramsSupport.GenerateDefaultOutputPath( IN_TABLE, "OutputFeatureClass", "" );
						m_paramsSupport.PopulateOutputDataElement( null, "OutputFeatureClass" );
					}

					// Unpack latest per the "valid workspace" workaround
					IGPValue gpValue = m_paramsSupport.UnpackGPValue( "OutputFeatureClass" );

					// This parses out the workspace path, feature class name and layer path that
					// CreateOutputFeatureClass and ExecuteFunction depend on. The workspace path
					// can be blank.
					GPFunctionUtilities.ParseOutputDEFeatureClass(
						gpValue,				// (I) GPValue
						m_paramsSupport.EnvManager,	// (I) "" if workspace came from GPValue instead of from GPEnvMgr
						ref m_wsType,			// (O) type of workspace
						ref m_workspacePath,	// (O) Import workspace path... might be blank if user didn't provide one!
						ref m_FCName,			// (O) Import feature class name
						ref m_layerPath );		// (O) Output layer path
                }

                ValidatePictureSymbolParams( ref bNeedUpdate );
            }
            catch (Exception ex)
            {
                MsgUtilities.ShowErrorDlg(ex);
            }

            return m_paramsSupport.ParamMessages;
        }

        /// <summary>
        /// <see cref="GPFunctionAbstractBC"/>
        /// </summary>
        /// <param name="messages"><see cref="GPFunctionAbstractBC"/></param>
        /// <returns><see cref="GPFunctionAbstractBC"/></returns>
        protected override bool InitFunction( IGPMessages messages )
        {
            try
            {
                IDataElement outDE = m_paramsSupport.UnpackDataElement(
                    "OutputFeatureClass" );

                // Existing output is deleted before the input is even decoded, so a later failure
                // leaves no output at all.
                DeleteOutput( outDE );

                ProgressorUtilities.SetMessage( m_trackCancel,
                    RMW.GetStr( "IDS_GPINITIALIZING", this ) );

                try
                {
                    m_inTable = m_paramsSupport.DecodeTable( IN_TABLE );
                }
                catch ( Exception decodeEx )
                {
                    // Only a failure to decode the table is reported as user error 80115. Other
                    // failures are wrapped as 80004 below.
                    throw new BAGPUserInfoException( 80115, decodeEx );
                }

                m_lonField = m_paramsSupport.GetField( IN_LON_FIELD_NAME ).Name;
                m_latField = m_paramsSupport.GetField( IN_LAT_FIELD_NAME ).Name;
                m_inNameField = m_paramsSupport.GetField( IN_NAME_FIELD_NAME ).Name;
                if (m_customer)
                {
                    m_inLinkField = m_paramsSupport.GetField(IN_LINK_FIELD_NAME).Name;
                }
                else
                {
                    m_createNewStoreIDField = m_paramsSupport.GetStringValue(
                        IN_WAY_TO_SPECIFY_STORE_ID_FIELD ) == "CREATE_NEW";
                    // For stores this is a field name chosen from the table, or a new name when
                    // CREATE_NEW is set.
                    m_inStoreIDField = m_paramsSupport.GetStringValue(IN_ID_FIELD_NAME);
                }
            }
            catch ( Exception ex )
            {
                throw new BAGPException( 80004, ex, Name );
            }
            return true;
        }

        /// <summary>
        /// <see cref="GPFunctionAbstractBC"/>
        /// </summary>
        /// <param name="messages"><see cref="GPFunctionAbstractBC"/></param>
        protected override void ExecuteFunction( IGPMessages messages )
        {
			ProgressorUtilities.SetMessage( m_trackCancel,
				RMW.GetStr( "IDS_GPPROCESSINGRECORDS", this ) );

            // This must run before the loops below because it fills m_indices and m_idxStoreID.
            IFeatureClass outFC = CreateOutputFeatureClass();

            int nLonFieldIndex = m_inTable.Fields.FindField( m_lonField );
            int nLatFieldIndex = m_inTable.Fields.FindField( m_latField );
            int longDescIndex = outFC.Fields.FindField( LONG_DESCR );

            bool bLonFieldIsString = ( m_inTable.Fields.get_Field( nLonFieldIndex ).Type ==
                esriFieldType.esriFieldTypeString );

            bool bLatFieldIsString = ( m_inTable.Fields.get_Field( nLatFieldIndex ).Type ==
                esriFieldType.esriFieldTypeString );

            // A buffered insert cursor (true) is used. Features are flushed when the cursor is
            // released, so ReleaseComObject must happen before the layer is built and saved.
            IFeatureCursor outFCInsertCursor = outFC.Insert( true );
            // One feature buffer is reused for every row. Values from the previous row remain in
            // any field not set again; mapped fields are overwritten each time.
            IFeatureBuffer outFeature = outFC.CreateFeatureBuffer();

            // Copy the table fields into the feature class
            IFields inTableFields = m_inTable.Fields;
            IFields outFCFields = outFeature.Fields;

            // Copy the reference input fields into column names in the destination
            // data container. If we do not do this, shape file columns may be very small,
            // e.g. first field column will be 80 rather than actual values which can be
            // up to 255 chars in length.  In this way we also preserve other attributes
            // like a field's domain (i.e. is field a text field).
            for (int i = 0; i < m_indices.Length; i++)
            {
                if ( m_indices[i] >= 0 )
                {
                    // The source field is taken by input position i, while the destination is
                    // taken from the mapping. The two loops here and below depend on the same
                    // m_indices.
                    IField sourceField = inTableFields.get_Field(i);                   
                    IFieldEdit destField = outFCFields.get_Field(m_indices[i]) as IFieldEdit;

                    destField.AliasName_2 = sourceField.AliasName;
                    destField.DefaultValue_2 = sourceField.DefaultValue;
                    destField.DomainFixed_2 = sourceField.DomainFixed;
                    destField.Editable_2 = sourceField.Editable;
                    destField.IsNullable_2 = sourceField.IsNullable;
                    destField.Length_2 = sourceField.Length;
                    // Renaming a field on a feature class that has already been created may not
                    // take effect in the stored schema. Attribute values are written by index, so
                    // they do not depend on this name.
                    destField.Name_2 = sourceField.Name;
                    destField.Precision_2 = sourceField.Precision;
                    destField.Required_2 = sourceField.Required;
                    destField.Scale_2 = sourceField.Scale;
                    destField.Type_2 = sourceField.Type;
                    if (sourceField.Domain != null)
                        destField.Domain_2 = ((IClone)sourceField.Domain).Clone() as IDomain;
                    if (sourceField.GeometryDef != null)
                        destField.GeometryDef_2 = ((IClone)sourceField.GeometryDef).Clone() as IGeometryDef;
                }
            }

            IRow inRow;
            int Tally = 1;

            IQueryFilter queryFilter = new QueryFilterClass();
            ICursor cursor = m_inTable.Search(queryFilter, true);

            while ( ( inRow = cursor.NextRow() ) != null )
            {
                double lonVal, latVal;
                try
                {
                    if ( !bLonFieldIsString )
                        lonVal = Convert.ToDouble( inRow.get_Value( nLonFieldIndex ),
                            System.Globalization.NumberFormatInfo.InvariantInfo );
                    else
                        lonVal = double.Parse(
                            (string)inRow.get_Value( nLonFieldIndex ),
                            System.Globalization.NumberFormatInfo.InvariantInfo );

                    if ( !bLatFieldIsString )
                        latVal = Convert.ToDouble( inRow.get_Value( nLatFieldIndex ),
                            System.Globalization.NumberFormatInfo.InvariantInfo );
                    else
                        latVal = double.Parse( (string) inRow.get_Value( nLatFieldIndex ),
                            System.Globalization.NumberFormatInfo.InvariantInfo );
                }
                catch
                {
                    // A row whose longitude or latitude is null, non-numeric or fails to parse is
                    // dropped silently, with no feature and no message.
                    continue;
                }

                //set longitude and latitude
                ESRI.ArcGIS.Geometry.IPoint point = new ESRI.ArcGIS.Geometry.PointClass();
                // PutCoords takes x then y, so longitude is written as x and latitude as y.
                point.PutCoords( lonVal, latVal );
                outFeature.Shape = point as ESRI.ArcGIS.Geometry.IGeometry;

                //copy attribute fields
                for (int i = 0; i < m_indices.Length; i++)
                {
                    if ( m_indices[i] >= 0 )
                    {
                        outFeature.set_Value( m_indices[i], inRow.get_Value( i ) );
                    }
                }

                // The test is "> 0", so a store ID field found at output index 0 is never
                // numbered.
                if ( m_idxStoreID > 0 )
                {
                    // Tally starts at 1, so stores are numbered 1, 2, 3 in cursor order. Rows with
                    // unreadable coordinates still use up a number, so the numbers can have gaps.
                    outFeature.set_Value( m_idxStoreID, Tally );
                }

                // Tally is advanced before the long description and insert steps run, so it counts
                // every row that got past coordinate parsing.
                Tally++;

                if ( longDescIndex != -1 )
                {
                    //set Long description information
                    string longDesc = "lon = " + lonVal.ToString() +
                        "; lat = " + latVal.ToString();
                    outFeature.set_Value( longDescIndex, longDesc );
                }

                //write to shape file
                outFCInsertCursor.InsertFeature( outFeature );
            }

            if (Marshal.IsComObject(outFCInsertCursor)) Marshal.ReleaseComObject(outFCInsertCursor);
            if (Marshal.IsComObject(cursor)) Marshal.ReleaseComObject(cursor);
            // m_inTable is released here, so nothing after this point in the method may touch it.
            // CleanUpFunction only sets the reference to null.
            if (Marshal.IsComObject(m_inTable)) Marshal.ReleaseComObject(m_inTable);
         
            ProgressorUtilities.SetMessage( m_trackCancel,
                RMW.GetStr( "IDS_GPCREATINGNEWLAYER", this ) );

            // Create in-memory reference layer
            ESRI.ArcGIS.Carto.IGeoFeatureLayer pFeatLayer_ref = new ESRI.ArcGIS.Carto.FeatureLayerClass();

            pFeatLayer_ref.FeatureClass = outFC;

            // This is the cancel checkpoint between writing features and saving the layer. If the
            // user cancels here, the feature class already exists but no layer file does.
            ProgressorUtilities.TrackCancel( m_trackCancel );

            CreateRenderer( pFeatLayer_ref, m_inLinkField );

			// The layer is named after the last folder in the layer path, not the file name. For
			// example, "C:\proj\Stores\x.lyr" gives the name "Stores".
			pFeatLayer_ref.Name = Path.GetFileName( Path.GetDirectoryName(m_layerPath) );

			if ( !DBUtilities.SaveLayerFile( (ESRI.ArcGIS.Carto.IFeatureLayer) pFeatLayer_ref, m_layerPath ) )
			{
				throw new BAGPException( 80007 );
			}

			// An attribute index is built on the link field only for customers, and only when a
			// link field was chosen.
			if ( m_customer && !string.IsNullOrEmpty(m_inLinkField) )
			{
				GPFunctionUtilities.CreateAttributeIndex( outFC as ITable, m_inLinkField );
			}

            m_metaValues.FeatureClass = outFC;

            if ( m_customer )
            {
                m_metaValues.LinkField = m_inLinkField;
            }
            else
            {
                m_metaValues.IDField = m_inStoreIDField;
            }
            m_metaValues.NameField = m_inNameField;
            // The long-description field is created only for stores, so customers register no
            // long-description field name.
            if ( !m_customer )
            {
                m_metaValues.LongDescriptionFieldName = LONG_DESCR;
            }
        }
        /// <summary>
        /// <see cref="GPFunctionAbstractBC"/>
        /// </summary>
        protected override void CleanUpFunction()
        {
            base.CleanUpFunction();
            m_inTable = null;
            m_inNameField = "";
            m_inLinkField = "";
        }
        #endregion GPFunctionAbstractBC overrides

        /// <summary>
        /// Creates the output feature class and maps the input fields onto its fields
        /// </summary>
        /// <returns>The created output feature class</returns>
        protected override IFeatureClass CreateOutputFeatureClass()
        {
            try
            {
                // Try to create the feature class.
                IWorkspace pWorkspace = CreateWorkspace( m_workspacePath, m_wsType );

                // Get the fields
                IFields fieldsIn = GetOutputFields();

                IFields fieldsActual;

                var outFC = DBUtilities.CreateFeatureClass(
                    pWorkspace as IFeatureWorkspace,
                    m_FCName,
                    fieldsIn,
                    out fieldsActual );

                // m_indices maps each input field position to its output field position, or -1
                // when the field is not copied. It is indexed by input position, so it must be
                // rebuilt whenever the input table changes.
                m_indices = new int[m_inTable.Fields.FieldCount];
                for (int i = 0; i < m_indices.Length; i++)
                {
                    IField field = m_inTable.Fields.get_Field(i);
                    if (field.Type == esriFieldType.esriFieldTypeOID ||
                        field.Type == esriFieldType.esriFieldTypeGeometry ||
                        field.Type == esriFieldType.esriFieldTypeBlob)
                    {
                        m_indices[i] = -1;
                        // OID, geometry and blob input fields are never copied; -1 marks them so
                        // the attribute and field-property loops skip them.
                        continue;
                    }
                    string inName = m_inTable.Fields.get_Field(i).Name;
                    int fcIndex = fieldsIn.FindField(inName);
                    if (fcIndex < 0)
                    {
                        m_indices[i] = -1;
                        continue;
                    }
                    // The name is read back from fieldsActual at the same position because
                    // creating the feature class can rename a field (for example to fit shapefile
                    // limits). Looking up the original name in the output class could then miss.
                    string actualName = fieldsActual.get_Field(fcIndex).Name;
                    m_indices[i] = outFC.Fields.FindField(actualName);
                }
                if (!m_customer && m_createNewStoreIDField)
                {
                    // This relies on GetOutputFields having added the store ID field to fieldsIn.
                    // If that field name is missing, FindField returns -1 and get_Field fails, and
                    // the failure is rethrown as error 80012.
                    int storeIDIndex = fieldsIn.FindField(m_inStoreIDField);
                    string actualName = fieldsActual.get_Field(storeIDIndex).Name;
                    m_idxStoreID = outFC.Fields.FindField(actualName);
                }
                else
                {
                    // With -1 the store-number write in ExecuteFunction is skipped, so stores that
                    // use an existing ID field and all customers keep the copied values.
                    m_idxStoreID = -1;
                }

                return outFC;
            }
            catch ( Exception ex )
            {
                throw new BAGPException( 80012, ex );
            }
        }

        /// <summary>
        /// <see cref="GPCustStoreSetupBase"/>
        /// </summary>
        /// <returns><see cref="GPCustStoreSetupBase"/></returns>
        protected override IFields GetOutputFields()
        {
            IFields fields = new FieldsClass();

            // The table is decoded again here rather than using m_inTable, and it is released in
            // finally. That keeps this method usable from Validate-time paths where InitFunction
            // has not run.
            ITable inTable = m_paramsSupport.DecodeTable( IN_TABLE );
            try
            {
                if ( inTable == null )
                {
                    // If there is no input table, an empty field set with no Shape field is
                    // returned.
                    return fields;
                }

                for ( int i = 0; i < inTable.Fields.FieldCount; i++ )
                {
                    IField inField = inTable.Fields.get_Field( i );
                    // This filter must stay the same as the one in CreateOutputFeatureClass.
                    // Otherwise the FindField lookups there would map fields that were never
                    // added.
                    if (inField.Type == esriFieldType.esriFieldTypeOID ||
                        inField.Type == esriFieldType.esriFieldTypeGeometry ||
                        inField.Type == esriFieldType.esriFieldTypeBlob)
                    {
                        continue;
                    }
                    ( (IFieldsEdit) fields ).AddField( ((IClone)inField).Clone() as IField );
                }

                IGeometryDefEdit geomDef = new GeometryDefClass();
                geomDef.GeometryType_2 = ESRI.ArcGIS.Geometry.esriGeometryType.esriGeometryPoint;
                geomDef.GridCount_2 = 1;
                // Only one spatial-index grid level is set, with size 10.0 in the units of the
                // default spatial reference.
                geomDef.set_GridSize( 0, 10.0 );
                geomDef.AvgNumPoints_2 = 2;
                geomDef.HasM_2 = false;
                geomDef.HasZ_2 = false;
                // The output spatial reference always comes from the current dataset, not from the
                // input table, so the coordinates are treated as being in that system.
                geomDef.SpatialReference_2 = SRUtilities.CreateDefaultSR(
                    DatasetUtilities.CurrentDataset);

                IField geoField = new FieldClass();
                ( (IFieldEdit) geoField ).Name_2 = "Shape";
                ( (IFieldEdit) geoField ).AliasName_2 = "Geometry";
                ( (IFieldEdit) geoField ).Type_2 = esriFieldType.esriFieldTypeGeometry;
                ( (IFieldEdit) geoField ).GeometryDef_2 = (IGeometryDef) geomDef;
                ( (IFieldsEdit) fields ).AddField( geoField );

                if ( !m_customer )
                {
                    // The store-ID choice is read here as well as in InitFunction, so the field
                    // set is right even when this is called on its own.
                    m_createNewStoreIDField = m_paramsSupport.GetStringValue(
                        IN_WAY_TO_SPECIFY_STORE_ID_FIELD ) == "CREATE_NEW";
                    m_inStoreIDField = m_paramsSupport.GetStringValue(IN_ID_FIELD_NAME);
                    if ( m_createNewStoreIDField )
                    {
                        IField idField = new FieldClass();
                        ( (IFieldEdit) idField ).Type_2 = esriFieldType.esriFieldTypeInteger;
                        ( (IFieldEdit) idField ).Name_2 = m_inStoreIDField;
                        ( (IFieldsEdit) fields ).AddField( idField );
                    }
                }

                if ( !m_customer )
                {
                    IField longField = new FieldClass();
                    ( (IFieldEdit) longField ).Type_2 = esriFieldType.esriFieldTypeString;
                    ( (IFieldEdit) longField ).Name_2 = LONG_DESCR;
                    ( (IFieldEdit) longField ).Length_2 = 255;
                    ( (IFieldsEdit) fields ).AddField( longField );
                }

                return fields;
            }
            finally
            {
                if (inTable != null)
                {
                    if (Marshal.IsComObject(inTable)) Marshal.ReleaseComObject(inTable);
                }
            }
        }
    }
    #endregion

    #region CreateCustomerWithAddressData
    /// <summary>
    /// Access stub for CreateCustomerWithAddressDataFunction class
    /// </summary>
    [Guid("cb902760-6c9e-4eed-9aab-4f217ddda110")]
    [ProgId("dalraRa.CustomerStoreSetup.GPCreateCustomerByAddresses")]
    public class GPCreateCustomerByAddresses : GPCreateByAddressBase
    {
        #region Constructor

        /// <summary>
        /// Constructor FCreateCustomerWithAddressData class
        /// </summary>
        public GPCreateCustomerByAddresses()
            : base( true )
        {
            // parameters for the Metadata function dispatcher are being set here
            // in a manner consistent with the Analysis Window function
            m_name = "CreateCustomerWithAddressData";
            m_displayName = RMW.GetStr( "IDS_GPCREATECUSTADDRESSDATA", this );
            m_category = "Customer Setup";
            m_description = RMW.GetStr( "IDS_GPCREATECUSTADDRESSDATA2", this );
            m_funcFactory = FunctionFactoryClass.Instance;
            m_metadataFile = "CreateCustomerWithAddressData_ba.xml";
            m_helpContext = 15020005;
        }
        #endregion Constructor
    }
    #endregion

    #region GPCreateCustomersByXYData

    /// <summary>
    /// Access stub for CreateCustomerByXYData function class
    /// </summary>
    [ProgId( "dalraRa.CustomerStoreSetup.GPCreateCustomersByXYData" )]
    [Guid("ADA82F96-EDBF-45b2-99E4-00EC1D10CBBC")]
    public class GPCreateCustomersByXYData : GPCreateByXYDataBase
    {
        #region Constructor
        /// <summary>
        /// Constructor for CreateCustomerWithXYData class
        /// </summary>
        public GPCreateCustomersByXYData()
            : base( true )
        {
            // parameters for the Metadata function dispatcher are being set here
            // in a manner consistent with the Analysis Window function
            m_name = "SetupCustomersByXYData";
            m_displayName = RMW.GetStr( "IDS_GPSETUPCUSTXYDATA", this );
            m_category = "Customer Setup";
            m_description = RMW.GetStr( "IDS_GPSETUPCUSTXYDATA2", this );
            m_funcFactory = FunctionFactoryClass.Instance;
            m_metadataFile = "SetupCustomersByXYData_ba.xml";
            m_helpContext = 15020009;
        }
        #endregion Constructor


    }
    #endregion GPCreateCustomerByXYData

    #region CreateCustomerWithExistingDMALayer


    /// <summary>
    /// Access stub for CreateCustomerWithExistingDMALayer class
    /// </summary>
    [Guid("1FDE5635-8445-48a6-8364-CD52B3ABA660")]
    [ProgId("dalraRa.CustomerStoreSetup.GPCreateCustomersByLayer")]
    public class GPCreateCustomersByLayer : GPCreateByLayerBase
    {
        /// <summary>
        /// Constructor for CreateCustomerWithExistingDMALayer class
        /// </summary>
        public GPCreateCustomersByLayer()
            : base( true )
        {
            // parameters for the Metadata function dispatcher are being set here
            // in a manner consistent with the Analysis Window function
            m_name = "SetupCustomersByExistingData";
            m_displayName = RMW.GetStr( "IDS_GPSETUPCUSTEXISTINGDATA", this );
            m_category = "Customer Setup";
            m_description = RMW.GetStr( "IDS_GPSETUPCUSTEXISTINGDATA2", this );
            m_funcFactory = FunctionFactoryClass.Instance;
            m_metadataFile = "SetupCustomersByExistingData_ba.xml";
            m_helpContext = 15020007;
        }
    }
    #endregion

    #region GPCreateCustomersByTable
    ///<summary>
    /// ArcGIS Geoprocessor class for creating 
    /// customers from tabular data with TOM boundaries.  
    ///</summary>
    [ProgId("dalraRa.CustomerStoreSetup.GPCreateCustomersByTable")]
    [Guid("9F4D6273-68D9-4781-947C-225BE56A5916")]
    public class GPCreateCustomersByTable : GPCreateByTableBase
    {
        /// <summary>
        /// Creates a new instance of the GPCreateCustomersByTable class.
        /// </summary>
        public GPCreateCustomersByTable()
            : base( true )
        {
            m_name = "SetupCustomersByTable";
            m_displayName = RMW.GetStr( "IDS_GPSETUPCUSTTABDATA", this );
            m_category = "Customer Setup";
            m_description = RMW.GetStr( "IDS_GPSETUPCUSTTABDATA2", this );
            m_funcFactory = FunctionFactoryClass.Instance;
            m_metadataFile = "SetupCustomersByTable_ba.xml";
            m_helpContext = 15020008;
        }
    }
    #endregion
}
