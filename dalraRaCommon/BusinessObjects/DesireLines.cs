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

namespace BACommonInterfacesLib
{
    /// <summary>How far from the streets a place may lie to be reached along them.</summary>
    public partial interface ISnapToleranceParameters
    {
        int SnapToleranceDistanceUnit { get; set; }
        double SnapTolerance { get; set; }
        double MaxSnapTolerance { get; set; }
    }
}

namespace BABusinessObjectsLib
{
    public partial interface IDesireLinesParameters2
    {
        IFeatureLayer StoreLayer { get; set; }
        string StoreIDField { get; set; }
        string StoreNameField { get; set; }
        IFeatureLayer CustomerLayer { get; set; }
        string CustomerLinkField { get; set; }
        bool UseSelectedCustomers { get; set; }
        esriDistanceCalcType CalculationMethod { get; set; }
        /// <summary>The field of the distances, in DistanceUnit.</summary>
        string DistanceField { get; set; }
        esriUnits DistanceUnit { get; set; }
        /// <summary>Customers farther than this (in CutOffUnits, a straight line) from their store get no line; negative: none.</summary>
        double CutOffDistance { get; set; }
        esriUnits CutOffUnits { get; set; }
        /// <summary>Whether each customer gets its distance in its DistanceField too.</summary>
        bool AddDistanceBack { get; set; }
        IExternalODMatrixSolver ExternalRouteSolver { get; set; }
        INetworkDataset Network { get; set; }
    }

    /// <summary>
    /// Desire lines: a line from each customer's store (the store whose ID the customer's link field holds) to the
    /// customer (the centre of a customer area), with the distance between them. The output holds the customer's
    /// fields, the store's name and the distance. A customer whose store is not among the chosen stores gets no line:
    /// when none has one the run fails with "Customers are not found", when some are linked to no store of the layer
    /// the lines are written and the run ends with "Some customers were not found".
    /// </summary>
    public partial class DesireLinesBuilderClass : TradeAreaBuilder, IDesireLinesParameters2, ISnapToleranceParameters, INetworkBarriersManager, IDriveTimeRoadsSettings
    {
        public IFeatureLayer StoreLayer { get; set; }
        public string StoreIDField { get; set; }
        public string StoreNameField { get; set; }
        public IFeatureLayer CustomerLayer { get; set; }
        public string CustomerLinkField { get; set; }
        public bool UseSelectedCustomers { get; set; }
        public esriDistanceCalcType CalculationMethod { get; set; }
        public string DistanceField { get; set; }
        public esriUnits DistanceUnit { get; set; } = esriUnits.esriMiles;
        public double CutOffDistance { get; set; } = -1;
        public esriUnits CutOffUnits { get; set; } = esriUnits.esriMiles;
        public bool AddDistanceBack { get; set; }
        public IExternalODMatrixSolver ExternalRouteSolver { get; set; }
        public INetworkDataset Network { get; set; }
        public int SnapToleranceDistanceUnit { get; set; }
        public double SnapTolerance { get; set; }
        public double MaxSnapTolerance { get; set; }
        public IFeatureClass[] NetworkBarriers { get; set; }

        private const string StoreNameOutputField = "STORE_NAME";

        protected override void Build()
        {
            var stores = SelectStores(StoreLayer, StoreIDField);
            int idIndex = StoreLayer.FeatureClass.FindField(StoreIDField);
            int nameIndex = string.IsNullOrEmpty(StoreNameField) ? -1 : StoreLayer.FeatureClass.FindField(StoreNameField);
            var storeByID = new Dictionary<string, IFeature>();
            foreach (var s in stores)
                if (!storeByID.ContainsKey(StoreID(s, idIndex))) storeByID.Add(StoreID(s, idIndex), s);
            var layerIDs = new HashSet<string>();
            var all = StoreLayer.Search(null, false);
            for (var s = all.NextFeature(); s != null; s = all.NextFeature()) layerIDs.Add(StoreID(s, idIndex));

            var customerFC = CustomerLayer.FeatureClass;
            int link = customerFC.FindField(CustomerLinkField);
            if (link < 0) throw new BAException(string.Format(RMW.GetStr("IDS_GP_FIELD_NOT_FOUND", typeof(DesireLinesBuilderClass)), CustomerLinkField));
            int distanceBack = AddDistanceBack ? customerFC.FindField(DistanceField) : -1;
            var sr = ((IGeoDataset)customerFC).SpatialReference ?? SRUtilities.CreateWGS84SR();

            // The customers of each store, in the order read.
            var byStore = new Dictionary<string, List<IFeature>>();
            int missing = 0;
            foreach (var customer in Customers())
            {
                var key = Convert.ToString(customer.get_Value(link), CultureInfo.InvariantCulture);
                if (!storeByID.ContainsKey(key)) { if (!layerIDs.Contains(key)) missing++; continue; }
                List<IFeature> list;
                if (!byStore.TryGetValue(key, out list)) byStore[key] = list = new List<IFeature>();
                list.Add(customer);
            }
            if (byStore.Count == 0) throw new BAException("Customers are not found");

            var fc = CreateOutput(OutputFields(customerFC, sr));
            var cursor = fc.Insert(true);
            var buffer = fc.CreateFeatureBuffer();
            ProgressorUtilities.SetRange(TrackCancel, 0, byStore.Count, 1);
            foreach (var pair in byStore)
            {
                CheckCancel();
                var store = storeByID[pair.Key];
                var from = (IPoint)store.ShapeCopy;
                if (from.SpatialReference == null) from.SpatialReference = ((IGeoDataset)StoreLayer.FeatureClass).SpatialReference;
                from.Project(sr);
                var points = pair.Value.Select(Location).ToList();
                var distances = Distances(from, points, sr);
                for (int i = 0; i < points.Count; i++)
                {
                    var customer = pair.Value[i];
                    if (CutOffDistance > 0 && Utilities.ComputeGeoDistance(from, points[i], sr, esriUnits.esriUnknownUnits, CutOffUnits) > CutOffDistance)
                        continue;
                    var line = new PolylineClass();
                    ((IPointCollection)line).AddPoint((IPoint)((IClone)from).Clone());
                    ((IPointCollection)line).AddPoint(points[i]);
                    line.SpatialReference = sr;
                    buffer.Shape = line;
                    var fields = customer.Fields;
                    for (int f = 0; f < fields.FieldCount; f++)
                    {
                        var field = fields.get_Field(f);
                        if (field.Type == esriFieldType.esriFieldTypeOID || field.Type == esriFieldType.esriFieldTypeGeometry) continue;
                        int target = OutputIndex(field.Name);
                        if (target >= 0) buffer.set_Value(target, customer.get_Value(f));
                    }
                    Set(buffer, StoreNameOutputField, nameIndex >= 0 ? store.get_Value(nameIndex) : null);
                    Set(buffer, DistanceField, distances[i]);
                    cursor.InsertFeature(buffer);
                    if (distanceBack >= 0)
                    {
                        customer.set_Value(distanceBack, distances[i]);
                        customer.Store();
                    }
                }
                ProgressorUtilities.DoStep(TrackCancel);
            }
            cursor.Flush();
            if (missing > 0) throw new BAException("Some customers were not found");
        }

        /// <summary>The customer layer's fields (the shape a line), the store's name and the distance.</summary>
        private IFields OutputFields(IFeatureClass customerFC, ISpatialReference sr)
        {
            IFieldsEdit fields = new FieldsClass();
            DBUtilities.AddGeometryField(fields, sr, esriGeometryType.esriGeometryPolyline);
            var source = customerFC.Fields;
            for (int i = 0; i < source.FieldCount; i++)
            {
                var f = source.get_Field(i);
                if (f.Type == esriFieldType.esriFieldTypeGeometry || string.Equals(f.Name, DistanceField, StringComparison.OrdinalIgnoreCase)) continue;
                fields.AddField((IField)((IClone)f).Clone());
            }
            if (((IFields)fields).FindField(StoreNameOutputField) < 0)
                fields.AddField(new FieldClass { Name = StoreNameOutputField, Type = esriFieldType.esriFieldTypeString, Length = 50 });
            fields.AddField(new FieldClass { Name = DistanceField, Type = esriFieldType.esriFieldTypeDouble, Precision = 10, Scale = 4 });
            return fields;
        }

        /// <summary>The customers: the selected ones when asked (all when none is selected), with a shape.</summary>
        private List<IFeature> Customers()
        {
            HashSet<int> selected = CustomerLayer.SelectedIDs(UseSelectedCustomers);
            var result = new List<IFeature>();
            var cursor = CustomerLayer.Search(null, false);
            for (var f = cursor.NextFeature(); f != null; f = cursor.NextFeature())
                if ((selected == null || selected.Contains(f.OID)) && f.Shape != null && !f.Shape.IsEmpty) result.Add(f);
            return result;
        }

        /// <summary>A customer's place: its point, or the centre of its area.</summary>
        private static IPoint Location(IFeature customer)
        {
            var shape = customer.ShapeCopy;
            var point = shape as IPoint ?? ((IArea)shape).Centroid;
            if (point.SpatialReference == null) point.SpatialReference = shape.SpatialReference;
            return point;
        }

        /// <summary>
        /// The distances from the store to the customers in DistanceUnit: through the route solver given, else a
        /// straight line on the ground; along streets only with a street network.
        /// </summary>
        private double[] Distances(IPoint from, List<IPoint> points, ISpatialReference sr)
        {
            if (ExternalRouteSolver != null)
            {
                IPointCollection destinations = new MultipointClass();
                ((IGeometry)destinations).SpatialReference = sr;
                foreach (var p in points) destinations.AddPoint(p);
                ExternalRouteSolver.Init(CalculationMethod, DistanceUnit);
                return (double[])ExternalRouteSolver.CalculateDistances(from, destinations);
            }
            if (CalculationMethod != esriDistanceCalcType.esriStraightLine && Network == null)
                throw new BAGPUserInfoException(80029);
            return points.Select(p => Utilities.ComputeGeoDistance(from, p, sr, esriUnits.esriUnknownUnits, DistanceUnit)).ToArray();
        }
    }
}
