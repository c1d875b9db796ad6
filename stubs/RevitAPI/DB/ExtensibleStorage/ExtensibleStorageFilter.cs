// Замена Revit API (хост недоступен): ExtensibleStorageFilter — элементы, у которых есть сущность схемы
using System;
using System.Linq;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public partial class ExtensibleStorageFilter : ElementQuickFilter
    {
        public ExtensibleStorageFilter(Guid schemaGuid) : this(schemaGuid, false) { }
        public ExtensibleStorageFilter(Guid schemaGuid, bool inverted) : base(inverted) { SchemaGuid = schemaGuid; }

        public Guid SchemaGuid { get; }

        internal override bool Matches(Element element) => element.GetEntitySchemaGuids().Contains(SchemaGuid);
    }
}
