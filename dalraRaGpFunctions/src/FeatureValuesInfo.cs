/*
 * Turns the raw field values read for one feature into a FeatureValuesInfo whose Values array the
 * comparers and the storage sort on. Values[0] holds the primary value and Values[1] a percent of
 * a denominator. The next slots hold one value per additional field, and a last slot starts at 0
 * for a summed rank score. Values that are missing or fail to parse become -1.
 */
using System;
using dalraRa.Common;
using ESRI.ArcGIS.Geometry;

namespace dalraRa.GpFunctions
{
    public class FeatureValuesForMarketRanking
    {
        public string NameFieldValue = null;

        public string Name2FieldValue = null;

        public string Name3FieldValue = null;

        public object PrimaryFieldValue = null;

        public object DenominatorFieldValue = null;

        public Object[] AdditionalFieldsValues = null;

        public FeatureValuesForMarketRanking()
        {
            // Starts empty rather than null, so an untouched instance yields a Values array of
            // length 3.
            AdditionalFieldsValues = new Object[0]; 
        }
    }

    public class FeatureValuesInfo
    {
        public Int32 OID;

        public string Name
        {
            get { return m_name; }
        }
        
        public string Name2
        {
            get { return m_name2; }
        }
        
        public string Name3
        {
            get { return m_name3; }
        }

        public Double[] Values;

        /// <summary>
        /// Gives -1 when Values is empty, the same marker used for unparsable input.
        /// </summary>
        public double PrimaryFieldValue 
        {
            get { return (Values.Length > 0) ? Values[0] : -1; }
        }

        public double PrimaryFieldValueInPercents
        {
            get { return (Values.Length > 1) ? Values[1] : -1; }
        }

        private string m_name;
        private string m_name2;
        private string m_name3;

        public FeatureValuesInfo(Int32 oid, FeatureValuesForMarketRanking featureValues, ISpatialReference spRef)
        {
            OID = oid;

            m_name = featureValues.NameFieldValue != null ? featureValues.NameFieldValue : "";

            m_name2 = featureValues.Name2FieldValue != null ? featureValues.Name2FieldValue : "";

            m_name3 = featureValues.Name3FieldValue != null ? featureValues.Name3FieldValue : "";

            int additional = featureValues.AdditionalFieldsValues != null ? featureValues.AdditionalFieldsValues.Length : 0;

            // The 3 fixed slots are the primary value, the percent and the trailing score.
            Values = new Double[3 + additional];

            Double fValue;
            // Parsing goes through ToString, so numeric and text field values are both accepted.
            if (featureValues.PrimaryFieldValue != null && double.TryParse(featureValues.PrimaryFieldValue.ToString(), out fValue))
                Values[0] = fValue;
            else
                Values[0] = -1;

            // With no denominator at all, Values[1] is 0, while a denominator that is present but
            // unusable gives -1.
            bool denominatorExists = featureValues.DenominatorFieldValue != null;
            if (denominatorExists)
            {
                Double denominatorFieldValue;
                // Example: primary 25 and denominator 200 give 25 / 200 * 100 = 12.5. A zero
                // denominator or a primary of -1 gives -1.
                if (featureValues.DenominatorFieldValue != null && featureValues.DenominatorFieldValue != System.DBNull.Value && double.TryParse(featureValues.DenominatorFieldValue.ToString(), out denominatorFieldValue))
                    Values[1] = denominatorFieldValue != 0.0 && Values[0] != -1 ? Values[0] / denominatorFieldValue * 100.0 : -1;
                else
                    Values[1] = -1;
            }
            else
                Values[1] = 0;

            // Additional values fill slots from index 2 upward, in their given order.
            int i = 2;
            if (featureValues.AdditionalFieldsValues != null)
                foreach (object o in featureValues.AdditionalFieldsValues)
                {

                    if (o != null && Double.TryParse(o.ToString(), out fValue))
                        Values[i] = fValue;
                    else
                        Values[i] = -1;
                i += 1;
                }

            // SortSum writes its averaged rank into index AdditionalFields count + 2, which is
            // this slot when the counts match.
            Values[2 + additional] = 0;
        }

        /// <summary>
        /// GetKey, ToString and Serialize all return the OID as text; the storage joins these with
        /// '|'.
        /// </summary>
        public String GetKey()
        {
            return OID.ToString();
        }

        public override String ToString()
        {
            return OID.ToString();
        }

        public String Serialize()
        {
            return OID.ToString();
        }

        /// <summary>
        /// After Reset, Values is null, so the record can no longer be sorted or read through
        /// PrimaryFieldValue.
        /// </summary>
        public void Reset()
        {
            OID = -1;
            Values = null;
        }
    }
}
