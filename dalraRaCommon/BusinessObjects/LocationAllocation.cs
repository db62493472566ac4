/*
 * Runs a location-allocation on the Network Analyst solver and writes its results as shapefiles,
 * alongside small helpers for geoprocessing parameters, metadata and global properties. The
 * builder's setters only store each input layer and option. Start reads the features and loads the
 * candidates, then the existing stores, then the competitors into the solver's Facilities class,
 * followed by the demands. It then solves and reads the results back row by row. Row order is the
 * shared key: facilityIDs and demands are filled in load order, so a facility the solver reports
 * by 1-based number is named by indexing facilityIDs at that number minus one. Each requested
 * output is made fresh through Create and filled through Insert.
 */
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
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.NetworkAnalyst;

namespace BABusinessObjectsLib
{
    /// <summary>The solver a location-allocation runs on, and the field its outputs name the facilities by.</summary>
    public partial interface IBALocationAllocationSolver
    {
        /// <summary>
        /// The name the chosen-facilities, demands and spider outputs give their facility ID field.
        /// </summary>
        string FacilityIDFieldName { get; }
        INASolver CreateNASolver();
    }

    /// <summary>The host's location-allocation solver on the street network.</summary>
    public partial class BANetworkLocationAllocationSolver : IBALocationAllocationSolver
    {
        public string FacilityIDFieldName { get { return "FCLTY_ID"; } }
        /// <summary>
        /// Each call returns a new solver, so no solver state carries over between runs.
        /// </summary>
        public INASolver CreateNASolver() { return new NALocationAllocationSolverClass(); }
    }

    /// <summary>A unit of the online solver: its name and the text shown for it.</summary>
    public partial class DistanceUnit
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// The online location-allocation service. Its stand-in solves here as the local solver does, on straight-line
    /// distances in the unit chosen (there is no road network online, so time units are refused by the solver).
    /// </summary>
    public partial class AGOLocationAllocationSolver : IBALocationAllocationSolver
    {
        /// <summary>
        /// The units offered for this service, each with the same name and display text.
        /// </summary>
        public static readonly DistanceUnit[] DistanceUnits =
        {
            new DistanceUnit { Name = "Miles", Description = "Miles" },
            new DistanceUnit { Name = "Kilometers", Description = "Kilometers" },
            new DistanceUnit { Name = "Meters", Description = "Meters" },
            new DistanceUnit { Name = "Minutes", Description = "Minutes" },
        };

        public string FacilityIDFieldName { get { return "FCLTY_ID"; } }
        public INASolver CreateNASolver() { return new NALocationAllocationSolverClass(); }
    }

    public partial interface IBALocationAllocationBuilder
    {
        IBALocationAllocationSolver BASolver { get; set; }
        esriNALocationAllocationProblemType ProblemType { get; set; }
        int NumberFacilitiesToLocate { get; set; }
        double TargetMarketSharePercentage { get; set; }
        esriNATravelDirection TravelDirection { get; set; }
        INetworkDataset Network { get; set; }
        IFeatureClassName OutputDemandsFCName { get; set; }
        IFeatureClassName OutputChosenFacilitiesFCName { get; set; }
        IFeatureClassName OutputTradeAreasFCName { get; set; }
        IFeatureClassName OutputSpiderDiagramFCName { get; set; }
        void SetDemandLayer(IFeatureLayer layer, string idField, string weightField, bool selectedOnly);
        void SetCandidateStores(IFeatureLayer layer, string idField, string weightField, bool selectedOnly);
        void SetExistingStores(IFeatureLayer layer, string idField, string weightField, bool selectedOnly);
        void SetCompetitorStores(IFeatureLayer layer, string idField, string weightField, bool selectedOnly);
        void PutImpedanceOptions(string impedance, double cutoff, esriNAImpedanceTransformationType transformation, double parameter);
        void SetSnappingOptions(double snapTolerance, double maxSnapTolerance, esriUnits units, bool snap);
    }

    /// <summary>
    /// The product's location-allocation: loads the demand points (areas by their centroids), the candidate, existing
    /// and competitor stores into the solver's context, solves it and writes the outputs asked for: the chosen
    /// facilities (FCLTY_ID, DEMANDCNT, DEMANDWT), the demands with the facility each goes to (DEMAND_ID, WEIGHT,
    /// FCLTY_ID, ALLOC_WT), the trade area of each chosen facility (its demand areas joined, or the hull of its demand
    /// points: AREA_ID, FCLTY_ID, RING, RING_DEFN, AREA_DESC) and the lines from each demand to its facility.
    /// Existing stores are named E&lt;object ID&gt; and competitors C&lt;object ID&gt;.
    /// </summary>
    public partial class BALocationAllocationBuilder : IBALocationAllocationBuilder, IBABusinessObject, IBASelectionParameters, IDriveTimeRoadsSettings
    {
        private sealed class Input
        {
            public IFeatureLayer Layer;
            public string IDField, WeightField;
            public bool SelectedOnly;
        }

        /// <summary>
        /// A field is null when that layer was never set or was set to null, and Features treats a
        /// null input as having no features.
        /// </summary>
        private Input m_demands, m_candidates, m_existing, m_competitors;
        /// <summary>
        /// This is used both as the solver's impedance attribute and to name the spider output's
        /// cost field, "Total_" plus this value. It stays Meters unless PutImpedanceOptions gets a
        /// non-empty name.
        /// </summary>
        private string m_impedance = "Meters";
        private double m_cutoff;
        private esriNAImpedanceTransformationType m_transformation;
        /// <summary>
        /// The transformation parameter is 1 until PutImpedanceOptions sets it.
        /// </summary>
        private double m_parameter = 1;

        /// <summary>
        /// The street-network solver is used unless another is set, and NumberFacilitiesToLocate
        /// starts at one facility.
        /// </summary>
        public IBALocationAllocationSolver BASolver { get; set; } = new BANetworkLocationAllocationSolver();
        public esriNALocationAllocationProblemType ProblemType { get; set; }
        public int NumberFacilitiesToLocate { get; set; } = 1;
        public double TargetMarketSharePercentage { get; set; }
        public esriNATravelDirection TravelDirection { get; set; }
        public INetworkDataset Network { get; set; }
        public IFeatureClassName OutputDemandsFCName { get; set; }
        public IFeatureClassName OutputChosenFacilitiesFCName { get; set; }
        public IFeatureClassName OutputTradeAreasFCName { get; set; }
        public IFeatureClassName OutputSpiderDiagramFCName { get; set; }
        public IGeometry AnalysisExtent { get; set; }
        public bool UseSelectedFeaturesOnly { get; set; }
        public string SingleStoreID { get; set; }

        public void SetDemandLayer(IFeatureLayer layer, string idField, string weightField, bool selectedOnly) { m_demands = Of(layer, idField, weightField, selectedOnly); }
        public void SetCandidateStores(IFeatureLayer layer, string idField, string weightField, bool selectedOnly) { m_candidates = Of(layer, idField, weightField, selectedOnly); }
        public void SetExistingStores(IFeatureLayer layer, string idField, string weightField, bool selectedOnly) { m_existing = Of(layer, idField, weightField, selectedOnly); }
        public void SetCompetitorStores(IFeatureLayer layer, string idField, string weightField, bool selectedOnly) { m_competitors = Of(layer, idField, weightField, selectedOnly); }

        private static Input Of(IFeatureLayer layer, string idField, string weightField, bool selectedOnly)
        {
            // A null layer clears the input rather than storing a record with no layer.
            return layer == null ? null : new Input { Layer = layer, IDField = idField, WeightField = weightField, SelectedOnly = selectedOnly };
        }

        public void PutImpedanceOptions(string impedance, double cutoff, esriNAImpedanceTransformationType transformation, double parameter)
        {
            // An empty name keeps the current impedance, while the cutoff, transformation and
            // parameter are always replaced.
            if (!string.IsNullOrEmpty(impedance)) m_impedance = impedance;
            m_cutoff = cutoff;
            m_transformation = transformation;
            m_parameter = parameter;
        }

        /// <summary>Every place is reached along a straight line here, so there is nothing to snap.</summary>
        public void SetSnappingOptions(double snapTolerance, double maxSnapTolerance, esriUnits units, bool snap) { }

        /// <summary>The features of an input: inside the analysis extent, the selected ones when asked (all when none is selected).</summary>
        private List<IFeature> Features(Input input)
        {
            var result = new List<IFeature>();
            if (input == null) return result;
            // A selection narrows the input only when SelectedOnly is asked and something is
            // selected; an empty selection falls back to every feature.
            HashSet<int> selected = null;
            var selection = input.Layer as IFeatureSelection;
            if (input.SelectedOnly && selection != null && selection.SelectionSet != null && selection.SelectionSet.Count > 0)
                selected = new HashSet<int>(selection.SelectionSet.IDs.AsEnumerable());
            // A non-recycling cursor returns a new feature object each time, which the list needs
            // because it keeps every feature past the next call.
            var cursor = input.Layer.Search(null, false);
            for (var f = cursor.NextFeature(); f != null; f = cursor.NextFeature())
            {
                if (selected != null && !selected.Contains(f.OID)) continue;
                // Features disjoint from the analysis extent are skipped, while features with no
                // shape are kept.
                if (AnalysisExtent != null && f.Shape != null && ((IRelationalOperator)AnalysisExtent).Disjoint(f.Shape)) continue;
                result.Add(f);
            }
            return result;
        }

        private static string Text(IFeature f, string field, string otherwise)
        {
            // A null or empty field name, or one not found in the layer, gives the fallback, which
            // the callers set to the object ID.
            int i = string.IsNullOrEmpty(field) ? -1 : f.Fields.FindField(field);
            return i < 0 ? otherwise : Convert.ToString(f.get_Value(i), CultureInfo.InvariantCulture);
        }

        private static double Weight(IFeature f, string field)
        {
            int i = string.IsNullOrEmpty(field) ? -1 : f.Fields.FindField(field);
            object v = i < 0 ? null : f.get_Value(i);
            // A missing field or a null value counts as weight 1, so every feature weighs the same
            // when no weight field is given.
            return v == null || v is DBNull ? 1 : Convert.ToDouble(v, CultureInfo.InvariantCulture);
        }

        private static IPoint Location(IGeometry shape)
        {
            // Points are used as they are, and areas stand in by their centroid.
            return shape as IPoint ?? ((IArea)shape).Centroid;
        }

        public void Start(ITrackCancel trackCancel)
        {
            var demands = Features(m_demands);
            var candidates = Features(m_candidates);
            // Both checks run before a solver is made, so an empty demand or candidate input stops
            // the run with a message.
            if (demands.Count == 0) throw new BAException("The demand layer has no features to allocate.");
            if (candidates.Count == 0) throw new BAException("The candidate stores layer has no stores to choose from.");

            var solver = BASolver.CreateNASolver();
            var la = (INALocationAllocationSolver)solver;
            la.ProblemType = ProblemType;
            la.NumberFacilitiesToLocate = NumberFacilitiesToLocate;
            la.DefaultCutoff = m_cutoff;
            la.ImpedanceTransformation = m_transformation;
            la.TransformationParameter = m_parameter;
            la.TargetMarketSharePercentage = TargetMarketSharePercentage;
            la.TravelDirection = TravelDirection;
            ((INASolverSettings)solver).ImpedanceAttributeName = m_impedance;
            // The settings above go onto the solver before CreateContext builds the context whose
            // input classes are filled below.
            var context = solver.CreateContext(Network, "LocationAllocation");

            // Facility names are kept in load order: position p holds the row the solver numbers p
            // + 1, which the outputs below rely on.
            var facilityIDs = new List<string>();
            var facilities = context.get_NAClass("Facilities");
            Action<List<IFeature>, Input, int, string> load = (list, input, type, prefix) =>
            {
                foreach (var f in list)
                {
                    var row = facilities.CreateRow();
                    row.Shape = Location(f.ShapeCopy);
                    row.set_Value("FacilityType", type);
                    row.set_Value("Weight", Weight(f, input.WeightField));
                    // Candidates (type 0) are named by their ID field or their object ID. Existing
                    // stores (type 1) and competitors (type 2) get their prefix plus their object
                    // ID, for example E12 or C7.
                    string id = type == 0 ? Text(f, input.IDField, f.OID.ToString(CultureInfo.InvariantCulture)) : prefix + f.OID;
                    row.set_Value("Name", id);
                    facilityIDs.Add(id);
                }
            };
            // Candidates are loaded first so their rows take positions 0 to candidates.Count - 1.
            // This lets the chosen-facility and trade-area outputs take a chosen row j's shape
            // from candidates[j].
            load(candidates, m_candidates, 0, "");
            load(Features(m_existing), m_existing, 1, "E");
            // Competitors are left out of a maximize-attendance problem.
            if (ProblemType != esriNALocationAllocationProblemType.esriNALocationAllocationProblemMaximizeAttendance)
                load(Features(m_competitors), m_competitors, 2, "C");

            var demandClass = context.get_NAClass("DemandPoints");
            // Demands go in the order of the demands list, so demand row i is demands[i] when the
            // outputs read them back.
            foreach (var f in demands)
            {
                var row = demandClass.CreateRow();
                row.Shape = Location(f.ShapeCopy);
                row.set_Value("Weight", Weight(f, m_demands.WeightField));
                row.set_Value("Name", Text(f, m_demands.IDField, f.OID.ToString(CultureInfo.InvariantCulture)));
            }

            IGPMessages messages = new GPMessagesClass();
            // When Solve returns false, the run stops before any output is made.
            if (!solver.Solve(context, messages, trackCancel))
                throw new BAException("The location-allocation problem could not be solved.");

            var fields = new FieldSet();
            string idName = BASolver.FacilityIDFieldName;
            // Outputs built from the demands use the demand layer's spatial reference; the chosen
            // facilities use the candidates' reference.
            var sr = ((IGeoDataset)m_demands.Layer.FeatureClass).SpatialReference;
            // These are the rows the solver marks with facility type 3, the chosen ones, given by
            // their positions in load order.
            var chosen = Enumerable.Range(0, facilities.RowCount).Where(j => Convert.ToInt32(facilities.get_Row(j).get_Value("FacilityType")) == 3).ToList();

            if (OutputChosenFacilitiesFCName != null)
            {
                var fc = Create(OutputChosenFacilitiesFCName, esriGeometryType.esriGeometryPoint, ((IGeoDataset)m_candidates.Layer.FeatureClass).SpatialReference,
                    fields.Text(idName), fields.Integer("DEMANDCNT"), fields.Double("DEMANDWT"));
                foreach (int j in chosen)
                {
                    var row = facilities.get_Row(j);
                    // The shape comes from the candidate at the same position and the ID from
                    // facilityIDs. The count and weight are the solver's totals of the demands
                    // allocated to that facility.
                    Insert(fc, candidates[j].ShapeCopy, facilityIDs[j], row.get_Value("DemandCount"), row.get_Value("DemandWeight"));
                }
            }

            if (OutputDemandsFCName != null)
            {
                var fc = Create(OutputDemandsFCName, m_demands.Layer.FeatureClass.ShapeType, sr,
                    fields.Text("DEMAND_ID"), fields.Double("WEIGHT"), fields.Text(idName), fields.Double("ALLOC_WT"));
                for (int i = 0; i < demands.Count; i++)
                {
                    var row = demandClass.get_Row(i);
                    // FacilityID is the 1-based number of the facility row the demand goes to. A
                    // null value means the demand went to no facility and gets an empty ID;
                    // otherwise, for example, 3 becomes facilityIDs[2].
                    var to = row.get_Value("FacilityID");
                    Insert(fc, demands[i].ShapeCopy, row.get_Value("Name"), row.get_Value("Weight"), to == null ? "" : facilityIDs[Convert.ToInt32(to) - 1], row.get_Value("AllocationWeight"));
                }
            }

            if (OutputTradeAreasFCName != null)
            {
                var fc = Create(OutputTradeAreasFCName, esriGeometryType.esriGeometryPolygon, sr,
                    fields.Text("AREA_ID"), fields.Text("FCLTY_ID"), fields.Integer("RING"), fields.Double("RING_DEFN"), fields.Text("AREA_DESC"));
                foreach (int j in chosen)
                {
                    // These are the shapes of the demands allocated to chosen row j, found by
                    // comparing each demand's FacilityID with j + 1.
                    var mine = Enumerable.Range(0, demands.Count).Where(i => Equals(demandClass.get_Row(i).get_Value("FacilityID"), j + 1)).Select(i => demands[i].ShapeCopy).ToList();
                    // A chosen facility with no demands gets no trade area.
                    if (mine.Count == 0) continue;
                    IGeometry area;
                    // Polygon demands are merged into one area by union. Point demands are wrapped
                    // in the convex hull of the points together with the facility's own location.
                    if (mine[0] is IPolygon)
                        area = mine.Skip(1).Aggregate(mine[0], (a, b) => ((ITopologicalOperator)a).Union(b));
                    else
                    {
                        IPointCollection points = new MultipointClass();
                        ((IGeometry)points).SpatialReference = mine[0].SpatialReference;
                        object missing = Type.Missing;
                        foreach (var p in mine.Concat(new[] { candidates[j].ShapeCopy })) points.AddPoint((IPoint)p, ref missing, ref missing);
                        area = ((ITopologicalOperator)points).ConvexHull();
                    }
                    // A hull of fewer than three distinct points, or of points all in a line, is
                    // not a polygon and is skipped.
                    if (!(area is IPolygon)) continue;
                    // Each facility gets one area: its ID plus "_1", ring 1, defined as 100
                    // percent.
                    Insert(fc, area, facilityIDs[j] + "_1", facilityIDs[j], 1, 100.0, "100%");
                }
            }

            if (OutputSpiderDiagramFCName != null)
            {
                // FacilityID and DemandID on these lines are 1-based row numbers. They are named
                // through facilityIDs and through the demand rows' Name values.
                var lines = context.get_NAClass("LALines");
                var fc = Create(OutputSpiderDiagramFCName, esriGeometryType.esriGeometryPolyline, sr,
                    fields.Text(idName), fields.Text("DEMAND_ID"), fields.Double("WEIGHT"), fields.Double("COST"));
                for (int k = 0; k < lines.RowCount; k++)
                {
                    var row = lines.get_Row(k);
                    // COST is read from "Total_" plus the impedance name, for example Total_Meters
                    // by default.
                    Insert(fc, row.Shape, facilityIDs[Convert.ToInt32(row.get_Value("FacilityID")) - 1],
                        demandClass.get_Row(Convert.ToInt32(row.get_Value("DemandID")) - 1).get_Value("Name"),
                        row.get_Value("Weight"), row.get_Value("Total_" + m_impedance));
                }
            }
            DataStore.SaveAll();
        }

        private sealed class FieldSet
        {
            /// <summary>
            /// Text fields hold at most 50 characters.
            /// </summary>
            public IField Text(string name) { return new FieldClass { Name = name, Type = esriFieldType.esriFieldTypeString, Length = 50 }; }
            public IField Integer(string name) { return new FieldClass { Name = name, Type = esriFieldType.esriFieldTypeInteger }; }
            public IField Double(string name) { return new FieldClass { Name = name, Type = esriFieldType.esriFieldTypeDouble }; }
        }

        /// <summary>A new feature class of that name (replacing one there) with a shape field and the fields.</summary>
        private static IFeatureClass Create(IFeatureClassName name, esriGeometryType type, ISpatialReference sr, params IField[] fields)
        {
            var dsName = (IDatasetName)name;
            // The output is always made as a shapefile in the folder the name points to, replacing
            // any dataset of that name.
            var ws = DBUtilities.OpenWorkspace(dsName.WorkspaceName.PathName, DBUtilities.WorkspaceType.Shapefile);
            DBUtilities.DeleteDataset(ws, dsName.Name);
            IFieldsEdit all = new FieldsClass();
            // OID and Shape come first; Insert skips both and fills the remaining fields in the
            // order given.
            all.AddField(new FieldClass { Name = "OID", Type = esriFieldType.esriFieldTypeOID });
            all.AddField(new FieldClass { Name = "Shape", Type = esriFieldType.esriFieldTypeGeometry, GeometryDef = new GeometryDefClass { GeometryType = type, SpatialReference = sr } });
            foreach (var f in fields) all.AddField(f);
            IFields fixedFields;
            return DBUtilities.CreateFeatureClass((IFeatureWorkspace)ws, dsName.Name, all, out fixedFields);
        }

        private static void Insert(IFeatureClass fc, IGeometry shape, params object[] values)
        {
            var f = fc.CreateFeature();
            f.Shape = shape;
            int v = 0;
            // Values fill the non-OID, non-geometry fields in order. Extra values are ignored,
            // fields left without a value stay unset, and a null becomes DBNull.
            for (int i = 0; i < f.Fields.FieldCount && v < values.Length; i++)
            {
                var t = f.Fields.get_Field(i).Type;
                if (t != esriFieldType.esriFieldTypeOID && t != esriFieldType.esriFieldTypeGeometry) f.set_Value(i, values[v++] ?? DBNull.Value);
            }
            // Each feature is stored at once rather than through a buffered cursor.
            f.Store();
        }
    }
}

namespace dalraRa.Common
{
    public abstract partial class BaseGPFunction
    {
        /// <summary>The feature class an output parameter names (null when it has no value) and its layer file's path.</summary>
        protected IFeatureClassName GetFeatureClassNameObject(string paramName, out string layerPath)
        {
            layerPath = "";
            var value = m_paramsSupport.UnpackGPValue(paramName);
            // An empty parameter gives null, so an output left empty is simply not named.
            if (value == null || value.IsEmpty()) return null;
            DBUtilities.WorkspaceType wsType = DBUtilities.WorkspaceType.Shapefile;
            string workspace = "", name = "";
            GPFunctionUtilities.ParseOutputDEFeatureClass(value, m_paramsSupport.EnvManager, ref wsType, ref workspace, ref name, ref layerPath);
            // The workspace folder is made if it is missing, so a feature class can be created
            // there.
            System.IO.Directory.CreateDirectory(workspace);
            // Only the name and workspace path are set; the builder's Create opens that path as a
            // shapefile workspace.
            return new FeatureClassNameClass { Name = name, WorkspaceName = new WorkspaceNameClass { PathName = workspace } };
        }

        public partial class GPParametersSupport
        {
            public IGPParameterEdit CreateInputParam(string name, string displayName, IGPDataType dataType, IGPDomain domain, string defaultText)
            {
                var p = CreateInputParam(name, displayName, dataType, defaultText);
                // This does the same as the overload without a domain, then sets the domain on the
                // parameter that overload made.
                p.Domain = domain;
                return p;
            }

            /// <summary>The default output path, of the given name, in the input's workspace.</summary>
            public void GenerateDefaultOutputPath(string inputParamName, string outputParamName, string suffix, string name)
            {
                var input = DecodeFeatureClass(inputParamName) as IDataset;
                // Nothing is set when the input does not decode to a dataset.
                if (input == null) return;
                var ws = input.Workspace.PathName;
                // File system workspaces get ".shp"; other workspaces use the bare name.
                var path = System.IO.Path.Combine(ws, name + suffix + (input.Workspace.Type == esriWorkspaceType.esriFileSystemWorkspace ? ".shp" : ""));
                // Numbers are appended until no file exists at the path: if Grid_TA.shp is taken,
                // Grid_TA_1.shp is tried, then Grid_TA_2.shp.
                for (int n = 1; System.IO.File.Exists(path.Replace('\\', '/')); n++)
                    path = System.IO.Path.Combine(ws, name + suffix + "_" + n + (input.Workspace.Type == esriWorkspaceType.esriFileSystemWorkspace ? ".shp" : ""));
                SetValueAsText(outputParamName, path);
            }
        }
    }

    public partial class MetadataValues
    {
        /// <summary>Writes the values that are set into the metadata of the feature class.</summary>
        public void Serialize(IFeatureClass featureClass)
        {
            // FeatureClass must be set before the parameterless Serialize, which writes to it.
            FeatureClass = featureClass;
            Serialize();
        }
    }

    public static partial class Utilities
    {
        public static object GetGlobalProperty(string name)
        {
            // This passes the lookup straight to the registry utilities.
            return BARegistryUtilities.GetGlobalProperty(name);
        }
    }
}
