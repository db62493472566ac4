/*
 * Checks parts of the segmentation reports that need no data set. These are the licence check of
 * two report tools, the merging and share arithmetic of TapTable, and the ordering of segment
 * codes under each sort type of a data set.
 */
using dalraRa.Common;
using dalraRa.FunctionFactory;
using dalraRa.GpFunctions;
using Xunit;

namespace Tests
{
    public class SegmentationReportTests
    {
        [Theory]
        [InlineData("CustTapestryProfile")]
        [InlineData("TapestryProfileVolume")]
        public void SegmentationReports_AreRefusedWithoutTheHostsLicence(string tool)
        {
            // Both tools report themselves unlicensed in the test host.
            Assert.False(FunctionFactoryClass.Instance.GetFunction(tool).IsLicensed());
        }

        [Fact]
        public void TapTable_MergesRowsOfOneSegmentAndDerivesSharesFromTotals()
        {
            var table = new TapTable();
            table.Summarize(new TapSegment("01 Top", 30, 100, 600) { ClusterID = "01" });
            table.Summarize(new TapSegment("02 Low", 10, 300, 100) { ClusterID = "02" });
            table.Summarize(new TapSegment("01 Top", 10, 100, 200) { ClusterID = "01" });

            // Rows with the same ClusterID are merged, so two segments remain. Both totals still
            // add up every row: 30 + 10 + 10 and 100 + 300 + 100.
            Assert.Equal(2, table.Count);
            Assert.Equal(50, table.TargetTotal);
            Assert.Equal(500, table.BaseTotal);
            // After this, segment 01 holds 40 of 50 targets (80 %) on a base of 200 of 500 (40 %).
            // 40 / 200 gives the penetration 20, and 80 / 40 × 100 gives the index 200.
            table.Calculate();
            TapSegment top = table[0];
            Assert.Equal(40, top.TargetNumber);
            Assert.Equal(80, top.TargetPercent, 6);
            Assert.Equal(40, top.BasePercent, 6);
            Assert.Equal(20, top.Penetration, 6);
            Assert.Equal(200, top.Index, 6);
            // The third values add to 800 over 40 targets, an average of 20. All rows give 900
            // over 50, which is 18, and 20 / 18 × 100 is the volume index.
            Assert.Equal(20, top.TargetAvgVol, 6);
            Assert.Equal(2000.0 / 18, top.VolumeIndex, 6);

            // index above 100 is core, at or below it developmental
            Assert.Equal("01 Top", Assert.Single(table.GetCoreSegments(10, 100)).Description);
            // Segment 02 has 10 of 50 targets against 300 of 500 in the base, an index of 33.3, so
            // it lands among the developmental segments.
            Assert.Equal("02 Low", Assert.Single(table.GetDevSegments(10, 100)).Description);
        }

        [Theory]
        [InlineData("10", "9", SegmentationTask.ClustersSortTypeEnum.NumericASCII, 1)]
        [InlineData("10", "9", SegmentationTask.ClustersSortTypeEnum.StringASCII, -1)]
        [InlineData("2B", "10A", SegmentationTask.ClustersSortTypeEnum.NumPlusStringASCII, -1)]
        [InlineData("1B", "1A", SegmentationTask.ClustersSortTypeEnum.NumPlusStringASCII, 1)]
        public void CompareTapestrySegmentValues_FollowsTheDatasetSortType(string x, string y, SegmentationTask.ClustersSortTypeEnum type, int sign)
        {
            // The last argument sets the direction, and -1 turns the sign of each comparison. "2B"
            // sorts before "10A" because the leading numbers 2 and 10 are compared first, while
            // "1B" and "1A" tie on the number and are ordered by their letters.
            Assert.Equal(sign, System.Math.Sign(TapTable.CompareTapestrySegmentValues(x, y, type, 1)));
            Assert.Equal(-sign, System.Math.Sign(TapTable.CompareTapestrySegmentValues(x, y, type, -1)));
        }
    }
}
