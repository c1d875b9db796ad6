/*
 * Keeps a process-wide map from a plugin assembly to the context the loader registered for it, and
 * one lock guards that map. The loader calls RegisterContext before the plugin's commands run, and
 * ClearContext drops the entry. A command passes its own assembly to TryRequirePluginAccess. The
 * call succeeds only if a context with a host is registered and that host grants the plugin id.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace QuaviBex.Abstractions
{
    /// <summary>
    /// Общий для загрузчика и плагинов реестр контекстов: загрузчик регистрирует контекст сборки плагина,
    /// команды плагина проверяют по нему доступ.
    /// </summary>
    public static class QuaviBexRuntime
    {
        /// <summary>
        /// Every read and write of Contexts takes this lock, so a lookup never sees the dictionary
        /// while it is being changed.
        /// </summary>
        private static readonly object Sync = new object();
        private static readonly Dictionary<Assembly, IPluginRuntimeContext> Contexts = new Dictionary<Assembly, IPluginRuntimeContext>();

        // Служебные плагины доступны без лицензии: через них пользователь попадает к экрану лицензии.
        private static readonly HashSet<string> ServicePlugins = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "user-cabinet" };

        public static void RegisterContext(Assembly assembly, IPluginRuntimeContext context)
        {
            if (assembly == null)
                throw new ArgumentNullException(nameof(assembly));
            if (context == null)
                throw new ArgumentNullException(nameof(context));

            // Registering the same assembly again replaces the earlier context instead of
            // throwing.
            lock (Sync)
                Contexts[assembly] = context;
        }

        public static void ClearContext(Assembly assembly)
        {
            // A null assembly does nothing rather than throwing.
            if (assembly == null)
                return;

            lock (Sync)
                Contexts.Remove(assembly);
        }

        public static bool IsServicePlugin(string pluginId)
        {
            // The id is trimmed before lookup and the set ignores case, so both " user-cabinet "
            // and "User-Cabinet" match.
            return !string.IsNullOrWhiteSpace(pluginId) && ServicePlugins.Contains(pluginId.Trim());
        }

        /// <summary>
        /// Returns false with a user-facing error in two cases: no registered context with a host,
        /// or the host denying the plugin id. The out context is set only when the call returns
        /// true.
        /// </summary>
        public static bool TryRequirePluginAccess(Assembly assembly, string pluginId, out IPluginRuntimeContext context, out string error)
        {
            context = null;
            error = null;
            IPluginRuntimeContext registered = null;
            if (assembly != null)
            {
                lock (Sync)
                    Contexts.TryGetValue(assembly, out registered);
            }

            if (registered == null || registered.Host == null)
            {
                error = "Плагин не запущен загрузчиком QuaviBex: доступ к команде не подтверждён.";
                return false;
            }

            if (!registered.Host.HasPluginAccess(pluginId))
            {
                // When the license has a message, it is appended on a new line so the user also
                // sees the license's own reason.
                var reason = registered.Host.License?.Message;
                error = "Нет доступа к модулю '" + pluginId + "' по текущей лицензии QuaviBex."
                    + (string.IsNullOrWhiteSpace(reason) ? string.Empty : Environment.NewLine + reason);
                return false;
            }

            context = registered;
            return true;
        }
    }
}
