/*
 * A small fixed-width WPF window shows a text summary of the values on the view: the scale name,
 * then the minimum and maximum to two decimals in the current culture, then the count. UpdateScale
 * rewrites the text and shows the window if it is hidden. When the user closes the window it is
 * only hidden, so the same instance is reused. Release sets a flag so that the next Close really
 * closes it.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using QuaviBex.RevitCommon;

namespace DirectShapeResultText
{
    /// <summary>
    /// Шкала показанных значений мозаики: результат, наименьшее и наибольшее значение, число подписей.
    /// </summary>
    internal sealed class ResultScaleWindow : Window
    {
        private readonly TextBlock _text;
        private bool _released;

        public ResultScaleWindow()
        {
            Title = PluginVersionInfo.FormatWindowTitle("Шкала результатов", typeof(ResultScaleWindow).Assembly);
            Width = 360;
            // The width is fixed and the height follows the content, so the window grows or
            // shrinks with the wrapped lines.
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            _text = new TextBlock { Margin = new Thickness(14), TextWrapping = TextWrapping.Wrap };
            Content = _text;
        }

        public void UpdateScale(LiraMosaicSelection selection, IReadOnlyList<double> values)
        {
            // When values is null or empty, the scale name and a no-values line are shown, and
            // Min/Max, which throw on an empty sequence, are not called. Example: values 1.234 and
            // 5.6 show Min 1.23, Max 5.60 and a count of 2.
            _text.Text = values == null || values.Count == 0
                ? selection.ScaleDisplayName + "\n\nНет значений на виде."
                : selection.ScaleDisplayName + "\n\n"
                    + "Мин: " + values.Min().ToString("0.00", CultureInfo.CurrentCulture) + "\n"
                    + "Макс: " + values.Max().ToString("0.00", CultureInfo.CurrentCulture) + "\n"
                    + "Значений: " + values.Count;
            if (!IsVisible)
            {
                Show();
            }
        }

        /// <summary>Закрывает шкалу вместе с окном мозаики; закрытая пользователем шкала только скрывается.</summary>
        public void Release()
        {
            // The flag must be set before Close, or OnClosing would cancel the close and hide the
            // window again.
            _released = true;
            Close();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // A close request that does not come from Release is cancelled and the window hidden,
            // so the instance stays usable. Calling Show on a closed WPF window would throw.
            if (!_released)
            {
                e.Cancel = true;
                Hide();
            }

            base.OnClosing(e);
        }
    }
}
