// Stand-in for the desktop GIS host's members the map series report calls: number formats, the TIFF and EMF
// exporters' settings, the active view's visible bounds and the map scale.
using System;

namespace ESRI.ArcGIS.esriSystem
{
    public interface INumericFormat
    {
        int RoundingValue { get; set; }
        bool ShowPlusSign { get; set; }
        bool UseSeparator { get; set; }
        bool ZeroPad { get; set; }
    }

    /// <summary>A number format: rounding to RoundingValue decimals, thousands separator, plus sign.</summary>
    public partial class NumericFormat : INumericFormat
    {
        public int RoundingValue { get; set; } = 6;
        public bool ShowPlusSign { get; set; }
        public bool UseSeparator { get; set; }
        public bool ZeroPad { get; set; }
        public string ValueToString(double value)
        {
            string s = value.ToString((UseSeparator ? "#,0." : "0.") + new string(ZeroPad ? '0' : '#', Math.Max(0, RoundingValue)), System.Globalization.CultureInfo.InvariantCulture).TrimEnd('.');
            return ShowPlusSign && value > 0 ? "+" + s : s;
        }
    }
}

namespace ESRI.ArcGIS.esriSystem
{
    public partial class StrArray : StrArrayClass { }
}

namespace ESRI.ArcGIS.Display
{
    public partial interface IDisplayTransformation
    {
        ESRI.ArcGIS.Geometry.IEnvelope VisibleBounds { get; set; }
    }
}

namespace ESRI.ArcGIS.Carto
{
    public partial interface IMap
    {
        double MapScale { get; set; }
    }

    /// <summary>The map's visible bounds are its extent; its scale is kept as set (the stand-in draws to fit the bounds).</summary>
    public partial class MapClass
    {
        public ESRI.ArcGIS.Geometry.IEnvelope VisibleBounds { get { return Extent; } set { Extent = value; } }
        public double MapScale { get; set; }
    }
}

namespace ESRI.ArcGIS.Output
{
    public enum esriTIFFCompression
    {
        esriTIFFCompressionNone = 0,
        esriTIFFCompressionPackBits = 1,
        esriTIFFCompressionDeflate = 2,
        esriTIFFCompressionJPEG = 3,
        esriTIFFCompressionLZW = 4,
    }

    public partial interface IExportTIFF
    {
        esriTIFFCompression CompressionType { get; set; }
    }

    public partial class ExportTIFFClass : IExportTIFF
    {
        public esriTIFFCompression CompressionType { get; set; } = esriTIFFCompression.esriTIFFCompressionDeflate;
    }

    /// <summary>The EMF exporter of the stand-in writes the picture as EMF through System.Drawing's encoder (PNG where it has none).</summary>
    public partial class ExportEMFClass : ExportClassBase { protected override System.Drawing.Imaging.ImageFormat Format { get { return System.Drawing.Imaging.ImageFormat.Emf; } } }

    public partial class ExportBMP : ExportBMPClass { }
    public partial class ExportEMF : ExportEMFClass { }
    public partial class ExportGIF : ExportGIFClass { }
    public partial class ExportJPEG : ExportJPEGClass { }
    public partial class ExportPNG : ExportPNGClass { }
    public partial class ExportTIFF : ExportTIFFClass { }
}

namespace ESRI.ArcGIS.esriSystem
{
    public partial interface INumberFormat
    {
        string ValueToString(double value);
    }

    public partial class NumericFormat : INumberFormat { }
}

namespace ESRI.ArcGIS.Geoprocessing
{
    public partial class GPValueTableType : GPValueTableTypeClass { }

    /// <summary>A value of any type: here a text value.</summary>
    public partial class GPVariant : GPStringClass { }

    public partial class GPValueTableClass
    {
        public void SetValue(int row, int column, ESRI.ArcGIS.Geodatabase.IGPValue value) { m_rows[row][column] = value; }
    }

    public partial interface IGPValueTable
    {
        void SetValue(int row, int column, ESRI.ArcGIS.Geodatabase.IGPValue value);
    }
}

namespace ESRI.ArcGIS.Geodatabase
{
    public partial class FieldType : FieldTypeClass { }

    public partial interface IScratchWorkspaceFactory2
    {
        IWorkspace CreateNewScratchWorkspace();
    }
}

namespace ESRI.ArcGIS.Geometry
{
    public partial interface IGeometryBag : IGeometry { }

    public partial class GeometryBagClass : IGeometryBag { }
}

namespace ESRI.ArcGIS.DataSourcesGDB
{
    /// <summary>A new scratch workspace: an in-memory workspace of its own.</summary>
    public partial class ScratchWorkspaceFactoryClass : ESRI.ArcGIS.Geodatabase.IScratchWorkspaceFactory2
    {
        public ESRI.ArcGIS.Geodatabase.IWorkspace CreateNewScratchWorkspace() { return OpenFromFile(ESRI.ArcGIS.Geodatabase.DataStore.InMemoryPrefix + "scratch" + Guid.NewGuid().ToString("N"), 0); }
    }
}
