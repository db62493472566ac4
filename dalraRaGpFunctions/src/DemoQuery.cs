using System;
using System.Collections.Generic;
using System.IO;
using dalraRa.BAInterfaces;
using dalraRa.Common;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;

namespace dalraRa.GpFunctions
{
	public class DemoQuery
	{
		// Custom Filter to be used by channel/segmentation...
		List<KeyValuePair<string, Func<double, bool>>> m_filtersForSumms;

		string		m_dmqFilePath	= "";
		string		m_sqlQuery		= "";

		public DemoQuery()
		{
		}

		public string DMQFilePath
		{
			get
			{
				return m_dmqFilePath;
			}
			set
			{
				// A path that does not exist, or that FileInfo rejects, silently clears the path
				// instead of throwing, so the query falls back to the stored SQL text.
				try
				{
					FileInfo aFileInfo = new FileInfo(value);

					if(aFileInfo.Exists)
						m_dmqFilePath = value;
					else
						m_dmqFilePath = "";
				}
				catch
				{
					m_dmqFilePath = "";
				}
			}
		}

		public void GetQueryForBDS(FeatureLayerWrap bdsLayer, out string sqlQuery, 
			out List<KeyValuePair<string, Func<double, bool>>> filtersForSumms)
		{
			// Re-reads the .dmq file first, so the returned filters reflect its current contents;
			// for a typed SQL query the filters keep whatever was last computed, which may be
			// null.
			UpdateSQLQuery(bdsLayer);

			sqlQuery = m_sqlQuery;
			filtersForSumms = m_filtersForSumms;
		}

		public string SQLQuery
		{
			get
			{
				UpdateSQLQuery();
				return m_sqlQuery;
			}
			set
			{
				// Null or empty text is ignored and keeps the previous state; any other text drops
				// the .dmq link so the typed query wins.
				if((value != "")&(value!=null))
				{
					m_dmqFilePath = "";
					m_sqlQuery = value;
				}
			}
		}

		/// <summary>
		/// If we use a saved (*.dmq) query, we have to update the sql query string.
		/// </summary>
		void UpdateSQLQuery(FeatureLayerWrap layerIfBDS = null)
		{
			// The saved file is re-read on every call, so edits to the .dmq file take effect
			// without reloading this object.
			if(m_dmqFilePath!="")
			{
				StreamReader aStreamReader = null;

				try
				{
					aStreamReader = new StreamReader(m_dmqFilePath);
				}
				catch(Exception e)
				{
					throw new BAUserInfoException(RMW.GetStr("IDS_CANNOT_READ_DMQ", this), e);
				}

				// Read the xml from dmq file.
				string xml;
				using(aStreamReader)
					xml = aStreamReader.ReadToEnd();

				// Create a temporary DemoQueryDef object that will help extracting the query string.
				DemoQueryDef aTempDQD = new DemoQueryDef();

				aTempDQD.SetAsText(xml);

				// Decide whether to query for BDS or to calc a regular query
				if(layerIfBDS != null)
				{
					aTempDQD.GetQueryForBDS(layerIfBDS, null, out m_sqlQuery, out m_filtersForSumms);
				}
				else
				{
					m_sqlQuery = aTempDQD.GetSQLQuery();
				}
			}
		}

		/// <summary>
		/// Returns a string that represents the contents & state of this query.
		/// </summary>
		/// <returns></returns>
		public string GetAsText()
		{
			string xml;
			
			// If the query was loaded from a dmq then just output its path.
			if(m_dmqFilePath!="")
			{
				// Only the path is saved, not the XML, so a moved or deleted file cannot be
				// restored from this text.
				xml = "DMQFile://" + m_dmqFilePath;
			}
			else
			{
				// Obviously, this is a customized query.
				xml = "SQLQuery://" + m_sqlQuery;
			}

			return xml;
		}

		/// <summary>
		/// Reads the DemoQuery from the text that this function recieves
		/// </summary>
		/// <param name="text"></param>
		public void SetAsText(string text)
		{
			// Text with neither prefix leaves the current state unchanged.
			if(text.StartsWith("DMQFile://"))
			{
				string filePath = text.Substring("DMQFile://".Length);

				DMQFilePath = filePath;
			}

			if(text.StartsWith("SQLQuery://"))
			{
				string sqlText = text.Substring("SQLQuery://".Length);

				SQLQuery = sqlText;
			}
		}
	}
}
