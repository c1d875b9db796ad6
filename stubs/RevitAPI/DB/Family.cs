// Замена Revit API (хост недоступен): Family, FamilySymbol, FamilyInstance — семейства и их экземпляры
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    public partial class Family : Element
    {
        /// <summary>Загруженное семейство (сторона хоста). Как в Revit, у самого семейства нет категории: она в FamilyCategory.</summary>
        public Family(Document document, string name, BuiltInCategory familyCategory)
            : base(document, BuiltInCategory.INVALID, name)
        {
            FamilyCategory = Category.GetCategory(document, familyCategory);
        }

        public Category FamilyCategory { get; }
    }

    public partial class FamilySymbol : ElementType
    {
        /// <summary>
        /// Starts true, so every symbol made here is active from creation; in Revit a loaded symbol
        /// with no placed instances is usually inactive until Activate is called inside a
        /// transaction.
        /// </summary>
        private bool _isActive = true;

        /// <summary>Типоразмер семейства (сторона хоста); его геометрия (SetGeometry) — в собственных координатах.</summary>
        public FamilySymbol(Document document, Family family, string name)
            : base(document, name, family.FamilyCategory?.BuiltInCategory ?? BuiltInCategory.INVALID, family.Name)
        {
            Family = family;
        }

        public Family Family { get; }
        public override string FamilyName { get => Family?.Name ?? base.FamilyName; protected internal set => base.FamilyName = value; }
        public bool IsActive => _isActive;
        public void Activate() { Document.CheckModifiable(); _isActive = true; }

        /// <summary>Геометрия символа в его координатах (для GeometryInstance экземпляров).</summary>
        internal List<GeometryObject> SymbolGeometry(Options options) => base.BuildGeometry(options).ToList();

        protected internal override BoundingBoxXYZ ComputeBoundingBox(View view) => null;
    }

    public partial class FamilyInstance : Element
    {
        private FamilySymbol _symbol;

        /// <summary>Экземпляр в точке (сторона хоста); rotation — поворот вокруг вертикали, радианы.</summary>
        public FamilyInstance(Document document, FamilySymbol symbol, XYZ point, StructuralType structuralType = StructuralType.NonStructural,
            Element host = null, Level level = null, double rotation = 0)
            : base(document, symbol.Category?.BuiltInCategory ?? BuiltInCategory.INVALID, symbol.Name)
        {
            Init(symbol, structuralType, host, level);
            Location = new LocationPoint(point, rotation);
        }

        /// <summary>Экземпляр по кривой (балка, связь) — сторона хоста.</summary>
        public FamilyInstance(Document document, FamilySymbol symbol, Curve curve, StructuralType structuralType = StructuralType.Beam, Level level = null)
            : base(document, symbol.Category?.BuiltInCategory ?? BuiltInCategory.INVALID, symbol.Name)
        {
            Init(symbol, structuralType, null, level);
            Location = new LocationCurve(curve);
        }

        private void Init(FamilySymbol symbol, StructuralType structuralType, Element host, Level level)
        {
            _symbol = symbol;
            TypeId = symbol.Id;
            StructuralType = structuralType;
            Host = host;
            LevelId = level?.Id ?? (host as Level)?.Id ?? ElementId.InvalidElementId;
        }

        public FamilySymbol Symbol
        {
            get => _symbol;
            set
            {
                if (value == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(value));
                Document.CheckModifiable();
                _symbol = value;
                TypeId = value.Id;
            }
        }

        public StructuralType StructuralType { get; private set; }
        public Element Host { get; private set; }

        /// <summary>Из координат символа в модель: для точки — поворот и перенос, для кривой — ось X вдоль кривой от её начала.</summary>
        public Transform GetTransform()
        {
            if (Location is LocationPoint lp)
            {
                var t = Transform.CreateRotation(XYZ.BasisZ, lp.Rotation);
                t.Origin = lp.Point;
                return t;
            }
            if (Location is LocationCurve lc && lc.Curve != null && lc.Curve.IsBound)
            {
                var p0 = lc.Curve.GetEndPoint(0);
                var x = (lc.Curve.GetEndPoint(1) - p0).Normalize();
                var z = Math.Abs(x.Z) > 1 - 1e-9 ? XYZ.BasisX.Negate().CrossProduct(x).Normalize() : XYZ.BasisZ;
                var y = z.CrossProduct(x).Normalize();
                z = x.CrossProduct(y).Normalize();
                var t = Transform.Identity;
                t.Origin = p0; t.BasisX = x; t.BasisY = y; t.BasisZ = z;
                return t;
            }
            return Transform.Identity;
        }

        protected internal override bool DependsOn(ElementId id) => Host != null && Host.Id == id;

        /// <summary>Геометрия символа — как GeometryInstance (GetInstanceGeometry даёт координаты модели), плюс собственная.</summary>
        protected internal override IEnumerable<GeometryObject> BuildGeometry(Options options)
        {
            var result = new List<GeometryObject>();
            var symbolGeometry = _symbol?.SymbolGeometry(options);
            if (symbolGeometry != null && symbolGeometry.Count > 0) result.Add(new GeometryInstance(symbolGeometry, GetTransform(), _symbol));
            result.AddRange(base.BuildGeometry(options));
            return result;
        }
    }
}
