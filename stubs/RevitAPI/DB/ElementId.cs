// Замена Revit API (хост недоступен): ElementId — идентификатор элемента (64 бита, как в Revit 2024+)
using System;

namespace Autodesk.Revit.DB
{
    public partial class ElementId : IComparable<ElementId>, IEquatable<ElementId>
    {
        public ElementId(long id) { Value = id; }
        public ElementId(int id) { Value = id; }
        public ElementId(BuiltInCategory id) { Value = (long)id; }
        public ElementId(BuiltInParameter id) { Value = (long)id; }

        public static ElementId InvalidElementId => new ElementId(-1L);

        public long Value { get; }

        public int CompareTo(ElementId other) => other is null ? 1 : Value.CompareTo(other.Value);
        public bool Equals(ElementId other) => !(other is null) && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);

        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
        public static bool operator <(ElementId a, ElementId b) => a.CompareTo(b) < 0;
        public static bool operator >(ElementId a, ElementId b) => a.CompareTo(b) > 0;
        public static bool operator <=(ElementId a, ElementId b) => a.CompareTo(b) <= 0;
        public static bool operator >=(ElementId a, ElementId b) => a.CompareTo(b) >= 0;
    }
}
