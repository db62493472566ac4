/*
 * Builds a trade area geoprocessing tool that picks, for each polygon in a boundary layer, the
 * subgeography polygons (from a local feature class or an online standard geography layer) that
 * meet a chosen spatial rule, and writes each one as a row of a new polygon feature class.
 * ParameterInfo and Validate describe and check the tool's inputs. InitFunction reads them, sets
 * up the optional ratio inputs and creates the output class, layer, insert cursor and feature
 * buffer. ExecuteFunction then loops over the boundaries, calling ProcessFeatures for each match
 * to get an area overlap and optional attribute ratios. CleanUpFunction releases cursors, and
 * Execute(ICreateTAFromSubgeographyParameters) lets callers run the tool without the geoprocessing
 * UI.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Geoprocessor;
using ESRI.ArcGIS.esriSystem;

using BACommonInterfacesLib;
using BDSLib;
using dalraRa.Common;
using dalraRa.GpFunctions;
using dalraRa.FunctionFactory;
using dalraRa.Metadata;
using dalraRa.Common.GEClient;
using dalraRa.BAOClient;

namespace dalraRa.GpFunctions
{
	/// <summary>	
	/// This class implements a GP tool to creates trade areas from a
	/// Subgeography Layer, Boundary Layer and optionally a Site Layer.
	/// </summary>

	[Guid("3AFDAE41-B897-45b0-9E89-1C6E48FEDF65"),
	ProgId("dalraRa.TradeArea.GPCreateTAFromSubgeography")]
	public class GPCreateTAFromSubgeography : Common.BaseGPFunction, ICreateTAFromSubgeography
    {
        #region GP tool param name constants
        /// <summary>
        /// Parameter names that ParameterInfo gives the tool's parameters; Validate, InitFunction
        /// and Execute look the values up again by these same strings.
        /// </summary>
        public const String IN_BOUNDARY_LAYER                       = "InputBoundaryLayer";
        public const String IN_BOUNDARY_ID_FIELD_NAME               = "InputBoundaryLayerIdFieldName";

        /// <summary>
        /// IN_SUBGEOGRAPHY_LAYER_ID is not used below; the online layer ID reaches the tool through
        /// the LayerID property, which Execute sets.
        /// </summary>
        public const String IN_SUBGEOGRAPHY_LAYER                   = "InputSubgeographyLayer";
        public const String IN_SUBGEOGRAPHY_LAYER_ID                = "SubgeographyLayerID";
		public const String IN_SUBGEOGRAPHY_ID_FIELD_NAME           = "InputSubgeographyLayerIdFieldName";
		public const String IN_SUBGEOGRAPHY_NAME_FIELD_NAME         = "InputSubgeographyLayerNameFieldName";

		/// <summary>
		/// The values of these two parameters are the coded strings set up in ParameterInfo, such
		/// as CALC_RATIOS_ALL or SPATIAL_RSHIP_FULLYWITHIN, and the rest of the class compares
		/// against those literal strings.
		/// </summary>
		public const String IN_CALC_RATIOS_OPTION                   = "InputSubgeographyCalcRatiosOption";

		public const String IN_SPATIAL_RSHIP_OPTION					= "InputSubgeographySpatialRshipOption";

        #endregion

        #region Constants

		/// <summary>
		/// Names and aliases of the fields GetOutputFields adds to the output feature class.
		/// </summary>
		protected const string SHAPE_FIELD_NAME						= "Shape";
		protected const string SHAPE_FIELD_ALIAS					= "Geometry";

		/// <summary>
		/// Ratio holds the share of a subgeography's area that lies inside its boundary, from 0 to
		/// 1. It is added only when the ratio option is not CALC_RATIOS_NONE.
		/// </summary>
		protected const string PERC_FIELD_NAME						= "Ratio";
		protected const string PERC_FIELD_ALIAS						= "Amount of overlap";

		/// <summary>
		/// BOUND_ID is used only when the boundary ID field is not a string. A string ID field is
		/// copied under its own name instead.
		/// </summary>
		protected const string BOUNDARY_ID_FIELD_NAME				= "BOUND_ID";
		protected const string BOUNDARY_ID_FIELD_ALIAS				= "Boundary ID";

		/// <summary>
		/// Output field for the text description. ExecuteFunction and the metadata find it through
		/// m_fieldMap, so the name actually stored may differ from this constant.
		/// </summary>
		public const string LONG_DESCR								= "TA_DESC";
        #endregion

        #region Private Member Variables
        // Input Parameters
        protected IFeatureClass m_inBoundaryFeatureClass = null;
        /// <summary>
        /// Boundary layer and its feature class, decoded in InitFunction. m_boundaryIDFieldIndex is
        /// -1 when there is no usable ID field, and every read of the boundary ID checks that
        /// first.
        /// </summary>
        protected IFeatureLayer m_inBoundaryFL;
        protected int m_boundaryIDFieldIndex;
        protected int m_nFeatureCountBoundaryFc;

        protected IFeatureClass m_inSubgeographyFeatureClass = null;
        /// <summary>
        /// LayerID is the online or BA layer identifier set by Execute. UseOnline is true only when
        /// the caller asked for online data and gave a nonempty LayerID; it then replaces the local
        /// subgeography feature class in InitFunction, Validate, GetOutputFields and
        /// ExecuteFunction.
        /// </summary>
        private string LayerID { get; set; }
        private bool UseOnline { get; set; }
        protected string m_boundaryLayerIDFieldName;

		protected IField m_SubgeographyLayerIdField = null;
		protected int m_nSubgeographyLayerIdFieldIdx;
		protected IField m_SubgeographyLayerNameField = null;
		protected int m_nSubgeographyLayerNameFieldIdx;

		protected string m_inCalcRatiosOption;
		protected string m_inSpatialRshipOption;

		/// <summary>
		/// Spatial reference of the output feature class. GetOutputFields sets it, and
		/// ProcessFeatures and ExecuteFunction then project geometries into it before measuring
		/// areas.
		/// </summary>
		protected ISpatialReference m_outSpatialRef = null;


		// Temporary objects
		protected IFeatureCursor m_inBoundaryFeatureCursor = null;
        protected IFeature m_inFeature = null;
		
		/// <summary>
		/// Output layer, insert cursor and a single feature buffer, created in
		/// CreateOutputFeatureLayer. The same buffer is refilled and inserted for every output row.
		/// </summary>
		protected IFeatureLayer m_outFeatureLayer = null;
		private IFeatureClass m_outFeatureClass = null;
		protected IFeatureBuffer m_outFeatureBuffer = null;
		/// <summary>
		/// Indexes of output fields, found through m_fieldMap. -1 means not found; only
		/// m_idxOutBoundIDField is checked for that before it is written.
		/// </summary>
		protected int m_idxOutIDField;
		protected int m_idxOutNameField;
		protected int m_idxOutPercField;
		protected int m_idxOutBoundIDField;

		/// <summary>
		/// Buffered insert cursor. ExecuteFunction flushes it from time to time and at the end, and
		/// CleanUpFunction releases it.
		/// </summary>
		protected IFeatureCursor m_outFeatureCursor = null;

		// other variables
		protected int m_nIdFieldIdx = -1;
		protected int m_nNameFieldIdx = -1;

		// Cached parameters.
		protected IGPParameterEdit m_blSitesParam = null;

		// Layer holding the values used for ratio calculation
		protected IFeatureClass m_additionalFC = null;

		/// <summary>
		/// One record per attribute ratio: the output field name, the source field index in
		/// m_additionalFC and the output field index. It is null for the None and Area options, and
		/// empty when the hierarchy has no blocks layer.
		/// </summary>
		private RatioRecord[] m_ratiosToCalculate = null;

		/// <summary>
		/// Error text gathered from the messages by Execute and exposed through ExecutionErrors. It
		/// is an empty string when no errors were reported.
		/// </summary>
		private string m_executionErrors;

        #endregion

        /// <summary>
        /// Sets every field index to -1 so that "not found" can be told apart from index 0 before
        /// InitFunction fills them in. It also registers the tool's name, category, help and
        /// metadata file, and accepts only polygon inputs.
        /// </summary>
        public GPCreateTAFromSubgeography()
		{
			m_boundaryIDFieldIndex = -1;
			m_nFeatureCountBoundaryFc = -1;
			m_nSubgeographyLayerIdFieldIdx = -1;
			m_nSubgeographyLayerNameFieldIdx = -1;
			m_inCalcRatiosOption = string.Empty;
			m_inSpatialRshipOption = string.Empty;
			m_idxOutIDField = -1;
			m_idxOutNameField = -1;
			m_idxOutPercField = -1;
			m_idxOutBoundIDField = -1;
			m_nIdFieldIdx = -1;
			m_nNameFieldIdx = -1;
            m_ratioFields = "";

			// Used by Validate to require polygon geometry for both the boundary and the
			// subgeography layers.
			ValidInputParameterType = new ESRI.ArcGIS.Geometry.esriGeometryType[] { ESRI.ArcGIS.Geometry.esriGeometryType.esriGeometryPolygon };

			m_name					= "CreateTAFromSubgeography";
			m_displayName			= Common.RMW.GetStr("IDS_CREATE_TRADE_AREA_FROM2", this);
			m_category				= "Trade Areas";
			m_description			= Common.RMW.GetStr("IDS_CREATES_TRADE_AREA_FROM2", this);
			m_funcFactory           = FunctionFactoryClass.Instance;
			m_metadataFile = "CreateTAFromSubgeography_ba.xml";
            m_helpContext = 15090013;
            UseOnline = false;
        
        }

		#region IGPFunction2 Members
		/// <summary>
		/// Rebuilds the whole parameter list each time it is read, by clearing m_paramsSupport and
		/// adding the parameters again in a fixed order. It also stores the sites-layer parameter
		/// in m_blSitesParam, which InitFunction reads later. Errors go to a dialog, and whatever
		/// parameters were already built are still returned.
		/// </summary>
		public override IArray ParameterInfo
		{
			get
			{
				try
				{
					m_paramsSupport.Clear();

					#region Define INPUT Parameters

                // Define Boundary Layer
                m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam(IN_BOUNDARY_LAYER,
						Common.RMW.GetStr("IDS_BOUNDARY", this)));

				// Boundary Layer ID Field
				m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFieldParam(IN_BOUNDARY_ID_FIELD_NAME,
                    Common.RMW.GetStr("IDS_BOUNDARY_LAYER_ID", this), IN_BOUNDARY_LAYER, null));
		

				// Define Site Filtering parameters.
				IGPParameterEdit optionParam, filterParam;
				// The sites filter parameters depend on the boundary layer and its ID field, so
				// they are added after those two.
				m_paramsSupport.CreateInputSitesFilterParam(out optionParam, out filterParam, out m_blSitesParam);
				optionParam.AddDependency(IN_BOUNDARY_LAYER);
				optionParam.AddDependency(IN_BOUNDARY_ID_FIELD_NAME);
				m_paramsSupport.AddParameter(optionParam);
				m_paramsSupport.AddParameter(filterParam);
				m_paramsSupport.AddParameter(m_blSitesParam);


                // Define Subgeography Layer
				m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam(IN_SUBGEOGRAPHY_LAYER,
                    Common.RMW.GetStr("IDS_SUBGEOGRAPHY", this)));
	
				// Define Subgeography Layer ID Field
				m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFieldParam(IN_SUBGEOGRAPHY_ID_FIELD_NAME,
                    Common.RMW.GetStr("IDS_SUBGEOGRAPHY_LAYER_ID", this), IN_SUBGEOGRAPHY_LAYER, null));
	
				// Define Subgeography Layer Name Field
				m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFieldParam(IN_SUBGEOGRAPHY_NAME_FIELD_NAME,
                    Common.RMW.GetStr("IDS_SUBGEOGRPAHY_AREA_NAME", this), IN_SUBGEOGRAPHY_LAYER, null));

				#endregion

				#region Define OUTPUT Parameters

				// Define Ouput Feature Class
				m_paramsSupport.AddParameter(m_paramsSupport.CreateOutputFCParam("OutputFeatureClass",
                    Common.RMW.GetStr("IDS_OUTPUT_FEATURE", this)), new string[] { IN_BOUNDARY_LAYER });
				#endregion

				#region Define "Other" Parameters
                // Set up Calculate Ratios option drop down
                IGPCodedValueDomain calcRatiosOptionsDomain = new GPCodedValueDomainClass();
				// The first argument of each code is the value stored and compared in code; the
				// second is the text shown to the user. The default is CALC_RATIOS_NONE.
				calcRatiosOptionsDomain.AddStringCode("CALC_RATIOS_NONE", "None");
				calcRatiosOptionsDomain.AddStringCode("CALC_RATIOS_AREA", "Area only");
				calcRatiosOptionsDomain.AddStringCode("CALC_RATIOS_ALL", "All ratios");
				m_paramsSupport.AddParameter(m_paramsSupport.CreateInputStringParam(IN_CALC_RATIOS_OPTION,
					"Calculate Ratios", calcRatiosOptionsDomain, "CALC_RATIOS_NONE"));

				// Set up Spatial Relationship Option drop down
				IGPCodedValueDomain spatialRshipDomain = new GPCodedValueDomainClass();
				// Intersect is the default. Centroid Within is carried out in ExecuteFunction as
				// an intersect query followed by a centroid test.
				spatialRshipDomain.AddStringCode("SPATIAL_RSHIP_INTERSECT", "Intersect");
				spatialRshipDomain.AddStringCode("SPATIAL_RSHIP_CENTROIDWITHIN", "Centroid Within");
				spatialRshipDomain.AddStringCode("SPATIAL_RSHIP_FULLYWITHIN", "Completely Within");
				m_paramsSupport.AddParameter(m_paramsSupport.CreateInputStringParam(IN_SPATIAL_RSHIP_OPTION,
					"Spatial Relationship", spatialRshipDomain, "SPATIAL_RSHIP_INTERSECT"));
				#endregion

				// Called after every parameter has been added, so that it can order them all.
				m_paramsSupport.RearrangeParameters();

			}
			catch (Exception ex)
			{
				MsgUtilities.ShowErrorDlg(ex);
			}
			// Returned even after a failure, so the caller may get a partial list.
			return m_paramsSupport.Parameters;
		}
		}

		/// <summary>
		/// A parameter is checked again when it has not been validated yet, or whenever
		/// updateValues is false. Subgeography checks are skipped when UseOnline is set, because
		/// there is then no local layer. Exceptions are shown in a dialog rather than thrown, and
		/// the collected parameter messages are returned.
		/// </summary>
		public override IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
		{
			// call base class to check for valid license and to be editable
			base.Validate(paramvalues, updateValues, envMgr);
			
			try
			{
				// Validate Analysis Layer
				bool bHasLicenseErrors = false;
				bool bDerived = false;
                // The boundary layer must hold polygons. The ID field check that follows decodes
                // the same parameter into a table to see if the named field exists.
                if (!m_paramsSupport.Name2Parameter(IN_BOUNDARY_LAYER).HasBeenValidated || updateValues == false)
                {
                    m_paramsSupport.TestInputDataElementParameter(ValidInputParameterType, IN_BOUNDARY_LAYER, ref bHasLicenseErrors, m_checkDerived);
                }

				// Validate Analysis Layer ID Field
                if (!m_paramsSupport.Name2Parameter(IN_BOUNDARY_ID_FIELD_NAME).HasBeenValidated || updateValues == false)
                {
                    IGPValue inGpValue = m_paramsSupport.UnpackGPValue(IN_BOUNDARY_LAYER, out bDerived);
                    IDETable inTable = m_ipGPUtilities.DecodeDETable(inGpValue);
                    m_paramsSupport.TestFieldParameter(IN_BOUNDARY_ID_FIELD_NAME, ref bHasLicenseErrors, inTable,
                        bDerived);
                }
				//Validate Site Filtering
					bHasLicenseErrors |= m_paramsSupport.TestSitesFilterParams(bHasLicenseErrors);

                // Declared here but assigned only on the local path, inside the field-check
                // branch.
                IGPValue inSubgeographyGpValue;
                IDETable inSubgeographyTable; 
				// Online subgeographies have no local table to check, so the three subgeography
				// parameters are simply marked valid.
				if (UseOnline)
				{
					m_paramsSupport.SetGoodParameter(IN_SUBGEOGRAPHY_LAYER);
					m_paramsSupport.SetGoodParameter(IN_SUBGEOGRAPHY_ID_FIELD_NAME);
					m_paramsSupport.SetGoodParameter(IN_SUBGEOGRAPHY_NAME_FIELD_NAME);
				}
				else
				{
					// Validate Subgeography Layer
					if (!m_paramsSupport.Name2Parameter(IN_SUBGEOGRAPHY_LAYER).HasBeenValidated || updateValues == false)
					{
						m_paramsSupport.TestInputDataElementParameter(ValidInputParameterType, IN_SUBGEOGRAPHY_LAYER, ref bHasLicenseErrors, m_checkDerived);
					}

					// Validate Subgeography Layer ID Field, and Subgeography Layer Name Field
					if (!m_paramsSupport.Name2Parameter(IN_SUBGEOGRAPHY_ID_FIELD_NAME).HasBeenValidated ||
						!m_paramsSupport.Name2Parameter(IN_SUBGEOGRAPHY_NAME_FIELD_NAME).HasBeenValidated ||
						updateValues == false)
					{
						inSubgeographyGpValue = m_paramsSupport.UnpackGPValue(IN_SUBGEOGRAPHY_LAYER, out bDerived);
						inSubgeographyTable = m_ipGPUtilities.DecodeDETable(inSubgeographyGpValue);
						m_paramsSupport.TestFieldParameter(IN_SUBGEOGRAPHY_ID_FIELD_NAME,
							ref bHasLicenseErrors, inSubgeographyTable,
							bDerived);
						m_paramsSupport.TestFieldParameter(IN_SUBGEOGRAPHY_NAME_FIELD_NAME,
							ref bHasLicenseErrors, inSubgeographyTable,
							bDerived);
					}
				}

				// Default OUTPUT feature class name
				if (!m_paramsSupport.Name2Parameter("OutputFeatureClass").HasBeenValidated)
					if (updateValues == true)
					{
						// The default output name is derived from the boundary layer, and it is
						// filled in only while values may still be updated.
						m_paramsSupport.GenerateDefaultOutputPath(IN_BOUNDARY_LAYER, "OutputFeatureClass","");
						m_paramsSupport.PopulateOutputDataElement(null, "OutputFeatureClass");
					}


				// Each option is checked against the same default given in ParameterInfo.
				m_paramsSupport.TestStringParam(IN_CALC_RATIOS_OPTION, "CALC_RATIOS_NONE");
				m_paramsSupport.TestStringParam(IN_SPATIAL_RSHIP_OPTION, "SPATIAL_RSHIP_INTERSECT");

				// Output FC check. (Overwrite issues.)	
				m_paramsSupport.TestOutputDataElementParameter("OutputFeatureClass", ref bHasLicenseErrors);

                // Resolves the output workspace type, path, feature class name and layer file path
                // into base class fields that InitFunction and ExecuteFunction use again.
                IGPValue outputValue = m_paramsSupport.UnpackGPValue("OutputFeatureClass");
                IGPMessages messages = new GPMessagesClass();
                GPFunctionUtilities.ValidateOutputFeatureClass(outputValue, messages, ref m_wsType, ref m_workspacePath, ref m_FCName, ref m_layerPath);

			}
			catch (Exception mess)
			{
				// called from the GP (not when the function is actually executed)
				MsgUtilities.ShowErrorDlg(mess);
			}

			return m_paramsSupport.ParamMessages;
		}
		#endregion

		#region Protected Methods

		/// <summary>
		/// Inits Ba Function.
		/// </summary>
		/// <param name="messages">Out parameter for error message in execution.</param>
		protected override bool InitFunction(IGPMessages messages)
		{
			// The order of steps matters: ratio setup must finish before CreateOutputFeatureClass,
			// because GetOutputFields reads m_inCalcRatiosOption and m_ratiosToCalculate to decide
			// the output fields, and FillOutputFieldsIndexes must come after it. Returns false
			// after adding an error message when either input has no features. A CancelException
			// is passed on unchanged, and any other exception is wrapped as error 80004.
			try
			{
				// Call base class method to create most common objects
				base.InitFunction(messages);

				// Validate Analysis Layer and Field.
				m_inBoundaryFL = m_paramsSupport.DecodeFeatureLayer(IN_BOUNDARY_LAYER);
				// The boundary ID field name comes from the parameter. If that is empty, the
				// layer's own ID field is used. If there is still no name, the index stays -1 and
				// no boundary ID is written out.
				m_inBoundaryFeatureClass = m_inBoundaryFL.FeatureClass;

				m_boundaryLayerIDFieldName = m_paramsSupport.GetStringValue(IN_BOUNDARY_ID_FIELD_NAME);
				if (m_boundaryLayerIDFieldName == string.Empty || m_boundaryLayerIDFieldName == null)
				{
					m_boundaryLayerIDFieldName = Common.Utilities.GetIDFieldName(m_inBoundaryFL);
				}
				if (m_boundaryLayerIDFieldName == string.Empty || m_boundaryLayerIDFieldName == null)
					m_boundaryIDFieldIndex = -1;
				else
					m_boundaryIDFieldIndex = m_inBoundaryFeatureClass.FindField(m_boundaryLayerIDFieldName);

				// Validate subgeography feature class and fields
                if (UseOnline)
                {
                    //No need to try and get the fields from the feature class, because there is no feature class.
                    m_SubgeographyLayerIdField = new FieldClass();
                    ((IFieldEdit)m_SubgeographyLayerIdField).Type_2 = esriFieldType.esriFieldTypeString;
                    ((IFieldEdit)m_SubgeographyLayerIdField).Name_2 = "ID";
                    ((IFieldEdit)m_SubgeographyLayerIdField).Length_2 = 255;
                    // In online mode the ID and NAME fields are built here: both are 255-character
                    // strings, and NAME is a clone of ID with only its name changed.
                    var nameFld = m_SubgeographyLayerIdField.Clone();
                    ((IFieldEdit)nameFld).Name_2 = "NAME";
                    m_SubgeographyLayerNameField = nameFld;	
                }
                else
                {
                    // When the layer parameter does not decode to a feature class, a nonempty
                    // LayerID is used to open it through the BA data query for the current
                    // dataset.
                    m_inSubgeographyFeatureClass = m_paramsSupport.DecodeFeatureClass(IN_SUBGEOGRAPHY_LAYER);
                    if ((m_inSubgeographyFeatureClass == null) && !String.IsNullOrEmpty(LayerID))
                    {
                        m_inSubgeographyFeatureClass = DatasetUtilities.GetBADataQuery().get_FeatureClass(LayerID, DatasetUtilities.CurrentDatasetID);
                    }
                    // The field parameters hold field names, which are turned into indexes and
                    // IField objects. GetOutputFields later clones those IField objects into the
                    // output schema.
                    string fieldName = m_paramsSupport.GetGPValueAsText(IN_SUBGEOGRAPHY_ID_FIELD_NAME);
                    m_nSubgeographyLayerIdFieldIdx = m_inSubgeographyFeatureClass.FindField(fieldName);
                    m_SubgeographyLayerIdField = m_inSubgeographyFeatureClass.Fields.get_Field(m_nSubgeographyLayerIdFieldIdx);

                    fieldName = m_paramsSupport.GetGPValueAsText(IN_SUBGEOGRAPHY_NAME_FIELD_NAME);
                    m_nSubgeographyLayerNameFieldIdx = m_inSubgeographyFeatureClass.FindField(fieldName);
                    m_SubgeographyLayerNameField = m_inSubgeographyFeatureClass.Fields.get_Field(m_nSubgeographyLayerNameFieldIdx);
                }

				// Get the count of boundary features
				m_nFeatureCountBoundaryFc = m_inBoundaryFeatureClass.FeatureCount(null);
				// Error 80138 is reported when the boundary layer has no features; 80139 when a
				// local subgeography layer has none. Online mode skips the second check.
				if (m_nFeatureCountBoundaryFc < 1)
				{
					MessageManager.AddMessage(esriGPMessageType.esriGPMessageTypeError, 80138, messages);
					return false;
				}

                if (!(UseOnline) && (m_inSubgeographyFeatureClass.FeatureCount(null) < 1))
				{
					MessageManager.AddMessage(esriGPMessageType.esriGPMessageTypeError, 80139, messages);
					return false;
				}

				// Reads the value of the sites-layer parameter stored by ParameterInfo; the value
				// is not kept.
				IGPParameter tempParam = m_blSitesParam as IGPParameter;
				string paramName = tempParam.Name;
				m_paramsSupport.GetStringValue(paramName);

				// Validate output parameters
				IDataElement outputDE = m_paramsSupport.UnpackDataElement("OutputFeatureClass");
                GPFunctionUtilities.ValidateOutputFeatureClass(outputDE as IGPValue, messages, ref m_wsType, ref m_workspacePath, ref m_FCName, ref m_layerPath);

				// Create output path to see if it already exists.
				// If exists, delete
				base.DeleteOutput(outputDE);

				// Get ratio calculation option
				m_inCalcRatiosOption = m_paramsSupport.GetStringValue(IN_CALC_RATIOS_OPTION);
				// Fills m_ratiosToCalculate, m_additionalFC and m_ratioFields according to the
				// option just read.
				InitRatiosCalculation();

				// Get spatial relationship option
				m_inSpatialRshipOption = m_paramsSupport.GetStringValue(IN_SPATIAL_RSHIP_OPTION);

				// Create output Trade Area Feature Class
				m_outFeatureClass = CreateOutputFeatureClass();
				// A null class adds error 80012, but InitFunction continues and still returns
				// true.
				if (m_outFeatureClass == null)
				{
					MessageManager.AddMessage(esriGPMessageType.esriGPMessageTypeError, 80012, messages);
				}

				// Create output Trade Area Feature Layer
				m_outFeatureLayer = CreateOutputFeatureLayer(m_outFeatureClass);

				// Find the index of the ratio fields in the output Feature Class
				FillOutputFieldsIndexes();
			}
			catch (CancelException)
			{
				throw; // This rethrow is required.
			}
			catch (Exception exc)
			{
                // DisplayName is passed so that the error names this tool.
                throw new BAGPException(80004, exc, DisplayName);
			}

			return true;
		}

        /// <summary>
        /// Comma-separated names of the source fields in m_additionalFC. ProcessFeatures uses it as
        /// the SubFields list when it queries that layer, so it must hold every field whose index
        /// is stored in m_ratiosToCalculate.
        /// </summary>
        string m_ratioFields = "";
		/// <summary>
		/// For None or Area, no ratio records are built. For any other option, which means All, it
		/// finds a layer whose features hold the values to be split. A BDS hierarchy is tried
		/// first, from the subgeography class itself or from the dataset's default hierarchy file;
		/// its blocks layer and base types supply the layer and one record per base type. With no
		/// hierarchy, the first entry of the dataset's CustomSummarization task gives the layer ID,
		/// and that layer's field info gives one record per field. Missing pieces cause a
		/// BAGPException with a specific code.
		/// </summary>
		private void InitRatiosCalculation()
		{
			var ratioFields = new List<string>();
			this.m_ratiosToCalculate = null;
			switch (m_inCalcRatiosOption)
			{
				case "CALC_RATIOS_NONE":
				case "CALC_RATIOS_AREA":
					break;
			    default:
			        // Get the dafult Hierarchy
					string curHierarchyFile = "";
					IBDSHierarchy hierarchy = null;
                    
					// A BDS subgeography carries its own hierarchy, and its StandardLayerDatasetID
					// is later used to pick fields for each geography level.
					if (Utilities.IsFeatureClassBDS(m_inSubgeographyFeatureClass))
					{
						IBDSReader inBDSReader = Utilities.GetBDSReader(m_inSubgeographyFeatureClass);
						curHierarchyFile = inBDSReader.StandardLayerDatasetID;
						hierarchy = ((IBDSReader2)inBDSReader).Hierarchy;
					}

					// Falls back to the dataset's default hierarchy only when the subgeography did
					// not provide one. An empty file name leaves hierarchy null, which sends
					// control to the CustomSummarization branch.
					if (hierarchy == null)
					{
						curHierarchyFile = DatasetUtilities.CurrentDataset.DefaultHierarchy;
						if (curHierarchyFile != "")
						{
							hierarchy =
								new BDSHierarchyFactoryClass().OpenFromFile(curHierarchyFile);
						}
					}

					if (hierarchy != null)
					{
						IBDSGeographyLevelInfo blocks = hierarchy.BlocksLayer;

						// Without a blocks layer there is nothing to split, so an empty record
						// array is stored and the method returns before m_ratioFields is joined.
						if(blocks == null)
						{
							this.m_ratiosToCalculate = new RatioRecord[0];
							return;
						}
	
						IFeatureClass blocksFC = null;
						IFeatureClass blocksFCLocal = null;
						Exception localFailure = null;
						Exception geodatabaseFailure = null;

						// The blocks layer is first opened by name through the BA data query.
						// Failures are recorded rather than thrown, so the file-based attempt
						// below still runs.
						if (!string.IsNullOrEmpty(blocks.Name))
						{
							try
							{
								IDSDataset ds = DatasetUtilities.CurrentDataset;
								if (ds == null)
								{
									throw new BAGPException(80014);
								}
						
								IDataQuery dataQuery = DatasetUtilities.GetBADataQuery();
								
								blocksFC = dataQuery.get_FeatureClass(blocks.Name, DatasetUtilities.CurrentDatasetID);
							}
							catch (Exception ex)
							{
								geodatabaseFailure = ex;
							}
						}

						// Second attempt: opens the blocks file from a BDS workspace in the same
						// folder as the hierarchy file.
						if(blocksFC == null)
						{
							try
							{
								if (!string.IsNullOrEmpty(blocks.FileName))
								{
									var dir = System.IO.Path.GetDirectoryName(hierarchy.FileName);
									var ws = WorkspaceFactories.BDS.OpenFromFile(dir, 0);
									blocksFCLocal = ((IFeatureWorkspace)ws).OpenFeatureClass(blocks.FileName);
								}
							}
							catch (Exception ex)
							{
								localFailure = ex;
							}
						}

						// The query result takes priority over the local file. When both fail, the
						// local file's exception is reported first if there is one, then the
						// query's.
						if (blocksFC != null)
						{
							m_additionalFC = blocksFC;
						}
						else if(blocksFCLocal != null)
						{
							m_additionalFC = blocksFCLocal;
						}
						else
						{
							if(localFailure != null)
							{
								throw new Exception("Failed to open Blocks layer: " + localFailure.ToString());
							}
							else if(geodatabaseFailure != null)
							{
								throw new Exception("Failed to open Blocks layer: " + geodatabaseFailure.ToString());
							}
							else
							{
								throw new Exception("Failed to open Blocks layer");
							}
						}

						// One ratio record per hierarchy base type. The output field is named
						// after the base type, and the value is read from a field of the blocks
						// layer.
						int baseTypeCount = hierarchy.BaseTypeCount;
						m_ratiosToCalculate = new RatioRecord[baseTypeCount];
						for (int i = 0; i < baseTypeCount; i++)
						{
							var baseType = hierarchy.get_BaseType(i);
							string fieldName = baseType.Name;
							string blockFieldName = "";
							// TRY toget the right field for the new blocks
							if (!string.IsNullOrEmpty(curHierarchyFile))
							{
								// For the current geography level, the weight field takes priority
								// over the base field when both are set. When neither is set, the
								// base type's BaseField is used.
								var bt3 = baseType as BDSLib.IBDSBaseType3;
								string blockBaseFN = bt3.get_BaseFieldByGeographyLevel(curHierarchyFile);
								string blockWeightFN = bt3.get_WeightFieldByGeographyLevel(curHierarchyFile);
								if(!string.IsNullOrEmpty(blockBaseFN))
									blockFieldName = blockBaseFN;
                                if (!string.IsNullOrEmpty(blockWeightFN))
                                    blockFieldName = blockWeightFN;
							}
							if (string.IsNullOrEmpty(blockFieldName))
								blockFieldName = baseType.BaseField;
							// FindField is not checked for -1 on this path, unlike in the
							// CustomSummarization branch.
							int index = m_additionalFC.FindField(blockFieldName);
							ratioFields.Add(blockFieldName);
							// m_ratiosToCalculate holds structs, so indexing the array updates the
							// stored element in place.
							m_ratiosToCalculate[i].Name = fieldName;
							m_ratiosToCalculate[i].FieldIndexAdditionalFC = index;
						}
					}
					else
					{
						// No hierarchy was found, so the dataset's CustomSummarization task
						// decides which layer holds the values. Each missing step has its own
						// error code, from 80014 to 80133.
						IDSDataset ds = DatasetUtilities.CurrentDataset;
						if(ds == null)
						{
							throw new BAGPException(80014);
						}
						// The task's LayerInfoList property lists layers, and only the first
						// entry's name is used, as the layer ID.
						IDSTask task = ds.Tasks.FindTaskByType("CustomSummarization");
						if(task == null)
						{
							throw new BAGPException(80129);
						}

						IDSArrayProperties properties = task.ArrayProperties;
						if(properties == null)
						{
							throw new BAGPException(80130);
						}

						// A property with no entries causes error 80131.
						IDSArrayProperty property = properties.GetPropertyByName("LayerInfoList");

						if(property == null)
						{
							throw new BAGPException(80130);
						}

						int propertyCount = property.Count;
						if(propertyCount <= 0)
						{
							throw new BAGPException(80131);
						}
						
						// The same ID opens the feature class (error 80132 when null) and finds
						// its layer description (error 80133 when null), whose field list defines
						// the ratios.
						string layerId = property.GetProperty(0).Name;
						IDataQuery dataQuery = DatasetUtilities.GetBADataQuery();
								
						m_additionalFC = dataQuery.get_FeatureClass(layerId, DatasetUtilities.CurrentDatasetID);
						if(m_additionalFC == null)
						{
							throw new BAGPException(80132);
						}

						IDSLayer baLayer = ds.Layers.FindLayerByID(layerId);

						if(baLayer == null)
						{
							throw new BAGPException(80133);
						}
		
						IFields tableFields	= m_additionalFC.Fields;

						IDSFieldsInfo fieldsInfo = baLayer.Fields;

						// No field info yields an empty record array, so no ratio fields are
						// added.
						int count = 0;
						if (fieldsInfo != null)
						{
							count = fieldsInfo.Count;
						}
				
						m_ratiosToCalculate = new RatioRecord[count];

						for (int i = 0; i < count; i++)
						{
							string fieldName = fieldsInfo.get_Name(i);
							string baseType = fieldsInfo.get_BaseType(i);

							// An exception from FindField is swallowed and leaves -1, which the
							// next check turns into error 80134. Every recorded index on this path
							// is therefore valid.
							int index = -1;

							try
							{
								index = tableFields.FindField(fieldName);
							}
							catch
							{}

							// Here the output field is named after the field's base type, while
							// the value is read from the field itself.
							if (index == -1)
							{
								throw new BAGPException(80134);
							}
							ratioFields.Add(fieldName);
							m_ratiosToCalculate[i].Name = baseType;
							m_ratiosToCalculate[i].FieldIndexAdditionalFC = index;
						}
					}

					break;
			}
            // Joins the collected source field names. For None or Area the list is empty, so
            // m_ratioFields becomes an empty string.
            m_ratioFields = string.Join(",", ratioFields.ToArray());
		}

		/// <summary>
		/// Finds each ratio's output field index by name in the created output class. It does
		/// nothing for None or Area, where m_ratiosToCalculate is null.
		/// </summary>
		private void FillOutputFieldsIndexes()
		{
			switch (m_inCalcRatiosOption)
			{
				case "CALC_RATIOS_NONE":
				case "CALC_RATIOS_AREA":
					return;
			}
			for (int i = 0; i < this.m_ratiosToCalculate.Length; i++)
			{
				// Uses the ratio name, which GetOutputFields also used to name the output field.
				m_ratiosToCalculate[i].FieldIndexOutputFC = this.m_fieldMap.OrigName2FixedIndex(this.m_ratiosToCalculate[i].Name);
			}
		}

        /// <summary>
        /// Asks the online service for the IDs of standard geographies that meet spRel with geom on
        /// LayerID. Only the first result set is used. A single empty ID means no matches and
        /// returns an empty array. Otherwise it fetches those geographies' shapes from onlineLayer
        /// and wraps each one as FeatureDataOnline.
        /// </summary>
        private IEnumerable<FeatureData> GetOnlineFeaturesIDs(IGeometry geom, string onlineLayer, esriSpatialRelEnum spRel)
        {
            var BoundariesObj = new Boundaries(geom, false);
            var fIDs = GeoenrichmentDemoCalc.GetIntersectingFeaturesIDs(BoundariesObj.Json, LayerID, spRel)[0];
            if (fIDs.Length == 1 && String.IsNullOrEmpty(fIDs[0]))
                return new FeatureData[0];
            // Select runs lazily: each wrapper is created as the caller enumerates.
            var parameters = Geoenrichment.StandardGeographyQueryParameters.StandardGeometriesParameters(onlineLayer, fIDs);
            return Geoenrichment.StandardGeographyQuery(parameters).Select(x => new FeatureDataOnline(x));
        }

        // This class handle getting in a collection of features from one or more sources.(local FC or an online layer).
        public class FeatureData
        {
            /// <summary>
            /// Common shape for one subgeography from either source. The setters are protected, so
            /// only the subclasses fill these in.
            /// </summary>
            public Int32 OID { get; protected set; }
            public String ID { get; protected set; }
            public String Name { get; protected set; }
            public IGeometry ShapeCopy { get; protected set; }
            public Dictionary<String, Object> Values { get; protected set; }
        }
        /// <summary>
        /// Wraps a local feature. The first constructor copies the ID, name, OID and a shape copy.
        /// The second also caches values of named fields, which UpdateValues can refresh from
        /// another feature.
        /// </summary>
        public class FeatureDataLocal : FeatureData
		{
            /// <summary>
            /// idField and nameField are field indexes, and -1 skips that value. Because of the as
            /// String casts, ID or Name stays null when the field does not hold a string.
            /// </summary>
            public FeatureDataLocal(IFeature feature, int idField, int nameField)
            {
                m_idField = -1;
                m_nameField = -1;
				m_idField = idField;
				m_nameField = nameField;

                if (idField != -1)
                    ID = feature.get_Value(m_idField) as String;
                if (nameField != -1)
                    Name = feature.get_Value(m_nameField) as String;
                if (feature.HasOID)
                    OID = feature.OID;

                ShapeCopy = feature.ShapeCopy;
            }

			private string[] m_fields;
			private FieldIndices m_indices = new FieldIndices();
			private int m_idField = -1;
			private int m_nameField = -1;
			/// <summary>
			/// Finds each named field once, through the feature's layer, and keeps the index in
			/// m_indices so that UpdateValues can read values without searching again.
			/// </summary>
			public FeatureDataLocal(FeatureWrap feature, IEnumerable<string> fields, int idField, int nameField)
			{
				m_idField = idField;
				m_nameField = nameField;
				
				OID = feature.OID;
				ShapeCopy = feature.ShapeCopy;
				
                m_fields = fields.ToArray();
            
                Values = new Dictionary<string, object>();
			
                foreach (var f in m_fields)
                {
                    var index = feature.LayerWrap.FindField(f);
                    m_indices[f] = index;
                }

				UpdateValues(feature);
			}

			/// <summary>
			/// Uses the field list and indexes from the constructor, so the feature passed in must
			/// come from a layer with the same fields.
			/// </summary>
			public void UpdateValues(FeatureWrap feature)
			{
				foreach (var f in m_fields)
				{
					Values[f] = feature.get_Value(m_indices[f]);
				}
				if (m_idField != -1)
					ID = feature.get_Value(m_idField) as string;
				if (m_nameField != -1)
					Name = feature.get_Value(m_nameField) as string;

				ShapeCopy = feature.ShapeCopy;
			}
		}

        /// <summary>
        /// Wraps an online geography. The first constructor reads the ID and name from its
        /// attributes and builds the shape from its JSON geometry and wkid. The second reads the
        /// ID, name and chosen values from a summary.
        /// </summary>
        public class FeatureDataOnline : FeatureData
		{
            public FeatureDataOnline(Geoenrichment.FeatureAttributesWrapper feature)
            {
                ID = feature.Attributes.AreaID;
                Name = feature.Attributes.AreaName;
                OID = -1;
                ShapeCopy = JSONPolygonGeometry.CreateIGeometry(feature.geometry, feature.geometry.spatialReference.wkid);
            }
            string[] m_fields;
            /// <summary>
            /// Values must contain every name in fields, and the summary must include
            /// StdGeographyID, or the dictionary lookups throw.
            /// </summary>
            public FeatureDataOnline(OnlineDemocalcFeature feature, string[] fields)
            {
                OID = -1;
                m_fields = fields; 
                UpdateValues(feature);
            }
            public void UpdateValues(OnlineDemocalcFeature feature)
            {
                Values = new Dictionary<string, object>();
                foreach (var f in m_fields)
                {
                    Values[f] = ((Dictionary<string, object>)feature.Summary.Values)[f];
                }
                // Name is set only when the summary has a StdGeographyName entry; otherwise it
                // keeps its earlier value.
                ID = ((Dictionary<string, object>)feature.Summary.Values)["StdGeographyID"] as string;
                {
                    object val = null;
                    if (((Dictionary<string, object>)feature.Summary.Values).TryGetValue("StdGeographyName", out val))
                    {
                        Name = val.ToString();
                    }
                    ShapeCopy = (feature.Geometry as IClone).Clone() as IGeometry;
                }
            }
        }
        /// <summary>
        /// Returns features for a set of IDs. The local version treats a null list as "all
        /// features".
        /// </summary>
        public interface IFeaturesCollection
        {
            IEnumerable<FeatureData> GetFeatures(IEnumerable<string> IDs);
        }

        /// <summary>
        /// Fetches standard geometries for the given IDs from the online layer named in the
        /// constructor.
        /// </summary>
        public class OnlineFeaturesCollection : IFeaturesCollection
        {
            private string _onlineLayer;
            public OnlineFeaturesCollection(string onlineLayer)
            {
                this._onlineLayer = onlineLayer;
            }
            public IEnumerable<FeatureData> GetFeatures(IEnumerable<string> featuresIDs)
            {
                var parameters = Geoenrichment.StandardGeographyQueryParameters.StandardGeometriesParameters(this._onlineLayer, featuresIDs);
                return Geoenrichment.StandardGeographyQuery(parameters).Select(x => new FeatureDataOnline(x));
            }
        }

        /// <summary>
        /// Reads features from a local class. _id and _name are field indexes, and _name defaults
        /// to -1, meaning no name is read.
        /// </summary>
        public class LocalFeaturesCollection : IFeaturesCollection
        {
            IFeatureClass _fc;
            Int32 _id;
            Int32 _name;
            public LocalFeaturesCollection(IFeatureClass fc, Int32 id, Int32 name = -1)
            {
                this._fc = fc;
                this._id = id;
                this._name = name;
            }
            /// <summary>
            /// An iterator method, so the query runs only when the result is enumerated, and the
            /// cursor is released when enumeration ends.
            /// </summary>
            public IEnumerable<FeatureData> GetFeatures(IEnumerable<string> IDs)
            {
                IQueryFilter filter;
                if (IDs != null)
                {
                    var idFldName = _fc.Fields.Field[_id].Name;
                    // Builds an IN list of quoted IDs, with each single quote doubled. For
                    // example, IDs A and O'B on field GEOID give GEOID IN ('A','O''B').
                    filter = new QueryFilterClass { WhereClause = idFldName + " IN (" + String.Join(",",IDs.Select(x => "'" + (x == null ? null : x.Replace("'", "''")) + "'" ).ToArray())+ ")" };
                }
                else
                {
                    filter = new QueryFilterClass();
                }

                using (var fcw = new FeatureCursorWrapper(_fc.Search(filter, false)))
                foreach (var feature in fcw)
                {
                    yield return new FeatureDataLocal(feature, _id, _name);
                }
            }
        }

        /// <summary>
        /// Finds local subgeographies that meet spRel with geom. The boundary is cloned before
        /// projecting, so the caller's geometry keeps its spatial reference. Like every iterator,
        /// it runs nothing until enumerated.
        /// </summary>
        private IEnumerable<FeatureData> GetLocalFeatures(IGeometry geom, IFeatureClass subgeographyFC, string subgeoIdFld, string subgeoNameFld, esriSpatialRelEnum spRel)
        {
            var clone = (geom as IClone).Clone() as IGeometry;
            ISpatialFilter spatialFilter = new SpatialFilterClass() { SpatialRel = spRel };
            // The query geometry must be in the subgeography class's spatial reference for the
            // filter to compare the right coordinates.
            SRUtilities.ProjectGeom(clone, ((IGeoDataset)subgeographyFC).SpatialReference);
            spatialFilter.Geometry = clone;
            spatialFilter.GeometryField = subgeographyFC.ShapeFieldName;
            // Only the shape, ID and name fields are fetched, which keeps each row small.
            spatialFilter.SubFields = subgeographyFC.ShapeFieldName;
            spatialFilter.AddField(subgeoIdFld);
            spatialFilter.AddField(subgeoNameFld);

            // The field indexes are found after the search is opened but before the first row is
            // read.
            var subgeographyCursor = subgeographyFC.Search(spatialFilter, false);
            var subgeoIDIndex = subgeographyFC.FindField(subgeoIdFld);
            var subgeoNameIndex = subgeographyFC.FindField(subgeoNameFld);
            using (var cursorWrap = new FeatureCursorWrapper(subgeographyCursor))
            foreach (var feature in cursorWrap)
            {
                yield return new FeatureDataLocal(feature, subgeoIDIndex, subgeoNameIndex);
            }
        }
		/// <summary>
		/// Executes the BA function.
		/// </summary>
		/// <param name="messages">Messages out parameter.</param>
		protected override void ExecuteFunction(IGPMessages messages)
		{
            // For each boundary feature it gets the matching subgeographies, measures the overlap
            // with ProcessFeatures and inserts one output row per match. A subgeography that
            // matches several boundaries is written once for each. It throws error 80135 when no
            // row was written at all, and 80007 when the layer file cannot be saved.
            var startExecuteTime = DateTime.Now.Ticks;

			ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_CREATING_TRADE", this));
			ProgressorUtilities.SetPosition(m_trackCancel, 0);

			// Counts rows inserted for all boundaries together. It decides the "nothing found"
			// error at the end.
			int outAreasCount = 0;

            // the following query filter is to limit potential attributes that may be read
			IQueryFilter queryFilter = new SpatialFilterClass();
			// Reads only the boundary shape, plus the ID field when there is one.
			queryFilter.SubFields = this.m_inBoundaryFeatureClass.ShapeFieldName;
            if (m_boundaryIDFieldIndex >= 0)
                queryFilter.AddField(this.m_boundaryLayerIDFieldName);
			// The progress range is featCount + 2: one step per boundary, then one after the loop
			// and one after saving the layer file.
			int featCount = m_paramsSupport.GetFeatureCount(queryFilter, IN_BOUNDARY_LAYER);
			IFeatureCursor boundaryCursor;

			// The cursor comes from the parameter helper, so it follows the site filter options
			// chosen with the boundary layer.
			boundaryCursor = m_paramsSupport.GetSearchFeatureCursor(queryFilter, m_paramsSupport.UnpackGPValue(IN_BOUNDARY_LAYER), this.m_boundaryLayerIDFieldName);

			ProgressorUtilities.SetRange(m_trackCancel, 0, featCount + 2, 1);

			//determine field index for long description attribute in output feature class
			int fieldNdxLongDescr = this.m_outFeatureLayer.FeatureClass.FindField(m_fieldMap.OrigName2FixedName(LONG_DESCR));

			IFeature boundaryFeature;
			// Checks for cancel before each boundary.
			while ((boundaryFeature = boundaryCursor.NextFeature()) != null)
			{
				ProgressorUtilities.TrackCancel(m_trackCancel);
				ProgressorUtilities.DoStep(m_trackCancel);

				string boundaryFeatureID = "";
				// The ID is turned into text because the output boundary ID field is always a
				// string.
				if (m_boundaryIDFieldIndex != -1)
					boundaryFeatureID = boundaryFeature.get_Value(m_boundaryIDFieldIndex).ToString();

				// Build a search geometry (and get the features from the spatial feature class)
				esriSpatialRelEnum spRel = (esriSpatialRelEnum)esriSpatialRelEnum.esriSpatialRelIntersects;
				// Intersect is used for both Intersect and Centroid Within. Completely Within uses
				// a Contains relation, so the boundary must contain each subgeography it returns.
				if (m_inSpatialRshipOption == "SPATIAL_RSHIP_FULLYWITHIN")
					spRel = (esriSpatialRelEnum)esriSpatialRelEnum.esriSpatialRelContains;

                // boundaryShape stays in the boundary's own spatial reference, for the search and
                // the centroid test. myBoundary below is a projected, simplified copy used for
                // area measures.
                var boundaryShape = boundaryFeature.ShapeCopy;

                IRelationalOperator boundaryRelOp = boundaryShape as IRelationalOperator;


                IEnumerable<FeatureData> features = null;
				if (this.UseOnline)
				{
                    // LayerID is passed both as the layer to search and as the layer from which
                    // shapes are fetched.
                    features = GetOnlineFeaturesIDs(boundaryShape, LayerID, spRel);
                }
                else
                {
                    // Lazy enumeration: the search runs when the foreach below starts.
                    features = GetLocalFeatures(boundaryShape, m_inSubgeographyFeatureClass, m_SubgeographyLayerIdField.Name, m_SubgeographyLayerNameField.Name, spRel);
                }

				// ProcessFeatures compares this copy with each subgeography after both are in
				// m_outSpatialRef. It is simplified once per boundary rather than once per
				// subgeography.
				var myBoundary = (boundaryShape as IClone).Clone() as IGeometry;

				// earlier code removed extra outer rings created when the boundary was in a geographic system;
				//    the logic now requires only a boundary with a projected system
				SRUtilities.ProjectGeom(myBoundary, m_outSpatialRef);
				((ITopologicalOperator2)myBoundary).IsKnownSimple = false;
				((ITopologicalOperator2)myBoundary).Simplify();
			    // Counts inserts since the last flush, across all boundaries.
			    int counter = 0;
				// at this point we assume that all geometry's have the same spatial system
				foreach (var subGeograph in features)
				{
					// Put into the boundary's spatial reference so that the centroid test compares
					// like with like.
					IGeometry subGeographyFeatureShape = subGeograph.ShapeCopy;
					subGeographyFeatureShape.Project(boundaryShape.SpatialReference);

					// Centroid Within keeps only subgeographies whose area centroid lies inside
					// the boundary. A non-polygon shape is skipped, and a boundary that is not a
					// relational operator stops the loop for this boundary.
					if (m_inSpatialRshipOption == "SPATIAL_RSHIP_CENTROIDWITHIN")
					{
						if (boundaryRelOp == null)
							break;
						var polygon = subGeographyFeatureShape as IArea;
                        if (polygon == null || !boundaryRelOp.Contains(polygon.Centroid))
                            continue;
					}

					var subgeographyFeatureId = subGeograph.ID;
					var subgeographyFeatureName = subGeograph.Name;

					// -1 and null remain when the option is None, because ProcessFeatures returns
					// early then.
					double areaPerc = -1;
					double[] ratios = null;

					// Counted before ProcessFeatures, so a row that fails after this point still
					// counts.
					outAreasCount++;
					
					// Unless the option is None, ProcessFeatures projects and simplifies
					// subGeographyFeatureShape in place, so the shape stored below is in
					// m_outSpatialRef.
					ProcessFeatures(myBoundary, subGeographyFeatureShape, out areaPerc, out ratios);

					// The buffer is reused, so every field must be set again for each row or the
					// previous row's value remains.
					m_outFeatureBuffer.Shape = subGeographyFeatureShape;

					// The ratio is written unrounded; only the long description below shows it
					// rounded.
					if ("CALC_RATIOS_NONE" != m_inCalcRatiosOption)
					{
						m_outFeatureBuffer.set_Value(m_idxOutPercField, areaPerc);
					}

					// ratios has one entry per m_ratiosToCalculate record, in the same order, and
					// FieldIndexOutputFC gives the field for each one.
					if (m_inCalcRatiosOption == "CALC_RATIOS_ALL")
					{
						int length = m_ratiosToCalculate.Length;
						for (int i = 0; i < length; i++)
						{
							int idxOutRatioField = m_ratiosToCalculate[i].FieldIndexOutputFC;
							m_outFeatureBuffer.set_Value(idxOutRatioField, ratios[i]);
						}
					}

					// ID and name come from the FeatureData wrapper and may be null.
					m_outFeatureBuffer.set_Value(m_idxOutIDField, subgeographyFeatureId);
					m_outFeatureBuffer.set_Value(m_idxOutNameField, subgeographyFeatureName);

					// Written only when both the boundary ID and its output field exist.
					if ((m_boundaryIDFieldIndex != -1) && (m_idxOutBoundIDField != -1))
					{
						m_outFeatureBuffer.set_Value(m_idxOutBoundIDField, boundaryFeatureID);	// output Id string
					}

					// If need to set the long description output
					// Store the "TA from [source ID] : ratio"
					if (fieldNdxLongDescr != -1)
					{
						// Example: name Tract 5, ID 0601 and ratio 0.123456 give "TA from
						// Subgeography Levels : Tract 5:0601 - Ratio:0.1235".
						string sResult = null;
						if ("CALC_RATIOS_NONE" != m_inCalcRatiosOption)
						{
							areaPerc = Math.Round(areaPerc, 4);
							sResult = string.Format("TA from Subgeography Levels : {0}:{1} - Ratio:{2}", subgeographyFeatureName, subgeographyFeatureId, areaPerc);
						}
						else
						{
							sResult = string.Format("TA from Subgeography Levels : {0}:{1}", subgeographyFeatureName, subgeographyFeatureId);
						}

						m_outFeatureBuffer.set_Value(fieldNdxLongDescr, sResult);	// output long description
					}

					// The buffered cursor may keep rows in memory until it is flushed.
					m_outFeatureCursor.InsertFeature(m_outFeatureBuffer);
					// The COM shape is released once its row has been inserted.
					if (Marshal.IsComObject(subGeographyFeatureShape)) Marshal.ReleaseComObject(subGeographyFeatureShape);
					counter++;
					// counter exceeds 50 on the 51st insert, so memory is collected and the cursor
					// flushed every 51 rows.
					if (counter > 50)
					{
						counter = 0;
					    System.GC.Collect();
					    m_outFeatureCursor.Flush();
					}
				}
			}
			// Final flush, so that the last rows are written before the layer is saved.
			if (m_outFeatureCursor != null)
			    m_outFeatureCursor.Flush();

			// The ID field name is taken from the subgeography field cloned into the output.
			m_metaValues.IDField = m_SubgeographyLayerIdField.Name;
			m_metaValues.FeatureLayer = this.m_outFeatureLayer;
			m_metaValues.LongDescriptionFieldName = m_fieldMap.OrigName2FixedName(LONG_DESCR);
			m_metaValues.AnalysisLayerPath = DBUtilities.GetFeatureClassPath(m_inBoundaryFeatureClass);
			
			// Metadata update
            {
                // Update the metadata
                MetadataValues metaValues = new MetadataValues(m_inBoundaryFeatureClass);
                // The metadata name field falls back to NAME when the subgeography's metadata has
                // none.
                m_metaValues.AnalysisLayerName = metaValues.LayerName;

			    m_metaValues.TradeAreaLayerPath = DBUtilities.GetFeatureClassPath(m_inSubgeographyFeatureClass);
                metaValues = new MetadataValues(m_inSubgeographyFeatureClass);
                m_metaValues.TradeAreaLayerName = metaValues.LayerName;
                // Note: The name field metadata entry is only used to write a default if the name_field_ml element is missing.
                if (!String.IsNullOrEmpty(metaValues.NameField))
                    m_metaValues.NameField = metaValues.NameField;
                else
                    m_metaValues.NameField = "NAME";
            }

			// Checked after the flush and metadata, so an empty run still fails with a user
			// message.
			if (outAreasCount == 0)
				throw new BAGPUserInfoException(80135);

			ProgressorUtilities.DoStep(m_trackCancel);
			ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_SAVING_LAYER", this));
			// The layer takes the name of the folder that holds the layer file. For example, a
			// path ending in Store1\ta.lyr gives the name Store1.
			m_outFeatureLayer.Name = Path.GetFileName(Path.GetDirectoryName(m_layerPath));
			// Saving the layer file is the last step, and a false result causes error 80007.
			if (!DBUtilities.SaveLayerFile(m_outFeatureLayer, m_layerPath))
			{
				throw new BAGPException(80007);
			}

			ProgressorUtilities.DoStep(m_trackCancel);

			// DateTime ticks are 100 ns, so dividing by 10000 gives milliseconds.
			if (Logger.GetTraceSwitch("dalraRa.SubGeography.Performance").Level > TraceLevel.Off)
				// Logging Counter Info
				Logger.TraceUnconditionally("Execution time for SubGeography: " + ((DateTime.Now.Ticks - startExecuteTime)/10000) + " millisecs");
		}

		/// <summary>
		/// Returns the share of the subgeography's area that lies inside the boundary, and for the
		/// All option one ratio per record. For None both stay at -1 and null. subGeography is
		/// projected and simplified in place, which changes the caller's geometry. An envelope test
		/// settles the fully-inside case (1) and the fully-outside case (0) without intersecting.
		/// Only a partial overlap computes the intersection and, for All, queries m_additionalFC.
		/// </summary>
		protected void ProcessFeatures(IGeometry boundary,
									   IGeometry subGeography,
                                       out double areaPerc,
                                       out double[] ratios)
		{
			ratios = null;
			areaPerc = -1;
			switch (m_inCalcRatiosOption)
			{
				case "CALC_RATIOS_NONE":
					return;
			}

			// For Area, withRatios stays false and count stays -1, so only the area share is
			// computed.
			bool withRatios = false;
			int count = -1;
			
			// A nonempty ratio list with no source layer raises BAException.
			if (m_inCalcRatiosOption == "CALC_RATIOS_ALL")
			{
				count = this.m_ratiosToCalculate.Length;
				withRatios = count > 0;
				ratios = new double[count];
				if (withRatios && m_additionalFC == null)
				{
					throw new BAException("Additional Layer is not initialized");
				}
			}

			// create single pass geometry
			SRUtilities.ProjectGeom(subGeography, m_outSpatialRef);
			// The subgeography must be simple and in the same spatial reference as the boundary
			// for Intersect and the area values to be right.
			ITopologicalOperator2 topoOperator = subGeography as ITopologicalOperator2;
			topoOperator.IsKnownSimple = false;
			topoOperator.Simplify();

			// intersect subG with boundary
			double subGeographyArea = 0;
			double overlapArea = 0;

			// get envelope for subGeography and test its relationship
			IGeometry outerGeometry = subGeography.Envelope;
			// boundary is the projected, simplified myBoundary from ExecuteFunction.
			IRelationalOperator relOpBoundary = boundary as IRelationalOperator;

			IGeometry areaGeometry = null;
			bool overlapAreaIsNull = false;
			bool isWithinBoundary = false;

			// If the boundary contains the subgeography's envelope, it contains the whole
			// subgeography. If it is disjoint from the envelope, it is disjoint from the shape.
			// Only the remaining case needs a real intersection.
			if (relOpBoundary.Contains(outerGeometry))
				isWithinBoundary = true;
			else if (!relOpBoundary.Disjoint(outerGeometry))
			{
				try
				{
					// The 2D intersection is the part of the subgeography inside the boundary. A
					// failure is raised as error 80137.
					areaGeometry = topoOperator.Intersect(boundary,
						esriGeometryDimension.esriGeometry2Dimension);
				}
				catch (Exception ex)
				{
                    throw new BAGPException(80137, ex);
				}
				// Example: a subgeography of area 200 with 50 inside the boundary gives 50 / 200 =
				// 0.25.
				var outArea = subGeography as IArea;
				double totalArea = outArea.Area;
				var clipArea = areaGeometry as IArea;
				subGeographyArea = clipArea.Area;
				overlapArea = subGeographyArea / totalArea;
			}
			else
			{
				overlapAreaIsNull = true;
			}

			// Fully inside: area share 1 and every ratio 1, so m_additionalFC is not queried.
			if (isWithinBoundary)
			{
				overlapArea = 1;
				if (withRatios)
				{
					for (int i = 0; i < count; i++)
					{
						ratios[i] = 1;
					}
				}
			}
			else if (overlapAreaIsNull)
			{
				// Fully outside by envelope: area share 0 and every ratio 0.
				overlapArea = 0;
				if (withRatios)
				{
					for (int i = 0; i < count; i++)
					{
						ratios[i] = 0;
					}
				}
			}
			else if (withRatios)
			{
				// Partial overlap: each ratio is the sum of a value over the source features that
				// touch the clipped area, divided by its sum over all source features that
				// intersect the whole subgeography.
				double[] subRatios = new double[count];
				double[] relatedSubRatios = new double[count];
				for (int i = 0; i < ratios.Length; i++)
				{
					subRatios[i] = 0;
					relatedSubRatios[i] = 0;
				}

				ISpatialFilter query = new SpatialFilterClass();
				// The query uses a copy projected to m_additionalFC's spatial reference, which
				// leaves subGeography in m_outSpatialRef.
				var clone = (subGeography as IClone).Clone() as IGeometry;
				var subSpRef = ((IGeoDataset) m_additionalFC).SpatialReference;
                clone.Project(subSpRef);
				query.Geometry = clone;
                query.GeometryField = m_additionalFC.ShapeFieldName;
				query.SpatialRel = esriSpatialRelEnum.esriSpatialRelIntersects;
				// Fetches only the ratio source fields and the shape, so m_ratioFields must
				// include every field read by index below.
				query.SubFields = m_ratioFields + ","+ m_additionalFC.ShapeFieldName;

				IFeatureCursor cur = null;
				// A recycling cursor reuses one row object, so each feature is fully read before
				// NextFeature is called again.
				cur = m_additionalFC.Search(query, true);
				IFeature addFeature = cur.NextFeature();

                // areaGeometry is set on this path, since the partial-overlap branch always
                // intersects.
                var relOpAreaGeometry = areaGeometry as IRelationalOperator;
				while (addFeature != null)
				{
					// Each value counts toward the total, whether or not it touches the clipped
					// area.
					for (int i = 0; i < count; i++)
					{
						int indexSub = this.m_ratiosToCalculate[i].FieldIndexAdditionalFC;
						subRatios[i] += Convert.ToDouble(addFeature.get_Value(indexSub));
					}
					// Compared in m_outSpatialRef, the same spatial reference as the clipped
					// areaGeometry.
					var setShapeCopy = addFeature.ShapeCopy;
					setShapeCopy.Project(m_outSpatialRef);
					// A source feature counts in full once it touches the clipped area; it is not
					// split by area.
					if (!relOpAreaGeometry.Disjoint(setShapeCopy))
					{

						for (int i = 0; i < count; i++)
						{
							int indexSub = this.m_ratiosToCalculate[i].FieldIndexAdditionalFC;
							relatedSubRatios[i] += Convert.ToDouble(addFeature.get_Value(indexSub));
						}
					}

					addFeature = cur.NextFeature();
				}

				// A total of zero or less gives a ratio of 0 rather than dividing.
				for (int i = 0; i < count; i++)
				{
					// ratio in respect to the total population
					if (subRatios[i] > 0)
					{
						// The summed related value is divided by the total. For example related
						// 40 and total 100 give 0.4.
						ratios[i] = (double)relatedSubRatios[i] / (double)subRatios[i];
					}
					else
					{
						ratios[i] = 0;
					}
				}
			}

			// Returned for all three cases: 1, 0 or the computed share.
			areaPerc = overlapArea;
		}

		/// <summary>
		/// Runs the base class cleanup first, then releases the boundary and output COM cursors and
		/// clears references to parameters, fields, the spatial reference, the output layer and the
		/// buffer.
		/// </summary>
		protected override void CleanUpFunction()
		{
			// Call base class method to clean common objects
			base.CleanUpFunction();

			// IsComObject is checked first because ReleaseComObject accepts only COM objects.
			if (m_inBoundaryFeatureCursor != null)
			{
				if (Marshal.IsComObject(m_inBoundaryFeatureCursor)) Marshal.ReleaseComObject(m_inBoundaryFeatureCursor);
				m_inBoundaryFeatureCursor = null;
			}

			if (m_outFeatureCursor != null)
			{
				if (Marshal.IsComObject(m_outFeatureCursor)) Marshal.ReleaseComObject(m_outFeatureCursor);
				m_outFeatureCursor = null;
			}

			// Input Parameters
            m_boundaryLayerIDFieldName = null;

			m_SubgeographyLayerIdField = null;
			m_SubgeographyLayerNameField = null;

			m_outSpatialRef = null;
			
			m_inFeature = null;
			m_outFeatureLayer = null;
			m_outFeatureBuffer = null;

			m_blSitesParam = null;
		}

		/// <summary>
		/// Describes the output schema: the polygon shape, subgeography ID and name, an optional
		/// boundary ID, the Ratio field unless the option is None, TA_DESC, and one double field
		/// per ratio record. It also sets m_outSpatialRef, which ProcessFeatures and
		/// ExecuteFunction depend on.
		/// </summary>
		protected override IFields GetOutputFields()
		{
			// Online mode has no subgeography class, so the spatial reference comes from the
			// current dataset's default.
			IGeoDataset spatialFC = m_inSubgeographyFeatureClass as IGeoDataset;

			if (spatialFC != null)
			{
				m_outSpatialRef = spatialFC.SpatialReference;
			}
			if (m_outSpatialRef == null)
			{
				m_outSpatialRef = SRUtilities.CreateDefaultSR(DatasetUtilities.CurrentDataset);
			}

			// This first FieldClass is replaced on the next line before use.
			IFieldsEdit outFields = new FieldsClass();
			IFieldEdit outField = (IFieldEdit)new FieldClass();
			
			outField = (IFieldEdit)new FieldClass();
			outField.Name_2 = SHAPE_FIELD_NAME;
			outField.AliasName_2 = SHAPE_FIELD_ALIAS;
			outField.Type_2 = esriFieldType.esriFieldTypeGeometry;

			IGeometryDefEdit geometryDef = new GeometryDefClass();
			geometryDef.GeometryType_2 = esriGeometryType.esriGeometryPolygon;
			// The grid has one level with a cell size of 10, and the geometry has no M or Z
			// values, in the chosen spatial reference.
			geometryDef.GridCount_2 = 1;
			geometryDef.set_GridSize(0, 10);
			geometryDef.AvgNumPoints_2 = 2;
			geometryDef.HasM_2 = false;
			geometryDef.HasZ_2 = false;
			geometryDef.SpatialReference_2 = m_outSpatialRef;
			outField.GeometryDef_2 = geometryDef;
			outFields.AddField(outField);

            // In online mode the ID and NAME fields built in InitFunction are always added. In
            // local mode the name field is skipped when it is the same field as the ID, so that no
            // field is duplicated.
            if (UseOnline)
            {
                outFields.AddField(m_SubgeographyLayerIdField.Clone());
                outFields.AddField(m_SubgeographyLayerNameField.Clone());
            }
            else
            {
                if (m_SubgeographyLayerIdField != null)
                    outFields.AddField(m_SubgeographyLayerIdField.Clone());
                if (m_SubgeographyLayerNameField != null &&
                    m_SubgeographyLayerNameField.Name != m_SubgeographyLayerIdField.Name)
                    outFields.AddField(m_SubgeographyLayerNameField.Clone());
            }

			// Create field to hold Analysis Layer ID for association for this Site Query attribute table cell
			if (m_boundaryIDFieldIndex != -1)
			{
				// Only added when InitFunction found a boundary ID field index.
				IFieldEdit boundaryIDField = null;
				// A string ID field is cloned, keeping its name and length. Any other type becomes
				// a new string field named BOUND_ID. CreateOutputFeatureLayer looks up the output
				// index under the matching name.
				IField bndField = m_inBoundaryFeatureClass.Fields.get_Field(m_boundaryIDFieldIndex);
				// ID used to be restricted to a 10 char limit so make sure in case its a string
				if (bndField.Type == esriFieldType.esriFieldTypeString)
				{
					boundaryIDField = Utilities.Clone(bndField) as IFieldEdit;
				}
				else
				{
					boundaryIDField = new FieldClass() as IFieldEdit;
					boundaryIDField.Name_2 = BOUNDARY_ID_FIELD_NAME;
					boundaryIDField.AliasName_2 = BOUNDARY_ID_FIELD_NAME;
					boundaryIDField.Type_2 = esriFieldType.esriFieldTypeString;
					boundaryIDField.Editable_2 = true;
				}
				outFields.AddField(boundaryIDField);
			}

			// Double with precision 8 and scale 5, enough for a share from 0 to 1.
			if ("CALC_RATIOS_NONE" != m_inCalcRatiosOption)
			{
				outField = new FieldClass() as IFieldEdit;
				outField.Name_2 = PERC_FIELD_NAME;
				outField.AliasName_2 = PERC_FIELD_ALIAS;
				outField.Type_2 = esriFieldType.esriFieldTypeDouble;
				outField.Precision_2 = 8;
				outField.Scale_2 = 5;
				outFields.AddField(outField);
			}

			// The long description is a 255-character string and is always added. ExecuteFunction
			// writes it only if the lookup through m_fieldMap finds it.
			IField longDescrField = new FieldClass();
			((IFieldEdit)longDescrField).Type_2 = esriFieldType.esriFieldTypeString;					// Type
			((IFieldEdit)longDescrField).Name_2 = LONG_DESCR;										// Name
			((IFieldEdit)longDescrField).Length_2 = 255;											// Colum character length for attribute
			outFields.AddField(longDescrField);

			// m_ratiosToCalculate is null for None and Area, so ratio fields exist only for All.
			// Their names must match what FillOutputFieldsIndexes looks up.
			if (m_ratiosToCalculate != null)
			{
				for (int i = 0; i < m_ratiosToCalculate.Length; i++)
				{
					// rr is a copy of the struct, which is fine here because it is only read.
					RatioRecord rr = m_ratiosToCalculate[i];
					outField = new FieldClass() as IFieldEdit;
					outField.Name_2 = rr.Name;
					outField.AliasName_2 = rr.Name;
					outField.Type_2 = esriFieldType.esriFieldTypeDouble;
					outField.Precision_2 = 8;
					outField.Scale_2 = 5;
					outFields.AddField(outField);
				}
			}


			return outFields;
		}

		/// <summary>
		/// Wraps the output class in a new layer and prepares loading: load-only mode, a buffered
		/// insert cursor and one reusable feature buffer. It also stores the output indexes of the
		/// ID, name, Ratio and boundary ID fields.
		/// </summary>
		protected virtual IFeatureLayer CreateOutputFeatureLayer(IFeatureClass outFeatureClass)
		{
			IFeatureLayer outFeatureLayer;

				outFeatureLayer = new FeatureLayerClass();
				outFeatureLayer.FeatureClass = outFeatureClass;

			// Set the LoadOnlyMode to true. This is recommended for situations
			// where you need to create a large number of features or load data
			// into geodatabase. Because QI information is deleted when the
			// LoadOnlyMode mode is set back to false, it is important to always
			// reset the loadOnlyMode when finished. Metadata remains up-to-date
			// as new features are created.
            var fcl = outFeatureClass as IFeatureClassLoad;
            // Load-only mode is set only when the class supports IFeatureClassLoad.
            if (fcl != null)
                fcl.LoadOnlyMode = true;

			// Creates the insert cursor and feature buffer objects
			m_outFeatureCursor = outFeatureClass.Insert(true);
			// Insert(true) asks for a buffered cursor, which is why ExecuteFunction calls Flush.
			m_outFeatureBuffer = outFeatureClass.CreateFeatureBuffer();

			// The field names passed here are the original names; m_fieldMap turns them into the
			// index of each field in the output class.
			m_idxOutIDField = m_fieldMap.OrigName2FixedIndex(m_SubgeographyLayerIdField.Name);
			m_idxOutNameField = m_fieldMap.OrigName2FixedIndex(m_SubgeographyLayerNameField.Name);
			m_idxOutPercField = m_fieldMap.OrigName2FixedIndex(PERC_FIELD_NAME);
			// m_idxOutBoundIDField stays -1 when there is no boundary ID field, and
			// ExecuteFunction checks for that before writing it.
			// A string boundary ID field is copied under its own name (see GetOutputFields).
			IField bndField = m_boundaryIDFieldIndex != -1 ? m_inBoundaryFeatureClass.Fields.get_Field(m_boundaryIDFieldIndex) : null;
			// bndField is null when there is no boundary ID, so the lookup runs only inside this
			// check.
			if (m_boundaryIDFieldIndex != -1)
				m_idxOutBoundIDField = m_fieldMap.OrigName2FixedIndex(bndField.Type == esriFieldType.esriFieldTypeString ? bndField.Name : BOUNDARY_ID_FIELD_NAME);
			else
				m_idxOutBoundIDField = -1;

			// The caller stores this as m_outFeatureLayer, which ExecuteFunction names and saves
			// as a layer file.
			return outFeatureLayer;
		}

		#endregion

		#region ICreateTAFromSubgeography Interface Implementation
		/// <summary>
		/// Runs the tool from code: it builds the parameters from ParameterInfo, fills them from
		/// the caller's values, runs the geoprocessing Execute, and throws BAUserInfoException with
		/// the collected error text if any errors were recorded.
		/// </summary>
		public void Execute(ICreateTAFromSubgeographyParameters parameters)
		{
			// A separate parameter helper, filled from the same list that ParameterInfo builds.
			GPParametersSupport paramsSupport = new GPParametersSupport(null);
			paramsSupport.AddRangeParameters(ParameterInfo);

			// Parameter values are set as text by name, so these names must match the ones
			// ParameterInfo creates.
			paramsSupport.SetValueAsText(IN_BOUNDARY_LAYER, parameters.BoundaryLayerPath);
			paramsSupport.SetValueAsText(IN_BOUNDARY_ID_FIELD_NAME, parameters.BoundaryLayerIDField);
			// These three names are the site filter parameters made by
			// CreateInputSitesFilterParam.
			paramsSupport.SetValueAsText("All_Or_Single_Or_Selected", parameters.SiteToUse);
			paramsSupport.SetValueAsText("ByID_Or_ByName", parameters.SelectBy);
			paramsSupport.SetValueAsText("Single_Site", parameters.Site);
            // Set before the base Execute runs, because Validate, InitFunction and GetOutputFields
            // all read UseOnline.
            LayerID = parameters.SubgeographyLayerID;
            // Online mode also needs a layer ID. Without one, the local subgeography path is used
            // even when online was requested.
            UseOnline = parameters.UseOnline && !String.IsNullOrEmpty(parameters.SubgeographyLayerID);

			paramsSupport.SetValueAsText(IN_SUBGEOGRAPHY_LAYER, parameters.SubgeographyLayerPath);
			paramsSupport.SetValueAsText(IN_SUBGEOGRAPHY_ID_FIELD_NAME, parameters.SubgeographyLayerIDField);
			paramsSupport.SetValueAsText(IN_SUBGEOGRAPHY_NAME_FIELD_NAME, parameters.SubgeographyLayerNameField);
			paramsSupport.SetValueAsText(IN_CALC_RATIOS_OPTION, parameters.CalcRatiosOption);
			paramsSupport.SetValueAsText(IN_SPATIAL_RSHIP_OPTION, parameters.SpatialRelationship);

			paramsSupport.SetValueAsText("OutputFeatureClass", parameters.OutputFeatureClass);

			// A clone of the parameter messages collects this run's messages, and the finally
			// block scans it for errors.
			IGPMessages localGpMessages = (IGPMessages)((IClone)paramsSupport.ParamMessages).Clone();

			try
			{
				// When no cancel tracker was supplied, one is taken from the GP environment.
				if (m_trackCancel == null)
				{
					m_trackCancel = GetTrackCancelFromGPEnvironment();
				}

				// The environment manager comes from a new GP dispatch object.
				IGPComHelper comHelper = new GpDispatchClass();
				IGPEnvironmentManager gpEnvMgr = comHelper.EnvironmentManager;

				// Runs the base class's geoprocessing Execute.
				Execute(paramsSupport.Parameters, m_trackCancel, gpEnvMgr, localGpMessages);
			}
			finally
			{
				// Runs whether or not Execute threw. If errors were recorded, the exception thrown
				// here replaces any exception already in flight.
				m_executionErrors = CheckErrorMessages(localGpMessages);
				if (m_executionErrors.Length > 0)
				{
					throw new BAUserInfoException(m_executionErrors);
				}
			}
		}

		/// <summary>
		/// Error text from the last Execute(ICreateTAFromSubgeographyParameters) call; null before
		/// the first call.
		/// </summary>
		public string ExecutionErrors
		{
			get
			{
				return m_executionErrors;
			}
		}
		#endregion

		/// <summary>
		/// A value type, so elements in m_ratiosToCalculate are changed through the array index and
		/// not through a local copy.
		/// </summary>
		protected struct RatioRecord
		{
			/// <summary>
			/// Name of the output ratio field: a base type name or a base-type label from the
			/// dataset.
			/// </summary>
			public string Name;
			/// <summary>
			/// Index of the source value field in m_additionalFC.
			/// </summary>
			public int FieldIndexAdditionalFC;
			/// <summary>
			/// Index of the output field, filled in by FillOutputFieldsIndexes.
			/// </summary>
			public int FieldIndexOutputFC;
		}
	}
}
