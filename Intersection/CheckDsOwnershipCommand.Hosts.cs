/*
 * Collects the non-type elements visible in a given view that belong to the structural host
 * categories: walls, floors, structural columns, framing and foundations.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Intersection
{
    public partial class CheckDsOwnershipCommand
    {
        // Категории конструкций, которые взвешивает GetCategoryWeight.
        private static readonly BuiltInCategory[] HostCategories =
        {
            BuiltInCategory.OST_Walls,
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_StructuralColumns,
            BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_StructuralFoundation
        };

        private static IList<Element> GetHostElementsVisibleInView(Document doc, View view)
        {
            // Passing view.Id limits the collector to elements visible in that view.
            // WhereElementIsNotElementType drops the type elements of those categories.
            var collector = new FilteredElementCollector(doc, view.Id)
                .WherePasses(new ElementMulticategoryFilter(HostCategories))
                .WhereElementIsNotElementType();

            return collector.ToElements();
        }
    }
}
