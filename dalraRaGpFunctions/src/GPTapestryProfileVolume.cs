/*
 * Defines a geoprocessing tool that builds a tapestry profile volume report through
 * GPTapestryReportBase, passing it the report template title read from the dataset. The
 * constructor sets the display name, description, help and metadata, taking its texts from dataset
 * segmentation values, and turns on the volume parameters.
 */
using System;
using esriBA.BAInterfaces;
using dalraRa.BABusinessObjects;
using dalraRa.BACommon;
using dalraRa.Common;
using dalraRa.ReportingRuntime;
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;

namespace dalraRa.GpFunctions
{
    /// <summary>
    /// GP tool that creates a Tapesty Profile Volume from the given segmentation dataset.
    /// </summary>
    [System.Runtime.InteropServices.ProgId("dalraRa.BA9Segmentation.GPTapestryProfileVolume")]
    [System.Runtime.InteropServices.Guid("3B980FC3-1FCD-4f7b-97BF-FAD53CE3E74D")]
    public class GPTapestryProfileVolume : GPTapestryReportBase
    {
        /// <summary>
        /// Empty until first read; the getter fills it from the dataset and reuses it while it is
        /// non-empty.
        /// </summary>
        private static string m_templateSourceFromDataset = "";
        public const string GPNAME = "TapestryProfileVolume";

        /// <summary>
        /// Constructs the GP tool's name, display name, and description
        /// </summary>
        public GPTapestryProfileVolume()
            : base(GPTapestryProfileVolume.GetTemplateSourceFromDataset)
        {
            // The caption resource is a format string whose placeholder receives the dataset's
            // segmentation classification title.
            m_displayName = string.Format(RMW.GetStr("IDS_SEG_PROFILE_VOLUME_CAPTION",this), DatasetUtilities.ReadSegmentationUIValue("IDS_SEGMENTATION_CLASSIFICATION_TITLE"));
            m_helpContext = 15050014;
            m_metadataFile = "TapestryProfileVolume_ba.xml";
            m_name = GPTapestryProfileVolume.GPNAME;
            m_description =DatasetUtilities.ReadSegmentationUIValue("IDS_SEG_GP_TAP_PROFILE_VOL_DESCR");
            // Enables the volume-specific parameters in the base class.
            m_bUseVolumeParameters = true;
        }
        public static string GetTemplateSourceFromDataset
        {
            get
            {
                // Fetched again on every read for as long as the dataset returns null or empty.
                if (string.IsNullOrEmpty(m_templateSourceFromDataset))
                {
                    m_templateSourceFromDataset = SSUtilities.GetTemplateSourceFromDataset(GPTapestryProfileVolume.GPNAME);
                }
                return m_templateSourceFromDataset;
            }
        }
    }
}
