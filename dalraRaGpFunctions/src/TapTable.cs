/*
 * Gathers segment rows into a table, merging rows for the same segment and keeping running totals
 * of base count, target count and volume. The per-row figures are derived lazily: Summarize marks
 * the table stale, and every read calls Calculate first, which hands the totals to each row. Rows
 * can be filtered into core and developing sets or looked up by code, and they are written into
 * report tables either in insertion order or sorted by a named field or by segment code. The code
 * sort follows the dataset's cluster sort type, through CompareTapestrySegmentValues and
 * ParseNumPlusAlpha. Sorted output is split across several tables through buffered insert cursors.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

using ESRI.ArcGIS.Geodatabase;
using dalraRa.Common;
using static dalraRa.Common.ReportTemplateMetadata;
using ESRI.ArcGIS.Carto;
using System.Windows.Forms;
using ESRI.ArcGIS.Geometry;
using dalraRa.Common.Prefs;
using dalraRa.Common.CDtask;
using System.Linq;
using dalraRa.Native.Common;
using ESRI.ArcGIS.Geoprocessing;
using dalraRa.ReportingRuntime;

namespace dalraRa.GpFunctions
{
	[ComVisible(false)]
	public class TapTable
	{
		/// <summary>
		/// Maps a segment key to its position in m_rows. The two must stay in step, which is why
		/// new rows go only through Add.
		/// </summary>
		private Hashtable   m_rowsHash = new Hashtable();
		private TapSegmentCollection   m_rows = new TapSegmentCollection();

		/// <summary>
		/// Totals cover every summarized row, including rows merged into an existing segment.
		/// </summary>
		private long        m_baseTotal;
		private long        m_targetTotal;
		private double      m_volumeTotal;

		/// <summary>
		/// Set to false by each Summarize and to true by Calculate.
		/// </summary>
		private bool        m_isCalculated;
		
		// for internal usage only
		public TapTable()
		{

		}

		// for internal usage only
		public TapTable( TapSegmentCollection tapSegments )
		{
			foreach ( TapSegment tapSegment in tapSegments )
			{
				// Each input segment is cloned first, so the caller's segment objects are not the
				// ones stored.
				TapSegment tempTapSegment = (TapSegment) tapSegment.Clone();
				this.Summarize( tempTapSegment );
			}
		}

		public void Summarize( TapSegment row )
		{
			// Lookup uses TapSegment's own hashing and equality. A match is replaced by the sum of
			// the two rows; otherwise a copy is appended. For example, a segment summarized with
			// base 100 and target 10 and again with base 50 and target 5 adds 150 and 15 to the
			// totals.
			if ( this.m_rowsHash.Contains( row ) )
			{
				int rowIndex = (int) this.m_rowsHash[ row ];

				this.m_rows[ rowIndex ] = row + this.m_rows[ rowIndex ];
			}
			else
				this.Add( new TapSegment( row ) );

			this.m_baseTotal   += row.BaseNumber;
			this.m_targetTotal += row.TargetNumber;
			this.m_volumeTotal += row.TargetVolume;

			this.m_isCalculated = false;
		}

		public void Calculate()
		{
			if ( this.m_isCalculated )
				return;
			
			// Every row receives the same totals, so any percentages and indexes derived from them
			// are relative to the whole table.
			foreach ( TapSegment row in this.m_rows )
				row.Calculate( this.TargetTotal, this.BaseTotal, this.VolumeTotal );

			this.m_isCalculated = true;
		}

		public TapSegmentCollection GetCoreSegments( double minPercents, double minIndex )
		{
			if ( !this.IsCalculated )
				this.Calculate();

			TapSegmentCollection retValue = new TapSegmentCollection();
			
			foreach ( TapSegment row in this.m_rows )
			{
				// Core rows need a target percent of at least minPercents and an index strictly
				// above minIndex; developing rows use index at or below it. With minPercents 2 and
				// minIndex 100, a row at 3% with index 120 is core, one at 3% with index 100 is
				// developing, and one at 1.5% is neither.
				if ( row.TargetPercent >= minPercents && row.Index > minIndex )
					retValue.Add( (TapSegment) row.Clone() );
			}

			return retValue;
		}

		public TapSegmentCollection GetDevSegments( double minPercents, double minIndex )
		{
			if ( !this.IsCalculated )
				this.Calculate();

			TapSegmentCollection retValue = new TapSegmentCollection();
			
			foreach ( TapSegment row in this.m_rows )
			{
				if ( row.TargetPercent >= minPercents && row.Index <= minIndex )
					retValue.Add( (TapSegment) row.Clone() );
			}

			return retValue;
		}

		public TapSegmentCollection GetSegments()
		{
			if ( !this.IsCalculated )
				this.Calculate();

			TapSegmentCollection retValue = new TapSegmentCollection();
			
			// Clones are returned, so callers cannot change the stored rows.
			foreach ( TapSegment row in this.m_rows )
			{
				retValue.Add( (TapSegment) row.Clone() );
			}

			return retValue;
		}
		public TapSegmentCollection GetSegmentsByIDs(string[] clusterNames)
		{
			if (!this.IsCalculated)
				this.Calculate();

			TapSegmentCollection retValue = new TapSegmentCollection();

			foreach (TapSegment row in this.m_rows)
			{
				// A row is added once per matching name, so a name repeated in clusterNames yields
				// duplicate clones; output follows stored row order, not the order of the names.
				foreach (string clusterName in clusterNames)
				{
					if (row.ClusterID == clusterName)
					{
						retValue.Add((TapSegment)row.Clone());
					}
				}
			}

			return retValue;
		}
		public TapSegment this[int index]
		{
			get
			{
				// Unlike the Get methods, this returns the stored row itself and does not trigger
				// Calculate.
				return (TapSegment) this.m_rows[ index ];
			}
		}

		public long TargetTotal
		{
			get
			{
				return this.m_targetTotal;
			}
		}

		public long BaseTotal
		{
			get
			{
				return this.m_baseTotal;
			}
		}

		public double VolumeTotal
		{
			get
			{
				return this.m_volumeTotal;
			}
		}

		public int Count
		{
			get
			{
				return this.m_rows.Count;
			}
		}

		public bool IsCalculated
		{
			get
			{
				return this.m_isCalculated;
			}
		}

		// fill in report table
		public static void FillReportTable( Common.ReportTemplateMetadata.ReportTableInfo table,
			TapTable tapestryTable, string group, ref int id )
		{
			if ( !tapestryTable.IsCalculated )
				tapestryTable.Calculate();

			// Rows are written in insertion order, unsorted.
			FillReportTable( table, tapestryTable.m_rows,  group, ref id );
		}
		public static void FillReportTable( Common.ReportTemplateMetadata.ReportTableInfo table,
			TapSegmentCollection tapestryTable, string group, ref int id )
		{
			ITable pTableReport  = table.ITable;
			
			for ( int index = 0; index < tapestryTable.Count; index++ )
			{
				TapSegment pTapSegment = tapestryTable[ index ];

				IRowBuffer row          = pTableReport.CreateRowBuffer();
				// id is advanced for each row and passed back by ref, so consecutive calls keep
				// numbering where the last one stopped.
				SSUtilities.SetValue( row, table.GetFieldByProgName( "ID" ).FieldIndex,           id ++ );
				SSUtilities.SetValue( row, table.GetFieldByProgName( "Group" ).FieldIndex,        group );
				SSUtilities.SetValue( row, table.GetFieldByProgName( "Description" ).FieldIndex,  pTapSegment.Description );
				SSUtilities.SetValue( row, table.GetFieldByProgName( "Target" ).FieldIndex,       pTapSegment.TargetNumber );
				SSUtilities.SetValue( row, table.GetFieldByProgName( "Base" ).FieldIndex,         pTapSegment.BaseNumber );
				SSUtilities.SetValue( row, table.GetFieldByProgName( "TargetP" ).FieldIndex,      pTapSegment.TargetPercent );
				SSUtilities.SetValue( row, table.GetFieldByProgName( "BaseP" ).FieldIndex,        pTapSegment.BasePercent );
				SSUtilities.SetValue( row, table.GetFieldByProgName( "Per100" ).FieldIndex,       pTapSegment.Penetration );
				SSUtilities.SetValue( row, table.GetFieldByProgName( "TIndex" ).FieldIndex,       pTapSegment.Index );
				SSUtilities.InsertRow( pTableReport, row );
			}
		}

		public static int FillSortedReportTable(Common.ReportTemplateMetadata.ReportTableInfo table,
			TapTable tapestryTable, string group, ref int id,
			string sortField, bool ascendingSort,
			bool useVolumeParameters, string volumeType)
		{
			Common.ReportTemplateMetadata.ReportTableInfo[] tables = { table };
			// The row count is used as rowsPerTable, so every row lands in the single table; with
			// no rows the loop never runs and the zero is never used as a divisor.
			return FillSortedReportTable(tables, tapestryTable, group, ref id, sortField, ascendingSort, useVolumeParameters, volumeType, tapestryTable.m_rows.Count);
		}

		private static double GetRowValue(TapSegment row, string name)
		{
			switch (name)
			{
				case "Number in Target Profile":
					return row.TargetNumber;
				case "Percents of Total Target":
					return row.TargetPercent;
				case "Number in Base Profile":
					return row.BaseNumber;
				case "Percents of Total Base":
					return row.BasePercent;
				case "Penetration per 100":
					return row.Penetration;
				case "Index":
					return row.Index;
				case "Total Volume":
					return row.TargetVolume;
				case "Average Volume":
					return row.TargetAvgVol;
				case "Volume Index":
					return row.VolumeIndex;
				// Any unlisted name falls back to the target number.
				default:
					// "Number in Target Profile"
					return row.TargetNumber;
			}
		}

		public static int FillSortedReportTable(Common.ReportTemplateMetadata.ReportTableInfo[] tables,
			TapTable tapTable, string group, ref int id,
			string sortField, bool ascendingSort,
            bool useVolumeParameters, string volumeType, 
            int rowsPerTable)
		{
            if (!tapTable.IsCalculated)
                tapTable.Calculate();

            TapSegmentCollection tapestryTable = tapTable.m_rows;

			// The sort permutes positions only; the stored rows are never moved.
			int[] indexes = new int[tapestryTable.Count];
			for (int i = 0; i < indexes.Length; i++)
				indexes[i] = i;

			SegmentationTask subTask = new SegmentationTask(SegmentationTask.CurrentDSTask);
			SegmentationTask.ClustersSortTypeEnum clustersSortType = subTask.ClustersSortType;

			// Exchange sort: each position i is compared with every later position j and swapped
			// when j should come first. Ascending by Index over values 120, 80, 95 turns the
			// positions 0,1,2 into 1,0,2 and then 1,2,0, giving 80, 95, 120.
			for (int i = 0; i < tapestryTable.Count; i++)
				for (int j = i + 1; j < tapestryTable.Count; j++)
				{
                    var tapestryRow_i = tapestryTable[indexes[i]];
                    var tapestryRow_j = tapestryTable[indexes[j]];
					
					bool bIsLess, bIsGreater;

					if (!string.IsNullOrWhiteSpace(sortField))
					{
						// sortFields is not empty - sorting by sortField
						var rVal_i = GetRowValue(tapestryRow_i, sortField);
						var rVal_j = GetRowValue(tapestryRow_j, sortField);
						bIsLess = rVal_i < rVal_j;
						bIsGreater = rVal_i > rVal_j;
					}
					else
					{
						// sortFields is empty - sorting by segment's code
						var compareResult = CompareTapestrySegmentValues(tapestryRow_i.ClusterID,
							tapestryRow_j.ClusterID, clustersSortType, ascendingSort ? 1 : -1);

						bIsLess = compareResult < 0;
						bIsGreater = compareResult > 0;
					}

					if ((bIsLess && !ascendingSort) || (bIsGreater && ascendingSort))
					{
						int temp = indexes[j];
						indexes[j] = indexes[i];
						indexes[i] = temp;
					}
				}

            int tableInd = 0;

            ReportTableInfo rTable = null;
            ITable iTable = null;
            ICursor cursor = null;

			try
			{
                for (int index = 0; index < tapestryTable.Count; index++)
                {
                    // Divide tapestry rows between tables
                    if (index % rowsPerTable == 0)
                    {
                        // Release cursor of previous table
                        if (cursor != null)
                        {
                            cursor.Flush();

                            if (Marshal.IsComObject(cursor)) Marshal.ReleaseComObject(cursor);
                        }

                        // Get table
                        rTable = tables[tableInd++];
                        iTable = rTable.ITable;

                        // Obtain cursor            
						cursor = iTable.Insert(true);
					}

					TapSegment tapestryRow = tapestryTable[indexes[index]];

					IRowBuffer row = iTable.CreateRowBuffer();
					SSUtilities.SetValue(row,
						rTable.GetFieldByProgName("ID").FieldIndex,
						id++);
					SSUtilities.SetValue(row,
                        rTable.GetFieldByProgName("GROUP").FieldIndex,
						group);
					SSUtilities.SetValue(row,
						rTable.GetFieldByProgName("DESCR").FieldIndex,
						tapestryRow.Description);
					SSUtilities.SetValue(row,
                        rTable.GetFieldByProgName("TARGET").FieldIndex,
						tapestryRow.TargetNumber);
					SSUtilities.SetValue(row,
                        rTable.GetFieldByProgName("BASE").FieldIndex,
						tapestryRow.BaseNumber);
					SSUtilities.SetValue(row,
                        rTable.GetFieldByProgName("TARGETP").FieldIndex,
						tapestryRow.TargetPercent);
					SSUtilities.SetValue(row,
                        rTable.GetFieldByProgName("BASEP").FieldIndex,
						tapestryRow.BasePercent);
					SSUtilities.SetValue(row,
                        rTable.GetFieldByProgName("PEN").FieldIndex,
						tapestryRow.Penetration);
					SSUtilities.SetValue(row,
                        rTable.GetFieldByProgName("TINDEX").FieldIndex,
						tapestryRow.Index);

					// The volume fields are looked up only when this flag is set.
					if (useVolumeParameters)
					{
						SSUtilities.SetValue(row,
                            rTable.GetFieldByProgName("TOTVOL").FieldIndex,
							tapestryRow.TargetVolume);
						SSUtilities.SetValue(row,
                            rTable.GetFieldByProgName("AVGVOL").FieldIndex,
							tapestryRow.TargetAvgVol);
						SSUtilities.SetValue(row,
                            rTable.GetFieldByProgName("VOLIDX").FieldIndex,
							tapestryRow.VolumeIndex);
						SSUtilities.SetValue(row,
                            rTable.GetFieldByProgName("VOLTYPE").FieldIndex,
							volumeType);
					}

                    cursor.InsertRow(row);
                }
            }
			finally
			{
                // The cursor is flushed and released even when a write throws.
                if (cursor != null)
				{
					cursor.Flush();

					if (Marshal.IsComObject(cursor)) Marshal.ReleaseComObject(cursor);
				}
			}

			// Returns the stored position of the first-ranked row, but only when there are at
			// least two rows; a single row or an empty table gives -1.
			return indexes != null && indexes.Length > 1 ? indexes[0] : -1;
       }

		private void Add( TapSegment row )
		{
			// The value stored is the count before the append, which is the new row's position.
			this.m_rowsHash.Add( row, this.m_rows.Count );
			this.m_rows.Add( row );
		}

	    /// <summary>
	    /// Compares 2 strings and return an integer that indicates whether the 1st value precedes, follows, or appears in the same position in the sort order as the 2nd value.
	    /// </summary>
	    /// <param name="valX">1st segment ID</param>
	    /// <param name="valY">2nd segment ID</param>
	    /// <param name="sortMethod">Method of sorting</param>
	    /// <param name="sortOrder">Sort order (1, ascending. -1, descending)</param>
	    /// <returns>-1, value1 is less, 
		/// 0    value1 is equal, 
		/// 1    value1 is greater</returns>
	    public static int CompareTapestrySegmentValues(string valX, string valY, SegmentationTask.ClustersSortTypeEnum sortMethod, int sortOrder)
	    {
		    int retVal;

		    // Numeric mode: codes that do not parse count as double.MinValue, so they tie with
		    // each other and sort before numeric codes; "12" against "X" gives 1.
		    if (sortMethod == SegmentationTask.ClustersSortTypeEnum.NumericASCII)
		    {
				// numeric.
				double xVal, yVal;

				if (!double.TryParse(valX, out xVal))
					xVal = double.MinValue;
				if (!double.TryParse(valY, out yVal))
					yVal = double.MinValue;

				retVal = xVal == yVal ? 0 :
					xVal > yVal ? 1 : -1;
		    }
		    else if (sortMethod == SegmentationTask.ClustersSortTypeEnum.NumPlusStringASCII)
		    {
				// Number-plus-text mode compares the leading number first and then the rest of the
				// code. "10B" against "9A" gives 1, whereas a plain string comparison would place
				// "10B" first.
				int xNumPart = -1, yNumPart = -1;
				string xStrPart = "", yStrPart = "";

				ParseNumPlusAlpha(valX, out xNumPart, out xStrPart);
				ParseNumPlusAlpha(valY, out yNumPart, out yStrPart);

				retVal = xNumPart.CompareTo(yNumPart);

				if (retVal == 0)
					retVal = xStrPart.CompareTo(yStrPart);
			}
			else
			{
				retVal = string.Compare(valX, valY);
			}

		    // Multiplying by sortOrder flips the sign for a descending order of -1.
		    return retVal * sortOrder;
	    }

		// if string has no numbers parses string as if it has value '-1'
		internal static void ParseNumPlusAlpha(string input, out int numPart, out string strPart)
		{
			// A null or empty code scores 0, which sorts after codes with no leading digits, since
			// those score -1.
			if (string.IsNullOrEmpty(input))
			{
				numPart = 0;
				strPart = string.Empty;

				return;
			}

			char[] chars = input.ToCharArray();
			List<char> numCharsList = new List<char>();
			List<char> strCharsList = new List<char>();

			// #62146: changed presence check to 1st instance of symbols
			bool numSymbolsPresent = false;
			
			// Only leading digits form the number; from the first non-digit on, every character
			// goes to the text part, later digits included. "12A3" gives 12 and "A3", and "AB"
			// gives -1 and "AB". A digit run too large for int makes int.Parse throw.
			foreach (var inputChar in chars)
			{
				if ('0' <= inputChar && inputChar <= '9' && !numSymbolsPresent)
					numCharsList.Add(inputChar);
				else
				{
					strCharsList.Add(inputChar);
					numSymbolsPresent = true;
				}
			}

			if (numCharsList.Count == 0)
				numPart = -1;
			else
				numPart = int.Parse(new string(numCharsList.ToArray()));

			strPart = new string(strCharsList.ToArray());
		}
	}
}
