/*
 * Builds a segmentation map that labels each input feature with one of four quadrants: Avoid,
 * Maintain, Dominate or Invest. The user assigns cluster names to four multi-value parameters, and
 * validation limits each parameter's choices to clusters not already taken by the other three.
 * Initialization turns the chosen names into cluster IDs and then into input field indices, kept
 * per quadrant. For each feature, the calculation step sums those fields per quadrant, writes the
 * winning quadrant's localized name to a string result field and inserts the feature. The symbol
 * step reuses the same four names, so renderer categories match the stored values.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Runtime.InteropServices;
using dalraRa.Common;
using dalraRa.ReportingRuntime;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.esriSystem;

namespace dalraRa.GpFunctions
{
    /// <summary>
    /// GPGamePlanMap
    /// </summary>
    [Guid("14A3271D-7053-46d9-8C9B-01C6011DB8F7")]
	[ProgId("dalraRa.BA9Segmentation.GPGamePlanMap")]
	public class GPGamePlanMap : BaseSegMapGPFunction
	{
		/// <summary>
		/// Names of the four quadrant multi-value parameters; every m_paramsSupport lookup in this
		/// class uses these keys.
		/// </summary>
		public const string IN_SEG_AVOID_CLUSTERS    = "AvoidClusters";
		public const string IN_SEG_MAINTAIN_CLUSTERS = "MaintainClusters";
		public const string IN_SEG_DOMINATE_CLUSTERS = "DominateClusters";
		public const string IN_SEG_INVEST_CLUSTERS   = "InvestClusters";
        public const string IN_SEG_4QUAD_CLUSTERS    = "4QuadClusters";
        
        private static string GP_DISPLAYNAME = RMW.GetStr("IDS_GAME_PLAN", typeof(GPGamePlanMap));
        private static string GP_DESCRIPTION = RMW.GetStr("IDS_GAMEPLAN_GPDESCRIPTION", typeof(GPGamePlanMap));
        /// <summary>
        /// Cache for the template source, filled on the first read of GetTemplateSourceFromDataset;
        /// an empty lookup result is retried on every later read.
        /// </summary>
        static string m_templateSourceFromDataset = "";
        public static string GetTemplateSourceFromDataset
        {
            get
            {
                if (string.IsNullOrEmpty(m_templateSourceFromDataset))
                {
                    m_templateSourceFromDataset = SSUtilities.GetTemplateSourceFromDataset(GPNAME);
                }
                return m_templateSourceFromDataset;
            }
        }
		private const string GPNAME = "GamePlanMap";
		private const string GP_METADATA_FILE = "GamePlanMap_ba.xml";
		private const int GP_HELP_CONTEXT = 15050003;

		/// <summary>
		/// One array of cluster IDs per quadrant, in the order Avoid, Maintain, Dominate, Invest; a
		/// name with no matching ClusterInfo leaves its slot null.
		/// </summary>
		protected string[][]  m_clusterIDs;
		/// <summary>
		/// Same shape as m_clusterIDs but holds input field indices; InitFunction_GetSearchClusters
		/// fills it and ExecuteFunction_Calculate reads it for every feature.
		/// </summary>
		private int[][]       m_searchClustersIndices;

        /// <summary>
        /// GP segmetation function GPGamePlanMap Constructor.
        /// </summary>
		public GPGamePlanMap() : base(GPNAME, GP_DISPLAYNAME, GP_DESCRIPTION, GP_METADATA_FILE, GetTemplateSourceFromDataset, GP_HELP_CONTEXT)
		{
		}

        /// <summary>
        /// The enum order matches the order in which quadsClustersNames is built and m_quadNames is
        /// filled: Niche is the Maintain list, Core is the Dominate list and Developmental is the
        /// Invest list.
        /// </summary>
        private enum ClustersQuadsEnum { Avoid, Niche, Core, Developmental };
        /// <summary>
        /// Indexed by ClustersQuadsEnum; these strings are both the values written to the result
        /// field and the categories passed to the renderer.
        /// </summary>
        private string[] m_quadNames = new string[]
            {DatasetUtilities.ReadSegmentationUIValue("IDS_SEG_SEGNAME_AVOID"), 
             DatasetUtilities.ReadSegmentationUIValue("IDS_SEG_SEGNAME_MAINTAIN"),
             DatasetUtilities.ReadSegmentationUIValue("IDS_SEG_SEGNAME_DOMINATE"),
             DatasetUtilities.ReadSegmentationUIValue("IDS_SEG_SEGNAME_INVEST")
            };

		/// <summary>
		/// Registers the four required string multi-value parameters in the order Dominate, Invest,
		/// Maintain, Avoid; every later lookup goes by name, so this order does not affect quadrant
		/// indices.
		/// </summary>
		protected override void ParameterInfo_QuadClustersList()
		{
            string strDominate = DatasetUtilities.ReadSegmentationUIValue("IDS_SEG_SEGNAME_DOMINATE");
            IGPParameterEdit paramDominateClusters = m_paramsSupport.CreateInputMultiValueParam(IN_SEG_DOMINATE_CLUSTERS, strDominate, new GPStringTypeClass());
            paramDominateClusters.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
            m_paramsSupport.AddParameter(paramDominateClusters);

            string strInvest = DatasetUtilities.ReadSegmentationUIValue("IDS_SEG_SEGNAME_INVEST");
            IGPParameterEdit paramInvestClusters = m_paramsSupport.CreateInputMultiValueParam(IN_SEG_INVEST_CLUSTERS, strInvest, new GPStringTypeClass());
            paramInvestClusters.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
            m_paramsSupport.AddParameter(paramInvestClusters);

            string strMaintain = DatasetUtilities.ReadSegmentationUIValue("IDS_SEG_SEGNAME_MAINTAIN");
            IGPParameterEdit paramMaintainClusters = m_paramsSupport.CreateInputMultiValueParam(IN_SEG_MAINTAIN_CLUSTERS, strMaintain, new GPStringTypeClass());
            paramMaintainClusters.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
            m_paramsSupport.AddParameter(paramMaintainClusters);

            string strAvoid = DatasetUtilities.ReadSegmentationUIValue("IDS_SEG_SEGNAME_AVOID");
            IGPParameterEdit paramAvoidClusters = m_paramsSupport.CreateInputMultiValueParam(IN_SEG_AVOID_CLUSTERS, strAvoid, new GPStringTypeClass());
            paramAvoidClusters.ParameterType = esriGPParameterType.esriGPParameterTypeRequired;
            m_paramsSupport.AddParameter(paramAvoidClusters);
		}

		/// <summary>
		/// Keeps each cluster in at most one quadrant. Each parameter's coded-value domain is
		/// rebuilt from the clusters not picked in the other three. Example: with clusters A, B, C,
		/// Avoid={A} and Dominate={B}, the Avoid domain is {A, C}, Dominate gets {B, C}, and
		/// Maintain and Invest get {C}.
		/// </summary>
		protected override void Validate_QuadClusters(ref bool badParameter)
		{
			// All four lists are read before any domain is replaced, so each domain reflects the
			// selections as the user made them.
			ArrayList avoidClusters = m_paramsSupport.GetMultiValuesList(IN_SEG_AVOID_CLUSTERS);
			ArrayList maintainClusters = m_paramsSupport.GetMultiValuesList(IN_SEG_MAINTAIN_CLUSTERS);
			ArrayList dominateClusters = m_paramsSupport.GetMultiValuesList(IN_SEG_DOMINATE_CLUSTERS);
			ArrayList investClusters = m_paramsSupport.GetMultiValuesList(IN_SEG_INVEST_CLUSTERS);

			string[] clusterNames = SegUtils.GetClusters();

			IGPCodedValueDomain newDomain = new GPCodedValueDomainClass();
			foreach (string s in clusterNames)
			{
				if (!maintainClusters.Contains(s) && 
					!dominateClusters.Contains(s) && 
					!investClusters.Contains(s)) 
				{
					newDomain.AddStringCode(s, s);
				}
			}
			m_paramsSupport.SetDomain(IN_SEG_AVOID_CLUSTERS, (IGPDomain)newDomain);
			m_paramsSupport.ValidateValue(IN_SEG_AVOID_CLUSTERS, true, ref badParameter);
			// The duplicate check runs only when the values already fit the domain, so a parameter
			// gets at most one of the two errors.
			if (!m_paramsSupport.IsParameterBad(IN_SEG_AVOID_CLUSTERS))
			{
				m_paramsSupport.TestDuplicatesInMultiValueParam(IN_SEG_AVOID_CLUSTERS, ref badParameter);
			}

			newDomain = new GPCodedValueDomainClass();
			foreach (string s in clusterNames)
			{
				if (!avoidClusters.Contains(s) && 
					!dominateClusters.Contains(s) && 
					!investClusters.Contains(s)) 
				{
					newDomain.AddStringCode(s, s);
				}
			}
			m_paramsSupport.SetDomain(IN_SEG_MAINTAIN_CLUSTERS, (IGPDomain)newDomain);
			m_paramsSupport.ValidateValue(IN_SEG_MAINTAIN_CLUSTERS, true, ref badParameter);
			if (!m_paramsSupport.IsParameterBad(IN_SEG_MAINTAIN_CLUSTERS))
			{
				m_paramsSupport.TestDuplicatesInMultiValueParam(IN_SEG_MAINTAIN_CLUSTERS, ref badParameter);
			}

			newDomain = new GPCodedValueDomainClass();
			foreach (string s in clusterNames)
			{
				if (!avoidClusters.Contains(s) && 
					!maintainClusters.Contains(s) && 
					!investClusters.Contains(s)) 
				{
					newDomain.AddStringCode(s, s);
				}
			}
			m_paramsSupport.SetDomain(IN_SEG_DOMINATE_CLUSTERS, (IGPDomain)newDomain);
			m_paramsSupport.ValidateValue(IN_SEG_DOMINATE_CLUSTERS, true, ref badParameter);
			if (!m_paramsSupport.IsParameterBad(IN_SEG_DOMINATE_CLUSTERS))
			{
				m_paramsSupport.TestDuplicatesInMultiValueParam(IN_SEG_DOMINATE_CLUSTERS, ref badParameter);
			}

			newDomain = new GPCodedValueDomainClass();
			foreach (string s in clusterNames)
			{
				if (!avoidClusters.Contains(s) && 
					!maintainClusters.Contains(s) && 
					!dominateClusters.Contains(s)) 
				{
					newDomain.AddStringCode(s, s);
				}
			}
			m_paramsSupport.SetDomain(IN_SEG_INVEST_CLUSTERS, (IGPDomain)newDomain);
			m_paramsSupport.ValidateValue(IN_SEG_INVEST_CLUSTERS, true, ref badParameter);
			if (!m_paramsSupport.IsParameterBad(IN_SEG_INVEST_CLUSTERS))
			{
				m_paramsSupport.TestDuplicatesInMultiValueParam(IN_SEG_INVEST_CLUSTERS, ref badParameter);
			}

			// Choosing no clusters at all is an error, reported on the Avoid parameter.
			if (avoidClusters.Count == 0 && maintainClusters.Count == 0 && dominateClusters.Count == 0 && investClusters.Count == 0)
			{
				m_paramsSupport.SetBadParameter(IN_SEG_AVOID_CLUSTERS, 80193);
			}
		}

		/// <summary>
		/// Resolves names in two steps. A name becomes an ID by linear search of
		/// segTask.ClusterInfos, and the ID becomes the field index m_segFieldIndices[k], where k
		/// is its position in clusterCodes. The code therefore relies on those two arrays being
		/// parallel. Example: clusterCodes {"01","02"}, m_segFieldIndices {5,7} and a Dominate
		/// cluster with ID "02" give index 7.
		/// </summary>
		protected override void InitFunction_GetSearchClusters(string[] clusterCodes, SegmentationTask segTask)
		{
			ArrayList avoidClusters       = m_paramsSupport.GetMultiValuesList(IN_SEG_AVOID_CLUSTERS);
			ArrayList maintainClusters    = m_paramsSupport.GetMultiValuesList(IN_SEG_MAINTAIN_CLUSTERS);
			ArrayList dominateClusters    = m_paramsSupport.GetMultiValuesList(IN_SEG_DOMINATE_CLUSTERS);
			ArrayList investClusters      = m_paramsSupport.GetMultiValuesList(IN_SEG_INVEST_CLUSTERS);

			ArrayList quadsClustersNames = new ArrayList(4);
			quadsClustersNames.Add(avoidClusters);
			quadsClustersNames.Add(maintainClusters);
			quadsClustersNames.Add(dominateClusters);
			quadsClustersNames.Add(investClusters);

			// convert the names to IDs
			m_clusterIDs = new string[quadsClustersNames.Count][];
			SegmentationTask.ClusterInfo[] clusterInfos = segTask.ClusterInfos;
			for (int i = 0; i < quadsClustersNames.Count; i++)
			{
				ArrayList clustersNames = (ArrayList)quadsClustersNames[i];
				m_clusterIDs[i] = new string[clustersNames.Count];
				for (int j = 0; j < clustersNames.Count; j++)
				{
					string s = clustersNames[j].ToString();
					//  find the clusterID for the cluster name
					foreach (SegmentationTask.ClusterInfo ci in clusterInfos)
					{
						// The first ClusterInfo whose name matches wins; the comparison is exact
						// and case-sensitive.
						if (s == ci.ClusterName)
						{
							m_clusterIDs[i][j] = ci.ClusterID;
							break;
						}
					}
				}
			}

			m_searchClustersIndices = new int[m_clusterIDs.Length][];
			for (int i = 0; i < m_clusterIDs.Length; i++)
			{
				if (m_clusterIDs[i] == null)
				{
					m_searchClustersIndices[i] = null;
				}
				else
				{
					m_searchClustersIndices[i] = new int[m_clusterIDs[i].Length];
				}
			}

			// loop through clusters in 4 quads and store the index in FieldIndices array
			for (int i = 0; i < m_clusterIDs.Length; i++)
			{
				if (m_clusterIDs[i] != null)
				{
					for (int j = 0; j < m_clusterIDs[i].Length; j++)
					{
						// Linear search for the ID in clusterCodes; when it is not found, k ends
						// equal to clusterCodes.Length and the slot is left unassigned.
						int k = 0;
						for (; k < clusterCodes.Length; k++)
							if (m_clusterIDs[i][j] == clusterCodes[k])
								break;
						if (k < clusterCodes.Length)
						{
							m_searchClustersIndices[i][j] = m_segFieldIndices[k];
						}
					}
				}
			}
		}

		/// <summary>
		/// Copies the segmentation fields to the output first, writing 0 where the input field
		/// index is negative and skipping outputs whose index is negative.
		/// </summary>
		protected override void ExecuteFunction_Calculate(IFeature feature, IFeatureBuffer outFeatBuff, IFeatureCursor outFeatCursor)
		{
			// copy other attributes
			for (int i = 0; i < m_segFieldIndices.Length; i++)
				if (m_outFieldIndices[i] >= 0)
					outFeatBuff.set_Value(m_outFieldIndices[i], m_segFieldIndices[i] < 0? 0 : feature.get_Value(m_segFieldIndices[i]));

			// Each quadrant's total is the sum of its clusters' field values; only non-negative
			// indices are read.
			long[] quadsValues = new long[m_searchClustersIndices.Length];
			for (int i = 0; i < m_searchClustersIndices.Length; i++)
			{
				quadsValues[i] = 0;
				if (m_searchClustersIndices[i] != null)
				{
					for (int j = 0; j < m_searchClustersIndices[i].Length; j++)
					{
						if (m_searchClustersIndices[i][j] >= 0)
						{							
							quadsValues[i] += Convert.ToInt32(feature.get_Value(m_searchClustersIndices[i][j]));
						}
					}
				}
			}

			// Starting from -1 and 0 with a strict greater-than means a quadrant wins only with a
			// positive total, and a tie goes to the earlier quadrant. Example: totals {3,5,5,0}
			// select index 1, the Maintain name. All-zero totals give "Undefined".
			int maxIndex = -1;
			long maxValue = 0;
			for (int i = 0; i < quadsValues.Length; i++)
			{
				if (quadsValues[i] > maxValue)
				{
					maxValue = quadsValues[i];
					maxIndex = i;
				}
			}

			if (maxIndex == (int)ClustersQuadsEnum.Avoid)
				outFeatBuff.set_Value(m_outResultFieldIndex, m_quadNames[(int)ClustersQuadsEnum.Avoid]);
			else if (maxIndex == (int)ClustersQuadsEnum.Core)
				outFeatBuff.set_Value(m_outResultFieldIndex, m_quadNames[(int)ClustersQuadsEnum.Core]);
			else if (maxIndex == (int)ClustersQuadsEnum.Developmental)
				outFeatBuff.set_Value(m_outResultFieldIndex, m_quadNames[(int)ClustersQuadsEnum.Developmental]);
			else if (maxIndex == (int)ClustersQuadsEnum.Niche)
				outFeatBuff.set_Value(m_outResultFieldIndex, m_quadNames[(int)ClustersQuadsEnum.Niche]);
			else
				outFeatBuff.set_Value(m_outResultFieldIndex, "Undefined");
				
			// A failed insert is logged with Logger.Trace and the feature is dropped, while
			// processing of the remaining features continues.
			try
			{
				outFeatCursor.InsertFeature(outFeatBuff);
			}
			catch (Exception e)
			{
				Logger.Trace(e.ToString());
			}
		}

		/// <summary>
		/// Passes the names in the order Core, Developmental, Niche, Avoid, as
		/// CreateSymbolsGamePlanMap receives them; they are the same strings Calculate writes.
		/// </summary>
		protected override void ExecuteFunction_CreateSymbols(IFeatureLayer outFL, string resultFieldName, bool isTransparent)
		{
			RendererUtilities.CreateSymbolsGamePlanMap((IGeoFeatureLayer)outFL, resultFieldName,
			                                           m_quadNames[(int)ClustersQuadsEnum.Core],
			                                           m_quadNames[(int)ClustersQuadsEnum.Developmental],
			                                           m_quadNames[(int)ClustersQuadsEnum.Niche],
			                                           m_quadNames[(int)ClustersQuadsEnum.Avoid],
			                                           isTransparent);		
        }

		/// <summary>
		/// The result field is a string named QUAD with length 20, which must hold the longest of
		/// m_quadNames and "Undefined".
		/// </summary>
		protected override IFieldEdit CreateResultField(out string resultFieldName)
		{
			resultFieldName = "Quad".ToUpper(); //"QUAD"
			IFieldEdit resultField = new FieldClass();
			resultField.Name = resultFieldName;
			resultField.Type = esriFieldType.esriFieldTypeString;
			resultField.Length = 20;
			return resultField;
		}
	}
}
