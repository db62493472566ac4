/*
 * COM-visible batch report settings. Every value, including options such as StitchReports and
 * InsertMap, is passed as a string.
 */
using System;
using System.Runtime.InteropServices;

namespace dalraRa.GpFunctions
{
    [Guid("7A7F44D5-A2E5-46A7-A9D9-EA978E946B9F")]
    [ComVisible(true)]
    public interface IBatchReportsParameters
    {
        string Boundaries { get; set; }
        string BDSFeatureClass { get; set; }
        string ReportTemplates { get; set; }
        string OutputFolder { get; set; }
        string StitchReports { get; set; }
        string InsertMap { get; set; }
        string ReportStyle { get; set; }
        string ReportFormats { get; set; }
    }
}
