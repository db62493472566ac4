/*
 * Builds a trade-area feature class by matching the unit IDs in an input table against one online
 * standard geography level, run as a geoprocessing tool. ParameterInfo declares the parameters.
 * Validate fills the list of level IDs for a signed-in account and turns dependent parameters on
 * or off. ExecuteFunction copies the parameter values into a CreateTAFromGeographyLevelsBuilder,
 * runs it, then attaches metadata to the resulting layer and saves it as a layer file. Dissolve
 * can be set only when a store ID field is chosen, and duplicate handling only when visible fields
 * are appended.
 */
#region

using System;
using System.Linq;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.Geoprocessing;
using System.Runtime.InteropServices;
using static dalraRa.GpFunctions.GPCreateTAFromSubgeography;
using dalraRa.Common;
using dalraRa.Common.GEClient;
using dalraRa.Common.ApplicationEnvironments;
using dalraRa.FunctionFactory;
using BAInterfaces;
using BABusinessObjects;
using BACommonInterfacesLib;
using System.IO;
using ESRI.ArcGIS.Geometry;
using static dalraRa.Common.MetadataValues;

#endregion

namespace dalraRa.GpFunctions
{
    #region Trade Area from Online Standard Geography Levels

    [ClassInterface(ClassInterfaceType.None)]
    [Guid("FA41C749-E6B5-4f26-B1CB-D7F719BF9E6C")]
    [ProgId("dalraRa.TradeArea.GPCreateTAFromOnlineStandardGeographyLevels")]
    public class GPCreateTAFromOnlineStandardGeographyLevels : BaseGPFunction, IGPFunctionParams
    {
        /// <summary>
        /// Parameter names read by ParameterInfo, Validate and ExecuteFunction, so a rename must
        /// stay the same in all three; USE_FIRST_FEATURE and SUMMARIZE_FIELDS are the two coded
        /// values of the duplicate-behavior parameter, and LONG_DESCR is passed through the field
        /// map to name the metadata description field.
        /// </summary>
        public static class Consts
        {
            public const string IN_GEOGRAPHY_UNITS_TABLE = "InputGeographyUnitsTable";
            public const string IN_ONLINE_STD_LAYER_ID = "OnlineStdLayerID";
            public const string IN_GEOGRAPHY_UNITS_ID_FIELD = "InputGeographyUnitsIdField";
            public const string ID_FIELD = "IDField";
            public const string LONG_DESCR = "TA_DESC";
			public const string IN_APPEND_VISIBLE_FIELDS = "InputAppendVisibleFields";
			public const string IN_HANDLE_DUPLICATE_BEHAVIOR = "InputHandleDuplicateBehavior";

			public const string USE_FIRST_FEATURE = "USE_FIRST_FEATURE";
			public const string SUMMARIZE_FIELDS = "SUMMARIZE_FIELDS";

			public const string IN_GEOGRAPHY_UNITS_STOREID_FIELD = "InputGeographyUnitsStoreIdField";

			public const string IN_DISSOLVE = "Dissolve";

        }


		public GPCreateTAFromOnlineStandardGeographyLevels()
		{
			m_name = "GPCreateTAFromOnlineStandardGeographyLevels";
			m_displayName = RMW.GetStr("IDS_CREATE_TRADE_AREA_FROM_ONLINE", this);
			m_category = "Trade Areas";
			m_description = RMW.GetStr("IDS_CREATE_TRADE_AREA_FROM_ONLINE", this);
			m_funcFactory = FunctionFactoryClass.Instance;
			m_metadataFile = "GPCreateTAFromOnlineStandardGeographyLevels_ba.xml";
			m_helpContext = 15090017;
		}

		public override IArray ParameterInfo
        {
            get
            {
                try
                {
                    // The list is cleared first so that each read of the property rebuilds the
                    // parameters instead of adding to those from the previous read.
                    m_paramsSupport.Clear();

                    m_paramsSupport.AddParameter(
                        m_paramsSupport.CreateInputStringParam(Consts.IN_ONLINE_STD_LAYER_ID, RMW.GetStr("IDS_ONLINE_LAYER", this), ""));

                    m_paramsSupport.AddParameter(
                        m_paramsSupport.CreateInputParam(Consts.IN_GEOGRAPHY_UNITS_TABLE, RMW.GetStr("IDS_TABLE_CONTAINING", this),
                        new GPTableViewTypeClass() as IGPDataType, ""));

                    m_paramsSupport.AddParameter(
                        m_paramsSupport.CreateInputFieldParam(
                        Consts.IN_GEOGRAPHY_UNITS_ID_FIELD, RMW.GetStr("IDS_ID_FIELD_IN", this), Consts.IN_GEOGRAPHY_UNITS_TABLE, null));


                    IGPParameterEdit param;

                    // The coded domain restricts duplicate handling to the two constants, with
                    // USE_FIRST_FEATURE as the default value.
                    IGPCodedValueDomain domain = new GPCodedValueDomainClass();
                    domain.AddStringCode(Consts.USE_FIRST_FEATURE, Consts.USE_FIRST_FEATURE);
                    domain.AddStringCode(Consts.SUMMARIZE_FIELDS, Consts.SUMMARIZE_FIELDS);
                    param = m_paramsSupport.CreateInputStringParam(Consts.IN_HANDLE_DUPLICATE_BEHAVIOR, RMW.GetStr("IDS_DUPLICATED_FEATURES", typeof(GPCreateTAFromGeographyLevels)), domain, Consts.USE_FIRST_FEATURE);
                    m_paramsSupport.AddParameter(param, new string[] { Consts.IN_APPEND_VISIBLE_FIELDS });

                    m_paramsSupport.AddParameter(
                        m_paramsSupport.CreateOutputFCParam("OutputFeatureClass", RMW.GetStr("IDS_OUTPUT_FEATURE", this)),
                        new string[] { Consts.IN_ONLINE_STD_LAYER_ID });

                    // Appending visible fields starts out true, which is also what enables the
                    // duplicate-behavior parameter in Validate.
                    param = m_paramsSupport.CreateInputBoolParam(Consts.IN_APPEND_VISIBLE_FIELDS, RMW.GetStr("IDS_APPEND_FIELDS_FROM", typeof(GPCreateTAFromGeographyLevels)), true);
                    m_paramsSupport.AddParameter(param);


                    param = m_paramsSupport.CreateInputFieldParam(Consts.IN_GEOGRAPHY_UNITS_STOREID_FIELD, RMW.GetStr("IDS_STOREID_FIELD_IN", typeof(GPCreateTAFromGeographyLevels)), Consts.IN_GEOGRAPHY_UNITS_TABLE, null);
                    // The store ID field is optional and draws its field list from the same input
                    // table as the unit ID field.
                    param.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(param);

                    param = m_paramsSupport.CreateInputBoolParam(Consts.IN_DISSOLVE, RMW.GetStr("IDS_DISSOLVE2", typeof(GPCreateTAFromGeographyLevels)), "TRUE", "FALSE", false);
                    // Dissolve starts disabled; Validate enables it only once a store ID field has
                    // a value.
                    param.Enabled = false;
                    m_paramsSupport.AddParameter(param);
                }
                catch (Exception e)
                {
                    // Any failure is shown in a dialog, and the parameters added before it are
                    // still returned below.
                    MsgUtilities.ShowErrorDlg(e);
                }

                return m_paramsSupport.Parameters;
            }
        }

        /// <summary>
        /// Always reports DeterminedAsAResultOfFunctionExecution, and the setter discards whatever
        /// is assigned.
        /// </summary>
        public PointsSelectionMethodEnum PointsSelectionMethod
        { 
            get { return PointsSelectionMethodEnum.DeterminedAsAResultOfFunctionExecution; }
            set { }
        }

        public override IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            base.Validate(paramvalues, updateValues, envMgr);

            // Read available layer ids
			if (AGOUtilities.SignedInWithOrganizationalLevel2Account)
			{
                try
                {
                    // Each usable level contributes its Id as both code name and value, so the
                    // layer ID list is filled only for an organizational level 2 sign-in.
                    IGPCodedValueDomain domain = new GPCodedValueDomainClass();

                    foreach (Geoenrichment.GeoLevelDescription descr
                            in Geoenrichment.GetUsableLevels(out _, null, null))
                    {
                        domain.AddStringCode(descr.Id, descr.Id);
                    }

                    m_paramsSupport.SetDomain(Consts.IN_ONLINE_STD_LAYER_ID, (IGPDomain)domain);
                }
                catch (BAUserInfoException e)
                {
                    // Only BAUserInfoException is caught; it marks the layer ID parameter bad with
                    // the exception's message and ID, and other exceptions leave Validate.
                    m_paramsSupport.SetBadParameterText(Consts.IN_ONLINE_STD_LAYER_ID, e.Message, e.ID);
                }
			}

            // validate required parameters
            bool paramsError = false;
            bool paramsWarning = false;

            // The table is checked when it has not yet been validated, or on every pass where
            // updateValues is false.
            if (!m_paramsSupport.Name2Parameter(Consts.IN_GEOGRAPHY_UNITS_TABLE).HasBeenValidated || !updateValues)
                m_paramsSupport.TestRequiredParameter(Consts.IN_GEOGRAPHY_UNITS_TABLE, ref paramsError);


            // Validate fields:
            if (!m_paramsSupport.IsParameterBad(Consts.IN_GEOGRAPHY_UNITS_TABLE))
            {
                // The ID field is tested against the table only when the table itself is not bad,
                // because the table's DE table is needed for the test.
                if (!m_paramsSupport.Name2Parameter(Consts.IN_GEOGRAPHY_UNITS_ID_FIELD).HasBeenValidated || !updateValues)
                {
                    var gpVal   = m_paramsSupport.UnpackGPValue(Consts.IN_GEOGRAPHY_UNITS_TABLE);
                    var detable = m_paramsSupport.GetDETable(gpVal);

                    m_paramsSupport.TestFieldParameter(Consts.IN_GEOGRAPHY_UNITS_ID_FIELD, ref paramsError, detable, paramsWarning);
                }
            }


            // The store ID field is optional, so it is tested only when it has a value and the
            // table is not bad.
            if (!m_paramsSupport.IsParameterBad(Consts.IN_GEOGRAPHY_UNITS_TABLE) &&
                !string.IsNullOrEmpty(m_paramsSupport.GetStringValue(Consts.IN_GEOGRAPHY_UNITS_STOREID_FIELD)))
            {
                if (!m_paramsSupport.Name2Parameter(Consts.IN_GEOGRAPHY_UNITS_STOREID_FIELD).HasBeenValidated || !updateValues)
                {
                    var gpVal   = m_paramsSupport.UnpackGPValue(Consts.IN_GEOGRAPHY_UNITS_TABLE);
                    var detable = m_paramsSupport.GetDETable(gpVal);

                    m_paramsSupport.TestFieldParameter(Consts.IN_GEOGRAPHY_UNITS_STOREID_FIELD, ref paramsError, detable, paramsWarning);
                }
            }


            // Dissolve follows the store ID field: empty disables it, any value enables it.
            if (string.IsNullOrEmpty(m_paramsSupport.GetStringValue(Consts.IN_GEOGRAPHY_UNITS_STOREID_FIELD)))
            {
                m_paramsSupport.EnableParameter(Consts.IN_DISSOLVE, false);
            }
            else
            {
                m_paramsSupport.EnableParameter(Consts.IN_DISSOLVE, true);
            }


			bool b = m_paramsSupport.GetBoolValue(Consts.IN_APPEND_VISIBLE_FIELDS);
			// Duplicate handling is enabled only when fields are appended, and only then is its
			// value tested with USE_FIRST_FEATURE as the default.
			m_paramsSupport.EnableParameter(Consts.IN_HANDLE_DUPLICATE_BEHAVIOR, b);
			if (b)
			{
				m_paramsSupport.TestStringParam(Consts.IN_HANDLE_DUPLICATE_BEHAVIOR, Consts.USE_FIRST_FEATURE);
			}

            // Validate output parameter
            if (!m_paramsSupport.Name2Parameter("OutputFeatureClass").HasBeenValidated)
            {
                if (updateValues)
                {
                    // The default output path is generated from the chosen layer ID, only on an
                    // updating pass for an output not yet validated.
                    m_paramsSupport.GenerateDefaultOutputPath(Consts.IN_ONLINE_STD_LAYER_ID, "OutputFeatureClass", "");
                    m_paramsSupport.PopulateOutputDataElement(null, "OutputFeatureClass");
                }
            }

            // test for errors in the output parameter
            m_paramsSupport.TestOutputDataElementParameter("OutputFeatureClass", ref paramsError);

            return m_paramsSupport.ParamMessages;
        }


        /// <summary>
        /// Searches the simple properties of the dataset's "Online" task under "BaoStdLevelIds" for
        /// a value equal to the online ID and returns that property's name. For example, a property
        /// named "X" with value "Y" makes GetLocalLevelID("Y") return "X". With no dataset
        /// available, or no match, the online ID is returned unchanged.
        /// </summary>
        private string GetLocalLevelID(string onlineLevelID)
        {
            string localID = "";
			
			if (DatasetUtilities.IsDatasetAvailable)
            {
                IDSSimpleProperties props = DatasetUtilities.CurrentDataset.Tasks.FindTaskByID("Online")
                    .ComplexProperties.GetPropertyByName("BaoStdLevelIds").SimpleProperties;

                for (int i = 0; i < props.Count; i++)
                {
                    if (props.get_PropertyValue(i) == onlineLevelID)
                    {
                        localID = props.get_PropertyName(i);
                        break;
                    }
                }
            }


            if (string.IsNullOrEmpty(localID))
                localID = onlineLevelID;

			return localID;
        }


        /// <summary>
        /// Creates a string field named "IDField" with length 255, the same name that
        /// ExecuteFunction records as the ID field in the metadata.
        /// </summary>
        public static IField CreateIDField()
        {
            IField f = new FieldClass();
            ((IFieldEdit)f).Type = esriFieldType.esriFieldTypeString;
            ((IFieldEdit)f).Name = "IDField";
            ((IFieldEdit)f).Length = 255;
            return f;
        }

        protected override void ExecuteFunction(IGPMessages messages)
        {
            #region Setup function parameters

            IGPValue outputGPValue = m_paramsSupport.UnpackGPValue("OutputFeatureClass"); // OutputFeatureClass parameter value

            // Splits the output value into the workspace type, workspace path, feature class name
            // and layer path fields, which are used to create the workspace and later to save the
            // layer file.
            GPFunctionUtilities.ParseOutputDEFeatureClass(
                outputGPValue,
                ref m_wsType, ref m_workspacePath, ref m_FCName, ref m_layerPath);

            IWorkspace analysisWS = CreateWorkspace(m_workspacePath, m_wsType);

            CreateTAFromGeographyLevelsBuilder builder = new CreateTAFromGeographyLevelsBuilder();

            builder.AnalysisFCName = m_FCName;
            builder.AnalysisWS = analysisWS;

            builder.AppendFields2ResultFC = m_paramsSupport.GetBoolValue(Consts.IN_APPEND_VISIBLE_FIELDS);

            builder.Dissolve = m_paramsSupport.GetBoolValue(Consts.IN_DISSOLVE);

            var olLayerID    = m_paramsSupport.GetStringValue(Consts.IN_ONLINE_STD_LAYER_ID);
            builder.DSLayerID = olLayerID;
            // Features for the chosen level come from an OnlineFeaturesCollection built from the
            // same layer ID stored in DSLayerID.
            builder.FeaturesProvider = new OnlineFeaturesCollection(olLayerID);

            builder.InGeographyUnitsIdFieldName = m_paramsSupport.GetStringValue(Consts.IN_GEOGRAPHY_UNITS_ID_FIELD);
            builder.InGeographyUnitsStoreIdField = m_paramsSupport.GetField(Consts.IN_GEOGRAPHY_UNITS_STOREID_FIELD);
            builder.InGeographyUnitsTable = m_paramsSupport.DecodeTable(Consts.IN_GEOGRAPHY_UNITS_TABLE);

            builder.m_trackCancel = m_trackCancel;
            builder.MessageManager = MessageManager;

            // The output spatial reference is the default one for the current dataset.
            builder.OutputSpatialReference = SRUtilities.CreateDefaultSR(DatasetUtilities.CurrentDataset);
            // SummarizeFields is true only when the value exactly equals SUMMARIZE_FIELDS, so
            // USE_FIRST_FEATURE and an empty value both give false.
            builder.SummarizeFields = (m_paramsSupport.GetStringValue(Consts.IN_HANDLE_DUPLICATE_BEHAVIOR) == Consts.SUMMARIZE_FIELDS);

            #endregion


            // All builder properties must be set before this call; AnalysisFL and
            // StdGeoLevelsMetadata are read from the builder after it returns.
            builder.ExecuteFunction(messages);


            #region prepare metadata

            ESRI.ArcGIS.Carto.IFeatureLayer outLayer = builder.AnalysisFL;


            m_metaValues.IDField    = "IDField";
            m_metaValues.AreaIDField = "IDField";

            m_metaValues.FeatureLayer = outLayer;


            // The description field name goes through the field map because the output field name
            // can differ from TA_DESC.
            m_metaValues.LongDescriptionFieldName = m_fieldMap.OrigName2FixedName(Consts.LONG_DESCR);


            // Standard geography metadata is attached only when not dissolving; the online dataset
            // ID comes from the default country and dataset, and the country is discarded.
            if (!builder.Dissolve)
            {
                StdGeoLevelsMd md = builder.StdGeoLevelsMetadata;

                string _;
                Geoenrichment.DefaultCountryAndDataset(out _, out string dataset);

                md.OnlineDatasetID = dataset;
                md.OnlineHierarchy = Geoenrichment.GetCountryHierarchy;
                m_metaValues.StdGeoLevelMetadata = md;
            }

            // The layer is named after the folder that holds the layer file: for
            // "C:\a\TA1\layer.lyr", GetDirectoryName gives "C:\a\TA1" and GetFileName of that
            // gives "TA1".
            outLayer.Name = Path.GetFileName(Path.GetDirectoryName(m_layerPath));

            #endregion


            // A failed save throws BAGPException 80007.
            if (!DBUtilities.SaveLayerFile(outLayer, m_layerPath))
                throw new BAGPException(80007);
        }
    }

    #endregion
}
