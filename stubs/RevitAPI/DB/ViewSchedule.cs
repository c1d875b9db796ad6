// Замена Revit API (хост недоступен): ViewSchedule, ScheduleDefinition, ScheduleField, ScheduleFilter — спецификация с полями и фильтрами
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class ViewSchedule : View
    {
        private ScheduleDefinition _definition;

        /// <summary>Спецификация элементов категории category (сторона хоста); поля и фильтры задаются через Definition.</summary>
        public ViewSchedule(Document document, string name, BuiltInCategory category = BuiltInCategory.INVALID, bool isTemplate = false)
            : base(document, ViewType.Schedule, name, null, isTemplate)
        {
            Category = Category.GetCategory(document, BuiltInCategory.OST_Schedules);
            document.ParameterBindings.ApplyTo(this);
            _definition = new ScheduleDefinition(category == BuiltInCategory.INVALID ? ElementId.InvalidElementId : new ElementId(category));
        }

        public ScheduleDefinition Definition => _definition;

        protected internal override bool CanDuplicate(ViewDuplicateOption duplicateOption) => duplicateOption == ViewDuplicateOption.Duplicate;

        /// <summary>Копия: те же поля и фильтры, те же параметры (кроме встроенных) со значениями.</summary>
        protected internal override View DuplicateCore(ViewDuplicateOption duplicateOption)
        {
            var copy = new ViewSchedule(Document, DuplicateName()) { _definition = _definition.Copy() };
            foreach (Parameter p in Parameters)
            {
                if (p.Definition is InternalDefinition d && d.BuiltInParameter != BuiltInParameter.INVALID) continue;
                copy.SetParameterValueCore(copy.AddParameter(p.Definition, p.StorageType, null, p.IsReadOnly), GetParameterValue(p.Definition));
            }
            return copy;
        }

        /// <summary>Строки спецификации: элементы её категории, прошедшие все фильтры.</summary>
        internal IList<Element> GetRowElements()
        {
            if (_definition.CategoryId == ElementId.InvalidElementId) return new List<Element>();
            return new FilteredElementCollector(Document).OfCategoryId(_definition.CategoryId).WhereElementIsNotElementType()
                .Where(e => _definition.Filters.All(f => f.Passes(e, _definition.GetField(f.FieldId))))
                .ToList();
        }
    }

    public partial class ScheduleDefinition
    {
        private readonly List<ScheduleField> _fields = new List<ScheduleField>();
        private readonly List<ScheduleFilter> _filters = new List<ScheduleFilter>();
        private int _nextFieldId;

        internal ScheduleDefinition(ElementId categoryId) { CategoryId = categoryId; }

        public ElementId CategoryId { get; }
        internal IEnumerable<ScheduleFilter> Filters => _filters;

        public int GetFieldCount() => _fields.Count;
        public ScheduleField GetField(int index) => _fields[CheckIndex(index, _fields.Count)];
        public ScheduleField GetField(ScheduleFieldId fieldId) => _fields.FirstOrDefault(f => f.FieldId == fieldId);

        /// <summary>Поле по имени параметра элементов (сторона хоста; в Revit поле добавляют через SchedulableField).</summary>
        public ScheduleField AddField(string parameterName)
        {
            var field = new ScheduleField(new ScheduleFieldId(_nextFieldId++), parameterName);
            _fields.Add(field);
            return field;
        }

        public int GetFilterCount() => _filters.Count;

        /// <summary>Копия фильтра: изменение вступает в силу только через SetFilter (как в Revit).</summary>
        public ScheduleFilter GetFilter(int index) => _filters[CheckIndex(index, _filters.Count)].Copy();

        public void SetFilter(int index, ScheduleFilter filter)
        {
            CheckIndex(index, _filters.Count);
            _filters[index] = CheckFilter(filter).Copy();
        }

        public void AddFilter(ScheduleFilter filter) => _filters.Add(CheckFilter(filter).Copy());

        private ScheduleFilter CheckFilter(ScheduleFilter filter)
        {
            if (filter == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(filter));
            if (GetField(filter.FieldId) == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The filter's field is not in the schedule.", nameof(filter));
            return filter;
        }

        private static int CheckIndex(int index, int count)
        {
            if (index < 0 || index >= count) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(index));
            return index;
        }

        internal ScheduleDefinition Copy()
        {
            var copy = new ScheduleDefinition(CategoryId) { _nextFieldId = _nextFieldId };
            copy._fields.AddRange(_fields.Select(f => f.Copy()));
            copy._filters.AddRange(_filters.Select(f => f.Copy()));
            return copy;
        }
    }

    public partial class ScheduleFieldId : IEquatable<ScheduleFieldId>
    {
        public ScheduleFieldId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public bool Equals(ScheduleFieldId other) => !(other is null) && other.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => Equals(obj as ScheduleFieldId);
        public override int GetHashCode() => IntegerValue;
        public static bool operator ==(ScheduleFieldId a, ScheduleFieldId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ScheduleFieldId a, ScheduleFieldId b) => !(a == b);
    }

    public partial class ScheduleField
    {
        private readonly string _name;

        internal ScheduleField(ScheduleFieldId fieldId, string name)
        {
            FieldId = fieldId;
            _name = name ?? string.Empty;
            ColumnHeading = _name;
        }

        public ScheduleFieldId FieldId { get; }
        public string ColumnHeading { get; set; }

        /// <summary>Ширина столбца на листе, футы.</summary>
        public double GridColumnWidth { get; set; } = 25.0 / 304.8;

        /// <summary>Имя параметра поля.</summary>
        public string GetName() => _name;

        internal ScheduleField Copy() => new ScheduleField(FieldId, _name) { ColumnHeading = ColumnHeading, GridColumnWidth = GridColumnWidth };
    }

    /// <summary>
    /// LessThanOrEqual, which Revit's enum has as value 5, has no member here. A filter cast from 5
    /// falls to the default branch of Passes, where it tests c &lt;= 0.
    /// </summary>
    public enum ScheduleFilterType
    {
        Equal = 0, NotEqual = 1, GreaterThan = 2, GreaterThanOrEqual = 3, LessThan = 4,
        Contains = 6, NotContains = 7, BeginsWith = 8, NotBeginsWith = 9, EndsWith = 10, NotEndsWith = 11,
        HasParameter = 12, HasValue = 13, HasNoValue = 14,
    }

    public partial class ScheduleFilter
    {
        private string _value;

        /// <summary>
        /// The value is required here and must be a string, even for HasParameter, HasValue and
        /// HasNoValue. Revit also has a constructor that takes no value, and overloads that take
        /// int, double and ElementId values.
        /// </summary>
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, string value)
        {
            FieldId = fieldId ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(fieldId));
            FilterType = filterType;
            _value = value ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(value));
        }

        public ScheduleFieldId FieldId { get; set; }
        public ScheduleFilterType FilterType { get; set; }
        /// <summary>
        /// This is always true in this stub, because the constructor and SetValue both reject null.
        /// In Revit, it is true only for filters that hold a string value.
        /// </summary>
        public bool IsStringValue => _value != null;

        public string GetStringValue() => _value ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The filter has no string value.");

        public void SetValue(string value) { _value = value ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(value)); }

        internal ScheduleFilter Copy() => new ScheduleFilter(FieldId, FilterType, _value);

        /// <summary>Проходит ли элемент фильтр: строковое сравнение без учёта регистра со значением параметра поля.</summary>
        internal bool Passes(Element element, ScheduleField field)
        {
            var p = field == null ? null : element.LookupParameter(field.GetName());
            var actual = p == null ? null : (p.StorageType == StorageType.String ? p.AsString() : p.AsValueString());
            var cmp = StringComparison.OrdinalIgnoreCase;
            var text = actual ?? string.Empty;
            switch (FilterType)
            {
                case ScheduleFilterType.HasParameter: return p != null;
                case ScheduleFilterType.HasValue: return !string.IsNullOrEmpty(actual);
                case ScheduleFilterType.HasNoValue: return string.IsNullOrEmpty(actual);
                case ScheduleFilterType.Equal: return p != null && string.Equals(text, _value, cmp);
                case ScheduleFilterType.NotEqual: return !string.Equals(text, _value, cmp);
                case ScheduleFilterType.Contains: return p != null && text.IndexOf(_value, cmp) >= 0;
                case ScheduleFilterType.NotContains: return text.IndexOf(_value, cmp) < 0;
                case ScheduleFilterType.BeginsWith: return p != null && text.StartsWith(_value, cmp);
                case ScheduleFilterType.NotBeginsWith: return !text.StartsWith(_value, cmp);
                case ScheduleFilterType.EndsWith: return p != null && text.EndsWith(_value, cmp);
                case ScheduleFilterType.NotEndsWith: return !text.EndsWith(_value, cmp);
                // GreaterThan, GreaterThanOrEqual and LessThan compare the parameter text as
                // case-insensitive ordinal strings. For example, "10" against "9" gives c < 0, so
                // 10 fails GreaterThan 9. Revit compares numeric fields by their numbers.
                default: return p != null && string.Compare(text, _value, cmp) is var c &&
                    (FilterType == ScheduleFilterType.GreaterThan ? c > 0 : FilterType == ScheduleFilterType.GreaterThanOrEqual ? c >= 0 :
                     FilterType == ScheduleFilterType.LessThan ? c < 0 : c <= 0);
            }
        }
    }

    public partial class ScheduleSheetInstance : Element
    {
        /// <summary>Высота строки спецификации на листе, футы.</summary>
        private const double RowHeight = 8.0 / 304.8;
        private XYZ _point;

        private ScheduleSheetInstance(Document document, ViewSheet sheet, ViewSchedule schedule, XYZ origin)
            : base(document, BuiltInCategory.OST_ScheduleGraphics, schedule.Name)
        {
            ScheduleId = schedule.Id;
            OwnerViewId = sheet.Id;
            _point = origin;
        }

        public ElementId ScheduleId { get; }

        /// <summary>Левый верхний угол таблицы на листе.</summary>
        public XYZ Point
        {
            get => _point;
            set
            {
                if (value == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(value));
                Document.CheckModifiable();
                _point = value;
            }
        }

        public static ScheduleSheetInstance Create(Document document, ElementId viewSheetId, ElementId scheduleId, XYZ origin)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(document));
            if (origin == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(origin));
            if (!(document.GetElement(viewSheetId) is ViewSheet sheet))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The viewSheetId is not a sheet.", nameof(viewSheetId));
            if (!(document.GetElement(scheduleId) is ViewSchedule schedule) || schedule.IsTemplate)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The scheduleId is not a schedule that can be placed on a sheet.", nameof(scheduleId));
            document.CheckModifiable();
            return new ScheduleSheetInstance(document, sheet, schedule, origin);
        }

        protected internal override bool DependsOn(ElementId id) => id == ScheduleId;

        /// <summary>Таблица на листе: ширина — сумма столбцов, высота — заголовок, шапка и строки.</summary>
        protected internal override BoundingBoxXYZ ComputeBoundingBox(View view)
        {
            if (!(Document.GetElement(ScheduleId) is ViewSchedule schedule)) return null;
            var width = Enumerable.Range(0, schedule.Definition.GetFieldCount()).Sum(i => schedule.Definition.GetField(i).GridColumnWidth);
            var height = (2 + schedule.GetRowElements().Count) * RowHeight;
            return new BoundingBoxXYZ { Min = new XYZ(_point.X, _point.Y - height, 0), Max = new XYZ(_point.X + width, _point.Y, 0) };
        }
    }
}
