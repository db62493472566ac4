/*
 * Builds a customer demographic profile report from a point customer layer and a polygon geography
 * layer. ParameterInfo declares the tool parameters. Validate checks geometry types and whether
 * the geography layer has every field the report template maps to. InitFunction decodes the layers
 * into fields, and ExecuteFunction reads them. ExecuteFunction counts customers inside each
 * intersecting geography polygon, weights that polygon's demographic values by the count and
 * averages them over all counted customers. It writes the averages into one row per template data
 * table and renders the report. The static helpers let other code run the same geography field
 * check without the tool.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using dalraRa.ReportingRuntime;
using dalraRa.Common;

using dalraRa.BACommon.Utilities.ProgressHelper;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.DataSourcesGDB;

using BDSLib;
using BAInterfaces;
using BACommonInterfacesLib;
using BABusinessObjectsLib;

namespace dalraRa.GpFunctions
{
    [ProgId("dalraRa.BA9Segmentation.GPCustDemoProfile")]
	[Guid("3819F9F3-E704-4f9c-B749-CC1674212AAD")]
    public class GPCustDemoProfile : GPSegStudyReportsBase
    {
        #region Parameters
        public const string GPNAME = "CustDemoProfile";
        public const string IN_CUSTOMER_LAYER = "CustomerLayer";
        public const string USE_SELECTED = "UseSelectedFeatures";
        public const string IN_GEOGRAPHY_LEVEL = "InputGeographyLevel";
        #endregion

        #region "Support"

        /// <summary>
        /// Static, so the template source is shared by every instance of the tool. An empty string
        /// means it has not been looked up yet, so an empty lookup result is retried on every
        /// access.
        /// </summary>
        private static string m_templateSourceFromDataset = "";
        private ReportTemplateMetadata m_templateMeta;
        private IFeatureLayer m_custLayer = null;
        private IFeatureLayer m_inGeographyLevel = null;
        /// <summary>
        /// Keeps "TOTHH_CY" unless the constructor finds a FieldNames entry for the report in the
        /// current dataset.
        /// </summary>
        private string TOTAL_HHs = "TOTHH_CY";

        #endregion

        /// <summary>
        /// The template source string is resolved, and cached, before the base constructor runs.
        /// </summary>
        public GPCustDemoProfile()
            : base(GetTemplateSourceFromDataset)
        {
            m_displayName = RMW.GetStr("IDS_SEG_GP_CUST_DEMO_PROFILE_GP_CAPTION", this);
            m_helpContext = 15050005;
            m_metadataFile = "CustDemoProfile_ba.xml";
            m_name = GPNAME;
            m_description = RMW.GetStr("IDS_SEG_GP_CUST_DEMO_PROFILES_DESCR", this);

            // Each link of the dataset → Segmentation task → SegmentationStudy subtask → report
            // property chain may be null. A missing link makes the constructor return at the next
            // check, keeping the field defaults.
            IDSDataset dataset = DatasetUtilities.CurrentDataset;
            IDSTask task = dataset == null ? null : dataset.Tasks.FindTaskByID("Segmentation");
            IDSTask main = task == null ? null : task.SubTasks.FindTaskByID("Segmentation.SegmentationStudy");
            IDSArrayProperty report = main == null ? null : main.ArrayProperties.GetPropertyByName("CustomerDemographicProfileReport");
            if (report == null)
                return;
            IDSComplexProperty fields = report.GetPropertyByName("FieldNames");
            TOTAL_HHs = fields.SimpleProperties.GetValueByName("TOTALHH");
        }

        public static string GetTemplateSourceFromDataset
        {
            get
            {
                // Calls SSUtilities only on the first access, or again while the cached value is
                // still empty.
                if (string.IsNullOrEmpty(m_templateSourceFromDataset))
                {
                    m_templateSourceFromDataset = SSUtilities.GetTemplateSourceFromDataset(GPNAME);
                }

                return m_templateSourceFromDataset;
            }
        }

        protected override bool InitFunction(IGPMessages messages)
        {
            bool result = base.InitFunction(messages);
            if (!result)
                return false;

            // Decodes both layers from the current parameter values; ExecuteFunction reads these
            // fields.
            m_custLayer = m_paramsSupport.DecodeFeatureLayer(IN_CUSTOMER_LAYER);
            m_inGeographyLevel = m_paramsSupport.DecodeFeatureLayer(IN_GEOGRAPHY_LEVEL);

            // With no customer layer given, the geography layer stands in for it, so customers are
            // then counted from the geography features themselves.
            if (m_custLayer == null)
                m_custLayer = m_inGeographyLevel;

            return result;
        }

        protected override void ExecuteFunction(IGPMessages messages)
        {
            base.ExecuteFunction(messages);

            m_templateMeta = GetMetadata();

            ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_GENERATE_REPORT", this));
            m_templateMeta.TemplateInfo.Title = m_sourceTemplate;
            List<object> outputs;
            string reportNameBase = string.Empty;
            reportNameBase = "Report.pdf";
            // Creates the output folder and report metadata; the items it produced are added to
            // the tool outputs.
            ReportMetadata reportMeta = ReportFrameworkUtilities.CreateReportFolder(m_templateMeta, m_outputDirectory, reportNameBase, m_reportTitle, out outputs) as ReportMetadata;
            m_outputItems.AddRange(outputs);

            IFeatureClass geographyFeatureClass = m_inGeographyLevel.FeatureClass;
            IFeatureClass customerFeatureClass = m_custLayer.FeatureClass;

            // create new fields for customer layer calculation
            IFieldsEdit custFields = new FieldsClass();
            // Builds one blank field per template-mapped name, so demoInfo's summarizations follow
            // the template's field list.
            string[] cnFields = m_templateMeta.FieldsMapTo;
            for (int i = 0; i < cnFields.Length; i++)
            {
                IFieldEdit field = new FieldClass() as IFieldEdit;
                field.Name = cnFields[i];
                custFields.AddField(field);
            }

            BABusinessObjectsLib.IBADemoLayerInfo2 demoInfo = new BADemoLayerInfoClass();
            demoInfo.Init2(custFields, m_inGeographyLevel.FeatureClass, DatasetUtilities.CurrentDataset, DatasetUtilities.GetBADataQuery());

            // need another sumry for summarization of intersect values
            //
            BADemoCalcSummary custDemoSummary = new BADemoCalcSummaryClass();
            custDemoSummary.Init(demoInfo as BADemoLayerInfo);

            // create a set of fields from source layer
            //
            int fieldCount = demoInfo.SummarizationCount;

            BDSInfo bdsInfo = new BDSInfoClass();

            IBDSDataReader reader = bdsInfo.GetBDSDataReader(geographyFeatureClass);
            string[] fieldNames = new string[fieldCount];
            int[] fieldsIndexes = new int[fieldCount];
            IFields gl_fields = reader.AvailableFields;

            // check available fields
            for (int i = 0; i < fieldCount; i++)
            {
                BDSSummarization s = demoInfo.get_Summarization(i);
                string sName = ((IBDSSummarization)s).Name;
                fieldNames[i] = sName;
                if (((IBDSSummarization)s).SummaryType == "SUM" ||
                    (((IBDSSummarization)s).SummaryType == "CALC" && ((BDSLib.IBDSSummarization7)s).DontForceCalculation))
                {
                    fieldsIndexes[i] = gl_fields.FindField(sName);
                }
                else
                {
                    fieldsIndexes[i] = -1;
                }
            }
            reader.SetFields(fieldsIndexes);

            // now get spatial filter from customer layer
            // it actually defines the feature class because it can be simple geometry of a single feature selection feature class.
            // Or any other class or selection
            ISpatialFilter intersectFilter = IntersectUtility.CreateSpatialFilter(m_inGeographyLevel, m_custLayer, "");

            // targets and their calculations
            double[] custDemoCalcSummaryValues = new double[demoInfo.SummarizationCount];

            ProgressHandler progress = new ProgressHandler(m_trackCancel);
            // Sizes the progress iteration to the count of intersecting polygons; the loop takes
            // one step per polygon.
            progress.AddIteration("Calculating values...", geographyFeatureClass.FeatureCount(intersectFilter), 1);
            progress.FinishInitialize();
            IEnumerator<IAction> pActionEnumerator = progress.Actions.GetEnumerator();

            // Opens a recycling cursor, so each feature object is reused by the next call. For
            // that reason the loop takes ShapeCopy instead of keeping the shape itself.
            IFeatureCursor intersectingFeatures = geographyFeatureClass.Search(intersectFilter, true);

            // spatial relations
            ISpatialFilter gfp_sf = new SpatialFilterClass();
            gfp_sf.SpatialRel = esriSpatialRelEnum.esriSpatialRelIntersects;
            gfp_sf.GeometryField = customerFeatureClass.ShapeFieldName;
            if (customerFeatureClass.HasOID)
            {
                gfp_sf.SubFields = customerFeatureClass.OIDFieldName;
            }
            else
            {
                gfp_sf.SubFields = customerFeatureClass.ShapeFieldName;
            }

            // The customer selection set is used only when the UseSelectedFeatures value is
            // present and true; otherwise the whole customer layer is searched.
            IGPBoolean useSelectedValue = m_paramsSupport.UnpackGPValue(USE_SELECTED) as IGPBoolean;
            ISelectionSet custSelection = null;
            if (useSelectedValue != null && useSelectedValue.Value)
                custSelection = ((IFeatureSelection)m_custLayer).SelectionSet;

            int total = 0;
            IFeature gtf = null;
            pActionEnumerator.MoveNext();
            pActionEnumerator.Current.Start();
            // first step - calculate all aggregations
            while ((gtf = intersectingFeatures.NextFeature()) != null)
            {
                // search IN geography tracts
                gfp_sf.Geometry = gtf.ShapeCopy;
                // Polygons with no customers add nothing, neither to the total nor to the sums.
                int childCustomers = CountCustomers(gfp_sf, custSelection);

                if (childCustomers > 0)
                {
                    total += childCustomers;
                    object[] vals = reader.GetValues(gtf.OID);
                    for (int i = 0; i < fieldCount; i++)
                    {
                        double dVal;
                        TypeConverterUtils.TryConvertTo(vals[i], out dVal);
                        // Weights each value by its customer count. Example: tract A has 3
                        // customers and value 40, tract B has 1 customer and value 80. The sum is
                        // 3*40 + 1*80 = 200 and the total is 4, so the line below gives 50.
                        custDemoCalcSummaryValues[i] += childCustomers * dVal;
                    }
                }

                ((pActionEnumerator.Current as IIteration)).DoStep();
            }
            pActionEnumerator.Current.Finish();

            // average all values
            for (int i = 0; i < custDemoCalcSummaryValues.Length; i++)
            {
                // With total 0 every value becomes 0.0/0, which is NaN for doubles.
                custDemoCalcSummaryValues[i] /= total;
            }

            // fill data summarization
            for (int i = 0; i < fieldsIndexes.Length; i++)
            {
                // Looks the summarization up again by name. Each value goes in with weight 1.0
                // because it is already a customer-weighted average.
                BDSLib.BDSSummarization s = demoInfo.get_SummarizationByName(fieldNames[i]);
                if (s != null)
                {
                    custDemoSummary.AddValue(s, custDemoCalcSummaryValues[i], 1.0);
                }
            }
            // Writes exactly one row into each template data table. Only fields with a MapTo name
            // and a valid FieldIndex are filled, with the summary value for that name.
            IList tables = m_templateMeta.DataTableInfos;
            for (int i = 0; i < tables.Count; i++)
            {
                ReportTemplateMetadata.ReportTableInfo tableInfo =
                    tables[i] as ReportTemplateMetadata.ReportTableInfo;
                ITable table = m_templateMeta.GetDataTableByProgName(tableInfo.ProgName).ITable;

                IRowBuffer row = table.CreateRowBuffer();

                for (int j = 0; j < tableInfo.Fields.Count; j++)
                {
                    ReportTemplateMetadata.ReportTableInfo.FieldInfo field =
                        tableInfo.Fields[j] as ReportTemplateMetadata.ReportTableInfo.FieldInfo;
                    if (!string.IsNullOrEmpty(field.MapTo) && field.FieldIndex != -1)
                    {
                        double d = Convert.ToDouble(custDemoSummary.get_Value(field.MapTo));

                        SSUtilities.SetValue(row, field.FieldIndex, d);
                    }
                }

                SSUtilities.InsertRow(table, row);
            }

            // The alias variables are set before the tables are closed and the report is rendered
            // from them.
            m_templateMeta.ReportVariables.GetByName("PluralCustomerAlias").Text = RMW.PluralCustomerAlias;
            m_templateMeta.ReportVariables.GetByName("CustomerAlias").Text = RMW.CustomerAlias;
            // Closes the tables after all rows are inserted and before CreateReport reads the
            // template.
            m_templateMeta.CloseTables();
            List<object> reports;
            ReportFrameworkUtilities.CreateReport(reportMeta, m_templateMeta, out reports, ReportFormats);
            m_outputItems.AddRange(reports);

            // this addition for BA89 add-in
            IBAReportsAdds bar = Utilities.GetBAExtension() as IBAReportsAdds;
            if (bar != null)
                bar.AddGeneratedReports(new string[] { reportMeta.FolderPath });
        }

        /// <summary>
        /// Counts matching customers by stepping through a recycling cursor. It uses the selection
        /// set when one is given, otherwise the customer layer. The cursor is released as soon as
        /// counting ends, since this runs once per geography polygon.
        /// </summary>
        private int CountCustomers(ISpatialFilter filter, ISelectionSet selection)
        {
            int count = 0;
            if (selection != null)
            {
                ICursor cursor;
                selection.Search(filter, true, out cursor);
                while (cursor.NextRow() != null)
                    count++;
                if (Marshal.IsComObject(cursor)) Marshal.ReleaseComObject(cursor);
            }
            else
            {
                IFeatureCursor cursor = m_custLayer.Search(filter, true);
                while (cursor.NextFeature() != null)
                    count++;
                if (Marshal.IsComObject(cursor)) Marshal.ReleaseComObject(cursor);
            }
            return count;
        }

        public override IArray ParameterInfo
        {
            get
            {
                // Base parameters are read before the support list is cleared, then appended after
                // the three tool parameters and reordered. The returned list therefore holds both
                // sets.
                IArray array = base.ParameterInfo;

                m_paramsSupport.Clear();
                //
                // 1) Customer layer parameter
                // 
                m_paramsSupport.AddParameter(
                    m_paramsSupport.CreateInputFLParam(
                        IN_CUSTOMER_LAYER,
                        RMW.GetStr("IDS_SEG_GP_PARAMETER_CUST_LYR", this)
                    )
                );

                //
                // 2) Select from Customer layer
                //
                m_paramsSupport.AddParameter(
                    m_paramsSupport.CreateInputBoolParam(
                        USE_SELECTED,
                        RMW.GetStr("IDS_SEG_GP_PARAMETER_USE_SELECTED", this),
                        false
                    ),
                    (new string[] { IN_CUSTOMER_LAYER })
                );

                //
                // 3) Geography Level parameter
                // 
                m_paramsSupport.AddParameter(
                    m_paramsSupport.CreateInputFLParam(
                        IN_GEOGRAPHY_LEVEL, RMW.GetStr("IDS_SEG_GP_PARAMETER_GEO_LEVEL_LYR", this)
                    )
                );

                if (array != null)
                    m_paramsSupport.AddRangeParameters(array);

                m_paramsSupport.RearrangeParameters();

                return m_paramsSupport.Parameters;
            }
        }

        /// <summary>
        /// Any exception during validation is shown in an error dialog; the collected parameter
        /// messages are still returned.
        /// </summary>
        public override IGPMessages Validate
            (
            IArray paramvalues,
            bool updateValues,
            IGPEnvironmentManager envMgr
            )
        {
            // 1) set wait cursor
            //   a) call base.Validate
            // 2) test for CustomerLayer parameter
            // 3) Test for UseSelectedFeatures parameter
            // 4) Test for GeographyLayer parameter
                
            using (new WaitCursor())
            {
                try
                {
                    base.Validate(paramvalues, updateValues, envMgr);

                    bool needMetaUpdate = false;

                    // Customers must be points and the geography layer polygons; either check may
                    // set needMetaUpdate.
                    m_paramsSupport.TestGeometryType(IN_CUSTOMER_LAYER, new esriGeometryType[] { esriGeometryType.esriGeometryPoint }, ref needMetaUpdate);

                    m_paramsSupport.TestUseSelectedOnlyParameter(USE_SELECTED, updateValues, ref needMetaUpdate);

                    // The template field comparison runs when the geography parameter has not yet
                    // been validated, or when values are not being updated.
                    if (!m_paramsSupport.Name2Parameter(IN_GEOGRAPHY_LEVEL).HasBeenValidated || !updateValues)
                    {
                        m_paramsSupport.TestGeometryType(IN_GEOGRAPHY_LEVEL, new esriGeometryType[] { esriGeometryType.esriGeometryPolygon }, ref needMetaUpdate);

                        if (!m_paramsSupport.IsParameterBad(IN_GEOGRAPHY_LEVEL))
                        {
                            // Collects every template-mapped field name missing from the geography
                            // table. If any are missing, the parameter is marked bad with message
                            // 80241, which lists at most three names.
                            ReportTemplateMetadata templateMeta = GPSegStudyReportsBase.GetReportMetadata(GetTemplateSourceFromDataset);
                            IGPValue g = m_paramsSupport.UnpackGPValue(IN_GEOGRAPHY_LEVEL);
                            IDETable gl_table = m_ipGPUtilities.DecodeDETable(g);
                            string[] fieldlist = templateMeta.FieldsMapTo;
                            ArrayList absenteeFields = new ArrayList();
                            foreach (string s in fieldlist)
                            {
                                if (gl_table.Fields.FindField(s) == -1)
                                    absenteeFields.Add(s);
                            }
                            string[] absFields = new string[absenteeFields.Count];
                            absenteeFields.CopyTo(absFields);

                            if(absFields.Length > 0)
                                m_paramsSupport.SetBadParameter(IN_GEOGRAPHY_LEVEL, 80241, CreateAbsenteeFieldsString(absFields));
                        }
                    }
                }
                catch (Exception e)
                {
                    MsgUtilities.ShowErrorDlg(e);
                }
            }
            return m_paramsSupport.ParamMessages;
        }

        /// <summary>
        /// Returns true only when all three household fields exist; the &amp;&amp; chain stops at
        /// the first missing one.
        /// </summary>
        public static bool CheckGLLayer(IFeatureLayer lyr)
        {
            IFeatureClass glfc = lyr.FeatureClass;
            bool res = true;
            res = res && glfc.Fields.FindField("TOTHH00") != -1;
            res = res && glfc.Fields.FindField("TOTHH_CY") != -1;
            res = res && glfc.Fields.FindField("TOTHH_FY") != -1;
            return res;
        }

        /// <summary>
        /// Does the same missing-field check as Validate but against Utilities.GetAvailableFields.
        /// It returns an empty array when nothing is missing.
        /// </summary>
        public static string[] CheckGLFeatureClass(IFeatureClass fc)
        {
            ReportTemplateMetadata templateMeta = GPSegStudyReportsBase.GetReportMetadata(GetTemplateSourceFromDataset);
            ArrayList absenteeFields = new ArrayList();
            IFields gl_fields = Utilities.GetAvailableFields(fc);
            string[] fieldlist = templateMeta.FieldsMapTo;
            foreach (string s in fieldlist)
            {
                int fldIndex = gl_fields.FindField(s);
                if (fldIndex == -1)
                {
                    absenteeFields.Add(s);
                }
            }
            string[] absFields = new string[absenteeFields.Count];
            absenteeFields.CopyTo(absFields);
            return absFields;
        }

        /// <summary>
        /// Quotes at most three names, each followed by a comma and space, and adds "..." beyond
        /// three. Example: A,B,C,D gives "'A', 'B', 'C', ..."; A,B gives "'A', 'B', "; an empty
        /// array gives "".
        /// </summary>
        protected static string CreateAbsenteeFieldsString(string[] absenteeFields)
        {
            string absentees = "";
            for (int i = 0; i < absenteeFields.Length && i < 3; i++)
            {
                absentees += "'" + absenteeFields[i] + "', ";
            }
            if (absenteeFields.Length > 3)
            {
                absentees += "...";
            }
            return absentees;
        }

        public static string CreateAbsenteeFieldsErrMessage(string[] absenteeFields)
        {
            return GPFunctionUtilities.FormatMessage(80241, CreateAbsenteeFieldsString(absenteeFields), null);
        }

        /// <summary>
        /// Returns the non-BDS message first, otherwise the missing-field message. An empty string
        /// means both checks passed.
        /// </summary>
        public static string CheckGLAndGetErrMessage(IFeatureClass fc)
        {
            if (!Utilities.IsFeatureClassBDS(fc))
            {
                return RMW.GetStr("IDS_GEOGRAPHY_LAYER_HAS_TO", typeof(GPCustDemoProfile));
            }
            else
            {
                string[] absFlds = CheckGLFeatureClass(fc);
                if (absFlds.Length != 0)
                {
                    return CreateAbsenteeFieldsErrMessage(absFlds);
                }
            }
            return "";
        }
    }
      
}
