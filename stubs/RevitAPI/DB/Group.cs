// Замена Revit API (хост недоступен): Group и GroupType — группа модели и её тип
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Group : Element
    {
        private readonly List<ElementId> _members;

        /// <summary>Сторона хоста; код плагина создаёт через Document.Create.NewGroup.</summary>
        public Group(Document document, GroupType groupType, IEnumerable<ElementId> memberIds)
            : base(document, BuiltInCategory.OST_IOSModelGroups, groupType.Name)
        {
            _members = memberIds.ToList();
            TypeId = groupType.Id;
        }

        public GroupType GroupType => Document.GetElement(TypeId) as GroupType;
    }

    public partial class GroupType : ElementType
    {
        public GroupType(Document document, string name)
            : base(document, name, BuiltInCategory.OST_IOSModelGroups, "Группа модели")
        {
        }
    }
}
