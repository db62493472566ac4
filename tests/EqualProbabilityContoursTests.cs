/*
 * Runs the EqualProbabilityContours tool on a two-store point shapefile built for each test, then
 * checks the regions it writes. Run creates stores A and B with chosen SIZE weights, executes the
 * tool and saves its error text in the static Errors field. It then returns each output shape
 * keyed by STORE_ID, which Area and Holds measure and probe. Each test has to read Errors right
 * after its own Run, because every call overwrites that shared field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using dalraRa.Common;
using dalraRa.FunctionFactory;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using Xunit;

namespace dalraRa.Tests
{
    /// <summary>Equal probability contours (Huff dominance regions) of stores made for each test.</summary>
    public class EqualProbabilityContoursTests
    {
        /// <summary>
        /// Error text of the most recent Run, or the empty string when the tool reported no errors;
        /// being static, it holds only the last call's result.
        /// </summary>
        private static string Errors;

        /// <summary>
        /// Places A and B a tenth of a degree of longitude apart and passes the MANUALLY option
        /// with the value -1.5 and the given variables. It returns null when the tool reports
        /// errors, otherwise one shape per STORE_ID. weightA and weightB fill SIZE, and
        /// DBNull.Value leaves it empty.
        /// </summary>
        private static Dictionary<string, IGeometry> Run(TestData data, object weightA, object weightB, string variables = "SIZE 1")
        {
            var fc = data.CreateFeatureClass("Stores", esriGeometryType.esriGeometryPoint, TestData.SR(4326),
                ("STORE_ID", esriFieldType.esriFieldTypeString), ("SIZE", esriFieldType.esriFieldTypeDouble), ("NAME", esriFieldType.esriFieldTypeString));
            TestData.Add(fc, TestData.Point(-118.30, 34.00), "A", weightA, "a");
            TestData.Add(fc, TestData.Point(-118.20, 34.02), "B", weightB, "b");
            DataStore.SaveAll();
            var tool = FunctionFactoryClass.Instance.GetFunction("EqualProbabilityContours");
            var messages = TestData.Execute(tool, TestData.Values(tool, data.PathOf("Stores.shp"), "STORE_ID", "ALL", "MANUALLY", "-1.5", variables, data.PathOf("EPC.shp")));
            Errors = TestData.Errors(messages);
            if (Errors != "") return null;
            IFeatureClass output = DataStore.OpenPath(data.PathOf("EPC.shp"));
            var result = new Dictionary<string, IGeometry>();
            var cursor = output.Search(null, false);
            for (var f = cursor.NextFeature(); f != null; f = cursor.NextFeature())
                result[(string)f.get_Value(f.Fields.FindField("STORE_ID"))] = f.ShapeCopy;
            return result;
        }

        private static double Area(IGeometry g)
        {
            // Projects a clone, so the caller's geometry keeps its own spatial reference. The
            // local projection is centred on the stores' midpoint, since (-118.30 + -118.20) / 2 =
            // -118.25 and (34.00 + 34.02) / 2 = 34.01, so both regions are measured in the same
            // projection.
            var c = (IGeometry)((IClone)g).Clone();
            c.Project(SpatialReferenceBase.CreateLocalProjection(-118.25, 34.01));
            return ((IArea)c).Area;
        }

        private static bool Holds(IGeometry area, double x, double y)
        {
            // The test point is built in the area's own spatial reference, so Contains compares
            // geometries in one coordinate system.
            return ((IRelationalOperator)area).Contains(TestData.Point(x, y, area.SpatialReference));
        }

        [Fact]
        public void TheWeakerStoreDominatesAClosedAreaAroundIt()
        {
            using (var data = new TestData())
            {
                // Store A gets weight 1 and store B gets weight 4, making A the weaker store.
                var regions = Run(data, 1, 4);
                Assert.Equal("", Errors);
                Assert.Equal(2, regions.Count);
                Assert.True(Holds(regions["A"], -118.30, 34.00));
                Assert.True(Holds(regions["B"], -118.20, 34.02));
                Assert.False(Holds(regions["A"], -118.20, 34.02));
                // The weaker store's region is a circle of Apollonius: it ends before the midpoint towards B.
                Assert.False(Holds(regions["A"], -118.25, 34.01));
                // With weights 1 and 4, the weaker store's region must be less than a third of
                // B's.
                Assert.True(Area(regions["A"]) < Area(regions["B"]) / 3);
                var overlap = ((ITopologicalOperator)regions["A"]).Intersect(regions["B"], esriGeometryDimension.esriGeometry2Dimension);
                // Adjacent regions can share a sliver from numeric noise, so any overlap under
                // 1e-5 of A's area is treated as none.
                Assert.True(overlap.IsEmpty || Area(overlap) < 1e-5 * Area(regions["A"]));
            }
        }

        [Fact]
        public void EqualStoresSplitTheAreaInHalvesAndAWrongVariableIsRefused()
        {
            using (var data = new TestData())
            {
                var regions = Run(data, 2, 2);
                Assert.Equal("", Errors);
                // With equal weights the test expects the boundary on the bisector through
                // -118.25. The areas therefore match within 2%, and points 0.01 degrees to either
                // side fall in A and in B.
                Assert.InRange(Area(regions["A"]) / Area(regions["B"]), 0.98, 1.02);
                Assert.True(Holds(regions["A"], -118.26, 34.01));
                Assert.True(Holds(regions["B"], -118.24, 34.01));
            }
            using (var data = new TestData())
            {
                // Naming NAME instead of SIZE as the variable makes the tool refuse its input, so
                // Run returns null.
                Assert.Null(Run(data, 1, 2, "NAME 1"));
                Assert.Contains("not one of the accepted values", Errors);
            }
        }

        [Fact]
        public void AStoreWithoutAnAttractionValueIsLeftOut()
        {
            using (var data = new TestData())
            {
                // B's SIZE stays empty, so only A is expected in the output.
                var regions = Run(data, 1, DBNull.Value);
                Assert.Equal("", Errors);
                Assert.Equal(new[] { "A" }, regions.Keys);
            }
        }
    }
}
