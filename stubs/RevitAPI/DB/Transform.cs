// Замена Revit API (хост недоступен): Transform — аффинное преобразование (базис + начало)
using System;

namespace Autodesk.Revit.DB
{
    public partial class Transform
    {
        public Transform(Transform source)
        {
            Origin = source.Origin; BasisX = source.BasisX; BasisY = source.BasisY; BasisZ = source.BasisZ;
        }

        private Transform(XYZ origin, XYZ bx, XYZ by, XYZ bz) { Origin = origin; BasisX = bx; BasisY = by; BasisZ = bz; }

        public static Transform Identity => new Transform(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }
        public bool HasReflection => Determinant < 0;
        public double Scale => BasisX.GetLength();
        public double Determinant => BasisX.DotProduct(BasisY.CrossProduct(BasisZ));

        public XYZ OfPoint(XYZ point) => Origin + OfVector(point);
        public XYZ OfVector(XYZ vec) => BasisX * vec.X + BasisY * vec.Y + BasisZ * vec.Z;

        /// <summary>this * right: сначала right, затем this.</summary>
        public Transform Multiply(Transform right) =>
            new Transform(OfPoint(right.Origin), OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ));

        public Transform Inverse
        {
            get
            {
                var det = Determinant;
                if (Math.Abs(det) < 1e-15) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Transform is not invertible.");
                // Строки обратной матрицы — векторы взаимного базиса.
                var r0 = BasisY.CrossProduct(BasisZ) / det;
                var r1 = BasisZ.CrossProduct(BasisX) / det;
                var r2 = BasisX.CrossProduct(BasisY) / det;
                var bx = new XYZ(r0.X, r1.X, r2.X);
                var by = new XYZ(r0.Y, r1.Y, r2.Y);
                var bz = new XYZ(r0.Z, r1.Z, r2.Z);
                var o = Origin;
                var origin = new XYZ(-r0.DotProduct(o), -r1.DotProduct(o), -r2.DotProduct(o));
                return new Transform(origin, bx, by, bz);
            }
        }

        public static Transform CreateTranslation(XYZ vector) => new Transform(vector, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

        /// <summary>Поворот вокруг оси через начало координат (правило правой руки).</summary>
        public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);

        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
        {
            var k = axis.Normalize();
            XYZ Rot(XYZ v) => v * Math.Cos(angle) + k.CrossProduct(v) * Math.Sin(angle) + k * (k.DotProduct(v) * (1 - Math.Cos(angle)));
            var bx = Rot(XYZ.BasisX); var by = Rot(XYZ.BasisY); var bz = Rot(XYZ.BasisZ);
            var t = new Transform(XYZ.Zero, bx, by, bz);
            t.Origin = origin - t.OfVector(origin);
            return t;
        }

        public override string ToString() => $"Origin {Origin}, X {BasisX}, Y {BasisY}, Z {BasisZ}";
    }
}
