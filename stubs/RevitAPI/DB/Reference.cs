// Замена Revit API (хост недоступен): Reference — ссылка на элемент (и его грань/ребро)
using System;

namespace Autodesk.Revit.DB
{
    public enum ElementReferenceType { REFERENCE_TYPE_NONE = 0, REFERENCE_TYPE_LINEAR = 1, REFERENCE_TYPE_SURFACE = 2 }

    public partial class Reference
    {
        public Reference(Element element) : this(element.Id) { _uniqueId = element.UniqueId; }

        internal Reference(ElementId elementId, ElementReferenceType type = ElementReferenceType.REFERENCE_TYPE_NONE, int index = -1)
        {
            ElementId = elementId ?? ElementId.InvalidElementId;
            ElementReferenceType = type;
            _index = index;
        }

        private readonly string _uniqueId;
        private readonly int _index;

        public ElementId ElementId { get; }
        internal int Index => _index;
        public ElementReferenceType ElementReferenceType { get; }
    }
}
