// Замена Revit API (хост недоступен): ParameterElement, SharedParameterElement — параметры проекта как элементы документа
using System;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class ParameterElement : Element
    {
        private readonly InternalDefinition _definition;

        protected internal ParameterElement(Document document, InternalDefinition definition)
            : base(document, BuiltInCategory.INVALID, definition.Name)
        {
            _definition = definition;
        }

        public InternalDefinition GetDefinition() => _definition;
    }

    /// <summary>Общий параметр в документе; создаётся при первой привязке ExternalDefinition.</summary>
    public partial class SharedParameterElement : ParameterElement
    {
        private SharedParameterElement(Document document, InternalDefinition definition) : base(document, definition) { }

        public Guid GuidValue => GetDefinition().SharedGuid.Value;

        public static SharedParameterElement Lookup(Document document, Guid guid) =>
            document.AllElements.OfType<SharedParameterElement>().FirstOrDefault(e => e.IsValidObject && e.GuidValue == guid);

        public static SharedParameterElement Create(Document document, ExternalDefinition sharedParameterDefinition)
        {
            if (sharedParameterDefinition == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(sharedParameterDefinition));
            document.CheckModifiable();
            return Lookup(document, sharedParameterDefinition.GUID)
                ?? new SharedParameterElement(document, new InternalDefinition(sharedParameterDefinition.Name, sharedParameterDefinition.GetDataType(), sharedParameterDefinition.GUID));
        }
    }
}
