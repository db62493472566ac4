/*
 * Registers the gap analysis geoprocessing tool. All report work is in GPMarketAnalysisReportBase;
 * this class passes its report type and name and sets the display text, help context and metadata
 * file.
 */
using System;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.Geodatabase;
using dalraRa.Common;

namespace dalraRa.GpFunctions
{
    //-------------------------------------------------------------------------------------------
    ///
    /// GpCustomFunction - Market Area Analysis 
    ///
    [ProgId("dalraRa.BA9Segmentation.GPMarketAreaAnalysis")]
    [Guid("98BBE6DE-F7DD-488d-BAA2-CBAC3CC4EC8C")]
    public class GPMarketAreaAnalysis : GPMarketAnalysisReportBase
    {
        #region Public Constants
        /// <summary>
        /// Tool name, also giving the metadata file "GapAnalysisReport_ba.xml".
        /// </summary>
        public const string GPNAME = "GapAnalysisReport";
        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        public GPMarketAreaAnalysis()
            : base(ReportType.GapAnalysisReport, GPNAME)
        {
            m_displayName = RMW.GetStr("IDS_SEG_GP_MARKET_AREA_DNAME", this);
            m_helpContext = 15050007;
            m_metadataFile = GPNAME + "_ba.xml";
            m_name = GPNAME;
            m_description = RMW.GetStr("IDS_SEG_GP_MARKET_AREA_DESCR", this);
        }
    }
}
