/*
 * Adds a "Личный кабинет" button to a shared ribbon tab and panel when the host grants access to
 * this plugin's id, and closes the cabinet window at shutdown. The button runs ShowPaneCommand
 * from this assembly, with icons read from embedded PNG resources.
 */
using System.Linq;
using System.Reflection;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using Autodesk.Revit.UI;
using QuaviBex.Abstractions;

namespace UserCabinet
{
    public class App
    {
        public string PluginId => "user-cabinet";
        public string DisplayName => "User Cabinet";

        public Result OnStartup(UIControlledApplication app, IPluginRuntimeContext context)
        {
            // Startup fails before any ribbon change when the context or its host is missing, or
            // when the host denies access to PluginId.
            if (context == null || context.Host == null || !context.Host.HasPluginAccess(PluginId))
                return Result.Failed;

            // Any exception from tab creation is ignored, such as the one Revit raises when
            // another plugin already created the tab, so startup continues onto the existing tab.
            try { app.CreateRibbonTab("QuaviBex"); } catch { }

            // Reuses a panel of that name if one exists on the tab, so several plugins can share
            // it without creating duplicates.
            var servicePanel =
                app.GetRibbonPanels("QuaviBex").FirstOrDefault(p => p.Name == "Сервис")
                ?? app.CreateRibbonPanel("QuaviBex", "Сервис");
            var btnData = new PushButtonData(
                "ShowUserCabinet",
                "Личный\nкабинет",
                Assembly.GetExecutingAssembly().Location,
                typeof(ShowPaneCommand).FullName);
            // If the added item is not a PushButton, the tooltip and icons are skipped but startup
            // still succeeds.
            var btn = servicePanel.AddItem(btnData) as PushButton;
            if (btn != null)
            {
                btn.ToolTip =
                    "Открывает личный кабинет QuaviBex с данными лицензии, устройства и сборки.";
                btn.LongDescription =
                    "Личный кабинет QuaviBex в отдельном окне.\nПоказывает сведения из signed license_ticket.json,\nактуальный канал обновления и версию установленной поставки.";
                btn.Image = GetEmbeddedPng("UserCabinet.Resources.Icon16.png");
                btn.LargeImage = GetEmbeddedPng("UserCabinet.Resources.Icon32.png");
            }

            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication app, IPluginRuntimeContext context)
        {
            UserCabinetWindowManager.CloseIfOpen();
            return Result.Succeeded;
        }

        private static ImageSource GetEmbeddedPng(string resourceName)
        {
            // Returns null when the resource name is not embedded, leaving the button without that
            // icon; OnLoad caching decodes the pixels now, so the frame stays usable after the
            // using block disposes the stream.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream == null) return null;
                var decoder = new PngBitmapDecoder(
                    stream,
                    BitmapCreateOptions.PreservePixelFormat,
                    BitmapCacheOption.OnLoad);
                return decoder.Frames[0];
            }
        }
    }
}
