/*
 * Supplies the standard-geography features that intersect an extent, either from an online
 * geoenrichment service or from a local feature class, behind one abstract enumeration method.
 * Each provider yields one reused FeatureData object whose values are overwritten for every
 * feature, so callers must copy what they need before advancing. Enumeration is lazy: the query
 * runs only when iteration starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BAGpFunctions;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geodatabase;
using dalraRa.Common;
using ESRI.ArcGIS.Carto;
using BDSLib;
using dalraRa.Common.GEClient;
using GEClient = dalraRa.Common.GEClient;

namespace dalraRa.GpFunctions
{
	abstract class StdGeoDataProvider
	{
		public abstract IEnumerable<GPCreateTAFromSubgeography.FeatureData> GetFeatures();
	}

	class StdGeoDataProviderOnline : StdGeoDataProvider
	{
		private string m_layerID = String.Empty;
		private string[] m_fields;
		private IGeometry m_extentGeom;
		
		
		/// <summary>
		/// Created from the first feature and kept across GetFeatures calls; every later feature
		/// updates it in place.
		/// </summary>
		private GPCreateTAFromSubgeography.FeatureDataOnline m_reusableFeatureData = null;
		public StdGeoDataProviderOnline(string layerID, IGeometry extentGeom, string[] fields)
		{
			m_fields = fields;
			m_extentGeom = extentGeom;
			m_layerID = layerID;
		}

		public override IEnumerable<GPCreateTAFromSubgeography.FeatureData> GetFeatures()
		{
			Dictionary<string, Variable> string2variable = GEClient.Geoenrichment.GetDefaultSummarizations();
			// Every requested field must be a key in the default summarizations, or the dictionary
			// lookup throws KeyNotFoundException.
			IEnumerable<OnlineDemocalcFeature> onlineFeatures = GeoenrichmentDemoCalc.GetStandardGeographiesByExtent(m_extentGeom, m_layerID, m_fields.Select(x => string2variable[x]));
			foreach(OnlineDemocalcFeature onlineFeature in onlineFeatures)
			{
				if (m_reusableFeatureData == null)
				{
					m_reusableFeatureData = new GPCreateTAFromSubgeography.FeatureDataOnline(onlineFeature, m_fields);
				}
				else
				{
					m_reusableFeatureData.UpdateValues(onlineFeature);
				}

				yield return m_reusableFeatureData;
			}
		}
	}

	class StdGeoDataProviderLocal : StdGeoDataProvider
	{
		private GPCreateTAFromSubgeography.FeatureDataLocal m_reusableFeatureData = null;
		/// <summary>
		/// Both indexes stay -1 when no BDS reader is found, and FindField may also return a
		/// negative index.
		/// </summary>
		private int m_idFieldIdx = -1;
		private int m_nameFieldIdx = -1;
		private string[] m_fields;
		private IGeometry m_extentGeom;
		private IFeatureClass m_fc;

		public StdGeoDataProviderLocal(IFeatureClass fc, IGeometry extentGeom, string[] fields)
		{
			m_fc = fc;
			m_fields = fields;
			m_extentGeom = extentGeom;
		}

		public override IEnumerable<GPCreateTAFromSubgeography.FeatureData> GetFeatures()
		{
			// Wraps the feature class in a temporary layer so that field lookup and search go
			// through the FeatureLayerWrap API.
			FeatureLayerClass tmpFLayer = new FeatureLayerClass();
			tmpFLayer.FeatureClass = m_fc;
			FeatureLayerWrap tmpFeatureLayer = new FeatureLayerWrap(tmpFLayer);

			ISpatialFilter spatialFilter = new SpatialFilter();
			spatialFilter.Geometry = m_extentGeom;
			// SubFields limits the returned columns to the requested fields; the ID and name
			// fields are added below when a BDS reader supplies them.
			spatialFilter.SubFields = string.Join(",", m_fields.Select(x => x.ToString()));

			BDSLib.IBDSReader bdsReader = Utilities.GetBDSReader(m_fc);

			if (bdsReader != null)
			{
				string IDfieldName = bdsReader.MainLayer.DataSourceInfo.IDFieldName;
				spatialFilter.AddField(IDfieldName);
				m_idFieldIdx = tmpFeatureLayer.FindField(IDfieldName);
				string nameFieldName = bdsReader.MainLayer.DataSourceInfo.NameFieldName;
				m_nameFieldIdx = tmpFeatureLayer.FindField(bdsReader.MainLayer.DataSourceInfo.NameFieldName);
				// The name field is added only if the layer has it, while the ID field is always
				// added.
				if (m_nameFieldIdx >= 0)
				{
					spatialFilter.AddField(nameFieldName);
				}
			}
			//Set the spatial filter SearchRelation as Intersect
			spatialFilter.SpatialRel = ESRI.ArcGIS.Geodatabase.esriSpatialRelEnum.esriSpatialRelIntersects;
			// NoShape skips geometry because only attribute values are read; the using block
			// disposes the cursor even if the caller stops enumerating early.
			using (FeatureCursorWrap cursor = tmpFeatureLayer.Search(spatialFilter as IQueryFilter, ShapeValueRequirement.NoShape))
			{
				cursor.Reset();
				FeatureWrap corFeature = null;
				while ((corFeature = cursor.NextFeature()) != null)
				{
					if (m_reusableFeatureData == null)
					{
						m_reusableFeatureData = new GPCreateTAFromSubgeography.FeatureDataLocal(corFeature, m_fields, m_idFieldIdx, m_nameFieldIdx);
					}
					else
					{
						m_reusableFeatureData.UpdateValues(corFeature);
					}
					yield return m_reusableFeatureData;
				}
			}
			yield break;
		}
	}
}
