/*
 * Builds a grid of square cells over an extent and writes it as a new feature class with one
 * feature per cell. Start chooses the cell layout. Decimal-degree units go to DegreeCells and any
 * other unit goes to GroundCells. Both hand an NTS polygon of the area to Lay, which walks rows
 * from the top and columns from the left and turns each kept square back into a polygon in the
 * output spatial reference. Summaries computes every cell's values in one pass before the insert
 * loop runs, so the value arrays line up with the cell list by index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BACommonInterfacesLib;
using BDSLib;
using dalraRa.Common;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using Nts = NetTopologySuite.Geometries;

namespace BABusinessObjectsLib
{
    /// <summary>
    /// A grid of square cells of the given size (on the ground, or in degrees for degree units) over
    /// the extent, rows counted from the top and columns from the left. Each cell gets its number,
    /// row and column, its column letters and map reference (such as "B3"), and the selected
    /// summaries of the variables in it: from the business data layer to aggregate, or from the
    /// external calculation method.
    /// </summary>
    public partial class GridClass : IBABusinessObject, IGridParameters, IOutputParameters, IDemoCalcSettings, IDemoCalcSettingsGE
    {
        public IEnvelope Extent { get; set; }
        public double GridCellSize { get; set; }
        public int DistanceUnit { get; set; }
        public string SymbolizationFieldName { get; set; }
        public string[] SelectedSummarizations { get; set; }
        public IFeatureClass AggregateFC { get; set; }
        public IDSDataset CurrentDataset { get; set; }
        public IDataQuery DataQuery { get; set; }
        public IPropertySet DemoCalcSettings { get; set; }
        public IBADemoCalcMethodGE ExternalDemoCalcMethod { get; set; }
        public IWorkspace AnalysisWS { get; set; }
        public string AnalysisFCName { get; set; }
        public IFeatureLayer AnalysisFL { get; private set; }

        public void Start(ITrackCancel trackCancel)
        {
            // A zero size would make Lay's row and column counts infinite and a negative size
            // would make them negative, so both are refused with the same user error Lay raises
            // for too many cells.
            if (GridCellSize <= 0) throw new BAGPUserInfoException(80156);
            var sr = SRUtilities.CreateDefaultSR(CurrentDataset);
            // This works on a clone, so assigning a spatial reference below leaves the caller's
            // Extent untouched. An extent with no spatial reference is taken to be in the
            // dataset's default one.
            var extent = (IGeometry)((IClone)Extent).Clone();
            if (extent.SpatialReference == null) extent.SpatialReference = sr;
            var cells = DistanceUnit == (int)esriUnits.esriDecimalDegrees ? DegreeCells(extent, sr) : GroundCells(extent, sr);
            // A null selection counts as none: no value fields are added and Summaries returns at
            // once.
            var names = SelectedSummarizations ?? new string[0];

            IFieldsEdit fields = new FieldsClass();
            DBUtilities.AddGeometryField(fields, sr, esriGeometryType.esriGeometryPolygon);
            fields.AddField(TAFieldsGenerator.Field("AREA_ID", esriFieldType.esriFieldTypeInteger, 0));
            fields.AddField(TAFieldsGenerator.Field("ROW_ID", esriFieldType.esriFieldTypeInteger, 0));
            fields.AddField(TAFieldsGenerator.Field("COLUMN_ID", esriFieldType.esriFieldTypeInteger, 0));
            fields.AddField(TAFieldsGenerator.Field("A_COLUMNID", esriFieldType.esriFieldTypeString, (int)BDSSystemNamesLimits.MAX_FIELD_NAME_LENGTH));
            fields.AddField(TAFieldsGenerator.Field("A_AREA_ID", esriFieldType.esriFieldTypeString, 20));
            foreach (var n in names) fields.AddField(TAFieldsGenerator.Field(n, esriFieldType.esriFieldTypeDouble, 0));
            fields.AddField(TAFieldsGenerator.Field("TA_DESC", esriFieldType.esriFieldTypeString, 255));
            // Any earlier output of the same name is deleted first, so the create below does not
            // collide with it.
            DBUtilities.DeleteDataset(AnalysisWS, AnalysisFCName);
            IFields fixedFields;
            var fc = DBUtilities.CreateFeatureClass((IFeatureWorkspace)AnalysisWS, AnalysisFCName, fields, out fixedFields);
            // Creating the class can hand back altered field names in fixedFields. This lambda
            // finds a requested name's position in the request, takes the field at that position
            // in fixedFields and looks that field's name up in the new class. It relies on
            // fixedFields keeping the request's order.
            Func<string, int> index = name => fc.FindField(fixedFields.get_Field(fields.FindField(name)).Name);

            // There is one array per cell, in the order of cells and of names, so values[k][i]
            // belongs to cell k and summary names[i].
            var values = Summaries(cells.Select(c => c.Shape).ToArray(), names);
            ProgressorUtilities.SetRange(trackCancel, 0, cells.Count, 1);
            // The buffered insert cursor reuses the one buffer for every feature. Rows may stay in
            // memory until the Flush after the loop, which writes them all before the layer is
            // made.
            var cursor = fc.Insert(true);
            var buffer = fc.CreateFeatureBuffer();
            for (int k = 0; k < cells.Count; k++)
            {
                ProgressorUtilities.TrackCancel(trackCancel);
                var c = cells[k];
                string column = ColumnLetters(c.Column);
                buffer.Shape = c.Shape;
                // AREA_ID numbers the kept cells 1, 2, 3 and so on with no gaps. ROW_ID and
                // COLUMN_ID keep the cell's place in the full grid, so they can skip squares that
                // Lay dropped.
                buffer.set_Value(index("AREA_ID"), k + 1);
                buffer.set_Value(index("ROW_ID"), c.Row);
                buffer.set_Value(index("COLUMN_ID"), c.Column);
                buffer.set_Value(index("A_COLUMNID"), column);
                // This is a map reference such as "C2" for column 3, row 2; the invariant culture
                // keeps the digits plain.
                buffer.set_Value(index("A_AREA_ID"), column + c.Row.ToString(CultureInfo.InvariantCulture));
                for (int i = 0; i < names.Length; i++) buffer.set_Value(index(names[i]), values[k][i]);
                buffer.set_Value(index("TA_DESC"), "Grid cell " + column + c.Row.ToString(CultureInfo.InvariantCulture));
                cursor.InsertFeature(buffer);
                ProgressorUtilities.DoStep(trackCancel);
            }
            cursor.Flush();
            AnalysisFL = new FeatureLayerClass { FeatureClass = fc, Name = AnalysisFCName };
        }

        /// <summary>
        /// One kept square: its 1-based row from the top, its 1-based column from the left, and its
        /// polygon already in the output spatial reference.
        /// </summary>
        private sealed class Cell
        {
            public int Row, Column;
            public IGeometry Shape;
        }

        /// <summary>Cells of the size on the ground: laid out in a projection centred on the extent.</summary>
        private List<Cell> GroundCells(IGeometry extent, ISpatialReference sr)
        {
            // The cell size is turned into metres; for example, 1 mile becomes about 1609.34.
            double size = new UnitConverterClass().ConvertUnits(GridCellSize, (esriUnits)DistanceUnit, esriUnits.esriMeters);
            // The extent's polygon is taken into the frame's local coordinates and the squares are
            // cut there. Each kept square then goes back into sr through PolygonFromLocal.
            var frame = LocalFrame.Around(new[] { extent });
            var area = frame.ToLocal(GeomUtilities.BuildPolygon(extent.Envelope));
            return Lay(area, size, g => frame.PolygonFromLocal(g, sr));
        }

        private List<Cell> DegreeCells(IGeometry extent, ISpatialReference sr)
        {
            // The extent is cloned before projecting, so the caller's geometry keeps its
            // reference. Once the envelope is in sr it is measured in sr's own units, so
            // GridCellSize is used as it stands.
            var e = (IGeometry)((IClone)extent).Clone();
            e.Project(sr);
            var area = ((GeometryBase)GeomUtilities.BuildPolygon(e.Envelope)).ToNts();
            return Lay(area, GridCellSize, g => GeometryBase.FromNts(g, sr, esriGeometryType.esriGeometryPolygon));
        }

        private static List<Cell> Lay(Nts.Geometry area, double size, Func<Nts.Geometry, IGeometry> back)
        {
            var env = area.EnvelopeInternal;
            // The counts round up, so the last row and column cover the edge and overhang it when
            // the size does not divide the span: a height of 10 with size 3 gives 3.33, so 4 rows.
            // The 1e-9 stops an exact multiple, such as 10 over 2.5, from becoming 4.0000000001
            // and adding a fifth row.
            int rows = (int)Math.Ceiling(env.Height / size - 1e-9), columns = (int)Math.Ceiling(env.Width / size - 1e-9);
            // The product is taken in double, so a huge count cannot overflow int before the
            // million-cell limit is checked.
            if ((double)rows * columns > 1000000) throw new BAGPUserInfoException(80156);
            var cells = new List<Cell>();
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < columns; c++)
                {
                    // Row r's square runs from MaxY - (r+1)·size up to MaxY - r·size, so row 1
                    // touches the top edge; columns start at MinX.
                    double x = env.MinX + c * size, y = env.MaxY - (r + 1) * size;
                    var square = LocalFrame.Factory.ToGeometry(new Nts.Envelope(x, x + size, y, y + size));
                    // Squares that do not touch the area are dropped, which leaves gaps in the row
                    // and column numbers when the area does not fill its envelope.
                    if (square.Intersects(area)) cells.Add(new Cell { Row = r + 1, Column = c + 1, Shape = back(square) });
                }
            return cells;
        }

        /// <summary>The values of the summaries in each cell.</summary>
        private double[][] Summaries(IGeometry[] cells, string[] names)
        {
            // Every cell starts at zeros and keeps them when there are no names or no data source.
            var result = cells.Select(c => new double[names.Length]).ToArray();
            if (names.Length == 0) return result;
            if (ExternalDemoCalcMethod != null)
            {
                // All cells go to the external method in one call and are read back by index, so
                // summaries[k] belongs to cells[k]. A missing value counts as 0.
                var summaries = ExternalDemoCalcMethod.CalculateGeoms(cells, false, false);
                for (int k = 0; k < cells.Length; k++)
                    for (int i = 0; i < names.Length; i++)
                        result[k][i] = Convert.ToDouble(summaries[k].get_Value(names[i]) ?? 0, CultureInfo.InvariantCulture);
                return result;
            }
            // With neither an external method nor an aggregate layer, the zeros stand.
            if (AggregateFC == null) return result;
            var reader = Utilities.GetBDSReader(AggregateFC);
            // Each selected name is looked up among the layer's summarizations and its sum is
            // requested. This keeps the order of names, which is the order the insert loop reads
            // the values back in.
            var sums = names.Select(n => reader.Summarizations.GetSum(reader.Summarizations.FindSummarization(n))).ToList();
            for (int k = 0; k < cells.Length; k++) result[k] = BDSData.Summarize(AggregateFC, cells[k], sums);
            return result;
        }

        /// <summary>A, B, ..., Z, AA, AB, ... for columns 1, 2, ...</summary>
        private static string ColumnLetters(int column)
        {
            string s = "";
            // This is bijective base 26: subtracting 1 before each step makes 26 give Z instead of
            // carrying. For 28, 27 % 26 gives B and 27 / 26 leaves 1, which gives A, so the result
            // is "AB". For 26 the result is just "Z", and zero or below gives an empty string.
            for (int n = column; n > 0; n = (n - 1) / 26) s = (char)('A' + (n - 1) % 26) + s;
            return s;
        }
    }
}
