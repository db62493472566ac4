/*
 * Holds one product's code, description, number, index and percent as read-only values; they are
 * set once in the constructor, and nothing in the class changes them afterward.
 */
using dalraRa.ReportingRuntime;

namespace dalraRa.GpFunctions
{
    public class ProdCharacteristic
    {
        private ProdCode m_prodCode;
        private string m_prodDescr;
        private long m_expNumber;
        private double m_resultIndex;
        private double m_percent;

        public ProdCharacteristic(ProdCode prodCode, string prodDescr, long expNumber, double resultIndex, double percent)
        {
            m_prodCode = prodCode;
            m_prodDescr = prodDescr;
            m_expNumber = expNumber;
            m_resultIndex = resultIndex;
            m_percent = percent;
        }

        public ProdCode ProdCode
        {
            get { return m_prodCode; }
        }

        public string ProdDescr
        {
            get { return m_prodDescr; }
        }

        public long ExpNumber
        {
            get { return m_expNumber; }
        }

        public double ResultIndex
        {
            get { return m_resultIndex; }
        }

        /// <summary>
        /// Returns the percent argument given to the constructor, exposed under a different name.
        /// </summary>
        public double ResultPercent
        {
            get { return m_percent; }
        }
    }
}
