/*
 * A geoprocessing tool that searches business records by text, limits them with a chosen location
 * filter, and writes the matches to an output feature class. The ParameterInfo getter builds the
 * parameter list and records each parameter's position in a ParamInfo. Validate loads the business
 * metadata into m_ablInfo when the data folder changes, rebuilds the cascading three-level domains
 * of the geographic locations table, and enables or disables the location inputs that the chosen
 * location type uses. ExecuteFunction reads m_ablInfo to start the search engine, so it relies on
 * Validate having loaded it. It then builds the location filter through GetLocationFilter, runs
 * the search and writes the result features.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

using dalraRa.Common;
using dalraRa.FunctionFactory;

using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesFile;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;

namespace dalraRa.GpFunctions
{
    /// <summary>
    /// The Guid and ProgId attributes give the class a fixed COM identity, so the geoprocessing
    /// framework can create it by that identity.
    /// </summary>
    [Guid("A043CC1E-4547-4EAE-80E2-FC9A64BD3261")]
    [ProgId("dalraRa.CustomerStoreSetup.GPBusinessSearch")]
    public class GPBusinessSearch : BaseGPFunction
    {
        /// <summary>
        /// Each ParamInfo pairs a parameter with its index in the parameter list. AddParameter
        /// creates it, and RearrangeParameters refreshes the index after the list is reordered.
        /// </summary>
        public ParamInfo BusDataDirParam;
        public ParamInfo SearchStringParam;
        public ParamInfo MatchExactlyParam;
        public ParamInfo SeachInCompanyNamesOnlyParam;
        public ParamInfo FeaturesLimitParam;

        public ParamInfo LocationTypeParam;

        public ParamInfo PolygonalLayerParam;
        public ParamInfo UseSelectedPolygonsParam;

        public ParamInfo GeoLevelsParam;

        /// <summary>
        /// Holds every ParamInfo created during the current ParameterInfo build, so that
        /// RearrangeParameters can refresh all of their indices. It is cleared at the start of each
        /// build, so repeated reads of ParameterInfo do not pile up stale entries.
        /// </summary>
        private List<ParamInfo> m_addedParams = new List<ParamInfo>();

        /// <summary>
        /// Business metadata loaded in Validate. It stays null until a metadata file is loaded.
        /// Validate compares it by reference with its previous value to detect a reload.
        /// </summary>
        public ABLInfo m_ablInfo;

        /// <summary>
        /// Coded-value domain for the level-1 column, holding the none entry followed by every
        /// level-1 value from m_ablInfo. It is built on first use and then reused on later
        /// validations.
        /// </summary>
        private IGPCodedValueDomain m_cvDomainOfGL1Column;
        /// <summary>
        /// The gl1 and gl2 text each table row had at the last validation, indexed by row number. A
        /// row whose current text differs from this is treated as changed. The list only ever
        /// grows.
        /// </summary>
        private List<GL2Info> m_gl1AndGL2OfRows = new List<GL2Info>();
        /// <summary>
        /// Level-2 domains keyed by the level-1 text they were built for. Rows that share a gl1
        /// value share one domain object.
        /// </summary>
        private Dictionary<string, IGPCodedValueDomain> m_cachedDomainsForGL2 = new Dictionary<string, IGPCodedValueDomain>();
        /// <summary>
        /// Level-3 domains keyed by gl1 and gl2 joined with an underscore, for example gl1 "A" and
        /// gl2 "B" give the key "A_B".
        /// </summary>
        private Dictionary<string, IGPCodedValueDomain> m_cachedDomainsForGL3 = new Dictionary<string, IGPCodedValueDomain>();
        /// <summary>
        /// Table row count seen by the previous domain update. It is used to force a domain rebuild
        /// when rows were added.
        /// </summary>
        private int m_prevRowCountInGLParams;

        /// <summary>
        /// Localized labels for the five location choices. The same strings fill the LocationType
        /// domain and are compared against the parameter text in Validate and GetLocationFilter, so
        /// matching depends on the labels being identical in both places.
        /// </summary>
        private struct LocationTypes
        {
            public static string CurrentExtent = "IDS_FILTER_MAPEXTENT".GetStr(typeof(GPBusinessSearch));
            public static string CurrentAnalysisExtent = "IDS_FILTER_ANALYSISEXTENT".GetStr(typeof(GPBusinessSearch));
            public static string PolygonalLayer = "IDS_BS_GP_LOCATION_TYPE_POLYGONAL_LAYER".GetStr(typeof(GPBusinessSearch));
            public static string GeoLevels = "IDS_BS_GP_LOCATION_TYPE_GEO_LOCATIONS".GetStr(typeof(GPBusinessSearch));
            public static string WholeCountry = "IDS_WHOLE_COUNTRY_FILTER_TITLE".GetStr(typeof(GPBusinessSearch));
            
            /// <summary>
            /// Static fields initialize in text order, so AllTypes must stay below the five labels
            /// or it would capture nulls. Its order is also the order in which the choices appear
            /// in the domain.
            /// </summary>
            public static string[] AllTypes = new string[] { CurrentExtent, CurrentAnalysisExtent, PolygonalLayer, GeoLevels, WholeCountry };
        }

        /// <summary>
        /// Sets the tool's internal name, display name, category, description, function factory,
        /// metadata file and help context, which the base class exposes to the framework.
        /// </summary>
        public GPBusinessSearch()
            : base()
        {
            m_name = "BusinessSearch";
            m_displayName = "IDS_GP_BUSINESS_SEARCH_DISPLAY_NAME".GetStr(this);
            m_category = "Business Search";
            m_description = "IDS_GP_BUSINESS_SEARCH_DESCRIPTION".GetStr(this);
            m_funcFactory = FunctionFactoryClass.Instance;
            m_metadataFile = "BusinessSearch_ba.xml";
            m_helpContext = 15070006;
        }

        //-----------------------------
        public override IArray ParameterInfo
        {
            // Rebuilds the whole parameter list on every read: the support object and
            // m_addedParams are cleared, then the parameters are added in a fixed order. If
            // anything throws, the error is shown in a dialog and the parameters added so far are
            // returned.
            get
            {
                try
                {
                    m_paramsSupport.Clear();
                    m_addedParams.Clear();

                    // The search string is optional and defaults to an empty string.
                    SearchStringParam = AddParameter(
                        m_paramsSupport.CreateInputStringParam("SearchString", "IDS_BS_GP_SEARCH_STRING".GetStr(this), ""),
                        Optional.Yes);

                    MatchExactlyParam = AddParameter(
                        m_paramsSupport.CreateInputBoolParam("MatchExactly", "IDS_BS_GP_MATCH_EXACTLY".GetStr(this), false),
                        Optional.No);

                    SeachInCompanyNamesOnlyParam = AddParameter(
                        m_paramsSupport.CreateInputBoolParam("SeachInCompanyNamesOnly", "IDS_BS_GP_SEARCH_IN_COMPANY_NAMES_ONLY".GetStr(this), false),
                        Optional.No);

                    FeaturesLimitParam = AddParameter(
                        m_paramsSupport.CreateInputNumericParam("FeaturesLimit", "IDS_BS_GP_FEATURES_LIMIT".GetStr(this), "1000000", -1),
                        Optional.No);

                    // LocationType defaults to the current map extent and is restricted by a
                    // coded-value domain to the five LocationTypes labels.
                    LocationTypeParam = AddParameter(
                        m_paramsSupport.CreateInputStringParam("LocationType", "IDS_BS_GP_LOCATION_TYPE".GetStr(this), LocationTypes.CurrentExtent),
                        Optional.No, CreateCodedValueDomain(LocationTypes.AllTypes));

                    PolygonalLayerParam = AddParameter(CreateParamForPolygonalLayerAsLocation("PolygonalLayer", "IDS_BS_GP_POLYGONAL_LAYER".GetStr(this)), Optional.Yes);

                    UseSelectedPolygonsParam = AddParameter(m_paramsSupport.CreateInputBoolParam("UseSelectedPolygons", "IDS_BS_GP_USE_SELECTED_POLYGONAL_FEATURES".GetStr(this), false), Optional.No);

                    // Passing Optional.No here does not make this parameter required. AddParameter
                    // only ever sets the optional type, and CreateParamForGeographicLocations has
                    // already marked this parameter optional.
                    GeoLevelsParam = AddParameter(CreateParamForGeographicLocations("GeographicLocations", "IDS_BS_GP_GEO_LOCATIONS".GetStr(this)), Optional.No);

                    // The business data folder is optional. When it is left empty, Validate loads
                    // metadata with a null path instead of looking for busmetadata.xml.
                    BusDataDirParam = AddParameter(m_paramsSupport.CreateInputParam(
                        "BusDataDir",
                        "IDS_BS_GP_BUSINESS_DATA_DIR".GetStr(this),
                        (IGPDataType)new DEFolderTypeClass(),
                        ""),
                        Optional.Yes);

                    // output param has to be added last
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateOutputFCParam("OutputFeatureClass", "IDS_GPPARAMOUTPUTFC".GetStr(this)));

                    // we need this to the order of parameters be correct because of ANALYSIS INTERNAL PARAMETER issue in AO when
                    // I tested it. In other method to make it work one should remember order of params for every parameter he adds.
                    // That was hard to do. It could information to memory because order of some params was fixed but the order of
                    // some others could depend on if opening input table failed.
                    this.RearrangeParameters();
                }
                catch (Exception excp)
                {
                    dalraRa.Common.MsgUtilities.ShowErrorDlg(excp);
                }
                return m_paramsSupport.Parameters;
            }
        }

        /// <summary>
        /// AddParameter records each index at the moment the parameter is added. After the support
        /// object reorders the list, every recorded index is looked up again by parameter name so
        /// that it points to the new position.
        /// </summary>
        private void RearrangeParameters()
        {
            m_paramsSupport.RearrangeParameters();
            foreach (var info in m_addedParams)
            {
                info.Index = m_paramsSupport.Name2Index(info.Name);
            }
        }

        /// <summary>
        /// Input feature layer parameter whose domain accepts only polygon or envelope geometry.
        /// </summary>
        private IGPParameterEdit CreateParamForPolygonalLayerAsLocation(string name, string title)
        {
            IGPParameterEdit param = m_paramsSupport.CreateInputFLParam(name, title);
            IGPFeatureClassDomain dom = (IGPFeatureClassDomain)new GPFeatureClassDomainClass();
            dom.AddType(esriGeometryType.esriGeometryPolygon);
            dom.AddType(esriGeometryType.esriGeometryEnvelope);
            param.Domain = (IGPDomain)dom;
            return param;
        }

        /// <summary>
        /// Builds an optional value-table parameter with three string columns, for geographic
        /// levels 1, 2 and 3, with widths 100, 300 and 200. The same three data types are added to
        /// the initial value, so the value's columns match the parameter type.
        /// </summary>
        private IGPParameterEdit CreateParamForGeographicLocations(string name, string title)
        {
            IGPValueTableType dataType = new GPValueTableTypeClass();
            IGPParameterEdit param = m_paramsSupport.CreateInputParam(name, title, (IGPDataType)dataType, "");
            param.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;

            IGPValueTable vt = new GPValueTableClass();

            IGPDataType gl1DataType = new GPStringTypeClass();
            dataType.AddDataType(gl1DataType, "IDS_BS_GP_GEO_LEVEL_1".GetStr(this), 100, null);

            IGPDataType gl2DataType = new GPStringTypeClass();
            dataType.AddDataType(gl2DataType, "IDS_BS_GP_GEO_LEVEL_2".GetStr(this), 300, null);

            IGPDataType gl3DataType = new GPStringTypeClass();
            dataType.AddDataType(gl3DataType, "IDS_BS_GP_GEO_LEVEL_3".GetStr(this), 200, null);

            vt.AddDataType(gl1DataType);
            vt.AddDataType(gl2DataType);
            vt.AddDataType(gl3DataType);
            
            param.Value = (IGPValue)vt;

            return param;
        }

        /// <summary>
        /// Builds a composite domain for the locations table made of three parts: the level-1
        /// domain, a composite holding one level-2 domain per row, and a composite holding one
        /// level-3 domain per row. Each row's level-2 choices depend on its gl1, and its level-3
        /// choices depend on both gl1 and gl2. A gl2 or gl3 value that its new domain no longer
        /// offers is reset to the none text inside the table value. If the value is not a value
        /// table, nothing changes.
        /// </summary>
        private void UpdateDomainOfGeographicLocationsTableParam(IGPParameter param)
        {
            IGPValueTable vt = param.Value as IGPValueTable;
            if (vt == null) return;

            IGPParameterEdit paramEdit = (IGPParameterEdit)param;
            IGPDomain prevParamDomain = param.Domain;

            // The domain is cleared while the new one is built. It is always set again at the end,
            // either to the new composite or back to the previous domain.
            paramEdit.Domain = null;

            IGPCompositeDomain cmplGeneral = new GPCompositeDomainClass();

            // first domain in composite is CV with gl1 values and could be None or empty
            if (m_cvDomainOfGL1Column == null)
            {
                // do not recreate CV domain(base on full state DB) each time and store it in member
                m_cvDomainOfGL1Column = new GPCodedValueDomainClass();
                m_cvDomainOfGL1Column.AddStringCode(ABLInfo.NoneString, ABLInfo.NoneString);

                foreach (var item in m_ablInfo.GetGeoLevel1Values())
                {
                    m_cvDomainOfGL1Column.AddStringCode(item, item);
                }
            }

            IGPCompositeDomain cmplGL2 = new GPCompositeDomainClass();
            IGPCompositeDomain cmplGL3 = new GPCompositeDomainClass();
            {
                bool shouldUpdateParam = false;

                // Makes the remembered list at least one entry longer than the table. For example,
                // with 3 rows and 0 entries the loop runs for i = 4 down to 1, adding 4 entries.
                // New entries hold null text, so a row seen for the first time is treated as
                // changed.
                if (vt.RecordCount >= m_gl1AndGL2OfRows.Count)
                {
                    for (int i = vt.RecordCount - m_gl1AndGL2OfRows.Count + 1; i > 0; i--)
                    {
                        m_gl1AndGL2OfRows.Add(new GL2Info());
                    }
                }

                for (int rowNum = 0; rowNum < vt.RecordCount; rowNum++) // from metadata pov, we should iterate from last to first, cause record can be removed, while we still in the middle of iteration other GL names will shift, but it turned out to be potentially less efficient (cause GL2/GL3 lists will be different therefore, we need to revalidate all the rows)
                {
                    string gl1 = vt.GetValue(rowNum, 0).GetAsText();
                    string gl2 = vt.GetValue(rowNum, 1).GetAsText();
                    string gl3 = vt.GetValue(rowNum, 2).GetAsText();

                    // The comparison uses the entry stored under the same row index. When a row is
                    // removed, the rows after it compare against their neighbours' old values and
                    // so usually count as changed.
                    bool gl1IsDifferent = gl1 != m_gl1AndGL2OfRows[rowNum].GL1;
                    bool gl2IsDifferent = gl2 != m_gl1AndGL2OfRows[rowNum].GL2;
                    
                    // gl2
                    IGPCodedValueDomain cvGL2;
                    // When gl1 is not in the cache, TryGetValue leaves cvGL2 null, which triggers
                    // the build below.
                    bool cachedGL2 = m_cachedDomainsForGL2.TryGetValue(gl1, out cvGL2);

                    // A level-2 domain is only built, and gl2 only checked against it, when this
                    // row's gl1 changed. Otherwise the cached domain is reused as it is.
                    if (gl1IsDifferent)
                    {
                        if (cvGL2 == null)
                        {
                            IEnumerable<string> gl2Values = m_ablInfo.GetGeoLevel2Values(gl1);
                            cvGL2 = new GPCodedValueDomainClass();
                            // Each level-2 domain starts with the none entry and ends with an
                            // empty-string entry, so both none and blank are accepted as gl2
                            // values.
                            cvGL2.AddStringCode(ABLInfo.NoneString, ABLInfo.NoneString);
                            foreach (var gl2Item in gl2Values)
                            {
                                string shortCode = gl2Item;
                                // The first ", " followed by two word characters found in the
                                // value is cut from its end. For example, "Springfield, XY"
                                // matches ", XY" (4 characters) and becomes "Springfield". Values
                                // read for an unset gl1 keep any such suffix.
                                if (!string.IsNullOrWhiteSpace(gl1) && gl1 != ABLInfo.NoneString) // such suffix is stored in metadata file only for rows with both gl1 and gl2
                                {
                                    Match m;
                                    if ((m = Regex.Match(gl2Item, @",\s\w\w")).Success)
                                    {
                                        shortCode = gl2Item.Substring(0, gl2Item.Length - m.Length);
                                    }
                                }
                                
                                cvGL2.AddStringCode(shortCode, shortCode);
                            }
                            cvGL2.AddStringCode("", "");
                        }

                        if (!string.IsNullOrEmpty(gl2) && cvGL2.FindValue(gl2) == null) // if gl2 is not None/Empty and it's not in the domain list we have to reset gl2 to None
                        {
                            vt.GetValue(rowNum, 1).SetAsText(ABLInfo.NoneString);
                        }
                    }

                    // One level-2 domain is appended per row, in row order.
                    cmplGL2.AddDomain((IGPDomain)cvGL2);
                    // Values that were already in the cache are not stored again. A gl1 added by
                    // an earlier row in this loop is found by TryGetValue, so Add never meets a
                    // duplicate key.
                    if (!cachedGL2)
                    {
                        m_cachedDomainsForGL2.Add(gl1, cvGL2);
                    }

                    // gl3
                    IGPCodedValueDomain cvGL3;
                    bool cachedGL3 = m_cachedDomainsForGL3.TryGetValue(gl1 + "_" + gl2, out cvGL3);

                    // A level-3 domain is only built when gl1 or gl2 changed for this row and no
                    // cached domain exists for that pair.
                    if (gl1IsDifferent || gl2IsDifferent)
                    {
                        if (cvGL3 == null)
                        {
                            // gl2 has to be sent with the gl1 suffix when gl1 is specified
                            string gl2Param = null;
                            // The engine expects gl2 with its ", gl1" suffix whenever gl1 is set.
                            // With gl1 unset, gl2 is passed as it is. If gl2 already ends with the
                            // suffix, it is passed unchanged. Otherwise, for gl2 "B" and gl1 "XY",
                            // "B, XY" is sent. When gl1 is set but gl2 is blank or none, gl2Param
                            // stays null.
                            if (string.IsNullOrWhiteSpace(gl1) || gl1 == ABLInfo.NoneString)
                            {
                                gl2Param = gl2;
                            }
                            else if (gl2.EndsWith(", " + gl1))
                            {
                                // sub suffix
                                gl2Param = gl2;
                            }
                            else if (!string.IsNullOrWhiteSpace(gl2) && gl2 != ABLInfo.NoneString)
                            {
                                // add suffix
                                gl2Param = gl2 + ", " + gl1;
                            }

                            var gl3Values = m_ablInfo.GetGeoLevel3Values(gl1, gl2Param);
                            cvGL3 = new GPCodedValueDomainClass();
                            // Like the level-2 domain, this starts with the none entry and ends
                            // with an empty-string entry.
                            cvGL3.AddStringCode(ABLInfo.NoneString, ABLInfo.NoneString);
                            foreach (var gl3Item in gl3Values)
                            {
                                cvGL3.AddStringCode(gl3Item, gl3Item);
                            }
                            cvGL3.AddStringCode("", "");
                        }
                    }

                    if (cvGL3 != null && !string.IsNullOrEmpty(gl3) && cvGL3.FindValue(gl3) == null) // if gl3 is not None/Empty and it's not in the domain list we have to reset gl3 to None
                    {
                        vt.GetValue(rowNum, 2).SetAsText(ABLInfo.NoneString);
                    }

                    cmplGL3.AddDomain((IGPDomain)cvGL3);
                    if (!cachedGL3)
                    {
                        m_cachedDomainsForGL3.Add(gl1 + "_" + gl2, cvGL3);
                    }

                    //----------------------
                    if (gl1IsDifferent || gl2IsDifferent)
                    {
                        shouldUpdateParam = true;
                    }

                    m_gl1AndGL2OfRows[rowNum].GL1 = gl1;
                    m_gl1AndGL2OfRows[rowNum].GL2 = gl2;
                }

                // we have to rebuild all composite if the number of records was preserved, but only part of the records were updated
                if (shouldUpdateParam || vt.RecordCount == 0 || vt.RecordCount > m_prevRowCountInGLParams)
                {
                    // The parts are added in the same order as the table columns: level 1, then
                    // level 2, then level 3.
                    cmplGeneral.AddDomain((IGPDomain)m_cvDomainOfGL1Column);
                    cmplGeneral.AddDomain((IGPDomain)cmplGL2);
                    cmplGeneral.AddDomain((IGPDomain)cmplGL3);
                    paramEdit.Domain = (IGPDomain)cmplGeneral;
                }
                else
                {
                    // Nothing relevant changed, so the old domain object is kept and the composite
                    // built in this pass is dropped.
                    paramEdit.Domain = prevParamDomain;
                }

                // Stored so that the next call can detect added rows.
                m_prevRowCountInGLParams = vt.RecordCount;
            }
        }

        /// <summary>
        /// Runs base validation, reloads the metadata if the data folder changed, refreshes the
        /// locations table domain (only when values may be updated), then enables or disables the
        /// location inputs and reports missing required ones. Any exception is shown in a dialog,
        /// and the messages gathered so far are still returned.
        /// </summary>
        public override IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            using (WaitCursor wc = new WaitCursor())
            {
                try
                {
                    base.Validate(paramvalues, updateValues, envMgr);
                    GPParamsHelper helper = new GPParamsHelper(m_paramsSupport, paramvalues);

                    // load metadata info
                    ABLInfo prevABLInfo = m_ablInfo;
                    // Metadata is reloaded when none is loaded yet, or when the folder text
                    // differs from the loaded path. There is one exception: a blank folder while
                    // the standard metadata path is already loaded does not cause a reload.
                    if (m_ablInfo == null || (
                            helper[this.BusDataDirParam].Value.GetAsText() != (m_ablInfo.MetadataFilePath ?? "") &&
                            !(string.IsNullOrWhiteSpace(helper[this.BusDataDirParam].Value.GetAsText()) && m_ablInfo.MetadataFilePath == ABLInfo.StandardMetadataFilePath)))
                    {
                        // With a folder given, the metadata file must be busmetadata.xml inside
                        // it. If the file is missing, an error is put on the folder parameter and
                        // m_ablInfo keeps its previous value, which may be null.
                        if (!helper[BusDataDirParam].Value.IsEmpty())
                        {
                            string metadataFilePathToBusDataFiles = System.IO.Path.Combine(
                                helper[BusDataDirParam].Value.GetAsText(), "busmetadata.xml");

                            if (!System.IO.File.Exists(metadataFilePathToBusDataFiles))
                            {
                                m_paramsSupport.ParamMessages.ReplaceError(BusDataDirParam.Index, (int)GPMessageDescriptionCode.ErrorInArguments,
                                    string.Format("IDS_BS_GP_METADATA_FILE_IS_NOT_FOUND_IN_SPECIFIED_DIR".GetStr(this), "busmetadata.xml"));
                                // alternatively we can try to check the file without Business Data Dir specified (by passing null to ABLInfo constructor)
                            }
                            else
                            {
                                m_ablInfo = new ABLInfo(metadataFilePathToBusDataFiles);
                            }
                        }
                        else
                        {
                            m_ablInfo = new ABLInfo(null);
                        }
                    }

                    // A locations parameter that has not been validated yet always gets its domain
                    // rebuilt.
                    bool forceUpdateDomainOfGeoLocations = !helper[GeoLevelsParam].HasBeenValidated;

                    // Because && binds tighter than ||, this is true when newly loaded metadata
                    // replaced the previous one, when the parameter has not been validated yet, or
                    // when it has no domain.
                    bool updateDomainOfGeoLocations = m_ablInfo != null && m_ablInfo != prevABLInfo ||
                        forceUpdateDomainOfGeoLocations ||
                        helper[GeoLevelsParam].Domain == null;

                    if (updateValues)
                    {
                        // udpate the values of table params
                        if (updateDomainOfGeoLocations)
                        {
                            // The domain update can rewrite gl2 and gl3 cells in the table value,
                            // so it only runs when Validate is allowed to change values.
                            this.UpdateDomainOfGeographicLocationsTableParam(helper[GeoLevelsParam]);
                        }
                    }
                    // input dependent params
                    var locationType = helper[LocationTypeParam].Value.GetAsText();

                    // Both extent choices need none of the polygon or locations inputs, so those
                    // three are disabled.
                    if (locationType == LocationTypes.CurrentExtent || locationType == LocationTypes.CurrentAnalysisExtent)
                    {
                        helper.Disable(new ParamInfo[] {
                            PolygonalLayerParam,
                            UseSelectedPolygonsParam,
                            GeoLevelsParam});
                    }
                    else if (locationType == LocationTypes.PolygonalLayer)
                    {
                        helper.Enable(new ParamInfo[] { PolygonalLayerParam, UseSelectedPolygonsParam });
                        helper.Disable(new ParamInfo[] { GeoLevelsParam, });

                        if (helper[PolygonalLayerParam].Value.IsEmpty())
                        {
                            m_paramsSupport.ParamMessages.ReplaceError(PolygonalLayerParam.Index, (int)GPMessageDescriptionCode.ErrorInArguments,
                                "IDS_BS_GP_ERR_POLYGONAL_LAYER_IS_REQUIRED".GetStr(this));
                        }
                    }
                    else if (locationType == LocationTypes.GeoLevels)
                    {
                        helper.Enable(new ParamInfo[] { GeoLevelsParam });
                        helper.Disable(new ParamInfo[] { PolygonalLayerParam, UseSelectedPolygonsParam });

                        // Rows whose three levels are all blank or none produce no location, so a
                        // table made only of such rows triggers the same error as an empty table.
                        if (GetSelectedGeographicLocationsInABLEngineFormat(helper[GeoLevelsParam].Value as IGPValueTable).Length == 0)
                        {
                            m_paramsSupport.ParamMessages.ReplaceError(GeoLevelsParam.Index, (int)GPMessageDescriptionCode.ErrorInArguments,
                                "IDS_BS_GP_ERR_GEO_LOCATION_REQUIRED".GetStr(this));
                        }
                    }
                }
                catch (Exception excp)
                {
                    MsgUtilities.ShowErrorDlg(excp);
                }
            }
            return m_paramsSupport.ParamMessages;
        }

        //-----------------------
        protected override bool InitFunction(IGPMessages messages)
        {
            // Sets the progress range to 0 through 100 in steps of 1. A CancelException is
            // rethrown unchanged so that cancellation is not reported as a failure. Any other
            // error is wrapped in a BAGPException that carries the initialization error code and
            // the tool name.
            try
            {
                base.InitFunction(messages);
                ProgressorUtilities.SetMessage(m_trackCancel, "IDS_GPINITIALIZING".GetStr(this));
                int maxSteps = 100;
                ProgressorUtilities.SetRange(m_trackCancel, 0, maxSteps, 1);
                return true;
            }
            catch (CancelException)
            {
                throw;
            }
            catch (Exception excp)
            {
                throw new BAGPException((int)GPMessageDescriptionCode.ErrorInitializingFunction, excp, Name);
            }
        }

        #region Business Analyst based code

        //------------------------
        protected override void ExecuteFunction(IGPMessages messages)
        {
            // The engine is declared outside the try so that the finally block can release the COM
            // object on every exit path, including the early returns.
            BABusinessObjectsLib.IABLEngine engine = null;
            try
            {
                GPParamsHelper helper = new GPParamsHelper(m_paramsSupport, null);
                ProgressorUtilities.SetMessage(m_trackCancel, "IDS_BS_GP_INITIALIZING_SEARCH".GetStr(this));

                // initialize
                try
                {
                    engine = new BABusinessObjectsLib.ABLEngine();
                    // The engine is initialized from the metadata path held in m_ablInfo, which
                    // Validate sets. A failure adds an error message and then rethrows the
                    // original exception.
                    engine.Init(m_ablInfo.MetadataFilePath);
                }
                catch (Exception)
                {
                    messages.AddError((int)GPMessageDescriptionCode.ErrorInArguments, "IDS_BS_GP_FAILED-TO_INITIALIZE_BUSINESS_SEARCH".GetStr(this));
                    throw;
                }

                // get the current analysis extent and current map extent
                engine.CurrentAnalysisExtent = CurrentArcMapDocumentInfo.GetCurrentAnalysisExtentGeometry(engine.BusinessesFeatureClass, m_paramsSupport.EnvManager);
                // Both the analysis extent and the map extent are worked out for the engine's
                // businesses feature class and set on the engine before Search is called.
                IGeometry envelope = CurrentArcMapDocumentInfo.GetCurrentMapExtentGeometry(engine.BusinessesFeatureClass, m_paramsSupport.EnvManager);
                engine.CurrentMapExtent = envelope;

                ProgressorUtilities.SetMessage(m_trackCancel, "IDS_BS_GP_PERFORMING_SEARCH".GetStr(this));
                string searchStr = helper.GetString(SearchStringParam);
                bool exactMatch = helper.GetBool(MatchExactlyParam);
                bool companyNameOnly = helper.GetBool(SeachInCompanyNamesOnlyParam);
                int feautureslimit = helper.GetInteger(FeaturesLimitParam);
                bool countIt = true;
                // The location filter is built in the spatial reference of the businesses feature
                // class. The polygon-layer filter uses that reference to set its geometry.
                BABusinessObjectsLib.ABLLocationFilter loc = (BABusinessObjectsLib.ABLLocationFilter) GetLocationFilter(helper, ((IGeoDataset)engine.BusinessesFeatureClass).SpatialReference);
                BABusinessObjectsLib.ABLSearchResults results = engine.Search(searchStr, exactMatch, companyNameOnly, loc, feautureslimit, countIt);

                ProgressorUtilities.SetMessage(m_trackCancel, "IDS_BS_GP_CREATING_OUTPUT_FEATURE_CLASS".GetStr(this));
                string outputFeatureClassPath = helper["OutputFeatureClass"].Value.GetAsText() ;
                IGPUtilities gpUtilities = new GPUtilitiesClass();
                IGPValue gpOutFeatureClass = m_paramsSupport.UnpackGPValue("OutputFeatureClass");
                // Parses the output parameter into the workspace type, workspace path, feature
                // class name and layer path fields. If parsing fails, an error is reported and the
                // method returns without writing anything.
                if (!GPFunctionUtilities.ParseOutputDEFeatureClass(gpOutFeatureClass, m_paramsSupport.EnvManager, ref m_wsType, ref m_workspacePath, ref m_FCName, ref m_layerPath))
                {
                    messages.AddError((int)GPMessageDescriptionCode.ErrorInArguments, "Invalid output feature class path was provided");
                    return;
                }

                IWorkspace ws = null;
                // Tries to open the output workspace first and to create it only if opening
                // throws. If creating also throws, ws stays null and the error below is reported.
                try
                {
                    ws = DBUtilities.OpenWorkspace(m_workspacePath, m_wsType);
                }
                catch
                {
                    try
                    {
                        ws = DBUtilities.CreateWorkspace(m_workspacePath, m_wsType);
                    }
                    catch { }
                }
                if (ws == null)
                {
                    messages.AddError((int)GPMessageDescriptionCode.ErrorInArguments, "Cannot create workspace for the output feature class: " + m_workspacePath);
                    return;
                }
                IName name = gpUtilities.CreateFeatureClassName(outputFeatureClassPath);
                IFeatureClassName featureClassName = (IFeatureClassName)name;
                string geoprocFCName = m_FCName;

                string unmatchedCompNamesSummarry;
                ((BABusinessObjectsLib.IABLSearchResults)results).CreateFeatureLayer(featureClassName, geoprocFCName, null, null, 0, -1, null, m_trackCancel, out unmatchedCompNamesSummarry);

                ProgressorUtilities.SetMessage(m_trackCancel, "IDS_BS_GP_COMPLETED".GetStr(this));
            }
            finally
            {
                if (engine != null)
                {
                    // FinalReleaseComObject drops every runtime-callable-wrapper reference to the
                    // engine at once. This happens whether the search succeeded, returned early or
                    // threw.
                    if (Marshal.IsComObject(engine)) Marshal.FinalReleaseComObject(engine);
                }
            }
        }

        //------------------------------
        protected override void CleanUpFunction()
        {
            base.CleanUpFunction();
        }

        /// <summary>
        /// Adds the parameter to the support object and marks it optional only when asked. It never
        /// marks a parameter required. It then applies any domain and default text, and returns a
        /// ParamInfo with the parameter's current index by name. That index is also registered in
        /// m_addedParams so that RearrangeParameters can update it later.
        /// </summary>
        private ParamInfo AddParameter(IGPParameterEdit gpParamEdit, Optional isOptional = Optional.No,
                                             IGPDomain domain = null, object defaultValue = null)
        {
            m_paramsSupport.AddParameter(gpParamEdit);
            if (isOptional == Optional.Yes) gpParamEdit.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
            if (domain != null) gpParamEdit.Domain = domain;
            if (defaultValue != null)
            {
                ((IGPParameter)gpParamEdit).Value.SetAsText(defaultValue.ToString());
            }

            var info = new ParamInfo(gpParamEdit, m_paramsSupport.Name2Index(((IGPParameter)gpParamEdit).Name));
            m_addedParams.Add(info);
            return info;
        }

        /// <summary>
        /// Each string becomes both the code and its displayed value, in the order given.
        /// </summary>
        public static IGPDomain CreateCodedValueDomain(params string[] values)
        {
            IGPCodedValueDomain dom = new GPCodedValueDomainClass();
            foreach (var value in values)
            {
                dom.AddStringCode(value, value);
            }

            return (IGPDomain)dom;
        }

        /// <summary>
        /// Turns the LocationType text into an engine location filter. Blank or unrecognized text
        /// throws. The polygon choice builds the filter from the layer's name and the use-selection
        /// flag, then sets its geometry in the given spatial reference. The locations choice passes
        /// the table rows, formatted by GetSelectedGeographicLocationsInABLEngineFormat, together
        /// with m_ablInfo's flags for which levels exist.
        /// </summary>
        public BABusinessObjectsLib.IABLLocationFilter GetLocationFilter(GPParamsHelper pars, ISpatialReference spatialReference)
        {            
            string locFilterTypeStr = pars.GetString(LocationTypeParam);
            if (string.IsNullOrWhiteSpace(locFilterTypeStr))
            {
                throw new Exception("Location filter type should be provided");
            }

            if (locFilterTypeStr == LocationTypes.CurrentExtent)
            {
                return LocationFilter.CurrentMapExtent.Filter;
            }
            else if (locFilterTypeStr == LocationTypes.CurrentAnalysisExtent)
            {
                return LocationFilter.CurrentAnalysisExtent.Filter;
            }
            else if (locFilterTypeStr == LocationTypes.PolygonalLayer)
            {
                var polygonalLayer = pars.GetFeatureLayer(PolygonalLayerParam);
                var useSelection = pars.GetBool(UseSelectedPolygonsParam);

                var lf = LocationFilter.AreaOfPolygonalFeatures(polygonalLayer.Name, useSelection);
                lf.SetGeometryForAreaOfPolygonalFeaturesFilter(spatialReference, polygonalLayer);

                return lf.Filter;
            }
            else if (locFilterTypeStr == LocationTypes.GeoLevels)
            {
                string[] res = GetSelectedGeographicLocationsInABLEngineFormat((IGPValueTable)pars[GeoLevelsParam].Value);
                var locFilter = LocationFilter.SpecificLocations(res,
                    m_ablInfo.GeoLevel1Exists, m_ablInfo.GeoLevel2Exists, m_ablInfo.GeoLevel3Exists);

                return locFilter.Filter;
            }
            else if (locFilterTypeStr == LocationTypes.WholeCountry)
            {
                return LocationFilter.WholeCountry.Filter;
            }
            else
            {
                throw new Exception("Unknown location filter type: " + locFilterTypeStr);
            }
        }

        /// <summary>
        /// Converts each table row into one string ordered from level 3 to level 1 and joined with
        /// ", ". Rows that produce nothing are skipped. For example, gl1 "XY", gl2 "B, XY" and gl3
        /// "C" give "C, B, XY". With gl1 none, gl2 "B, XY" and gl3 none, the regex recovers gl1
        /// "XY" and the row gives "B, XY".
        /// </summary>
        private string[] GetSelectedGeographicLocationsInABLEngineFormat(IGPValueTable geoLocationsParamValue)
        {
            List<string> res = new List<string>();
            for (int i = 0; i < geoLocationsParamValue.RecordCount; i++)
            {
                string gl1 = geoLocationsParamValue.GetValue(i, 0).GetAsText();
                string gl2 = geoLocationsParamValue.GetValue(i, 1).GetAsText();
                string gl3 = geoLocationsParamValue.GetValue(i, 2).GetAsText();

                StringBuilder sb = new StringBuilder();
                if (!string.IsNullOrWhiteSpace(gl3) && gl3 != ABLInfo.NoneString)
                {
                    if (sb.Length > 0) sb.Append(", ");
                    sb.Append(gl3);
                }

                if (!string.IsNullOrWhiteSpace(gl1) && gl1 != ABLInfo.NoneString)
                {
                    if (gl2.EndsWith(", " + gl1))
                    {
                        // gl1 is specified as suffix in gl2 parameter; the suffix is not actually part of gl2 value, but it is required for display in GP dialog
                        // where values can be duplicated
                        // we have to strip that suffix and pass gl1 and gl2 values separately
                        gl2 = gl2.Substring(0, gl2.Length - (", " + gl1).Length);
                    }
                }
                else
                {
                    // gl1 was not provided, but we can get it from GL2 param. If gl1 was not provided, gl2 already contains it in suffix and we need
                    // to retrieve gl1 from gl2
                    Match gl1FromGL2;
                    // The first ", " plus two word characters is cut from the end of gl2, and the
                    // captured two characters become gl1. For example, gl2 "B, XY" gives gl2 "B"
                    // and gl1 "XY".
                    if ((gl1FromGL2=Regex.Match(gl2, @",\s(\w\w)")).Success)
                    {
                        gl2 = gl2.Substring(0, gl2.Length - gl1FromGL2.Length);
                        gl1 = gl1FromGL2.Groups[1].Value;
                    }
                }

                if (!string.IsNullOrWhiteSpace(gl2) && gl2 != ABLInfo.NoneString)
                {
                    if (sb.Length > 0) sb.Append(", ");
                    sb.Append(gl2);
                }

                if (!string.IsNullOrWhiteSpace(gl1) && gl1 != ABLInfo.NoneString)
                {
                    if (sb.Length > 0) sb.Append(", ");
                    sb.Append(gl1);
                }

                if (sb.Length > 0)
                {
                    res.Add(sb.ToString());
                }
            }

            return res.ToArray();
        }

        #endregion Business Analyst based code
    }

    /// <summary>
    /// Holds the gl1 and gl2 text that UpdateDomainOfGeographicLocationsTableParam remembers per
    /// table row. Comparer orders items by their GL2 text and returns -1 when the first item is
    /// null.
    /// </summary>
    public class GL2Info
    {
        public string GL2;
        public string GL1;

        public static int Comparer(GL2Info o1, GL2Info o2)
        {
            if (o1 == null) return -1;
            return o1.GL2.CompareTo(o2.GL2);
        }
    }

    /// <summary>
    /// The same shape as GL2Info with an added level-3 value. Comparer orders items by their GL3
    /// text and returns -1 when the first item is null.
    /// </summary>
    public class GL3Info
    {
        public string GL3;
        public string GL2;
        public string GL1;

        public static int Comparer(GL3Info o1, GL3Info o2)
        {
            if (o1 == null) return -1;
            return o1.GL3.CompareTo(o2.GL3);
        }
    }
}
