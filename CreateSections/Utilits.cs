using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using QuaviBex.RevitCommon;

namespace CreateSections
{
    // Общие операции над видами, листами и спецификациями для CreateSections.
    public static class Utilits
    {
        private const double Mm = 1.0 / 304.8;

        /// <summary>
        /// Returns false for a null or invalid id, a template the view rejects, or any API
        /// exception. In those cases the view's template is left as it was.
        /// </summary>
        public static bool TryApplyTemplate(View view, ElementId templateId)
        {
            if (view == null || templateId == null || templateId == ElementId.InvalidElementId)
                return false;

            try
            {
                if (!view.IsValidViewTemplate(templateId))
                    return false;

                view.ViewTemplateId = templateId;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Renames to name, name_1, name_2 and so on, taking the first name free among all other
        /// views, compared case-insensitively. Returns false for a blank name or when Revit rejects
        /// the name.
        /// </summary>
        public static bool TryRenameSafe(Document doc, View view, string name)
        {
            if (doc == null || view == null || string.IsNullOrWhiteSpace(name))
                return false;

            var existingNames = new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(v => v.Id != view.Id)
                .Select(v => v.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            string candidate = name;
            int i = 1;
            while (existingNames.Contains(candidate))
                candidate = $"{name}_{i++}";

            try
            {
                view.Name = candidate;
                return true;
            }
            catch
            {
                return false;
            }
        }

        // Горизонтальная рамка: ось X против viewDir (как у продольного разреза), Z к зрителю (сверху при lookDown).
        public static Transform BuildPlanFrame(XYZ origin, XYZ viewDir, bool lookDown)
        {
            // Only the horizontal part of viewDir is used. For example, viewDir (1,0,0) gives X =
            // (-1,0,0).
            var x = new XYZ(-viewDir.X, -viewDir.Y, 0).Normalize();
            var z = lookDown ? XYZ.BasisZ : -XYZ.BasisZ;

            var t = Transform.Identity;
            t.Origin = origin;
            t.BasisX = x;
            // Y = Z × X makes the frame right-handed (X × Y = Z). With lookDown and X = (-1,0,0),
            // Y = (0,-1,0).
            t.BasisY = z.CrossProduct(x).Normalize();
            t.BasisZ = z;
            return t;
        }

        /// <summary>
        /// Returns XYZ.Zero when there is no model bounding box. Callers cannot tell that apart
        /// from a real centre at the origin.
        /// </summary>
        public static XYZ GetElementCenter(Document doc, Element element)
        {
            var bb = element?.get_BoundingBox(null);
            if (bb == null)
                return XYZ.Zero;

            return (bb.Min + bb.Max) * 0.5;
        }

        public static bool IsBeamLike(FamilyInstance fi)
        {
            var cat = fi?.Category;
            return cat != null
                && cat.Id.ValueToLong() == (long)BuiltInCategory.OST_StructuralFraming
                && fi.Location is LocationCurve;
        }

        // Лист с тремя видами в проекционной связи: первый слева сверху, второй справа от него, третий под первым.
        public static ViewSheet CreateSheetWithViewsAligned(
            Document doc,
            ElementId titleblockTypeId,
            IList<View> views,
            string sheetNumber,
            string sheetName,
            IDictionary<ElementId, ElementId> viewportTypes,
            double sheetWidthMm,
            double sheetHeightMm,
            double marginXMm,
            double marginYMm)
        {
            // The final number and name may carry suffixes added for uniqueness.
            var sheet = CreateSheet(doc, titleblockTypeId, sheetNumber, sheetName);

            var viewports = new List<Viewport>();
            foreach (var view in views ?? new List<View>())
            {
                // Views that cannot go on this sheet are skipped. The first placeable view then
                // becomes the main one, so positions follow placement order and not indexes in
                // views.
                if (view == null || !Viewport.CanAddViewToSheet(doc, sheet.Id, view.Id))
                    continue;

                // Created at the origin and retyped before any size is read, so the later
                // measurements reflect the final viewport type.
                var vp = Viewport.Create(doc, sheet.Id, view.Id, XYZ.Zero);
                ApplyViewportType(vp, viewportTypes);
                viewports.Add(vp);
            }

            // Edges are measured from the sheet origin. For example, a 420 mm wide sheet with a 20
            // mm margin gives right = 400 mm, about 1.312 ft.
            double left = marginXMm * Mm;
            double right = (sheetWidthMm - marginXMm) * Mm;
            double top = (sheetHeightMm - marginYMm) * Mm;

            if (viewports.Count > 0)
            {
                var main = Size(viewports[0]);
                // Puts the main view's top-left corner at the top-left margin corner.
                var mainCenter = new XYZ(left + main.X / 2, top - main.Y / 2, 0);
                viewports[0].SetBoxCenter(mainCenter);

                if (viewports.Count > 1)
                {
                    var side = Size(viewports[1]);
                    // The second view sits one margin to the right of the main view. Staying
                    // inside the right margin takes priority over keeping that gap.
                    double x = Math.Min(left + main.X + marginXMm * Mm + side.X / 2, right - side.X / 2);
                    viewports[1].SetBoxCenter(new XYZ(x, mainCenter.Y, 0));
                }

                if (viewports.Count > 2)
                {
                    var below = Size(viewports[2]);
                    // The third view sits one margin below the main view. Its bottom edge is not
                    // limited.
                    viewports[2].SetBoxCenter(new XYZ(mainCenter.X, top - main.Y - marginYMm * Mm - below.Y / 2, 0));
                }
            }

            return sheet;
        }

        /// <summary>
        /// Uses fixed slots from PlaceViews3, then applies viewport types to every viewport on the
        /// sheet.
        /// </summary>
        public static ViewSheet CreateSheetWithViews(
            Document doc,
            ElementId titleblockTypeId,
            IList<View> views,
            string sheetNumber,
            string sheetName,
            IDictionary<ElementId, ElementId> viewportTypes)
        {
            var sheet = CreateSheet(doc, titleblockTypeId, sheetNumber, sheetName);
            SheetUtils.PlaceViews3(sheet, views);

            foreach (var id in sheet.GetAllViewports())
                ApplyViewportType(doc.GetElement(id) as Viewport, viewportTypes);

            return sheet;
        }

        /// <summary>
        /// Sets only writable string parameters found by name; others are skipped silently. A null
        /// value writes an empty string.
        /// </summary>
        public static void ApplySheetParameters(ViewSheet sheet, IEnumerable<SheetParameterValue> values)
        {
            foreach (var item in values ?? Enumerable.Empty<SheetParameterValue>())
                SetStringParameter(sheet, item?.Name, item?.Value);
        }

        public static void ApplyScheduleParameters(ViewSchedule schedule, IEnumerable<ScheduleParameterValue> values)
        {
            foreach (var item in values ?? Enumerable.Empty<ScheduleParameterValue>())
                SetStringParameter(schedule, item?.Name, item?.Value);
        }

        // Копия спецификации, в которой строковый фильтр по полю fieldName получает значение value.
        // Если такого фильтра в исходной спецификации нет, копия удаляется.
        public static ViewSchedule DuplicateAndRetargetExistingStringFilter(Document doc, ViewSchedule source, string fieldName, string value)
        {
            // Returns null without creating anything on bad arguments or when the source cannot be
            // duplicated.
            if (doc == null || source == null || string.IsNullOrWhiteSpace(fieldName))
                return null;

            if (!source.CanViewBeDuplicated(ViewDuplicateOption.Duplicate))
                return null;

            var copy = doc.GetElement(source.Duplicate(ViewDuplicateOption.Duplicate)) as ViewSchedule;
            if (copy == null)
                return null;

            var definition = copy.Definition;
            // Only the first string filter whose field name or column heading matches,
            // case-insensitively, is changed.
            for (int i = 0; i < definition.GetFilterCount(); i++)
            {
                var filter = definition.GetFilter(i);
                if (!filter.IsStringValue)
                    continue;

                var field = definition.GetField(filter.FieldId);
                if (field == null ||
                    !(string.Equals(field.GetName(), fieldName, StringComparison.OrdinalIgnoreCase) ||
                      string.Equals(field.ColumnHeading, fieldName, StringComparison.OrdinalIgnoreCase)))
                    continue;

                filter.SetValue(value ?? string.Empty);
                // The filter obtained is a copy; SetFilter stores the change in the definition.
                definition.SetFilter(i, filter);
                return copy;
            }

            // Without a matching filter, no duplicate is left in the model.
            doc.Delete(copy.Id);
            return null;
        }

        // Спецификации столбиком от правого верхнего угла листа.
        public static void PlaceSchedulesOnSheetAnchoredTopRight(Document doc, ViewSheet sheet, IList<ViewSchedule> schedules, double marginMm)
        {
            if (doc == null || sheet == null || schedules == null)
                return;

            var outline = sheet.Outline;
            double right = outline.Max.U - marginMm * Mm;
            double y = outline.Max.V - marginMm * Mm;

            foreach (var schedule in schedules)
            {
                if (schedule == null)
                    continue;

                // Placed at the right edge first so its size can be read. The code treats Point as
                // the top-left corner and then shifts it left by the width.
                var instance = ScheduleSheetInstance.Create(doc, sheet.Id, schedule.Id, new XYZ(right, y, 0));
                var bb = instance.get_BoundingBox(sheet);
                // Without a bounding box, width and height are 0, so the next schedule lands at
                // the same point.
                double width = bb == null ? 0.0 : bb.Max.X - bb.Min.X;
                double height = bb == null ? 0.0 : bb.Max.Y - bb.Min.Y;

                instance.Point = new XYZ(right - width, y, 0);
                y -= height + marginMm * Mm;
            }
        }

        public static void PlaceSchedulesOnSheet(Document doc, ViewSheet sheet, IList<ViewSchedule> schedules)
            => PlaceSchedulesOnSheetAnchoredTopRight(doc, sheet, schedules, 0.0);

        private static ViewSheet CreateSheet(Document doc, ElementId titleblockTypeId, string sheetNumber, string sheetName)
        {
            // An id that is missing, or that is not a FamilySymbol, leads to an
            // InvalidOperationException in SheetUtils.CreateSheet.
            var sheet = SheetUtils.CreateSheet(doc, doc.GetElement(titleblockTypeId ?? ElementId.InvalidElementId) as FamilySymbol);
            SheetUtils.SetSheetNumberAndName(doc, sheet, sheetNumber, sheetName);
            return sheet;
        }

        private static void ApplyViewportType(Viewport viewport, IDictionary<ElementId, ElementId> viewportTypes)
        {
            // Views without an entry keep the viewport type given at creation.
            if (viewport != null && viewportTypes != null && viewportTypes.TryGetValue(viewport.ViewId, out var typeId))
                viewport.ChangeTypeId(typeId);
        }

        private static XYZ Size(Viewport viewport)
        {
            var outline = viewport.GetBoxOutline();
            return outline.MaximumPoint - outline.MinimumPoint;
        }

        private static void SetStringParameter(Element element, string name, string value)
        {
            if (element == null || string.IsNullOrWhiteSpace(name))
                return;

            var p = element.LookupParameter(name);
            if (p == null || p.IsReadOnly || p.StorageType != StorageType.String)
                return;

            p.Set(value ?? string.Empty);
        }
    }
}
