// Stand-in for the product's demographic data engine: a reader loaded from a .bds file, and the value type of a variable.
using System.Linq;

namespace BDSLib
{
    public enum esriCalculationValueType
    {
        esriCalculationValueTypeNumber = 0,
        esriCalculationValueTypeCurrency = 1,
        esriCalculationValueTypePercent = 2,
        esriCalcValueTypeSum = esriCalculationValueTypeCurrency,
    }

    public partial interface IBDSSummarizationDefaults
    {
        esriCalculationValueType DefaultValueType { get; }
    }

    /// <summary>variables.csv gives no value type: every variable is a plain number.</summary>
    public partial class BDSSummarizationClass : IBDSSummarizationDefaults
    {
        public esriCalculationValueType DefaultValueType { get { return esriCalculationValueType.esriCalculationValueTypeNumber; } }
    }

    public partial interface IBDSReader
    {
        void Load(string fileName);
    }

    public partial class BDSReaderClass
    {
        public BDSReaderClass() { }

        /// <summary>Reads the .bds file: its variables are those of the data folder that it lists among its fields.</summary>
        public void Load(string fileName)
        {
            FileName = fileName;
            var names = ReadFields().Select(f => f.Item1).ToList();
            m_sums.Items.Clear();
            foreach (var v in BDSData.Variables)
                if (names.Contains(v.Name, System.StringComparer.OrdinalIgnoreCase)) m_sums.Items.Add(v);
        }
    }
}
