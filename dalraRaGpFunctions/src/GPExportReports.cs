/*
 * Defines a geoprocessing tool that exports one report file, or a list of reports, into a chosen
 * output format and folder. ParameterInfo declares three parameters: the input report, a format
 * chosen from the runtime's supported export formats, and an output folder that defaults to a
 * global "ExportPath" setting. Validate checks these before a run, and ExecuteFunction reads the
 * same parameters by name to do the export. A ".rpt" input is exported directly; any other input
 * is read as a text file with one report path per line, and each listed report is exported in
 * turn.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Resources;
using System.Reflection;

using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.esriSystem;

using System.Runtime.InteropServices;
using dalraRa.Common;
using dalraRa.FunctionFactory;

namespace dalraRa.GpFunctions
{
    /// <summary>
    /// This reporting method packages a report as an export file.
    /// </summary>
    [Guid("2A4D12AA-17FA-4744-91AE-4515E59DCBF0")]
    [ProgId("dalraRa.Reports.GPExportReports")]

    public class GPExportReports : BaseGPFunction
    {
        #region Public Single Statement Methods

        /// <summary>
        /// Default constructor method to initialize member variables
        /// </summary>
        public GPExportReports()
        {
            // Fills the base-class fields that identify the tool, its category, help topic and
            // metadata, and links it to the shared function factory instance.
            m_name = FUNCTION_NAME;
            m_displayName = DISPLAY_NAME;
            m_category = CATEGORY;
            m_description = DESCRIPTION;
            m_funcFactory = FunctionFactoryClass.Instance;
            m_metadataFile = METADATA_FILE;
            m_helpContext = (int)HelpContextID.ExportReports;
        }

        #endregion

        #region BaseGPFunction Overridden Methods

        /// <summary>
        /// Overridden property ParameterInfo. Returns the an array of GPParameter objects wrapped in an IArray object. 
        /// </summary>
        public override IArray ParameterInfo
        {
            get
            {
                try
                {
                    // The getter can run more than once, so the list is cleared first; without it,
                    // each call would append a second copy of all three parameters.
                    m_paramsSupport.Clear();
                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputParam(REPORT_FILE,
                        RMW.GetStr("IDS_REPORT_INPUT_EXP", this),
                        new ESRI.ArcGIS.DataSourcesFile.DEFileTypeClass()));
                    // The format domain is built from the runtime's format table, so the choices
                    // offered always match the names ExecuteFunction looks up later.
                    IGPCodedValueDomain codedValueDomain = new ESRI.ArcGIS.Geoprocessing.GPCodedValueDomainClass();
                    for (int i = 0; i < ReportingRuntime.ReportFrameworkUtilities.SUPPORTED_FORMATS_COUNT; i++)
                    {
                        ReportingRuntime.ExportFormatDescription format = ReportingRuntime.ReportFrameworkUtilities.IndexToFormat(i);
                        // Table entries with an empty display name are left out of the choices.
                        if (format.DisplayName.Length > 0)
                        {
                            codedValueDomain.AddStringCode(format.DisplayName, format.DisplayName);
                        }
                    }

                    m_paramsSupport.AddParameter(m_paramsSupport.CreateInputStringParam(FORMAT_TYPES, RMW.GetStr("FORMAT_TYPES", this)));
                    m_paramsSupport.SetDomain(FORMAT_TYPES, (IGPDomain)codedValueDomain);
                    // The registry value becomes the default output folder; the assert documents
                    // that it is expected to be a string.
                    object exportPathRegPath = dalraRa.Common.BARegistryUtilities.GetGlobalProperty("ExportPath");
                    Debug.Assert(exportPathRegPath is string);
                    string exportPathDefault = (string)exportPathRegPath;

                    m_paramsSupport.AddParameter(m_paramsSupport.CreateOutputParam(EXPORT_FILE,
                        RMW.GetStr("IDS_REPORT_EXPORT_FILE", this),
                        new ESRI.ArcGIS.DataSourcesFile.DEFolderTypeClass(), exportPathDefault));
                }
                catch (Exception e)
                {
                    // On an exception the error is shown in a dialog, and whatever parameters were
                    // added before the failure are still returned.
                    dalraRa.Common.MsgUtilities.ShowErrorDlg(e);
                }
                return m_paramsSupport.Parameters;
            }
        }

        /// <summary>
        /// Overridden method Validate. Responsible for setting errors and messages for the parameters.
        /// </summary>
        /// <param name="paramvalues">IArray of input and output GPParameter objects</param>
        /// <param name="updateValues">Information about the environment manager</param>
        /// <param name="envMgr">Environment manager</param>
        /// <returns>Messages to be reported</returns>
        public override IGPMessages Validate(IArray paramvalues, bool updateValues, IGPEnvironmentManager envMgr)
        {
            // Any exception in validation is absorbed, and the messages gathered up to that point
            // are returned.
            try
            {
                base.Validate(paramvalues, updateValues, envMgr);
                bool retBad = false;
                // If no format was chosen, the parameter is marked bad and then given a value from
                // its coded domain.
                m_paramsSupport.TestEmptiness(FORMAT_TYPES, ref retBad);
                m_paramsSupport.CreateParamValueFromDomainIfParamIsBad(FORMAT_TYPES);
                // See if it's a custom file, or get the path from the .RPT file and test if those reports exist
                string reportFile = m_paramsSupport.GetStringValue(REPORT_FILE);
                // A report file that is not ".rpt" (compared case-insensitively) is treated as a
                // list of report paths, one per line, and every listed file must exist.
                if (!m_paramsSupport.IsParameterBad(REPORT_FILE) &&
                    0 != String.Compare(Path.GetExtension(reportFile), ".rpt", true))
                {
                    try
                    {
                        SortedList SortedReports = new SortedList();
                        using (StreamReader reader = new StreamReader(reportFile))
                        {
                            while (!reader.EndOfStream)
                            {
                                string thisReport = reader.ReadLine();
                                // Blank lines are skipped here in the same way ExecuteFunction
                                // skips them, so both read the same set of reports.
                                if (thisReport != "")
                                {
                                    SortedReports.Add(thisReport.ToLower(), null);
                                    if (!File.Exists(thisReport))
                                    {
                                        // A single missing listed report marks the whole input
                                        // bad, and the error names the list file rather than the
                                        // missing entry.
                                        m_paramsSupport.SetBadParameter(REPORT_FILE, (int)BAErrorID.cFileNotfound, reportFile);
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                // Checks the output folder against the configured default export path.
                retBad |= m_paramsSupport.TestDirectoryParam(EXPORT_FILE, (string)dalraRa.Common.BARegistryUtilities.GetGlobalProperty("ExportPath"), true);

                string exportFilePath = m_paramsSupport.GetStringValue(EXPORT_FILE);
                // The output path only has to be well-formed; the folder itself may not exist yet,
                // because ExecuteFunction creates it.
                if (IOUtilities.IsValidPath(exportFilePath))
                {
                    m_paramsSupport.SetGoodParameter(EXPORT_FILE);
                }
                else
                {
                    m_paramsSupport.SetBadParameter(EXPORT_FILE, (int)BAErrorID.cParamNotValidPath, RMW.GetStr("IDS_REPORT_EXPORT_FILE", this));
                }
            }
            catch
            {
            }
            return m_paramsSupport.ParamMessages;
        }

        /// <summary>
        /// This function is called when the Execute button is pressed.  Do work here.
        /// </summary>
        /// <param name="messages">Debug and warning informational messages</param>
        protected override void ExecuteFunction(IGPMessages messages)
        {
            // Guard against output file settings that the report might not be able to correctly handle.
            string exportFilePath = m_paramsSupport.GetStringValue(EXPORT_FILE);
            // Creates the output folder if it is missing, since validation only checked that the
            // path is well-formed.
            if (!Directory.Exists(exportFilePath))
            {
                Directory.CreateDirectory(exportFilePath);
            }
            string selectedFormat = m_paramsSupport.GetStringValue(FORMAT_TYPES);
            ReportingRuntime.ExportFormatDescription format;
            // Format number 0 is used if no display name matches. If several entries share the
            // chosen name, the last one wins, because the loop never breaks.
            int format_type = 0;
            for (int i = 0; i < ReportingRuntime.ReportFrameworkUtilities.SUPPORTED_FORMATS_COUNT; i++)
            {
                format = ReportingRuntime.ReportFrameworkUtilities.IndexToFormat(i);
                if (format.DisplayName.Length > 0 && format.DisplayName == selectedFormat)
                {
                    format_type = format.num;
                }
            }


            string reportFile = m_paramsSupport.GetStringValue(REPORT_FILE);
            // Is this a .rpt file?
            if (0 == String.Compare(Path.GetExtension(reportFile), ".rpt", true))
            {
                // With a host application, its window handle is passed to the export. Without one,
                // a zero handle is passed, and the export runs with the extra null and false
                // arguments.
                if (Utilities.GetApplicationObject() != null)
                {
                    ReportingRuntime.ReportFrameworkUtilities.ExportReport(reportFile, exportFilePath, format_type, new System.IntPtr(Utilities.GetApplicationHWHD()));
                }
                else
                {
                    ReportingRuntime.ReportFrameworkUtilities.ExportReport(reportFile, exportFilePath, format_type, System.IntPtr.Zero, null, null, null, false);
                }
                // A single ".rpt" input is finished here; the list handling below only runs for
                // list files.
                return;
            }
            // Loop through the selected reports
            // Configure report option
            List<string> toexport = new List<string>();
            // Every non-blank line is collected before any export starts, so the list file is
            // closed while the reports are exported.
            using (StreamReader reader = new StreamReader(reportFile))
            {
                while (!reader.EndOfStream)
                {
                    string thisReport = reader.ReadLine();
                    if (thisReport != "")
                    {
                        toexport.Add(thisReport);
                    }
                }
            }
            for (int i = 0; i < toexport.Count; i++)
            {
                string thisReport = toexport[i];

                // Each output is named after the folder that holds the report. For example,
                // "D:\Reports\Sales\report.rpt" gives "Sales". For a report at a drive root such
                // as "C:\a.rpt", the folder name is empty, so the file name "a" is used instead.
                string exportfilename = Path.GetFileName(Path.GetDirectoryName(thisReport));
                if (String.IsNullOrEmpty(exportfilename))
                {
                    exportfilename = Path.GetFileNameWithoutExtension(thisReport);
                }
                // The folder and base name go to GetFreeFilename, and the path it returns becomes
                // the export target for this report.
                string exportFileCompletePath = IOUtilities.GetFreeFilename(exportFilePath, exportfilename);
                // Unlike the single ".rpt" case, every report in the list is exported with the
                // application window handle, even when there is no host application.
                ReportingRuntime.ReportFrameworkUtilities.ExportReport(thisReport, exportFileCompletePath, format_type, new System.IntPtr(Utilities.GetApplicationHWHD()));
            }
        }

        #endregion

        #region Class Data

        /// <summary>
        /// Category, name and metadata file identify the tool to the geoprocessing framework.
        /// </summary>
        protected const string CATEGORY = "Reports";
        protected const string FUNCTION_NAME = "ExportReports";
        /// <summary>
        /// Display name and description are loaded from resources once, when the class is first
        /// used.
        /// </summary>
        protected static string DISPLAY_NAME = RMW.GetStr("IDS_EXPORT_REPORTS", typeof(GPExportReports));
        protected static string DESCRIPTION = RMW.GetStr("IDS_EXPORT_REPORTS_DESCRIPTION", typeof(GPExportReports));
        protected const string METADATA_FILE = "ExportReports_ba.xml";

        /// <summary>
        /// These parameter names are the keys shared by ParameterInfo, Validate and
        /// ExecuteFunction, so renaming one means changing it in all three places.
        /// </summary>
        protected const string FORMAT_TYPES = "ExportReportsFormatOptions";
        protected const string REPORT_FILE = "ReportFile";
        protected const string EXPORT_FILE = "ExportFile";

        #endregion

    }
}
