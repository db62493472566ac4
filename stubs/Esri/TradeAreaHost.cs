// Stand-in for the desktop GIS host: the pieces the trade area tools use (envelope values, field
// domains with key words, display order of parameters, layer effects, table fields of a layer,
// renderer persistence and the names of the network, output and geoprocessor libraries).
using System;
using System.Globalization;
using System.Linq;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Geoprocessing
{
    public partial interface IGPParameter { int DisplayOrder { get; } }
    public partial interface IGPParameterEdit { int DisplayOrder { get; set; } }

    /// <summary>How a layer's fields map to its source (no mapping here).</summary>
    public partial interface IGPFieldInfo { }

    public partial interface IGPUtilities
    {
        IName CreateFeatureClassName(string catalogPath);
        IDataElement MakeDataElementFromNameObject(IName name);
    }

    public partial class GPUtilitiesClass
    {
        /// <summary>The name of the feature class at the path (in its folder or geodatabase).</summary>
        public IName CreateFeatureClassName(string catalogPath)
        {
            var path = catalogPath.Replace('\\', '/');
            var folder = System.IO.Path.GetDirectoryName(path);
            bool gdb = folder.EndsWith(".gdb", StringComparison.OrdinalIgnoreCase);
            return new FeatureClassNameClass
            {
                Name = gdb ? System.IO.Path.GetFileName(path) : System.IO.Path.GetFileNameWithoutExtension(path),
                WorkspaceName = new WorkspaceNameClass { PathName = folder },
            };
        }

        public IDataElement MakeDataElementFromNameObject(IName name)
        {
            var dsName = (IDatasetName)name;
            var folder = dsName.WorkspaceName.PathName;
            bool gdb = folder.TrimEnd('/', '\\').EndsWith(".gdb", StringComparison.OrdinalIgnoreCase);
            return new DEFeatureClassClass { CatalogPath = System.IO.Path.Combine(folder, gdb ? dsName.Name : dsName.Name + ".shp") };
        }
    }
}

namespace ESRI.ArcGIS.Geodatabase
{
    public partial interface IGPEnvelope
    {
        double XMin { get; set; }
        double YMin { get; set; }
        double XMax { get; set; }
        double YMax { get; set; }
    }

    /// <summary>An extent; as text "xmin ymin xmax ymax".</summary>
    public partial class GPEnvelopeClass : GPValueBase, IGPEnvelope
    {
        private bool m_empty = true;
        public double XMin { get; set; }
        public double YMin { get; set; }
        public double XMax { get; set; }
        public double YMax { get; set; }
        public override IGPDataType DataType { get { return new GPEnvelopeTypeClass(); } }
        public override bool IsEmpty() { return m_empty; }
        public override void Empty() { m_empty = true; }
        public override string GetAsText()
        {
            return m_empty ? "" : string.Join(" ", new[] { XMin, YMin, XMax, YMax }.Select(v => v.ToString("R", CultureInfo.InvariantCulture)));
        }
        public override IGPMessage SetAsText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) { Empty(); return GPMsg.Ok(); }
            var parts = text.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            double[] v = new double[4];
            if (parts.Length != 4 || Enumerable.Range(0, 4).Any(i => !double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])))
                return GPMsg.Error("Not an extent (xmin ymin xmax ymax): " + text);
            XMin = v[0]; YMin = v[1]; XMax = v[2]; YMax = v[3];
            m_empty = false;
            return GPMsg.Ok();
        }
    }

    public partial class GPEnvelopeTypeClass : GPDataTypeBase<GPEnvelopeClass> { public override string Name { get { return "GPEnvelope"; } } }


    public partial class Fields : FieldsClass { }
    public partial class Field : FieldClass { }
    /// <summary>The query filter's coclass name: <c>new QueryFilter()</c> makes a <see cref="QueryFilterClass"/>.</summary>
    [System.Runtime.InteropServices.ComImport, System.Runtime.InteropServices.Guid("2B1D8B8F-6C1A-4E0B-9C55-6E2A1A0B9F10"),
     System.Runtime.InteropServices.CoClass(typeof(QueryFilterClass))]
    public partial interface QueryFilter : IQueryFilter2, IQueryFilterDefinition { }
    public partial class QueryFilterClass : QueryFilter { }


    /// <summary>A network of streets (no network dataset is held by this host).</summary>
    public partial interface INetworkDataset { }

    public partial interface IPersistStream
    {
        void GetClassID(out Guid classID);
        void Save(IStream stream, int clearDirty);
        void Load(IStream stream);
    }
    public partial interface IXMLStream { void Reset(); }
    public partial class XMLStreamClass : IXMLStream, IStream { public void Reset() { } }
}

namespace ESRI.ArcGIS.Geometry
{
    public partial class Multipoint : MultipointClass { }
}

namespace ESRI.ArcGIS.Carto
{
    public partial interface ILayerEffects
    {
        short Transparency { get; set; }
    }

    public partial class FeatureLayerClass : ILayerEffects
    {
        public short Transparency { get; set; }
    }

}

namespace ESRI.ArcGIS.Display
{
    /// <summary>The symbols of the product's style files (none are installed here).</summary>
    public partial interface IStyleGallery { }
    public partial class StyleGalleryClass : IStyleGallery { }
}

namespace ESRI.ArcGIS.Geoprocessing
{
    public partial class GPDoubleType : GPDoubleTypeClass { }
    // GPFieldDomain: see Modeling.Host.cs (the coclass name, as an interface the class is made by).
}

namespace ESRI.ArcGIS.Geoprocessor
{
    /// <summary>Runs system tools by name (none are available in this host).</summary>
    public partial class Geoprocessor { }
}

namespace ESRI.ArcGIS.Carto
{
    public partial interface IDisplayTable
    {
        ISelectionSet DisplaySelectionSet { get; }
    }

    public partial class FeatureLayerClass
    {
        public ISelectionSet DisplaySelectionSet { get { return SelectionSet; } }
    }
}
