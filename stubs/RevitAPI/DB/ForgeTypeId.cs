// Замена Revit API (хост недоступен): ForgeTypeId, UnitTypeId, SpecTypeId, UnitUtils — единицы с настоящими коэффициентами
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId() : this(string.Empty) { }
        public ForgeTypeId(string typeId) { TypeId = typeId ?? string.Empty; }

        public string TypeId { get; }
        public bool Empty() => TypeId.Length == 0;

        /// <summary>Идентификатор без версии ("autodesk.unit.unit:millimeters").</summary>
        private string Key { get { var i = TypeId.IndexOf('-'); return i < 0 ? TypeId : TypeId.Substring(0, i); } }

        public bool Equals(ForgeTypeId other) => !(other is null) && other.Key == Key;
        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => Key.GetHashCode();
        public override string ToString() => TypeId;
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
    }

    public static partial class UnitTypeId
    {
        private static ForgeTypeId U(string name) => new ForgeTypeId("autodesk.unit.unit:" + name + "-1.0.1");

        public static ForgeTypeId General => U("general");
        public static ForgeTypeId Millimeters => U("millimeters");
        public static ForgeTypeId Centimeters => U("centimeters");
        public static ForgeTypeId Decimeters => U("decimeters");
        public static ForgeTypeId Meters => U("meters");
        public static ForgeTypeId Feet => U("feet");
        public static ForgeTypeId Inches => U("inches");
        public static ForgeTypeId SquareMillimeters => U("squareMillimeters");
        public static ForgeTypeId SquareCentimeters => U("squareCentimeters");
        public static ForgeTypeId SquareMeters => U("squareMeters");
        public static ForgeTypeId SquareFeet => U("squareFeet");
        public static ForgeTypeId CubicMeters => U("cubicMeters");
        public static ForgeTypeId CubicFeet => U("cubicFeet");
        public static ForgeTypeId Degrees => U("degrees");
        public static ForgeTypeId Radians => U("radians");
        public static ForgeTypeId Percentage => U("percentage");
        public static ForgeTypeId Kilonewtons => U("kilonewtons");
        public static ForgeTypeId Newtons => U("newtons");
    }

    public static partial class SpecTypeId
    {
        private static ForgeTypeId S(string name) => new ForgeTypeId("autodesk.spec.aec:" + name + "-2.0.0");

        public static ForgeTypeId Number => new ForgeTypeId("autodesk.spec:spec.double-2.0.0");
        public static ForgeTypeId Length => S("length");
        public static ForgeTypeId Area => S("area");
        public static ForgeTypeId Volume => S("volume");
        public static ForgeTypeId Angle => S("angle");

        public static partial class Int
        {
            public static ForgeTypeId Integer => new ForgeTypeId("autodesk.spec:spec.int64-2.0.0");
        }

        public static partial class String
        {
            public static ForgeTypeId Text => new ForgeTypeId("autodesk.spec:spec.string-2.0.0");
        }

        public static partial class Boolean
        {
            public static ForgeTypeId YesNo => new ForgeTypeId("autodesk.spec:spec.bool-1.0.0");
        }
    }

    public static partial class UnitUtils
    {
        /// <summary>Сколько внутренних единиц Revit (футы, радианы, …) в одной единице unitTypeId.</summary>
        private static readonly Dictionary<ForgeTypeId, double> InternalPerUnit = new Dictionary<ForgeTypeId, double>
        {
            { UnitTypeId.General, 1.0 },
            { UnitTypeId.Feet, 1.0 },
            { UnitTypeId.Inches, 1.0 / 12.0 },
            { UnitTypeId.Millimeters, 1.0 / 304.8 },
            { UnitTypeId.Centimeters, 1.0 / 30.48 },
            { UnitTypeId.Decimeters, 1.0 / 3.048 },
            { UnitTypeId.Meters, 1.0 / 0.3048 },
            { UnitTypeId.SquareFeet, 1.0 },
            { UnitTypeId.SquareMillimeters, 1.0 / (304.8 * 304.8) },
            { UnitTypeId.SquareCentimeters, 1.0 / (30.48 * 30.48) },
            { UnitTypeId.SquareMeters, 1.0 / (0.3048 * 0.3048) },
            { UnitTypeId.CubicFeet, 1.0 },
            { UnitTypeId.CubicMeters, 1.0 / (0.3048 * 0.3048 * 0.3048) },
            { UnitTypeId.Radians, 1.0 },
            { UnitTypeId.Degrees, Math.PI / 180.0 },
            { UnitTypeId.Percentage, 0.01 },
            // Сила: внутренняя единица Revit — кг·фут/с².
            { UnitTypeId.Newtons, 1.0 / 0.3048 },
            { UnitTypeId.Kilonewtons, 1000.0 / 0.3048 },
        };

        private static double Factor(ForgeTypeId unitTypeId)
        {
            // Only the units in the table above are accepted, so any other Revit unit, such as
            // kilograms or foot-pounds, throws here and IsUnit returns false for it; Revit's
            // UnitUtils converts every measurable unit it defines.
            if (unitTypeId is null || !InternalPerUnit.TryGetValue(unitTypeId, out var f))
                throw new Autodesk.Revit.Exceptions.ArgumentException("unitTypeId is not a measurable unit.", nameof(unitTypeId));
            return f;
        }

        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value * Factor(unitTypeId);
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value / Factor(unitTypeId);
        public static bool IsUnit(ForgeTypeId unitTypeId) => !(unitTypeId is null) && InternalPerUnit.ContainsKey(unitTypeId);
    }
}
