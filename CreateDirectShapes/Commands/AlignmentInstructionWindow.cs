/*
 * Builds a modeless WPF instruction window for scheme alignment entirely in code, with a message
 * showing how many control elements were chosen and two buttons. "Готово" does not align anything
 * itself: it raises the Revit external event passed in, so the alignment runs later in Revit's API
 * context through that event's handler. "Отмена" calls LiraSchemeAligner.CancelPendingAlignment
 * and then closes the window.
 */
using System;
using System.Windows;
using Autodesk.Revit.UI;
using QuaviBex.RevitCommon;

namespace CreateDirectShapes
{
    /// <summary>
    /// Немодальное окно совмещения: пользователь двигает контрольные DirectShape в Revit и нажимает «Готово».
    /// </summary>
    internal sealed class AlignmentInstructionWindow : Window
    {
        /// <summary>
        /// The external event belongs to the caller; this window only raises it and never disposes
        /// it.
        /// </summary>
        private readonly ExternalEvent _finishEvent;

        public AlignmentInstructionWindow(ExternalEvent finishEvent, int controlCount)
        {
            // The null check fails at construction, because otherwise the finish button would have
            // no event to raise.
            _finishEvent = finishEvent ?? throw new ArgumentNullException(nameof(finishEvent));

            Title = PluginVersionInfo.FormatWindowTitle(
                "Совмещение схемы ЛИРА",
                typeof(AlignmentInstructionWindow).Assembly);
            Width = 520;
            // The width is fixed at 520 and the height follows the wrapped text, so a longer
            // message makes the window taller instead of being clipped.
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Topmost keeps the window visible while the user moves elements in the Revit model
            // behind it.
            Topmost = true;
            Background = System.Windows.Media.Brushes.White;

            var root = new System.Windows.Controls.StackPanel
            {
                Margin = new Thickness(18)
            };

            root.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Контрольных элементов выбрано: " + controlCount + ".\n\n"
                    + "Переместите и поверните их в модели Revit в нужное положение, затем нажмите «Готово». "
                    + "Остальные элементы схемы ЛИРА будут перемещены и повернуты так же.",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 18)
            });

            var buttons = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            root.Children.Add(buttons);

            var finishButton = CreateButton("Готово", 100);
            // IsDefault here and IsCancel on the cancel button map Enter to finish and Esc to
            // cancel.
            finishButton.IsDefault = true;
            finishButton.Click += OnFinishClick;
            buttons.Children.Add(finishButton);

            var cancelButton = CreateButton("Отмена", 90);
            cancelButton.IsCancel = true;
            cancelButton.Margin = new Thickness(10, 0, 0, 0);
            cancelButton.Click += OnCancelClick;
            buttons.Children.Add(cancelButton);

            Content = root;
        }

        private void OnFinishClick(object sender, RoutedEventArgs e)
        {
            // Raise only queues the handler, so the window stays open here; the handler closes it
            // after a successful alignment.
            _finishEvent.Raise();
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            LiraSchemeAligner.CancelPendingAlignment();
            Close();
        }

        private static System.Windows.Controls.Button CreateButton(string text, double width)
        {
            return new System.Windows.Controls.Button
            {
                Content = text,
                Width = width,
                Height = 30,
                Padding = new Thickness(8, 2, 8, 2)
            };
        }
    }
}
