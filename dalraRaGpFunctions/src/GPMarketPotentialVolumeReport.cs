/*
 * Registers the market potential volume report tool. GPMarketAnalysisReportBase does the work for
 * the MarketPotentialVolumeReport type passed to it, while this class sets display text, help
 * context and metadata file.
 */
using System.Runtime.InteropServices;

using dalraRa.Common;

namespace dalraRa.GpFunctions
{
    //-------------------------------------------------------------------------------------------
    ///
    /// GpCustomFunction - GPMarketPotentialVolumeReport
    ///
    [ProgId("dalraRa.BA9Segmentation.GPMarketPotentialVolumeReport")]
    [Guid("F14FD828-EEE5-457b-AE00-A9A1A9B6B4A1")]
    public class GPMarketPotentialVolumeReport : GPMarketAnalysisReportBase
    {
        #region Public Constants
        /// <summary>
        /// Tool name, also used to form "MarketPotentialVolumeReport_ba.xml".
        /// </summary>
        public const string GPNAME = "MarketPotentialVolumeReport";
        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        public GPMarketPotentialVolumeReport()
            : base(ReportType.MarketPotentialVolumeReport, GPNAME)
        {
            m_displayName = RMW.GetStr("IDS_SEG_GP_MARKET_POTENTIAL_VOLUME_REPORT_GP_CAPTION", this);
            m_helpContext = 15050013;
            m_metadataFile = GPNAME + "_ba.xml";
            m_name = GPNAME;
            m_description = RMW.GetStr("IDS_SEG_GP_MARKET_POTENTIAL_VOLUME_DESCR", this);
        }
    }
}
