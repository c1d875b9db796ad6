using System;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuaviBex.Abstractions;
using QuaviBex.Licensing;
using QuaviBex.RevitCommon;

namespace UserCabinet
{
    // Вид личного кабинета: состояние лицензии и данные билета, устройство, канал обновления, версия сборки
    // и вход через браузер (BrowserActivationClient) с его строками статуса и ошибкой.
    internal sealed class UserCabinetControl : UserControl
    {
        private readonly IPluginRuntimeContext _context;
        private readonly Button _activateButton = new Button
        {
            Content = "Войти через браузер и активировать лицензию",
            Padding = new Thickness(12, 4, 12, 4),
            Margin = new Thickness(0, 12, 0, 6),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        private readonly TextBlock _status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock _error = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Firebrick };
        private CancellationTokenSource _cancellation;

        public UserCabinetControl(IPluginRuntimeContext context)
        {
            _context = context;
            var host = context?.Host;
            var license = host?.License;

            var panel = new StackPanel { Margin = new Thickness(12) };
            AddLine(panel, "Лицензия", license == null ? "нет данных загрузчика" : license.State + " — " + license.Message);
            if (license != null && license.IsValid)
            {
                AddLine(panel, "Номер лицензии", license.LicenseId);
                AddLine(panel, "Клиент", license.CustomerName);
                AddLine(panel, "План", license.Plan);
                AddLine(panel, "Действует до", FormatDate(license.ExpiresAtUtc));
                AddLine(panel, "Льготный период до", FormatDate(license.GraceUntilUtc));
                AddLine(panel, "Устройств по лицензии", license.MaxDevices?.ToString(CultureInfo.InvariantCulture));
                AddLine(panel, "Модули", string.Join(", ", license.Plugins));
            }

            AddLine(panel, "Канал обновления", host?.Channel);
            AddLine(panel, "Версия Revit", host?.RevitYear.ToString(CultureInfo.InvariantCulture));
            AddLine(panel, "Устройство", DeviceFingerprintProvider.BuildDisplayName());
            AddLine(panel, "Установленная сборка", PluginVersionInfo.GetDisplayVersion(typeof(UserCabinetControl).Assembly));

            _activateButton.Click += OnActivateClick;
            panel.Children.Add(_activateButton);
            panel.Children.Add(_status);
            panel.Children.Add(_error);
            Content = panel;
            Unloaded += (s, e) => _cancellation?.Cancel();
        }

        private async void OnActivateClick(object sender, RoutedEventArgs e)
        {
            _activateButton.IsEnabled = false;
            _status.Text = string.Empty;
            _error.Text = string.Empty;
            _cancellation = new CancellationTokenSource();
            try
            {
                var result = await new BrowserActivationClient().ActivateAsync(_context, ReportStatus, _cancellation.Token);
                ReportStatus("Лицензия " + result.Ticket.LicenseId + " (" + result.Ticket.Plan + ") активирована. "
                    + "Перезапустите Revit, чтобы загрузчик применил её.");
            }
            catch (OperationCanceledException) when (_cancellation.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                _error.Text = ex.Message;
            }
            finally
            {
                _activateButton.IsEnabled = true;
            }
        }

        private void ReportStatus(string line)
        {
            _status.Text += (_status.Text.Length == 0 ? string.Empty : Environment.NewLine) + line;
        }

        private static void AddLine(Panel panel, string label, string value)
        {
            panel.Children.Add(new TextBlock
            {
                Text = label + ": " + (string.IsNullOrWhiteSpace(value) ? "—" : value),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 2)
            });
        }

        private static string FormatDate(DateTimeOffset? value)
        {
            return value?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }
}
