/*
 * Registers a geoprocessing tool that builds a segmentation profile report on top of the shared
 * tapestry report base. The constructor passes the base a template source, which is looked up once
 * by this tool's name and then kept in a static field. It also sets the caption, description, help
 * context and metadata file from resource strings.
 */
using System.Runtime.InteropServices;

using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;

using dalraRa.Common;
using dalraRa.ReportingRuntime;
using dalraRa.Controls.ReportItems.ProfileReportItemData;
using BAInterfaces;


namespace dalraRa.GpFunctions
{
	[Guid("EE297EEA-43C8-4a0f-940C-A012BA43ADDF")]
	[ProgId("dalraRa.BA9Segmentation.GPCustTapestryProfile")]
	public class GPCustTapestryProfile : GPTapestryReportBase
	{
		public const string GPNAME = "CustTapestryProfile";
		static private string m_templateSourceFromDataset = "";

		public GPCustTapestryProfile()
			: base(GetTemplateSourceFromDataset)
		{
			m_displayName = string.Format(RMW.GetStr("IDS_SEG_PROFILE_CAPTION", this), DatasetUtilities.ReadSegmentationUIValue("IDS_SEGMENTATION_CLASSIFICATION_TITLE"));
			m_helpContext = 15050002;
			m_metadataFile = "CustTapestryProfile_ba.xml";
			m_name = GPNAME;
			m_description = DatasetUtilities.ReadSegmentationUIValue("IDS_SEG_GP_CUST_TAP_PROFILE_DESCR");
		}
		
		public static string GetTemplateSourceFromDataset
		{
			get
			{
				// An empty cache means the lookup has not run yet, so a lookup that itself returns
				// an empty string is repeated on every read.
				if (!string.IsNullOrEmpty(m_templateSourceFromDataset))
				{
					return m_templateSourceFromDataset;
				}
				m_templateSourceFromDataset = SSUtilities.GetTemplateSourceFromDataset(GPNAME);
				return m_templateSourceFromDataset;
			}
		}
	}
}
