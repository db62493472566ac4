/*
 * Ranks the features of a point or polygon layer by how closely their attribute and demographic
 * values match one chosen master site, then writes the master and the top-ranked features to a new
 * polygon feature class with a RANK field. ParameterInfo declares the tool parameters. Validate
 * runs on every parameter change: it enables or disables options, rebuilds value-table domains
 * through ReconstructDomain, and refills m_selectedFields. InitFunction reads the final values,
 * the optional field map and the radius conversion. ExecuteFunction then builds a field-by-feature
 * matrix through GetDataValues, passes it to FindSimilarImpl for ranking, inserts the output rows,
 * and applies a renderer and layer file. Every array is aligned with the index order of
 * m_selectedFields and with the master feature's position, so these must stay consistent across
 * all methods.
 */
using System;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.DataSourcesFile;
using dalraRa.FunctionFactory;
using dalraRa.Common;
using dalraRa.Common.GEClient;
using dalraRa.ReportingRuntime;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using BABusinessObjectsLib;
using BACommonInterfacesLib;
using BDSLib;

namespace dalraRa.GpFunctions
{
	/// <summary>
	/// Exposes the class to COM under a fixed GUID and ProgId. Changing either gives the tool a
	/// different registered identity.
	/// </summary>
	[ComVisible( true ), Guid( "27F08E66-1B19-458a-A9A3-6D9602D2F341" )]
	[ProgId( "dalraRa.Analysis.GPFindSimilar" )]

	public class GPFindSimilar : BaseGPFunction
	{
		/// <summary>
		/// Target layer whose features are the candidate sites. It is decoded in Validate and read
		/// throughout InitFunction and ExecuteFunction.
		/// </summary>
		IFeatureLayer m_inputLayer = null;
		/// <summary>
		/// Separate layer holding the master site. It is null when that option is off, or when it
		/// is the same layer as the input. When it is set, the master is not one of the input
		/// features, so every input feature becomes a sample column.
		/// </summary>
		IFeatureLayer m_inputMasterSiteLayer = null;		
		/// <summary>
		/// True selects conventional scoring from the "UseOrdinaryFSVals" table, which uses
		/// percentages and a TOTAL field. False selects the PCA path driven by "PCAFields", the
		/// bound value and the rank count.
		/// </summary>
		bool m_useOrdinaryFS = false;
        bool m_useDifferentMSLayer = false;
		/// <summary>
		/// Value of "UserDefinedBoundVal", handed to the analysis object as its Criterion.
		/// </summary>
		double m_userBound; 
		/// <summary>
		/// Set by InitFunction only for point input layers. In that case each point is turned into
		/// a circle of m_radius before demographic values are calculated.
		/// </summary>
		bool m_useRadiuses = false;
		esriUnits m_distanceUnits;
		double m_radius = 0;
		/// <summary>
		/// Object ID of the master feature, parsed from the integer before the colon of the
		/// "MasterSite" text. It is -1 when that text does not parse.
		/// </summary>
		int m_masterID = 0;
		/// <summary>
		/// Spatial reference of the input shape field. GetOutputFields captures it, and
		/// GetFindSimilarGeometry projects generated circles into it.
		/// </summary>
		ISpatialReference m_pSpatialRef = null;
		IFeatureLayer m_outFeatureLayer = null;
		/// <summary>
		/// Buffer and insert cursor created by CreateOutputFeatureLayer. ExecuteFunction refills
		/// and inserts the same buffer for every output row, then releases both at the end.
		/// </summary>
		IFeatureBuffer m_outFeatureBuffer = null;
		IFeatureCursor m_outFeatureCursor = null;
		/// <summary>
		/// Feature class of the analysis data layer. ExecuteFunction clears it when no selected
		/// variable is a demographic field, so no local data source gets built.
		/// </summary>
		IFeatureClass m_demoFC = null;
        /// <summary>
        /// Selected variables keyed by FSFields.GetKey(). The index order of this list defines the
        /// rows of the sample matrix, the entries of the master vector and percent vector, and the
        /// order of output columns, so every loop here reads it through GetByIndex.
        /// </summary>
        SortedList m_selectedFields = new SortedList();
        /// <summary>
        /// Non-system input fields that are not selected variables; these are copied to the output
        /// as extra attributes. GetOutputFields removes names it cannot add, so the list matches
        /// the value arrays built later in the same order.
        /// </summary>
        List<string> m_fieldsToCopy = new List<string>();
        /// <summary>
        /// Meters per unit of the chosen distance unit, used to scale the radius. It stays 1 for
        /// decimal degrees, which are handled by an angular circle instead.
        /// </summary>
        double m_dRatio = 1;
		/// <summary>
		/// Number of ranked features to write. GetDataValues may raise it to the full feature
		/// count.
		/// </summary>
		int m_numOfFeaturesToRank = 0;
		/// <summary>
		/// Layer path last used to fill the master site domain. The domain is only replaced when
		/// the path changes.
		/// </summary>
		string m_masterSitePrev = null;
		FSFieldsMap m_findSimilarFieldsMap = null;
		/// <summary>
		/// Position, in cursor order, of the master feature among the input features. It is -1 when
		/// the master comes from a separate layer or its OID was not met. ExecuteFunction uses it
		/// to skip the master and to shift indexes by one.
		/// </summary>
		int m_masterPosition = -1;
        IBADemoCalcMethodGE m_democalcMethod = null;
        IBADemoCalcDataSource m_demoCalcDS = null;
        bool m_useOnlineData = false;
        /// <summary>
        /// Field lookup for the separate master layer. It is only set while GetDataValues runs and
        /// is cleared in its finally block.
        /// </summary>
        IFieldsWrapper m_masterFieldsWrapper = null;
        /// <summary>
        /// Index of the "ID" summarization in demo-calc results. It lets
        /// CalculateGeometriesForChunk map each summary back to its geometry. It is reset at the
        /// start of GetDataValues and found again on the first non-empty batch.
        /// </summary>
        int m_IDFieldInSummaryIdx = -1;
		/// <summary>
		/// Random-access cursor over the input shapes, built on first use by GetGeometry and
		/// released in CleanUpFunction.
		/// </summary>
		IRandomAccessCursor rac = null;
		

		/// <summary>
		/// constructor
		/// </summary>
		public GPFindSimilar()
		{
			// Internal tool name. Caption, hint and help context identify the tool in the
			// geoprocessing framework, while display strings come from resources.
			m_name			= "FindSimilar";
			m_displayName   = RMW.GetStr( "IDS_FINDSIMILAR_GP_CAPTION", this );
			m_category	    = "Analysis";
			m_description   = RMW.GetStr( "IDS_FINDSIMILAR_HINT", this );
			m_funcFactory   = FunctionFactoryClass.Instance;
			m_metadataFile = "FindSimilar_ba.xml";
			
			m_helpContext = 15010004;
		}

		private string oldValue = "";


		#region IGPFunction Members

		public override IArray ParameterInfo
		{
			get
			{
				try
				{
					// The list is rebuilt from scratch on each call, so repeated reads of this
					// property do not add duplicate parameters. Validate looks up "UseOnlineData"
					// by index into the framework's value array, so the order set here matters.
					m_paramsSupport.Clear();

					// Input Feature Layer
					m_paramsSupport.AddParameter( m_paramsSupport.CreateInputFLParam( "InputFeatureLayer", 
						RMW.GetStr( "IDS_GPPARAMTARGETLAYER", this ) ) );
							
					// Master Site Layers
					m_paramsSupport.AddParameter( m_paramsSupport.CreateInputStringParam( "MasterSite",
						RMW.GetStr( "IDS_GPPARAMMASTERSITE", this ), "" ), 
						new string[] { "InputFeatureLayer", "FSUseMasterSitesLayer", "FSMasterSitesLayer" } );

					// Output Feature Class
					m_paramsSupport.AddParameter( m_paramsSupport.CreateOutputFCParam( "OutputFeatureClass", 
						RMW.GetStr( "IDS_GPPARAMOUTPUTFC", this ) ), new string[] { "InputFeatureLayer" } );

					// Define Radius
					IGPParameterEdit paramPoint = m_paramsSupport.CreateInputParam( "UserDefineRadiuses", 
						RMW.GetStr( "IDS_GPPARAMRADIUS", this ), new GPDoubleType(), "1");
					// Optional in the schema; Validate enables it and requires a value only when
					// the input layer holds points.
					paramPoint.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
					m_paramsSupport.AddParameter( paramPoint );

					// Output Unit
					IGPParameterEdit paramUnits = m_paramsSupport.CreateInputMeasureUnitParam("MeasureUnits",
						RMW.GetStr("IDS_GPPARAMMEASUREUNITS", this));
					paramUnits.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
					m_paramsSupport.AddParameter( paramUnits );

					// Analysis Data Layer
					IGPParameterEdit paramBDSFC = m_paramsSupport.CreateInputFLParam( "BDSFeatureClass", 
						RMW.GetStr( "IDS_GPPARAMANALYSISDATALAYER", this ) );
					paramBDSFC.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
					m_paramsSupport.AddParameter( paramBDSFC );

                    // User Conventional FS
					m_paramsSupport.AddParameter( m_paramsSupport.CreateInputBoolParam( "UseOrdinaryFS", 
						RMW.GetStr( "IDS_GPPARAMUSECONVENTIONALFS", this ), false ) );

					// Available fields 
					IGPValueTableType paramValueTableTypeFields = new GPValueTableType();
					// Four-column table for conventional scoring: layer, variable, percentage,
					// category. ReFillSelectedFieldsObject reads the percentage from column 2 and
					// writes the category into column 3, and ReconstructDomain builds one domain
					// per column in this same order.
					IGPParameterEdit pvtParamFields = m_paramsSupport.CreateInputParam( "UseOrdinaryFSVals", 
						RMW.GetStr( "IDS_GPPARAMSITESCORINGVARS", this ), 
						(IGPDataType)paramValueTableTypeFields, "" );
					pvtParamFields.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
					
					// The default value table must declare the same column types in the same order
					// as the table type, or its rows would not match the parameter's data type.
					IGPValueTable pAvailableFieldsPVT = new GPValueTable();
					IGPDataType pTextType = new GPStringType();
					paramValueTableTypeFields.AddDataType( pTextType, RMW.GetStr( "IDS_LAYER", this ), 100, null );
					IGPDataType pTextType2 = new GPStringType();
					paramValueTableTypeFields.AddDataType( pTextType2, RMW.GetStr( "IDS_VARIABLE", this ), 100, null );
					IGPDataType pDoubleType = new GPDoubleType();
					paramValueTableTypeFields.AddDataType( pDoubleType, RMW.GetStr( "IDS_PERCENTAGE", this ), 100, null );
					IGPDataType pTextType3 = new GPStringType();
					paramValueTableTypeFields.AddDataType( pTextType3, RMW.GetStr( "IDS_CATEGORY", this ), 100, null );

					pAvailableFieldsPVT.AddDataType( pTextType );	// 0
					pAvailableFieldsPVT.AddDataType( pTextType2 );	// 1
					pAvailableFieldsPVT.AddDataType( pDoubleType );	// 2
					pAvailableFieldsPVT.AddDataType( pTextType3 );  // 3
					pvtParamFields.Value = (IGPValue)pAvailableFieldsPVT;				
					// Dependencies make the framework revalidate this table whenever the scoring
					// mode, target layer or analysis data layer changes, so the domains can be
					// rebuilt.
					pvtParamFields.AddDependency( "UseOrdinaryFS" );
					pvtParamFields.AddDependency( "InputFeatureLayer" );
					pvtParamFields.AddDependency( "BDSFeatureClass" );

					m_paramsSupport.AddParameter( pvtParamFields );

					// Variables
					paramValueTableTypeFields = new GPValueTableType();
					// Three-column table for PCA: layer, variable, category. The category sits in
					// column 2, which is why ReFillSelectedFieldsObject uses column 2 when
					// m_useOrdinaryFS is false.
					IGPParameterEdit pvtParamFields2 = m_paramsSupport.CreateInputParam( "PCAFields", 
						RMW.GetStr( "IDS_GPPARAMPCAVARS", this ), (IGPDataType)paramValueTableTypeFields, "" );
					pvtParamFields2.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
					pAvailableFieldsPVT = new GPValueTable();
					pTextType = new GPStringType();
					paramValueTableTypeFields.AddDataType( pTextType, RMW.GetStr( "IDS_LAYER", this ), 100, null );
					pTextType2 = new GPStringType();
					paramValueTableTypeFields.AddDataType( pTextType2, RMW.GetStr( "IDS_VARIABLE", this ), 100, null );
					pTextType3 = new GPStringType();
					paramValueTableTypeFields.AddDataType( pTextType3, RMW.GetStr( "IDS_CATEGORY", this ), 100, null );

					pAvailableFieldsPVT.AddDataType( pTextType );	// 0
					pAvailableFieldsPVT.AddDataType( pTextType2 );	// 1
					pAvailableFieldsPVT.AddDataType( pTextType3 );  // 2
					pvtParamFields2.Value = (IGPValue)pAvailableFieldsPVT;				
					pvtParamFields2.AddDependency( "UseOrdinaryFS" );
					pvtParamFields2.AddDependency( "InputFeatureLayer" );
					pvtParamFields2.AddDependency( "BDSFeatureClass" );
					// Unlike the conventional table, this one also depends on "UseOnlineData",
					// because the offered variables switch to online summarizations.
					pvtParamFields2.AddDependency( "UseOnlineData" );

					m_paramsSupport.AddParameter( pvtParamFields2 );

					// User Boundary or PCA eigenvalue
					IGPParameterEdit paramBound = m_paramsSupport.CreateInputParam( "UserDefinedBoundVal", 
						RMW.GetStr( "IDS_BOUNDARY_PCA_EIGENVALUE", this ), new GPDoubleType(), "1" );
					paramBound.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
					m_paramsSupport.AddParameter( paramBound );

                    // Requested number of ranked output features, default 10. It is only enabled
                    // and checked on the PCA path.
                    IGPParameterEdit editParamFSRankFeatNum = m_paramsSupport.CreateInputParam( "FSRankFeatNum",
						RMW.GetStr( "IDS_NUM_FEATURES_RANK", this ), new GPLongType(), "10" );
					editParamFSRankFeatNum.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
					m_paramsSupport.AddParameter( editParamFSRankFeatNum );

					IGPParameterEdit paramUseDifferentMSLayer = m_paramsSupport.CreateInputBoolParam("FSUseMasterSitesLayer",
						RMW.GetStr("IDS_INPUT_USE_MASTER_SITE_LAYER", this), false);
					paramUseDifferentMSLayer.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
					m_paramsSupport.AddParameter(paramUseDifferentMSLayer);

					IGPParameterEdit paramMSLayer = m_paramsSupport.CreateInputFLParam("FSMasterSitesLayer",
						RMW.GetStr("IDS_INPUT_MASTER_SITE_LAYER", this));
					paramMSLayer.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
					// Starts disabled; Validate enables it, together with the field map, when
					// "FSUseMasterSitesLayer" is true.
					paramMSLayer.Enabled = false;
					m_paramsSupport.AddParameter(paramMSLayer);

					// File whose full text InitFunction loads into an FSFieldsMap. The map
					// translates input field names to master-layer field names.
					IGPParameterEdit paramMSLayerFieldMap = m_paramsSupport.CreateInputParam("FSFieldMap",
						RMW.GetStr("IDS_INPUT_FIELD_MAP", this), new DEFileType(), "");
					paramMSLayerFieldMap.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
					paramMSLayerFieldMap.Enabled = false;
					m_paramsSupport.AddParameter(paramMSLayerFieldMap);

					// Online-data switch, moved in the display order to sit right after the
					// analysis data layer it replaces.
					m_paramsSupport.AddParameter( m_paramsSupport.CreateInputBoolParam( "UseOnlineData",
						RMW.GetStr( "IDS_USE_ONLINE_DATA", this ), false ) );
					
					// Next group of parameters
					m_paramsSupport.ModifyDisplayOrder( "UseOnlineData", m_paramsSupport.Name2Parameter("BDSFeatureClass").DisplayOrder + 1 );
				}
				catch ( Exception ex )
				{
					// Errors are shown in a dialog, and the parameters built so far are still
					// returned.
					MsgUtilities.ShowErrorDlg( ex );
				}
				return m_paramsSupport.Parameters;
			}
		}	//	ParameterInfo

		public override IGPMessages Validate( IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr )
		{
			using( WaitCursor wc = new WaitCursor() )
			try
			{
				// Base validation runs first. Everything below then reads the decoded parameters
				// and refreshes this object's state fields, because the framework calls Validate
				// repeatedly before execution.
				base.Validate( paramvalues, updateValues, envMgr );

				bool badParameters = false;
                // The online flag is read before any domain rebuilding, because ReconstructDomain
                // and GetVariables branch on m_useOnlineData.
                IGPValue gpValue2 = ((IGPParameter)paramvalues.get_Element(m_paramsSupport.Name2Index("UseOnlineData"))).Value;
		        m_useOnlineData = ((IGPBoolean)gpValue2).Value;

				// The input layer is re-decoded when it changed since the last pass, or on a pass
				// without updateValues. Only point and polygon layers pass the geometry test.
				if ( !m_paramsSupport.Name2Parameter("InputFeatureLayer").HasBeenValidated || !updateValues )
				{
					m_paramsSupport.TestGeometryType( "InputFeatureLayer", 
						new esriGeometryType[] { esriGeometryType.esriGeometryPoint, esriGeometryType.esriGeometryPolygon }, 
						ref badParameters );	
					m_inputLayer = m_paramsSupport.DecodeFeatureLayer("InputFeatureLayer");
				}

				if ( !badParameters )
				{
					// Validate Output Filename
					if ( updateValues && !m_paramsSupport.Name2Parameter("OutputFeatureClass").HasBeenValidated )
					{
						IGPValue input = m_paramsSupport.UnpackGPValue("InputFeatureLayer");
						m_ipGPUtilities.DecodeDETable( input );
						m_paramsSupport.GenerateDefaultOutputPath( "InputFeatureLayer", "OutputFeatureClass", "" );
						m_paramsSupport.PopulateOutputDataElement( null, "OutputFeatureClass" );
					}
				}

				if ( !m_paramsSupport.Name2Parameter("BDSFeatureClass").HasBeenValidated || !updateValues )
				{
					// An empty analysis data layer leaves m_demoFC as it was. Only a filled value
					// is tested and decoded.
					if ( !m_paramsSupport.UnpackGPValue("BDSFeatureClass").IsEmpty() )
					{
						m_paramsSupport.TestInputBDSLayerParameter( "BDSFeatureClass", ref badParameters, m_checkDerived );
						m_demoFC = m_paramsSupport.DecodeFeatureClass( "BDSFeatureClass" );
					}
				}

				// The master-layer option is read on every pass, and the layer and field map
				// parameters are enabled to match it.
				m_useDifferentMSLayer = m_paramsSupport.GetBoolValue("FSUseMasterSitesLayer");
				if (m_useDifferentMSLayer)
				{
					m_inputMasterSiteLayer = m_paramsSupport.DecodeFeatureLayer("FSMasterSitesLayer");
				}
				m_paramsSupport.EnableParameter("FSMasterSitesLayer", m_useDifferentMSLayer);
				m_paramsSupport.EnableParameter("FSFieldMap", m_useDifferentMSLayer);

				// Calculate Master Site			
				m_useOrdinaryFS = m_paramsSupport.GetBoolValue( "UseOrdinaryFS" );

				// Layer for getting Master Site (field "MasterSite")
				MasterSiteSetup( updateValues, ref badParameters );

                // Get fields from list (selected by user) and fill SortedList "m_selectedFields"
				ReFillSelectedFieldsObject();

				// Fills workspace type, workspace path, class name and layer path. GetOutputFields
				// uses the workspace type for its field limit, and ExecuteFunction uses the paths
				// for the layer file and metadata.
				IGPValue pOutput = m_paramsSupport.UnpackGPValue("OutputFeatureClass");
				GPFunctionUtilities.ParseOutputDEFeatureClass( pOutput, m_paramsSupport.EnvManager,
					ref m_wsType, ref m_workspacePath, ref m_FCName, ref m_layerPath );

				// Radius and units apply only to points. Polygons are used as drawn, so for them
				// both parameters are disabled and not checked.
				if ( m_inputLayer != null && m_inputLayer.FeatureClass != null &&
					m_inputLayer.FeatureClass.ShapeType == esriGeometryType.esriGeometryPoint )
				{
					m_paramsSupport.EnableParameter( "UserDefineRadiuses", true );
					m_paramsSupport.EnableParameter( "MeasureUnits", true );
					m_paramsSupport.TestEmptiness( "UserDefineRadiuses", ref badParameters );
				}
				else
				{
					m_paramsSupport.EnableParameter( "UserDefineRadiuses", false );
					m_paramsSupport.EnableParameter( "MeasureUnits", false );
				}

				// Switch on and off Conventional FS or PCA FS options
				if ( m_useOrdinaryFS )
				{
					m_paramsSupport.EnableParameter( "UseOrdinaryFSVals", true );
					m_paramsSupport.EnableParameter( "PCAFields", false );
					m_paramsSupport.EnableParameter( "UserDefinedBoundVal", false );
					m_paramsSupport.EnableParameter( "FSRankFeatNum", false );
				}
				else
				{
					// PCA mode: the PCA variables, the bound or eigenvalue, and the rank count
					// become required, while the percentage table is disabled.
					m_paramsSupport.EnableParameter( "UseOrdinaryFSVals", false );
					m_paramsSupport.EnableParameter( "PCAFields", true );
					m_paramsSupport.EnableParameter( "UserDefinedBoundVal", true );
					m_paramsSupport.EnableParameter( "FSRankFeatNum", true );
					m_paramsSupport.TestEmptiness( "PCAFields", ref badParameters );
					m_paramsSupport.TestEmptiness( "UserDefinedBoundVal", ref badParameters );
					m_paramsSupport.TestEmptiness( "FSRankFeatNum", ref badParameters );
				}

				// When invoked from a wizard, the value-table domains are left untouched.
				if ( !InvokedFromWizard )
				{
					if ( m_useOrdinaryFS )
					{
						if ( !m_paramsSupport.Name2Parameter("UseOrdinaryFSVals").HasBeenValidated || !updateValues )
						{
							ReconstructDomain( "UseOrdinaryFSVals", ref badParameters, false );
							IGPValueTable pTable = m_paramsSupport.UnpackGPValue( "UseOrdinaryFSVals" ) as IGPValueTable;
							// More than five rows in the conventional table is rejected with
							// message 80036.
							if ( pTable.RecordCount > 5 )
							{
								m_paramsSupport.SetBadParameter("UseOrdinaryFSVals", 80036);
								badParameters = true;
							}
						}
					}
					else if ( !m_paramsSupport.Name2Parameter("PCAFields").HasBeenValidated || !updateValues )
					{
						ReconstructDomain( "PCAFields", ref badParameters, true );
					}
				}
                
                // Online data can only be chosen with an organizational level 2 sign-in. When
                // online data is chosen, the local analysis data layer is disabled.
                m_paramsSupport.EnableParameter("UseOnlineData", AGOUtilities.SignedInWithOrganizationalLevel2Account);
                if (!InvokedFromWizard && !m_paramsSupport.Name2Parameter("UseOnlineData").HasBeenValidated)
		        {
                    bool useOnlineData = m_paramsSupport.GetBoolValue( "UseOnlineData" );
                    m_paramsSupport.EnableParameter( "BDSFeatureClass", !useOnlineData );
                }

		        // Online data combined with a default country that counts as global is flagged as
		        // bad with message 80307.
		        if (m_paramsSupport.GetBoolValue("UseOnlineData") &&
                    AGOUtilities.SignedInWithOrganizationalLevel2Account &&
                    dalraRa.Common.GEClient.Geoenrichment.IsGlobal(dalraRa.Common.GEClient.Geoenrichment.DefaultCountryInfo))
		        {
                    m_paramsSupport.SetBadParameter("UseOnlineData", 80307, DisplayName);
		        }
			}
			catch ( Exception ex )
			{
				MsgUtilities.ShowErrorDlg( ex );
			}
			// Errors are shown rather than thrown, so the framework always receives the
			// accumulated parameter messages.
			return m_paramsSupport.ParamMessages;
		}	//	Validate

		/// <summary>
		/// Setup "MasterSite" parameter.
		/// </summary>
		/// <param name="updateValues">bool; update Values</param>
		/// <param name="badParameters">bool; badParameters</param>
		private void MasterSiteSetup( bool updateValues, ref bool badParameters )
		{
			// Runs only on updating passes, and only while "MasterSite" is not yet validated, so
			// the master list is not re-read on every keystroke.
			if ( !updateValues || m_paramsSupport.Name2Parameter("MasterSite").HasBeenValidated )
				return;

			string layerPath;
			if (m_useDifferentMSLayer)
			{
				layerPath = m_paramsSupport.GetGPValueAsText("FSMasterSitesLayer");
			}
			else
			{
			layerPath = m_paramsSupport.GetGPValueAsText("InputFeatureLayer");
			}
			Queue<string> oids = null;
			Queue<string> ids = null;
		    // depending on whether we should use a different master site layer or the input layer 
			IFeatureLayer masterLayer = (m_useDifferentMSLayer && m_inputMasterSiteLayer != null)
			                      		? m_inputMasterSiteLayer
			                      		: m_inputLayer;
			string nameFieldName;
			// GetIDs fills parallel queues of object IDs and display IDs from the master layer and
			// reports the name field. These feed the "oid: id" codes of the domain.
			FindSimilarUtilities.GetIDs(masterLayer, null, ref oids, ref ids, out nameFieldName);	

			//	Fill the master site domain
			if ( m_masterSitePrev != layerPath )
			{
				// The domain is replaced only when the layer path differs from the last one, so a
				// path that did not change keeps its current list.
				m_masterSitePrev = layerPath;
				if ( !InvokedFromWizard )
				{					
					SetMasterSiteDomain( masterLayer, oids, ids );
				}
			}
			// After checking the chosen value against the domain, the name part of that value must
			// also match a visible feature's name; otherwise message 80311 is set.
			m_paramsSupport.ValidateValue( "MasterSite", true, ref badParameters );

			if ( masterLayer != null  && !CheckMasterSite( masterLayer, nameFieldName ) )
				m_paramsSupport.SetBadParameter( "MasterSite", 80311 );
		}	// MasterSiteSetup

		private bool CheckMasterSite( IFeatureLayer masterLayer, string nameFieldName )
		{
			// SearchDisplayFeatures goes through the layer's display filter, so only features the
			// layer shows can count as the master. Names are compared as strings, and the first
			// exact match returns true.
			IQueryFilter qf = Utilities.CreateSAGeometryFilter(masterLayer.FeatureClass, m_paramsSupport.EnvManager);
			IGeoFeatureLayer gfl = masterLayer as IGeoFeatureLayer;
			IFeatureCursor fCursor = gfl.SearchDisplayFeatures(qf, false);			
			IFeature feature = fCursor.NextFeature();

			int nameFieldIdx = masterLayer.FeatureClass.FindField(nameFieldName);
			string masterSiteName = GetMasterSiteName();

			while (feature != null)
			{
				string name = feature.get_Value(nameFieldIdx) as string;
				if (name == masterSiteName)
				{
					return true;
				}
				feature = fCursor.NextFeature();
			}

			return false;
		}

		protected override bool InitFunction( IGPMessages messages )
		{
			try
			{
				// Base initialization runs first; if it reports failure, nothing below runs.
				bool result = base.InitFunction( messages );
				if ( !result )
					return result;

				// The master layer is decoded again from the final parameters instead of trusting
				// the state left by Validate.
				if ( m_paramsSupport.GetBoolValue( "FSUseMasterSitesLayer" ) )
				{
					m_inputMasterSiteLayer = m_paramsSupport.DecodeFeatureLayer( "FSMasterSitesLayer" );
				}
				else
				{
					m_inputMasterSiteLayer = null;
				}

				if ( m_inputLayer != null && m_inputLayer.FeatureClass.ShapeType == esriGeometryType.esriGeometryPoint )
				{
					m_useRadiuses = true;
				}
				else
				{
					m_useRadiuses = false;
				}

				// Choosing the input layer itself as the master layer counts as no separate layer,
				// so the master is then looked up among the input features.
				if ( m_inputLayer == m_inputMasterSiteLayer )
					m_inputMasterSiteLayer = null;

				// A separate master layer must have the same shape type as the input layer, or
				// message 80030 is thrown.
				if ( m_inputMasterSiteLayer != null && m_inputLayer != null &&
					m_inputLayer.FeatureClass.ShapeType != m_inputMasterSiteLayer.FeatureClass.ShapeType  )
				{
					throw new BAGPException( 80030 );
				}

				if ( m_inputMasterSiteLayer != null )
				{
					// The field map file is read in full. A file that cannot be opened becomes
					// user message 80031, and an empty file leaves m_findSimilarFieldsMap unset.
					string tmp = m_paramsSupport.GetGPValueAsText( "FSFieldMap" );
					if ( tmp != null && tmp != string.Empty )
					{
						StreamReader sr = null;
						try
						{					
							sr = new StreamReader( tmp );				
						}
						catch(Exception e)
						{
							throw new BAGPUserInfoException( 80031, e );
						}

						string tmp2 = sr.ReadToEnd();
						sr.Close();
						if ( tmp2 != null && tmp2 != string.Empty )
						{
							m_findSimilarFieldsMap = new FSFieldsMap();
							m_findSimilarFieldsMap.SetAsText( tmp2 );
						}
					}
				}

				// Derives the master OID, for example 17 from "17: Store A". Everything later
				// compares feature OIDs against it.
				m_masterID = GetMasterSiteID();

				// For example, 3 miles with a MetersPerUnit value of 1609.344 gives m_dRatio
				// 1609.344, and GetFindSimilarGeometry then draws a circle of 3 × 1609.344 =
				// 4828.032.
				if ( m_useRadiuses )
				{
					m_radius = m_paramsSupport.GetDoubleValue("UserDefineRadiuses");
					m_distanceUnits = m_paramsSupport.GetMeasureUnit("MeasureUnits");
				
					//Making the unit conversion simpler.  Now, instead of having a switch
					//statement inside the loop, a ratio (m_dRatio) that indicates the unit
					//conversion is used inthe loop
					if ( m_distanceUnits != esriUnits.esriDecimalDegrees )
						m_dRatio = m_paramsSupport.MetersPerUnit( m_distanceUnits );
					else
						m_dRatio = 1;
				}

				// On the conventional path the bound and rank count are still read here, and
				// GetDataValues then overrides the rank count with the full feature count.
				m_userBound = m_paramsSupport.GetDoubleValue("UserDefinedBoundVal");
				m_numOfFeaturesToRank = m_paramsSupport.GetLongValue("FSRankFeatNum");
				
				// Initialize Select Fields object
				ReFillSelectedFieldsObject();

				// Thin Out Selected Fields
				ThinOutSelectedFields();

				// Get Additional Fields
				m_fieldsToCopy = GetAdditionalFields();

				// The three calls above must keep their order. ReFillSelectedFieldsObject needs
				// the master layer and field map set above, ThinOutSelectedFields then drops
				// variables the master layer lacks, and GetAdditionalFields treats any dropped
				// names as plain extra fields.
				return true;
			}
			catch ( CancelException )
			{	// cancelling InitFunction
				// Cancellation is rethrown unchanged so it is not wrapped into the generic 80004
				// error below.
				throw;
			}
			catch ( Exception ex )
			{
				throw new BAGPException( 80004, ex, DisplayName );
			}
		}	//	InitFunction

		/// <summary>
		/// Scan "MasterSite" parameter field and return MasterSite ID
		/// </summary>
		/// <returns></returns>
		int GetMasterSiteID()
		{
			// The value has the "oid: id" form built by SetMasterSiteDomain. The text before the
			// first colon is converted, and text that is not an integer yields -1.
			string tmp = m_paramsSupport.GetStringValue("MasterSite");

			string[] tokens = tmp.Split(new Char[] {':'});
			int retVal;
			if (tokens.Length > 0)
			{
				try
				{
					retVal = Convert.ToInt32( tokens[0] );
				}
				catch
				{
					retVal = -1;
				}
			}
			else
			{
				return -1;
			}

			return retVal;
		}	//	GetMasterSiteID

		/// <summary>
		/// Scan "MasterSite" parameter field and return MasterSite Name
		/// </summary>
		/// <returns></returns>
		string GetMasterSiteName()
		{
			// Returns the trimmed text between the first and second colon. For example "17: Store
			// A" gives "Store A". A value without a colon throws inside the try and yields an
			// empty string.
			string tmp = m_paramsSupport.GetStringValue("MasterSite");

			string[] tokens = tmp.Split(new Char[] {':'});
			string retVal;
			if (tokens.Length > 0)
			{
				try
				{
					retVal = tokens[1].Trim();
				}
				catch
				{
					retVal = string.Empty;
				}
			}
			else
			{
				return string.Empty;
			}

			return retVal;
		}	// GetMasterSiteName

		/// <summary>
		/// Function proper sitting here. May also do "initialization" job in the begining
		/// </summary>
		/// <param name="messages"></param>
		protected override void ExecuteFunction( IGPMessages messages )
		{
		    Logger.Trace("Entering ExecuteFunction", "dalraRa.GPFunctions.GPFindSimilar", System.Diagnostics.TraceLevel.Verbose);
			ProgressorUtilities.SetMessage( m_trackCancel, RMW.GetStr( "IDS_GPPROGRESSINITIALIZING", this ) );
			ProgressorUtilities.SetRange( m_trackCancel, 0, 100, 1 );

			// With no demographic variable selected, the analysis data layer is dropped, so
			// neither a data source nor its fields get built.
			bool hasDemoFields = DemoCalcFieldsPresent();
			if ( !hasDemoFields )
				m_demoFC = null;

			IFeatureClass outFeatureClass = CreateOutputFeatureClass();

			// Initialization takes 0–10% of overall progress, split into 10 steps.
			ITrackCancel initCancel = ProgressorUtilities.StartPhase( m_trackCancel, 0, 10 );
            ProgressorUtilities.SetRange(initCancel, 0, 10, 1);
            ProgressorUtilities.DoStep(initCancel);

			if ( outFeatureClass == null )
				throw new BAGPException( 80012 );
			// Builds the output layer and opens the buffered insert cursor and feature buffer used
			// for every row below.
			m_outFeatureLayer = CreateOutputFeatureLayer( outFeatureClass );
            ProgressorUtilities.DoStep(initCancel);

			// Select all target layer features within master layer extent
			int numFields = m_selectedFields.Count;
			int numFeatures = 0;

			// Counts input features with the same spatial-analysis filter that the later data
			// passes use, so the array sizes below match what those passes visit.
			IQueryFilter qfGet = Utilities.CreateSAGeometryFilter(m_inputLayer.FeatureClass, 
				new string[] { m_inputLayer.FeatureClass.OIDFieldName }, m_paramsSupport.EnvManager);
			IFeatureCursor featureCursorInput = m_inputLayer.Search( qfGet, false );
			while ( featureCursorInput.NextFeature() != null )
				numFeatures++;

			// With a separate master layer, one is added so that numFeatures − 1 still equals the
			// input count. For example, 50 input features give 49 sample columns when the master
			// is one of them, and 50 columns with a separate master.
			if ( m_inputMasterSiteLayer != null )
				numFeatures ++;

            ProgressorUtilities.DoStep(initCancel);

			// The local data source must exist before GetDemocalcMethod runs, because the local
			// method is initialized from m_demoCalcDS.
			InitDemoCalcDataSource();
			m_democalcMethod = GetDemocalcMethod();

            ProgressorUtilities.DoStep(initCancel);

			// Create the main matrix of values			
			double[,] dataValues		  = new double[ numFields, numFeatures-1 ];	
			// Shapes are fixed here. The master vector has one entry per selected variable.
			// featureOIDs has one slot per counted feature, so it holds every input OID, master
			// included, in cursor order.
			double[]  masterSiteValues	  = new double[ numFields ]; 
			IVariantArray[] sitesAddValues = new IVariantArray[ numFeatures-1 ];
			int[] featureOIDs			  = new int[ numFeatures ];
			IGeometry geoPolygon		  = null;
			IVariantArray geoPolygonAddValues = null;

			Logger.Trace("Before GetDataValues", "dalraRa.GPFunctions.GPFindSimilar", System.Diagnostics.TraceLevel.Verbose);

            // If we're going to Geoenrichment or have a demo calc data source, then that work takes 60% of overall job
			bool andUseDemogeographicData = m_useOnlineData || m_demoCalcDS != null;
            ProgressorUtilities.CompleteProgressor(initCancel);
		    if (andUseDemogeographicData)
                initCancel = ProgressorUtilities.StartPhase(m_trackCancel, 10, 70);
            else
                initCancel = ProgressorUtilities.StartPhase(m_trackCancel, 10, 20);

		    ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr( "IDS_GPREADINGDATA", this ) );
			GetDataValues( ref dataValues, ref masterSiteValues, ref featureOIDs, 
				out geoPolygon, ref sitesAddValues, ref geoPolygonAddValues, initCancel );

			Logger.Trace("After GetDataValues", "dalraRa.GPFunctions.GPFindSimilar", System.Diagnostics.TraceLevel.Verbose);

		    if (andUseDemogeographicData)
                initCancel = ProgressorUtilities.StartPhase(m_trackCancel, 70, 100);
            else
                initCancel = ProgressorUtilities.StartPhase(m_trackCancel, 20, 100);

            // The remaining phase is split into 6 steps for analysis, writing and layer creation.
            ProgressorUtilities.SetRange(initCancel, 0, 6, 1);
            ProgressorUtilities.DoStep(initCancel);

			ProgressorUtilities.SetMessage( m_trackCancel, RMW.GetStr( "IDS_GPPROGRESSEXECUTINGANALYSIS", this ) );
			
			FindSimilarImpl pAnalysis = new FindSimilarImplClass();
			pAnalysis.Criterion = m_userBound;
			pAnalysis.MasterSite = masterSiteValues;

			// Percentage weights are copied in m_selectedFields index order, so entry i weights
			// matrix row i.
			if ( m_useOrdinaryFS )
			{
				double[] percentVector = new double[ m_selectedFields.Count ];
				for ( int i = 0; i < m_selectedFields.Count; i++ )
				{
					FSFields tmpElement = (FSFields)m_selectedFields.GetByIndex( i );
					percentVector[ i ] = tmpElement.Prc;
				}
				pAnalysis.PercentVector = percentVector;
			}
            ProgressorUtilities.DoStep(initCancel);

			pAnalysis.SampleVectors = dataValues;

			pAnalysis.TrackCancel = initCancel;
			// Starts as an empty array, so if ranking is skipped, resRanking is empty and no
			// ranked rows can be read.
			object dummyObject = new int[0];

			//	ranking
			Logger.Trace("Before Ranking", "dalraRa.GPFunctions.GPFindSimilar", System.Diagnostics.TraceLevel.Verbose);
			// Ranking needs at least one sample besides the master. That holds when more than one
			// input feature was counted, or when the master comes from its own layer.
			if ( numFeatures > 1 || m_inputMasterSiteLayer != null )
                pAnalysis.Ranking(out dummyObject);

			Logger.Trace("After Ranking", "dalraRa.GPFunctions.GPFindSimilar", System.Diagnostics.TraceLevel.Verbose);
            ProgressorUtilities.DoStep(initCancel);

			int[] resRanking = (int[])dummyObject;

			// Write features to the output and Create Output Features
			int rankFieldIdx = m_fieldMap.OrigName2FixedIndex("RANK");

			// Updating
			m_inputLayer.Search( new QueryFilterClass(), false );
			ProgressorUtilities.DoStep(initCancel);
			// TOTAL exists only on the conventional path; otherwise this lookup returns an index
			// that is never written.
			int totalFieldIdx = m_fieldMap.OrigName2FixedIndex("TOTAL");

			IFields pFields = m_outFeatureBuffer.Fields;

			// if master site is not given by user
			if ( m_inputMasterSiteLayer == null )
			{
				// When the master is one of the input features, its own shape is re-read by OID.
				// Otherwise the geometry from GetDataValues is used.
				if ( m_masterPosition != -1 )
					m_outFeatureBuffer.Shape = GetGeometry( featureOIDs[ m_masterPosition ] );
				else
					m_outFeatureBuffer.Shape = geoPolygon;

				// The master row carries its own variable values, and in conventional mode a TOTAL
				// equal to the number of selected variables, the most any site can score.
				for ( int i = 0; i < m_selectedFields.Count; i++ )
				{
					FSFields pTmpElement = (FSFields)m_selectedFields.GetByIndex( i );
					m_outFeatureBuffer.set_Value( m_fieldMap.OrigName2FixedIndex( pTmpElement.Name ), masterSiteValues[i] );
					if ( m_useOrdinaryFS )
					{
						m_outFeatureBuffer.set_Value( totalFieldIdx, m_selectedFields.Count );
					}
				}

				// j advances for every name, skipped or not, so it stays on the position of the
				// value array that GetDataValues built in m_fieldsToCopy order.
				int j = 0;
				foreach ( string tmp in m_fieldsToCopy )
				{
					int n = m_fieldMap.OrigName2FixedIndex( tmp );
					if ( n != -1 && n != rankFieldIdx )
					{
						IField fld = pFields.get_Field( n );
						if ( fld.Editable )
						{
							object val2 = geoPolygonAddValues.get_Element( j );
							// DBNull is written only into nullable fields; otherwise the field
							// keeps the buffer's current value.
							if ( val2 != System.DBNull.Value || fld.IsNullable )
							{
								m_outFeatureBuffer.set_Value( n, val2 );
							}
						}
					}
					j++;
				}		
				// The master is always rank 1, and the ranked features below start from 2, or from
				// 1 in conventional mode when the total is unchanged.
				m_outFeatureBuffer.set_Value( rankFieldIdx, 1 );
				m_outFeatureCursor.InsertFeature( m_outFeatureBuffer );			
			}		
			
			double[] rankedTotal = (double[])pAnalysis.RankedTotal;

			int numOfFieldsInTOTALcolumn = m_selectedFields.Count;
			int numOfDifferentTOTALvalues = 1;
			
			// Sets how many loop slots to visit. With the master at position 3 and a rank count of
			// 10, top is 10; slot 3 is skipped, so 9 ranked rows plus the master row make 10. With
			// no master position and no master layer, top is one less because the master row was
			// written above.
			int top;
			if ( m_masterPosition != -1 )
				top = m_numOfFeaturesToRank > m_masterPosition ? m_numOfFeaturesToRank : m_numOfFeaturesToRank - 1;
			else if ( m_inputMasterSiteLayer == null )
				top = m_numOfFeaturesToRank - 1;
			else
				top = m_numOfFeaturesToRank;


			// Attach planar geometry to the features and store corresponding attrubutes
			for ( int i = 0; i < top; i++ )
			{
				// skip master feature if master layer is not given by user
				if ( i != m_masterPosition )
				{
					// position in array "ranks" starts from 0;
					int position;
					// Converts the loop slot to a ranking position that excludes the master. With
					// the master at 3, slot 4 maps to position 3.
					if ( m_masterPosition != -1 )
						position = (i < m_masterPosition) ? i : i-1;
					else 
						position = i;
					// The ranking gives a column index into dataValues, whose columns exclude the
					// master feature.
					int index = resRanking[position];

					IGeometry geo = null;
					// featureOIDs still contains the master, so columns at or after its position
					// shift by one. With the master at 3, column 3 reads featureOIDs[4].
					if ( m_masterPosition != -1 )
						geo = index < m_masterPosition ? GetGeometry( featureOIDs[ index ] ) :
							GetGeometry( featureOIDs[ index + 1 ] );
					else
						geo = GetGeometry( featureOIDs[ index ] );

					m_outFeatureBuffer.Shape = geo;
					// The geometry is released right after being assigned to the buffer, one per
					// row, so COM references do not pile up over a long loop.
					if (Marshal.IsComObject(geo)) Marshal.ReleaseComObject(geo);
					for ( int j = 0; j < m_selectedFields.Count; j++ )
					{
						FSFields tmpElement = m_selectedFields.GetByIndex( j ) as FSFields;
						m_outFeatureBuffer.set_Value( m_fieldMap.OrigName2FixedIndex( tmpElement.Name ), dataValues[ j, index ]);
					}

					// PCA rank is the ranking position plus 2, because position 0 is the best
					// match and rank 1 belongs to the master.
					if ( !m_useOrdinaryFS )
					{
						m_outFeatureBuffer.set_Value( rankFieldIdx, position + 2 );
					}
					else
					{
						// Conventional rank counts distinct TOTAL values in ranked order, so equal
						// totals share a rank. With 3 variables and totals 3, 3, 2, 2, 1, the
						// ranks are 1, 1, 2, 2, 3, with the master also at 1.
						int criterionVal = (int)rankedTotal[position];
						m_outFeatureBuffer.set_Value( totalFieldIdx, criterionVal );
						
						if ( numOfFieldsInTOTALcolumn != criterionVal )
						{
							numOfFieldsInTOTALcolumn = criterionVal;
							numOfDifferentTOTALvalues ++;
						}

						m_outFeatureBuffer.set_Value( rankFieldIdx, numOfDifferentTOTALvalues );
					}

					int j1 = 0;
					foreach ( string tmp in m_fieldsToCopy )
					{
						int n = m_fieldMap.OrigName2FixedIndex( tmp );
						if ( n != -1 && n != rankFieldIdx )
						{
							IField fld = pFields.get_Field( n );
							if ( fld.Editable )
							{
								// sitesAddValues is indexed by sample column, matching the k
								// counter in GetDataValues, so index picks this feature's copied
								// values.
								object val2 = sitesAddValues[index].get_Element( j1 );
								if ( val2 != System.DBNull.Value || fld.IsNullable )
								{
									m_outFeatureBuffer.set_Value( n, val2 );
								}
							}
						}
						j1 ++;
					}
					m_outFeatureCursor.InsertFeature( m_outFeatureBuffer );
				}
			}
			// The insert cursor was opened with buffering, so rows only reach the output class
			// once flushed.
			m_outFeatureCursor.Flush();

			ProgressorUtilities.SetMessage( m_trackCancel, RMW.GetStr( "IDS_GPPROGRESSCREATINGLYR", this ) );
            ProgressorUtilities.DoStep(initCancel);

			// The renderer gets one class per distinct TOTAL in conventional mode, or one per
			// requested rank in PCA mode.
			int numOfClasses = 0;
			if ( m_useOrdinaryFS )
			{
				numOfClasses = numOfDifferentTOTALvalues;
			}
			else
			{
				numOfClasses = m_numOfFeaturesToRank;
			}

			Logger.Trace("Before CreateSymbolsFS", "dalraRa.GPFunctions.GPFindSimilar", System.Diagnostics.TraceLevel.Verbose);
			CreateSymbolsFS( (IGeoFeatureLayer)m_outFeatureLayer, rankFieldIdx, numOfClasses );
			Logger.Trace("After CreateSymbolsFS", "dalraRa.GPFunctions.GPFindSimilar", System.Diagnostics.TraceLevel.Verbose);

			// The renderer is stored in the base class's m_renderer. The layer is named after the
			// directory that contains the layer file path.
			m_renderer = ((IGeoFeatureLayer)m_outFeatureLayer).Renderer;
			// Save output layer and set metadata file
			m_outFeatureLayer.Name = System.IO.Path.GetFileName( System.IO.Path.GetDirectoryName( m_layerPath ) );

			// A failed layer file save is reported as error 80007, but the run continues to write
			// metadata.
			if ( !DBUtilities.SaveLayerFile( m_outFeatureLayer, m_layerPath ) )
				base.MessageManager.AddMessage( esriGPMessageType.esriGPMessageTypeError, 80007, messages );

			Logger.Trace("After SaveLayerFile", "dalraRa.GPFunctions.GPFindSimilar", System.Diagnostics.TraceLevel.Verbose);
			MetadataValues pTmpMetaValues = new MetadataValues( m_inputLayer );

			// Keeps only the last segment of the workspace path. For example, a path ending in
			// "\Projects\Results" gives "Results", which becomes the metadata layer name.
			string mainPath = Directory.GetParent( m_workspacePath ).FullName;
			string tmpStr		= m_workspacePath.Substring( mainPath.Length + 1, m_workspacePath.Length - mainPath.Length - 1 );

			m_metaValues.LayerName       = tmpStr;
			m_metaValues.StoreIDField    = pTmpMetaValues.StoreIDField;
			m_metaValues.RingIDField     = pTmpMetaValues.RingDefField;
			m_metaValues.RingDescField   = pTmpMetaValues.RingDescField;
			m_metaValues.RingDefField    = pTmpMetaValues.RingDefField;
			m_metaValues.IDField		 = pTmpMetaValues.IDField;
			m_metaValues.FeatureLayer    = m_outFeatureLayer;
			Logger.Trace("After m_metaValues", "dalraRa.GPFunctions.GPFindSimilar", System.Diagnostics.TraceLevel.Verbose);

            ProgressorUtilities.DoStep(initCancel);

			ProgressorUtilities.CompleteProgressor( initCancel );

			// The insert cursor and buffer are released explicitly, and a full collection is
			// forced so remaining COM wrappers are freed before returning.
			if (Marshal.IsComObject(m_outFeatureCursor)) Marshal.ReleaseComObject(m_outFeatureCursor);
			if (Marshal.IsComObject(m_outFeatureBuffer)) Marshal.ReleaseComObject(m_outFeatureBuffer);
			GC.Collect();
		}	//	ExecuteFunction

        /// <summary>
        /// Builds a local demo-calc data source only when online data is off and an analysis data
        /// layer exists. For every demographic variable it adds either a clone of the matching
        /// layer field, or a Double field named after a matching summarization. Otherwise
        /// m_demoCalcDS is left as it is.
        /// </summary>
        private void InitDemoCalcDataSource()
        {
            IBDSReader reader = null;
            if (m_demoFC != null)
            {
                reader = Utilities.GetBDSReader(m_demoFC);
            }

            if (!m_useOnlineData)
            {
                IFieldsEdit fieldsForDemoCalcDS = new FieldsClass();
                if (m_demoFC != null)
                {
                    for (int i = 0; i < m_selectedFields.Count; i++)
                    {
                        FSFields element = (FSFields) m_selectedFields.GetByIndex(i);
                        if (element.IsDemoField)
                        {
                            int fieldIndex = m_demoFC.Fields.FindField(element.Name);
                            if (fieldIndex != -1)
                            {
                                    // all features of see layer should be calculated
                                IField newField = ((IClone)m_demoFC.Fields.get_Field(fieldIndex)).Clone() as IField;
                                fieldsForDemoCalcDS.AddField(newField);
                            }
                            else
                            {
                                // A variable that is not a physical field is looked up among the
                                // reader's summarizations. A missing reader or an unmatched name
                                // adds nothing.
                                int selectionIdx = reader == null ? -1 : ((IBDSSummarizations)reader.Summarizations).FindSummarization(element.Name);
                                if (selectionIdx >= 0)
                                {
                                    IFieldEdit newField = new FieldClass();
                                    newField.Name = ((IBDSSummarization)((IBDSSummarizations)reader.Summarizations).GetSum(selectionIdx)).Name;
                                    newField.Type = esriFieldType.esriFieldTypeDouble;
                                    fieldsForDemoCalcDS.AddField((IField)newField);
                                }
                            }
                        }
                    }

                    m_demoCalcDS = new BADemoCalcDataSourceClass();
                    m_demoCalcDS.Init(DatasetUtilities.CurrentDataset, DatasetUtilities.GetBADataQuery(), 
                        fieldsForDemoCalcDS, m_demoFC);
                }
            }
        }

		/// <summary>
		/// checks if calculated fiels (SeeItLayer, Analysis Data Layer are present)
		/// </summary>
		/// <returns>bool</returns>
		private bool DemoCalcFieldsPresent()
		{
			// True as soon as any selected variable is flagged as demographic; an empty selection
			// returns false.
			bool retVal = false;

			for ( int i = 0; i < m_selectedFields.Count; i++ )
			{
				FSFields element = (FSFields)m_selectedFields.GetByIndex( i );
				if ( element.IsDemoField )
				{
					retVal = true;
					break;
				}
			}
			
			return retVal;
		}

        /// <summary>
        /// Replaces the domain of a variable value table with a composite domain that has one part
        /// per column, in column order: layer, variable, percentage (conventional only) and
        /// category. It then re-checks the current value against it.
        /// </summary>
        private void ReconstructDomain(string paramName, ref bool badParameters, bool isPCA)
		{
			IGPValue gpValue = m_paramsSupport.UnpackGPValue( paramName );
			IGPParameter parameter = m_paramsSupport.Name2Parameter( paramName );
			IGPValueTableType paramValueTableTypeFields = (IGPValueTableType)parameter.DataType;

			IGPCompositeDomain pCompDomain = new GPCompositeDomainClass();

			//	Field:"DataLayer"
			esriFieldType[] eft = new esriFieldType[4]{esriFieldType.esriFieldTypeSmallInteger, esriFieldType.esriFieldTypeInteger, 
														  esriFieldType.esriFieldTypeSingle, esriFieldType.esriFieldTypeDouble};

			// Keeps the text of the table before its domain is rebuilt.
			string prevValueVT = gpValue.GetAsText();
			oldValue = prevValueVT;

			IGPValue pMasterSiteObject = m_paramsSupport.UnpackGPValue( "InputFeatureLayer" );
			IGPValue pDemoCalcObject   = m_paramsSupport.UnpackGPValue( "BDSFeatureClass" );
			
			string masterSiteText  = pMasterSiteObject.GetAsText();
			string demoCalcFCText = pDemoCalcObject.GetAsText();

			IGPCodedValueDomain dataLayerDomain = new GPCodedValueDomainClass();
			// The input layer is offered as a layer choice only when it is filled in and has not
			// been marked bad.
			if ( !pMasterSiteObject.IsEmpty() && !m_paramsSupport.IsParameterBad("InputFeatureLayer") )
			{
				dataLayerDomain.AddStringCode( masterSiteText, masterSiteText );
			}
			
			// "*" is always offered, so the layer domain is never empty.
			dataLayerDomain.AddStringCode( "*", "*" );

			// With online data, the layer choice is a label made from the default country name and
			// the portal in parentheses, and it replaces the analysis data layer.
			if (m_paramsSupport.GetBoolValue("UseOnlineData"))
			{
			    ArcGISOnline.ArcGISOnlineInfo agoInfo = new ArcGISOnline.ArcGISOnlineInfo();
			    string repl = Geoenrichment.DefaultCountryInfo.name + " (" + agoInfo.Portal + ")";
                dataLayerDomain.AddStringCode(repl, repl);
			}
			else if (!pDemoCalcObject.IsEmpty() && !m_paramsSupport.IsParameterBad("BDSFeatureClass"))
			{
				dataLayerDomain.AddStringCode( demoCalcFCText, demoCalcFCText );
			}
			if ( dataLayerDomain.CodeCount > 0 )
				pCompDomain.AddDomain( (IGPDomain)dataLayerDomain );

			//	Field: "Variable"
			IGPValueTable pValueTable = (IGPValueTable)gpValue;
			
			/************************************/
			/* Field: "Variable"                */
			/************************************/
			IGPCompositeDomain pCompDomain2 = new GPCompositeDomainClass();

			// Each row gets its own variable domain. Rows naming the input layer or the analysis
			// data layer list their numeric fields. Any other layer text lists online
			// summarizations or data collection variables, coded by name and labelled by alias.
			for ( int i = 0; i < pValueTable.RecordCount; i++ )
			{
				IGPCodedValueDomain variableDomain = new GPCodedValueDomainClass();

				IGPValue pLayerValue = pValueTable.GetValue( i, 0 );
				IDETable pDETable = null;
				if ( pLayerValue.GetAsText() == masterSiteText )
					pDETable = m_ipGPUtilities.DecodeDETable( pMasterSiteObject );
				else if ( pLayerValue.GetAsText() == demoCalcFCText )
					pDETable = m_ipGPUtilities.DecodeDETable( pDemoCalcObject );

				if ( pDETable != null )
				{
					string[] varNames = DBUtilities.GetFieldNames( pDETable.Fields, eft );
					foreach ( string fieldName in varNames )
					{
						variableDomain.AddStringCode( fieldName, fieldName );
					}
				}
				else
				{
                    IEnumerable<Variable> variables = m_useOnlineData
				            ? Geoenrichment.GetSummarizations(dalraRa.Common.GEClient.Geoenrichment.DefaultCountryInfo)
				            : DataCollectionHelper.GetVariables().AsEnumerable();
				    foreach (Variable v in variables)
				    {
				        variableDomain.AddStringCode(v.Name, v.Alias);
				    }
				}
				
				IGPValue pVariableValue = pValueTable.GetValue( i, 1 );
				// A row without a variable is filled with the first code of its domain, so new
				// rows start valid when any choice exists.
				if ( pVariableValue.IsEmpty() )
				{
					if ( variableDomain.CodeCount > 0 )
					{
						IGPValue codedValue = variableDomain.get_Value(0);
						pVariableValue.SetAsText( codedValue.GetAsText() );
					}
				}

				// Empty Analysis weight
				if ( paramValueTableTypeFields.Count > 3 )
				{
					// Only the four-column conventional table has this column; an empty entry
					// there is set to "0".
					IGPValue gpVal = pValueTable.GetValue( i, 3 );
					if ( gpVal.IsEmpty() )
						gpVal.SetAsText( "0" );
				}

				pCompDomain2.AddDomain( (IGPDomain)variableDomain );
			}
			pCompDomain.AddDomain( (IGPDomain)pCompDomain2 );

			/************************************/
			/* Field: "PercentageWeight"        */
			/************************************/
			if ( !isPCA && paramValueTableTypeFields.Count > 2 )
			{
				// Percentages are limited to the range 0–100, and only on the conventional table,
				// since the PCA table has no percentage column.
				IRangeDomain defaultDomain = new GPRangeDomainClass();
				defaultDomain.MinValue	= 0;
				defaultDomain.MaxValue	= 100;

				pCompDomain.AddDomain( (IGPDomain)defaultDomain );
			}

			/************************************/
			/* Field: "SeeItLayer"              */
			/************************************/
			IGPCodedValueDomain categoryDomain = new GPCodedValueDomainClass();
			
			// The category column allows exactly the two layer kinds that
			// ReFillSelectedFieldsObject writes back into it.
			categoryDomain.AddStringCode( FSFields.ANALYSIS_DATA_LAYER, FSFields.ANALYSIS_DATA_LAYER );
			categoryDomain.AddStringCode( FSFields.TARGET_LAYER, FSFields.TARGET_LAYER );
			pCompDomain.AddDomain( (IGPDomain)categoryDomain );
			m_paramsSupport.SetDomain( paramName, (IGPDomain)pCompDomain);			
			
			// After the new domain is set, the current value is validated against it and checked
			// for emptiness, so stale variable names get flagged.
			m_paramsSupport.ValidateValue( paramName, true, ref badParameters );
			
			m_paramsSupport.TestEmptiness( paramName, ref badParameters );
		}	//	ReconstructDomain

		private void SetMasterSiteDomain( IFeatureLayer featureLayer, Queue<string> oids, Queue<string> ids )
		{
			// Without a master layer the domain is cleared. Missing queues leave the existing
			// domain unchanged.
			if ( featureLayer == null )
			{
				m_paramsSupport.SetDomain( "MasterSite", null );
				return;
			}

			if ( ids == null || oids == null )
				return;

			IGPCodedValueDomain ptrCondedDomain = new GPCodedValueDomainClass();

			string tmpId = null;
			string tmpOid = null;
			string fCode = null;

			// Pairs are dequeued together, which empties the queues. Each becomes an "oid: id"
			// code that GetMasterSiteID and GetMasterSiteName split on the colon.
			while ( oids.Count > 0 && ids.Count > 0 )
			{
				tmpOid = oids.Dequeue();
				tmpId = ids.Dequeue();

				fCode = tmpOid + ": " + tmpId;
				ptrCondedDomain.AddStringCode( fCode, fCode );
			}
			
			m_paramsSupport.SetDomain( "MasterSite", (IGPDomain)ptrCondedDomain );
		}	// SetMasterSiteDomain

		IBADemoCalcMethodGE GetDemocalcMethod()
		{
			IPropertySet pPropSet = null;
			IBADemoCalcMethodGE pMethod = null;
            if (m_useOnlineData)
            {
                // Online mode keeps only selected variables whose names are default summarizations
                // and builds an online method for those.
                Dictionary<string, Variable> summs = Geoenrichment.GetDefaultSummarizations();
                IEnumerable<FSFields> usedFields =  m_selectedFields.Values.Cast<FSFields>().Where(x => summs.ContainsKey(x.Name));
                IEnumerable<Variable> neededCalculatedFields = usedFields.Select(x => summs[x.Name]);
                pMethod = new OnlineDemoCalcMethodGE(neededCalculatedFields);
            }
			else
			{
				if ( m_demoCalcDS != null )
				{
                    // The hierarchy comes from the analysis data layer's reader. A reader without
                    // the second interface gives a null hierarchy, and the settings build their
                    // property set from that.
                    IBDSReader2 tmpReader = Utilities.GetBDSReader( m_demoFC ) as IBDSReader2;
					IBDSHierarchy pHier = tmpReader?.Hierarchy;
                    DemoCalcSettings settings = new DemoCalcSettings();
                    pPropSet = settings.GetPropertySet( pHier );
					pMethod = new BADemoCalcMethodLocalClass();
					((IBADemoCalcMethodLocal)pMethod).Init( (BADemoCalcDataSource)m_demoCalcDS, pPropSet, null );
				}
			    else
			    {
                    // Without a local data source, selected names are matched to data collection
                    // variables by case-sensitive comparison. When nothing matches, the method
                    // stays null and later calculations leave demographic values empty.
                    var variables = DataCollectionHelper.GetVariables();
                    var fields = m_selectedFields.Values.Cast<FSFields>();
                    var usedVariables = variables.Where(v => fields.Any(f => string.Compare(f.Name, v.Name) == 0));
                    if (usedVariables.Any())
                    {
                        DataCollectionDemoCalcMethod dataCollectionDCMethod = new DataCollectionDemoCalcMethod(usedVariables);
                        // need to release resources at the end
                        AddCleanupHandler(() => dataCollectionDCMethod.CleanUpCachedData());
                        pMethod = dataCollectionDCMethod;
                    }
			    }
			}

			return pMethod;
		}

        /// <summary>
        /// One feature awaiting demographic calculation: its OID, its converted geometry and, after
        /// calculation, its summary.
        /// </summary>
        private class ChunkItem
        {
            public int OID;
            public IGeometry Geometry;
            public IBADemoCalcSummary Summary;
        }

        /// <summary>
        /// Features are sent to demo-calc in batches of 100 to bound the number of geometries held
        /// at once.
        /// </summary>
        private static int c_maxChunkSize = 100;

        private void PopulateDemographicValuesForChunk(List<ChunkItem> chunk, ref double[,] sampleMatrix, ref double[] masterVector, ref int curIndexInSampleMatrix, ITrackCancel trackCancel)
        {
            // Fills demographic rows for one batch. The master feature of the input layer goes
            // into masterVector; every other feature goes into the next sample column. This keeps
            // columns aligned with the k counter in GetDataValues.
            for (int j = 0; j < chunk.Count; j++)
            {
                int oid = chunk[j].OID;

                for (int i = 0; i < m_selectedFields.Count; i++)
                {
                    FSFields curField = (FSFields)m_selectedFields.GetByIndex(i);
                    if (curField.LayerType != enumLayerType.DataLayer) // means DemoLayer
                    {
                        var summary = chunk[j].Summary;
                        // A feature without a summary, such as when no method exists, gets 0 for
                        // every demographic variable.
                        double value = summary != null ? Convert.ToDouble(summary.get_Value(curField.Name)) : 0;
                        if (m_masterID != oid || m_inputMasterSiteLayer != null)
                        {
                            sampleMatrix[i, curIndexInSampleMatrix] = value;
                        }
                        else
                        {
                            if (m_inputMasterSiteLayer == null)
                                masterVector[i] = value;
                        }
                    }
                }
                // The column index advances only for sample features, so the master does not leave
                // a gap in the matrix.
                if (m_masterID != oid || m_inputMasterSiteLayer != null)
                {
                    curIndexInSampleMatrix++;
                }
            }
        }

		private void CalculateDemographicValues(ref double[,] sampleMatrix, ref double[] masterVector, ITrackCancel trackCancel)
		{			
			IFeatureClass fcInputFCLayer = m_inputLayer.FeatureClass;
		    // Only shape and OID are fetched. The spatial filter matches the one GetDataValues
		    // uses, so both passes visit the same features and fill the same columns.
		    IQueryFilter qf = Utilities.CreateSAGeometryFilter(m_inputLayer.FeatureClass, m_paramsSupport.EnvManager);
		    qf.SubFields = fcInputFCLayer.ShapeFieldName;
            if (fcInputFCLayer.HasOID)
		    {
		        qf.AddField(fcInputFCLayer.OIDFieldName);
		    }
			IFeatureCursor featureCursorInput = m_inputLayer.Search( qf, false );
			IFeature feature = null;
			int curIndexInSampleMatrix = 0;
		    int featureCount = 0;

		    List<ChunkItem> chunk = new List<ChunkItem>();

            while ((feature = featureCursorInput.NextFeature()) != null)
            {
                int oid = feature.OID;
                ProgressorUtilities.DoStep(trackCancel);
                ChunkItem item = new ChunkItem();
                item.Geometry = GetFindSimilarGeometry(feature.Shape);
                item.OID = feature.OID;
                item.Summary = null;
                chunk.Add(item);
                featureCount++;

                // Every 100th feature triggers calculation of the full batch. The geometries are
                // released and the list cleared before the next batch.
                if ((featureCount % c_maxChunkSize) == 0)
                {
                    CalculateGeometriesForChunk(chunk, m_democalcMethod);
                    PopulateDemographicValuesForChunk(chunk, ref sampleMatrix, ref masterVector, ref curIndexInSampleMatrix, trackCancel);
                    foreach (ChunkItem ci in chunk)
                    {
                        if (Marshal.IsComObject(ci.Geometry)) Marshal.ReleaseComObject(ci.Geometry);
                    }
                    chunk.Clear();
                }
            }
			if (Marshal.IsComObject(featureCursorInput)) Marshal.ReleaseComObject(featureCursorInput);
		    featureCursorInput = null;

            // Processes the final partial batch. When the count is an exact multiple of 100 the
            // batch is empty, and CalculateGeometriesForChunk does no calls for it.
            CalculateGeometriesForChunk(chunk, m_democalcMethod);
            PopulateDemographicValuesForChunk(chunk, ref sampleMatrix, ref masterVector, ref curIndexInSampleMatrix, trackCancel);
            foreach (ChunkItem ci in chunk)
            {
                if (Marshal.IsComObject(ci.Geometry)) Marshal.ReleaseComObject(ci.Geometry);
            }
		}		
	
		/// <summary>
		/// Fills the sample matrix, master vector, OIDs and copied values in three steps. First
		/// come the master values from a separate layer, then demographic values by geometry, and
		/// last the attribute values in a second cursor pass. It also sets m_masterPosition and may
		/// enlarge m_numOfFeaturesToRank.
		/// </summary>
		private void GetDataValues( ref double[,] sampleMatrix, ref double[] masterVector, ref int[] potentialSitesOIDs,
			out IGeometry masterSiteGeometry, ref IVariantArray[] sampleAddValues, 
			ref IVariantArray masterVectorAddValues, ITrackCancel trackCancel )
		{
			try
			{
                m_IDFieldInSummaryIdx = -1;

				IFeatureClass fcInputFCLayer = m_inputLayer.FeatureClass;
				masterSiteGeometry = null;

				// do we have a separate masterSite layer?
				if ( m_inputMasterSiteLayer != null )
				{
                    m_masterFieldsWrapper = new FieldsWrapperClass();
                    m_masterFieldsWrapper.Init(m_inputMasterSiteLayer.FeatureClass.Fields);

                    FillMasterSiteValues(ref masterVector, out masterSiteGeometry, ref masterVectorAddValues);
				}

				CalculateDemographicValues( ref sampleMatrix, ref masterVector, trackCancel );

				//	Get feature cursor and calculate values
				IQueryFilter qf = Utilities.CreateSAGeometryFilter(m_inputLayer.FeatureClass, m_paramsSupport.EnvManager);
			    // The second pass fetches only the OID, the fields to copy and the non-demographic
			    // selected fields. Values are still read by their index in the full class fields.
			    qf.SubFields = "";
			    if (fcInputFCLayer.HasOID)
			    {
			        qf.AddField(fcInputFCLayer.OIDFieldName);
			    }
			    foreach (string strField in m_fieldsToCopy)
                    qf.AddField(strField);
                foreach (FSFields fld in m_selectedFields.Values)
                {
                    if (!fld.IsDemoField)
                        qf.AddField(fld.Name);
                }
				
				int numFeatures = DBUtilities.FeatureCount(m_inputLayer as IGeoFeatureLayer, qf);

				// The range covers two steps per feature, one per pass: the demographic pass and
				// this attribute pass.
				ProgressorUtilities.SetRange( trackCancel, 0, numFeatures*2, 1 );

				int n = 0;
				int k = 0;
				int oid = -1;

				IFieldsWrapper inputFields = new FieldsWrapperClass();
				inputFields.Init( m_inputLayer.FeatureClass.Fields );

				IFeatureCursor featureCursorInput = m_inputLayer.Search( qf, false );
				IFeature feature = null;
				while ( ( feature = featureCursorInput.NextFeature() ) != null )
				{
					oid = feature.OID;
					// Every OID, master included, is stored in cursor order; this is the list that
					// the master-position shift in ExecuteFunction relies on.
					potentialSitesOIDs[ n ] = oid;

					// Start insert feature
					for ( int i = 0; i < m_selectedFields.Count; i++ )
					{
						FSFields tmpElement = (FSFields)m_selectedFields.GetByIndex( i );
					    if (tmpElement.LayerType == enumLayerType.DataLayer)
					    {
					        try
					        {
					            // When the master is one of the input features, its value goes
					            // into masterVector instead of a sample column.
					            if (m_masterID != oid || m_inputMasterSiteLayer != null)
					            {
					                sampleMatrix[i, k] = Double.Parse(
					                    feature.get_Value(tmpElement.FieldOrSumIndex).ToString());
					            }
					            else
					            {
					                if (m_inputMasterSiteLayer == null)
					                    masterVector[i] = Double.Parse(
					                        feature.get_Value(tmpElement.FieldOrSumIndex).ToString());
					            }
					        }
					        catch (Exception ex)
					        {
					            // A null attribute turns into an empty string, which Double.Parse
					            // rejects. The failure is raised as a "can't get values" error,
					            // which the outer catch then wraps in message 80034.
					            throw new BAException(
					                RMW.GetStr("IDS_GPERRORCANTGETVALUES", this), ex);
					        }
					    }
					}

					// Copied values are collected only for names found in the input fields, so
					// their positions match m_fieldsToCopy as pruned by GetOutputFields.
					IVariantArray val = new VarArrayClass();
						
					foreach ( string fName in m_fieldsToCopy )
					{
						int index = inputFields.FindField( fName );
						if ( index >= 0 )
						{
							object val2 = feature.get_Value( index);
							val.Add( val2 );
						}
					}
					if ( m_masterID == oid && m_inputMasterSiteLayer == null )
					{
						masterVectorAddValues = val;
					}
					else
					{
						sampleAddValues[k] = val;
					}
					// k counts sample columns and n counts all features. The n of the master
					// feature is kept as m_masterPosition.
					if ( m_masterID != oid || m_inputMasterSiteLayer != null )
					{
						k++;
					}
					else
					{
						if ( m_inputMasterSiteLayer == null )
							m_masterPosition = n;
					}
					n++;
					ProgressorUtilities.DoStep( trackCancel );
				}
				if ( m_inputMasterSiteLayer != null )
					m_masterPosition = -1;

				// Conventional mode ranks every feature. PCA mode also falls back to all n when
				// fewer samples exist than requested; for example, a request for 10 with 6
				// features gives 6.
				if ( m_useOrdinaryFS || ( !m_useOrdinaryFS && k < m_numOfFeaturesToRank ) )
					m_numOfFeaturesToRank = n;
			}
			catch ( Exception ex )
			{
				throw new BAGPException( 80034, ex );
			}
            finally
            {
                m_masterFieldsWrapper = null;
            }
        }	//	GetDataValues

        /// <summary>
        /// Reads the master from the separate layer by m_masterID. Attribute variables use
        /// FieldIndexMasterSite, which is resolved by name or through the field map, and
        /// demographic variables use a single demo-calc of the master's converted geometry.
        /// </summary>
        private void FillMasterSiteValues(ref double[] masterVector, out IGeometry masterSiteGeometry, ref IVariantArray masterAddValues)
        {
            if (m_inputMasterSiteLayer == null)
            {
                throw new BAException("Master Layer expected");
            }

            IFeatureClass msFC = m_inputMasterSiteLayer.FeatureClass;

            IFeature masterFeature = msFC.GetFeature(m_masterID);
            IGeometry polygon2 = GetFindSimilarGeometry(masterFeature.Shape);
            masterSiteGeometry = polygon2;
            IBADemoCalcSummary summary = CalculateGeometry(polygon2, m_democalcMethod);

            for (int i = 0; i < m_selectedFields.Count; i++)
            {
                FSFields curField = (FSFields)m_selectedFields.GetByIndex(i);
                if (curField.LayerType == enumLayerType.DataLayer)
                {
                    masterVector[i] = Double.Parse(masterFeature.get_Value(curField.FieldIndexMasterSite).ToString());
                }
                else
                {
                    masterVector[i] = Convert.ToDouble(summary.get_Value(curField.Name));
                }
            }

            IVariantArray tmpArr = new VarArrayClass();
            // Copied values are looked up in the master layer's own fields, and only names present
            // there are added.
            foreach (string fName in m_fieldsToCopy)
            {
                int index =  m_masterFieldsWrapper.FindField(fName);
                if (index >= 0)
                {
                    object val2 = masterFeature.get_Value(index);
                    tmpArr.Add(val2);
                }
            }
            masterAddValues = tmpArr;
        }

        /// <summary>
        /// Runs the method over the batch in portions of at most MaxFeaturesCount geometries. For
        /// example, 100 items with a limit of 40 give calls of 40, 40 and 20. A null method leaves
        /// every summary null.
        /// </summary>
        void CalculateGeometriesForChunk(List<ChunkItem> chunk, IBADemoCalcMethodGE method)
        {
            if (method == null)
                return;

            int count = chunk.Count;

            int outputCountPerCall = Math.Min(method.MaxFeaturesCount, chunk.Count);
            int i = 0;
            while (i < chunk.Count)
            {
                int portionSize = Math.Min(outputCountPerCall, chunk.Count - i);
                IGeometry[] geometries = new IGeometry[portionSize];
                for (int j = 0; j < geometries.Length; j++)
                {
                    geometries[j] = chunk[i + j].Geometry;
                }
                IBADemoCalcSummary[] summaries = method.CalculateGeoms(geometries, false, false);
                // More summaries than geometries means a geometry was split across countries,
                // which is reported as a user error.
                if (summaries.Length > portionSize)
                {
                    throw new BAUserInfoException(
                        RMW.GetStr("IDS_FIND_SIMILAR_MULTIPLE_COUNTRY_ERROR", this));
                }

                if (m_IDFieldInSummaryIdx < 0 && summaries.Length > 0)
                {
                    m_IDFieldInSummaryIdx = Utilities.FindSummarizationIdx(summaries[0], "ID");
                }
                for (int j = 0; j < summaries.Length; j++)
                {
                    // The summary's "ID" value gives its position within the portion. Without that
                    // summarization, results are assumed to come back in input order.
                    int id = m_IDFieldInSummaryIdx >= 0 ? (int) summaries[j].GetValueByIndex(m_IDFieldInSummaryIdx) : j;
                    chunk[i + id].Summary = summaries[j];
                }

                i += portionSize;
            }
        }


        /// <summary>
        /// Runs one geometry through the same batching path; the result is null when no method
        /// exists.
        /// </summary>
        IBADemoCalcSummary CalculateGeometry(IGeometry geometry, IBADemoCalcMethodGE method)
        {
            List<ChunkItem> items = new List<ChunkItem>();
            ChunkItem item = new ChunkItem();
            item.Geometry = geometry;
            items.Add(item);
            CalculateGeometriesForChunk(items, method);

            return item.Summary;
        }	//	CalculateGeometry

		/// <summary>
		/// Turns a feature shape into the area that demographics are calculated for. Points become
		/// circles, using linear units scaled by m_dRatio or degrees, then projected into the
		/// output reference. Polygons are cloned and simplified, and empty inputs give an empty
		/// polygon.
		/// </summary>
		private IGeometry GetFindSimilarGeometry( IGeometry featureGeom )
		{
			IGeometry retVal = null;

			if ( m_useRadiuses )
			{
				IPoint pPoint = (IPoint)featureGeom;
				
				IPolygon pPolygon = null;
				
				if ( !pPoint.IsEmpty )
				{
					if ( m_distanceUnits != esriUnits.esriDecimalDegrees )
					{
						pPolygon = Utilities.CreateCircle( pPoint, m_radius * m_dRatio );
					}
					else
					{
						pPolygon = Utilities.CreateAngularUnitsCircle( pPoint, m_radius );
					}
				}
				else
				{
					pPolygon = new PolygonClass();
				}

				// m_pSpatialRef is set by GetOutputFields, so the output schema must be built
				// before any geometry is converted.
				pPolygon.Project( m_pSpatialRef );
				retVal = pPolygon;
			}
			else
			{
				ITopologicalOperator topologicalOperator = null;
				
				// values to be calculated should come from the unsimplified initial data
				featureGeom = (IGeometry)((IClone)featureGeom).Clone();
				if ( !featureGeom.IsEmpty )
				{
					topologicalOperator = (ITopologicalOperator)featureGeom;
				}
				else
				{
					topologicalOperator = new PolygonClass();
				}
				
				topologicalOperator.Simplify(); 
				
				retVal = (IGeometry)topologicalOperator;
			}

			return retVal;
		}	//	GetFindSimilarGeometry

		/// <summary>
		/// Rebuilds m_selectedFields from whichever variable table the current mode uses. Rows
		/// whose layer text equals the input layer become attribute variables; all other rows,
		/// including "*", online and analysis layers, become demographic variables. The row's
		/// category column is rewritten to match.
		/// </summary>
		private void ReFillSelectedFieldsObject()
		{
		    string targetLayerName = m_paramsSupport.GetGPValueAsText( "InputFeatureLayer" );
		    m_paramsSupport.GetGPValueAsText( "BDSFeatureClass" );

			IGPValueTable pValueTable = null;
		    if ( m_useOrdinaryFS )
                pValueTable = m_paramsSupport.UnpackGPValue( "UseOrdinaryFSVals" ) as IGPValueTable;
			else
				pValueTable = m_paramsSupport.UnpackGPValue( "PCAFields" ) as IGPValueTable;

			//	refresh sorted list with values
			m_selectedFields.Clear();

			// The category column is 2 in the PCA table and 3 in the conventional table.
			int analysisPowerColumn = 2;
			if ( m_useOrdinaryFS )
				analysisPowerColumn = 3;

			IBDSReader reader = null;
			if ( m_demoFC != null )
			{
				reader = Utilities.GetBDSReader( m_demoFC );
			}

			for ( int i = 0; i < pValueTable.RecordCount; i++ )
			{
				IGPValue pLayerVariableCategory = null;
				pLayerVariableCategory = pValueTable.GetValue( i, analysisPowerColumn );
				string pLayer = pValueTable.GetValue( i, 0 ).GetAsText();
				FSFields element = new FSFields();
				if ( pLayer == targetLayerName )
				{
					element.LayerType = enumLayerType.DataLayer;
					element.IsDemoField = false;
					pLayerVariableCategory.SetAsText(element.LayerTypeToString());
				}
				else
				{
					element.LayerType = enumLayerType.DemoLayer;
					element.IsDemoField = true;
					pLayerVariableCategory.SetAsText(element.LayerTypeToString());
				}
				pValueTable.SetValue(i, analysisPowerColumn, pLayerVariableCategory);

				element.Name = pValueTable.GetValue( i, 1 ).GetAsText();
				// Rows without a variable are skipped, but only after their category has been
				// written back.
				if (element.Name == "")
					continue;

				element.Category = pValueTable.GetValue( i, 0 ).GetAsText();
				if ( element.LayerType == enumLayerType.DataLayer )
				{
					// Attribute variables are resolved to an index in the input class, and the
					// field alias is kept when the field is found.
					if (m_inputLayer == null || m_inputLayer.FeatureClass == null)
						continue;
					element.IsDemoField = false;
					element.FieldOrSumIndex = m_inputLayer.FeatureClass.FindField( element.Name );
					if ( element.FieldOrSumIndex != -1 )
					{
						IField tmpField = m_inputLayer.FeatureClass.Fields.get_Field( element.FieldOrSumIndex );
						element.Alias = tmpField.AliasName;
					}
				}
				else
				{
					if ( m_demoFC != null )
					{
						element.IsDemoField = true;
						element.FieldOrSumIndex = m_demoFC.FindField( element.Name );
                        if (element.FieldOrSumIndex == -1)
                        {
                            int sumFieldIndex = reader == null ? -1 : ((IBDSSummarizations)reader.Summarizations).FindSummarization(element.Name);
                            if (sumFieldIndex >= 0)
                            {
                                // A variable that is a summarization, not a physical field, is
                                // marked with index -2 and takes the summarization's alias.
                                element.FieldOrSumIndex = -2;
                                element.Alias = ((IBDSSummarization)((IBDSSummarizations)reader.Summarizations).GetSum(sumFieldIndex)).Alias;
                            }
                        }
                        else
                        {
                            IField tmpField = m_demoFC.Fields.get_Field( element.FieldOrSumIndex );
                            element.Alias = tmpField.AliasName;
                        }

					}
					else
                    {
					    IEnumerable<Variable> variables = GetVariables();
					    // Without an analysis layer, the variable is looked up by exact,
					    // case-sensitive name. A match replaces the element with one that carries
					    // the variable's alias and category.
					    var foundVariable = variables.FirstOrDefault(v => string.Compare(v.Name, element.Name) == 0);
					    if ( !string.IsNullOrEmpty(foundVariable.Name) && string.Compare(foundVariable.Name, element.Name) == 0)
					    {
                            element = new FSFields { Alias = foundVariable.Alias, 
                                Category = foundVariable.Category, 
                                DisplayName = foundVariable.Category, 
                                IsDemoField = true, Name = foundVariable.Name, LayerType = enumLayerType.DemoLayer };
					    }
					}
				}	

				if ( m_useOrdinaryFS )
				{
					// Conventional mode reads the percentage weight from column 2.
					element.Prc = ( pValueTable.GetValue( i, 2 ) as IGPDouble ).Value;
				}

				// Use Selected field rather then all available 
				if ( m_inputMasterSiteLayer != null && !element.IsDemoField )
				{
					// Attribute variables also need their column in the separate master layer:
					// first by the same name, then through the field map's right-hand field. When
					// neither is found the index stays -1.
					element.FieldIndexMasterSite = m_inputMasterSiteLayer.FeatureClass.FindField( element.Name );
					if ( element.FieldIndexMasterSite == -1 && m_findSimilarFieldsMap != null )
					{
						int idx = m_findSimilarFieldsMap.FindByLeftField( element.Name );
						if ( idx != -1 )
						{
							FieldsPair pair =  m_findSimilarFieldsMap[ idx ];
							element.FieldIndexMasterSite = m_inputMasterSiteLayer.FeatureClass.FindField( pair.RightField );
						}
					}
				}

				// Duplicate keys keep the first row, so a variable listed twice is scored once.
				if ( !m_selectedFields.Contains( element.GetKey() ) )
					m_selectedFields.Add( element.GetKey(), element ); //add variables to list
			}
		}	//	ReFillSelectFieldsObject

	    private IEnumerable<Variable> GetVariables()
	    {
            IEnumerable<Variable> variables = null;
	        // Online mode returns every summarization of the default country, with ID and alias,
	        // or an empty list without a country. Otherwise it returns the data collection
	        // variables.
	        if (m_useOnlineData)
	        {
	            CountryInfo countryInfo = Geoenrichment.DefaultCountryInfo;
	            if (countryInfo == null)
	                variables = Enumerable.Empty<Variable>();
	            else
	            {
	                variables = Geoenrichment.GetAllCountrySummarizations(countryInfo,
	                    new string[]{"id", "alias"}, false, true);
                }
	        }
	        else
            {
	            variables = DataCollectionHelper.GetVariables();
	        }
            return variables;
        }

		/// <summary>
		/// Returns non-system input fields not used as variables, in input field order;
		/// ExecuteFunction and GetDataValues rely on that order.
		/// </summary>
		private List<string> GetAdditionalFields()
		{
			List<string> retVal = new List<string>();

			Hashtable selectedFieldsHash = new Hashtable();
			ICollection selectedFields = m_selectedFields.Values;
			foreach ( FSFields tmpElement in selectedFields )
			{
				if (!selectedFieldsHash.Contains( tmpElement.Name ) )
					selectedFieldsHash.Add( tmpElement.Name, tmpElement );
			}

			IFields inputFields = m_inputLayer.FeatureClass.Fields;
			for ( int i = 0; i < inputFields.FieldCount; i++ )
			{
				IField tmpField = inputFields.get_Field( i );
				if ( DBUtilities.IsFieldNonSystem( tmpField ) && !selectedFieldsHash.Contains( tmpField.Name ) )
					retVal.Add( tmpField.Name );
			}

			return retVal;
		}	//	GetAdditionalFields

		/// <summary>
		/// With a separate master layer, removes attribute variables that the master layer has
		/// neither by name nor through the field map, so the master vector can be filled for every
		/// remaining row. Demographic variables are kept.
		/// </summary>
		private void ThinOutSelectedFields()
		{
			// include this step, only, if m_inputMasterSiteLayer != null
			if (m_inputMasterSiteLayer != null)
			{
				IFields msFields = m_inputMasterSiteLayer.FeatureClass.Fields;
				int numDeleted = 0;
				int selectedFieldsNum = m_selectedFields.Count;
				for (int i = 0; i < selectedFieldsNum; i++)
				{
					// RemoveAt shifts later entries down, so the read index is reduced by the
					// number already removed. With four entries and entry 1 removed, loop step 2
					// reads index 1.
					FSFields tmpElement = (FSFields)m_selectedFields.GetByIndex(i - numDeleted);
					bool toBeDeleted = false;
					// this shouldn't matter for demo calc fileds
					if (tmpElement.IsDemoField == false)
					{			
						int idx =  msFields.FindField(tmpElement.Name);
						if (idx == -1)
						{
							// try to look in the field map
							if (m_findSimilarFieldsMap != null)
							{
								int transFieldIdx = m_findSimilarFieldsMap.FindByLeftField(tmpElement.Name);
								if (transFieldIdx != -1)
								{
									FieldsPair fp = m_findSimilarFieldsMap[transFieldIdx];
									int idx2 = msFields.FindField(fp.RightField);
									if (idx2 == -1)
									{
										// there is no corresponding field in the master site layer, drop it!
										toBeDeleted = true;
									}
								}
								else
								{
									toBeDeleted = true;
								}
							}
							else
							{
								toBeDeleted = true;
							}
						}
					}

					if (toBeDeleted)
					{
						m_selectedFields.RemoveAt(i - numDeleted);
						numDeleted++;
					}
				}
			}
		}	// ThinOutSelectedFields

		/// <summary>
		/// Store reference to RandomAccessCursor in global variable rac
		/// </summary>
		/// <param name="oid"></param>
		/// <returns></returns>
		private IGeometry GetGeometry( int oid )
		{
			// The random-access cursor over the shape field is opened once and reused for every
			// lookup by OID during the run.
			if ( rac == null )
			{
				IRandomAccessTable rat = m_inputLayer.FeatureClass as IRandomAccessTable;
				rac = rat.GetRandomRows( m_inputLayer.FeatureClass.ShapeFieldName, true );
			}

			IFeature feature = rac.GetRow( oid ) as IFeature;

			// The shape is converted the same way as during data reading, so output rows get
			// circles or simplified polygons.
			return GetFindSimilarGeometry( feature.Shape );
		}	//	GetGeometry

		protected override void CleanUpFunction()
		{
			// Resets run state so the next execution starts with no selected variables, master
			// position -1 and no cached cursor.
			base.CleanUpFunction();

			m_inputLayer = null;
			m_useOrdinaryFS = false;
			m_selectedFields.Clear();
			m_userBound = 1;
			m_useRadiuses = false;
			m_distanceUnits = esriUnits.esriMiles;
			m_radius = 0;
			m_masterID = 0;
			m_pSpatialRef = null;
			m_outFeatureLayer  = null;
			m_dRatio = 1;
			m_outFeatureBuffer = null;
			m_outFeatureCursor = null;
			m_demoFC = null;
			m_demoCalcDS = null;
			m_masterSitePrev = null;
			m_masterPosition = -1;

			if ( rac != null )
			{
				if (Marshal.IsComObject(rac)) Marshal.ReleaseComObject(rac);
				rac = null;
			}
		}	//	CleanUpFunctions

		/// <summary>
		/// Create output feature layer based on feature class
		/// </summary>
		/// <param name="outFeatureClass"></param>
		/// <returns></returns>
		private IFeatureLayer CreateOutputFeatureLayer( IFeatureClass outFeatureClass )
		{
			IFeatureLayer outFCLayer = new FeatureLayerClass();
			outFCLayer.FeatureClass = outFeatureClass;

			// The insert cursor is opened with buffering, which is why ExecuteFunction must call
			// Flush after the last insert.
			m_outFeatureCursor = outFeatureClass.Insert( true );
			m_outFeatureBuffer = outFeatureClass.CreateFeatureBuffer();

			return outFCLayer;
		}	//	CreateOutputFeatureLayer

		/// <summary>
		/// Builds the output schema in this order: a polygon shape field (points are written as
		/// circles), the selected variables in m_selectedFields order, RANK, TOTAL in conventional
		/// mode, and then copied fields up to the workspace's field limit.
		/// </summary>
		protected override IFields GetOutputFields()
		{
			IFieldsEdit pFields = (IFieldsEdit)new FieldsClass();

			// Without an input layer or input class, an empty field set is returned.
			if ( m_inputLayer == null || m_selectedFields == null )
				return pFields;

			IFeatureClass pInFc = m_inputLayer.FeatureClass;

			if ( pInFc == null )
				return pFields;

			int shapeFieldIdx = pInFc.FindField( pInFc.ShapeFieldName );
			IField pInShapeField = pInFc.Fields.get_Field( shapeFieldIdx );
			// Captures the input spatial reference for both the output geometry definition and the
			// later projection of circles.
			m_pSpatialRef = pInShapeField.GeometryDef.SpatialReference;

			IFieldEdit pFld = null;
			IGeometryDefEdit pPolyGD = new GeometryDefClass();
			pPolyGD.GeometryType = esriGeometryType.esriGeometryPolygon;
			pPolyGD.GridCount = 1;
			pPolyGD.set_GridSize ( 0, 10 );
			pPolyGD.AvgNumPoints = 2;
			pPolyGD.HasM = false;
			pPolyGD.HasZ = false;
			pPolyGD.SpatialReference = m_pSpatialRef;

			pFld = new FieldClass ();
			pFld.Name					 = pInFc.ShapeFieldName;
			pFld.AliasName				 = "geometry";
			pFld.Type					 = esriFieldType.esriFieldTypeGeometry;
			pFld.GeometryDef			 = (IGeometryDef)pPolyGD;

			pFields.AddField( (IField)pFld );

			BDSLib.IBDSReader demoCalcReader = null;
			if ( m_demoFC != null )
			{
				demoCalcReader = Utilities.GetBDSReader( m_demoFC );
			}

			IField pTmpField = null;
			for ( int j = 0; j < m_selectedFields.Count; j ++ )
			{
				
				FSFields tmpElement = (FSFields)m_selectedFields.GetByIndex( j );
				if ( !tmpElement.IsDemoField )
				{
					// Attribute variables copy the input field's definition, made editable so
					// values can be written.
					pTmpField = pInFc.Fields.get_Field( pInFc.Fields.FindField( tmpElement.Name ) );
					pFld = ((ESRI.ArcGIS.esriSystem.IClone) pTmpField).Clone() as IFieldEdit ;
					pFld.Editable = true;
					pFields.AddField( (IField)pFld );
				}
				else
				{
					if ( m_demoFC != null )
					{
						int demoCalcFieldIndex = m_demoFC.Fields.FindField( tmpElement.Name );
						if ( demoCalcFieldIndex >= 0 )
						{
							pTmpField = m_demoFC.Fields.get_Field( demoCalcFieldIndex );
							pFld = ((ESRI.ArcGIS.esriSystem.IClone) pTmpField).Clone() as IFieldEdit ;
							pFld.Editable = true;
							pFields.AddField( (IField)pFld );
						}
						else
						{
							// A demographic variable that is not a field of the analysis layer
							// gets a Double field named after its matching summarization; with no
							// match, no output field is added.
							int selectionIdx = demoCalcReader == null ? -1 : ((IBDSSummarizations)demoCalcReader.Summarizations).
								FindSummarization( tmpElement.Name );
							if ( selectionIdx >= 0 )
							{
								pFld = new FieldClass();
								pFld.Name = ((IBDSSummarization)((IBDSSummarizations)demoCalcReader.Summarizations).GetSum( selectionIdx )).Name;
								pFld.Type = esriFieldType.esriFieldTypeDouble;
								pFld.Editable = true;
								pFields.AddField( (IField)pFld );
							}
						}
					}
					else
					{
						// Without an analysis layer, each demographic variable becomes a Double
						// field with the variable's name.
						pFld = new FieldClass();
						pFld.Name = tmpElement.Name;
						pFld.Type = esriFieldType.esriFieldTypeDouble;
						pFld.Editable = true;
						pFields.AddField( (IField)pFld );
					}
				}
			}

			pFld = new FieldClass ();
			pFld.Name					 = "RANK";
			pFld.Type					 = esriFieldType.esriFieldTypeInteger;
			pFld.AliasName				 = "Rank Field";
			pFld.IsNullable				 = true;
			pFld.Editable				 = true;
			pFld.Length					 = 15;
			pFld.Precision				 = 10;
			pFld.Scale					 = 0;
			pFields.AddField( (IField)pFld );

			if ( m_useOrdinaryFS )
			{
				pFld = new FieldClass ();
				pFld.Name					 = "TOTAL";
				pFld.Type					 = esriFieldType.esriFieldTypeInteger;
				pFld.AliasName				 = "Total Field";
				pFld.IsNullable				 = true;
				pFld.Editable				 = true;
				pFld.Length					 = 15;
				pFld.Precision				 = 10;
				pFld.Scale					 = 0;
				pFields.AddField( (IField)pFld );
			}

			// The limit is 255 fields, or 1023 for personal and file geodatabases.
			int fieldsLimit = 255;
			if ( m_wsType == DBUtilities.WorkspaceType.PersonalGDB || m_wsType == DBUtilities.WorkspaceType.FileGDB )
			{
				fieldsLimit = 1023;
			}
		
			IFields pInFields = pInFc.Fields;
			ArrayList fieldsToBeDeleted = new ArrayList();
			foreach ( string tmp in m_fieldsToCopy )
			{
				int i = pInFields.FindField( tmp );
				// The limit counts every field added so far. For example, shape, three variables
				// and RANK use 5 fields, leaving 250 for copied fields under a 255 limit.
				if ( i != -1 && pFields.FieldCount < fieldsLimit )
				{
					pTmpField = pInFields.get_Field( i );
					pFld = ((ESRI.ArcGIS.esriSystem.IClone) pTmpField).Clone() as IFieldEdit ;
					pFld.Editable = true;
					pFields.AddField( (IField)pFld );
				}
				else
				{
					fieldsToBeDeleted.Add( tmp );
				}
			}
			// Names that could not be added are removed from m_fieldsToCopy, so later value arrays
			// only hold fields that exist in the output.
			foreach ( string tmp in fieldsToBeDeleted )
			{
				m_fieldsToCopy.Remove( tmp );
			}

			return pFields;
		}	//	GetOutputFields

		private void CreateSymbolsFS( IGeoFeatureLayer gfLayer, int index, int featCount )
		{
			Logger.Trace( string.Format( "Entering CreateSymbolsFS, index: {0}, featCount: {1}", 
				index, featCount ), "dalraRa.GPFunctions.GPFindSimilar", System.Diagnostics.TraceLevel.Verbose );
			// The renderer classifies on the given field index, which is RANK, with the given
			// number of classes; that field also becomes the layer's display field.
			IFeatureRenderer render = RendererUtilities.GetFindSimilarRenderer( gfLayer, index, featCount );
			Logger.Trace( "After GetFindSimilarRenderer", "dalraRa.GPFunctions.GPFindSimilar", System.Diagnostics.TraceLevel.Verbose );
			gfLayer.Renderer = render;
			gfLayer.DisplayField = gfLayer.FeatureClass.Fields.get_Field( index ).Name;
			gfLayer.RendererPropertyPageClassID = RendererUtilities.s_uniqueValuePropertyPageClassUID;
		}	//	CreateSymbolsFS
		#endregion

		#region Utility functions

		/// <summary>
		/// Validate function
		/// </summary>
		/// <param name="gpValue">Gp value to check</param>
		/// <param name="validTypes">accepted esriGeometryType values</param>
		/// <returns></returns>
		public IFeatureLayer ValidateInputBDSLayer(IGPValue gpValue, esriGeometryType[] validTypes)
		{
			// Returns the layer only when the value is set, resolves to a feature layer with a
			// feature class, and has one of the accepted shape types. Every other case returns
			// null.
			if(gpValue == null)
				return null;

			// no layer was selected
			if ( Utilities.UnwrapGPValue( gpValue ).IsEmpty() )
			{
				return null;
			}

			IFeatureLayer featureLayer = DBUtilities.GetFeatureLayer( Utilities.UnwrapGPValue( gpValue ) );

			if(featureLayer == null)
			{
				if(gpValue is IMdVariable)
					return null;	
				return null;
			}
			
			// check the existence of the featureclass
			if(featureLayer.FeatureClass == null)
			{
				return null;
			}

			// test the shape type of the feature 
			esriGeometryType type  = featureLayer.FeatureClass.ShapeType;
			bool shapeTypeOK = false;
			for(int i = 0; i < validTypes.Length; i++)
			{
				if( type == validTypes[i])
				{
					shapeTypeOK = true;
					break;
				}
			}
			if(!shapeTypeOK)
			{
				return null;
			}

			return featureLayer;
		}
		#endregion	//	Utility functions
	}
}
