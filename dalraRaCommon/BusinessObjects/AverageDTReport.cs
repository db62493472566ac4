using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BACommonInterfacesLib;
using dalraRa.Common;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using Nts = NetTopologySuite.Geometries;

namespace BAInterfaces
{
    public partial interface IAverageDTReportBuilder
    {
        IFeatureLayer TALayer { get; set; }
        string AreaLinkFieldName { get; set; }
        string AreaDescFieldName { get; set; }
        /// <summary>Whether the distances are taken from each area's centroid, there being no store layer.</summary>
        bool UseCentroid { get; set; }
        string ReportTitle { get; set; }
        IFeatureLayer StoreLayer { get; set; }
        string StoreIDFieldName { get; set; }
        /// <summary>A drive time unit code: 15 (minutes) or the esriUnits of a distance.</summary>
        int DriveTimeUnits { get; set; }
        /// <summary>The report's table: one row per area.</summary>
        ITable OutTable { get; set; }
        INetworkDataset Network { get; set; }
    }
}

namespace BABusinessObjectsLib
{
    /// <summary>
    /// Average drive time report: for each trade area, the average (and the longest) distance or drive time from
    /// the places of the area to its store (the store whose ID the area's link field holds; the area's centroid
    /// when no store layer is given). The places are the centres of a regular grid of 400 cells laid over the area,
    /// those inside it. A drive time is the distance at the network's speed; with no network, minutes can't be had.
    /// Rows: AREA_ID (the area's AREA_ID field, else its object ID), AREA_DESC, STORE_ID, AVG_VALUE, MAX_VALUE.
    /// </summary>
    public partial class AverageDTReportBuilderClass : BAInterfaces.IAverageDTReportBuilder, IBABusinessObject, IBASelectionParameters, ISnapToleranceParameters, IDriveTimeRoadsSettings
    {
        public IFeatureLayer TALayer { get; set; }
        public string AreaLinkFieldName { get; set; }
        public string AreaDescFieldName { get; set; }
        public bool UseCentroid { get; set; }
        public string ReportTitle { get; set; }
        public IFeatureLayer StoreLayer { get; set; }
        public string StoreIDFieldName { get; set; }
        public int DriveTimeUnits { get; set; } = Utilities.DriveTimeMinutes;
        public ITable OutTable { get; set; }
        public INetworkDataset Network { get; set; }
        public IGeometry AnalysisExtent { get; set; }
        public bool UseSelectedFeaturesOnly { get; set; }
        public string SingleStoreID { get; set; }
        public int SnapToleranceDistanceUnit { get; set; }
        public double SnapTolerance { get; set; }
        public double MaxSnapTolerance { get; set; }

        private const int GridCells = 400;

        public void Start(ITrackCancel trackCancel)
        {
            var fc = TALayer.FeatureClass;
            int link = fc.FindField(AreaLinkFieldName);
            if (link < 0) throw new BAException(string.Format(RMW.GetStr("IDS_GP_FIELD_NOT_FOUND", typeof(AverageDTReportBuilderClass)), AreaLinkFieldName));
            int desc = string.IsNullOrEmpty(AreaDescFieldName) ? -1 : fc.FindField(AreaDescFieldName);
            int areaID = fc.FindField("AREA_ID");
            bool minutes = DriveTimeUnits == Utilities.DriveTimeMinutes;
            if (minutes && (Network == null || Network.Speed <= 0)) throw new BAGPUserInfoException(80029);
            double perMetre = minutes ? 60.0 / (Network.Speed * 1000) : new UnitConverterClass().ConvertUnits(1, esriUnits.esriMeters, (esriUnits)DriveTimeUnits);

            var stores = new Dictionary<string, IPoint>();
            if (!UseCentroid && StoreLayer != null)
            {
                int id = StoreLayer.FeatureClass.FindField(StoreIDFieldName);
                if (id < 0) throw new BAException(string.Format(RMW.GetStr("IDS_GP_FIELD_NOT_FOUND", typeof(AverageDTReportBuilderClass)), StoreIDFieldName));
                var sr = ((IGeoDataset)StoreLayer.FeatureClass).SpatialReference;
                var sc = StoreLayer.Search(null, false);
                for (var s = sc.NextFeature(); s != null; s = sc.NextFeature())
                {
                    var p = (IPoint)s.ShapeCopy;
                    if (p.SpatialReference == null) p.SpatialReference = sr;
                    stores[Convert.ToString(s.get_Value(id), CultureInfo.InvariantCulture)] = p;
                }
            }

            HashSet<int> selected = TALayer.SelectedIDs(UseSelectedFeaturesOnly);

            var taSR = ((IGeoDataset)fc).SpatialReference;
            var rows = OutTable.Insert(true);
            var buffer = OutTable.CreateRowBuffer();
            int written = 0;
            var cursor = TALayer.Search(null, false);
            for (var area = cursor.NextFeature(); area != null; area = cursor.NextFeature())
            {
                if (trackCancel != null && !trackCancel.Continue()) throw new CancelException();
                if (selected != null && !selected.Contains(area.OID)) continue;
                if (area.Shape == null || area.Shape.IsEmpty) continue;
                var storeID = Convert.ToString(area.get_Value(link), CultureInfo.InvariantCulture);
                var shape = area.ShapeCopy;
                if (shape.SpatialReference == null) shape.SpatialReference = taSR;
                IPoint from;
                if (UseCentroid || StoreLayer == null) { from = ((IArea)shape).Centroid; from.SpatialReference = shape.SpatialReference; }
                else if (!stores.TryGetValue(storeID, out from)) continue;

                var frame = new LocalFrame(from);
                var origin = frame.ToLocal(from);
                var polygon = frame.ToLocal(shape);
                var env = polygon.EnvelopeInternal;
                double cell = Math.Sqrt(env.Width * env.Height / GridCells);
                var costs = new List<double>();
                for (double x = env.MinX + cell / 2; x < env.MaxX; x += cell)
                    for (double y = env.MinY + cell / 2; y < env.MaxY; y += cell)
                        if (polygon.Contains(LocalFrame.Factory.CreatePoint(new Nts.Coordinate(x, y))))
                            costs.Add(origin.Distance(new Nts.Coordinate(x, y)) * perMetre);
                if (costs.Count == 0) costs.Add(origin.Distance(polygon.InteriorPoint.Coordinate) * perMetre);

                var values = new Dictionary<string, object>
                {
                    { "AREA_ID", Convert.ToString(areaID < 0 ? area.OID : area.get_Value(areaID), CultureInfo.InvariantCulture) }, { "STORE_ID", storeID },
                    { "AREA_DESC", desc < 0 ? storeID : Convert.ToString(area.get_Value(desc), CultureInfo.InvariantCulture) },
                    { "AVG_VALUE", Math.Round(costs.Average(), 2) }, { "MAX_VALUE", Math.Round(costs.Max(), 2) },
                };
                foreach (var v in values)
                {
                    int index = OutTable.FindField(v.Key);
                    if (index >= 0) buffer.set_Value(index, v.Value);
                }
                rows.InsertRow(buffer);
                written++;
            }
            rows.Flush();
            if (written == 0) throw new BAException("No trade area has its store");
        }
    }
}

namespace dalraRa.Common
{
    public partial class ReportTemplateMetadata
    {
        public partial class TemplateInfoData
        {
            public esriBAReportTemplateVersion Version { get; set; }
        }
    }

    public partial class ListItem<T>
    {
        public string ID { get { return Name; } }
    }

    public static partial class Utilities
    {
        /// <summary>The units of distances and drive times (ID: the measure unit's name; value: its esriUnits, none for minutes).</summary>
        public static readonly ListItem<int>[] DRIVE_TIME_UNITS =
        {
            new ListItem<int>("Minutes", (int)esriUnits.esriUnknownUnits),
            new ListItem<int>("Miles", (int)esriUnits.esriMiles),
            new ListItem<int>("Kilometers", (int)esriUnits.esriKilometers),
            new ListItem<int>("Meters", (int)esriUnits.esriMeters),
            new ListItem<int>("Feet", (int)esriUnits.esriFeet),
            new ListItem<int>("Yards", (int)esriUnits.esriYards),
            new ListItem<int>("NauticalMiles", (int)esriUnits.esriNauticalMiles),
        };

        /// <summary>The name shown for a measure unit.</summary>
        public static string GetMeasureUnitsAliasById(string id)
        {
            return id == "NauticalMiles" ? "Nautical Miles" : id;
        }
    }
}

namespace BACommonInterfacesLib
{
    public enum esriBAReportTemplateVersion
    {
        esriBARTV_Classic = 0,
        esriBARTV_Modular = 1,
    }
}

namespace dalraRa.Common
{
    public partial class ReportTemplateMetadata
    {
        public partial class ReportTableInfo
        {
            /// <summary>
            /// Closes the builder's hold on the table of the report folder. The stand-in's tables are on disk as soon
            /// as their cursors flush, so the handle stays bound for the report to read the rows from.
            /// </summary>
            public void CloseITable()
            {
            }
        }
    }
}
