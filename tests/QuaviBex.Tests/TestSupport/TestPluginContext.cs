/*
 * A test context that is also its own host and grants plugin access only to the ids it was given,
 * compared ignoring case, plus any id the runtime reports as a service plugin. Register builds one
 * and hands it to QuaviBexRuntime for the assembly of a given type, so plugin code in that
 * assembly finds it there.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using QuaviBex.Abstractions;

namespace QuaviBex.Tests.TestSupport
{
    /// <summary>
    /// Контекст теста: хост, который разрешает только названные модули. Регистрируется так же, как это делает загрузчик.
    /// </summary>
    public sealed class TestPluginContext : IPluginRuntimeContext, IQuaviBexHost
    {
        private readonly HashSet<string> _granted;

        public TestPluginContext(string pluginId, params string[] grantedIds)
        {
            PluginId = pluginId;
            _granted = new HashSet<string>(grantedIds, StringComparer.OrdinalIgnoreCase);
            // The path is unique per instance but no directory is created here. PluginDirectory
            // returns the same value, so a test that writes files must create the directory first.
            RootDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "qbx-tests-" + Guid.NewGuid().ToString("N"));
        }

        public string PluginId { get; }
        public string PluginDirectory => RootDir;
        public DateTimeOffset StartedAtUtc { get; } = DateTimeOffset.UtcNow;
        public IQuaviBexHost Host => this;
        public string RootDir { get; set; }
        /// <summary>
        /// RevitYear and Channel are fixed, so code that branches on them always sees 2025 and
        /// "stable" under test.
        /// </summary>
        public int RevitYear => 2025;
        public string Channel => "stable";
        public ILicenseContext License { get; set; }

        /// <summary>
        /// For example, a context made with "Foo" allows "foo" and any service plugin, but refuses
        /// "Bar".
        /// </summary>
        public bool HasPluginAccess(string pluginId) => QuaviBexRuntime.IsServicePlugin(pluginId) || _granted.Contains(pluginId);

        /// <summary>
        /// Every feature check fails, so code behind a feature flag takes its disabled path.
        /// </summary>
        public bool HasFeature(string featureId) => false;

        /// <summary>Регистрирует контекст для сборки, где лежит тип, и возвращает его.</summary>
        public static TestPluginContext Register(Type typeInPlugin, string pluginId, params string[] grantedIds)
        {
            var context = new TestPluginContext(pluginId, grantedIds);
            // The registration is keyed by the whole assembly of typeInPlugin, not by the type
            // itself.
            QuaviBexRuntime.RegisterContext(typeInPlugin.Assembly, context);
            return context;
        }
    }
}
