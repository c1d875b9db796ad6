// Замена Revit API (хост недоступен): Location, LocationPoint, LocationCurve — положение элемента
using System;

namespace Autodesk.Revit.DB
{
    public abstract partial class Location
    {
        /// <summary>Элемент-владелец (для проверки транзакции).</summary>
        internal Element Owner { get; set; }

        internal Location Copy() => (Location)MemberwiseClone();

        protected void CheckModifiable() => Owner?.Document?.CheckModifiable();

        public abstract bool Move(XYZ translation);
        public abstract bool Rotate(Line axis, double angle);
    }

    public partial class LocationPoint : Location
    {
        private XYZ _point;
        private double _rotation;

        public LocationPoint(XYZ point, double rotation = 0) { _point = point; _rotation = rotation; }

        public XYZ Point
        {
            get => _point;
            set { CheckModifiable(); _point = value; }
        }

        /// <summary>Поворот вокруг вертикали, радианы.</summary>
        public double Rotation => _rotation;

        public override bool Move(XYZ translation) { CheckModifiable(); _point = _point + translation; return true; }

        public override bool Rotate(Line axis, double angle)
        {
            CheckModifiable();
            var t = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin);
            _point = t.OfPoint(_point);
            if (Math.Abs(Math.Abs(axis.Direction.Z) - 1) < 1e-9) _rotation += angle * Math.Sign(axis.Direction.Z);
            return true;
        }
    }

    public partial class LocationCurve : Location
    {
        private Curve _curve;

        public LocationCurve(Curve curve) { _curve = curve; }

        public Curve Curve
        {
            get => _curve;
            set { CheckModifiable(); _curve = value; }
        }

        public override bool Move(XYZ translation) { CheckModifiable(); _curve = _curve.CreateTransformed(Transform.CreateTranslation(translation)); return true; }

        public override bool Rotate(Line axis, double angle)
        {
            CheckModifiable();
            _curve = _curve.CreateTransformed(Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin));
            return true;
        }
    }
}
