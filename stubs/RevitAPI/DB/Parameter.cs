// Замена Revit API (хост недоступен): Parameter и ParameterSet — значение хранится в элементе (откатывается транзакцией)
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public partial class Parameter
    {
        internal Parameter(Element element, Definition definition, StorageType storageType, bool isReadOnly)
        {
            Element = element;
            Definition = definition;
            StorageType = storageType;
            IsReadOnly = isReadOnly;
        }

        public Element Element { get; }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; }

        public ElementId Id => (Definition as InternalDefinition)?.Id ?? ElementId.InvalidElementId;

        public bool HasValue => Element.GetParameterValue(Definition) != null;

        private object Raw => Element.GetParameterValue(Definition);

        public double AsDouble() => StorageType == StorageType.Double && Raw is double d ? d : 0.0;
        public int AsInteger() => StorageType == StorageType.Integer && Raw is int i ? i : 0;
        public string AsString() => StorageType == StorageType.String ? Raw as string : null;
        public ElementId AsElementId() => StorageType == StorageType.ElementId && Raw is ElementId id ? id : ElementId.InvalidElementId;

        /// <summary>Значение в единицах проекта (длины — мм, площади — м², объёмы — м³), как его показывает Revit.</summary>
        public string AsValueString()
        {
            switch (StorageType)
            {
                case StorageType.Double:
                    if (!HasValue) return null;
                    var spec = Definition.DataType;
                    // Formats are fixed here: lengths are always whole millimetres with no unit
                    // symbol, and areas, volumes and angles always have two decimals and a symbol,
                    // while Revit formats by the document's unit settings.
                    if (spec == SpecTypeId.Length) return UnitUtils.ConvertFromInternalUnits(AsDouble(), UnitTypeId.Millimeters).ToString("0", CultureInfo.CurrentCulture);
                    if (spec == SpecTypeId.Area) return UnitUtils.ConvertFromInternalUnits(AsDouble(), UnitTypeId.SquareMeters).ToString("0.00", CultureInfo.CurrentCulture) + " м²";
                    if (spec == SpecTypeId.Volume) return UnitUtils.ConvertFromInternalUnits(AsDouble(), UnitTypeId.CubicMeters).ToString("0.00", CultureInfo.CurrentCulture) + " м³";
                    if (spec == SpecTypeId.Angle) return UnitUtils.ConvertFromInternalUnits(AsDouble(), UnitTypeId.Degrees).ToString("0.00", CultureInfo.CurrentCulture) + "°";
                    return AsDouble().ToString("0.###", CultureInfo.CurrentCulture);
                case StorageType.Integer:
                    if (!HasValue) return null;
                    // Yes/No values always come out as these Russian words whatever the culture,
                    // while Revit's wording follows its interface language.
                    if (Definition.DataType == SpecTypeId.Boolean.YesNo) return AsInteger() != 0 ? "Да" : "Нет";
                    return AsInteger().ToString(CultureInfo.CurrentCulture);
                case StorageType.String:
                    return AsString();
                case StorageType.ElementId:
                    var id = AsElementId();
                    if (id == ElementId.InvalidElementId) return null;
                    return Element.Document.GetElement(id)?.Name ?? id.ToString();
                default:
                    return null;
            }
        }

        public bool Set(double value) => SetValue(StorageType.Double, value);
        public bool Set(int value) => SetValue(StorageType.Integer, value);
        public bool Set(string value) => SetValue(StorageType.String, value);

        /// <summary>Как в Revit: только для чтения — исключение, несовпадение типа хранения — false.</summary>
        private bool SetValue(StorageType type, object value)
        {
            if (IsReadOnly) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is read-only.");
            Element.Document.CheckModifiable();
            if (type != StorageType) return false;
            Element.SetParameterValue(Definition, value);
            return true;
        }
    }

    public partial class ParameterSet : IEnumerable
    {
        private readonly List<Parameter> _items;
        public ParameterSet() { _items = new List<Parameter>(); }
        internal ParameterSet(IEnumerable<Parameter> items) { _items = new List<Parameter>(items); }
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
}
