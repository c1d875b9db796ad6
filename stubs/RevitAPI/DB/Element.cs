// Замена Revit API (хост недоступен): Element — элемент документа (параметры, геометрия, расширенное хранилище)
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Элемент регистрируется в документе в своём конструкторе (сторона хоста: new Wall(doc, …)).
    /// Всё изменяемое состояние лежит в полях элемента: транзакция снимает их копию при Start и возвращает при RollBack.
    /// </summary>
    public partial class Element : IDisposable
    {
        private string _name = string.Empty;
        private readonly List<Parameter> _parameters = new List<Parameter>();
        private readonly Dictionary<Definition, object> _parameterValues = new Dictionary<Definition, object>();
        private readonly Dictionary<Guid, Entity> _entities = new Dictionary<Guid, Entity>();
        private readonly List<GeometryObject> _geometry = new List<GeometryObject>();
        private Location _location;
        internal bool _isValid = true;

        /// <summary>Создаёт элемент и добавляет его в документ (сторона хоста и тестов).</summary>
        public Element(Document document, BuiltInCategory category = BuiltInCategory.INVALID, string name = null)
        {
            // Revit's Element has no public constructor. Here any element given a non-null
            // document registers itself at once and takes the next id.
            Document = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(document));
            Category = category == BuiltInCategory.INVALID ? null : Category.GetCategory(document, category);
            _name = name ?? string.Empty;
            document.Register(this);
        }

        public Document Document { get; }
        public ElementId Id { get; internal set; }
        public string UniqueId { get; internal set; }
        public bool IsValidObject => _isValid;

        public Category Category { get; protected internal set; }

        public virtual string Name
        {
            get => _name;
            set
            {
                Document.CheckModifiable();
                SetNameCore(value);
            }
        }

        /// <summary>Имя без проверки транзакции (для хоста и наследников).</summary>
        protected internal void SetNameCore(string value)
        {
            _name = value ?? string.Empty;
            var typeName = _parameters.FirstOrDefault(p => (p.Definition as InternalDefinition)?.BuiltInParameter == BuiltInParameter.SYMBOL_NAME_PARAM);
            if (typeName != null) _parameterValues[typeName.Definition] = _name;
        }

        public ElementId LevelId { get; protected internal set; } = ElementId.InvalidElementId;
        public ElementId OwnerViewId { get; protected internal set; } = ElementId.InvalidElementId;
        public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;

        /// <summary>Тип элемента (ElementType); задаёт наследник или хост.</summary>
        protected internal ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public ElementId GetTypeId() => TypeId;

        /// <summary>Типы той же категории, что и элемент (их можно назначить через ChangeTypeId).</summary>
        public ISet<ElementId> GetValidTypes() =>
            new HashSet<ElementId>(Document.AllElements.OfType<ElementType>().Where(t => t.IsValidObject && Category != null && t.Category == Category).Select(t => t.Id));

        public ElementId ChangeTypeId(ElementId typeId)
        {
            if (!(Document.GetElement(typeId) is ElementType) || !GetValidTypes().Contains(typeId))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not valid for this element.", nameof(typeId));
            Document.CheckModifiable();
            TypeId = typeId;
            return Id;
        }

        public Location Location
        {
            get => _location;
            protected internal set
            {
                _location = value;
                if (value != null) value.Owner = this;
            }
        }

        public void Dispose() { }

        /// <summary>Удаляется ли элемент вместе с элементом id (например, экземпляр на удаляемой основе).</summary>
        protected internal virtual bool DependsOn(ElementId id) => false;

        // ---------- Параметры ----------

        /// <summary>Добавляет параметр элементу (сторона хоста: параметры типа, проекта, общие).</summary>
        public Parameter AddParameter(Definition definition, StorageType storageType, object value = null, bool isReadOnly = false)
        {
            // Revit has no such method. A second call with the same definition returns the
            // existing parameter unchanged, so the new value, storage type and read-only flag are
            // ignored.
            var existing = _parameters.FirstOrDefault(p => p.Definition == definition);
            if (existing != null) return existing;
            var p = new Parameter(this, definition, storageType, isReadOnly);
            _parameters.Add(p);
            _parameterValues[definition] = NormalizeValue(storageType, value);
            return p;
        }

        public Parameter AddParameter(string name, StorageType storageType, object value = null, bool isReadOnly = false, ForgeTypeId dataType = null, Guid? sharedGuid = null) =>
            AddParameter(new InternalDefinition(name, dataType, sharedGuid), storageType, value, isReadOnly);

        public Parameter AddParameter(BuiltInParameter builtInParameter, StorageType storageType, object value = null, bool isReadOnly = false, ForgeTypeId dataType = null)
        {
            var existing = get_Parameter(builtInParameter);
            if (existing != null) return existing;
            return AddParameter(new InternalDefinition(builtInParameter, null, dataType), storageType, value, isReadOnly);
        }

        /// <summary>Убирает параметр (снятие привязки параметра проекта).</summary>
        internal void RemoveParameter(Definition definition)
        {
            _parameters.RemoveAll(p => p.Definition == definition);
            _parameterValues.Remove(definition);
        }

        private static object NormalizeValue(StorageType storageType, object value)
        {
            if (value == null) return null;
            switch (storageType)
            {
                case StorageType.Double: return Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
                // A bool stored as Integer becomes 1 or 0. Other values go through
                // invariant-culture conversion, so the string "2.5" with Double storage gives 2.5.
                case StorageType.Integer: return value is bool b ? (b ? 1 : 0) : Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture);
                case StorageType.String: return value.ToString();
                case StorageType.ElementId: return value is ElementId id ? id : new ElementId(Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture));
                default: return value;
            }
        }

        internal object GetParameterValue(Definition definition) => _parameterValues.TryGetValue(definition, out var v) ? v : null;
        internal void SetParameterValue(Definition definition, object value) { _parameterValues[definition] = value; OnParameterChanged(definition); }

        /// <summary>Задание значения без транзакции и проверки «только чтение» (сторона хоста и наследников).</summary>
        protected internal void SetParameterValueCore(Parameter parameter, object value) => _parameterValues[parameter.Definition] = NormalizeValue(parameter.StorageType, value);

        /// <summary>Крючок для наследников, значения которых зависят от параметров.</summary>
        protected virtual void OnParameterChanged(Definition definition) { }

        public Parameter get_Parameter(BuiltInParameter parameterId) =>
            parameterId == BuiltInParameter.INVALID ? null : _parameters.FirstOrDefault(p => (p.Definition as InternalDefinition)?.BuiltInParameter == parameterId);

        public Parameter LookupParameter(string name) => _parameters.FirstOrDefault(p => p.Definition.Name == name);

        public ParameterSet Parameters => new ParameterSet(_parameters);

        // ---------- Геометрия ----------

        /// <summary>Задаёт собственную геометрию элемента (сторона хоста; в Revit такого метода нет).</summary>
        public void SetGeometry(IEnumerable<GeometryObject> geometry)
        {
            _geometry.Clear();
            if (geometry != null) _geometry.AddRange(geometry);
        }

        public void SetGeometry(params GeometryObject[] geometry) => SetGeometry((IEnumerable<GeometryObject>)geometry);

        /// <summary>Геометрия элемента в координатах модели; наследники строят её из своих данных.</summary>
        protected internal virtual IEnumerable<GeometryObject> BuildGeometry(Options options) => _geometry;

        /// <summary>null, если геометрии нет (как в Revit).</summary>
        public GeometryElement get_Geometry(Options options)
        {
            // The base BuildGeometry ignores options, so detail level and the other option
            // settings change nothing unless a subclass reads them. Revit builds geometry
            // according to the options.
            var objects = BuildGeometry(options ?? new Options())?.ToList();
            if (objects == null || objects.Count == 0) return null;
            var g = new GeometryElement(objects);
            g.SetOwner(Id);
            return g;
        }

        /// <summary>Габарит по осям модели: по геометрии, иначе по положению; null, если нет ни того ни другого.</summary>
        public BoundingBoxXYZ get_BoundingBox(View view) => ComputeBoundingBox(view);

        protected internal virtual BoundingBoxXYZ ComputeBoundingBox(View view)
        {
            var pts = new List<XYZ>();
            var geometry = BuildGeometry(new Options { View = view });
            if (geometry != null) foreach (var g in geometry) CollectPoints(g, pts);
            if (pts.Count == 0)
            {
                if (Location is LocationPoint lp && lp.Point != null) pts.Add(lp.Point);
                else if (Location is LocationCurve lc && lc.Curve != null && lc.Curve.IsBound) pts.AddRange(lc.Curve.Tessellate());
            }
            return BoundingBoxXYZ.FromPoints(pts);
        }

        internal static void CollectPoints(GeometryObject g, List<XYZ> pts)
        {
            switch (g)
            {
                case Solid s: foreach (var l in s.Loops) pts.AddRange(l); break;
                case Mesh m: pts.AddRange(m.Vertices); break;
                case Curve c: if (c.IsBound) pts.AddRange(c.Tessellate()); break;
                case Point p: pts.Add(p.Coord); break;
                case PolyLine pl: pts.AddRange(pl.GetCoordinates()); break;
                case PlanarFace f: pts.AddRange(f.Vertices); break;
                case GeometryInstance gi: foreach (var o in gi.GetInstanceGeometry()) CollectPoints(o, pts); break;
                case GeometryElement ge: foreach (var o in ge) CollectPoints(o, pts); break;
            }
        }

        /// <summary>Перенос/поворот: положение и собственная геометрия; наследники переносят свои данные.</summary>
        protected internal virtual void TransformBy(Transform transform, Line rotationAxis, double angle)
        {
            if (Location is LocationPoint lp)
            {
                if (rotationAxis != null) lp.Rotate(rotationAxis, angle); else lp.Move(transform.Origin);
            }
            else if (Location is LocationCurve lc)
            {
                lc.Curve = lc.Curve.CreateTransformed(transform);
            }
            TransformOwnGeometry(_geometry, transform);
        }

        internal static void TransformOwnGeometry(List<GeometryObject> geometry, Transform transform)
        {
            for (var i = 0; i < geometry.Count; i++) geometry[i] = geometry[i].TransformedBy(transform);
        }

        // ---------- Видимость ----------

        public bool IsHidden(View view) => view != null && view.IsHiddenInView(Id);
        /// <summary>
        /// Returns true for every element other than views and element types, whatever the view. In
        /// Revit the answer depends on whether the element can be hidden in the given view.
        /// </summary>
        public bool CanBeHidden(View view) => !(this is View) && !(this is ElementType);

        // ---------- Расширенное хранилище ----------

        /// <summary>Копия сущности схемы; недействительная сущность (IsValid() == false), если её нет.</summary>
        public Entity GetEntity(Schema schema)
        {
            if (schema == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(schema));
            if (!schema.ReadAccessGranted()) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Read access to the schema is not granted.");
            return _entities.TryGetValue(schema.GUID, out var e) ? e.Copy() : new Entity();
        }

        public void SetEntity(Entity entity)
        {
            if (entity == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(entity));
            if (!entity.IsValid()) throw new Autodesk.Revit.Exceptions.ArgumentException("The entity is not valid.", nameof(entity));
            if (!entity.Schema.WriteAccessGranted()) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Write access to the schema is not granted.");
            Document.CheckModifiable();
            _entities[entity.SchemaGUID] = entity.Copy();
        }

        public bool DeleteEntity(Schema schema)
        {
            if (schema == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(schema));
            if (!schema.WriteAccessGranted()) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Write access to the schema is not granted.");
            if (!_entities.ContainsKey(schema.GUID)) return false;
            Document.CheckModifiable();
            return _entities.Remove(schema.GUID);
        }

        public IList<Guid> GetEntitySchemaGuids() => _entities.Keys.ToList();

        public override string ToString() => $"{GetType().Name} {Id} \"{_name}\"";
    }

    public partial class ElementType : Element
    {
        public ElementType(Document document, string name, BuiltInCategory category = BuiltInCategory.INVALID, string familyName = null)
            : base(document, category, name)
        {
            // Revit's ElementType has no public constructor. Here the name and family name become
            // read-only SYMBOL_NAME_PARAM and SYMBOL_FAMILY_NAME_PARAM values, and SetNameCore
            // keeps the first in step with later renames.
            FamilyName = familyName ?? string.Empty;
            AddParameter(BuiltInParameter.SYMBOL_NAME_PARAM, StorageType.String, name, true);
            AddParameter(BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM, StorageType.String, FamilyName, true);
        }

        public virtual string FamilyName { get; protected internal set; }
    }

    /// <summary>Набор элементов (аргумент IExternalCommand.Execute).</summary>
    public partial class ElementSet : System.Collections.IEnumerable
    {
        /// <summary>
        /// Revit's ElementSet offers Insert, Erase, Size and more. This stub offers only
        /// enumeration, so a set created here stays empty.
        /// </summary>
        private readonly List<Element> _items = new List<Element>();
        public ElementSet() { }
        public System.Collections.IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
}
