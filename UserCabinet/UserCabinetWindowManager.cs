using System.Windows;
using QuaviBex.Abstractions;
using QuaviBex.RevitCommon;

namespace UserCabinet
{
    // Держит одно окно личного кабинета: повторное нажатие кнопки поднимает уже открытое окно.
    internal static class UserCabinetWindowManager
    {
        private static Window _window;

        public static void Show(IPluginRuntimeContext context)
        {
            if (_window != null)
            {
                _window.Activate();
                return;
            }

            _window = new Window
            {
                Title = PluginVersionInfo.FormatWindowTitle("Личный кабинет QuaviBex", typeof(UserCabinetWindowManager).Assembly),
                Content = new UserCabinetControl(context),
                Width = 520,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };
            _window.Closed += (s, e) => _window = null;
            _window.Show();
        }

        public static void CloseIfOpen()
        {
            _window?.Close();
        }
    }
}
