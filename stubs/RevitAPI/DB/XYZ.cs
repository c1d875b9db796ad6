// Замена Revit API (хост недоступен): XYZ — точка/вектор в футах с настоящей арифметикой
using System;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    /// <summary>Неизменяемая тройка координат. Как в Revit, оператор == не переопределён (сравнение ссылок).</summary>
    public partial class XYZ
    {
        public XYZ() { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static XYZ Zero => new XYZ(0, 0, 0);
        public static XYZ BasisX => new XYZ(1, 0, 0);
        public static XYZ BasisY => new XYZ(0, 1, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);

        public XYZ Add(XYZ source) => new XYZ(X + source.X, Y + source.Y, Z + source.Z);
        public XYZ Subtract(XYZ source) => new XYZ(X - source.X, Y - source.Y, Z - source.Z);
        public XYZ Multiply(double value) => new XYZ(X * value, Y * value, Z * value);
        public XYZ Divide(double value)
        {
            if (Math.Abs(value) < 1e-15) throw new Autodesk.Revit.Exceptions.ArgumentException("Division by zero.", nameof(value));
            return new XYZ(X / value, Y / value, Z / value);
        }
        public XYZ Negate() => new XYZ(-X, -Y, -Z);

        public double DotProduct(XYZ source) => X * source.X + Y * source.Y + Z * source.Z;
        public XYZ CrossProduct(XYZ source) => new XYZ(Y * source.Z - Z * source.Y, Z * source.X - X * source.Z, X * source.Y - Y * source.X);

        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double DistanceTo(XYZ source) => Subtract(source).GetLength();
        public bool IsZeroLength() => GetLength() < 1e-9;

        /// <summary>Единичный вектор; нулевой вектор остаётся нулевым (как в Revit).</summary>
        public XYZ Normalize()
        {
            var len = GetLength();
            return len < 1e-15 ? new XYZ(0, 0, 0) : new XYZ(X / len, Y / len, Z / len);
        }

        public bool IsAlmostEqualTo(XYZ source) => IsAlmostEqualTo(source, 1e-9);
        public bool IsAlmostEqualTo(XYZ source, double tolerance) => DistanceTo(source) <= tolerance;

        public static XYZ operator +(XYZ left, XYZ right) => left.Add(right);
        public static XYZ operator -(XYZ left, XYZ right) => left.Subtract(right);
        public static XYZ operator -(XYZ source) => source.Negate();
        public static XYZ operator *(XYZ left, double value) => left.Multiply(value);
        public static XYZ operator *(double value, XYZ right) => right.Multiply(value);
        public static XYZ operator /(XYZ left, double value) => left.Divide(value);

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0:0.000000000}, {1:0.000000000}, {2:0.000000000})", X, Y, Z);
    }
}
