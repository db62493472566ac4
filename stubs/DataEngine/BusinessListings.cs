// Stand-in for the product's business listings engine: the listings are a point feature class named by a
// metadata file (busmetadata.xml) in the business data folder; a search filters them by name and location.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace BABusinessObjectsLib
{
    /// <summary>The geography level a location field of the listings holds: state, city or ZIP code.</summary>
    public enum esriBAABLLocationType
    {
        esriBAAblLocationGeography = 0,
        esriBAAblLocationABL = 1,
        esriBAAblLocationHousehold = 2,
    }

    public enum bablTypeOfLocation
    {
        babltolCurrentMapExtent = 0,
        babltolCurrentAnalysisExtent = 1,
        babltolLayer = 2,
        babltolSpecificLocations = 3,
        babltolWholeCountry = 4,
    }

    public partial interface IABLMainDataFieldInfo
    {
        string Name { get; }
        string Alias { get; }
    }

    /// <summary>A location field and its table of descriptions: the state, city and ZIP code of each place.</summary>
    public partial interface IABLMainDataLocationFieldInfo : IABLMainDataFieldInfo
    {
        esriBAABLLocationType LocationType { get; }
        ITable DescriptionsTable { get; }
        string StateField { get; }
        string CityField { get; }
        string ZipField { get; }
    }

    public partial interface IABLMainDatasetInfo
    {
        void Load(string metadataFilePath);
        IList<IABLMainDataFieldInfo> FieldInfos { get; }
    }

    /// <summary>
    /// The metadata file of the business data folder:
    /// &lt;busmetadata businesses="listings.shp" companyName="CONAME"&gt;
    ///   &lt;field name="" alias="" [location="Geography|ABL|Household" table="" state="" city="" zip=""]/&gt;...
    /// &lt;/busmetadata&gt;; the listings and the tables of descriptions are beside it.
    /// </summary>
    public partial class ABLMainDatasetInfoClass : IABLMainDatasetInfo
    {
        private class FieldInfo : IABLMainDataFieldInfo
        {
            public string Name { get; set; }
            public string Alias { get; set; }
        }

        private class LocationFieldInfo : FieldInfo, IABLMainDataLocationFieldInfo
        {
            public esriBAABLLocationType LocationType { get; set; }
            public string TablePath { get; set; }
            public ITable DescriptionsTable { get { return TablePath == null ? null : DataStore.OpenPath(TablePath); } }
            public string StateField { get; set; }
            public string CityField { get; set; }
            public string ZipField { get; set; }
        }

        public IList<IABLMainDataFieldInfo> FieldInfos { get; private set; } = new List<IABLMainDataFieldInfo>();
        public string BusinessesPath { get; private set; }
        public string CompanyNameField { get; private set; }

        public void Load(string metadataFilePath)
        {
            if (string.IsNullOrEmpty(metadataFilePath) || !File.Exists(metadataFilePath))
                throw new COMException("The business data metadata file is not found: " + metadataFilePath);
            var folder = Path.GetDirectoryName(Path.GetFullPath(metadataFilePath));
            var root = XDocument.Load(metadataFilePath).Root;
            BusinessesPath = Path.Combine(folder, (string)root.Attribute("businesses") ?? "");
            CompanyNameField = (string)root.Attribute("companyName");
            FieldInfos = root.Elements("field").Select(e =>
            {
                var location = (string)e.Attribute("location");
                if (location == null)
                    return (IABLMainDataFieldInfo)new FieldInfo { Name = (string)e.Attribute("name"), Alias = (string)e.Attribute("alias") };
                var table = (string)e.Attribute("table");
                return new LocationFieldInfo
                {
                    Name = (string)e.Attribute("name"),
                    Alias = (string)e.Attribute("alias"),
                    LocationType = (esriBAABLLocationType)Enum.Parse(typeof(esriBAABLLocationType), "esriBAAblLocation" + location, true),
                    TablePath = table == null ? null : Path.Combine(folder, table),
                    StateField = (string)e.Attribute("state"),
                    CityField = (string)e.Attribute("city"),
                    ZipField = (string)e.Attribute("zip"),
                };
            }).ToList();
        }

        /// <summary>The listings' field that holds places of the level, or null.</summary>
        internal string LocationField(esriBAABLLocationType type)
        {
            return FieldInfos.OfType<IABLMainDataLocationFieldInfo>().Where(f => f.LocationType == type).Select(f => f.Name).FirstOrDefault();
        }
    }

    /// <summary>A place chosen by its names, the most specific first: "ZIP, City, ST", "City, ST" or "ST".</summary>
    public partial interface IABLSpecificLocationItem
    {
        void Init(string location, bool stateLevelExist, bool cityLevelExist, bool zipLevelExist);
        string Value { get; }
        string LongTitle { get; }
    }

    public partial interface ABLSpecificLocationItem : IABLSpecificLocationItem { }

    public partial class ABLSpecificLocationItemClass : ABLSpecificLocationItem
    {
        public string Value { get; private set; }
        public string LongTitle { get; private set; }
        internal bool[] LevelExists { get; private set; }
        internal string[] Parts { get; private set; }

        public void Init(string location, bool stateLevelExist, bool cityLevelExist, bool zipLevelExist)
        {
            Value = LongTitle = location;
            Parts = location.Split(',').Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
            LevelExists = new[] { stateLevelExist, cityLevelExist, zipLevelExist };
        }

        /// <summary>Each name of the place is the state, city or ZIP code (of a level that exists) of the business.</summary>
        internal bool Holds(string[] stateCityZip)
        {
            return Parts.Length > 0 && Parts.All(p => Enumerable.Range(0, 3).Any(level =>
                LevelExists[level] && string.Equals(stateCityZip[level], p, StringComparison.OrdinalIgnoreCase)));
        }
    }

    public partial interface IABLSetOfSpecificLocationItems
    {
        int Count { get; }
        ABLSpecificLocationItem GetAt(int index);
        void Add(ABLSpecificLocationItem item);
    }

    public partial interface ABLSetOfSpecificLocationItems : IABLSetOfSpecificLocationItems { }

    public partial class ABLSetOfSpecificLocationItemsClass : ABLSetOfSpecificLocationItems
    {
        private readonly List<ABLSpecificLocationItem> m_items = new List<ABLSpecificLocationItem>();
        public int Count { get { return m_items.Count; } }
        public ABLSpecificLocationItem GetAt(int index) { return m_items[index]; }
        public void Add(ABLSpecificLocationItem item) { m_items.Add(item); }
    }

    /// <summary>Where to search: the map or analysis extent, the area of a layer's polygons, chosen places, or everywhere.</summary>
    public partial interface IABLLocationFilter
    {
        bablTypeOfLocation Type { get; set; }
        void SetPolygonalLayerName(string layerName, bool selectedOnly);
        string GetPolygonalLayerName(out bool selectedOnly);
        IGeometry GeometryOfPolygonalFeatures { get; set; }
        ABLSetOfSpecificLocationItems SpecificLocations { get; set; }
    }

    public partial interface ABLLocationFilter : IABLLocationFilter { }

    public partial class ABLLocationFilterClass : ABLLocationFilter
    {
        private string m_layerName;
        private bool m_selectedOnly;
        public bablTypeOfLocation Type { get; set; }
        public void SetPolygonalLayerName(string layerName, bool selectedOnly) { m_layerName = layerName; m_selectedOnly = selectedOnly; }
        public string GetPolygonalLayerName(out bool selectedOnly) { selectedOnly = m_selectedOnly; return m_layerName; }
        public IGeometry GeometryOfPolygonalFeatures { get; set; }
        public ABLSetOfSpecificLocationItems SpecificLocations { get; set; }
    }

    public partial interface IABLEngine
    {
        void Init(string metadataFilePath);
        IFeatureClass BusinessesFeatureClass { get; }
        IGeometry CurrentAnalysisExtent { get; set; }
        IGeometry CurrentMapExtent { get; set; }
        ABLSearchResults Search(string searchString, bool exactMatch, bool companyNameOnly, ABLLocationFilter location, int featuresLimit, bool countIt);
    }

    /// <summary>Searches the listings named by the metadata file.</summary>
    public partial class ABLEngine : IABLEngine
    {
        private ABLMainDatasetInfoClass m_info;

        public IFeatureClass BusinessesFeatureClass { get; private set; }
        public IGeometry CurrentAnalysisExtent { get; set; }
        public IGeometry CurrentMapExtent { get; set; }

        public void Init(string metadataFilePath)
        {
            m_info = new ABLMainDatasetInfoClass();
            m_info.Load(metadataFilePath);
            BusinessesFeatureClass = DataStore.OpenPath(m_info.BusinessesPath);
            if (BusinessesFeatureClass == null || BusinessesFeatureClass.ShapeType != esriGeometryType.esriGeometryPoint)
                throw new COMException("The business listings are not a point feature class: " + m_info.BusinessesPath);
        }

        /// <summary>
        /// The listings whose company name (or any text field) holds the search string (or equals it, for an
        /// exact match; no string matches all), in the location, up to the limit (none when not positive).
        /// </summary>
        public ABLSearchResults Search(string searchString, bool exactMatch, bool companyNameOnly, ABLLocationFilter location, int featuresLimit, bool countIt)
        {
            var fc = BusinessesFeatureClass;
            IQueryFilter filter = new QueryFilterClass();
            switch (location.Type)
            {
                case bablTypeOfLocation.babltolCurrentMapExtent: filter = Within(CurrentMapExtent, "map extent"); break;
                case bablTypeOfLocation.babltolCurrentAnalysisExtent: filter = Within(CurrentAnalysisExtent, "analysis extent"); break;
                case bablTypeOfLocation.babltolLayer: filter = Within(location.GeometryOfPolygonalFeatures, "area of the polygonal features"); break;
            }

            var textFields = Enumerable.Range(0, fc.Fields.FieldCount)
                .Where(i => fc.Fields.get_Field(i).Type == esriFieldType.esriFieldTypeString &&
                    (!companyNameOnly || string.Equals(fc.Fields.get_Field(i).Name, m_info.CompanyNameField, StringComparison.OrdinalIgnoreCase)))
                .ToArray();
            var levels = new[] { esriBAABLLocationType.esriBAAblLocationGeography, esriBAABLLocationType.esriBAAblLocationABL, esriBAABLLocationType.esriBAAblLocationHousehold }
                .Select(t => m_info.LocationField(t)).Select(n => n == null ? -1 : fc.FindField(n)).ToArray();
            var places = location.Type != bablTypeOfLocation.babltolSpecificLocations || location.SpecificLocations == null ? null
                : Enumerable.Range(0, location.SpecificLocations.Count).Select(i => (ABLSpecificLocationItemClass)location.SpecificLocations.GetAt(i)).ToList();
            var search = (searchString ?? "").Trim();

            var results = new ABLSearchResults { Source = fc };
            var cursor = fc.Search(filter, false);
            for (var f = cursor.NextFeature(); f != null; f = cursor.NextFeature())
            {
                if (search.Length > 0 && !textFields.Any(i => Matches(Text(f, i), search, exactMatch))) continue;
                if (places != null)
                {
                    var stateCityZip = levels.Select(i => i < 0 ? null : Text(f, i)).ToArray();
                    if (!places.Any(p => p.Holds(stateCityZip))) continue;
                }
                results.Features.Add(f);
                if (featuresLimit > 0 && results.Features.Count >= featuresLimit) break;
            }
            return results;
        }

        private static ISpatialFilter Within(IGeometry area, string what)
        {
            if (area == null || area.IsEmpty)
                throw new COMException("The " + what + " to search in is not known.");
            return new SpatialFilterClass { Geometry = area, SpatialRel = esriSpatialRelEnum.esriSpatialRelIntersects };
        }

        private static string Text(IFeature f, int index)
        {
            var v = f.get_Value(index);
            return v == null || v is DBNull ? "" : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture).Trim();
        }

        private static bool Matches(string value, string search, bool exactMatch)
        {
            return exactMatch ? string.Equals(value, search, StringComparison.OrdinalIgnoreCase)
                : value.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    public partial interface IABLSearchResults
    {
        int Count { get; }
        void CreateFeatureLayer(IFeatureClassName featureClassName, string layerName, object symbol, object fieldsToCopy, int startIndex, int endIndex, object progressor, ITrackCancel trackCancel, out string unmatchedCompanyNamesSummary);
    }

    /// <summary>The businesses found; written as a point feature class with the listings' fields.</summary>
    public partial class ABLSearchResults : IABLSearchResults
    {
        internal IFeatureClass Source { get; set; }
        internal List<IFeature> Features { get; } = new List<IFeature>();
        public int Count { get { return Features.Count; } }

        /// <summary>Writes the businesses from startIndex to endIndex (-1: the last) into the named feature class.</summary>
        public void CreateFeatureLayer(IFeatureClassName featureClassName, string layerName, object symbol, object fieldsToCopy, int startIndex, int endIndex, object progressor, ITrackCancel trackCancel, out string unmatchedCompanyNamesSummary)
        {
            unmatchedCompanyNamesSummary = "";
            var name = (IDatasetName)featureClassName;
            var ws = (IFeatureWorkspace)name.WorkspaceName.Open();
            if (((IWorkspace2)ws).get_NameExists(esriDatasetType.esriDTFeatureClass, name.Name))
                ((IDataset)ws.OpenFeatureClass(name.Name)).Delete();
            var fields = (IFields)((IClone)Source.Fields).Clone();
            var output = ws.CreateFeatureClass(name.Name, fields, null, null, esriFeatureType.esriFTSimple, Source.ShapeFieldName, "");
            int last = endIndex < 0 ? Features.Count - 1 : Math.Min(endIndex, Features.Count - 1);
            for (int i = Math.Max(0, startIndex); i <= last; i++)
            {
                var source = Features[i];
                var copy = output.CreateFeature();
                copy.Shape = source.ShapeCopy;
                for (int f = 0; f < fields.FieldCount; f++)
                {
                    var field = fields.get_Field(f);
                    if (field.Type == esriFieldType.esriFieldTypeOID || field.Type == esriFieldType.esriFieldTypeGeometry) continue;
                    int from = source.Fields.FindField(field.Name);
                    int to = copy.Fields.FindField(field.Name);
                    if (from >= 0 && to >= 0) copy.set_Value(to, source.get_Value(from));
                }
                copy.Store();
            }
        }
    }
}
