// Замена Revit API (хост недоступен): ViewSheet — лист с основной надписью, видовыми экранами и спецификациями
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class ViewSheet : View
    {
        private string _sheetNumber;

        /// <summary>Лист с номером sheetNumber (сторона хоста).</summary>
        public ViewSheet(Document document, string sheetNumber, string name)
            : base(document, ViewType.DrawingSheet, name)
        {
            Category = Category.GetCategory(document, BuiltInCategory.OST_Sheets);
            document.ParameterBindings.ApplyTo(this);
            _sheetNumber = sheetNumber ?? string.Empty;
        }

        /// <summary>Номер листа; как в Revit, он уникален в проекте.</summary>
        public string SheetNumber
        {
            get => _sheetNumber;
            set
            {
                if (string.IsNullOrWhiteSpace(value)) throw new Autodesk.Revit.Exceptions.ArgumentException("The sheet number cannot be empty.", nameof(value));
                if (Document.AllElements.OfType<ViewSheet>().Any(s => s != this && s.IsValidObject && string.Equals(s._sheetNumber, value, StringComparison.OrdinalIgnoreCase)))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("Sheet number must be unique.", nameof(value));
                Document.CheckModifiable();
                _sheetNumber = value;
            }
        }

        /// <summary>
        /// Новый лист «Без имени» с основной надписью titleBlockTypeId (InvalidElementId — без неё). Номер, как в Revit, —
        /// следующий за номером последнего созданного листа («A101», если листов нет).
        /// </summary>
        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(document));
            if (titleBlockTypeId == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(titleBlockTypeId));
            FamilySymbol symbol = null;
            if (titleBlockTypeId != ElementId.InvalidElementId)
            {
                symbol = document.GetElement(titleBlockTypeId) as FamilySymbol;
                if (symbol == null || symbol.Category?.BuiltInCategory != BuiltInCategory.OST_TitleBlocks)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The titleBlockTypeId is not a title block type.", nameof(titleBlockTypeId));
            }
            document.CheckModifiable();

            var sheets = document.AllElements.OfType<ViewSheet>().Where(s => s.IsValidObject).ToList();
            var numbers = new HashSet<string>(sheets.Select(s => s.SheetNumber), StringComparer.OrdinalIgnoreCase);
            var number = sheets.Count == 0 ? "A101" : NextNumber(sheets.Last().SheetNumber);
            while (numbers.Contains(number)) number = NextNumber(number);

            var sheet = new ViewSheet(document, number, "Без имени");
            if (symbol != null)
                new FamilyInstance(document, symbol, XYZ.Zero) { OwnerViewId = sheet.Id };
            return sheet;
        }

        /// <summary>Увеличивает число в конце номера («A101» → «A102», «9» → «10»).</summary>
        private static string NextNumber(string number)
        {
            var i = number.Length;
            while (i > 0 && char.IsDigit(number[i - 1])) i--;
            if (i == number.Length) return number + "1";
            var digits = number.Substring(i);
            var next = (long.Parse(digits) + 1).ToString().PadLeft(digits.Length, '0');
            return number.Substring(0, i) + next;
        }

        public ISet<ElementId> GetAllViewports() =>
            new HashSet<ElementId>(Document.AllElements.OfType<Viewport>().Where(v => v.IsValidObject && v.SheetId == Id).Select(v => v.Id));

        /// <summary>Габарит листа от начала координат — по основной надписи (SHEET_WIDTH и SHEET_HEIGHT её типа).</summary>
        public override BoundingBoxUV Outline
        {
            get
            {
                var titleBlock = Document.AllElements.OfType<FamilyInstance>()
                    .FirstOrDefault(e => e.IsValidObject && e.OwnerViewId == Id && e.Category?.BuiltInCategory == BuiltInCategory.OST_TitleBlocks);
                var width = titleBlock?.Symbol?.get_Parameter(BuiltInParameter.SHEET_WIDTH)?.AsDouble() ?? 0.0;
                var height = titleBlock?.Symbol?.get_Parameter(BuiltInParameter.SHEET_HEIGHT)?.AsDouble() ?? 0.0;
                return new BoundingBoxUV(0, 0, width, height);
            }
        }
    }
}
