/*
 * Helpers for writing Excel workbooks with the Open XML SDK: border widths per side, a Close
 * extension, column-letter cell references and a stylesheet builder. The builder works in two
 * phases. While cells are written, GetStyleIdx turns each cell's style parameters into a
 * cell-format index, with equal parameter sets sharing one index through a string key. Afterwards
 * ApplyStyles replaces the stylesheet's contents with a default format plus one cell format per
 * collected style, in collection order, so the handed-out indexes match. It must run after every
 * index is handed out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;

namespace dalraRa.ReportingCore
{
    /// <summary>The widths of the four sides of a cell's border (0: no line).</summary>
    public partial struct Thick
    {
        public Thick(double uniform) : this() { Left = Top = Right = Bottom = uniform; }

        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }

        /// <summary>Each side drawn in either.</summary>
        public static Thick Union(Thick a, Thick b)
        {
            // Takes the larger width on each side, so a side with no line (0) in one and width 1
            // in the other ends up 1.
            return new Thick { Left = Math.Max(a.Left, b.Left), Top = Math.Max(a.Top, b.Top), Right = Math.Max(a.Right, b.Right), Bottom = Math.Max(a.Bottom, b.Bottom) };
        }
    }

    public static partial class SpreadsheetDocumentExtensions
    {
        /// <summary>Saves and closes the document (the form of the package's earlier versions).</summary>
        public static void Close(this DocumentFormat.OpenXml.Packaging.SpreadsheetDocument document)
        {
            document.Dispose();
        }
    }

    /// <summary>Cell references of a worksheet.</summary>
    public static partial class VirtualExcelSheet
    {
        /// <summary>The reference of the cell at a column and row, both from 1: (3, 2) gives "C2", (28, 1) "AB1".</summary>
        public static string GetExcelCellReferenceByIndexes(int colIdx, int rowIdx)
        {
            string col = "";
            // Bijective base 26 with no zero digit: for 28, (28-1)%26 = 1 gives 'B', then c =
            // 27/26 = 1 gives 'A', so "AB". A column of 0 or less gives no letters.
            for (int c = colIdx; c > 0; c = (c - 1) / 26)
                col = (char)('A' + (c - 1) % 26) + col;
            return col + rowIdx.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Collects the styles the cells of a workbook ask for and writes them to its stylesheet: one cell
    /// format for each distinct set of parameters, with its font, fill, border and number format.
    /// </summary>
    public partial class ExcelStyleSheetHelper
    {
        public partial class ExcelStyleParameters
        {
            public string FontName { get; set; }
            public float FontSize { get; set; }
            public System.Drawing.Color TextColor { get; set; }
            public System.Drawing.Color FillColor { get; set; }
            public bool IsBold { get; set; }
            public bool IsItalic { get; set; }
            public bool IsUnderlined { get; set; }
            public System.Windows.TextAlignment HAlign { get; set; }
            public System.Windows.VerticalAlignment VAlign { get; set; }
            public Thick Border { get; set; }
            public BorderStyleValues BorderStyle { get; set; }
            public string NumberFormat { get; set; }

            internal string Key
            {
                get
                {
                    // Every parameter goes into the key, with the font size in invariant culture
                    // and colors as ARGB integers, so two parameter objects with equal values get
                    // the same key and so one shared format.
                    return string.Join("|", FontName, FontSize.ToString(CultureInfo.InvariantCulture), TextColor.ToArgb(), FillColor.ToArgb(), IsBold, IsItalic, IsUnderlined,
                        HAlign, VAlign, Border.Left, Border.Top, Border.Right, Border.Bottom, BorderStyle, NumberFormat);
                }
            }
        }

        private readonly Stylesheet m_stylesheet;
        private readonly List<ExcelStyleParameters> m_styles = new List<ExcelStyleParameters>();
        private readonly Dictionary<string, uint> m_styleIndexes = new Dictionary<string, uint>();

        public ExcelStyleSheetHelper(Stylesheet stylesheet)
        {
            m_stylesheet = stylesheet;
        }

        /// <summary>The index of the cell format of these parameters (0 is the workbook's default format).</summary>
        public uint GetStyleIdx(ExcelStyleParameters parameters)
        {
            uint idx;
            if (!m_styleIndexes.TryGetValue(parameters.Key, out idx))
            {
                m_styles.Add(parameters);
                // The first style gets 1, not 0, because ApplyStyles writes the default cell
                // format first; the style at position i of m_styles becomes cell format i + 1.
                idx = (uint)m_styles.Count;
                m_styleIndexes.Add(parameters.Key, idx);
            }
            return idx;
        }

        public void SetCellStyle(Cell cell, uint styleIdx)
        {
            cell.StyleIndex = styleIdx;
        }

        /// <summary>Writes the collected styles to the stylesheet.</summary>
        public void ApplyStyles()
        {
            var numberFormats = new NumberingFormats();
            var fonts = new Fonts(new Font(new FontSize { Val = 11 }, new FontName { Val = "Calibri" }));
            // The two fills at ids 0 and 1 are the ones spreadsheet applications expect there, so
            // the fills of the collected styles start at id 2.
            var fills = new Fills(new Fill(new PatternFill { PatternType = PatternValues.None }), new Fill(new PatternFill { PatternType = PatternValues.Gray125 }));
            var borders = new Borders(new Border(new LeftBorder(), new RightBorder(), new TopBorder(), new BottomBorder(), new DiagonalBorder()));
            var cellFormats = new CellFormats(new CellFormat { NumberFormatId = 0, FontId = 0, FillId = 0, BorderId = 0 });
            var formatIds = new Dictionary<string, uint>();
            foreach (var s in m_styles)
            {
                // Each style gets its own font, fill and border even when they equal another's, so
                // the ids of this style's parts are always the last elements appended.
                var font = new Font();
                if (s.IsBold) font.Append(new Bold());
                if (s.IsItalic) font.Append(new Italic());
                if (s.IsUnderlined) font.Append(new Underline());
                font.Append(new FontSize { Val = s.FontSize });
                font.Append(new Color { Rgb = Hex(s.TextColor) });
                font.Append(new FontName { Val = s.FontName });
                fonts.Append(font);

                // A fully transparent fill color (alpha 0) writes no fill rather than a solid one.
                var pattern = s.FillColor.A == 0
                    ? new PatternFill { PatternType = PatternValues.None }
                    : new PatternFill(new ForegroundColor { Rgb = Hex(s.FillColor) }) { PatternType = PatternValues.Solid };
                fills.Append(new Fill(pattern));

                borders.Append(new Border(
                    Side(new LeftBorder(), s.Border.Left, s.BorderStyle), Side(new RightBorder(), s.Border.Right, s.BorderStyle),
                    Side(new TopBorder(), s.Border.Top, s.BorderStyle), Side(new BottomBorder(), s.Border.Bottom, s.BorderStyle), new DiagonalBorder()));

                uint numberFormatId = 0;
                // Number format codes are shared between styles: the first distinct code gets id
                // 164, the next 165. An empty code keeps id 0 with ApplyNumberFormat false.
                if (!string.IsNullOrEmpty(s.NumberFormat) && !formatIds.TryGetValue(s.NumberFormat, out numberFormatId))
                {
                    numberFormatId = (uint)(164 + formatIds.Count); // the first id of custom formats
                    formatIds.Add(s.NumberFormat, numberFormatId);
                    numberFormats.Append(new NumberingFormat { NumberFormatId = numberFormatId, FormatCode = s.NumberFormat });
                }

                var alignment = new Alignment
                {
                    Horizontal = s.HAlign == System.Windows.TextAlignment.Right ? HorizontalAlignmentValues.Right
                        : s.HAlign == System.Windows.TextAlignment.Center ? HorizontalAlignmentValues.Center : HorizontalAlignmentValues.Left,
                    Vertical = s.VAlign == System.Windows.VerticalAlignment.Top ? VerticalAlignmentValues.Top
                        : s.VAlign == System.Windows.VerticalAlignment.Center ? VerticalAlignmentValues.Center : VerticalAlignmentValues.Bottom,
                };
                // The count minus one is the index of the font just appended for this style.
                uint n = (uint)fonts.ChildElements.Count - 1;
                cellFormats.Append(new CellFormat(alignment)
                {
                    NumberFormatId = numberFormatId, FontId = n, FillId = (uint)fills.ChildElements.Count - 1, BorderId = (uint)borders.ChildElements.Count - 1,
                    ApplyNumberFormat = numberFormatId != 0, ApplyFont = true, ApplyFill = true, ApplyBorder = true, ApplyAlignment = true,
                });
            }
            // Whatever the stylesheet held is discarded. The parts are then appended in the order
            // SpreadsheetML requires (number formats, fonts, fills, borders, cell style formats,
            // cell formats), with number formats left out when none are used.
            m_stylesheet.RemoveAllChildren();
            if (numberFormats.ChildElements.Count > 0)
            {
                numberFormats.Count = (uint)numberFormats.ChildElements.Count;
                m_stylesheet.Append(numberFormats);
            }
            fonts.Count = (uint)fonts.ChildElements.Count;
            fills.Count = (uint)fills.ChildElements.Count;
            borders.Count = (uint)borders.ChildElements.Count;
            cellFormats.Count = (uint)cellFormats.ChildElements.Count;
            m_stylesheet.Append(fonts, fills, borders, new CellStyleFormats(new CellFormat()) { Count = 1 }, cellFormats);
            m_stylesheet.Save();
        }

        private static T Side<T>(T side, double width, BorderStyleValues style) where T : BorderPropertiesType
        {
            // Only whether the width is above zero matters: a positive side gets the style's
            // shared BorderStyle, and zero or a negative width leaves the side without a line.
            if (width > 0)
            {
                side.Style = style;
                side.Append(new Color { Indexed = 64 });
            }
            return side;
        }

        private static HexBinaryValue Hex(System.Drawing.Color c)
        {
            // Writes the color as ARGB hex digits, e.g. opaque red gives "FFFF0000".
            return HexBinaryValue.FromString(string.Format("{0:X2}{1:X2}{2:X2}{3:X2}", c.A, c.R, c.G, c.B));
        }
    }
}
