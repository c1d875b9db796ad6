/*
 * Runs the finishing step of LIRA alignment in Revit's API context. It calls
 * LiraSchemeAligner.FinishAlignment on the active document and shows the report, with the angle in
 * degrees, the shift in metres and the residual in millimetres. It then closes the instruction
 * window if one was attached.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.UI;

namespace CreateDirectShapes
{
    /// <summary>
    /// Завершает совмещение в контексте Revit: переносит остальные DirectShape схемы так же, как контрольные.
    /// </summary>
    internal sealed class FinishAlignmentExternalEventHandler : IExternalEventHandler
    {
        // Окно хранится как object: Execute не трогает типы WPF, пока окна нет.
        private object _window;

        public AlignmentInstructionWindow Window
        {
            // The cast happens only on read, so the property returns null until a window has been
            // assigned.
            get { return (AlignmentInstructionWindow)_window; }
            set { _window = value; }
        }

        public void Execute(UIApplication application)
        {
            AlignmentReport report;
            try
            {
                report = new LiraSchemeAligner(application.ActiveUIDocument).FinishAlignment();
            }
            catch (Exception ex)
            {
                // On failure the handler returns before closing the window, so the user can adjust
                // the control elements and press "Готово" again, or cancel.
                TaskDialog.Show("LIRA Align", "Совмещение не выполнено: " + ex.Message);
                return;
            }

            // Internal lengths are in feet: 0.3048 converts to metres and 304.8 to millimetres.
            // For example, a residual of 0.01 ft is 3.048 mm, which the "0.#" format shows as "3".
            List<string> lines = new List<string>
            {
                "Перемещено элементов: " + report.TransformedElementCount,
                "Контрольных элементов: " + report.ControlElementCount,
                "Поворот: " + (report.RotationAngleRadians * 180.0 / Math.PI).ToString("0.###") + "°",
                "Смещение XYZ, м: "
                    + (report.Translation.X * 0.3048).ToString("0.###") + "; "
                    + (report.Translation.Y * 0.3048).ToString("0.###") + "; "
                    + (report.Translation.Z * 0.3048).ToString("0.###"),
                "Невязка, мм: " + (report.MaxResidualFeet * 304.8).ToString("0.#")
            };
            TaskDialog.Show("LIRA Align", string.Join(Environment.NewLine, lines));

            // The check reads the raw field, so the cast to the window type runs only when a
            // window was attached.
            if (_window != null)
            {
                CloseWindow();
            }
        }

        public string GetName()
        {
            return "Finish LIRA scheme alignment";
        }

        private void CloseWindow()
        {
            Window.Close();
        }
    }
}
