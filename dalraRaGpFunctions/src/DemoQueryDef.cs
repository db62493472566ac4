/*
 * Holds one demographic query in either of two forms, chosen by m_dqdType: a standard list of
 * per-field items with optional floor and ceiling bounds, or a custom raw SQL string. The form can
 * be saved to and loaded from a CPDMQFile XML string, and it can be turned into an SQL
 * where-clause. For a BDS layer, real fields go into that SQL text and summarization fields become
 * in-memory predicates. A floor of PositiveInfinity means there is no floor, and a ceiling of
 * NegativeInfinity means there is no ceiling. Every bounds check in this class tests for these two
 * values.
 */
using System;
using System.Xml;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;

using dalraRa.BAInterfaces;
using dalraRa.Common;

namespace dalraRa.GpFunctions
{
	public class DemoQueryDef
	{
		#region xml_tags
		private const string c_attType = "type" ;
		private const string c_tagCustomQuery = "CustomQuery" ;
		#endregion xml_tags

		#region xml_multi_attributes
		private const string c_xmlCustom = "Custom" ;
		private const string c_xmlStandard = "Standard" ;
		#endregion xml_multi_attributes

		private bool m_matchAllCharacteristics = true;
		private IFeatureLayer m_geographyLevel;
		private esriDemoQueryDefType m_dqdType;
		/// <summary>
		/// Holds DemoQueryItem objects in insertion order. m_name2Index maps each FieldName to its
		/// index here, and AddQueryItem is the only code that keeps the two in sync.
		/// </summary>
		private ArrayList m_items = new ArrayList();
		// this arraylist hold only itemencoded as PERCENT_ _ 
		private ArrayList m_summItems = new ArrayList();
		Hashtable m_name2Index = new Hashtable();
		/// <summary>
		/// Used only when the query is custom; standard queries rebuild their SQL from m_items on
		/// each request.
		/// </summary>
		string m_sqlQuery = "";

		public bool MatchAllCharacteristics 
		{
			get 
			{
				return m_matchAllCharacteristics;
			}
			set 
			{
				m_matchAllCharacteristics = value;
			}
		}

		public IFeatureLayer GeographyLevel 
		{
			get 
			{
				return m_geographyLevel;
			}
			set 
			{
				m_geographyLevel = value;
			}
		}
		public esriDemoQueryDefType DQDType 
		{
			get 
			{
				return m_dqdType;
			}
			set 
			{
				m_dqdType = value;						
			}
		}

		private ISQLSyntax m_sqlSyntaxInfo;
		public ISQLSyntax SqlSyntaxInfo 
		{
			get 
			{
				return m_sqlSyntaxInfo;
			}
			set 
			{
				m_sqlSyntaxInfo = value;
			}

		}
		private FeatureLayerWrap layer_;
		public DemoQueryDef()
		{
		}

		/// <summary>
		/// An index outside m_items makes the ArrayList indexer throw.
		/// </summary>
		public DemoQueryItem GetQueryItem(int index)
		{
			if(m_dqdType == esriDemoQueryDefType.esriDQDTypeCustom)
				throw new BAException("Not Implemented for Custom Queries");
			return m_items[index] as DemoQueryItem;
		}

		public int AddQueryItem(DemoQueryItem dqi)
		{
			if(m_dqdType == esriDemoQueryDefType.esriDQDTypeCustom)
				throw new BAException("Not Implemented for Custom Queries");

			// Don't allow duplicate items.
			if(!m_name2Index.ContainsKey(dqi.FieldName))
			{
				int index = m_items.Add(dqi);
				
				m_name2Index.Add(dqi.FieldName, index);

				return index;
			}
			else
			{
				// Means there was a failure. This uniqueness is required because the XML Readind code searches
				// for the same key if the same item is loaded from XML.
				return -1;
			}
		}

		public int QueryItemsCount
		{
			get
			{
				if(m_dqdType == esriDemoQueryDefType.esriDQDTypeCustom)
					throw new BAException("Not Implemented for Custom Queries");

				return m_items.Count;
			}
		}

		public int FindItemByFieldName(string name)
		{
			if(m_dqdType == esriDemoQueryDefType.esriDQDTypeCustom)
				throw new BAException("Not Implemented for Custom Queries");

			// A missing key makes the Hashtable return null, and unboxing null to int throws; a
			// null name throws as well. Both exceptions land in the catch, which returns -1.
			try
			{
				return (int)m_name2Index[name];
			}
			catch
			{
				return -1;
			}
		}

		/// <summary>
		/// A standard query with no bounded item returns an empty string rather than XML, while a
		/// custom query always returns XML, even when its SQL text is empty.
		/// </summary>
		public string GetAsText()
		{
			int totalItemsUsed = 0;
			XmlDocument aXmlDoc = new XmlDocument();

			XmlElement aInitTag = aXmlDoc.CreateElement("CPDMQFile");

			aXmlDoc.AppendChild(aInitTag);

			// Set the right type and output the query items if needed
			if(m_dqdType == esriDemoQueryDefType.esriDQDTypeStandard)
				aInitTag.SetAttribute(c_attType, c_xmlStandard);
			else
				aInitTag.SetAttribute(c_attType, c_xmlCustom);

			if(m_dqdType == esriDemoQueryDefType.esriDQDTypeStandard)
			{
				XmlElement aTargetsTag = aXmlDoc.CreateElement("Targets");

				aInitTag.AppendChild(aTargetsTag);

				for(int i=0;i<m_items.Count;i++)
				{
					DemoQueryItem item = m_items[i] as DemoQueryItem;

					if(item != null)
					{
						// An item with neither bound is skipped. Its Average and StdDev are
						// therefore not saved.
						bool isFloor = !double.IsPositiveInfinity(item.FloorValue);
						bool isCeiling = !double.IsNegativeInfinity(item.CeilingValue);

						// Write the info about a target only if a floor or a ceiling is set
						if(isFloor | isCeiling)
						{
							// Create output strings
							string floorString = isFloor ? item.FloorValue.ToString(CultureInfo.InvariantCulture) : "";
							string ceilString  = isCeiling ? item.CeilingValue.ToString(CultureInfo.InvariantCulture) : "";
												
							XmlElement aTargetTag = aXmlDoc.CreateElement("Target");

							aTargetTag.SetAttribute("floor", floorString);
							aTargetTag.SetAttribute("ceiling", ceilString);
							aTargetTag.SetAttribute("fieldname", item.FieldName);
							aTargetTag.SetAttribute("average", item.Average.ToString(CultureInfo.InvariantCulture));
							aTargetTag.SetAttribute("stddev", item.StdDev.ToString(CultureInfo.InvariantCulture));

							aTargetsTag.AppendChild(aTargetTag);
						
							totalItemsUsed ++;
						}
					}
				}

			}
			else
			{
				XmlElement aCustomQueryTag = aXmlDoc.CreateElement(c_tagCustomQuery);

				aInitTag.AppendChild(aCustomQueryTag);

				aCustomQueryTag.InnerText = m_sqlQuery;
			}

			// Return the xml only if there is something to be returned.
			if(m_dqdType == esriDemoQueryDefType.esriDQDTypeStandard)
			{
				if(totalItemsUsed == 0)
					return "";
				else
					return aXmlDoc.InnerXml;
			}
			else
			{
				return aXmlDoc.InnerXml;
			}
		}

		/// <summary>
		/// Merges the XML into the existing items instead of replacing them. Items named in the XML
		/// are updated or added, and items not named keep their current values. Any type attribute
		/// other than Custom, including a missing one, is loaded as a standard query.
		/// </summary>
		public void SetAsText(string xml)
		{
			XmlDocument aXmlDoc = new XmlDocument();

			aXmlDoc.XmlResolver = null;
			aXmlDoc.InnerXml = xml;

			XmlElement mainTag = aXmlDoc.DocumentElement;

			string attType = mainTag.GetAttribute(c_attType);

			if(attType == c_xmlCustom)
			{
				//Load a customized query.

				XmlElement customQueryTag = aXmlDoc.SelectSingleNode("CPDMQFile/CustomQuery") as XmlElement;

				m_sqlQuery = customQueryTag.InnerText;

				m_dqdType = esriDemoQueryDefType.esriDQDTypeCustom;
			}
			else
			{
				//Load a regular (generated by the wizard steps) demo query .

				XmlElement TargetsTag = aXmlDoc.SelectSingleNode("CPDMQFile/Targets") as XmlElement;

				// If something went wrong then we might be out of luck.
				if(TargetsTag == null)
					throw new BAUserInfoException(RMW.GetStr("IDS_COULDNT_READ_DQM", this));

				XmlNodeList targetsList = TargetsTag.SelectNodes("Target");

				// Setting the type before the loop is needed because FindItemByFieldName and
				// AddQueryItem throw for a custom query.
				m_dqdType = esriDemoQueryDefType.esriDQDTypeStandard;

				for(int i=0; i < targetsList.Count; i++)
				{
					XmlElement item = targetsList.Item(i) as XmlElement;

							// GetAttribute returns an empty string for a missing attribute. An old
							// file without average or stddev therefore reaches the else branches
							// below and gets PositiveInfinity.
							string floorString = item.GetAttribute("floor");
							string ceilString  = item.GetAttribute("ceiling");
							string fieldname = item.GetAttribute("fieldname");

							string averageString = "";
							try
							{
								// This attribute doesn't appear in old queries.
								averageString = item.GetAttribute("average");
							}
							catch {}

							// This attribute is also only in new queries (i.e. dmq files).
							string stdDevString = "";
							try
							{
								stdDevString = item.GetAttribute("stddev");
							}
							catch {}

							// Make necessary changes to the relevant DQI
							int pos = FindItemByFieldName(fieldname);

							DemoQueryItem dqi = null;

							if(pos != -1)
							{
								dqi = m_items[pos] as DemoQueryItem;
							}
							else
							{
								// This means we have a deselected row. So we must add a new dqi row.
								dqi = new DemoQueryItem();
								dqi.FieldName = fieldname;
								// The field name was just looked up and not found, so this add
								// succeeds and dqi is the stored item.
								AddQueryItem(dqi);
							}

							if(floorString != "")
							{
								try
								{
									// If the text does not parse, the catch leaves the item's
									// previous floor unchanged; the other three values below
									// behave the same way.
									dqi.FloorValue = double.Parse(floorString, CultureInfo.InvariantCulture);
								}
								catch{}
							}
							else
							{
								dqi.FloorValue = double.PositiveInfinity;
							}

							if(ceilString != "")
							{
								try
								{
									dqi.CeilingValue = double.Parse(ceilString, CultureInfo.InvariantCulture);
								}
								catch{}
							}
							else
							{
								dqi.CeilingValue = double.NegativeInfinity;
							}

							if(averageString != "")
							{
								try
								{
									dqi.Average = double.Parse(averageString, CultureInfo.InvariantCulture);
								}
								catch{}
							}
							else
							{
								dqi.Average = double.PositiveInfinity;
							}

							if(stdDevString != "")
							{
								try
								{
									dqi.StdDev = double.Parse(stdDevString, CultureInfo.InvariantCulture);
								}
								catch{}
							}
							else
							{
								// Positive infinity marks that there is no stdDev information.
								dqi.StdDev = double.PositiveInfinity;
							}
				}
				m_dqdType = esriDemoQueryDefType.esriDQDTypeStandard;
			}
		}

		/// <summary>
		/// The variance is a percentage of each used item's Average. For example, Average 200 and
		/// variance 10 give diff 20. The default option sets floor 180 and ceiling 220, FLOOR_VALUE
		/// sets floor 180 with no ceiling, and CEILING_VALUE sets ceiling 220 with no floor. Unused
		/// items lose both bounds.
		/// </summary>
		public void ApplyVariance(double variance, string fillingOptions)
		{
			if(m_dqdType == esriDemoQueryDefType.esriDQDTypeCustom)
				throw new BAException("Not Implemented for Custom Queries");

			for(int i=0;i<m_items.Count;i++)
			{
				DemoQueryItem item = m_items[i] as DemoQueryItem;

				if(item != null)
				{
					if(item.IsUsed)
					{
						double diff = 0.01 * variance * item.Average;

						switch (fillingOptions)
						{
							case "FLOOR_VALUE":
							{
								item.FloorValue = item.Average - diff;
								item.CeilingValue = double.NegativeInfinity;
								break;
							}
							case "CEILING_VALUE":
							{
								item.FloorValue = double.PositiveInfinity;
								item.CeilingValue = item.Average + diff;
								break;
							}
							default:
							{
								item.CeilingValue = item.Average + diff;
								item.FloorValue = item.Average - diff;
								break;
							}
						}
					}
					else
					{
						item.FloorValue = double.PositiveInfinity;
						item.CeilingValue = double.NegativeInfinity;
					}
				}
			}
		}

		/// <summary>
		/// Uses the same bounded-item test as GetAsText, so a standard query is empty exactly when
		/// GetAsText returns an empty string. A custom query of only whitespace also counts as
		/// empty.
		/// </summary>
		public bool IsEmpty()
		{
			if(m_dqdType == esriDemoQueryDefType.esriDQDTypeStandard)
			{
				for(int i=0;i<m_items.Count;i++)
				{
					DemoQueryItem item = m_items[i] as DemoQueryItem;

					if(item != null)
					{
						bool isFloor = !double.IsPositiveInfinity(item.FloorValue);
						bool isCeiling = !double.IsNegativeInfinity(item.CeilingValue);

						if(isFloor | isCeiling)
						{
							return false;
						}
					}
				}
				return true;
			}
			return (m_sqlQuery.Trim() == String.Empty);
		}

		/// <summary>
		/// Get the filter query string for a BDS table.
		/// Additionally, extract the Summarization filters that will need to applied by the channel/segmentation;
		/// </summary>
		public void GetQueryForBDS(FeatureLayerWrap bdsLayer, Func<string, bool> fieldNameToIsIncludedInResult,
			out string sqlQueryForRealFields, out List<KeyValuePair<string, Func<double, bool>>> filtersForSumms)
		{
			// For a custom query filtersForSumms stays null, so callers must handle null as well
			// as an empty list.
			filtersForSumms = null;
			sqlQueryForRealFields = null;

			// Deal with the 2 differences between Query() of Query.cs and this function:
			// 1) Only use DemoItems for real fields
			
			// If fieldNameToIsIncludedInResult is specified then only include DQIs that it wants.
			IEnumerable<DemoQueryItem> forRealFieldsFiltered;
			IEnumerable<DemoQueryItem> forSummsFiltered;

			if(m_dqdType == esriDemoQueryDefType.esriDQDTypeStandard)
			{
				// These LINQ chains run lazily, so IsRealField and the inclusion callback are
				// called while the SQL is built and while the loop below runs.
				forRealFieldsFiltered = m_items.Cast<DemoQueryItem>().Where(dqi => bdsLayer.IsRealField(dqi.FieldName));

				if(fieldNameToIsIncludedInResult != null)
					forRealFieldsFiltered = forRealFieldsFiltered.Where(dqi => fieldNameToIsIncludedInResult(dqi.FieldName));

				sqlQueryForRealFields = GetSQLQueryImpl(forRealFieldsFiltered, m_matchAllCharacteristics, m_sqlSyntaxInfo);

				// 2) Extract FiltersForSumms
				forSummsFiltered = m_items.Cast<DemoQueryItem>().Where(dqi => bdsLayer.IsSummarization(dqi.FieldName));

				if(fieldNameToIsIncludedInResult != null)
					forSummsFiltered = forSummsFiltered.Where(dqi => fieldNameToIsIncludedInResult(dqi.FieldName));

				filtersForSumms = new List<KeyValuePair<string, Func<double, bool>>>();

				foreach(DemoQueryItem dqi in forSummsFiltered)
				{
					// A field that is both real and a summarization is already covered by the SQL,
					// so this check keeps it out of the predicates.
					if(bdsLayer.IsSummarization(dqi.FieldName) && (!bdsLayer.IsRealField(dqi.FieldName)))
					{
						bool isFloor = !double.IsPositiveInfinity(dqi.FloorValue);
						bool isCeiling = !double.IsNegativeInfinity(dqi.CeilingValue);
						Func<double, bool> filter = null;
						// These locals are declared inside the loop body, so each lambda captures
						// its own item's bounds.
						double floor = dqi.FloorValue;
						double ceiling = dqi.CeilingValue;

						// The range is half-open, matching the SQL's >= and <. With floor 10 and
						// ceiling 20, the value 10 passes and 20 fails.
						if(isFloor && (isCeiling != false))
						{
							filter = v => (v >= floor) && (v < ceiling);
						}
						else if(isFloor)
						{
							filter = v => v >= floor;
						}
						else if(isCeiling)
						{
							filter = v => v < ceiling;
						}
						else
						{
							// An item with no bounds adds no filter.
							continue;
						}

						filtersForSumms.Add(new KeyValuePair<string, Func<double, bool>>(dqi.FieldName, filter));
					}
				}
			}
			else
			{
				// This is a custom query, then just ignore the business of no summ fields in where and return the query as was given
				sqlQueryForRealFields = m_sqlQuery;
			}
		}

		/// <summary>
		/// Unlike GetQueryForBDS, this includes every item, with no real-field or inclusion
		/// filtering.
		/// </summary>
		public string GetSQLQuery()
		{
			if(m_dqdType == esriDemoQueryDefType.esriDQDTypeStandard)
				return GetSQLQueryImpl(m_items.Cast<DemoQueryItem>(), m_matchAllCharacteristics, m_sqlSyntaxInfo);
			else
				return m_sqlQuery;
		}

		/// <summary>
		/// Each bounded item becomes a parenthesised group, and the groups are joined with AND or
		/// OR. For example, POP with floor 100 and ceiling 500, plus INC with floor 50000, under
		/// match-all gives ((POP &gt;= 100) AND (POP &lt; 500)) AND ((INC &gt;= 50000)), with each
		/// name wrapped in the identifier delimiters. No bounded items gives an empty string.
		/// </summary>
		private static string GetSQLQueryImpl(IEnumerable<DemoQueryItem> itemsForRealFields, bool matchAllCharacteristics, 
			ISQLSyntax sqlSyntaxInfo)
		{
			string joinString = matchAllCharacteristics ? " AND " : " OR ";
			string headTag = "\"";
			string tailTag = "\"";

			// The delimiters come from the workspace's SQL syntax, and double quotes are used when
			// no syntax is set.
			if(sqlSyntaxInfo != null)
			{
				headTag = sqlSyntaxInfo.GetSpecialCharacter(esriSQLSpecialCharacters.esriSQL_DelimitedIdentifierPrefix);
				tailTag = sqlSyntaxInfo.GetSpecialCharacter(esriSQLSpecialCharacters.esriSQL_DelimitedIdentifierSuffix);
			}
			string retString = "";

			foreach(DemoQueryItem item in itemsForRealFields)
			{
				if(item != null)
				{
					bool isFloor = !double.IsPositiveInfinity(item.FloorValue);
					bool isCeiling = !double.IsNegativeInfinity(item.CeilingValue);

					if(isFloor | isCeiling)
					{
						// The culture is switched to en-US so that the numbers use a period as the
						// decimal separator, which SQL literals need. The caller's culture is
						// restored straight after.
						CultureInfo savedCI = Thread.CurrentThread.CurrentCulture;

						Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                        
						string floorString = isFloor ? item.FloorValue.ToString() : "";
						string ceilString = isCeiling ? item.CeilingValue.ToString() : "";

						Thread.CurrentThread.CurrentCulture = savedCI;

						string localizeFieldName = item.FieldName;

						string joinedString = "";

						if(isFloor)
							joinedString += "(" + headTag +  localizeFieldName + tailTag + " >= " + floorString + ")";

						if(isCeiling)
						{
							if(joinedString != "")
								joinedString += " AND ";
							joinedString += "(" + headTag + localizeFieldName + tailTag + " < " + ceilString + ")";
						}

						if(joinedString != "")
						{
							if(retString != "")
								retString += joinString;
							retString = retString + "(" + joinedString + ")";
						}
					}
				}
			}

			return retString;
		}

		/// <summary>
		/// Switches to the custom form. m_items is left in place, but GetSQLQuery and GetAsText
		/// ignore it until SetAsText loads a standard query.
		/// </summary>
		public void SetSQLQuery(string sqlQuery)
		{
			m_dqdType = esriDemoQueryDefType.esriDQDTypeCustom;
			m_sqlQuery = sqlQuery;
		}

	}
}
