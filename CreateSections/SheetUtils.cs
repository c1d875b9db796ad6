/*
 * Revit sheet helpers: find a title block type by family and type name, create a sheet from it,
 * pick free sheet numbers and names, and place up to three views on a sheet. Free numbers are
 * found by putting every numeric sheet number, plus any reserved ones, into a set. The smallest
 * positive integer missing from that set is then taken and added to it. Callers that reuse one set
 * get distinct numbers for several new sheets. TemplateWithOffsets bundles the per-view template,
 * types, name template, offsets and on/off flag.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace CreateSections
{
    public static class SheetUtils
    {
        /// <summary>
        /// Both names are compared case-insensitively; the result is null when nothing matches.
        /// </summary>
        public static FamilySymbol FindTitleblock(Document doc, string familyName, string typeName)
            => new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>()
                .FirstOrDefault(s =>
                    string.Equals(s.FamilyName, familyName, System.StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(s.Name, typeName, System.StringComparison.OrdinalIgnoreCase));

        public static ViewSheet CreateSheet(Document doc, FamilySymbol titleblock)
        {
            if (titleblock == null)
                throw new System.InvalidOperationException("Не найден тип основной надписи.");
            // An inactive symbol is activated before ViewSheet.Create uses its id.
            if (!titleblock.IsActive)
                titleblock.Activate();
            return ViewSheet.Create(doc, titleblock.Id);
        }

        public static string GetMinimalAvailableSheetNumber(
            Document doc,
            ISet<string> reservedNumbers = null)
        {
            var usedNumericNumbers = GetUsedNumericSheetNumbers(doc);

            if (reservedNumbers != null)
            {
                foreach (string reservedNumber in reservedNumbers)
                {
                    // Reserved numbers that do not parse as integers, such as "A-1", are ignored.
                    if (int.TryParse(reservedNumber, out int parsedReservedNumber))
                        usedNumericNumbers.Add(parsedReservedNumber);
                }
            }

            return GetMinimalAvailableSheetNumber(usedNumericNumbers);
        }

        public static HashSet<int> GetUsedNumericSheetNumbers(Document doc)
        {
            var usedNumbers = new HashSet<int>();

            foreach (ViewSheet vs in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>())
            {
                // Only whole-number sheet numbers count; one like "A101" is skipped.
                if (int.TryParse(vs.SheetNumber, out int parsedNumber))
                    usedNumbers.Add(parsedNumber);
            }

            return usedNumbers;
        }

        public static string GetMinimalAvailableSheetNumber(ISet<int> usedNumbers)
        {
            // Example: with {1, 2, 4} used, the loop stops at 3, adds 3 to the set and returns
            // "3". A null set always gives "1" and records nothing.
            int candidate = 1;
            while (usedNumbers != null && usedNumbers.Contains(candidate))
                candidate++;

            usedNumbers?.Add(candidate);
            return candidate.ToString();
        }

        public static void SetSheetNumberAndName(Document doc, ViewSheet sheet, string baseNumber, string baseName)
        {
            string number = baseNumber;
            int i = 1;
            // The sheet being renamed is excluded, so its own current number or name does not
            // count as a clash.
            var existingNumbers = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .Where(vs => vs.Id != sheet.Id)
                .Select(vs => vs.SheetNumber)
                .ToHashSet(System.StringComparer.OrdinalIgnoreCase);
            // Suffixes count up until the number is free. If "5" is taken, "5-1" is tried, then
            // "5-2". A blank base yields "-1", "-2" and so on.
            while (string.IsNullOrWhiteSpace(number) || existingNumbers.Contains(number))
                number = $"{baseNumber}-{i++}";

            sheet.SheetNumber = number;

            string name = baseName;
            i = 1;
            var existingNames = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .Where(vs => vs.Id != sheet.Id)
                .Select(vs => vs.Name)
                .ToHashSet(System.StringComparer.OrdinalIgnoreCase);
            // Names clash case-insensitively and get "_1", "_2" suffixes. Unlike numbers, a blank
            // name is not replaced.
            while (existingNames.Contains(name))
                name = $"{baseName}_{i++}";

            sheet.Name = name;
        }

        /// <summary>
        /// Positions are fixed sheet coordinates in feet. Only the first three list entries are
        /// looked at. An entry that fails CanPlace leaves its slot empty rather than shifting later
        /// views into it.
        /// </summary>
        public static void PlaceViews3(ViewSheet sheet, IList<View> views)
        {
            // Верх-лево, Верх-право, Вниз-центр
            XYZ pTopLeft = new XYZ(-0.25, 0.25, 0);
            XYZ pTopRight = new XYZ(0.25, 0.25, 0);
            XYZ pBottom = new XYZ(0.0, -0.20, 0);

            var placements = new List<(View view, XYZ pt)>();

            if (views.Count > 0 && CanPlace(views[0])) placements.Add((views[0], pTopLeft));
            if (views.Count > 1 && CanPlace(views[1])) placements.Add((views[1], pTopRight));
            if (views.Count > 2 && CanPlace(views[2])) placements.Add((views[2], pBottom));

            foreach (var pl in placements)
                Viewport.Create(sheet.Document, sheet.Id, pl.view.Id, pl.pt);
        }

        /// <summary>
        /// Rejects null views, templates, views that cannot be printed, and the project and system
        /// browsers.
        /// </summary>
        private static bool CanPlace(View v)
        {
            if (v == null) return false;
            if (v.IsTemplate) return false;                  // шаблоны не печатаются
            if (!v.CanBePrinted) return false;               // непечатаемые виды не размещаем
            if (v.ViewType == ViewType.ProjectBrowser)
                return false;                                // браузер проекта не размещаем
            if (v.ViewType == ViewType.SystemBrowser)        // и браузер систем тоже
                return false;
            return true;
        }
    }

    // Шаблон + имя + смещения
    public class TemplateWithOffsets
    {
        /// <summary>
        /// InvalidElementId marks a field as not chosen.
        /// </summary>
        public ElementId TemplateId { get; set; } = ElementId.InvalidElementId;
        public ElementId ViewFamilyTypeId { get; set; } = ElementId.InvalidElementId;
        public ElementId ViewportTypeId { get; set; } = ElementId.InvalidElementId;
        public string ViewNameTemplate { get; set; }
        public SectionOffsetSettings Offsets { get; set; } = SectionOffsetSettings.CreateDefault();
        /// <summary>
        /// New entries are enabled by default; CreateWallSet also treats a missing entry as
        /// enabled.
        /// </summary>
        public bool Enabled { get; set; } = true;
    }
}
