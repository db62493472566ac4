/*
 * Registers the market potential report geoprocessing tool. The report logic is in
 * GPMarketAnalysisReportBase, selected by the MarketPotentialReport type passed to it. The
 * constructor only sets the localized name and description, help context and metadata file.
 */
using System;
using System.Runtime.InteropServices;

using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;

using dalraRa.Common;
using dalraRa.BACommon.Demographics;
using dalraRa.ReportingRuntime;
using dalraRa.BACommon;

using BAInterfaces;

namespace dalraRa.GpFunctions
{
    //-------------------------------------------------------------------------------------------
    ///
    /// GpCustomFunction - GPMarketPotentialReport
    ///
    [ProgId("dalraRa.BA9Segmentation.GPMarketPotentialReport")]
    [Guid("97F8ED90-F628-4e0f-938D-B45912EADA8B")]
    public class GPMarketPotentialReport : GPMarketAnalysisReportBase
    {
        #region Public Constants
        /// <summary>
        /// Tool name, also giving the metadata file "MarketPotentialReport_ba.xml".
        /// </summary>
        public const string GPNAME = "MarketPotentialReport";
        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        public GPMarketPotentialReport()
            : base(ReportType.MarketPotentialReport, GPNAME)
        {
            m_displayName = RMW.GetStr("IDS_SEG_GP_MARKET_POTENTIAL_REPORT_GP_CAPTION", this);
            m_helpContext = 15050012;
            m_metadataFile = GPNAME + "_ba.xml";
            m_name = GPNAME;
            m_description = RMW.GetStr("IDS_SEG_GP_MARKET_POTENTIAL_DESCR", this);
        }
    }
}
