// Stand-in for the GIS host's linear unit GP value: a distance and its unit, as text "5 Miles".
using System;
using System.Globalization;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;

namespace ESRI.ArcGIS.Geoprocessing
{
    public partial interface IGPLinearUnit : IGPValue
    {
        double Value { get; set; }
        esriUnits Units { get; set; }
    }

    public partial class GPLinearUnitClass : GPValueBase, IGPLinearUnit
    {
        private bool m_empty = true;
        private double m_value;
        public double Value { get { return m_value; } set { m_value = value; m_empty = false; } }
        public esriUnits Units { get; set; } = esriUnits.esriUnknownUnits;
        public override IGPDataType DataType { get { return new GPLinearUnitTypeClass(); } }
        public override bool IsEmpty() { return m_empty; }
        public override void Empty() { m_empty = true; m_value = 0; Units = esriUnits.esriUnknownUnits; }
        public override string GetAsText() { return m_empty ? "" : m_value.ToString("R", CultureInfo.InvariantCulture) + " " + Units.ToString().Replace("esri", ""); }

        public override IGPMessage SetAsText(string text)
        {
            var parts = (text ?? "").Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            double v;
            esriUnits u = esriUnits.esriUnknownUnits;
            if (parts.Length == 0 || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                || parts.Length > 1 && !Enum.TryParse("esri" + parts[1].Trim().Replace(" ", ""), true, out u))
                return GPMsg.Error("Not a linear unit: " + text);
            Value = v;
            Units = u;
            return GPMsg.Ok();
        }
    }

    public partial class GPLinearUnitTypeClass : GPDataTypeBase<GPLinearUnitClass> { public override string Name { get { return "GPLinearUnit"; } } }
}
