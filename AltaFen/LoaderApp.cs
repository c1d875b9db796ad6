/*
 * Acts as the Revit external application that finds, verifies and starts plugin assemblies at
 * startup. OnStartup sets the order: ResolveLayout fills the path fields,
 * GetEffectiveStartupContext supplies the context, and LoadProtectedAssembliesManifest verifies
 * the signed manifest and fills a per-directory map. The resolve hooks are then registered, the
 * licensing host is built, and LoadPluginsFromDir starts only the manifest-listed entry assemblies
 * the host grants access to. LoaderPluginDescriptor finds plugin types by reflection and calls
 * their OnStartup and OnShutdown by name. Each started plugin has a PluginRuntimeContext
 * registered against its assembly and is kept in a list that OnShutdown walks. The JSON classes at
 * the end give the shapes of license client settings and license service messages.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using QuaviBex.Abstractions;
using QuaviBex.Licensing;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Loader;
using System.Security.Cryptography;

namespace QuaviBex
{
    /// <summary>
    /// Holds the validated root directory, Revit year and channel, and derives every other path
    /// from them on each read. For root R and year 2024: VersionRoot is R\Plugins\Revit 2024,
    /// LoaderDir is R\Plugins\Revit 2024\AltaFen, and AssembliesManifestPath is R\Manifests\Revit
    /// 2024\assemblies.json.
    /// </summary>
    internal sealed class LoaderStartupContext
    {
        public LoaderStartupContext(string rootDir, int revitYear, string channel)
        {
            if (string.IsNullOrWhiteSpace(rootDir))
            {
                throw new ArgumentException("rootDir is null or empty.", nameof(rootDir));
            }

            // Years outside 2000..2100 are rejected, so derived folder names always carry a
            // four-digit year.
            if (revitYear < 2000 || revitYear > 2100)
            {
                throw new ArgumentOutOfRangeException(nameof(revitYear));
            }

            if (string.IsNullOrWhiteSpace(channel))
            {
                throw new ArgumentException("channel is null or empty.", nameof(channel));
            }

            RootDir = rootDir;
            RevitYear = revitYear;
            Channel = channel;
        }

        public string RootDir { get; }
        public int RevitYear { get; }
        public string Channel { get; }
        public string VersionRoot { get { return Path.Combine(RootDir, "Plugins", "Revit " + RevitYear); } }
        public string LoaderDir { get { return Path.Combine(VersionRoot, "AltaFen"); } }
        public string ManifestsDir { get { return Path.Combine(RootDir, "Manifests", "Revit " + RevitYear); } }
        public string AssembliesManifestPath { get { return Path.Combine(ManifestsDir, "assemblies.json"); } }
        public string LicensesDir { get { return Path.Combine(RootDir, "Licenses"); } }
        public string LicenseTicketPath { get { return Path.Combine(LicensesDir, "license_ticket.json"); } }
        public string LicenseClientPath { get { return Path.Combine(LicensesDir, "license_client.json"); } }
    }

    public class LoaderApp : IExternalApplication
    {
        /// <summary>
        /// Null when Revit creates the class through the public parameterless constructor; the
        /// layout is then derived from this assembly's own location.
        /// </summary>
        private readonly LoaderStartupContext _startupContext;
        /// <summary>
        /// Searched in insertion order by ResolveAssembly: the loader directory comes first, then
        /// each plugin directory that has manifest entries, in the order they were loaded.
        /// </summary>
        private readonly List<string> _probingDirs = new List<string>(16);
        private readonly List<LoadedPlugin> _loadedPlugins = new List<LoadedPlugin>(16);
        /// <summary>
        /// Key is a full directory path, compared case-insensitively; value is the sorted list of
        /// full DLL paths the manifest lists in that directory. LoadPluginsFromDir only loads
        /// assemblies found here.
        /// </summary>
        private readonly Dictionary<string, IReadOnlyList<string>> _protectedPluginAssemblies = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);

        private string _versionRoot;
        private string _loaderDir;
        private string _pluginsRoot;
        /// <summary>
        /// Cached by OnStartup so GetEffectiveStartupContext returns the same instance on later
        /// calls.
        /// </summary>
        private LoaderStartupContext _effectiveStartupContext;
        private LoaderHost _host;

        public LoaderApp()
            : this(null)
        {
        }

        internal LoaderApp(LoaderStartupContext startupContext)
        {
            _startupContext = startupContext;
        }

        /// <summary>
        /// Steps must run in this order: the manifest check needs _versionRoot from ResolveLayout.
        /// The resolve handlers are registered before the host is built and plugins load, so
        /// dependencies the default probing misses during those steps are looked up in the probing
        /// directories.
        /// </summary>
        public Result OnStartup(UIControlledApplication app)
        {
            try
            {
                ResolveLayout();
                _effectiveStartupContext = GetEffectiveStartupContext();
                LoadProtectedAssembliesManifest(_effectiveStartupContext);
                EnsureProbingDir(_loaderDir);
                AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
                AssemblyLoadContext.Default.Resolving += CurrentAssemblyLoadContext_Resolving;
                _host = LoaderLicenseRuntime.BuildHost(_effectiveStartupContext);
                if (_host == null)
                {
                    throw new InvalidOperationException("Loader host was not created.");
                }

                // Only direct subdirectories of the version root are scanned. Errors loading a
                // single DLL are reported inside LoadPluginsFromDir and do not stop this loop.
                foreach (var dir in Directory.GetDirectories(_pluginsRoot))
                {
                    if (ShouldSkipPluginDirectory(dir))
                    {
                        continue;
                    }

                    LoadPluginsFromDir(app, dir);
                }

                return Result.Succeeded;
            }
            catch (ReflectionTypeLoadException rex)
            {
                // Flattens the per-type loader errors into one message, skipping null entries,
                // which the exception's array can contain.
                var msg = string.Join(Environment.NewLine, rex.LoaderExceptions.Where(e => e != null).Select(e => e.Message));
                TaskDialog.Show("QuaviBex Loader", "Ошибка загрузки типов:\n" + msg);
                return Result.Failed;
            }
            catch (Exception ex)
            {
                // Shows the full exception text, not only its message, then reports failure to
                // Revit.
                TaskDialog.Show("QuaviBex Loader", "Ошибка Loader:\n" + ex);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Plugins are shut down in the order they were started. A throwing plugin is ignored so
        /// the rest still run, and its runtime context is cleared in finally whatever happens.
        /// </summary>
        public Result OnShutdown(UIControlledApplication app)
        {
            foreach (var plugin in _loadedPlugins)
            {
                try
                {
                    plugin.Shutdown(app);
                }
                catch
                {
                }
                finally
                {
                    QuaviBexRuntime.ClearContext(plugin.Assembly);
                }
            }

            _loadedPlugins.Clear();

            // Unhooks the resolve handlers added in OnStartup; removing a handler that was never
            // added is a no-op.
            AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
            AssemblyLoadContext.Default.Resolving -= CurrentAssemblyLoadContext_Resolving;
            return Result.Succeeded;
        }

        // ---------------- PRIVATE: layout ----------------

        private void ResolveLayout()
        {
            // A supplied context gives the paths directly. Otherwise the loader directory is the
            // folder of this assembly and the version root is its parent; for example ...\Revit
            // 2024\AltaFen\AltaFen.dll gives loader directory ...\Revit 2024\AltaFen and version
            // root ...\Revit 2024.
            if (_startupContext != null)
            {
                _versionRoot = _startupContext.VersionRoot;
                _loaderDir = _startupContext.LoaderDir;
            }
            else
            {
                var execPath = Assembly.GetExecutingAssembly().Location;
                _loaderDir = Path.GetDirectoryName(execPath);
                if (string.IsNullOrEmpty(_loaderDir))
                {
                    throw new InvalidOperationException("Не удалось определить каталог AltaFen.");
                }

                var parent = Directory.GetParent(_loaderDir);
                if (parent == null)
                {
                    throw new InvalidOperationException("Не удалось определить корневую папку версии (Revit 20xx).");
                }

                _versionRoot = parent.FullName;
            }

            // CreateDirectory does nothing when the folder already exists, so these calls are
            // harmless on every start.
            System.IO.Directory.CreateDirectory(_versionRoot);
            System.IO.Directory.CreateDirectory(_loaderDir);
            if (_startupContext != null)
            {
                System.IO.Directory.CreateDirectory(_startupContext.ManifestsDir);
                System.IO.Directory.CreateDirectory(_startupContext.LicensesDir);
            }

            // Plugin folders are siblings of the loader folder, directly under the version root.
            _pluginsRoot = _versionRoot;
        }

        /// <summary>
        /// Returns the cached context, else the supplied one, else one built from the folder two
        /// levels above the version root. ...\R\Plugins\Revit 2024 goes up to Plugins, then to R.
        /// The built context uses the detected Revit year and the "stable" channel.
        /// </summary>
        private LoaderStartupContext GetEffectiveStartupContext()
        {
            if (_effectiveStartupContext != null)
            {
                return _effectiveStartupContext;
            }

            if (_startupContext != null)
            {
                return _startupContext;
            }

            // Either parent is null when the version root sits too near the drive root, which ends
            // in the exception below.
            var rootDir = Directory.GetParent(_versionRoot)?.Parent?.FullName;
            if (string.IsNullOrWhiteSpace(rootDir))
            {
                throw new InvalidOperationException("Не удалось определить корневую папку QuaviBex.");
            }

            return new LoaderStartupContext(rootDir, DetectRevitYear(), "stable");
        }

        /// <summary>
        /// Throws when the manifest is missing, unparsable or fails VerifyOrThrow. Verification
        /// runs before the map is cleared and refilled, so on failure nothing new is added and
        /// OnStartup reports failure.
        /// </summary>
        private void LoadProtectedAssembliesManifest(LoaderStartupContext startupContext)
        {
            if (!File.Exists(startupContext.AssembliesManifestPath))
            {
                throw new FileNotFoundException("Signed assemblies.json was not found.", startupContext.AssembliesManifestPath);
            }

            var manifest = JsonConvert.DeserializeObject<AssembliesManifest>(File.ReadAllText(startupContext.AssembliesManifestPath));
            if (manifest == null)
            {
                throw new InvalidOperationException("Signed assemblies.json could not be parsed.");
            }

            manifest.VerifyOrThrow(_versionRoot, "QuaviBex", startupContext.RevitYear, startupContext.Channel);

            _protectedPluginAssemblies.Clear();
            // Skips null entries and blank paths, normalises each path, keeps only .dll entries,
            // makes them absolute under the version root, and drops those whose folder does not
            // exist. The rest are grouped by full folder path, ignoring case. Entries Foo/Foo.dll
            // and Foo/Bar.dll give one key, <versionRoot>\Foo, holding both files.
            foreach (var group in (manifest.Assemblies ?? new List<AssembliesManifestEntry>())
                .Where(entry => entry != null && !string.IsNullOrWhiteSpace(entry.RelativePath))
                .Select(entry => AssembliesManifest.NormalizeRelativePath(entry.RelativePath))
                .Where(relativePath => relativePath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                .Select(relativePath => Path.Combine(_versionRoot, relativePath))
                .Where(absolutePath => Directory.Exists(Path.GetDirectoryName(absolutePath) ?? string.Empty))
                .GroupBy(absolutePath => Path.GetFullPath(Path.GetDirectoryName(absolutePath) ?? _versionRoot), StringComparer.OrdinalIgnoreCase))
            {
                // Sorting case-insensitively makes the load order inside a folder the same on
                // every start.
                _protectedPluginAssemblies[group.Key] = group
                    .Select(Path.GetFullPath)
                    .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }
        }

        /// <summary>
        /// Reads the major version of the Revit API assembly; major 24 gives 2024. Majors outside
        /// 20..99 throw, matching the two-digit range this formula can map.
        /// </summary>
        private static int DetectRevitYear()
        {
            var version = typeof(Autodesk.Revit.DB.Element).Assembly.GetName().Version;
            if (version == null || version.Major < 20 || version.Major > 99)
            {
                throw new InvalidOperationException("Не удалось определить RevitYear.");
            }

            return 2000 + version.Major;
        }

        /// <summary>
        /// Skips the loader's own folder, the reserved "current" and "staging" folders, any folder
        /// prefixed "backup_", and paths with no final name. All comparisons ignore case.
        /// </summary>
        private bool ShouldSkipPluginDirectory(string dir)
        {
            var name = Path.GetFileName(dir);
            if (string.IsNullOrWhiteSpace(name))
            {
                return true;
            }

            return name.Equals("AltaFen", StringComparison.OrdinalIgnoreCase)
                || name.Equals("current", StringComparison.OrdinalIgnoreCase)
                || name.Equals("staging", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("backup_", StringComparison.OrdinalIgnoreCase);
        }

        private void LoadPluginsFromDir(UIControlledApplication app, string dir)
        {
            // The full path is used so the lookup matches the keys built from Path.GetFullPath in
            // the manifest map. Folders without manifest entries are skipped entirely.
            if (!_protectedPluginAssemblies.TryGetValue(Path.GetFullPath(dir), out var protectedAssemblies)
                || protectedAssemblies == null
                || protectedAssemblies.Count == 0)
            {
                return;
            }

            // A folder becomes a probing location only after it is known to hold manifest-listed
            // assemblies.
            EnsureProbingDir(dir);

            // Only the DLL named like its folder is an entry point; folder Foo loads Foo.dll.
            // Other listed DLLs in the folder load only on demand through ResolveAssembly.
            var dllFiles = protectedAssemblies.Where(path => IsPluginEntryAssemblyCandidate(dir, path));

            foreach (var dllPath in dllFiles)
            {
                var fileName = Path.GetFileNameWithoutExtension(dllPath);
                if (string.Equals(fileName, "AltaFen", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                try
                {
                    var asm = LoadAssemblyFromPath(dllPath);
                    // Discover yields lazily, so an exception from GetTypes or a plugin
                    // constructor surfaces inside this loop. It is caught below and skips the
                    // remaining types of that assembly.
                    foreach (var descriptor in LoaderPluginDescriptor.Discover(asm))
                    {
                        // Plugins without access are skipped silently, although Discover has
                        // already created their instance.
                        if (!_host.HasPluginAccess(descriptor.PluginId))
                        {
                            continue;
                        }

                        var pluginContext = new PluginRuntimeContext(descriptor.PluginId, dir, _host);
                        // The context is registered before Start so plugin code can reach it
                        // during its own startup. It is cleared again if Start throws or does not
                        // succeed.
                        QuaviBexRuntime.RegisterContext(asm, pluginContext);
                        Result startupResult;
                        try
                        {
                            startupResult = descriptor.Start(app, pluginContext);
                        }
                        catch (Exception ex)
                        {
                            QuaviBexRuntime.ClearContext(asm);
                            TaskDialog.Show("QuaviBex Loader", "Ошибка в " + dllPath + ":\n" + ex.Message);
                            continue;
                        }

                        // Only successfully started plugins are recorded, so only they get
                        // OnShutdown later.
                        if (startupResult == Result.Succeeded)
                        {
                            _loadedPlugins.Add(new LoadedPlugin(asm, descriptor, pluginContext));
                        }
                        else
                        {
                            QuaviBexRuntime.ClearContext(asm);
                        }
                    }
                }
                catch (ReflectionTypeLoadException rex)
                {
                    var msg = string.Join("\n", rex.LoaderExceptions.Where(e => e != null).Select(e => e.Message));
                    TaskDialog.Show("QuaviBex Loader", "Ошибка загрузки " + dllPath + ":\n" + msg);
                }
                catch (Exception ex)
                {
                    TaskDialog.Show("QuaviBex Loader", "Ошибка в " + dllPath + ":\n" + ex.Message);
                }
            }
        }

        /// <summary>
        /// True when the assembly file name without extension equals the folder name, ignoring
        /// case; a blank folder name never matches.
        /// </summary>
        private static bool IsPluginEntryAssemblyCandidate(string pluginDir, string assemblyPath)
        {
            var dirName = Path.GetFileName(pluginDir);
            var assemblyName = Path.GetFileNameWithoutExtension(assemblyPath);
            return !string.IsNullOrWhiteSpace(dirName) && string.Equals(dirName, assemblyName, StringComparison.OrdinalIgnoreCase);
        }


        /// <summary>
        /// Adds a directory once, ignoring case; blank values are ignored.
        /// </summary>
        private void EnsureProbingDir(string dir)
        {
            if (string.IsNullOrWhiteSpace(dir))
            {
                return;
            }

            if (!_probingDirs.Contains(dir, StringComparer.OrdinalIgnoreCase))
            {
                _probingDirs.Add(dir);
            }
        }

        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            return ResolveAssembly(new AssemblyName(args.Name));
        }

        private Assembly CurrentAssemblyLoadContext_Resolving(AssemblyLoadContext context, AssemblyName assemblyName)
        {
            return ResolveAssembly(assemblyName);
        }

        /// <summary>
        /// Serves both resolve events. An already loaded assembly with a matching name and version
        /// is returned first. Otherwise the probing directories are tried in order and the first
        /// file that loads wins. Load failures move on to the next directory. Returning null lets
        /// the runtime continue its normal failure path.
        /// </summary>
        private Assembly ResolveAssembly(AssemblyName assemblyName)
        {
            var loaded = FindLoadedAssembly(assemblyName);
            if (loaded != null)
            {
                return loaded;
            }

            var fileName = assemblyName.Name + ".dll";
            foreach (var dir in _probingDirs)
            {
                var candidate = Path.Combine(dir, fileName);
                if (!File.Exists(candidate))
                {
                    continue;
                }

                try
                {
                    return LoadAssemblyFromPath(candidate);
                }
                catch
                {
                }
            }

            return null;
        }

        private static Assembly FindLoadedAssembly(AssemblyName requestedName)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                AssemblyName assemblyName;
                try
                {
                    assemblyName = assembly.GetName();
                }
                catch
                {
                    continue;
                }

                if (!string.Equals(assemblyName.Name, requestedName.Name, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (requestedName.Version != null && assemblyName.Version != null && !assemblyName.Version.Equals(requestedName.Version))
                {
                    continue;
                }

                return assembly;
            }

            return null;
        }

        private static Assembly LoadAssemblyFromPath(string path)
        {
            // LoadFromAssemblyPath requires an absolute path, hence GetFullPath; assemblies go
            // into the default load context.
            return AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.GetFullPath(path));
        }

        /// <summary>
        /// Pairs a started plugin with its assembly and context so OnShutdown can call it and then
        /// clear the context for that assembly.
        /// </summary>
        private sealed class LoadedPlugin
        {
            private readonly LoaderPluginDescriptor _descriptor;
            private readonly PluginRuntimeContext _context;

            public LoadedPlugin(Assembly assembly, LoaderPluginDescriptor descriptor, PluginRuntimeContext context)
            {
                Assembly = assembly;
                _descriptor = descriptor;
                _context = context;
            }

            public Assembly Assembly { get; }

            public void Shutdown(UIControlledApplication application)
            {
                _descriptor.Shutdown(application, _context);
            }
        }
    }

    /// <summary>
    /// Wraps one plugin type found by convention rather than by interface: it holds the created
    /// instance and the reflected OnStartup and OnShutdown methods.
    /// </summary>
    internal sealed class LoaderPluginDescriptor
    {
        private readonly object _instance;
        private readonly MethodInfo _startupMethod;
        private readonly MethodInfo _shutdownMethod;

        private LoaderPluginDescriptor(object instance, string pluginId, string displayName, MethodInfo startupMethod, MethodInfo shutdownMethod)
        {
            _instance = instance;
            PluginId = pluginId;
            DisplayName = displayName;
            _startupMethod = startupMethod;
            _shutdownMethod = shutdownMethod;
        }

        public string PluginId { get; }
        public string DisplayName { get; }

        /// <summary>
        /// A type qualifies when it is a concrete class with public instance OnStartup and
        /// OnShutdown taking exactly (UIControlledApplication, IPluginRuntimeContext) and a public
        /// string PluginId property. Non-matching types are skipped without being created.
        /// </summary>
        public static IEnumerable<LoaderPluginDescriptor> Discover(Assembly assembly)
        {
            foreach (var type in assembly.GetTypes())
            {
                if (!type.IsClass || type.IsAbstract)
                {
                    continue;
                }

                var startupMethod = type.GetMethod("OnStartup", BindingFlags.Public | BindingFlags.Instance, null,
                    new[] { typeof(UIControlledApplication), typeof(IPluginRuntimeContext) }, null);
                var shutdownMethod = type.GetMethod("OnShutdown", BindingFlags.Public | BindingFlags.Instance, null,
                    new[] { typeof(UIControlledApplication), typeof(IPluginRuntimeContext) }, null);
                var pluginIdProp = type.GetProperty("PluginId", BindingFlags.Public | BindingFlags.Instance);
                if (startupMethod == null || shutdownMethod == null || pluginIdProp == null || pluginIdProp.PropertyType != typeof(string))
                {
                    continue;
                }

                // Needs a public parameterless constructor; otherwise Activator throws and the
                // exception leaves the iterator and reaches the caller's loop.
                var instance = Activator.CreateInstance(type);
                // The id is trimmed; a null or blank id skips the type after it has been created.
                var pluginId = (pluginIdProp.GetValue(instance) as string ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(pluginId))
                {
                    continue;
                }

                var displayNameProp = type.GetProperty("DisplayName", BindingFlags.Public | BindingFlags.Instance);
                // DisplayName falls back to the id when the property is missing or is not a
                // string.
                var displayName = (displayNameProp?.GetValue(instance) as string ?? pluginId).Trim();
                yield return new LoaderPluginDescriptor(instance, pluginId, displayName, startupMethod, shutdownMethod);
            }
        }

        public Result Start(UIControlledApplication application, IPluginRuntimeContext context)
        {
            return Invoke(application, context, _startupMethod);
        }

        public Result Shutdown(UIControlledApplication application, IPluginRuntimeContext context)
        {
            return Invoke(application, context, _shutdownMethod);
        }

        /// <summary>
        /// The invoked method must return a boxed Result; a void or other return type gives null or
        /// another value and raises InvalidOperationException. Exceptions thrown inside the plugin
        /// arrive wrapped in TargetInvocationException and are rethrown with the plugin's display
        /// name and id, keeping the original as the inner exception.
        /// </summary>
        private Result Invoke(UIControlledApplication application, IPluginRuntimeContext context, MethodInfo method)
        {
            try
            {
                var result = method.Invoke(_instance, new object[] { application, context });
                if (result is Result declaredResult)
                {
                    return declaredResult;
                }

                throw new InvalidOperationException("Plugin contract must return Autodesk.Revit.UI.Result.");
            }
            catch (TargetInvocationException tix) when (tix.InnerException != null)
            {
                throw new InvalidOperationException(
                    $"Ошибка внутри плагина '{DisplayName}' ({PluginId}): {tix.InnerException.Message}",
                    tix.InnerException);
            }
        }
    }

    /// <summary>
    /// Host object handed to plugins. Service plugins, as judged by QuaviBexRuntime, always get
    /// access; other plugins and every feature need a license, and a null license denies them.
    /// </summary>
    internal sealed class LoaderHost : IQuaviBexHost
    {
        public LoaderHost(string rootDir, int revitYear, string channel, ILicenseContext license)
        {
            // Null root or channel become empty strings so consumers never see null for them.
            RootDir = rootDir ?? string.Empty;
            RevitYear = revitYear;
            Channel = channel ?? string.Empty;
            License = license;
        }

        public string RootDir { get; }
        public int RevitYear { get; }
        public string Channel { get; }
        public ILicenseContext License { get; }

        public bool HasPluginAccess(string pluginId)
        {
            if (QuaviBexRuntime.IsServicePlugin(pluginId))
            {
                return true;
            }

            return License != null && License.HasPluginAccess(pluginId);
        }

        public bool HasFeature(string featureId)
        {
            return License != null && License.HasFeature(featureId);
        }
    }

    /// <summary>
    /// Per-plugin context passed to OnStartup and OnShutdown. StartedAtUtc is taken at
    /// construction, just before the plugin's Start call.
    /// </summary>
    internal sealed class PluginRuntimeContext : IPluginRuntimeContext
    {
        public PluginRuntimeContext(string pluginId, string pluginDirectory, IQuaviBexHost host)
        {
            // Null id or directory become empty strings.
            PluginId = pluginId ?? string.Empty;
            PluginDirectory = pluginDirectory ?? string.Empty;
            Host = host;
            StartedAtUtc = DateTimeOffset.UtcNow;
        }

        public string PluginId { get; }
        public string PluginDirectory { get; }
        public DateTimeOffset StartedAtUtc { get; }
        public IQuaviBexHost Host { get; }
    }

    /// <summary>
    /// Client-side license settings mapped to camelCase JSON names through JsonProperty; the expiry
    /// time is kept as a string, not parsed.
    /// </summary>
    internal sealed class LicenseClientSettings
    {
        [JsonProperty("installationId")]
        public string InstallationId { get; set; }

        [JsonProperty("refreshTokenProtected")]
        public string RefreshTokenProtected { get; set; }

        [JsonProperty("refreshTokenExpiresAtUtc")]
        public string RefreshTokenExpiresAtUtc { get; set; }

        [JsonProperty("baseUrl")]
        public string BaseUrl { get; set; }

        [JsonProperty("deviceName")]
        public string DeviceName { get; set; }
    }

    /// <summary>
    /// Request body for refreshing a license session, naming the installation, device, Revit year,
    /// channel and loader version.
    /// </summary>
    internal sealed class LicenseSessionRefreshRequest
    {
        [JsonProperty("installationId")]
        public string InstallationId { get; set; }

        [JsonProperty("refreshToken")]
        public string RefreshToken { get; set; }

        [JsonProperty("deviceId")]
        public string DeviceId { get; set; }

        [JsonProperty("deviceName")]
        public string DeviceName { get; set; }

        [JsonProperty("revitYear")]
        public int RevitYear { get; set; }

        [JsonProperty("channel")]
        public string Channel { get; set; }

        [JsonProperty("loaderVersion")]
        public string LoaderVersion { get; set; }
    }

    /// <summary>
    /// Request body for starting a trial; it carries the same identifying fields as the refresh
    /// request but no refresh token.
    /// </summary>
    internal sealed class TrialStartRequest
    {
        [JsonProperty("installationId")]
        public string InstallationId { get; set; }

        [JsonProperty("deviceId")]
        public string DeviceId { get; set; }

        [JsonProperty("deviceName")]
        public string DeviceName { get; set; }

        [JsonProperty("revitYear")]
        public int RevitYear { get; set; }

        [JsonProperty("channel")]
        public string Channel { get; set; }

        [JsonProperty("loaderVersion")]
        public string LoaderVersion { get; set; }
    }

    /// <summary>
    /// Response shape from the license service: a ticket with refresh-token data on success,
    /// errorCode and error text otherwise. Times stay strings.
    /// </summary>
    internal sealed class LicenseServiceResponse
    {
        [JsonProperty("ticket")]
        public LicenseTicket Ticket { get; set; }

        [JsonProperty("refreshToken")]
        public string RefreshToken { get; set; }

        [JsonProperty("refreshTokenExpiresAtUtc")]
        public string RefreshTokenExpiresAtUtc { get; set; }

        /// <summary>
        /// Nullable so a response that omits the device count can be told apart from a count of
        /// zero.
        /// </summary>
        [JsonProperty("activeDevices")]
        public int? ActiveDevices { get; set; }

        [JsonProperty("licenseExpiresAtUtc")]
        public string LicenseExpiresAtUtc { get; set; }

        [JsonProperty("licenseGraceUntilUtc")]
        public string LicenseGraceUntilUtc { get; set; }

        [JsonProperty("errorCode")]
        public string ErrorCode { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }
    }
}
