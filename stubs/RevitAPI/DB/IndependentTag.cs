// Замена Revit API (хост недоступен): IndependentTag, TagOrientation — марка элемента на виде
namespace Autodesk.Revit.DB
{
    public enum TagOrientation { Horizontal = 0, Vertical = 1 }

    /// <summary>Марка на виде: ссылка на элемент, точка головки, тип марки (FamilySymbol категории марок).</summary>
    public partial class IndependentTag : Element
    {
        private readonly Reference _reference;

        internal IndependentTag(Document document, ElementId typeId, ElementId viewId, Reference reference, bool addLeader, TagOrientation orientation, XYZ point)
            : base(document, (document.GetElement(typeId) as ElementType)?.Category?.BuiltInCategory ?? BuiltInCategory.INVALID, string.Empty)
        {
            OwnerViewId = viewId;
            TypeId = typeId;
            _reference = reference;
            HasLeader = addLeader;
            TagOrientation = orientation;
            TagHeadPosition = point;
        }

        public static IndependentTag Create(Document document, ElementId symbolId, ElementId ownerDBViewId, Reference referenceToTag, bool addLeader, TagOrientation tagOrientation, XYZ pnt)
        {
            if (document == null || referenceToTag == null || pnt == null)
                throw new Autodesk.Revit.Exceptions.ArgumentNullException(document == null ? nameof(document) : referenceToTag == null ? nameof(referenceToTag) : nameof(pnt));
            if (!(document.GetElement(ownerDBViewId) is View view) || view.IsTemplate)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot host tags.", nameof(ownerDBViewId));
            // Any FamilySymbol passes this check, including types of model families, while Revit
            // throws when the given type is not a tag type.
            if (!(document.GetElement(symbolId) is FamilySymbol))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not a tag type.", nameof(symbolId));
            if (document.GetElement(referenceToTag) == null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The reference cannot be tagged.", nameof(referenceToTag));
            document.CheckModifiable();
            return new IndependentTag(document, symbolId, ownerDBViewId, referenceToTag, addLeader, tagOrientation, pnt);
        }

        public bool HasLeader { get; set; }
        public TagOrientation TagOrientation { get; set; }
        public XYZ TagHeadPosition { get; set; }

        /// <summary>
        /// The box shrinks to the single head point here, so it has zero size, while a Revit tag's
        /// box spans the drawn tag.
        /// </summary>
        protected internal override BoundingBoxXYZ ComputeBoundingBox(View view) => BoundingBoxXYZ.FromPoints(new[] { TagHeadPosition });
    }
}
