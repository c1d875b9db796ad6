// Замена Revit API (хост недоступен): Viewport — видовой экран вида на листе (центр и габарит на бумаге)
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Viewport : Element
    {
        private XYZ _center;

        private Viewport(Document document, ViewSheet sheet, View view, XYZ center)
            : base(document, BuiltInCategory.OST_Viewports, view.Name)
        {
            SheetId = sheet.Id;
            ViewId = view.Id;
            OwnerViewId = sheet.Id;
            _center = center;
            TypeId = GetValidTypes().FirstOrDefault() ?? ElementId.InvalidElementId;
        }

        public ElementId SheetId { get; }
        public ElementId ViewId { get; }

        /// <summary>
        /// Вид можно разместить, если лист и вид существуют, вид печатаемый, не шаблон, не лист и не спецификация
        /// (для неё — ScheduleSheetInstance) и ещё не размещён на листе (кроме легенд).
        /// </summary>
        public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId)
        {
            if (document == null || !(document.GetElement(viewSheetId) is ViewSheet)) return false;
            if (!(document.GetElement(viewId) is View view) || view.IsTemplate || view is ViewSheet || view is ViewSchedule || !view.CanBePrinted) return false;
            return view.ViewType == ViewType.Legend || !document.AllElements.OfType<Viewport>().Any(v => v.IsValidObject && v.ViewId == viewId);
        }

        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(document));
            if (point == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(point));
            if (!CanAddViewToSheet(document, viewSheetId, viewId))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot be added to the sheet.", nameof(viewId));
            document.CheckModifiable();
            return new Viewport(document, (ViewSheet)document.GetElement(viewSheetId), (View)document.GetElement(viewId), point);
        }

        public XYZ GetBoxCenter() => _center;

        public void SetBoxCenter(XYZ newCenterPoint)
        {
            if (newCenterPoint == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(newCenterPoint));
            Document.CheckModifiable();
            _center = new XYZ(newCenterPoint.X, newCenterPoint.Y, 0);
        }

        /// <summary>Габарит на листе: Outline вида вокруг центра экрана.</summary>
        public Outline GetBoxOutline()
        {
            var o = (Document.GetElement(ViewId) as View)?.Outline ?? new BoundingBoxUV();
            return new Outline(new XYZ(_center.X + o.Min.U, _center.Y + o.Min.V, 0), new XYZ(_center.X + o.Max.U, _center.Y + o.Max.V, 0));
        }

        protected internal override bool DependsOn(ElementId id) => id == ViewId;
    }
}
