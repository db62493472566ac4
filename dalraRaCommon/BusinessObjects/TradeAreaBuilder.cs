using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BACommonInterfacesLib;
using dalraRa.Common;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using Nts = NetTopologySuite.Geometries;

namespace BABusinessObjectsLib
{
    /// <summary>
    /// Planar work near a place: geometries go into a transverse Mercator centred on it (metres) and
    /// come back into the spatial reference asked for.
    /// </summary>
    internal sealed class LocalFrame
    {
        private readonly ISpatialReference m_local;

        public LocalFrame(IPoint center)
        {
            var p = (IPoint)((IClone)center).Clone();
            if (p.SpatialReference == null) p.SpatialReference = SRUtilities.CreateWGS84SR();
            p.Project(SRUtilities.CreateWGS84SR());
            m_local = SpatialReferenceBase.CreateLocalProjection(p.X, p.Y);
        }

        /// <summary>A frame centred on the middle of the geometries' extent.</summary>
        public static LocalFrame Around(IEnumerable<IGeometry> geometries)
        {
            var wgs = SRUtilities.CreateWGS84SR();
            IEnvelope all = new EnvelopeClass();
            foreach (var g in geometries)
            {
                if (g == null || g.IsEmpty) continue;
                var c = (IGeometry)((IClone)g).Clone();
                if (c.SpatialReference == null) c.SpatialReference = wgs;
                c.Project(wgs);
                all.Union(c.Envelope);
            }
            var center = all.IsEmpty ? new PointClass { X = 0, Y = 0 } : new PointClass { X = (all.XMin + all.XMax) / 2, Y = (all.YMin + all.YMax) / 2 };
            center.SpatialReference = wgs;
            return new LocalFrame(center);
        }

        public Nts.Geometry ToLocal(IGeometry g)
        {
            var c = (IGeometry)((IClone)g).Clone();
            if (c.SpatialReference == null) c.SpatialReference = SRUtilities.CreateWGS84SR();
            c.Project(m_local);
            return ((GeometryBase)c).ToNts();
        }

        public Nts.Coordinate ToLocal(IPoint p)
        {
            var n = ToLocal((IGeometry)p);
            return n.IsEmpty ? null : n.Coordinate;
        }

        /// <summary>The polygon back in the target reference, its vertices first snapped to millimetres so that none lies on a neighbouring edge.</summary>
        public IPolygon PolygonFromLocal(Nts.Geometry g, ISpatialReference target)
        {
            g = NetTopologySuite.Precision.GeometryPrecisionReducer.Reduce(g, new Nts.PrecisionModel(1000));
            var r = GeometryBase.FromNts(g, m_local, esriGeometryType.esriGeometryPolygon);
            r.Project(target ?? SRUtilities.CreateWGS84SR());
            return (IPolygon)r;
        }

        internal static readonly Nts.GeometryFactory Factory = new Nts.GeometryFactory();

        /// <summary>A circle of the radius (metres) in the frame.</summary>
        public static Nts.Geometry Circle(Nts.Coordinate center, double radius)
        {
            return Factory.CreatePoint(center).Buffer(radius, 90);
        }

        /// <summary>
        /// The Voronoi cell of each site (coincident sites share a cell), clipped to the envelope
        /// grown to hold all sites.
        /// </summary>
        public static Nts.Geometry[] VoronoiCells(IList<Nts.Coordinate> sites, Nts.Envelope clip)
        {
            var env = new Nts.Envelope(clip);
            foreach (var s in sites) env.ExpandToInclude(s);
            var distinct = sites.Distinct(new Nts.CoordinateEqualityComparer()).ToList();
            var cells = new Nts.Geometry[sites.Count];
            if (distinct.Count == 1)
            {
                for (int i = 0; i < cells.Length; i++) cells[i] = Factory.ToGeometry(env);
                return cells;
            }
            var builder = new NetTopologySuite.Triangulate.VoronoiDiagramBuilder();
            builder.SetSites(distinct);
            builder.ClipEnvelope = env;
            var diagram = builder.GetDiagram(Factory);
            var polygons = Enumerable.Range(0, diagram.NumGeometries).Select(diagram.GetGeometryN).ToList();
            for (int i = 0; i < sites.Count; i++)
            {
                var site = sites[i];
                cells[i] = polygons.FirstOrDefault(p => site.Equals2D(p.UserData as Nts.Coordinate))
                    ?? polygons.FirstOrDefault(p => p.Covers(Factory.CreatePoint(site)))
                    ?? Factory.CreatePolygon();
            }
            return cells;
        }
    }

    /// <summary>
    /// What the trade area builders share: the stores to work on (inside the analysis extent, the
    /// selected ones or one by its ID), the output feature class and its layer.
    /// </summary>
    public abstract partial class TradeAreaBuilder : IBABusinessObject, IOutputParameters, IBASelectionParameters, ICopyAttributes, ISymbolizationParameters
    {
        public IWorkspace AnalysisWS { get; set; }
        public string AnalysisFCName { get; set; }
        public IFeatureLayer AnalysisFL { get; protected set; }
        public IGeometry AnalysisExtent { get; set; }
        public bool UseSelectedFeaturesOnly { get; set; }
        public string SingleStoreID { get; set; }
        public bool CopyStoreAttributes { get; set; } = true;
        public IStyleGallery StyleGallery { get; set; }

        protected ITrackCancel TrackCancel { get; private set; }

        public void Start(ITrackCancel trackCancel)
        {
            TrackCancel = trackCancel;
            Build();
        }

        protected abstract void Build();

        protected void CheckCancel()
        {
            ProgressorUtilities.TrackCancel(TrackCancel);
        }

        /// <summary>
        /// The stores of the layer to work on: the one whose ID is SingleStoreID when it is set, else the
        /// selected ones when asked (all when none is selected), in both cases inside the analysis extent.
        /// </summary>
        protected List<IFeature> SelectStores(IFeatureLayer layer, string idField)
        {
            HashSet<int> selected = layer.SelectedIDs(UseSelectedFeaturesOnly);
            int idIndex = layer.FeatureClass.FindField(idField);
            if (idIndex < 0) throw new BAException(string.Format(RMW.GetStr("IDS_GP_FIELD_NOT_FOUND", typeof(TradeAreaBuilder)), idField));
            var stores = new List<IFeature>();
            var cursor = layer.Search(null, false);
            for (var f = cursor.NextFeature(); f != null; f = cursor.NextFeature())
            {
                if (!string.IsNullOrEmpty(SingleStoreID) && StoreID(f, idIndex) != SingleStoreID) continue;
                if (string.IsNullOrEmpty(SingleStoreID) && selected != null && !selected.Contains(f.OID)) continue;
                if (AnalysisExtent != null && f.Shape != null && !f.Shape.IsEmpty && !((IRelationalOperator)AnalysisExtent).Contains(f.Shape)) continue;
                stores.Add(f);
            }
            return stores;
        }

        protected static string StoreID(IFeature store, int idIndex)
        {
            return Convert.ToString(store.get_Value(idIndex), CultureInfo.InvariantCulture);
        }

        /// <summary>Creates the output feature class (replacing one of that name) and its layer.</summary>
        protected IFeatureClass CreateOutput(IFields fields)
        {
            DBUtilities.DeleteDataset(AnalysisWS, AnalysisFCName);
            IFields fixedFields;
            var fc = DBUtilities.CreateFeatureClass((IFeatureWorkspace)AnalysisWS, AnalysisFCName, fields, out fixedFields);
            m_outputNames.Clear();
            for (int i = 0; i < fields.FieldCount && i < fixedFields.FieldCount; i++)
                m_outputNames[fields.get_Field(i).Name] = fixedFields.get_Field(i).Name;
            AnalysisFL = new FeatureLayerClass { FeatureClass = fc, Name = AnalysisFCName };
            return fc;
        }

        private readonly Dictionary<string, string> m_outputNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The index in the output of the field asked for under the name; -1 when there is none.</summary>
        protected int OutputIndex(string name)
        {
            string fixedName;
            if (AnalysisFL == null || !m_outputNames.TryGetValue(name, out fixedName)) return -1;
            return AnalysisFL.FeatureClass.FindField(fixedName);
        }

        protected TAFieldsGenerator FieldsOf(IFeatureLayer storeLayer, string storeIDField, bool ringFields, ISpatialReference sr)
        {
            return new TAFieldsGenerator(true, ringFields)
            {
                StoreFields = storeLayer.FeatureClass.Fields,
                StoreIDFieldNameInStoreLayer = storeIDField,
                OutSpatialReference = sr ?? ((IGeoDataset)storeLayer.FeatureClass).SpatialReference,
                AttachStoreAttributes = CopyStoreAttributes,
            };
        }

        /// <summary>Writes one trade area of a store: its shape, the trade area fields and the store's values of the output's other fields.</summary>
        protected void Write(IFeatureCursor cursor, IFeatureBuffer buffer, IFeature store, IGeometry shape, string areaID, int ring, double ringDefinition, string areaDescription, string description)
        {
            var fields = store.Fields;
            for (int i = 0; i < fields.FieldCount; i++)
            {
                var f = fields.get_Field(i);
                if (f.Type == esriFieldType.esriFieldTypeOID || f.Type == esriFieldType.esriFieldTypeGeometry || TAFieldsGenerator.IsTradeAreaField(f.Name)) continue;
                int target = OutputIndex(f.Name);
                if (target >= 0) buffer.set_Value(target, store.get_Value(i));
            }
            buffer.Shape = shape;
            Set(buffer, "AREA_ID", areaID);
            if (ring > 0)
            {
                Set(buffer, "RING", ring);
                Set(buffer, "RING_DEFN", ringDefinition);
            }
            Set(buffer, "AREA_DESC", Fit(areaDescription, 100));
            Set(buffer, "TA_DESC", Fit(description, 255));
            cursor.InsertFeature(buffer);
        }

        protected void Set(IFeatureBuffer buffer, string name, object value)
        {
            int i = OutputIndex(name);
            if (i >= 0) buffer.set_Value(i, value);
        }

        private static string Fit(string s, int length) { return s == null || s.Length <= length ? s : s.Substring(0, length); }

        /// <summary>The name of a linear unit, such as "Miles".</summary>
        protected static string UnitName(int unit)
        {
            return ((esriUnits)unit).ToString().Replace("esri", "");
        }

        protected static string Number(double v) { return Math.Round(v, 2).ToString(CultureInfo.InvariantCulture); }
    }
}
