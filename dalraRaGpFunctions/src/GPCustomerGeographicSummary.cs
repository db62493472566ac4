/*
 * Counts the customer point features that fall inside each feature of the geography layers listed
 * by the current dataset's report task, ranks those areas by customer count, and writes the
 * results into a report built from a template. ParameterInfo builds the inputs: a customer point
 * layer, a use-selected flag, an optional title and the output report file. It also caches the
 * default report path that Validate checks against. ExecuteFunction loads each layer's settings
 * through FillLayerInfo, then runs FillTop20Array per layer to fill the top rows and two summary
 * rows, and finally pours those rows into four template tables and several text variables. The
 * customer feature class and the selected-only flag are stored in fields by ExecuteFunction before
 * FillTop20Array reads them.
 */
namespace dalraRa.GpFunctions
{
    using BACommon.Utilities.ProgressHelper;
    using BACommonInterfacesLib;
    using BAGeoprocessing;
    using BAInterfaces;
    using ESRI.ArcGIS.Carto;
    using ESRI.ArcGIS.DataSourcesFile;
    using ESRI.ArcGIS.esriSystem;
    using ESRI.ArcGIS.Geodatabase;
    using ESRI.ArcGIS.Geometry;
    using dalraRa.Analyst.ReportsMetadataEditor;
    using dalraRa.BACommon.Utilities.ProgressHelper;
    using dalraRa.Common;
    using dalraRa.FunctionFactory;
    using dalraRa.ReportingRuntime;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>
    /// The ProgId and Guid attributes give the class fixed COM identifiers, by which the
    /// geoprocessing framework can create it.
    /// </summary>
    [ProgId("dalraRa.Reports.GPCustomerGeographicSummary"), Guid("2B372689-191B-4B46-8A9C-7952E22DA865")]
    public class GPCustomerGeographicSummary : BaseReportsGPFunction
    {
        /// <summary>
        /// These parameter names are the keys used with m_paramsSupport, so ParameterInfo, Validate
        /// and ExecuteFunction must all use the same strings.
        /// </summary>
        public const string CGSR_REPORT_FILE = "ReportFile";
        public const string CGSR_REPORT_TITLE = "ReportTitle";
        public const string CGSR_REPORT_FILE_NAME = "Report.rpt";
        protected const string CATEGORY = "Reports";
        public const string CGSR_IN_CUST_LAYER = "CustomerLayer";
        public const string IN_USE_SELECTED = "UseSelectedFeatures";
        /// <summary>
        /// GPNAME serves two purposes: it is the key looked up among the dataset's available
        /// template sources, and it forms the metadata file name
        /// "GeographicCustomerSummaryReport_ba.xml".
        /// </summary>
        public static string GPNAME = "GeographicCustomerSummaryReport";
        /// <summary>
        /// This static cache is shared by every instance. Once it holds a non-empty value, the
        /// dataset is no longer consulted for the rest of the process.
        /// </summary>
        private static string m_templateSourceFromDataset = "";
        private string m_outRepTitle = "";
        private string m_outRepFile = "";
        protected readonly string ERR_EMPTY_PARAM;
        /// <summary>
        /// Display name and description are resource strings, looked up once when the class is
        /// first used.
        /// </summary>
        protected static string DISPLAY_NAME = RMW.GetStr("IDS_CUSTOMER_GEOGRAPHIC_GP_CAPTION", typeof(GPCustomerGeographicSummary));
        protected static string DESCRIPTION = RMW.GetStr("IDS_GENERATES_CUSTOMER", typeof(GPCustomerGeographicSummary));
        protected static string METADATA_FILE = GPNAME + "_ba.xml";
        /// <summary>
        /// Set by ExecuteFunction and read by FillTop20Array and GetNonGeocodedRecordsCount. Its
        /// COM reference is released in CleanUpFunction.
        /// </summary>
        private IFeatureClass m_custFC;
        /// <summary>
        /// Chooses which counting branch FillTop20Array takes: the layer's selection set, or the
        /// whole customer class.
        /// </summary>
        private bool m_useSelectedFeatures;
        /// <summary>
        /// Assigned while ParameterInfo builds the output parameter and then passed to
        /// TestReportFileNameParam in Validate. Validate therefore depends on ParameterInfo having
        /// run on this instance first.
        /// </summary>
        private string m_defaultReportPath;

        /// <summary>
        /// Only fills the base class's identity fields from the static constants; the parameter
        /// list is built later, in ParameterInfo.
        /// </summary>
        public GPCustomerGeographicSummary()
        {
            m_name = GPNAME;
            m_displayName = DISPLAY_NAME;
            m_category = CATEGORY;
            m_description = DESCRIPTION;
            m_funcFactory = FunctionFactoryClass.Instance;
            m_metadataFile = METADATA_FILE;
            m_helpContext = 15040002;
        }

        /// <summary>
        /// Walks the path Segmentation task, then study subtask, then localization array property,
        /// then AvailableTemplateSources, and reads the entry keyed by GPNAME. Any exception along
        /// the way, such as a missing task, falls back to "GeoCustSummary". An empty value read
        /// from the dataset is returned but does not stop the lookup from running again on the next
        /// read.
        /// </summary>
        public static string GetTemplateSourceFromDataset
        {
            get
            {
                if (string.IsNullOrEmpty(m_templateSourceFromDataset))
                {
                    try
                    {
                        IDSTask task = DatasetUtilities.CurrentDataset.Tasks.FindTaskByID("Segmentation");
                        IDSTask studyTask = task.SubTasks.FindTaskByID("Segmentation.SegmentationStudy");
                        IDSArrayProperty propertyByName = studyTask.ArrayProperties.GetPropertyByName("SegmentationReportsLocalization");
                        IDSComplexProperty templateSources = propertyByName.GetPropertyByName("AvailableTemplateSources");
                        m_templateSourceFromDataset = templateSources.SimpleProperties.GetValueByName(GPNAME);
                    }
                    catch
                    {
                        m_templateSourceFromDataset = "GeoCustSummary";
                    }
                }
                return m_templateSourceFromDataset;
            }
        }

        /// <summary>
        /// Rebuilds the whole parameter list on every read. It clears the list, adds the four tool
        /// parameters in a fixed order, appends the base class's parameters and then lets
        /// RearrangeParameters order them.
        /// </summary>
        public override IArray ParameterInfo
        {
            get
            {
                try
                {
                    // The base parameters are fetched before Clear so they can be appended after
                    // this tool's own four.
                    IArray parameterInfo = base.ParameterInfo;
                    m_paramsSupport.Clear();
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputFLParam(CGSR_IN_CUST_LAYER, RMW.GetStr("IDS_CUSTOMER", this)));
                    // The use-selected flag defaults to false and is added together with the
                    // customer layer parameter's name.
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputBoolParam(IN_USE_SELECTED, RMW.GetStr("IDS_USE_SELECTED_FEATURES", this), false), new string[] { CGSR_IN_CUST_LAYER });
                    ESRI.ArcGIS.Geoprocessing.IGPParameterEdit edit = m_paramsSupport.CreateInputStringParam(CGSR_REPORT_TITLE, RMW.GetStr("IDS_REPORT3", this), RMW.GetStr("IDS_CUSTOMER_GEOGRAPHIC", this));
                    // The title is optional. Validate passes the same resource text to
                    // TestStringParam as the default title.
                    edit.ParameterType = ESRI.ArcGIS.Geoprocessing.esriGPParameterType.esriGPParameterTypeOptional;
                    m_paramsSupport.AddParameter(edit);
                    // The default output path is derived from the template source name and kept
                    // for Validate.
                    m_defaultReportPath = ReportFrameworkUtilities.GetDefaultReportPathWithReportName(GetTemplateSourceFromDataset);
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateOutputParam(CGSR_REPORT_FILE, RMW.GetStr("IDS_REPORT_OUTPUT", this), new DEFileTypeClass(), m_defaultReportPath));
                    if (parameterInfo != null)
                    {
                        m_paramsSupport.AddRangeParameters(parameterInfo);
                    }
                    m_paramsSupport.RearrangeParameters();
                }
                catch (Exception exception)
                {
                    MsgUtilities.ShowErrorDlg(exception);
                }
                return m_paramsSupport.Parameters;
            }
        }

        /// <summary>
        /// Runs the base validation first, then the tool's own checks. The customer layer must be a
        /// point layer, the selected-only option is checked against updateValues, and the title and
        /// report file get their defaults. Messages collect in m_paramsSupport.ParamMessages, which
        /// is returned even when an exception was shown in a dialog.
        /// </summary>
        public override IGPMessages Validate(IArray paramvalues, bool updateValues, ESRI.ArcGIS.Geoprocessing.IGPEnvironmentManager envMgr)
        {
            using (new WaitCursor())
            {
                try
                {
                    base.Validate(paramvalues, updateValues, envMgr);
                    bool flag = false;
                    m_paramsSupport.TestGeometryType(CGSR_IN_CUST_LAYER, new esriGeometryType[] { esriGeometryType.esriGeometryPoint }, ref flag);
                    m_paramsSupport.TestUseSelectedOnlyParameter(IN_USE_SELECTED, updateValues, ref flag);
                    flag |= m_paramsSupport.TestStringParam(CGSR_REPORT_TITLE, RMW.GetStr("IDS_CUSTOMER_GEOGRAPHIC", this));
                    flag |= m_paramsSupport.TestReportFileNameParam(CGSR_REPORT_FILE, m_defaultReportPath);
                }
                catch (Exception exception)
                {
                    MsgUtilities.ShowErrorDlg(exception);
                }
            }
            return m_paramsSupport.ParamMessages;
        }

        /// <summary>
        /// Runs in three progress phases. First it reads the parameters and per-layer settings,
        /// then counts customers per layer through FillTop20Array, and last fills the template and
        /// builds the report. Only CancelException and OutOfMemoryException are caught here; any
        /// other exception leaves the method unchanged.
        /// </summary>
        protected override void ExecuteFunction(IGPMessages messages)
        {
            try
            {
                // One slot per geography layer; the report-filling loop further down always reads
                // exactly four of them.
                LayerInfo[] infoArray = new LayerInfo[4];
                ProgressHandler progressHandler = new ProgressHandler(m_trackCancel);
                // Progress plan: a single preparation action weighted 0.05, then two iterations of
                // four steps each. The enumerator is moved by hand, so each phase must Finish
                // before MoveNext, and the DoStep calls per phase must match the step count of
                // four.
                progressHandler.AddSingleAction(RMW.GetStr("IDS_PRERARE_PARAMETERS", this), 0.05);
                progressHandler.AddIteration(RMW.GetStr("IDS_PROCESS_LAYER", this), 4, 100);
                progressHandler.AddIteration(RMW.GetStr("IDS_CREATE2", this), 4, 50);
                progressHandler.FinishInitialize();
                IEnumerator<IAction> enumerator = progressHandler.Actions.GetEnumerator();
                enumerator.MoveNext();
                enumerator.Current.Start();

                // These fields must be set here, before FillTop20Array runs, because it reads them
                // rather than receiving them as arguments.
                m_useSelectedFeatures = m_paramsSupport.GetBoolValue(IN_USE_SELECTED);
                m_custFC = m_paramsSupport.DecodeFeatureClass(CGSR_IN_CUST_LAYER);
                m_outRepFile = m_paramsSupport.GetGPValueAsText(CGSR_REPORT_FILE);
                m_outRepTitle = m_paramsSupport.GetStringValue(CGSR_REPORT_TITLE);

                if (DatasetUtilities.CurrentDataset == null)
                {
                    throw new BAGPException(80014);
                }

                // Reads the report task's text templates. Their placeholder tokens COUNT, PRC, ID,
                // NAME and ABBR are replaced with computed values when the left column is
                // assembled.
                IDSTask task = DatasetUtilities.CurrentDataset.Tasks.FindTaskByID("Reports").SubTasks.FindTaskByID("Reports.CustomerGeographicSummaryReport");
                string reportTitle = task.SimpleProperties.GetValueByName("Desc.Heading");
                string sectionA = task.SimpleProperties.GetValueByName("A.Section");
                string sectionB = task.SimpleProperties.GetValueByName("B.Section");
                string sectionC = task.SimpleProperties.GetValueByName("C.Section");
                string sectionD = task.SimpleProperties.GetValueByName("D.Section");
                string sectionE = task.SimpleProperties.GetValueByName("E.Section");
                string sectionF = task.SimpleProperties.GetValueByName("F.Section");
                string nameTables = task.SimpleProperties.GetValueByName("Abs.NamesTables");
                string stateSentence = task.SimpleProperties.GetValueByName("Abs.HighestState");
                string masSentence = task.SimpleProperties.GetValueByName("Abs.MASName");
                string propDensitySentence = task.SimpleProperties.GetValueByName("Abs.StateProp");

                // The first array property lists the geography layers, one complex property per
                // layer.
                IDSArrayProperty layersData = task.ArrayProperties.GetProperty(0);
                if (layersData.Count < 1)
                {
                    throw new BAGPUserInfoException(80170);
                }
                int i;
                // FillLayerInfo replaces each slot through ref with a newly built LayerInfo.
                for (i = 0; i < layersData.Count; i++)
                {
                    FillLayerInfo(layersData.GetProperty(i), ref infoArray[i]);
                }

                enumerator.Current.Finish();
                enumerator.MoveNext();
                enumerator.Current.Start();

                // The progress message shows the layer caption, and each DoStep advances the
                // four-step counting iteration.
                for (i = 0; i < layersData.Count; i++)
                {
                    ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_PROCESS_LAYER", this) + infoArray[i].captionString);
                    FillTop20Array(ref infoArray[i]);
                    ((IIteration)enumerator.Current).DoStep();
                }

                enumerator.Current.Finish();
                enumerator.MoveNext();
                enumerator.Current.Start();

                // The template metadata folder for "Geographic Summary" must exist before any
                // report output is created.
                string reportMDDir = ReportFrameworkUtilities.GetReportTemplateMetadataDir("Geographic Summary");
                if (!Directory.Exists(reportMDDir))
                {
                    throw new BAGPUserInfoException(80027);
                }

                // The deserialized template holds the tables and report variables filled below; it
                // is then handed to CreateReport.
                ReportTemplateMetadata templateMetadata = ReportTemplateMetadata.Deserialize(reportMDDir);

                // The output file path is split into folder and file name for the report folder.
                // The items it creates are recorded in m_outputItems.
                IReportMetadata reportMetadata = ReportFrameworkUtilities.CreateReportFolder(templateMetadata, Path.GetDirectoryName(m_outRepFile), Path.GetFileName(m_outRepFile), m_outRepTitle, out var resultingItems);
                m_outputItems.AddRange(resultingItems);

                // Any exception while filling the template surfaces as a single BAGPException with
                // code 80171 and no inner exception.
                try
                {
                    // Variable names are built as names[row] + tables[index] + columns[col]. For
                    // example, index 1, rowIndex 1 and column 2 give "NonCountiesPercent".
                    string[] names = new string[] {"Other", "Non"};
                    string[] tables = new string[] { "States", "Counties", "ZIPCodes", "CBSA" };
                    string[] columns = new string[] { "Name", "Count", "Percent" };
                    // Two fixed decimals; for example, 12.3456 is written as "12.35".
                    string perFormat = "{0:f2}";
                    // The template tables are named "layers0" to "layers3". A missing table is
                    // skipped, but its progress step is still taken so the step count stays at
                    // four.
                    for (int index = 0; index < 4; index++)
                    {
                        ReportTemplateMetadata.ReportTableInfo dataTableByProgName = templateMetadata.GetDataTableByProgName("layers" + index);
                        if (dataTableByProgName != null)
                        {
                            // Field positions are resolved by their programmatic names in the
                            // template table, not by fixed column order.
                            int fieldIndex = dataTableByProgName.GetFieldByProgName("ID").FieldIndex;
                            int nameFieldIndex = dataTableByProgName.GetFieldByProgName("NAME").FieldIndex;
                            int countFieldIndex = dataTableByProgName.GetFieldByProgName("_COUNT_").FieldIndex;
                            int percentFieldIndex = dataTableByProgName.GetFieldByProgName("_PERCENT_").FieldIndex;
                            ITable iTable = dataTableByProgName.ITable;
                            // A buffered insert cursor is used, with one row buffer reused for
                            // every row; each insert overwrites the buffer's values.
                            ICursor table = iTable.Insert(true);
                            IRowBuffer rowBuffer = iTable.CreateRowBuffer();
                            // Only the top rows are written, and ID is the row's rank position j.
                            // Slots with blank text (zero counts or unfilled ranks) are skipped,
                            // so IDs can have gaps.
                            for (int j = 0; j < infoArray[index].notesCount; j++)
                            {
                                GeoInfo info = infoArray[index].tableData[j];
                                if (!string.IsNullOrWhiteSpace(info.stringData))
                                {
                                    rowBuffer.set_Value(fieldIndex, j);
                                    rowBuffer.set_Value(nameFieldIndex, info.stringData);
                                    rowBuffer.set_Value(countFieldIndex, info.Count);
                                    rowBuffer.set_Value(percentFieldIndex, info.Percent);
                                    table.InsertRow(rowBuffer);
                                }
                            }

                            // The two slots after the top rows are the "Other" row (index
                            // notesCount) and the "None" row (notesCount + 1). They go into text
                            // variables, not table rows.
                            for (int rowIndex = 0; rowIndex < 2; rowIndex++)
                            {
                                GeoInfo summaryInfo = infoArray[index].tableData[infoArray[index].notesCount + rowIndex];
                                templateMetadata.ReportVariables[names[rowIndex] + tables[index] + columns[0]].Text = summaryInfo.stringData;
                                templateMetadata.ReportVariables[names[rowIndex] + tables[index] + columns[1]].Text = summaryInfo.Count.ToString();
                                templateMetadata.ReportVariables[names[rowIndex] + tables[index] + columns[2]].Text = string.Format(perFormat, summaryInfo.Percent);
                            }

                            // The COM objects are released now rather than waiting for garbage
                            // collection, since the loop opens a new table, cursor and buffer per
                            // layer.
                            if (Marshal.IsComObject(iTable)) Marshal.ReleaseComObject(iTable);
                            if (Marshal.IsComObject(table)) Marshal.ReleaseComObject(table);
                            if (Marshal.IsComObject(rowBuffer)) Marshal.ReleaseComObject(rowBuffer);
                        }
                        ((IIteration)enumerator.Current).DoStep();
                    }

                    // NAMEL0 to NAMEL3 receive the four layer captions.
                    for (int j = 0; j < 4; j++)
                    {
                        templateMetadata.ReportVariables["NAMEL" + j].Text = infoArray[j].captionString;
                    }

                    // Builds the left column text: the heading, then sections A to F separated by
                    // blank lines. Each section takes its numbers from one layer's rows and its
                    // ID, NAME and ABBR from that layer's top-ranked area.
                    StringBuilder builder = new StringBuilder();
                    builder.AppendLine(reportTitle);
                    builder.AppendLine();
                    // Section A uses layer 0's top row. N0 gives a grouped whole number, such as
                    // 1234 becoming "1,234" under a culture that groups with commas; N uses the
                    // culture's default decimal count.
                    sectionA = sectionA.Replace("COUNT", infoArray[0].tableData[0].Count.ToString("N0"));
                    sectionA = sectionA.Replace("PRC", infoArray[0].tableData[0].Percent.ToString("N"));
                    sectionA = sectionA.Replace("ID", infoArray[0].ID);
                    sectionA = sectionA.Replace("NAME", infoArray[0].NAME);
                    sectionA = sectionA.Replace("ABBR", infoArray[0].ABBR);
                    builder.AppendLine(sectionA);
                    builder.AppendLine();
                    sectionB = sectionB.Replace("COUNT", infoArray[1].tableData[0].Count.ToString("N0"));
                    sectionB = sectionB.Replace("PRC", infoArray[1].tableData[0].Percent.ToString("N"));
                    sectionB = sectionB.Replace("ID", infoArray[1].ID);
                    sectionB = sectionB.Replace("NAME", infoArray[1].NAME);
                    sectionB = sectionB.Replace("ABBR", infoArray[1].ABBR);
                    builder.AppendLine(sectionB);
                    builder.AppendLine();
                    // Section C is inserted as written, with no substitutions.
                    builder.AppendLine(sectionC);
                    builder.AppendLine();
                    sectionD = sectionD.Replace("COUNT", infoArray[2].tableData[0].Count.ToString("N0"));
                    sectionD = sectionD.Replace("PRC", infoArray[2].tableData[0].Percent.ToString("N"));
                    sectionD = sectionD.Replace("ID", infoArray[2].ID);
                    sectionD = sectionD.Replace("NAME", infoArray[2].NAME);
                    sectionD = sectionD.Replace("ABBR", infoArray[2].ABBR);
                    builder.AppendLine(sectionD);
                    builder.AppendLine();
                    // Section E uses layer 2's "Other" row (index notesCount) rather than its top
                    // row.
                    sectionE = sectionE.Replace("COUNT", infoArray[2].tableData[infoArray[2].notesCount].Count.ToString("N0"));
                    sectionE = sectionE.Replace("PRC", infoArray[2].tableData[infoArray[2].notesCount].Percent.ToString("N"));
                    builder.AppendLine(sectionE);
                    builder.AppendLine();
                    sectionF = sectionF.Replace("COUNT", infoArray[3].tableData[0].Count.ToString("N0"));
                    sectionF = sectionF.Replace("PRC", infoArray[3].tableData[0].Percent.ToString("N"));
                    sectionF = sectionF.Replace("ID", infoArray[3].ID);
                    sectionF = sectionF.Replace("NAME", infoArray[3].NAME);
                    sectionF = sectionF.Replace("ABBR", infoArray[3].ABBR);
                    builder.Append(sectionF);
                    templateMetadata.ReportVariables["LeftColumnText"].Text = builder.ToString();
                    templateMetadata.ReportVariables["NAME1"].Text = nameTables;
                    // F2 always shows two decimals; for example, 37.5 becomes "37.50".
                    stateSentence = stateSentence.Replace("PRC", infoArray[0].tableData[0].Percent.ToString("F2"));
                    stateSentence = stateSentence.Replace("NAME", infoArray[0].NAME);
                    templateMetadata.ReportVariables["NAME2"].Text = stateSentence;
                    masSentence = masSentence.Replace("NAME", infoArray[3].NAME);
                    masSentence = masSentence.Replace("PRC", infoArray[3].tableData[0].Percent.ToString("F2"));
                    templateMetadata.ReportVariables["NAME3"].Text = masSentence;
                    propDensitySentence = propDensitySentence.Replace("NAME", infoArray[0].NAME);
                    templateMetadata.ReportVariables["NAME4"].Text = propDensitySentence;
                }
                catch
                {
                    throw new BAGPException(80171);
                }

                // Collects, waits for pending finalizers, then collects again; the second pass
                // reclaims objects whose finalizers ran during the first.
                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();
                System.GC.Collect();

                // Builds the report files from the filled template in the formats held by
                // ReportFormats, and records the created items.
                ReportFrameworkUtilities.CreateReport(reportMetadata, templateMetadata, out resultingItems, ReportFormats);
                m_outputItems.AddRange(resultingItems);

                // When the extension is available, the new report folder is registered with it;
                // otherwise this step is skipped.
                IBAReportsAdds baExtension = (IBAReportsAdds)Utilities.GetBAExtension();
                if(baExtension!=null)
                {
                    baExtension.AddGeneratedReports(new string[] { reportMetadata.FolderPath });
                }
            }
            catch (CancelException)
            {
                throw;
            }
            catch (OutOfMemoryException outOfMemory)
            {
                throw new BAGPException( 426, outOfMemory);
            }
        }

        /// <summary>
        /// Returns a path inside the next numbered folder named folderName_N under the report root,
        /// one past the highest existing N. For example, existing folders Rep_0 and Rep_3 give
        /// Rep_4\fileName. An empty report root returns an empty string, and any exception during
        /// the scan falls back to an unnumbered folderName folder.
        /// </summary>
        public string GetDefaultReportPath(string folderName, string fileName)
        {
            string reportFolderPath = ReportFrameworkUtilities.GetReportFolderPath();
            if (reportFolderPath == string.Empty)
            {
                return string.Empty;
            }

            try
            {
                int highestIndex = 0;
                string[] directories = Directory.GetDirectories(reportFolderPath, folderName + "_*");
                if (directories.Length == 0)
                {
                    // With no matching folders, numbering starts at _0.
                    return reportFolderPath + @"\" + folderName + @"_0\" + fileName;
                }
                // startIndex points at the underscore after folderName, and the +1 in the
                // Substring call skips it. For example, root "C:\R" (4 characters) with folder
                // "Rep" gives 4 + 1 + 3 = 8, so "C:\R\Rep_3" yields "3".
                int startIndex = reportFolderPath.Length + 1 + folderName.Length;
                int folderIndex = 0;
                for (int i = 0; i < directories.Length; i++)
                {
                    try
                    {
                        // A suffix that does not parse as an integer, such as "Rep_old", counts as
                        // 0 and so never raises the highest index.
                        folderIndex = int.Parse(directories[i].Substring(startIndex + 1));
                    }
                    catch
                    {
                        folderIndex = 0;
                    }
                    if (highestIndex < folderIndex)
                    {
                        highestIndex = folderIndex;
                    }
                }
                return reportFolderPath + @"\" + folderName + @"_" + (highestIndex + 1) + @"\" + fileName;
            }
            catch
            {
                return reportFolderPath + @"\" + folderName + @"\" + fileName;
            }
        }

        /// <summary>
        /// Builds a LayerInfo from one layer entry. It reads the dataset name, caption, row
        /// template, Other and None labels, and the attribute field names from the entry's first
        /// complex property. A non-numeric NotesCount, or any other failure, reaches the caller
        /// wrapped as BAGPException 80173.
        /// </summary>
        private void FillLayerInfo(IDSComplexProperty layerData, ref LayerInfo layerInfo)
        {
            try
            {
                layerInfo = new LayerInfo();
                layerInfo.datasetName = layerData.Name;
                layerInfo.captionString = layerData.Caption;
                layerInfo.templateString = layerData.SimpleProperties.GetValueByName("Template");
                layerInfo.otherString = layerData.SimpleProperties.GetValueByName("Other");
                layerInfo.noneString = layerData.SimpleProperties.GetValueByName("None");
                layerInfo.IDField = layerData.ComplexProperties.GetProperty(0).SimpleProperties.GetValueByName("ID");
                layerInfo.NAMEField = layerData.ComplexProperties.GetProperty(0).SimpleProperties.GetValueByName("NAME");
                layerInfo.ABBRField = layerData.ComplexProperties.GetProperty(0).SimpleProperties.GetValueByName("ABBR");
                layerInfo.notesCount = int.Parse(layerData.SimpleProperties.GetValueByName("NotesCount"));

                // At least one attribute field must be configured. The user-info exception thrown
                // here is also caught by the general handler below and wrapped in code 80173.
                if (layerInfo.IDField == string.Empty && layerInfo.NAMEField == string.Empty && layerInfo.ABBRField == string.Empty)
                {
                    throw new BAGPUserInfoException(80172, null, layerInfo.datasetName);
                }

                // Slots for notesCount top rows plus Other and None; for example, a NotesCount of
                // 20 gives 22 slots, with Other at 20 and None at 21. Every slot starts with empty
                // text, so ranks left unfilled are skipped when the table rows are written.
                layerInfo.tableData = new GeoInfo[layerInfo.notesCount + 2];
                for (int i = 0; i < (layerInfo.notesCount + 2); i++)
                {
                    layerInfo.tableData[i] = new GeoInfo(string.Empty);
                }
            }
            catch (OutOfMemoryException outOfMemory)
            {
                throw new BAGPException(426, outOfMemory);
            }
            catch (Exception exception)
            {
                throw new BAGPException( 80173, exception);
            }
        }

        /// <summary>
        /// For one layer, counts the customers inside each layer feature, ranks the features by
        /// count and stores the top notesCount entries in tableData. The rest is summed into Other,
        /// and the remaining customers are placed in None. A customer is counted in at most one
        /// feature, the first the layer cursor returns. Exceptions other than cancellation and
        /// out-of-memory, including the user-info ones thrown here, become BAGPException 80161.
        /// </summary>
        private void FillTop20Array(ref LayerInfo layerInfo)
        {
            try
            {
                IDataQuery baDataQuery = DatasetUtilities.GetBADataQuery();
                IFeatureClass featureClass = baDataQuery.get_FeatureClass(layerInfo.datasetName, DatasetUtilities.CurrentDatasetID);
                ISpatialFilter spatialFilter = new SpatialFilterClass();
                // A clone of the analysis extent is passed on, leaving the environment's own
                // geometry object out of that call.
                IClone clone = Utilities.GetAnalysisExtent(m_paramsSupport.EnvManager) as IClone;
                if (clone != null)
                {
                    clone = clone.Clone();
                }
                Utilities.ApplySAGeometryFilter(spatialFilter, featureClass, clone as IGeometry);

                // Without an analysis extent, the filter becomes the envelope of every customer
                // shape. Layer features that do not intersect that envelope are never visited.
                if (spatialFilter.Geometry == null)
                {
                    IGeometry geometry = new GeometryBagClass();
                    IQueryFilter filter = new QueryFilterClass();
                    filter.SubFields = m_custFC.ShapeFieldName;
                    IFeatureCursor cursor = m_custFC.Search(filter, true);
                    // The insertion position does not matter here, because only the bag's envelope
                    // is used.
                    object before = 0;
                    object after = Type.Missing;
                    geometry.SpatialReference = (m_custFC as IGeoDataset).SpatialReference;
                    for (IFeature custFeature = cursor.NextFeature(); custFeature != null; custFeature = cursor.NextFeature())
                    {
                        (geometry as IGeometryCollection).AddGeometry(custFeature.ShapeCopy, ref before, ref after);
                    }
                    spatialFilter.Geometry = (geometry as IGeometry).Envelope;
                    spatialFilter.SpatialRel = esriSpatialRelEnum.esriSpatialRelIntersects;
                    spatialFilter.GeometryField = featureClass.ShapeFieldName;
                }
                // The layer query fetches only the shape, the OID and the configured attribute
                // fields.
                spatialFilter.SubFields = featureClass.ShapeFieldName;
                if (featureClass.HasOID)
                {
                    spatialFilter.AddField(featureClass.OIDFieldName);
                }
                if (layerInfo.IDField != string.Empty)
                {
                    spatialFilter.AddField(layerInfo.IDField);
                }
                if (layerInfo.NAMEField != string.Empty)
                {
                    spatialFilter.AddField(layerInfo.NAMEField);
                }
                if (layerInfo.ABBRField != string.Empty)
                {
                    spatialFilter.AddField(layerInfo.ABBRField);
                }
                IFeatureCursor layerCursor = featureClass.Search(spatialFilter, true);
                // The layer's feature count under the same filter sizes infoArray, one slot per
                // returned layer feature.
                int layerFeatureCount = featureClass.FeatureCount(spatialFilter);
                // The denominator counts customers passing the layer filter plus those with a null
                // or empty shape. For example, 900 customers in range plus 100 without a shape
                // give 1000, so a count of 45 becomes 4.5 percent.
                int totalCount = m_custFC.FeatureCount(spatialFilter) + GetNonGeocodedRecordsCount(m_custFC);
                if (totalCount < 1)
                {
                    throw new BAGPUserInfoException(80174);
                }
                // A value of -1 marks a field that is not configured; these indexes are only read
                // when the matching field name is non-empty.
                int idIndex = -1;
                int nameIndex = -1;
                int abbrIndex = -1;
                if (layerInfo.IDField != string.Empty)
                {
                    idIndex = layerCursor.FindField(layerInfo.IDField);
                }
                if (layerInfo.NAMEField != string.Empty)
                {
                    nameIndex = layerCursor.FindField(layerInfo.NAMEField);
                }
                if (layerInfo.ABBRField != string.Empty)
                {
                    abbrIndex = layerCursor.FindField(layerInfo.ABBRField);
                }
                IFeature layerFeature = layerCursor.NextFeature();
                // The same filter is now reused for the customer queries, so its fields switch to
                // the customer OID and shape, and its geometry is set per layer feature below.
                spatialFilter.SubFields = m_custFC.OIDFieldName;
                spatialFilter.AddField(m_custFC.ShapeFieldName);
                GeoInfo[] infoArray = new GeoInfo[layerFeatureCount];
                int infoCount = 0;
                // Holds the OIDs of customers already counted. A customer inside two overlapping
                // layer features counts only for the first one visited.
                Hashtable hashtable = new Hashtable();
                // When an analysis extent exists, a clone is projected into the customer spatial
                // reference, and only customers it fully contains are counted.
                IGeometry analysisExtent = Utilities.GetAnalysisExtent(m_paramsSupport.EnvManager);
                if (analysisExtent != null)
                {
                    analysisExtent = Utilities.Clone(analysisExtent) as IGeometry;
                    ISpatialReference spatialReference = (m_custFC as IGeoDataset).SpatialReference;
                    analysisExtent.Project(spatialReference);
                }
                IRelationalOperator extentOperator = analysisExtent as IRelationalOperator;
                // In selected-only mode, the denominator becomes the selection size, replacing the
                // non-geocoded addition. If the selection cannot be read, it is treated as empty
                // and triggers exception 80175.
                if (m_useSelectedFeatures)
                {
                    IFeatureSelection selection = m_paramsSupport.DecodeFeatureLayer(CGSR_IN_CUST_LAYER) as IFeatureSelection;
                    int selectedCount = 0;
                    try
                    {
                        selectedCount = selection.SelectionSet.Count;
                    }
                    catch
                    {
                    }
                    totalCount = selectedCount;
                    int gcCounter = 0;
                    if (selectedCount > 0)
                    {
                        int custCount = 0;
                        while (layerFeature != null)
                        {
                            // The post-increment tests the old value, so the first collection
                            // happens on the 101st feature, and then again after every further
                            // 101.
                            if (gcCounter++ == 100)
                            {
                                System.GC.Collect();
                                System.GC.WaitForPendingFinalizers();
                                System.GC.Collect();
                                gcCounter = 0;
                            }

                            ITopologicalOperator2 shape = layerFeature.Shape as ITopologicalOperator2;
                            shape.Simplify();
                            // The row text starts as the layer's template, and its placeholders
                            // are replaced once the count is known.
                            infoArray[infoCount] = new GeoInfo(layerInfo.templateString);

                            // Features with an empty or non-relational shape do not advance
                            // infoCount, so the next feature reuses the same slot.
                            if (layerFeature.Shape is IRelationalOperator && !layerFeature.Shape.IsEmpty)
                            {
                                try
                                {
                                    custCount = 0;
                                    ISelectionSet selectionSet = selection.SelectionSet;
                                    spatialFilter.Geometry = layerFeature.ShapeCopy;
                                    selectionSet.Search(spatialFilter, true, out ICursor selectedCursor);
                                    IRow row = null;
                                    while ((row = selectedCursor.NextRow()) != null)
                                    {
                                        IFeature feature = row as IFeature;
                                        if (extentOperator == null || extentOperator.Contains(feature.Shape))
                                        {
                                            custCount++;
                                            // Each counted customer is added and then taken back
                                            // out if its OID was already claimed by an earlier
                                            // layer feature.
                                            if (hashtable.Contains(row.OID))
                                            {
                                                custCount--;
                                            }
                                            else
                                            {
                                                hashtable.Add(row.OID, 0);
                                            }
                                        }
                                    }
                                    infoArray[infoCount].Count = custCount;
                                    // Areas with no customers get blank text, which keeps them out
                                    // of the written table rows.
                                    if (custCount != 0)
                                    {
                                        if (layerInfo.IDField != string.Empty)
                                        {
                                            infoArray[infoCount].ID = layerFeature.get_Value(idIndex).ToString();
                                            infoArray[infoCount].stringData = infoArray[infoCount].stringData.Replace("ID", infoArray[infoCount].ID);
                                        }
                                        if (layerInfo.NAMEField != string.Empty && (custCount != 0))
                                        {
                                            infoArray[infoCount].NAME = layerFeature.get_Value(nameIndex).ToString();
                                            infoArray[infoCount].stringData = infoArray[infoCount].stringData.Replace("NAME", infoArray[infoCount].NAME);
                                        }
                                        if (layerInfo.ABBRField != string.Empty)
                                        {
                                            infoArray[infoCount].ABBR = layerFeature.get_Value(abbrIndex).ToString();
                                            infoArray[infoCount].stringData = infoArray[infoCount].stringData.Replace("ABBR", infoArray[infoCount].ABBR);
                                        }
                                    }
                                    else
                                    {
                                        infoArray[infoCount].stringData = string.Empty;
                                    }
                                    // For example, 45 customers out of a total of 1000 give 4.5
                                    // percent.
                                    infoArray[infoCount].Percent = (100.0 * infoArray[infoCount].Count) / totalCount;
                                    infoCount++;
                                }
                                catch
                                {
                                    // A failure zeroes the slot without advancing infoCount, so
                                    // the next feature overwrites it.
                                    infoArray[infoCount].stringData = string.Empty;
                                    infoArray[infoCount].Count = 0;
                                    infoArray[infoCount].Percent = 0.0;
                                    infoArray[infoCount].NAME = "";
                                    infoArray[infoCount].ID = "";
                                    infoArray[infoCount].ABBR = "";
                                }
                            }
                            layerFeature = layerCursor.NextFeature();
                        }
                    }
                    else
                    {
                        throw new BAGPUserInfoException(80175);
                    }
                }
                else
                {
                    int gcCounter = 0;
                    while (layerFeature != null)
                    {
                        if (gcCounter++ == 100)
                        {
                            System.GC.Collect();
                            System.GC.WaitForPendingFinalizers();
                            System.GC.Collect();
                            gcCounter = 0;
                        }

                        // This branch simplifies the shape copy that is actually used as the query
                        // geometry, and ignores any failure to simplify it.
                        IGeometry layerShape = layerFeature.ShapeCopy;
                        if (layerShape is IRelationalOperator && !layerShape.IsEmpty)
                        {
                            try
                            {
                                ITopologicalOperator2 topoOperator = layerShape as ITopologicalOperator2;
                                topoOperator.Simplify();
                            }
                            catch
                            {
                            }
                            try
                            {
                                infoArray[infoCount] = new GeoInfo(layerInfo.templateString);
                                spatialFilter.Geometry = layerShape;
                                int custCount = 0;
                                // A non-recycling cursor, so each returned customer feature is a
                                // separate object.
                                IFeatureCursor custCursor = m_custFC.Search(spatialFilter, false);
                                IFeature custFeature = null;
                                while ((custFeature = custCursor.NextFeature()) != null)
                                {
                                    if (extentOperator == null || extentOperator.Contains(custFeature.Shape))
                                    {
                                        custCount++;
                                        if (hashtable.Contains(custFeature.OID))
                                        {
                                            custCount--;
                                        }
                                        else
                                        {
                                            hashtable.Add(custFeature.OID, 0);
                                        }
                                    }
                                }
                                try
                                {
                                    infoArray[infoCount].Count = custCount;
                                }
                                catch
                                {
                                    infoArray[infoCount].Count = 0;
                                }
                                if (infoArray[infoCount].Count != 0)
                                {
                                    if (layerInfo.IDField != string.Empty)
                                    {
                                        infoArray[infoCount].ID = layerFeature.get_Value(idIndex).ToString();
                                        infoArray[infoCount].stringData = infoArray[infoCount].stringData.Replace("ID", infoArray[infoCount].ID);
                                    }
                                    if (layerInfo.NAMEField != string.Empty)
                                    {
                                        infoArray[infoCount].NAME = layerFeature.get_Value(nameIndex).ToString();
                                        infoArray[infoCount].stringData = infoArray[infoCount].stringData.Replace("NAME", infoArray[infoCount].NAME);
                                    }
                                    if (layerInfo.ABBRField != string.Empty)
                                    {
                                        infoArray[infoCount].ABBR = layerFeature.get_Value(abbrIndex).ToString();
                                        infoArray[infoCount].stringData = infoArray[infoCount].stringData.Replace("ABBR", infoArray[infoCount].ABBR);
                                    }
                                }
                                else
                                {
                                    infoArray[infoCount].stringData = string.Empty;
                                }
                                infoArray[infoCount].Percent = (100.0 * infoArray[infoCount].Count) / totalCount;
                                infoCount++;
                            }
                            catch
                            {
                                infoArray[infoCount].stringData = string.Empty;
                                infoArray[infoCount].Count = 0;
                                infoArray[infoCount].Percent = 0.0;
                                infoArray[infoCount].NAME = "";
                                infoArray[infoCount].ID = "";
                                infoArray[infoCount].ABBR = "";
                            }
                        }
                        layerFeature = layerCursor.NextFeature();
                    }
                }
                // Slots never filled because their features were skipped get an empty GeoInfo with
                // a count of 0, so the comparer never sees null and these slots sort to the end.
                for (int i = 0; i < infoArray.Length; i++)
                {
                    if (infoArray[i] == null)
                    {
                        infoArray[i] = new GeoInfo();
                    }
                }
                if (infoArray.Length > 1)
                {
                    GeoInfoItemComparer comparer = new GeoInfoItemComparer();
                    Array.Sort(infoArray, comparer);
                }
                // The number of top rows is the smaller of the counted areas and notesCount; for
                // example, 8 counted areas with a notesCount of 20 give 8 rows.
                int topCount = (infoCount < layerInfo.notesCount) ? infoCount : layerInfo.notesCount;
                double topPercent = 0.0;
                int topTotalCount = 0;
                for (int j = 0; j < topCount; j++)
                {
                    // Top row labels are indented by two spaces.
                    infoArray[j].stringData = "  " + infoArray[j].stringData;
                    layerInfo.tableData[j] = infoArray[j];
                    topTotalCount += infoArray[j].Count;
                    topPercent += infoArray[j].Percent;
                }
                double otherPercent = 0.0;
                int otherCount = 0;
                // Other sums every slot from index notesCount to the end. For example, 50 slots
                // with a notesCount of 20 sum indexes 20 to 49, and the empty filler slots add 0.
                for (int k = layerInfo.notesCount; k < infoArray.Length; k++)
                {
                    otherPercent += infoArray[k].Percent;
                    otherCount += infoArray[k].Count;
                }
                // The layer-level ID, NAME and ABBR come from the top-ranked area and feed the
                // section sentences.
                if (infoArray.Length > 0)
                {
                    if (layerInfo.IDField != string.Empty)
                    {
                        layerInfo.ID = infoArray[0].ID;
                    }
                    if (layerInfo.NAMEField != string.Empty)
                    {
                        layerInfo.NAME = infoArray[0].NAME;
                    }
                    if (layerInfo.ABBRField != string.Empty)
                    {
                        layerInfo.ABBR = infoArray[0].ABBR;
                    }
                }
                layerInfo.tableData[layerInfo.notesCount].Percent = otherPercent;
                layerInfo.tableData[layerInfo.notesCount].Count = otherCount;
                layerInfo.tableData[layerInfo.notesCount].stringData = layerInfo.otherString;
                // None takes whatever top and Other do not cover. For example, a total of 1000, a
                // top count of 700 and an Other count of 200 give a None count of 100, which
                // includes customers without a shape or outside every layer feature.
                layerInfo.tableData[layerInfo.notesCount + 1].Percent = (100.0 - topPercent) - otherPercent;
                layerInfo.tableData[layerInfo.notesCount + 1].Count = (totalCount - topTotalCount) - otherCount;
                layerInfo.tableData[layerInfo.notesCount + 1].stringData = layerInfo.noneString;
            }
            catch (CancelException)
            {
                throw;
            }
            catch (OutOfMemoryException outOfMemory)
            {
                throw new BAGPException( 426, outOfMemory);
            }
            catch (Exception exception)
            {
                throw new BAGPException(80161, exception);
            }
        }

        /// <summary>
        /// Scans every customer feature, reading only the shape field, and counts those whose shape
        /// is null or empty. The cursor is released before returning.
        /// </summary>
        private int GetNonGeocodedRecordsCount(IFeatureClass featureClass)
        {
            IQueryFilter queryFilter = new QueryFilterClass();
            queryFilter.SubFields = featureClass.ShapeFieldName;
            IFeatureCursor featureCursor = featureClass.Search(queryFilter, true);
            IFeature nextFeature = featureCursor.NextFeature();

            int count = 0;
            while (nextFeature != null)
            {
                IGeometry shape = nextFeature.Shape;
                if (shape == null)
                    count++;
                else if (shape.IsEmpty)
                    count++;

                nextFeature = featureCursor.NextFeature();
            }

            if (Marshal.IsComObject(featureCursor)) Marshal.ReleaseComObject(featureCursor);
            return count;
        }

        /// <summary>
        /// If the first geometry is null, returns the second unchanged. Otherwise it projects the
        /// first into the second's spatial reference, modifying that object in place. Clearing
        /// IsKnownSimple makes Simplify actually run on both inputs and on the two-dimensional
        /// intersection result.
        /// </summary>
        private IGeometry IntersectGeometries(IGeometry pGeom1, IGeometry pGeom2)
        {
            if (pGeom1 == null)
            { return pGeom2; }

            ITopologicalOperator2 pTopoOp2;

            pGeom1.Project(pGeom2.SpatialReference);
            
            pTopoOp2 = (ITopologicalOperator2)pGeom1;
            pTopoOp2.IsKnownSimple = false;
            pTopoOp2.Simplify();

            pTopoOp2 = (ITopologicalOperator2)pGeom2;
            pTopoOp2.IsKnownSimple = false;
            pTopoOp2.Simplify();
  
            pTopoOp2 = (ITopologicalOperator2)pGeom1;
            IGeometry pIntersectGeom = pTopoOp2.Intersect(pGeom2, esriGeometryDimension.esriGeometry2Dimension);
            pTopoOp2 = (ITopologicalOperator2)pIntersectGeom;
            pTopoOp2.IsKnownSimple = false;
            pTopoOp2.Simplify();

            return pIntersectGeom;
        }

        /// <summary>
        /// Releases the customer feature class's COM reference after the base cleanup.
        /// </summary>
        protected override void CleanUpFunction()
        {
            base.CleanUpFunction();
            if (Marshal.IsComObject(m_custFC)) Marshal.ReleaseComObject(m_custFC);
        }

        /// <summary>
        /// Holds one ranked row: its label text, customer count, percent and the area's attribute
        /// values. The one-argument constructor leaves NAME, ID and ABBR null until a non-zero
        /// count fills them.
        /// </summary>
        private class GeoInfo
        {
            public string stringData;
            public int Count;
            public double Percent;
            public string NAME;
            public string ID;
            public string ABBR;

            public GeoInfo()
            {
                stringData = "";
                Count = 0;
                Percent = 0.0;
                NAME = "";
                ID = "";
                ABBR = "";
            }

            public GeoInfo(string str)
            {
                stringData = str;
                Count = 0;
                Percent = 0.0;
            }
        }

        /// <summary>
        /// Sorts by count in descending order: a smaller x returns 1, so it moves after y. For
        /// example, counts 5, 12 and 7 sort to 12, 7 and 5. Equal counts compare as 0, so the order
        /// among ties is not fixed.
        /// </summary>
        private class GeoInfoItemComparer : IComparer
        {
            public GeoInfoItemComparer()
            {
            }

            public int Compare(object x, object y)
            {
                if (((GeoInfo)x).Count < ((GeoInfo)y).Count)
                {
                    return 1;
                }
                if (((GeoInfo)x).Count == ((GeoInfo)y).Count)
                {
                    return 0;
                }
                return -1;
            }
        }

        /// <summary>
        /// Holds one geography layer's settings from the dataset and its computed results. String
        /// fields start empty so the empty-string checks elsewhere mean "not configured", and
        /// tableData stays null until FillLayerInfo sizes it.
        /// </summary>
        private class LayerInfo
        {
            public GeoInfo[] tableData = null;
            public string datasetName;
            public string captionString;
            public string templateString;
            public string otherString;
            public string noneString;
            /// <summary>
            /// The number of top rows to keep, and also the index of the Other slot in tableData.
            /// </summary>
            public int notesCount;
            public string NAME;
            public string ABBR;
            public string ID;
            /// <summary>
            /// Attribute field names in the layer's feature class; an empty name means that value
            /// is neither queried nor substituted.
            /// </summary>
            public string IDField;
            public string NAMEField;
            public string ABBRField;

            public LayerInfo()
            {
                captionString = string.Empty;
                templateString = string.Empty;
                otherString = string.Empty;
                noneString = string.Empty;
                datasetName = string.Empty;
                IDField = string.Empty;
                NAMEField = string.Empty;
                ABBRField = string.Empty;
                NAME = string.Empty;
                ABBR = string.Empty;
                ID = string.Empty;
            }
        }
    }
}
