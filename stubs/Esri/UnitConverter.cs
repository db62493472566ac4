// Stand-in for the desktop GIS host's unit converter (linear units; a decimal degree counts as its
// length along the equator).
using System.Collections.Generic;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.esriSystem
{
    public partial interface IUnitConverter
    {
        double ConvertUnits(double dValue, esriUnits inUnits, esriUnits outUnits);
    }

    public partial class UnitConverterClass : IUnitConverter
    {
        private static readonly Dictionary<esriUnits, double> s_metres = new Dictionary<esriUnits, double>
        {
            { esriUnits.esriInches, 0.0254 },
            { esriUnits.esriPoints, 0.0254 / 72 },
            { esriUnits.esriFeet, 0.3048 },
            { esriUnits.esriYards, 0.9144 },
            { esriUnits.esriMiles, 1609.344 },
            { esriUnits.esriNauticalMiles, 1852 },
            { esriUnits.esriMillimeters, 0.001 },
            { esriUnits.esriCentimeters, 0.01 },
            { esriUnits.esriMeters, 1 },
            { esriUnits.esriKilometers, 1000 },
            { esriUnits.esriDecimalDegrees, 6378137 * System.Math.PI / 180 },
            { esriUnits.esriDecimeters, 0.1 },
        };

        public double ConvertUnits(double dValue, esriUnits inUnits, esriUnits outUnits)
        {
            double from, to;
            if (!s_metres.TryGetValue(inUnits, out from)) from = 1;
            if (!s_metres.TryGetValue(outUnits, out to)) to = 1;
            return dValue * from / to;
        }
    }
}
