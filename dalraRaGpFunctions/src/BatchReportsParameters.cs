/*
 * Holds the settings for a batch report run as eight string properties: boundaries, feature class,
 * templates, output folder, stitching, map insertion, style and formats. The class is exposed to
 * COM under a fixed GUID and ProgId.
 */
using System;
using System.Runtime.InteropServices;


namespace dalraRa.GpFunctions
{
    [Guid("F6584EC1-2586-4DEB-91DA-C20D8FF9077B")]
    [ProgId("dalraRa.TradeArea.BatchReportsParameters")]
    public class BatchReportsParameters: IBatchReportsParameters
    {
        public BatchReportsParameters()
        {
        }

        #region IBatchReportsParameters Members

        /// <summary>
        /// Each property is a plain auto-implemented string with no parsing or validation.
        /// </summary>
        public string Boundaries { get; set; }


        public string BDSFeatureClass { get; set; }


        public string ReportTemplates { get; set; }

        public string OutputFolder { get; set; }

        public string StitchReports { get; set; }

        public string InsertMap { get; set; }

        public string ReportStyle { get; set; }

        public string ReportFormats { get; set; }
        #endregion
    }
}
