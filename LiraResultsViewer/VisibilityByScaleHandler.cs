/*
 * External event handlers that hide or show DirectShape elements in the active view whose scale
 * value lies in a selected interval. The shared base holds the parameter names and bounds; Execute
 * reads them when it runs, so they must be set beforehand. Each element's value is the larger of
 * its primary and extra parameters. The hide handler scans only elements in the view, while the
 * show handler scans the whole document and keeps those hidden in the view; each then changes
 * visibility inside its own transaction.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Revit = Autodesk.Revit.DB;

namespace LiraResultsViewer
{
    internal abstract class VisibilityByScaleHandlerBase : IExternalEventHandler
    {
        private readonly ReinforcementValueResolver _valueResolver;

        protected VisibilityByScaleHandlerBase(TemporaryReinforcementValueStore temporaryValues)
        {
            _valueResolver = new ReinforcementValueResolver(temporaryValues);
        }

        public string ParamName { get; set; }
        public string ExtraParamName { get; set; }
        /// <summary>
        /// Infinite default bounds select every element that has a value.
        /// </summary>
        public double LowerBound { get; set; } = double.NegativeInfinity;
        public double UpperBound { get; set; } = double.PositiveInfinity;

        public abstract void Execute(UIApplication uiApp);
        public abstract string GetName();

        protected double? GetScaleValue(Revit.Document document, Revit.Element element)
        {
            return _valueResolver.GetMaximum(document, element, ParamName, ExtraParamName);
        }

        /// <summary>
        /// The interval is open below and closed above, matching ScaleIntervalResolver. With bounds
        /// 2.0 and 5.0, 2.0 is excluded and 5.0 included, so adjacent scale rows never both claim a
        /// value.
        /// </summary>
        protected bool IsInSelectedInterval(double value)
        {
            return value > LowerBound && value <= UpperBound;
        }
    }

    internal sealed class HideByRowHandler : VisibilityByScaleHandlerBase
    {
        public HideByRowHandler(TemporaryReinforcementValueStore temporaryValues)
            : base(temporaryValues)
        {
        }

        public override void Execute(UIApplication uiApp)
        {
            try
            {
                var uiDoc = uiApp.ActiveUIDocument;
                if (uiDoc == null)
                {
                    TaskDialog.Show("Просмотр результатов", "Нет активного документа.");
                    return;
                }

                var doc = uiDoc.Document;
                var view = uiDoc.ActiveView;
                // Nothing is done for view templates or when no parameter is named, and no dialog
                // is shown in that case.
                if (view == null || view.IsTemplate || string.IsNullOrWhiteSpace(ParamName))
                    return;

                // The view-scoped collector returns only elements in this view, which are the ones
                // that can still be hidden.
                IList<Revit.Element> directShapes =
                    new FilteredElementCollector(doc, view.Id)
                        .OfClass(typeof(DirectShape))
                        .WhereElementIsNotElementType()
                        .ToElements();

                var hiddenIds = new List<ElementId>();
                foreach (var element in directShapes)
                {
                    double? scaleValue = GetScaleValue(doc, element);
                    // Elements with no value in either parameter are left alone.
                    if (!scaleValue.HasValue || !IsInSelectedInterval(scaleValue.Value))
                        continue;

                    hiddenIds.Add(element.Id);
                }

                if (hiddenIds.Count == 0)
                {
                    TaskDialog.Show("Просмотр результатов", "Подходящих элементов не найдено.");
                    return;
                }

                // Hiding elements changes the view, so it needs a transaction.
                using (var tx = new Transaction(doc, "Скрыть по строке шкалы"))
                {
                    tx.Start();
                    view.HideElements(hiddenIds);
                    tx.Commit();
                }
            }
            catch (Exception ex)
            {
                // Any failure is reported in a dialog instead of escaping the handler.
                TaskDialog.Show("Просмотр результатов — ошибка", ex.Message);
            }
        }

        public override string GetName()
        {
            return "Lira Results — Hide by scale row";
        }
    }

    internal sealed class ShowByRowHandler : VisibilityByScaleHandlerBase
    {
        public ShowByRowHandler(TemporaryReinforcementValueStore temporaryValues)
            : base(temporaryValues)
        {
        }

        public override void Execute(UIApplication uiApp)
        {
            try
            {
                var uiDoc = uiApp.ActiveUIDocument;
                if (uiDoc == null)
                {
                    TaskDialog.Show("Просмотр результатов", "Нет активного документа.");
                    return;
                }

                var doc = uiDoc.Document;
                var view = uiDoc.ActiveView;
                if (view == null || view.IsTemplate || string.IsNullOrWhiteSpace(ParamName))
                    return;

                // The document-wide collector is used because a view-scoped one would not return
                // elements already hidden in that view.
                IList<Revit.Element> directShapes =
                    new FilteredElementCollector(doc)
                        .OfClass(typeof(DirectShape))
                        .WhereElementIsNotElementType()
                        .ToElements();

                var toShowIds = new List<ElementId>();
                foreach (var element in directShapes)
                {
                    // Only elements hidden in this view can be shown again.
                    if (!element.IsHidden(view))
                        continue;

                    double? scaleValue = GetScaleValue(doc, element);
                    if (!scaleValue.HasValue || !IsInSelectedInterval(scaleValue.Value))
                        continue;

                    toShowIds.Add(element.Id);
                }

                if (toShowIds.Count == 0)
                {
                    TaskDialog.Show("Просмотр результатов", "Подходящих элементов для показа не найдено.");
                    return;
                }

                // Unhiding also changes the view, so it runs in its own transaction just like
                // hiding.
                using (var tx = new Transaction(doc, "Показать по строке шкалы"))
                {
                    tx.Start();
                    view.UnhideElements(toShowIds);
                    tx.Commit();
                }
            }
            catch (Exception ex)
            {
                TaskDialog.Show("Просмотр результатов — ошибка", ex.Message);
            }
        }

        public override string GetName()
        {
            return "Lira Results — Show by scale row";
        }
    }
}
