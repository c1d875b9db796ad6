// Замена Revit API (хост недоступен): Entity — значения полей схемы (копия на элементе, откатывается транзакцией)
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    /// <summary>
    /// Как в Revit: Get/Set требуют точного типа (T для простого поля, IList&lt;T&gt; для массива, IDictionary&lt;K,V&gt; для словаря);
    /// для дробных полей нужны единицы (ForgeTypeId), значения хранятся во внутренних единицах.
    /// </summary>
    public partial class Entity : IDisposable
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        /// <summary>Недействительная сущность.</summary>
        public Entity() { }

        public Entity(Schema schema)
        {
            Schema = schema ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(schema));
        }

        public Entity(Entity other)
        {
            Schema = other.Schema;
            foreach (var pair in other._values) _values[pair.Key] = CopyValue(pair.Value);
        }

        public Schema Schema { get; }
        public Guid SchemaGUID => Schema?.GUID ?? Guid.Empty;
        public bool IsValid() => Schema != null && Schema.IsValidObject;

        internal Entity Copy() => new Entity(this);

        private static object CopyValue(object v)
        {
            switch (v)
            {
                case Entity e: return e.Copy();
                case System.Collections.IDictionary d:
                    var dt = d.GetType();
                    var nd = (System.Collections.IDictionary)Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(dt.GetGenericArguments()));
                    foreach (System.Collections.DictionaryEntry kv in d) nd[kv.Key] = CopyValue(kv.Value);
                    return nd;
                case System.Collections.IList l when !(v is string):
                    var lt = l.GetType();
                    var itemType = lt.IsArray ? lt.GetElementType() : lt.GetGenericArguments()[0];
                    var nl = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType));
                    foreach (var item in l) nl.Add(CopyValue(item));
                    return nl;
                default: return v;
            }
        }

        private Field Resolve(string fieldName)
        {
            // No read or write access level is checked here or in the other Resolve, so any caller
            // may Get or Set fields of a Vendor- or Application-level schema; Revit refuses such
            // access to an add-in that does not match the schema's vendor or application.
            if (!IsValid()) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The entity is not valid.");
            return Schema.GetField(fieldName) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The field '" + fieldName + "' does not exist in the schema.", nameof(fieldName));
        }

        private Field Resolve(Field field)
        {
            if (field == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(field));
            if (!IsValid()) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The entity is not valid.");
            if (field.Schema != Schema) throw new Autodesk.Revit.Exceptions.ArgumentException("The field does not belong to the entity's schema.", nameof(field));
            return field;
        }

        private static void CheckType<T>(Field field)
        {
            if (typeof(T) != field.AccessType)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The type " + typeof(T).Name + " does not match the field '" + field.FieldName + "' (" + field.AccessType.Name + ").");
        }

        private static void CheckUnits(Field field, ForgeTypeId unit)
        {
            if (field.NeedsUnits && (unit is null || unit.Empty()))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The field '" + field.FieldName + "' stores floating-point values: units are required.");
            if (!field.NeedsUnits && !(unit is null) && !unit.Empty())
                throw new Autodesk.Revit.Exceptions.ArgumentException("The field '" + field.FieldName + "' does not take units.");
            // Only checks that the unit is one this stub knows, not that it suits the field's
            // spec, so a length field read in degrees passes here; Revit throws when the unit is
            // not compatible with the field's spec.
            if (field.NeedsUnits && !UnitUtils.IsUnit(unit))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The unit is not valid.", nameof(unit));
        }

        private static object Scale(object value, ForgeTypeId unit, bool toInternal)
        {
            if (unit is null || unit.Empty()) return value;
            double F(double d) => toInternal ? UnitUtils.ConvertToInternalUnits(d, unit) : UnitUtils.ConvertFromInternalUnits(d, unit);
            switch (value)
            {
                case double d: return F(d);
                case float f: return (float)F(f);
                case XYZ p: return new XYZ(F(p.X), F(p.Y), F(p.Z));
                case UV uv: return new UV(F(uv.U), F(uv.V));
                case System.Collections.IDictionary dict:
                    var nd = (System.Collections.IDictionary)Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(dict.GetType().GetGenericArguments()));
                    foreach (System.Collections.DictionaryEntry kv in dict) nd[kv.Key] = Scale(kv.Value, unit, toInternal);
                    return nd;
                case System.Collections.IList list:
                    var lt = list.GetType();
                    var nl = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(lt.IsArray ? lt.GetElementType() : lt.GetGenericArguments()[0]));
                    foreach (var item in list) nl.Add(Scale(item, unit, toInternal));
                    return nl;
                default: return value;
            }
        }

        private static object DefaultValue(Field field)
        {
            if (field.ContainerType == ContainerType.Array) return Activator.CreateInstance(typeof(List<>).MakeGenericType(field.ValueType));
            if (field.ContainerType == ContainerType.Map) return Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(field.KeyType, field.ValueType));
            var t = field.ValueType;
            if (t == typeof(string)) return string.Empty;
            if (t == typeof(ElementId)) return ElementId.InvalidElementId;
            if (t == typeof(XYZ)) return XYZ.Zero;
            if (t == typeof(UV)) return UV.Zero;
            if (t == typeof(Entity)) return new Entity();
            return Activator.CreateInstance(t);
        }

        private T GetCore<T>(Field field, ForgeTypeId unit)
        {
            CheckType<T>(field);
            CheckUnits(field, unit);
            var v = _values.TryGetValue(field.FieldName, out var stored) ? CopyValue(stored) : DefaultValue(field);
            return (T)Scale(v, unit, false);
        }

        private void SetCore<T>(Field field, T value, ForgeTypeId unit)
        {
            CheckType<T>(field);
            CheckUnits(field, unit);
            if (value == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(value));
            _values[field.FieldName] = CopyValue(Scale(value, unit, true));
        }

        public T Get<T>(string fieldName) => GetCore<T>(Resolve(fieldName), null);
        public T Get<T>(Field field) => GetCore<T>(Resolve(field), null);
        public T Get<T>(string fieldName, ForgeTypeId unitTypeId) => GetCore<T>(Resolve(fieldName), unitTypeId);
        public T Get<T>(Field field, ForgeTypeId unitTypeId) => GetCore<T>(Resolve(field), unitTypeId);
        public void Set<T>(Field field, T value) => SetCore(Resolve(field), value, null);
        public void Set<T>(Field field, T value, ForgeTypeId unitTypeId) => SetCore(Resolve(field), value, unitTypeId);

        /// <summary>
        /// Empty in this stub, whereas Revit's Dispose releases the entity's native object.
        /// </summary>
        public void Dispose() { }
    }
}
