using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BACommonInterfacesLib;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.DataSourcesFile;

namespace BAEssentials
{
    internal static class NamespaceOfTheModelingTools { }
}

namespace BACommonLib
{
    internal static class NamespaceOfTheModelingTools { }
}

namespace BABackgroundGPLib
{
    internal static class NamespaceOfTheModelingTools { }
}

namespace dalraRa.BAInterfaces
{
    /// <summary>The product's extension under the name files in the dalraRa namespaces reach.</summary>
    public partial interface IBAExtension : global::BAInterfaces.IBAExtension
    {
        IGeometry AnalysisExtent { get; }
    }
}

namespace dalraRa.Common
{
    /// <summary>
    /// The variables of a Huff model: the distance and the attraction variables, each with its exponent,
    /// and the errors of a calibration. Kept as an XML file (.hmd).
    /// </summary>
    public partial class HuffModelVariables
    {
        public class DistanceVariable
        {
            public string Name = "Distance";
            public double Exponent;
        }

        public class AttractionVariable
        {
            public string Name;
            public double Exponent;
            public double PotentialSiteValue;
            /// <summary>The index of the variable's field in the stores layer.</summary>
            public int IndexInFL = -1;
        }

        public class AttractionsCollection : List<AttractionVariable> { }

        public DistanceVariable Distance = new DistanceVariable();
        public AttractionsCollection Attractions = new AttractionsCollection();
        public double RMSError;
        public double RMSErrorLinear;

        /// <summary>Finds the field of each attraction variable in the stores; throws when one is missing.</summary>
        public void UpdateIndices(IFeatureClass stores, IGPFieldInfo fieldInfo)
        {
            foreach (var a in Attractions)
            {
                a.IndexInFL = stores.FindField(a.Name);
                if (a.IndexInFL < 0)
                    throw new BAException(string.Format(RMW.GetStr("IDS_GP_FIELD_NOT_FOUND", typeof(BaseGPFunction.GPParametersSupport)), a.Name));
            }
        }

        public void Serialize(string fileName)
        {
            var inv = CultureInfo.InvariantCulture;
            new XElement("HuffModelVariables",
                new XAttribute("RMSError", RMSError.ToString("R", inv)),
                new XAttribute("RMSErrorLinear", RMSErrorLinear.ToString("R", inv)),
                new XElement("Distance", new XAttribute("Name", Distance.Name ?? ""), new XAttribute("Exponent", Distance.Exponent.ToString("R", inv))),
                Attractions.Select(a => new XElement("Attraction", new XAttribute("Name", a.Name ?? ""),
                    new XAttribute("Exponent", a.Exponent.ToString("R", inv)),
                    new XAttribute("PotentialSiteValue", a.PotentialSiteValue.ToString("R", inv))))).Save(fileName);
        }

        public static HuffModelVariables Deserialize(string fileName)
        {
            var inv = CultureInfo.InvariantCulture;
            var root = XElement.Load(fileName);
            Func<XElement, string, double> num = (e, n) => e.Attribute(n) == null ? 0 : double.Parse(e.Attribute(n).Value, inv);
            var v = new HuffModelVariables { RMSError = num(root, "RMSError"), RMSErrorLinear = num(root, "RMSErrorLinear") };
            var d = root.Element("Distance");
            if (d != null) v.Distance = new DistanceVariable { Name = (string)d.Attribute("Name"), Exponent = num(d, "Exponent") };
            foreach (var a in root.Elements("Attraction"))
                v.Attractions.Add(new AttractionVariable { Name = (string)a.Attribute("Name"), Exponent = num(a, "Exponent"), PotentialSiteValue = num(a, "PotentialSiteValue") });
            return v;
        }
    }

    /// <summary>
    /// A calibrated Huff model kept in a folder: HuffModelParameters.xml names its variables file and the
    /// distance method, and the customer-store distances used lie in the table DriveTimes.dbf beside it.
    /// </summary>
    public partial class HuffModelParametersMetadata
    {
        public const string MetadataFileName = "HuffModelParameters.xml";
        public const string DriveTimeTableName = "DriveTimes";

        public HuffModelParametersMetadata(string folderPath)
        {
            FolderPath = folderPath;
        }

        public string FolderPath { get; set; }
        public string HuffModelVariablesFileName { get; set; }
        public esriDistanceCalcType TypeOfTravelTime { get; set; }

        public void Serialize(string folderPath)
        {
            new XElement("HuffModelParameters",
                new XElement("HuffModelVariablesFileName", HuffModelVariablesFileName ?? ""),
                new XElement("TypeOfTravelTime", TypeOfTravelTime.ToString())).Save(Path.Combine(folderPath, MetadataFileName));
        }

        /// <summary>The model kept in the folder; throws when the folder holds none.</summary>
        public static HuffModelParametersMetadata Deserialize(string folderPath)
        {
            var root = XElement.Load(Path.Combine(folderPath, MetadataFileName));
            return new HuffModelParametersMetadata(folderPath)
            {
                HuffModelVariablesFileName = (string)root.Element("HuffModelVariablesFileName"),
                TypeOfTravelTime = (esriDistanceCalcType)Enum.Parse(typeof(esriDistanceCalcType), (string)root.Element("TypeOfTravelTime") ?? "esriStraightLine"),
            };
        }

        /// <summary>A new, empty table of distances (CustID, StoreID, Dist) in the folder.</summary>
        public ITable CreateDriveTimeTable()
        {
            var ws = (IFeatureWorkspace)DBUtilities.OpenWorkspace(FolderPath, DBUtilities.WorkspaceType.Shapefile);
            try { ((IDataset)ws.OpenTable(DriveTimeTableName)).Delete(); }
            catch (Exception) { }
            IFieldsEdit fields = new FieldsClass();
            fields.AddField(new FieldClass { Name_2 = "OID", Type_2 = esriFieldType.esriFieldTypeOID });
            fields.AddField(new FieldClass { Name_2 = "CustID", Type_2 = esriFieldType.esriFieldTypeString, Length_2 = 50 });
            fields.AddField(new FieldClass { Name_2 = "StoreID", Type_2 = esriFieldType.esriFieldTypeString, Length_2 = 50 });
            fields.AddField(new FieldClass { Name_2 = "Dist", Type_2 = esriFieldType.esriFieldTypeDouble });
            return ws.CreateTable(DriveTimeTableName, fields, null, null, "");
        }

        /// <summary>The table of distances of the model, or null when it has none.</summary>
        public ITable OpenDriveTimeTable()
        {
            try { return ((IFeatureWorkspace)DBUtilities.OpenWorkspace(FolderPath, DBUtilities.WorkspaceType.Shapefile)).OpenTable(DriveTimeTableName); }
            catch (Exception) { return null; }
        }
    }

    /// <summary>
    /// A field parameter that depends on a layer parameter: its choices are the fields of that layer
    /// (a business data layer's summarizations are fields of it here), and its value must be one of them.
    /// </summary>
    public partial class GPFieldParamHelper
    {
        private BaseGPFunction.GPParametersSupport m_params;
        private readonly string m_layerParam;
        private readonly string m_fieldParam;

        public GPFieldParamHelper(IArray paramvalues, BaseGPFunction.GPParametersSupport paramsSupport, string layerParam, string fieldParam)
        {
            m_params = paramsSupport;
            m_layerParam = layerParam;
            m_fieldParam = fieldParam;
        }

        /// <summary>Names accepted besides the layer's fields (the state given: variable names).</summary>
        private System.Collections.Generic.HashSet<string> m_extraNames = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public void UpdateDomainIfNeeded(IArray paramvalues, bool updateValues, object state = null)
        {
            var names = state as System.Collections.Generic.IEnumerable<string>;
            if (names != null) m_extraNames = new System.Collections.Generic.HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when the field (each field of a multiple value) names a field of the layer of the accepted types or one
        /// of the extra names (or the layer is not given yet).
        /// </summary>
        public bool ValidateFieldParamValue()
        {
            if (m_params.IsParameterBad(m_layerParam) || m_params.IsParameterEmpty(m_layerParam)) return true;
            bool bad = false;
            if (m_params.UnpackGPValue(m_fieldParam) is IGPMultiValue)
            {
                var fc = m_params.DecodeFeatureClass(m_layerParam);
                foreach (string name in m_params.GetMultiValuesList(m_fieldParam))
                    if (fc.FindField(name) < 0 && !m_extraNames.Contains(name.Trim('\'')))
                    {
                        m_params.SetBadParameterText(m_fieldParam, 0, string.Format(RMW.GetStr("IDS_GP_FIELD_NOT_FOUND", typeof(GPFieldParamHelper)), name));
                        return false;
                    }
                return true;
            }
            m_params.TestFieldParameter(m_fieldParam, ref bad);
            return !bad;
        }
    }

    public static partial class RendererUtilities
    {
        /// <summary>The areas of a Huff model drawn by the field (probability or sales): five equal classes, darker for more.</summary>
        public static void CreateSymbolsGravityModel(IGeoFeatureLayer layer, int fieldIndex)
        {
            var fc = layer.FeatureClass;
            var renderer = new ClassBreaksRendererClass { Field = fieldIndex < 0 ? "" : fc.Fields.get_Field(fieldIndex).Name };
            double min = double.MaxValue, max = double.MinValue;
            var cursor = fc.Search(null, false);
            for (var f = cursor.NextFeature(); f != null && fieldIndex >= 0; f = cursor.NextFeature())
            {
                var v = f.get_Value(fieldIndex);
                if (v == null || v is DBNull) continue;
                min = Math.Min(min, Convert.ToDouble(v));
                max = Math.Max(max, Convert.ToDouble(v));
            }
            if (min > max) { layer.Renderer = renderer; return; }
            const int classes = 5;
            renderer.BreakCount = classes;
            renderer.MinimumBreak = min;
            for (int i = 0; i < classes; i++)
            {
                double low = min + (max - min) * i / classes, high = min + (max - min) * (i + 1) / classes;
                renderer.set_Break(i, high);
                renderer.set_Symbol(i, Fill(classes - 1 - i, false));
                renderer.set_Label(i, low.ToString("0.####", CultureInfo.InvariantCulture) + " - " + high.ToString("0.####", CultureInfo.InvariantCulture));
            }
            layer.Renderer = renderer;
        }

        /// <summary>Areas dissolved by attribute range: a fill for each range (its Radius).</summary>
        public static void CreateSymbolsContours(IGeoFeatureLayer layer, bool donut)
        {
            layer.Renderer = UniqueFills(layer, "Radius", !donut, "");
        }
    }

    public static partial class Utilities
    {
        /// <summary>Limits the filter to the analysis extent set in the environment, when one is set.</summary>
        public static void ApplySAGeometryFilter(ISpatialFilter filter, IFeatureClass featureClass, IGPEnvironmentManager envMgr)
        {
            var extent = GetAnalysisExtent(envMgr);
            if (extent == null) return;
            filter.Geometry = extent;
            filter.GeometryField = featureClass.ShapeFieldName;
            filter.SpatialRel = esriSpatialRelEnum.esriSpatialRelIntersects;
        }

        /// <summary>A filter of the features inside the analysis extent, reading the given fields.</summary>
        public static IQueryFilter CreateSAGeometryFilter(IFeatureClass featureClass, string[] subFields, IGPEnvironmentManager envMgr)
        {
            var filter = CreateSAGeometryFilter(featureClass, envMgr);
            filter.SubFields = string.Join(",", subFields);
            return filter;
        }

        public static IField CloneField(IField field)
        {
            return (IField)((IClone)field).Clone();
        }

        /// <summary>The number of a unit of measure, as the scripts take it.</summary>
        public static int GetMeasureUnitsId(esriUnits units)
        {
            return (int)units;
        }

        /// <summary>The name of the layer's ID field: the one its metadata names, else its object ID field.</summary>
        public static string GetIDFieldName(IFeatureLayer layer)
        {
            if (layer == null || layer.FeatureClass == null) return null;
            var id = new MetadataValues(layer).IDField;
            return !string.IsNullOrEmpty(id) && layer.FeatureClass.FindField(id) >= 0 ? id : layer.FeatureClass.OIDFieldName;
        }

        /// <summary>
        /// The distance on the ground between two points whose coordinates are in the units given (of
        /// the spatial reference given), in the output units: great-circle distance on the WGS 1984 sphere.
        /// </summary>
        public static double ComputeGeoDistance(IPoint p1, IPoint p2, ISpatialReference sr, esriUnits inUnits, esriUnits outUnits)
        {
            var a = (IPoint)((IClone)p1).Clone();
            var b = (IPoint)((IClone)p2).Clone();
            if (a.SpatialReference == null) a.SpatialReference = sr;
            if (b.SpatialReference == null) b.SpatialReference = sr;
            var wgs = SRUtilities.CreateWGS84SR();
            a.Project(wgs);
            b.Project(wgs);
            double la1 = a.Y * Math.PI / 180, la2 = b.Y * Math.PI / 180, dla = la2 - la1, dlo = (b.X - a.X) * Math.PI / 180;
            double h = Math.Sin(dla / 2) * Math.Sin(dla / 2) + Math.Cos(la1) * Math.Cos(la2) * Math.Sin(dlo / 2) * Math.Sin(dlo / 2);
            double meters = 2 * 6371008.8 * Math.Asin(Math.Min(1, Math.Sqrt(h)));
            return new UnitConverterClass().ConvertUnits(meters, esriUnits.esriMeters, outUnits);
        }

        /// <summary>Distances along streets need the host's network analysis, which is not installed.</summary>
        public static void CheckNetworkAnalystExtension()
        {
            if (NWDataset.Instance().NetworkDataset == null)
                throw new BAGPUserInfoException(80029);
        }

    }

    public static partial class GPFunctionUtilities
    {
        /// <summary>The message when an earlier report cannot be replaced.</summary>
        public const string MSG_ERROR_REPLACE_REPORT = "The report folder cannot be replaced: it is in use.";
    }

    public static partial class DBUtilities
    {
        /// <summary>Whether both are the same data (by workspace path and name).</summary>
        public static bool IsSameDataset(IDataset a, IDataset b)
        {
            if (a == null || b == null) return false;
            if (ReferenceEquals(a, b)) return true;
            return string.Equals(Path.GetFullPath(a.Workspace.PathName), Path.GetFullPath(b.Workspace.PathName), StringComparison.OrdinalIgnoreCase)
                && string.Equals(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The feature layer a tool value names.</summary>
        public static IFeatureLayer GetFeatureLayer(IGPValue value)
        {
            return new GPUtilitiesClass().DecodeFeatureLayer(value);
        }
    }

    /// <summary>A layer named by a URI: the path of its data.</summary>
    public partial class LayerReference
    {
        public string Uri { get; set; }

        public IFeatureLayer FeatureLayer
        {
            get { return new FeatureLayerClass { FeatureClass = new GPUtilitiesClass().OpenFeatureClassFromString(Uri) }; }
            set { Uri = value == null ? null : DBUtilities.GetDatasetFilePath((IDataset)value.FeatureClass); }
        }
    }

    public static partial class IOUtilities
    {
        /// <summary>Makes the folder with every folder above it that is missing.</summary>
        public static void CreateFoldersChain(string path)
        {
            Directory.CreateDirectory(path);
        }
    }

    public static partial class Logger
    {
        public static void Trace(string message, System.Diagnostics.TraceLevel level)
        {
            Trace(message, "dalraRa", level);
        }
    }

    public static partial class MsgUtilities
    {
        /// <summary>An error for the user: to the error stream, as no window shows it.</summary>
        public static void ShowErrorMessage(IntPtr owner, string message)
        {
            Logger.Trace(message, "dalraRa", System.Diagnostics.TraceLevel.Error);
            Console.Error.WriteLine(message);
        }
    }

    public partial class BAUserInfoException
    {
        public BAUserInfoException(string message, Exception inner) : base(message, inner) { }
    }

    public static partial class GeomUtilities
    {
        public static IPointCollection MakePointCollection(IEnumerable<IPoint> points, ISpatialReference sr)
        {
            IPointCollection coll = new MultipointClass();
            ((IGeometry)coll).SpatialReference = sr;
            object missing = Type.Missing;
            foreach (var p in points)
            {
                var c = (IPoint)((IClone)p).Clone();
                SRUtilities.ProjectGeom(c, sr);
                coll.AddPoint(c, ref missing, ref missing);
            }
            return coll;
        }
    }

    public abstract partial class BaseGPFunction
    {
        /// <summary>The parameters of the modeling tools: the potential store, the Huff model's variables and distances.</summary>
        public partial class GPParametersSupport
        {
            public const string WAY_TO_DEFINE_STORE_LOCATION = "WayToDefineStoreLocation";
            public const string POTENTIAL_STORE_LAYER = "PotentialStoreLayer";
            public const string POTENTIAL_STORE_OID = "PotentialStoreOID";
            public const string WAY_TO_DEFINE_PARAMS = "WayToDefineParams";
            public const string PATH_TO_CALIBRATED_RESULT = "PathToCalibratedResult";
            public const string ATTRACTION_VARIABLES = "AttractionVariables";

            /// <summary>
            /// The potential store: from a layer (FROM_LAYER: the layer and the object ID of its feature,
            /// -1 for the first) or by coordinates (BY_COORDINATES: longitude and latitude, WGS 1984).
            /// </summary>
            public void CreateInputPotentialStoreLocationParams(out IGPParameterEdit storeLayer, out IGPParameterEdit latitude,
                out IGPParameterEdit longitude, out IGPParameterEdit wayToDefine, out IGPParameterEdit oid)
            {
                IGPCodedValueDomain way = new GPCodedValueDomainClass();
                way.AddStringCode("FROM_LAYER", "FROM_LAYER");
                way.AddStringCode("BY_COORDINATES", "BY_COORDINATES");
                wayToDefine = CreateInputStringParam(WAY_TO_DEFINE_STORE_LOCATION, RMW.GetStr("IDS_GP_P_WAY_TO_DEFINE_STORE", typeof(GPParametersSupport)), (IGPDomain)way, "FROM_LAYER");
                storeLayer = CreateInputFLParam(POTENTIAL_STORE_LAYER, RMW.GetStr("IDS_GP_P_POTENTIAL_STORE_LAYER", typeof(GPParametersSupport)));
                storeLayer.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                oid = CreateInputParam(POTENTIAL_STORE_OID, RMW.GetStr("IDS_GP_P_POTENTIAL_STORE_OID", typeof(GPParametersSupport)), new GPLongTypeClass(), "-1");
                oid.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                longitude = CreateInputParam("Longitude", RMW.GetStr("IDS_GP_P_LONGITUDE", typeof(GPParametersSupport)), new GPDoubleTypeClass(), "");
                longitude.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                latitude = CreateInputParam("Latitude", RMW.GetStr("IDS_GP_P_LATITUDE", typeof(GPParametersSupport)), new GPDoubleTypeClass(), "");
                latitude.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
            }

            /// <summary>The potential store must be a point feature of the layer, or coordinates on the globe.</summary>
            public void TestPotentialStoreLocationParams(bool pointsOnly, ref bool badParameters)
            {
                bool fromLayer = GetStringValue(WAY_TO_DEFINE_STORE_LOCATION) == "FROM_LAYER";
                EnableParameter(POTENTIAL_STORE_LAYER, fromLayer);
                EnableParameter(POTENTIAL_STORE_OID, fromLayer);
                EnableParameter("Longitude", !fromLayer);
                EnableParameter("Latitude", !fromLayer);
                if (fromLayer)
                {
                    if (IsParameterEmpty(POTENTIAL_STORE_LAYER)) { ParameterEmpty(POTENTIAL_STORE_LAYER); badParameters = true; return; }
                    bool bad = false;
                    TestGeometryType(POTENTIAL_STORE_LAYER, pointsOnly ? new[] { esriGeometryType.esriGeometryPoint }
                        : new[] { esriGeometryType.esriGeometryPoint, esriGeometryType.esriGeometryPolygon }, ref bad);
                    if (bad) { badParameters = true; return; }
                    int oid = GetLongValue(POTENTIAL_STORE_OID);
                    if (oid == -1) return;
                    try { DecodeFeatureClass(POTENTIAL_STORE_LAYER).GetFeature(oid); }
                    catch (Exception) { BadDomainMember(POTENTIAL_STORE_OID); badParameters = true; }
                    return;
                }
                foreach (var c in new[] { new { Name = "Longitude", Max = 180.0 }, new { Name = "Latitude", Max = 90.0 } })
                {
                    if (IsParameterEmpty(c.Name)) { ParameterEmpty(c.Name); badParameters = true; continue; }
                    if (Math.Abs(GetDoubleValue(c.Name)) > c.Max) { BadDomainMember(c.Name); badParameters = true; }
                }
            }

            /// <summary>The Huff model's variables: entered (MANUALLY) or those of a calibrated model (USE_CALIBRATED_RESULT, its folder).</summary>
            public void CreateInputHPParametersSelectorWayParams(out IGPParameterEdit wayToDefine, out IGPParameterEdit pathToResult)
            {
                IGPCodedValueDomain way = new GPCodedValueDomainClass();
                way.AddStringCode("MANUALLY", "MANUALLY");
                way.AddStringCode("USE_CALIBRATED_RESULT", "USE_CALIBRATED_RESULT");
                wayToDefine = CreateInputStringParam(WAY_TO_DEFINE_PARAMS, RMW.GetStr("IDS_GP_P_WAY_TO_DEFINE_PARAMS", typeof(GPParametersSupport)), (IGPDomain)way, "MANUALLY");
                pathToResult = CreateInputParam(PATH_TO_CALIBRATED_RESULT, RMW.GetStr("IDS_GP_P_CALIBRATED_RESULT", typeof(GPParametersSupport)), new DEFolderTypeClass(), "");
                pathToResult.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
            }

            /// <summary>A calibrated model must be a folder holding one.</summary>
            public void TestHMParameteresSelectorWay(ref bool badParameters)
            {
                bool calibrated = GetStringValue(WAY_TO_DEFINE_PARAMS) == "USE_CALIBRATED_RESULT";
                EnableParameter(PATH_TO_CALIBRATED_RESULT, calibrated);
                if (!calibrated) return;
                var path = GetGPValueAsText(PATH_TO_CALIBRATED_RESULT);
                if (path.Length == 0) { ParameterEmpty(PATH_TO_CALIBRATED_RESULT); badParameters = true; return; }
                if (!File.Exists(Path.Combine(path, HuffModelParametersMetadata.MetadataFileName)))
                {
                    SetBadParameterText(PATH_TO_CALIBRATED_RESULT, 0, string.Format(RMW.GetStr("IDS_GP_FILE_NOT_FOUND", typeof(GPParametersSupport)),
                        Path.Combine(path, HuffModelParametersMetadata.MetadataFileName)));
                    badParameters = true;
                }
            }

            /// <summary>The way distances are measured: STRAIGHT_LINE_DISTANCE, or along streets (DRIVE_TIME, DRIVE_DISTANCE).</summary>
            public IGPParameterEdit CreateInputTravelTimeOptionsParam(string name, string displayName, bool optional)
            {
                IGPCodedValueDomain domain = new GPCodedValueDomainClass();
                domain.AddStringCode("STRAIGHT_LINE_DISTANCE", "STRAIGHT_LINE_DISTANCE");
                domain.AddStringCode("DRIVE_TIME", "DRIVE_TIME");
                domain.AddStringCode("DRIVE_DISTANCE", "DRIVE_DISTANCE");
                var p = CreateInputStringParam(name, displayName, (IGPDomain)domain, "STRAIGHT_LINE_DISTANCE");
                if (optional) p.ParameterType = esriGPParameterType.esriGPParameterTypeOptional;
                return p;
            }

            public esriDistanceCalcType GetTravelTimeType(string name)
            {
                switch (GetStringValue(name))
                {
                    case "DRIVE_TIME": return esriDistanceCalcType.esriTravelTime;
                    case "DRIVE_DISTANCE": return esriDistanceCalcType.esriNetwork;
                    default: return esriDistanceCalcType.esriStraightLine;
                }
            }

            /// <summary>Each attraction variable must be a numeric field of the stores.</summary>
            public void TestHMPredictorVariables(IDETable stores, bool updateValues, ref bool badParameters)
            {
                var p = Name2Parameter(ATTRACTION_VARIABLES);
                if (p == null || !p.Enabled || stores == null) return;
                var table = UnpackGPValue(ATTRACTION_VARIABLES) as IGPValueTable;
                for (int i = 0; table != null && i < table.RecordCount; i++)
                {
                    var name = table.GetValue(i, 0).GetAsText();
                    int idx = stores.Fields.FindField(name);
                    var numeric = new[] { esriFieldType.esriFieldTypeSmallInteger, esriFieldType.esriFieldTypeInteger, esriFieldType.esriFieldTypeSingle, esriFieldType.esriFieldTypeDouble };
                    if (idx < 0 || !numeric.Contains(stores.Fields.get_Field(idx).Type))
                    {
                        SetBadParameterText(ATTRACTION_VARIABLES, 0, string.Format(RMW.GetStr("IDS_GP_FIELD_NOT_FOUND", typeof(GPParametersSupport)), name));
                        badParameters = true;
                        return;
                    }
                }
            }

            /// <summary>Adds the parameter under the category.</summary>
            public void AddParameter(string category, IGPParameterEdit param)
            {
                param.Category = category;
                AddParameter(param);
            }

            public IGPParameterEdit CreateInputFieldParam(string name, string displayName, string dependsOn)
            {
                return CreateInputFieldParam(name, displayName, dependsOn, (IGPFieldDomain)null);
            }

            public IGPParameterEdit CreateInputFieldParamWithoutOID(string name, string displayName, string dependsOn)
            {
                return CreateInputFieldParamWithoutOID(name, displayName, dependsOn, null);
            }

            /// <summary>A field named by a value (one of a multiple value parameter) must be a field of the table, of the parameter's types.</summary>
            public void TestFieldGPValue(IGPValue value, string name, ref bool badParameters, IDETable table, bool tableHasError)
            {
                if (tableHasError || table == null || value == null || value.IsEmpty()) return;
                var text = value.GetAsText();
                int i = table.Fields.FindField(text);
                if (i < 0)
                {
                    SetBadParameterText(name, 0, string.Format(RMW.GetStr("IDS_GP_FIELD_NOT_FOUND", typeof(GPParametersSupport)), text));
                    badParameters = true;
                    return;
                }
                var p = Name2Parameter(name);
                var domain = p == null ? null : p.Domain as IGPFieldDomain ?? (IGPDomain)(p.Domain as IGPCompositeDomain);
                if (domain != null && domain.MemberOf((IGPValue)table.Fields.get_Field(i)).IsError())
                {
                    BadDomainMember(name);
                    badParameters = true;
                }
            }

            /// <summary>An empty report file takes the default; true when it had to.</summary>
            public bool TestReportFileNameParam(string name, string defaultValue)
            {
                return TestDirectoryParam(name, defaultValue, true);
            }

            public IFeatureClass DecodeFeatureClass(string name, out IGPFieldInfo fieldInfo)
            {
                fieldInfo = null;
                return DecodeFeatureClass(name);
            }
        }
    }
}
