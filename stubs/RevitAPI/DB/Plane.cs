// Замена Revit API (хост недоступен): Plane — плоскость (начало, нормаль, оси)
using System;

namespace Autodesk.Revit.DB
{
    public partial class Plane : Surface
    {
        private Plane(XYZ origin, XYZ xVec, XYZ yVec, XYZ normal) { Origin = origin; XVec = xVec; YVec = yVec; Normal = normal; }

        public XYZ Origin { get; }
        public XYZ Normal { get; }
        public XYZ XVec { get; }
        public XYZ YVec { get; }

        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            var n = normal.Normalize();
            if (n.IsZeroLength()) throw new Autodesk.Revit.Exceptions.ArgumentException("Normal has zero length.", nameof(normal));
            // Ось X выбирается перпендикулярно нормали (как это делает Revit: от BasisZ либо BasisX).
            var x = Math.Abs(n.Z) < 0.9 ? XYZ.BasisZ.CrossProduct(n).Normalize() : XYZ.BasisY.CrossProduct(n).Normalize();
            var y = n.CrossProduct(x).Normalize();
            return new Plane(origin, x, y, n);
        }

        public static Plane CreateByOriginAndBasis(XYZ origin, XYZ basisX, XYZ basisY)
        {
            // The stub normalizes both axes and never checks that they are perpendicular, while
            // Revit rejects basis vectors that are not orthonormal.
            var x = basisX.Normalize();
            var y = basisY.Normalize();
            return new Plane(origin, x, y, x.CrossProduct(y).Normalize());
        }

        public static Plane CreateByThreePoints(XYZ point1, XYZ point2, XYZ point3)
        {
            var x = (point2 - point1).Normalize();
            var n = x.CrossProduct(point3 - point1).Normalize();
            if (n.IsZeroLength()) throw new Autodesk.Revit.Exceptions.ArgumentException("Points are collinear.");
            return new Plane(point1, x, n.CrossProduct(x), n);
        }

        internal override GeometryObject TransformedBy(Transform transform) =>
            CreateByOriginAndBasis(transform.OfPoint(Origin), transform.OfVector(XVec), transform.OfVector(YVec));
    }

    public abstract partial class Surface : GeometryObject
    {
    }
}
