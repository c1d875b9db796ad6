// Замена Revit API (хост недоступен): Reference — ссылка на элемент (и его грань/ребро)
using System;

namespace Autodesk.Revit.DB
{
    public enum ElementReferenceType { REFERENCE_TYPE_NONE = 0, REFERENCE_TYPE_LINEAR = 1, REFERENCE_TYPE_SURFACE = 2, REFERENCE_TYPE_FOREIGN = 3, REFERENCE_TYPE_INSTANCE = 4, REFERENCE_TYPE_CUT_EDGE = 5, REFERENCE_TYPE_MESH = 6 }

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
        public ElementId LinkedElementId => ElementId.InvalidElementId;
        public ElementReferenceType ElementReferenceType { get; }

        /// <summary>Точка выбора (для PickObject с точкой).</summary>
        public XYZ GlobalPoint { get; internal set; }

        public string ConvertToStableRepresentation(Document document)
        {
            var el = document.GetElement(ElementId);
            var uid = el?.UniqueId ?? _uniqueId ?? ElementId.ToString();
            if (ElementReferenceType == ElementReferenceType.REFERENCE_TYPE_SURFACE) return uid + ":" + _index + ":SURFACE";
            if (ElementReferenceType == ElementReferenceType.REFERENCE_TYPE_LINEAR) return uid + ":" + _index + ":LINEAR";
            return uid;
        }
    }
}
