// Stand-in for the GIS host: the frame a map view exports (the GP host draws no map, so it is empty) and unit names.
using ESRI.ArcGIS.esriSystem;

namespace ESRI.ArcGIS.Carto
{
    public partial interface IActiveView
    {
        tagRECT ExportFrame { get; }
    }

    public partial class MapClass
    {
        public tagRECT ExportFrame { get { return new tagRECT(); } }
    }
}

namespace ESRI.ArcGIS.esriSystem
{
    public enum esriCaseAppearance
    {
        esriCaseAppearanceUnchanged = 0,
        esriCaseAppearanceUpper = 1,
        esriCaseAppearanceLower = 2,
    }

    public partial interface IUnitConverter
    {
        string EsriUnitsAsString(esriUnits units, esriCaseAppearance appearance, bool plural);
    }

    public partial class UnitConverterClass
    {
        /// <summary>The unit's name, such as "Miles" ("Mile" when not plural).</summary>
        public string EsriUnitsAsString(esriUnits units, esriCaseAppearance appearance, bool plural)
        {
            string name = units.ToString().Replace("esri", "");
            if (!plural && name.EndsWith("s")) name = name.Substring(0, name.Length - 1);
            if (name == "Feet" && !plural) name = "Foot";
            return appearance == esriCaseAppearance.esriCaseAppearanceUpper ? name.ToUpperInvariant()
                : appearance == esriCaseAppearance.esriCaseAppearanceLower ? name.ToLowerInvariant() : name;
        }
    }
}
