/*
 * Restricts a segmentation map tool to a chosen set of target clusters. It offers the known
 * clusters as a multi-value list parameter. At initialisation it turns the chosen cluster names
 * into field indices of the segmentation feature class. InitFunction_GetSearchClusters reads the
 * inherited m_segFieldIndices, which must already hold one entry per cluster code, in clusterCodes
 * order.
 */
using System.Collections;

using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;

using dalraRa.Common;


namespace dalraRa.GpFunctions
{
	public abstract class BaseSegTargetMapGPFunction : BaseSegMapGPFunction
	{
		#region Constants

		/// <summary>
		/// Key under which the cluster list parameter is both registered and read back, so the two
		/// uses must stay identical.
		/// </summary>
		public const string IN_CLUSTERS_LIST = "SegmentaionClusters";

		#endregion

		#region Members

		/// <summary>
		/// One field index per selected cluster name, in the order the names were selected.
		/// </summary>
		protected int[] m_searchClustersIndices;

		#endregion

		#region Constructors

		public BaseSegTargetMapGPFunction(string gpName, string gpDisplayName,
			string gpDescription, string metadataFile,
			string reportTemplateName, int helpContext)
			: base(gpName, gpDisplayName, gpDescription, metadataFile, reportTemplateName,
				helpContext)
		{
		}

		#endregion

		#region Protected Functions

		/// <summary>
		/// Each cluster name is both code and label, so the list accepts only known clusters.
		/// </summary>
		protected override void ParameterInfo_InputClustersList()
		{
			IGPCodedValueDomain dom = new GPCodedValueDomainClass();

			string[] clusters = SegUtils.GetClusters();
			dom = new GPCodedValueDomainClass();
			foreach (string cluster in clusters)
				dom.AddStringCode(cluster, cluster);

			IGPParameterEdit param = m_paramsSupport.CreateInputMultiValueParam(
				IN_CLUSTERS_LIST, RMW.GetStr("IDS_SELECTED", this),
				new GPStringTypeClass());
			param.Domain = (IGPDomain)dom;
			try
			{
				// If the list-control UID cannot be created, the parameter is still added with its
				// default control.
				param.ControlCLSID = m_paramsSupport.CreateUID("esriGeoprocessingUI.MdListCtrl");
			}
			catch
			{
			}
			m_paramsSupport.AddParameter(param);
		}

		/// <summary>
		/// Empty override: no quad-cluster check is done for this tool.
		/// </summary>
		protected override void Validate_QuadClusters(ref bool badParameter)
		{
		}

		/// <summary>
		/// Position j of the matching cluster code also indexes m_segFieldIndices. Example:
		/// selection [B] and codes [a,b], where b is named B, gives j=1 and stores
		/// m_segFieldIndices[1].
		/// </summary>
		protected override void InitFunction_GetSearchClusters(string[] clusterCodes,
			SegmentationTask segTask)
		{
			ArrayList targetClusters = m_paramsSupport.GetMultiValuesList(IN_CLUSTERS_LIST);

			m_searchClustersIndices = new int[targetClusters.Count];

			for (int i = 0; i < targetClusters.Count; i++)
			{
				int j;
				for (j = 0; j < clusterCodes.Length; j++)
					if ((string)targetClusters[i] == segTask.GetClusterInfo(clusterCodes[j]).ClusterName)
						break;

				if (j < clusterCodes.Length)
					m_searchClustersIndices[i] = m_segFieldIndices[j];
			}
		}

		#endregion
	}
}
