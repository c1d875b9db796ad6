// Замена Revit API (хост недоступен): UV — точка/вектор в параметрах поверхности
using System;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public partial class UV
    {
        public UV() { }
        public UV(double u, double v) { U = u; V = v; }

        public double U { get; }
        public double V { get; }

        public static UV Zero => new UV(0, 0);
        public static UV BasisU => new UV(1, 0);
        public static UV BasisV => new UV(0, 1);

        public UV Add(UV source) => new UV(U + source.U, V + source.V);
        public UV Subtract(UV source) => new UV(U - source.U, V - source.V);
        public UV Multiply(double value) => new UV(U * value, V * value);
        public UV Divide(double value) => new UV(U / value, V / value);
        public UV Negate() => new UV(-U, -V);
        public double DotProduct(UV source) => U * source.U + V * source.V;
        public double CrossProduct(UV source) => U * source.V - V * source.U;
        public double GetLength() => Math.Sqrt(U * U + V * V);
        public double DistanceTo(UV source) => Subtract(source).GetLength();
        public bool IsZeroLength() => GetLength() < 1e-9;
        public UV Normalize() { var l = GetLength(); return l < 1e-15 ? new UV(0, 0) : new UV(U / l, V / l); }
        public bool IsAlmostEqualTo(UV source) => IsAlmostEqualTo(source, 1e-9);
        public bool IsAlmostEqualTo(UV source, double tolerance) => DistanceTo(source) <= tolerance;

        public static UV operator +(UV a, UV b) => a.Add(b);
        public static UV operator -(UV a, UV b) => a.Subtract(b);
        public static UV operator -(UV a) => a.Negate();
        public static UV operator *(UV a, double d) => a.Multiply(d);
        public static UV operator *(double d, UV a) => a.Multiply(d);
        public static UV operator /(UV a, double d) => a.Divide(d);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.000000000}, {1:0.000000000})", U, V);
    }
}
