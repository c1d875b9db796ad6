// Замена Revit API (хост недоступен): расширенное хранилище — Schema, SchemaBuilder, FieldBuilder, Field, AccessLevel
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public = 1, Vendor = 2, Application = 3 }

    public enum ContainerType { Simple = 0, Array = 1, Map = 2 }

    /// <summary>Схемы общие для процесса (как в Revit): Lookup находит схему, построенную любым кодом.</summary>
    public partial class Schema : IDisposable
    {
        private static readonly Dictionary<Guid, Schema> Registry = new Dictionary<Guid, Schema>();
        private readonly List<Field> _fields;

        internal Schema(SchemaBuilder b, List<Field> fields)
        {
            GUID = b.Guid;
            SchemaName = b.Name;
            VendorId = b.VendorId ?? string.Empty;
            ApplicationGUID = b.ApplicationGuid;
            Documentation = b.Documentation ?? string.Empty;
            ReadAccessLevel = b.ReadAccess;
            WriteAccessLevel = b.WriteAccess;
            _fields = fields;
            foreach (var f in fields) f.Schema = this;
        }

        public Guid GUID { get; }
        public string SchemaName { get; }
        public string VendorId { get; }
        public Guid ApplicationGUID { get; }
        public string Documentation { get; }
        public AccessLevel ReadAccessLevel { get; }
        public AccessLevel WriteAccessLevel { get; }
        public bool IsValidObject { get; private set; } = true;

        public static Schema Lookup(Guid guid)
        {
            lock (Registry) return Registry.TryGetValue(guid, out var s) ? s : null;
        }

        internal static void Register(Schema schema)
        {
            lock (Registry)
            {
                if (Registry.ContainsKey(schema.GUID))
                    throw new Autodesk.Revit.Exceptions.InvalidOperationException("A schema with this GUID already exists.");
                Registry[schema.GUID] = schema;
            }
        }

        public Field GetField(string fieldName) => _fields.FirstOrDefault(f => f.FieldName == fieldName);

        /// <summary>
        /// Both access checks are fixed to true in this stub; Revit grants or denies them by
        /// comparing the schema's access levels, vendor id and application GUID with those of the
        /// calling add-in.
        /// </summary>
        public bool ReadAccessGranted() => true;
        public bool WriteAccessGranted() => true;

        /// <summary>
        /// Empty here, as are the Dispose methods of Field, FieldBuilder and SchemaBuilder; the
        /// Revit classes release their native objects in Dispose.
        /// </summary>
        public void Dispose() { }

        public override string ToString() => SchemaName;
    }

    public partial class Field : IDisposable
    {
        internal Field(string name, ContainerType containerType, Type keyType, Type valueType)
        {
            FieldName = name;
            ContainerType = containerType;
            KeyType = keyType;
            ValueType = valueType;
        }

        public string FieldName { get; }
        public ContainerType ContainerType { get; }
        public Type KeyType { get; }
        public Type ValueType { get; }
        public Schema Schema { get; internal set; }
        public string Documentation { get; internal set; } = string.Empty;
        internal ForgeTypeId Spec { get; set; }

        /// <summary>Требует ли поле единиц при чтении/записи (дробные значения со спецификацией).</summary>
        internal bool NeedsUnits => ValueType == typeof(double) || ValueType == typeof(float) || ValueType == typeof(XYZ) || ValueType == typeof(UV);

        /// <summary>Точный тип значения для Entity.Get/Set: T, IList&lt;T&gt; или IDictionary&lt;K,V&gt;.</summary>
        internal Type AccessType => ContainerType == ContainerType.Simple ? ValueType
            : ContainerType == ContainerType.Array ? typeof(IList<>).MakeGenericType(ValueType)
            : typeof(IDictionary<,>).MakeGenericType(KeyType, ValueType);

        public void Dispose() { }
    }

    public partial class FieldBuilder : IDisposable
    {
        internal FieldBuilder(Field field) { Field = field; }
        internal Field Field { get; }

        public FieldBuilder SetDocumentation(string documentation) { Field.Documentation = documentation ?? string.Empty; return this; }
        public FieldBuilder SetSpec(ForgeTypeId specTypeId) { Field.Spec = specTypeId; return this; }
        public void Dispose() { }
    }

    public partial class SchemaBuilder : IDisposable
    {
        private static readonly HashSet<Type> SimpleTypes = new HashSet<Type>
        {
            typeof(bool), typeof(byte), typeof(short), typeof(int), typeof(float), typeof(double),
            typeof(ElementId), typeof(Guid), typeof(string), typeof(XYZ), typeof(UV), typeof(Entity),
        };

        private readonly List<FieldBuilder> _fields = new List<FieldBuilder>();
        private bool _finished;

        public SchemaBuilder(Guid guid)
        {
            if (guid == Guid.Empty) throw new Autodesk.Revit.Exceptions.ArgumentException("The GUID is empty.", nameof(guid));
            Guid = guid;
        }

        internal Guid Guid { get; }
        internal string Name { get; private set; }
        internal string VendorId { get; private set; }
        internal Guid ApplicationGuid { get; private set; }
        internal string Documentation { get; private set; }
        internal AccessLevel ReadAccess { get; private set; } = AccessLevel.Public;
        internal AccessLevel WriteAccess { get; private set; } = AccessLevel.Vendor;

        public static bool AcceptableName(string name) => !string.IsNullOrEmpty(name) && Regex.IsMatch(name, "^[A-Za-z_][A-Za-z0-9_]*$");
        public static bool VendorIdIsValid(string vendorId) => !string.IsNullOrEmpty(vendorId) && Regex.IsMatch(vendorId, "^[A-Za-z0-9_.]+$");

        public SchemaBuilder SetSchemaName(string schemaName)
        {
            if (!AcceptableName(schemaName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The schema name is not acceptable.", nameof(schemaName));
            Name = schemaName;
            return this;
        }
        public SchemaBuilder SetDocumentation(string documentation) { Documentation = documentation; return this; }
        public SchemaBuilder SetReadAccessLevel(AccessLevel readAccessLevel) { ReadAccess = readAccessLevel; return this; }
        public SchemaBuilder SetWriteAccessLevel(AccessLevel writeAccessLevel) { WriteAccess = writeAccessLevel; return this; }

        public FieldBuilder AddSimpleField(string fieldName, Type fieldType) => Add(fieldName, ContainerType.Simple, null, fieldType);
        public FieldBuilder AddArrayField(string fieldName, Type fieldType) => Add(fieldName, ContainerType.Array, null, fieldType);

        public FieldBuilder AddMapField(string fieldName, Type keyType, Type valueType)
        {
            if (keyType == typeof(float) || keyType == typeof(double) || keyType == typeof(XYZ) || keyType == typeof(UV) || keyType == typeof(Entity))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The key type is not supported.", nameof(keyType));
            return Add(fieldName, ContainerType.Map, keyType, valueType);
        }

        private FieldBuilder Add(string name, ContainerType container, Type keyType, Type valueType)
        {
            if (!AcceptableName(name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The field name is not acceptable.", nameof(name));
            if (_fields.Any(f => f.Field.FieldName == name)) throw new Autodesk.Revit.Exceptions.ArgumentException("A field with this name already exists.", nameof(name));
            if (!SimpleTypes.Contains(valueType) || (keyType != null && !SimpleTypes.Contains(keyType)))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The field type is not supported.", nameof(valueType));
            var fb = new FieldBuilder(new Field(name, container, keyType, valueType));
            _fields.Add(fb);
            return fb;
        }

        public Schema Finish()
        {
            if (_finished) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The schema has already been finished.");
            if (!AcceptableName(Name)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The schema has no acceptable name.");
            if ((ReadAccess == AccessLevel.Vendor || WriteAccess == AccessLevel.Vendor) && !VendorIdIsValid(VendorId))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A vendor id is required for Vendor access level.");
            foreach (var f in _fields.Select(fb => fb.Field))
            {
                if (f.NeedsUnits && (f.Spec == null || f.Spec.Empty()))
                    throw new Autodesk.Revit.Exceptions.InvalidOperationException("The field '" + f.FieldName + "' needs a spec (FieldBuilder.SetSpec).");
            }
            var schema = new Schema(this, _fields.Select(fb => fb.Field).ToList());
            Schema.Register(schema);
            _finished = true;
            return schema;
        }

        public void Dispose() { }
    }
}
