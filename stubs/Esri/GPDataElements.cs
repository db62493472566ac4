// Stand-in for the desktop GIS host's geoprocessing data elements and layer values: each names data by its path.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Geodatabase
{
    public partial interface IDataElement
    {
        string CatalogPath { get; set; }
        string Name { get; set; }
        string BaseName { get; set; }
        string Extension { get; set; }
        string Type { get; }
        IArray Children { get; set; }
    }

    public partial interface IDEDataset : IDataElement
    {
        esriDatasetType DatasetType { get; }
    }

    public partial interface IDEGeoDataset : IDEDataset
    {
        IEnvelope Extent { get; set; }
        ISpatialReference SpatialReference { get; set; }
    }

    public partial interface IDETable : IDEDataset
    {
        IFields Fields { get; set; }
        string OIDFieldName { get; set; }
        bool HasOID { get; set; }
    }

    public partial interface IDEFeatureClass : IDETable, IDEGeoDataset
    {
        esriGeometryType ShapeType { get; set; }
        string ShapeFieldName { get; set; }
        esriFeatureType FeatureType { get; set; }
    }

    /// <summary>Data named by its catalog path; its text is that path.</summary>
    public abstract partial class DataElementBase : GPValueBase, IDataElement
    {
        private string m_path = "";
        public string CatalogPath
        {
            get { return m_path; }
            set
            {
                m_path = value ?? "";
                Name = Path.GetFileName(m_path.Replace('\\', '/'));
                BaseName = Path.GetFileNameWithoutExtension(Name);
                Extension = Path.GetExtension(Name).TrimStart('.');
            }
        }
        public string Name { get; set; }
        public string BaseName { get; set; }
        public string Extension { get; set; }
        public abstract string Type { get; }
        public IArray Children { get; set; }
        public override bool IsEmpty() { return string.IsNullOrEmpty(m_path); }
        public override void Empty() { CatalogPath = ""; }
        public override string GetAsText() { return m_path; }
        public override IGPMessage SetAsText(string text) { CatalogPath = text; return new GPMessageClass(); }
    }

    public partial class DETableClass : DataElementBase, IDETable
    {
        public override string Type { get { return "Table"; } }
        public override IGPDataType DataType { get { return new DETableTypeClass(); } }
        public esriDatasetType DatasetType { get { return esriDatasetType.esriDTTable; } }
        private IFields m_fields;
        /// <summary>The fields set, else those of the table on disk (none when it cannot be opened).</summary>
        public IFields Fields
        {
            get
            {
                if (m_fields == null && !string.IsNullOrEmpty(CatalogPath))
                    try { m_fields = new ESRI.ArcGIS.Geoprocessing.GPUtilitiesClass().DecodeTable(this).Fields; } catch { }
                return m_fields;
            }
            set { m_fields = value; }
        }
        public string OIDFieldName { get; set; }
        public bool HasOID { get; set; }
    }

    public partial class DEFeatureClassClass : DETableClass, IDEFeatureClass
    {
        public override string Type { get { return "FeatureClass"; } }
        public override IGPDataType DataType { get { return new DEFeatureClassTypeClass(); } }
        public new esriDatasetType DatasetType { get { return esriDatasetType.esriDTFeatureClass; } }
        public IEnvelope Extent { get; set; }
        public ISpatialReference SpatialReference { get; set; }
        public esriGeometryType ShapeType { get; set; }
        public string ShapeFieldName { get; set; }
        public esriFeatureType FeatureType { get; set; } = esriFeatureType.esriFTSimple;
    }

    public partial class DETableTypeClass : GPDataTypeBase<DETableClass> { public override string Name { get { return "DETable"; } } }
    public partial class DEFeatureClassTypeClass : GPDataTypeBase<DEFeatureClassClass> { public override string Name { get { return "DEFeatureClass"; } } }

    public partial class DEShapeFileClass : DEFeatureClassClass { }
    public partial class DEShapeFileTypeClass : GPDataTypeBase<DEShapeFileClass> { public override string Name { get { return "DEShapefile"; } } }


    public partial interface IGPPoint { double X { get; set; } double Y { get; set; } void SetCoords(double x, double y); }
    public partial class GPPointClass : GPValueBase, IGPPoint
    {
        public double X { get; set; }
        public double Y { get; set; }
        public void SetCoords(double x, double y) { X = x; Y = y; }
        public override IGPDataType DataType { get { return null; } }
        public override bool IsEmpty() { return false; }
        public override void Empty() { }
        public override string GetAsText() { return X.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + Y.ToString(System.Globalization.CultureInfo.InvariantCulture); }
        /// <summary>
        /// Text that is not two space-separated numbers throws here, while the host's SetAsText
        /// reports such a problem in the message it returns.
        /// </summary>
        public override IGPMessage SetAsText(string text)
        {
            var p = text.Split(' ');
            SetCoords(double.Parse(p[0], System.Globalization.CultureInfo.InvariantCulture), double.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture));
            return new GPMessageClass();
        }
    }

    public partial interface IGPPolygon
    {
        int PointCount { get; }
        IGPPoint GetPoint(int index);
        void AddPoint(IGPPoint point);
        void Empty();
    }

    /// <summary>A polygon as a list of vertices; as text "x y;x y;...".</summary>
    public partial class GPPolygonClass : GPValueBase, IGPPolygon
    {
        private List<IGPPoint> m_points = new List<IGPPoint>();
        public int PointCount { get { return m_points.Count; } }
        public IGPPoint GetPoint(int index) { return m_points[index]; }
        public void AddPoint(IGPPoint point) { m_points.Add(point); }
        public override IGPDataType DataType { get { return null; } }
        public override bool IsEmpty() { return m_points.Count == 0; }
        public override void Empty() { m_points.Clear(); }
        public override string GetAsText() { return string.Join(";", m_points.Select(p => ((GPPointClass)p).GetAsText())); }
        public override IGPMessage SetAsText(string text)
        {
            m_points = text.Split(';').Where(s => s.Trim().Length > 0).Select(s => { var p = new GPPointClass(); p.SetAsText(s.Trim()); return (IGPPoint)p; }).ToList();
            return new GPMessageClass();
        }
        public override IClone Clone() { var c = (GPPolygonClass)base.Clone(); c.m_points = new List<IGPPoint>(m_points); return c; }
    }
}

namespace ESRI.ArcGIS.Geoprocessing
{
    public partial class GPTableViewClass : DETableClass
    {
        public override IGPDataType DataType { get { return new GPTableViewTypeClass(); } }
        public string WhereClause { get; set; }
    }
    public partial class GPTableViewTypeClass : GPDataTypeBase<GPTableViewClass> { public override string Name { get { return "GPTableView"; } } }
}

namespace ESRI.ArcGIS.DataSourcesFile
{
    public partial class DEFolderClass : DataElementBase
    {
        public override string Type { get { return "Folder"; } }
        public override IGPDataType DataType { get { return new DEFolderTypeClass(); } }
    }

    public partial class DEFileClass : DataElementBase
    {
        public override string Type { get { return "File"; } }
        public override IGPDataType DataType { get { return new DEFileTypeClass(); } }
    }

    public partial class DEFolderTypeClass : GPDataTypeBase<DEFolderClass> { public override string Name { get { return "DEFolder"; } } }
    public partial class DEFileTypeClass : GPDataTypeBase<DEFileClass> { public override string Name { get { return "DEFile"; } } }
    public partial class DELayerClass : DEFileClass { }
    public partial class DELayerTypeClass : GPDataTypeBase<DELayerClass> { public override string Name { get { return "DELayer"; } } }
}

namespace ESRI.ArcGIS.DataSourcesFile
{
    public partial interface IGPLayer
    {
        IDataElement DataElement { get; set; }
        string WhereClause { get; set; }
    }
}

namespace ESRI.ArcGIS.Carto
{
    using ESRI.ArcGIS.DataSourcesFile;

    public partial interface IGPFeatureLayer : IGPLayer { }

    /// <summary>A feature layer as a tool value: a feature class path or a .lyr file, or a layer object made in code.</summary>
    public partial class GPFeatureLayerClass : DataElementBase, IGPFeatureLayer
    {
        public ILayer Layer { get; set; }
        public override string Type { get { return "Layer"; } }
        public override IGPDataType DataType { get { return new GPFeatureLayerTypeClass(); } }
        public IDataElement DataElement { get { return new DEFeatureClassClass { CatalogPath = CatalogPath }; } set { CatalogPath = value == null ? "" : value.CatalogPath; } }
        public string WhereClause { get; set; }
        public override bool IsEmpty() { return Layer == null && base.IsEmpty(); }
    }

    public partial class GPFeatureLayerTypeClass : GPDataTypeBase<GPFeatureLayerClass> { public override string Name { get { return "GPFeatureLayer"; } } }

    public partial class GPLayerClass : GPFeatureLayerClass { }
    public partial class GPLayerTypeClass : GPDataTypeBase<GPLayerClass> { public override string Name { get { return "GPLayer"; } } }
}
