/*
 * Holds a list of state, city or ZIP code entries as a search location and turns them into an SQL
 * where clause. The constructor stores the entries and field names, keeps a semicolon-joined copy
 * in LocationsString, and sets m_ExtractData to true. GetWhereClause sorts each entry by its
 * commas and joins the per-entry conditions with OR inside one outer pair of parentheses.
 */
using System;
using System.Linq;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace dalraRa.GpFunctions
{
    /// <summary>
    /// Is used for representing states, cities and ZIP codes as locations
    /// </summary>
    public class StatesCitiesAndZIPCodesLocation : LocationToSearch
    {
        private string[] m_locations;
        public String LocationsString { get; set; }

        public StatesCitiesAndZIPCodesLocation(
            string stateFieldName,
            string cityFieldName,
            string zipFieldName,
            string[] locations)
        {
            m_locations = locations;
            m_stateFieldName = stateFieldName;
            m_cityFieldName = cityFieldName;
            m_zipFieldName = zipFieldName;
            LocationsString = string.Join(";", locations);
            m_ExtractData = true;
        }

        public override string ToString()
        {
            string strResult = "";
            // For {"CA", "Austin, TX"} this gives "<CA>; <Austin, TX>"; an empty array gives an
            // empty string.
            if (m_locations.Length > 0)
            {
                strResult += "<";
                strResult += String.Join(">; <", m_locations);
                strResult += ">";
            }

            return strResult;
        }

        public string GetWhereClause(ISQLSyntax sqlSyntax)
        {
            // With no SQL syntax object there is nothing to build, so the clause is empty; field
            // names are otherwise wrapped in the workspace's identifier delimiters.
            if (sqlSyntax == null) return "";
            string strResult = "";

            string dqp = sqlSyntax.GetSpecialCharacter(esriSQLSpecialCharacters.esriSQL_DelimitedIdentifierPrefix);
            string dqs = sqlSyntax.GetSpecialCharacter(esriSQLSpecialCharacters.esriSQL_DelimitedIdentifierSuffix);

            if (m_locations.Length > 0)
            {
                if (strResult != "") strResult += " AND ";
                strResult += "(";

                for (int i = 0; i < m_locations.Length; i++)
                {
                    // An entry with no comma, or a comma at index 0, is matched whole against the
                    // state field. Exactly one comma means city and state: the trimmed text after
                    // the comma goes to state, and the uppercased text before it goes to city. Two
                    // or more commas means a ZIP code, taken from the text before the first comma.
                    // Single quotes are doubled in every case. With double-quote delimiters,
                    // "Austin, TX" becomes (( "STATE" = 'TX' ) AND ( "CITY16" = 'AUSTIN' )).
                    int poscomma = m_locations[i].IndexOf(",");
                    if (poscomma <= 0)
                    {
                        strResult += string.Format("( {0}{1}{2} = '{3}')",
                            dqp, m_stateFieldName, dqs, m_locations[i].Replace("'", "''"));
                    }
                    else if (m_locations[i].IndexOf(",", poscomma + 1) < 0)
                    {
                        strResult += string.Format("(( {0}{1}{2} = '{3}' ) AND ( {0}{4}{2} = '{5}' ))",
                            dqp, m_stateFieldName, dqs, m_locations[i].Substring(poscomma + 1).Trim().Replace("'", "''"),
                            m_cityFieldName, m_locations[i].Substring(0, poscomma).Replace("'", "''").ToUpper());
                    }
                    else
                        strResult += string.Format("( {0}{1}{2} = '{3}' )",
                            dqp, m_zipFieldName, dqs, m_locations[i].Substring(0, poscomma).Replace("'", "''"));

                    if (i < m_locations.Length - 1) strResult += " OR ";
                }
                strResult += ")";
            }
            return strResult;
        }

        /// <summary>
        /// These starting values are always replaced by the constructor's arguments.
        /// </summary>
        private string m_stateFieldName = "STATE";
        private string m_cityFieldName = "CITY16";
        private string m_zipFieldName = "ZIP";
    }
}
