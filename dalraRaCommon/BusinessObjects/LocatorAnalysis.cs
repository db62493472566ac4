/*
 * Lists, for each store, the businesses it reaches, writing them as report rows and, when an
 * output is set, as output points; the file also holds small helpers for the locator report and
 * parameter code. Build loads the business features and the selection first. It then creates the
 * output schema through CreateOutputFields, which records in m_names the field names the
 * per-business copy reads, and only then walks the stores. Distances are geodesic between points
 * projected to WGS84, sorted nearest first, then cut down by the limit method. Both buffered
 * inserts are flushed after the store loop, and the distance write-back to the businesses runs
 * last, once every store has been seen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using dalraRa.Common;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;

namespace BACommonInterfacesLib
{
    /// <summary>Which businesses a locator report lists for a store.</summary>
    public enum esriLimitBusinessesMethod
    {
        /// <summary>
        /// Build applies no filter for this value, so every business with a shape is listed for
        /// each store.
        /// </summary>
        esriBAUnknownLimitType,
        esriBALimitBusinessesWithinRadius,
        esriBALimitBusinessesByCount,
        esriBAUseSelectedBusinesses,
    }

    /// <summary>
    /// Keys of m_names: the copied business fields, the copied store fields, and the four generated
    /// store ID, name, direction and distance fields.
    /// </summary>
    public enum esriBALocatorAnalysisIndexes
    {
        esriBALocatorBusinessIndex,
        esriBALocatorStoreIndex,
        esriBALocatorOtherIndex,
    }

    public partial interface ILocatorAnalysisParameters
    {
        IFeatureLayer StoreLayer { get; set; }
        string StoreIDField { get; set; }
        string StoreNameField { get; set; }
        IFeatureLayer Businesses { get; set; }
        esriLimitBusinessesMethod BusinessesLimitMethod { get; set; }
        /// <summary>
        /// Applies only with esriBALimitBusinessesWithinRadius; Build converts it from
        /// NearestDistanceUnits to meters before comparing.
        /// </summary>
        double NearestDistance { get; set; }
        int NearestDistanceUnits { get; set; }
        /// <summary>
        /// Used only with esriBALimitBusinessesByCount; a negative count is treated as zero, so no
        /// business is listed.
        /// </summary>
        int ClosestBusinessesCount { get; set; }
        esriDistanceCalcType CalculationMethod { get; set; }
        /// <summary>The esriUnits of the distances reported.</summary>
        int DistanceUnit { get; set; }
        bool AddDistanceBack { get; set; }
        string DistanceField { get; set; }
        /// <summary>The report's table ("locator"), filled with a row for each business of each store.</summary>
        ITable Table { get; set; }
        /// <summary>The business fields the report shows, in order.</summary>
        IFields TableFields { get; set; }
    }

    public partial interface ILocatorAnalysisParameters2 : ILocatorAnalysisParameters
    {
        string[] AdditionalStoreFields { get; set; }
        void GetFieldsNamesMap(out string[] inputNames, out string[] outputNames, esriBALocatorAnalysisIndexes index);
    }
}

namespace BABusinessObjectsLib
{
    using BACommonInterfacesLib;

    /// <summary>
    /// Locator: for each store (all, selected or one, inside the analysis extent) the businesses within the
    /// radius, the nearest ones or the selected ones, nearest first, with their distance (on the ground, in
    /// the distance unit) and compass direction from the store. They go to the report's table (STORE_ID,
    /// STORE_NAME, FIELD1.. with the report fields, DIR, DIST) and, when an output is set, to a point
    /// feature class of the businesses with the store's ID, name, additional fields, DIRECTION and DISTANCE.
    /// Only straight-line distances are measured here; the others need the street network.
    /// </summary>
    public partial class LocatorAnalysisClass : TradeAreaBuilder, ILocatorAnalysisParameters2
    {
        public IFeatureLayer StoreLayer { get; set; }
        public string StoreIDField { get; set; }
        public string StoreNameField { get; set; }
        public IFeatureLayer Businesses { get; set; }
        public esriLimitBusinessesMethod BusinessesLimitMethod { get; set; }
        public double NearestDistance { get; set; }
        public int NearestDistanceUnits { get; set; } = (int)esriUnits.esriMiles;
        public int ClosestBusinessesCount { get; set; }
        public esriDistanceCalcType CalculationMethod { get; set; }
        public int DistanceUnit { get; set; } = (int)esriUnits.esriMiles;
        public bool AddDistanceBack { get; set; }
        public string DistanceField { get; set; }
        public ITable Table { get; set; }
        public IFields TableFields { get; set; }
        public string[] AdditionalStoreFields { get; set; } = new string[0];

        /// <summary>
        /// Filled only by CreateOutputFields; Build indexes it directly when inserting output
        /// features, so the schema must be built before the store loop.
        /// </summary>
        private readonly Dictionary<esriBALocatorAnalysisIndexes, List<string>> m_names = new Dictionary<esriBALocatorAnalysisIndexes, List<string>>();

        /// <summary>
        /// Before the output schema is built every index is missing, and both arrays come back
        /// empty. Each input name maps to itself unless OutputIndex gives a non-negative position,
        /// in which case the name of the field at that position in the analysis layer's feature
        /// class is returned.
        /// </summary>
        public void GetFieldsNamesMap(out string[] inputNames, out string[] outputNames, esriBALocatorAnalysisIndexes index)
        {
            List<string> names;
            if (!m_names.TryGetValue(index, out names)) names = new List<string>();
            inputNames = names.ToArray();
            outputNames = names.Select(n => OutputIndex(n) < 0 ? n : AnalysisFL.FeatureClass.Fields.get_Field(OutputIndex(n)).Name).ToArray();
        }

        /// <summary>
        /// Clockwise from north, one entry per 45 degrees, matching the index Direction computes.
        /// </summary>
        private static readonly string[] Directions = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };

        /// <summary>The compass direction (8 points) from one geographic point to another.</summary>
        internal static string Direction(IPoint from, IPoint to)
        {
            // Expects X as longitude and Y as latitude in degrees, as produced by the WGS84
            // projection in Build; all three values go to radians for the trigonometry.
            double lat1 = from.Y * Math.PI / 180, lat2 = to.Y * Math.PI / 180, dLon = (to.X - from.X) * Math.PI / 180;
            // Initial great-circle bearing; atan2 gives -180..180 degrees measured clockwise from
            // north.
            double bearing = Math.Atan2(Math.Sin(dLon) * Math.Cos(lat2), Math.Cos(lat1) * Math.Sin(lat2) - Math.Sin(lat1) * Math.Cos(lat2) * Math.Cos(dLon)) * 180 / Math.PI;
            // Shifts negatives into 0..360, e.g. -90 becomes 270 (west).
            bearing = (bearing + 360) % 360;
            // Each sector is centered on its point: 350 / 45 = 7.78 rounds to 8, and the modulo
            // wraps it to 0 (N); 100 / 45 = 2.22 gives 2 (E). Math.Round rounds halves to even, so
            // 22.5 degrees gives N and 67.5 gives E.
            return Directions[(int)Math.Round(bearing / 45) % 8];
        }

        protected override void Build()
        {
            // Only straight-line measurement is handled; any other method stops the run before
            // stores are read.
            if (CalculationMethod != esriDistanceCalcType.esriDCTRadiusMiles)
                throw new BAGPUserInfoException(80009);
            var stores = SelectStores(StoreLayer, StoreIDField);
            if (stores.Count == 0) throw new BAGPUserInfoException(80021);
            IFeatureClass businessFC = Businesses.FeatureClass;
            var selected = new HashSet<int>();
            // The selected object IDs are collected for every limit method but used only by
            // esriBAUseSelectedBusinesses; a layer without a selection set leaves the set empty.
            var selection = Businesses as IFeatureSelection;
            if (selection != null && selection.SelectionSet != null)
                foreach (int id in selection.SelectionSet.IDs.AsEnumerable()) selected.Add(id);
            var businesses = new List<IFeature>();
            // A non-recycling cursor is needed because the features are kept in a list; a
            // recycling one would reuse one object for every row.
            var cursor = Businesses.Search(null, false);
            for (var f = cursor.NextFeature(); f != null; f = cursor.NextFeature())
                if (f.Shape != null && !f.Shape.IsEmpty) businesses.Add(f);

            var wgs = SRUtilities.CreateWGS84SR();
            var server = new GeometryServerClass();
            var converter = new UnitConverterClass();
            // E.g. 2 miles becomes about 3218.7 meters, the unit Build compares the geodesic
            // distances in.
            double radiusMeters = converter.ConvertUnits(NearestDistance, (esriUnits)NearestDistanceUnits, esriUnits.esriMeters);
            int idIndex = StoreLayer.FeatureClass.FindField(StoreIDField);
            // -1 when no name field is set, which leaves every store name empty.
            int nameIndex = string.IsNullOrEmpty(StoreNameField) ? -1 : StoreLayer.FeatureClass.FindField(StoreNameField);

            // output feature class
            IFeatureClass outFC = null;
            // The output point class is made only when both a workspace and a name are given;
            // creating it also fills m_names, which the insert step below needs.
            if (AnalysisWS != null && !string.IsNullOrEmpty(AnalysisFCName))
                outFC = CreateOutputFields(businessFC);
            IFeatureCursor outCursor = outFC == null ? null : outFC.Insert(true);
            IFeatureBuffer outBuffer = outFC == null ? null : outFC.CreateFeatureBuffer();
            ICursor tableCursor = Table == null ? null : Table.Insert(true);
            IRowBuffer tableRow = Table == null ? null : Table.CreateRowBuffer();
            // Object ID of each listed business mapped to its smallest distance, in DistanceUnit,
            // over all stores that list it.
            var nearestDistance = new Dictionary<int, double>();

            foreach (var store in stores)
            {
                CheckCancel();
                // ShapeCopy is projected, so the store feature's own shape is left untouched.
                var storePoint = (IPoint)Geographic(store.ShapeCopy, wgs);
                // Every business is measured from this store and sorted ascending by meters, so
                // the later Take keeps the nearest ones and rows come out nearest first.
                var found = businesses.Select(b => new
                {
                    Business = b,
                    Point = (IPoint)Geographic(b.ShapeCopy, wgs),
                    Meters = server.GetDistanceGeodesic(wgs, storePoint, Geographic(b.ShapeCopy, wgs), null),
                }).OrderBy(b => b.Meters).ToList();
                switch (BusinessesLimitMethod)
                {
                    case esriLimitBusinessesMethod.esriBALimitBusinessesWithinRadius: found = found.Where(b => b.Meters <= radiusMeters).ToList(); break;
                    // E.g. a count of 3 keeps the three nearest businesses; with fewer businesses
                    // than the count, all are kept.
                    case esriLimitBusinessesMethod.esriBALimitBusinessesByCount: found = found.Take(Math.Max(0, ClosestBusinessesCount)).ToList(); break;
                    // Selected businesses are listed however far away they are.
                    case esriLimitBusinessesMethod.esriBAUseSelectedBusinesses: found = found.Where(b => selected.Contains(b.Business.OID)).ToList(); break;
                }
                string storeID = StoreID(store, idIndex);
                string storeName = nameIndex < 0 ? "" : Convert.ToString(store.get_Value(nameIndex), CultureInfo.InvariantCulture);
                foreach (var b in found)
                {
                    // Meters go to the report unit, e.g. 1609.344 meters becomes 1 with the
                    // default miles.
                    double distance = converter.ConvertUnits(b.Meters, esriUnits.esriMeters, (esriUnits)DistanceUnit);
                    string direction = Direction(storePoint, b.Point);
                    double old;
                    // A business listed by several stores keeps the smallest of its distances; the
                    // first store that lists it always sets an entry.
                    if (!nearestDistance.TryGetValue(b.Business.OID, out old) || distance < old) nearestDistance[b.Business.OID] = distance;
                    if (tableCursor != null)
                    {
                        // One row buffer is reused for every row, and SetRow skips any column the
                        // table lacks.
                        SetRow(tableRow, "STORE_ID", storeID);
                        SetRow(tableRow, "STORE_NAME", storeName);
                        for (int i = 0; TableFields != null && i < TableFields.FieldCount; i++)
                        {
                            // Report fields are matched to business fields by name; FIELD1 holds
                            // the first report field, and a business lacking the field gets an
                            // empty string.
                            int from = businessFC.FindField(TableFields.get_Field(i).Name);
                            SetRow(tableRow, "FIELD" + (i + 1), from < 0 ? "" : Convert.ToString(b.Business.get_Value(from), CultureInfo.InvariantCulture));
                        }
                        SetRow(tableRow, "DIR", direction);
                        // The table keeps two decimals, e.g. 1.23456 becomes 1.23; the output
                        // point class gets the unrounded value.
                        SetRow(tableRow, "DIST", Math.Round(distance, 2));
                        tableCursor.InsertRow(tableRow);
                    }
                    if (outCursor != null)
                    {
                        foreach (var name in m_names[esriBALocatorAnalysisIndexes.esriBALocatorBusinessIndex])
                            Set(outBuffer, name, b.Business.get_Value(businessFC.FindField(name)));
                        foreach (var name in m_names[esriBALocatorAnalysisIndexes.esriBALocatorStoreIndex])
                            Set(outBuffer, name, store.get_Value(StoreLayer.FeatureClass.FindField(name)));
                        var other = m_names[esriBALocatorAnalysisIndexes.esriBALocatorOtherIndex];
                        // other holds the store ID, name, direction and distance names in that
                        // order, possibly with a numeric suffix.
                        Set(outBuffer, other[0], storeID);
                        Set(outBuffer, other[1], storeName);
                        Set(outBuffer, other[2], direction);
                        Set(outBuffer, other[3], distance);
                        outBuffer.Shape = b.Business.ShapeCopy;
                        outCursor.InsertFeature(outBuffer);
                    }
                }
            }
            // Writes out the rows and features the buffered cursors still hold.
            if (tableCursor != null) tableCursor.Flush();
            if (outCursor != null) outCursor.Flush();

            // the distance to the nearest store listing it, written back to the businesses
            int distanceIndex = AddDistanceBack && !string.IsNullOrEmpty(DistanceField) ? businessFC.FindField(DistanceField) : -1;
            // Runs only when AddDistanceBack is set and the field exists on the business class;
            // businesses no store listed keep their current value.
            if (distanceIndex >= 0)
                foreach (var pair in nearestDistance)
                {
                    var business = businessFC.GetFeature(pair.Key);
                    business.set_Value(distanceIndex, pair.Value);
                    business.Store();
                }
        }

        /// <summary>
        /// Columns are looked up by name on each call; a missing column is skipped rather than
        /// failing.
        /// </summary>
        private void SetRow(IRowBuffer row, string name, object value)
        {
            int i = Table.FindField(name);
            if (i >= 0) row.set_Value(i, value);
        }

        /// <summary>
        /// Projects the geometry in place and returns the same object, which is why callers pass
        /// ShapeCopy. A geometry without a spatial reference is returned as is.
        /// </summary>
        private static IGeometry Geographic(IGeometry g, ISpatialReference wgs)
        {
            if (g.SpatialReference != null) g.Project(wgs);
            return g;
        }

        /// <summary>
        /// Builds the output schema in this order: business fields, then store fields, then four
        /// generated fields. It records in m_names the names each copy step needs, and CreateOutput
        /// makes the class.
        /// </summary>
        private IFeatureClass CreateOutputFields(IFeatureClass businessFC)
        {
            IFieldsEdit fields = new FieldsClass();
            var business = new List<string>();
            var storeFields = new List<string>();
            for (int i = 0; i < businessFC.Fields.FieldCount; i++)
            {
                IField f = businessFC.Fields.get_Field(i);
                // Every business field is cloned, object ID and geometry included, but only the
                // others go to the copy list, since those are the ones Build sets by value.
                fields.AddField((IField)((IClone)f).Clone());
                if (f.Type != esriFieldType.esriFieldTypeOID && f.Type != esriFieldType.esriFieldTypeGeometry) business.Add(f.Name);
            }
            foreach (var name in AdditionalStoreFields ?? new string[0])
            {
                int i = StoreLayer.FeatureClass.FindField(name);
                // A store field that does not exist, or whose name a business field already uses
                // (case-insensitive), is dropped without error.
                if (i < 0 || business.Contains(name, StringComparer.OrdinalIgnoreCase)) continue;
                fields.AddField((IField)((IClone)StoreLayer.FeatureClass.Fields.get_Field(i)).Clone());
                storeFields.Add(name);
            }
            var other = new List<string>();
            foreach (var extra in new[] { ("STORE_ID", esriFieldType.esriFieldTypeString), ("STORE_NAME", esriFieldType.esriFieldTypeString), ("DIRECTION", esriFieldType.esriFieldTypeString), ("DISTANCE", esriFieldType.esriFieldTypeDouble) })
            {
                // a name the businesses or stores already use gets a number
                string name = extra.Item1;
                // E.g. when STORE_ID is already a business field the name becomes STORE_ID_1, then
                // STORE_ID_2 if that is taken too; only business and store field names are
                // checked.
                for (int n = 1; business.Contains(name, StringComparer.OrdinalIgnoreCase) || storeFields.Contains(name, StringComparer.OrdinalIgnoreCase); n++)
                    name = extra.Item1 + "_" + n;
                IFieldEdit f = new FieldClass();
                f.Name_2 = name;
                f.Type_2 = extra.Item2;
                if (extra.Item2 == esriFieldType.esriFieldTypeString) f.Length_2 = 80;
                fields.AddField(f);
                other.Add(name);
            }
            // Stored here so Build's per-business copy and GetFieldsNamesMap use exactly the names
            // given to the schema.
            m_names[esriBALocatorAnalysisIndexes.esriBALocatorBusinessIndex] = business;
            m_names[esriBALocatorAnalysisIndexes.esriBALocatorStoreIndex] = storeFields;
            m_names[esriBALocatorAnalysisIndexes.esriBALocatorOtherIndex] = other;
            return CreateOutput(fields);
        }
    }
}

namespace dalraRa.Shared
{
    /// <summary>How distances are measured, under the name the report code uses.</summary>
    public partial struct DistanceCalcType
    {
        public BACommonInterfacesLib.esriDistanceCalcType Value;
        /// <summary>
        /// Lets an esriDistanceCalcType be passed wherever a DistanceCalcType is expected, wrapping
        /// it in Value.
        /// </summary>
        public static implicit operator DistanceCalcType(BACommonInterfacesLib.esriDistanceCalcType value) { return new DistanceCalcType { Value = value }; }
    }
}

namespace dalraRa.Common
{
    /// <summary>
    /// The columns of a locator report: "Header=Field;Header=Field;..." (a column without "=" shows the
    /// field under its own name).
    /// </summary>
    public partial class LocatorReportFields
    {
        private readonly List<KeyValuePair<string, string>> m_columns = new List<KeyValuePair<string, string>>();

        public int Count { get { return m_columns.Count; } }

        public void SetAsText(string text)
        {
            // Each call replaces the columns; null or empty text leaves none, and empty parts such
            // as ";;" are dropped.
            m_columns.Clear();
            foreach (var part in (text ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Splits at the first '=' only: "Name=STORE_NAME" gives header Name and field
                // STORE_NAME, "CITY" gives CITY for both, and "A=B=C" gives header A with field
                // B=C.
                var pair = part.Split(new[] { '=' }, 2);
                m_columns.Add(new KeyValuePair<string, string>(pair[0].Trim(), (pair.Length > 1 ? pair[1] : pair[0]).Trim()));
            }
        }

        /// <summary>
        /// An index at or past Count gives an empty string.
        /// </summary>
        public string GetColName(int index) { return index < m_columns.Count ? m_columns[index].Key : ""; }
        public string GetFieldName(int index) { return index < m_columns.Count ? m_columns[index].Value : ""; }
    }

    public static partial class LocatorUtilities
    {
        /// <summary>The units of a locator report's distances, such as "Miles" or "Minutes".</summary>
        public static string GetDistanceUnitsStringForLocatorReport(dalraRa.Shared.DistanceCalcType calcType, esriUnits units)
        {
            // Drive-time reports are always in minutes; otherwise the enum name loses its esri
            // prefix, e.g. esriKilometers becomes Kilometers.
            return calcType.Value == BACommonInterfacesLib.esriDistanceCalcType.esriDCTDriveTimeMinutes ? "Minutes" : units.ToString().Replace("esri", "");
        }
    }

    public static partial class Utilities
    {
        /// <summary>Sets up the street network of an analysis measuring along streets; none is installed here.</summary>
        public static void InitNetwork(BACommonInterfacesLib.ILocatorAnalysisParameters function)
        {
            // Raises the same user error Build raises for a non-straight-line method when street
            // data is missing; the parameters are not read.
            if (!StreetMapDataIsAvailable()) throw new BAGPUserInfoException(80009);
        }
    }

    public static partial class Logger
    {
        public static void TraceUnconditionally(string message) { Trace(message); }
    }

    public abstract partial class BaseGPFunction
    {
        public partial class GPParametersSupport
        {
            public void AddParameter(string category, IGPParameterEdit param, string[] dependencies)
            {
                // The category is set before the parameter is registered with its dependencies.
                param.Category = category;
                AddParameter(param, dependencies);
            }

            /// <summary>
            /// The parameter must also implement IGPParameterEdit, or the cast throws.
            /// </summary>
            public void AddParameter(IGPParameter param) { AddParameter((IGPParameterEdit)param); }
        }
    }
}
