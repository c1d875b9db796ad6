// Замена Revit API (хост недоступен): Curve и Line — кривые с параметризацией, проекцией, преобразованием
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public abstract partial class Curve : GeometryObject
    {
        public abstract bool IsBound { get; }
        public abstract double Length { get; }

        /// <summary>Точка по параметру: normalized — доля 0..1 между концами, иначе сырой параметр.</summary>
        public abstract XYZ Evaluate(double parameter, bool normalized);

        /// <summary>Origin — точка, BasisX — первая производная, BasisY — вторая, BasisZ — их произведение.</summary>
        public abstract Transform ComputeDerivatives(double parameter, bool normalized);

        public abstract double GetEndParameter(int index);

        public XYZ GetEndPoint(int index)
        {
            if (!IsBound) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Curve is unbound.");
            if (index != 0 && index != 1) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(index));
            return Evaluate(GetEndParameter(index), false);
        }
        /// <summary>
        /// This stub always builds a new reference, while Revit returns null for a curve that was
        /// not obtained from element geometry with references computed.
        /// </summary>
        public Reference Reference => new Reference(OwnerId, ElementReferenceType.REFERENCE_TYPE_LINEAR);

        public abstract IntersectionResult Project(XYZ point);

        public abstract IList<XYZ> Tessellate();

        public abstract Curve CreateTransformed(Transform transform);

        public abstract Curve CreateReversed();

        public abstract Curve Clone();

        public abstract void MakeBound(double startParameter, double endParameter);

        public abstract void MakeUnbound();

        internal override GeometryObject TransformedBy(Transform transform)
        {
            var c = CreateTransformed(transform);
            c.OwnerId = OwnerId;
            return c;
        }
    }

    public partial class Line : Curve
    {
        private XYZ _origin;
        private XYZ _direction; // единичный
        private double _p0, _p1;
        private bool _bound;

        private Line(XYZ origin, XYZ direction, double p0, double p1, bool bound)
        {
            _origin = origin; _direction = direction; _p0 = p0; _p1 = p1; _bound = bound;
        }

        /// <summary>Отрезок; параметр — длина от начала (0..Length), как в Revit.</summary>
        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            var d = endpoint2 - endpoint1;
            var len = d.GetLength();
            if (len < 0.00256026) // Application.ShortCurveTolerance Revit
                throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("Curve length is too small for Revit's tolerance (as identified by Application.ShortCurveTolerance).");
            return new Line(endpoint1, d / len, 0, len, true);
        }

        public static Line CreateUnbound(XYZ origin, XYZ direction)
        {
            if (direction.IsZeroLength()) throw new Autodesk.Revit.Exceptions.ArgumentException("Direction has zero length.", nameof(direction));
            return new Line(origin, direction.Normalize(), 0, 0, false);
        }

        /// <summary>Начальная точка (для отрезка) либо точка прямой.</summary>
        public XYZ Origin => _bound ? _origin + _direction * _p0 : _origin;
        public XYZ Direction => _direction;

        public override bool IsBound => _bound;
        public override double Length => _bound ? _p1 - _p0 : double.PositiveInfinity;

        public override double GetEndParameter(int index)
        {
            if (!_bound) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Curve is unbound.");
            return index == 0 ? _p0 : _p1;
        }

        public override XYZ Evaluate(double parameter, bool normalized)
        {
            if (normalized && !_bound) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Curve is unbound.");
            var t = normalized ? _p0 + parameter * (_p1 - _p0) : parameter;
            return _origin + _direction * t;
        }

        public override Transform ComputeDerivatives(double parameter, bool normalized)
        {
            var t = Transform.Identity;
            t.Origin = Evaluate(parameter, normalized);
            t.BasisX = normalized ? _direction * (_p1 - _p0) : _direction;
            t.BasisY = XYZ.Zero;
            t.BasisZ = XYZ.Zero;
            return t;
        }

        public override IntersectionResult Project(XYZ point)
        {
            var t = (point - _origin).DotProduct(_direction);
            if (_bound) t = Math.Max(_p0, Math.Min(_p1, t));
            var p = _origin + _direction * t;
            return new IntersectionResult(p, t, point.DistanceTo(p));
        }

        public override IList<XYZ> Tessellate()
        {
            if (!_bound) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Curve is unbound.");
            return new List<XYZ> { GetEndPoint(0), GetEndPoint(1) };
        }

        public override Curve CreateTransformed(Transform transform)
        {
            if (_bound) return CreateBound(transform.OfPoint(GetEndPoint(0)), transform.OfPoint(GetEndPoint(1)));
            return CreateUnbound(transform.OfPoint(_origin), transform.OfVector(_direction));
        }

        public override Curve CreateReversed()
        {
            if (!_bound) return CreateUnbound(_origin, _direction.Negate());
            return CreateBound(GetEndPoint(1), GetEndPoint(0));
        }

        public override Curve Clone() => new Line(_origin, _direction, _p0, _p1, _bound) { OwnerId = OwnerId };

        public override void MakeBound(double startParameter, double endParameter)
        {
            if (endParameter <= startParameter) throw new Autodesk.Revit.Exceptions.ArgumentException("End parameter must be greater than start parameter.");
            _p0 = startParameter; _p1 = endParameter; _bound = true;
        }

        public override void MakeUnbound() { _bound = false; }
    }

    /// <summary>Результат проекции/пересечения.</summary>
    public partial class IntersectionResult
    {
        public IntersectionResult() { }
        internal IntersectionResult(XYZ point, double parameter, double distance) { XYZPoint = point; Parameter = parameter; Distance = distance; }

        public XYZ XYZPoint { get; internal set; }
        public UV UVPoint { get; internal set; }
        public double Parameter { get; internal set; }
        public double Distance { get; internal set; }
    }
}
