/*
 * Checks that GeometryHelpers turns a closed planar polygon into one DirectShape extruded by a
 * thickness, so its solid volume equals polygon area times Thickness. A non-planar polygon is
 * refused both by TryGetPlane and by the creation call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RevitDirectShape;
using Xunit;

namespace QuaviBex.Tests.RevitDirectShape
{
    public class GeometryHelpersTests
    {
        private const double Thickness = 0.00656168;

        /// <summary>
        /// Creates the shape in a transaction on a new document, checks its ApplicationId and that
        /// it is the only DirectShape, then returns the volume of its single solid.
        /// </summary>
        private static double VolumeOf(List<XYZ> polygon)
        {
            var doc = new Document();
            using (var t = new Transaction(doc, "ds"))
            {
                t.Start();
                var ds = GeometryHelpers.CreateDirectShapeExtrudedFromPolygon(doc, polygon, BuiltInCategory.OST_Entourage, Thickness);
                t.Commit();
                Assert.Equal("RevitDirectShape", ds.ApplicationId);
                Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).ToElements());
                return ds.get_Geometry(new Options()).OfType<Solid>().Single().Volume;
            }
        }

        [Fact]
        public void Square_BecomesOneExtrudedDirectShape()
        {
            // A 20 × 20 square gives area 400, so the volume must be 400 × Thickness to six
            // decimals.
            var square = new List<XYZ> { new XYZ(0, 0, 10), new XYZ(20, 0, 10), new XYZ(20, 20, 10), new XYZ(0, 20, 10) };
            Assert.Equal(400 * Thickness, VolumeOf(square), 6);
        }

        [Fact]
        public void ConcaveVerticalPolygon_KeepsItsOutline()
        {
            // Г-образная стена в плоскости XZ: 10x10 без угла 5x5
            var l = new List<XYZ> { new XYZ(0, 0, 0), new XYZ(10, 0, 0), new XYZ(10, 0, 5), new XYZ(5, 0, 5), new XYZ(5, 0, 10), new XYZ(0, 0, 10) };
            // Area 100 − 25 = 75; extruding the convex hull would give 87.5, so a lost concave
            // corner fails here.
            Assert.Equal(75 * Thickness, VolumeOf(l), 6);
        }

        [Fact]
        public void NonPlanarPolygon_IsRefused()
        {
            var doc = new Document();
            // Raising the third vertex to z = 1 takes the four points out of one plane.
            var bent = new List<XYZ> { new XYZ(0, 0, 0), new XYZ(10, 0, 0), new XYZ(10, 10, 1), new XYZ(0, 10, 0) };
            Assert.False(GeometryHelpers.TryGetPlane(bent, out _, out var msg));
            Assert.NotEmpty(msg);
            using (var t = new Transaction(doc, "ds"))
            {
                t.Start();
                Assert.Throws<InvalidOperationException>(() =>
                    GeometryHelpers.CreateDirectShapeExtrudedFromPolygon(doc, bent, BuiltInCategory.OST_Entourage));
                t.RollBack();
            }
        }
    }
}
