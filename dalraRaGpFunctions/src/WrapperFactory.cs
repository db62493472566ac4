/*
 * Turns rows from a shared WrapperDataSupport into one of several outputs. A factory picks the
 * wrapper by format, gives it the support object and calls Create, so Save can later pull the
 * remaining rows from that same support. The table wrapper builds a table schema from the title
 * row, skipping wasted columns. It then creates the table in a file or personal geodatabase
 * workspace and inserts each data row. The report wrapper puts the first row into report text and
 * the later rows into a benchmark report table with format codes, then produces the report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using dalraRa.Common;
using static dalraRa.Common.ReportTemplateMetadata;
using dalraRa.ReportingRuntime;
using dalraRa.ReportTemplates;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;

namespace dalraRa.GpFunctions
{
    /// <summary>
    /// Describes one requested output: its format, target path and title, as passed to the factory.
    /// </summary>
    internal struct OutFiles
    {
        public OutFiles(OutFormats format, string fileName, string title)
        {
            Format = format; FileName = fileName; Title = title;
        }

        public OutFormats Format;
        public string FileName;
        public string Title;
    }

    internal class WrapperFactory
    {
        public IWrapper CreateWrapper(OutFiles desc, WrapperDataSupport support, ITrackCancel trackCancel)
        {
            IWrapper instance = null;

            switch (desc.Format)
            {
                case OutFormats.createExcel: instance = new WrapperExcel(); break;
                case OutFormats.createTable: instance = new WrapperTable(); break;
                case OutFormats.createReport: instance = new WrapperReport(); break;
            }

            // Support must be assigned before Create, because every Create reads m_support.
            instance.Support = support;

            instance.Create(desc.FileName, desc.Title,trackCancel);
            return instance;
        }
    }

    internal class WrapperTable : IWrapper
    {
        private WrapperDataSupport m_support;
        private ITable m_table;
        /// <summary>
        /// Maps each output position to the field index in the created table; filled in Create and
        /// read by Save.
        /// </summary>
        private List<int> m_fieldIndexes = new List<int>();

        #region IWrapper Members

        public WrapperDataSupport Support
        {
            get { return m_support; }
            set { m_support = value; }
        }

        public void Create(string fileName, string title, ITrackCancel trackCancel)
        {
            // Column-oriented data gets no table; Save returns early in the same case, so neither
            // call does any work.
            if (m_support.IsColumnsOrientation) return;

            m_support.IsRounding = false;
            m_support.GenerateOutputTable();

            int index = -1;
            int columns = -1;
            // The row read here is consumed, so reading in Save continues after it.
            m_support.GetNextRow();
            object[] titles = m_support.TitleRow;
            IFieldsEdit destFields = new FieldsClass();
            bool[] isText = m_support.IsText;
            bool[] isWaste = m_support.IsWaste;
            Dictionary<string, int> fldNameCounts = new Dictionary<string, int>();

            //add fields to the output table schema.
            foreach (object field in titles)
            {
                // index moves forward for every title, including skipped ones, so it stays aligned
                // with isText and isWaste.
                if (isWaste[++index]) continue;
                

                // columns starts at -1, so the first kept field makes it 0 and the loop stops when
                // it reaches 256, keeping at most 256 fields.
                if (++columns > 255) break;

                IFieldEdit fieldEdit = new FieldClass();
                string fldName = field.ToString();
                fieldEdit.Type = isText[index] ? esriFieldType.esriFieldTypeString : esriFieldType.esriFieldTypeDouble;
                //make sure the field name is unique
                if (!fldNameCounts.ContainsKey(fldName))
                {
                    fldNameCounts.Add(fldName, 0);
                    fieldEdit.Name = fldName;
                }
                else
                {
                    // A title seen three times, such as "Pop", gives the fields Pop, Pop1 and
                    // Pop2.
                    fldNameCounts[fldName]++;
                    fieldEdit.Name = fldName + fldNameCounts[fldName].ToString();
                }
                destFields.AddField(fieldEdit);
            }





            // A path recognized as an MDB path gets a personal workspace, and any other path gets
            // a file workspace; either way the workspace is opened on the directory that holds
            // fileName.
            bool isGeodatabase = ReportTemplateMetadata.ReportTableInfo.IsMDBPath(fileName);
            string filePath = System.IO.Path.GetDirectoryName(fileName);
            DBUtilities.WorkspaceType outputWorkspaceType =
                DBUtilities.WorkspaceType.File;

            //create a table in the workspace of the given file.
            if (isGeodatabase)

                outputWorkspaceType = DBUtilities.WorkspaceType.Personal;
            IFeatureWorkspace pSrcWorkspace = DBUtilities.CreateWorkspace(filePath, outputWorkspaceType)
                as IFeatureWorkspace;


            // The checker fits field names and types to what the workspace accepts; the validated
            // pFlds, not destFields, are used to create the table, and the reported errors are
            // dropped.
            IFieldChecker pFldChecker = new FieldCheckerClass();
            pFldChecker.ValidateWorkspace = pSrcWorkspace as IWorkspace;

            IEnumFieldError pFldError;
            IFields pFlds;
            pFldChecker.Validate(destFields, out pFldError, out pFlds);
            pFldError = null;

            string destTableName;
            // The table is named after the file name without its extension, adjusted by the
            // checker.
            pFldChecker.ValidateTableName(System.IO.Path.GetFileNameWithoutExtension(fileName), out destTableName);
            pFldChecker = null;

            //delete the table if exists
            try
            {
                // Any existing table of that name is deleted first; if the open or delete throws,
                // creation goes ahead anyway.
                IDataset pDataset = pSrcWorkspace.OpenTable(destTableName) as IDataset;
                if (pDataset != null)
                    pDataset.Delete();
            }
            catch
            {
                //ignore
            }


            m_table = pSrcWorkspace.CreateTable(destTableName,
                pFlds, null, null, "");
            m_fieldIndexes.Clear();

            // Validation may rename fields, so the indexes are looked up by the validated names,
            // in schema order.
            for (int i = 0; i < pFlds.FieldCount; i++)
            {
                m_fieldIndexes.Add(m_table.Fields.FindField(pFlds.get_Field(i).Name));
            }





        }

        /// <summary>
        /// Inserts every remaining support row through a buffered insert cursor, setting values by
        /// position through m_fieldIndexes, and releases the COM cursor in finally even if an
        /// insert throws.
        /// </summary>
        public void Save()
        {
            if (m_support.IsColumnsOrientation) return;

            ICursor cursor = null;

            try
            {
                cursor = m_table.Insert(true);

                object[] record = null;
                int index = 0;
                int records = 0;
                while ((record = m_support.GetNextRow()) != null)
                {
                    IRowBuffer rowBuffer = m_table.CreateRowBuffer();
                    foreach (object field in record)
                    {
                        // Positions above 255 are dropped, matching the 256-field limit in Create.
                        if (index > 255) break;
                        rowBuffer.set_Value(m_fieldIndexes[index],record[index]);
                        ++index;
                    }

                    // Reset so the next record starts at position 0.
                    index = 0;
                    cursor.InsertRow(rowBuffer);
                    records++;
                }
            }
            finally
            {
                if (cursor != null)
                    if (System.Runtime.InteropServices.Marshal.IsComObject(cursor)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cursor);
            }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Only suppresses finalization; no COM object held by the wrapper is released here.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }

        #endregion
    }

    /// <summary>
    /// Fills a report template's benchmark data table from the support rows and then generates the
    /// report from the template and report metadata.
    /// </summary>
    internal class WrapperReport : IWrapper
    {
        private BAInterfaces.IReportTemplateMetadata m_templateMeta;
        private WrapperDataSupport m_support;
        private BAInterfaces.IReportMetadata m_reportMeta;
        private ITrackCancel m_trackCancel;
        #region IWrapper Members

        public WrapperDataSupport Support
        {
            get { return m_support; }
            set { m_support = value; }
        }

        /// <summary>
        /// Creates no file; it stores the cancel tracker, shows a progress message and has the
        /// support generate its formatted output with rounding turned on.
        /// </summary>
        public void Create(string fileName, string title, ITrackCancel trackCancel)
        {
            m_trackCancel = trackCancel;
            ProgressorUtilities.SetMessage(m_trackCancel, RMW.GetStr("IDS_CREATE2", this));
            m_support.IsRounding = true;
            m_support.GenerateOutputTableWithFormat(true);
        }

        public void Save()
        {
            ICursor cursor = null;

            // Metadata is read when Save runs, after Create has had the support generate its
            // output.
            m_reportMeta = m_support.ReportMeta;
            m_templateMeta = m_support.ReportTemplateMeta;

            try
            {
                int iColumn = 0;
                object[] record = null;
                // All data rows go into the template table whose program name is
                // "benchmark_report".
                ReportTableInfo table = m_templateMeta.GetDataTableByProgName("benchmark_report") as ReportTableInfo;
                ITable workTable = table.ITable;
                cursor = workTable.Insert(true);
                int fieldIndex = -1;
                int iRow = 0;


                while ((record = m_support.GetNextRow()) != null)
                {
                    // The first row fills BenchText1 to BenchText14, as a report variable when the
                    // template defines one by that name and otherwise as the text object of that
                    // name.
                    if (iRow == 0) //fill report variables
                    {
                        for (; iColumn < record.Length && iColumn < 14; iColumn++)
                        {
                            string name = "BenchText" + (iColumn + 1);
                            
                            ReportTemplateMetadata tmplMeta = m_templateMeta as ReportTemplateMetadata;
                            if(tmplMeta!=null&&tmplMeta.ReportVariables.Contains(name))
                            {
                                 tmplMeta.ReportVariables[name].
                                    Text = record[iColumn].ToString();
                            }
                            else
                            {
                                m_templateMeta.TextObjectInfos.
                                    GetByName(name).Text = record[iColumn].ToString();
                            }
                            
                        }
                        
                    }
                    else
                    {
                        IRowBuffer rowBuffer = workTable.CreateRowBuffer();
                        iColumn = 0;
                        // True only when the first cell is a string containing "Master Benchmark";
                        // a null or non-string cell counts as an empty string.
                        bool isMasterBench = (record[0] as string ?? "").Contains("Master Benchmark");
                        for (; iColumn < record.Length && iColumn < 14; iColumn++)
                        {
                            // Cell n, counted from zero, goes into the field with program name
                            // BENCH(n+1), so at most 14 cells are written.
                            fieldIndex = workTable.FindField(table.GetFieldByProgName("BENCH" + (iColumn + 1).ToString()).Name);
                            object obj = record[iColumn];
                            rowBuffer.set_Value(fieldIndex, obj);
                            ProgressorUtilities.TrackCancel(m_trackCancel);
                            //set the format
                            fieldIndex = workTable.FindField("FORMAT" + (iColumn + 1).ToString());
                            // Each FORMATn field that exists gets a code. It is 0 by default. It
                            // is 1 for every cell of a master benchmark row in row orientation, or
                            // for column BenchIndex+1 in column orientation. It is -1 for a
                            // negative double.
                            if (fieldIndex >= 0)
                            {
                                rowBuffer.set_Value(fieldIndex, 0);
                                if ((!m_support.IsColumnsOrientation && isMasterBench)
                                || (m_support.IsColumnsOrientation
                                    && iColumn == m_support.BenchIndex + 1))
                                    rowBuffer.set_Value(fieldIndex, 1);
                                else if (obj is double)
                                {
                                    double d = (double)obj;
                                    if (d < 0)
                                        rowBuffer.set_Value(fieldIndex, -1);
                                }
                            }



                        }
                        // ENDCOL records how many cells were written: a 20-cell record stores 14,
                        // a 9-cell record stores 9.
                        fieldIndex = workTable.FindField(table.GetFieldByProgName("ENDCOL").Name);
                        rowBuffer.set_Value(fieldIndex, iColumn);

                        fieldIndex = workTable.FindField(table.GetFieldByProgName("BENCHCOL").Name);
                        // BENCHCOL holds the benchmark index only in column orientation and -1
                        // otherwise.
                        int benchCol = m_support.IsColumnsOrientation ? (int)m_support.BenchIndex : -1;
                        rowBuffer.set_Value(fieldIndex, benchCol);

                        fieldIndex = workTable.FindField(table.GetFieldByProgName("ORIENTTN").Name);
                        string orientation = m_support.IsColumnsOrientation ? "C" : "R";
                        rowBuffer.set_Value(fieldIndex, orientation);

                        fieldIndex = workTable.FindField(table.GetFieldByProgName("HASBENCH").Name);
                        string hasBench = m_support.IsBenchmarking ? "T" : "F";
                        rowBuffer.set_Value(fieldIndex, hasBench);

                        cursor.InsertRow(rowBuffer);

                    }


                    // The post-increment flushes after rows 0, 1000, 2000 and so on. Row 0 is the
                    // text row, so that first flush has no inserted rows yet. The flush after the
                    // loop writes the rest.
                    if ((iRow++) % 1000 == 0) cursor.Flush();
                }
                cursor.Flush();

                System.Collections.Generic.List<object> outReportPaths;

                // The report is built only after all rows are flushed into the data table.
                ReportFrameworkUtilities.CreateReport(m_reportMeta, m_templateMeta, out outReportPaths, m_support.ReportFormats);
            }
            finally
            {
                // The COM cursor is released whether or not writing or report creation throws.
                if (cursor != null)
                    if (System.Runtime.InteropServices.Marshal.IsComObject(cursor)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cursor);
            }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Only suppresses finalization; the cursor is already released in Save.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
