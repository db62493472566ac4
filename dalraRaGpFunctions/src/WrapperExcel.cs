/*
 * Writes report data, pulled row by row from a WrapperDataSupport, into a one-sheet .xlsx workbook
 * using the Open XML SDK. Create must run first: it stores the path, makes the folder, builds
 * locale-based number formats, turns on rounding, has the support object generate its output table
 * and resets the relationship counter and the row and border maps. Save then builds the workbook,
 * style and shared-string parts and computes per-group cell borders. It writes each row's cells
 * with a style, number format and measured width, adds a frozen pane and column widths, and has
 * the style helper apply the collected styles before closing the document.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using dalraRa.ReportingCore;
using dalraRa.ReportingCoreBase;
using ESRI.ArcGIS.esriSystem;
using BABusinessObjectsLib;
using BAStdStringLib;

namespace dalraRa.GpFunctions
{
	class WrapperExcel : IWrapper, IDisposable
	{
		/// <summary>
		/// Used as the fixed height of every row that GetExcelRow creates.
		/// </summary>
		private const int c_rowDefaultHeight = 15; // excel default
		/// <summary>
		/// Gives relationship ids rId0, rId1 and so on, one per call to CreateNewRelationshipID.
		/// </summary>
		private const string c_relationshipIdFormat = "rId{0}";

		/// <summary>
		/// Both formats are built in Create: the first for whole numbers, the second for values
		/// with a fractional part.
		/// </summary>
		private string m_iNumberFormat;
		private string m_fNumberFormat;

		private WrapperDataSupport m_support;
		private string m_fileName;
		private ExcelStyleSheetHelper m_styleHelper;
		private int m_curRelationshipID;
		/// <summary>
		/// Caches rows by their 1-based sheet index, so GetExcelRow appends each row to SheetData
		/// only once.
		/// </summary>
		private Dictionary<uint, Row> m_rowIndexToRow;
		/// <summary>
		/// Maps a cell reference to the border sides that CalculateBorders gathered for it; Save
		/// reads it when styling each cell.
		/// </summary>
		private Dictionary<string, Thick> m_cell2Border;

		public WrapperDataSupport Support
		{
			get { return m_support; }
			set { m_support = value; }
		}

		public void Create(string fileName, string title, ITrackCancel trackCancel)
		{
			m_fileName = fileName;

			// create folder if it is absent
			var folderPath = fileName.Substring(0, fileName.Length - Path.GetFileName(fileName).Length);
			if(!Directory.Exists(folderPath))
			{
				Directory.CreateDirectory(folderPath);
			}

			// get number format for the current locale
			var numberFormatInfo = CultureInfo.CurrentCulture.NumberFormat;
			// With group separator "," and 2 decimal digits this gives "#,##0" and "#,##0.##".
			// After the negative sections are added they become "#,##0;[Red]-#,##0" and
			// "#,##0.##;[Red]-#,##0.##". With 0 decimal digits, m_fNumberFormat is still null at
			// this point and ends up as ";[Red]-".
			m_iNumberFormat = "#" + numberFormatInfo.NumberGroupSeparator + "##0";
			if(numberFormatInfo.NumberDecimalDigits != 0)
			{
				m_fNumberFormat = m_iNumberFormat + numberFormatInfo.NumberDecimalSeparator;
				for(int i = 0; i < numberFormatInfo.NumberDecimalDigits; i++)
				{
					m_fNumberFormat += "#";
				}
			}
			// The section after ";" formats negative values in red with a leading minus.
			m_iNumberFormat += ";[Red]-" + m_iNumberFormat;
			m_fNumberFormat += ";[Red]-" + m_fNumberFormat;

			// set data rounding
			m_support.IsRounding = true;

			// generate output table
			m_support.GenerateOutputTable();

			// Restarting at zero gives Save's parts the ids rId0, rId1 and rId2 in the order they
			// are added.
			m_curRelationshipID = 0;

			m_rowIndexToRow = new Dictionary<uint, Row>();
			m_cell2Border = new Dictionary<string, Thick>();
		}

		/// <summary>
		/// The helper collects styles into this empty stylesheet while Save styles cells. It must
		/// be created before Save's cell loop, which uses m_styleHelper.
		/// </summary>
		private void GenerateWorkbookStylesPartContent(WorkbookStylesPart workbookStylesPart1)
		{
			Stylesheet stylesheet = new Stylesheet();

			m_styleHelper = new ExcelStyleSheetHelper(stylesheet);

			workbookStylesPart1.Stylesheet = stylesheet;
		}

		/// <summary>
		/// Post-increment returns the current counter and then advances it, so the first call gives
		/// "rId0".
		/// </summary>
		private string CreateNewRelationshipID()
		{
			return string.Format(c_relationshipIdFormat, m_curRelationshipID++);
		}

		/// <summary>
		/// Builds the workbook root with fixed view and calculation settings and returns the empty
		/// Sheets element, so the caller can add the sheet entry.
		/// </summary>
		private Sheets GenerateWorkbookPartContent(WorkbookPart workbookPart)
		{
			Workbook workbook = new Workbook();
			workbook.AddNamespaceDeclaration("r", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
			FileVersion fileVersion = new FileVersion()
									  { ApplicationName = "xl", LastEdited = "4", LowestEdited = "4", BuildVersion = "4506" };
			WorkbookProperties workbookProperties = new WorkbookProperties() { DefaultThemeVersion = (UInt32Value)124226U };

			BookViews bookViews = new BookViews();
			WorkbookView workbookView = new WorkbookView()
			{
				XWindow = 0,
				YWindow = 90,
				WindowWidth = (UInt32Value)28755U,
				WindowHeight = (UInt32Value)12585U
			};
			bookViews.Append(workbookView);

			Sheets sheets = new Sheets();
			CalculationProperties calculationProperties = new CalculationProperties() { CalculationId = (UInt32Value)125725U };

			workbook.Append(fileVersion);
			workbook.Append(workbookProperties);
			workbook.Append(bookViews);
			workbook.Append(sheets);
			workbook.Append(calculationProperties);

			workbookPart.Workbook = workbook;

			return sheets;
		}

		/// <summary>
		/// Merges the new side into any sides the cell already has through Thick.Union, so a corner
		/// cell keeps both its top and left lines.
		/// </summary>
		private void SetBorder(int colIdx, int rowIdx, Thick thick)
		{
			var cellReference = VirtualExcelSheet.GetExcelCellReferenceByIndexes(colIdx, rowIdx);
			m_cell2Border[cellReference] = Thick.Union(GetBorder(cellReference), thick);
		}

		/// <summary>
		/// Outlines a rectangle. The first and last rows get top and bottom sides on every column,
		/// and the first and last columns get left and right sides on every row. A one-row range
		/// puts both top and bottom on the same cells.
		/// </summary>
		private void AddBorder(int fromColIdx, int fromRowIdx, int toColIdx, int toRowIdx)
		{
			for(int colIdx = fromColIdx; colIdx <= toColIdx; colIdx++)
			{
				SetBorder(colIdx, fromRowIdx, new Thick { Top = 1 });
				SetBorder(colIdx, toRowIdx, new Thick { Bottom = 1 });
			}
			for(int rowIdx = fromRowIdx; rowIdx <= toRowIdx; rowIdx++)
			{
				SetBorder(fromColIdx, rowIdx, new Thick { Left = 1 });
				SetBorder(toColIdx, rowIdx, new Thick { Right = 1 });
			}
		}

		/// <summary>
		/// Each time a visible field starts a new layer ID, or on the extra final pass, the
		/// previous group from boundMinIdx to visibleIdx-1 is outlined. Example: three non-waste
		/// fields with IDs A, A, B outline index 1, then 2..3, then 4 on the final pass. Index 1 is
		/// the header line.
		/// </summary>
		private void CalculateBorders()
		{
			var lstLayerId = -1;

			var boundMinIdx = 1; // first row
			var visibleIdx = 1;

			bool[] isWaste = m_support.IsWaste;
			var boundMaxIdx = (m_support.IsColumnsOrientation) ? m_support.GetCoulmnCount() : m_support.GetRowCount();

			// The loop runs one step past the last field (fieldIdx == isWaste.Length) to close the
			// final group.
			for(int fieldIdx = 1; fieldIdx <= isWaste.Length; fieldIdx++)
			{
				// skip waste fields
				if(fieldIdx < isWaste.Length && isWaste[fieldIdx])
				{
					continue;
				}

				visibleIdx++;

				// for fictional feature we after fields, consider last loop
				if(fieldIdx < isWaste.Length)
				{
					var fieldInfo = m_support.GetFieldInfo(fieldIdx);
					// Fields using only source layers start no group unless they are the first
					// visible field.
					if(fieldInfo.UsedLayer == esriBAUsedLayers.esriUseOnlySourceLayers && visibleIdx != 2)
					{
						continue;							
					}

					var curLayerId = fieldInfo.ID;
					if(lstLayerId == curLayerId)
					{
						continue;
					}
					lstLayerId = curLayerId;
				}

				// With IsColumnsOrientation the groups run down rows across all columns; otherwise
				// they run across columns over all rows.
				var boundMinRowIdx = (m_support.IsColumnsOrientation) ? boundMinIdx : 1;
				var boundMinColIdx = (m_support.IsColumnsOrientation) ? 1 : boundMinIdx;

				var boundMaxRowIdx = (m_support.IsColumnsOrientation) ? visibleIdx - 1 : boundMaxIdx;
				var boundMaxColIdx = (m_support.IsColumnsOrientation) ? boundMaxIdx : visibleIdx - 1;

				boundMinIdx = visibleIdx;

				AddBorder(boundMinColIdx, boundMinRowIdx, boundMaxColIdx, boundMaxRowIdx);
			}

			// Finally outlines the header, which is the first column in column orientation and the
			// first row otherwise.
			AddBorder(1, 1, m_support.IsColumnsOrientation ? 1 : m_support.GetCoulmnCount(), m_support.IsColumnsOrientation ? m_support.GetRowCount() : 1);
		}

		private Thick GetBorder(string cellReference)
		{
			Thick border;
			if(!m_cell2Border.TryGetValue(cellReference, out border))
			{
				return new Thick(0);
			}
			return border;
		}

		private Row GetExcelRow(SheetData sheetData, uint rowIdx)
		{
			Row dstRow = null;
			if(!m_rowIndexToRow.TryGetValue(rowIdx, out dstRow))
			{
				// CustomHeight keeps every row at exactly c_rowDefaultHeight.
				dstRow = new Row()
						 {
							 RowIndex = rowIdx,
							 Height = c_rowDefaultHeight,
							 CustomHeight = true // exactly the same height
						 };

				sheetData.Append(dstRow);
				m_rowIndexToRow.Add(rowIdx, dstRow);
			}

			return dstRow;
		}

		/// <summary>
		/// Parts are added in the order styles, shared strings, then worksheet, so they take ids
		/// rId0, rId1 and rId2. CalculateBorders must run before the cell loop because GetBorder
		/// reads its map.
		/// </summary>
		public void Save()
		{
			var dstDoc = SpreadsheetDocument.Create(m_fileName, SpreadsheetDocumentType.Workbook, true);

			var workbookPart1 = dstDoc.AddWorkbookPart();

			var workbookStylesPart1 = workbookPart1.AddNewPart<WorkbookStylesPart>(CreateNewRelationshipID());
			GenerateWorkbookStylesPartContent(workbookStylesPart1);

			var sharedStringTablePart1 = workbookPart1.AddNewPart<SharedStringTablePart>(CreateNewRelationshipID());
			sharedStringTablePart1.SharedStringTable = new SharedStringTable();

			var sheets = GenerateWorkbookPartContent(workbookPart1);

			var worksheetRelationshipId = CreateNewRelationshipID();
			var worksheetPart1 = workbookPart1.AddNewPart<WorksheetPart>(worksheetRelationshipId);

			Sheet sheet = new Sheet()
						  {
							  Name = "Sheet1",
							  SheetId = (UInt32Value)1U,
							  Id = worksheetRelationshipId
						  };
			sheets.Append(sheet);

			SheetData sheetData1 = new SheetData();

			CalculateBorders();

			// rowIdx counts the cell's column position within the current row, and curRowIdx is
			// the sheet row.
			var rowIdx = 1;
			var curRowIdx = 1U;
			const string fontName = "Calibri";
			const float fontSize = 11;

			double[] columns = null;

			object[] row;
			// A null row from the support object ends the data.
			while((row = m_support.GetNextRow()) != null)
			{
				rowIdx = 1;

				var dstRow = GetExcelRow(sheetData1, curRowIdx);

				foreach(var data in row)
				{
					// The reference helper takes the column first and the row second, as at the
					// other call sites.
					var cellReference = VirtualExcelSheet.GetExcelCellReferenceByIndexes(rowIdx, (int)curRowIdx);
					var dstCell = new Cell { CellReference = cellReference };

					dstRow.Append(dstCell);

					var styleParam = new ExcelStyleSheetHelper.ExcelStyleParameters()
										{
											FontName = fontName,
											FontSize = fontSize,
											TextColor = System.Drawing.Color.Black,
											FillColor = System.Drawing.Color.Transparent,
											IsItalic = false,
											IsUnderlined = false,
											HAlign = rowIdx == 1 ? System.Windows.TextAlignment.Left : System.Windows.TextAlignment.Right,
											VAlign = System.Windows.VerticalAlignment.Bottom,
											Border = GetBorder(cellReference),
											BorderStyle = BorderStyleValues.Thin,
											IsBold = false,
											NumberFormat = ""
										};

					// Invariant culture keeps the stored value text independent of the current
					// locale.
					var val = Convert.ToString(data, CultureInfo.InvariantCulture);
					var cellValue = new CellValue(val);
					dstCell.Append(cellValue);

					// Only doubles become Number cells. Any other type, integers included, is
					// written as a String-typed cell.
					if(data is double)
					{
						dstCell.DataType = CellValues.Number;

						var v = (double)data;
						// For example, 12.0 gets the whole-number format and 12.5 gets the
						// fractional one.
						if(v == Math.Round(v))
						{
							styleParam.NumberFormat = m_iNumberFormat;
						}
						else
						{
							styleParam.NumberFormat = m_fNumberFormat;
						}
					}
					else
					{
						dstCell.DataType = CellValues.String;
					}

					// select bold for the first column and the first row
					if(rowIdx == 1 || curRowIdx == 1)
					{
						styleParam.IsBold = true;
					}

					// curIdx is the position along the field axis: the column in column
					// orientation, otherwise the row. Position 1 is the header, so BenchIndex 0
					// highlights position 2 in bold on yellow.
					var curIdx = (int)(m_support.IsColumnsOrientation ? rowIdx : (int)curRowIdx);
					if(m_support.BenchIndex >= 0 && m_support.BenchIndex == curIdx - 2)
					{
						styleParam.IsBold = true;
						styleParam.FillColor = System.Drawing.Color.Yellow;
					}
					// The helper returns a style index for these parameters, and that index is set
					// on the cell.
					m_styleHelper.SetCellStyle(dstCell, m_styleHelper.GetStyleIdx(styleParam));

					// Widths are sized on the first row's cell count.
					if(columns == null)
					{
						columns = new double[row.Length];
					}
					// Keeps the widest measured value seen so far for each column.
					var col = columns[rowIdx - 1];
					var width = GetWidthInSymbols(fontName, fontSize, val);
					if(col < width)
					{
						columns[rowIdx - 1] = width;
					}

					rowIdx++;
				}

				curRowIdx++;
			}

			// save formats to excel file
			Worksheet worksheet1 = new Worksheet();
			worksheet1.AddNamespaceDeclaration("r", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");

			// add freezing
			SheetViews sheetViews = new SheetViews();
			{
				SheetView sheetView = new SheetView() { TabSelected = true, WorkbookViewId = (UInt32Value)0U };

				{
					uint freezeRow, freezeCol;

					// The header row and first column are always frozen. When BenchIndex is 0, the
					// bench line at position 2 is frozen too: column 2 in column orientation, row
					// 2 otherwise.
					if(m_support.IsColumnsOrientation)
					{
						if(m_support.BenchIndex == 0)
						{
							freezeRow = 2;
							freezeCol = 3;
						}
						else
						{
							freezeRow = 2;
							freezeCol = 2;
						}
					}
					else
					{
						if(m_support.BenchIndex == 0)
						{
							freezeRow = 3;
							freezeCol = 2;
						}
						else
						{
							freezeRow = 2;
							freezeCol = 2;
						}
					}

					string topLeftCell = VirtualExcelSheet.GetExcelCellReferenceByIndexes((int)freezeCol, (int)freezeRow);

					// The split counts are the rows and columns above and left of the first
					// scrolling cell. For example, freezeRow 3 and freezeCol 2 freeze 2 rows and 1
					// column.
					Pane pane = new Pane()
								{
									VerticalSplit = (double)(freezeRow - 1),
									HorizontalSplit = (double)(freezeCol - 1),
									TopLeftCell = topLeftCell,
									ActivePane = PaneValues.BottomRight,
									State = PaneStateValues.Frozen
								};

					sheetView.Append(pane);
				}
				sheetViews.Append(sheetView);
			}

			SheetFormatProperties sheetFormatProperties = new SheetFormatProperties() { DefaultRowHeight = 15D };

			Columns columns1 = new Columns();
			for(int i = 0; i < columns.Length; i++)
			{
				uint curIdx = (uint)(i + 1);
				var column = new Column()
							 {
								 Min = curIdx,
								 Max = curIdx,
								 Width = columns[i],
								 CustomWidth = true
							 };
				columns1.Append(column);
			}

			// Children are appended in the order the worksheet schema requires: sheetViews,
			// sheetFormatPr, cols, then sheetData.
			worksheet1.Append(sheetViews);
			worksheet1.Append(sheetFormatProperties);
			worksheet1.Append(columns1);
			worksheet1.Append(sheetData1);

			worksheetPart1.Worksheet = worksheet1;

			// Must come after every GetStyleIdx call, so all collected styles reach the stylesheet
			// before the package is closed.
			m_styleHelper.ApplyStyles();

			dstDoc.Close();
		}

		/// <summary>
		/// Converts the text's measured pixel width to Excel character units. For example, 70 px
		/// gives (70/7*256-18)/256 ≈ 9.93, and adding 0.2 and rounding gives 10.13.
		/// </summary>
		private double GetWidthInSymbols(string font, float fontSize, string text)
		{
			var drawFont = new System.Drawing.Font(font, fontSize);
			var size = TextRenderer.MeasureText(text, drawFont);
			var symbols = (size.Width / 7d * 256 - 18) / 256;
			// that one is excel specific, but was hardcoded before
			// so we just leave it here, nobody knows what would we get with other numbers
			return (double)Math.Round((decimal)symbols + 0.2m, 2);
		}

		/// <summary>
		/// Only suppresses finalization; no resources are released here.
		/// </summary>
		public void Dispose()
		{
			System.GC.SuppressFinalize(this);
		}
		/// <summary>
		/// The finalizer just calls Dispose.
		/// </summary>
		~WrapperExcel()
		{
			Dispose();
		}
	}

}
