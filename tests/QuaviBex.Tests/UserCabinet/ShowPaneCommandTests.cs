using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QuaviBex.Abstractions;
using QuaviBex.Licensing;
using QuaviBex.Tests.TestSupport;
using Xunit;

namespace QuaviBex.Tests.UserCabinet
{
    public class ShowPaneCommandTests
    {
        // App.OnStartup здесь не запускается: его иконки — ImageSource (WPF), метод не компилируется без рантайма WPF.
        // Кнопка кабинета ведёт на ShowPaneCommand; проверка доступа в команде — та же, что у загрузчика.
        [Fact]
        public void Execute_RefusesWithoutLoaderContext_PassesForHostWithoutLicense()
        {
            var command = new global::UserCabinet.ShowPaneCommand();
            // The refusal path runs with a null application.
            var data = new ExternalCommandData(new UIApplication(null));
            // Clear so the first call sees no loader context.
            QuaviBexRuntime.ClearContext(typeof(global::UserCabinet.ShowPaneCommand).Assembly);
            string message = null;

            Assert.Equal(Result.Cancelled, command.Execute(data, ref message, new ElementSet()));
            Assert.Contains("не запущен загрузчиком", message);

            var context = TestPluginContext.Register(typeof(global::UserCabinet.ShowPaneCommand), "user-cabinet");
            // A Missing license still leaves access to "user-cabinet".
            context.License = LicenseContextSnapshot.CreateFailure(LicenseState.Missing, "ticket-missing", "Билет лицензии не найден.");
            message = null;
            // Доступ есть (служебный плагин); дальше окно кабинета, которое здесь не открыть (нет WPF).
            Assert.NotEqual(Result.Cancelled, command.Execute(data, ref message, new ElementSet()));
            // The command may leave message null when it doesn't refuse.
            Assert.DoesNotContain("лицензии", message ?? string.Empty);
        }
    }
}
