/*
 * Loads an add-on assembly from the bootstrap environment's path and finds its AltaFen.EntryPoint
 * type by reflection. It then calls that type's static Start with the Revit application and the
 * environment's root directory, Revit year and channel. The found type is cached with a started
 * flag, so Shutdown can later call the same type's static Shutdown, and it does nothing unless
 * Launch succeeded. Exceptions thrown inside either call are unwrapped from
 * TargetInvocationException and rethrown as InvalidOperationException carrying the inner
 * exception.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.UI;

namespace JallaDex
{
    /// <summary>
    /// Загружает основной AltaFen.dll и запускает его EntryPoint.
    /// </summary>
    internal static class LoaderImplLauncher
    {
        /// <summary>
        /// Set together with _started only after Start returns without throwing; Shutdown reads
        /// both and clears them.
        /// </summary>
        private static Type _entryType;
        private static bool _started;

        public static void Launch(UIControlledApplication application, BootstrapEnv env)
        {
            if (application == null)
                throw new ArgumentNullException(nameof(application));

            if (env == null)
                throw new ArgumentNullException(nameof(env));

            // Checked before LoadFrom so a missing file gives a FileNotFoundException naming the
            // path.
            if (!File.Exists(env.LoaderDllPath))
                throw new FileNotFoundException("AltaFen.dll не найден.", env.LoaderDllPath);

            Assembly loaderAssembly = Assembly.LoadFrom(env.LoaderDllPath);

            Type type = loaderAssembly.GetType("AltaFen.EntryPoint", false);
            if (type == null)
            {
                // Fallback scan by exact ordinal full name when GetType with throwOnError false
                // returned null; GetTypes throws ReflectionTypeLoadException if some types in the
                // assembly cannot be loaded.
                type = loaderAssembly.GetTypes()
                    .FirstOrDefault(t => string.Equals(t.FullName, "AltaFen.EntryPoint", StringComparison.Ordinal));
            }

            if (type == null)
                throw new InvalidOperationException("В AltaFen.dll не найден тип AltaFen.EntryPoint.");

            // Only a public static overload taking exactly these four parameter types in this
            // order matches; any other Start signature yields null and the exception below.
            MethodInfo method = type.GetMethod(
                "Start",
                BindingFlags.Static | BindingFlags.Public,
                null,
                new[]
                {
                    typeof(UIControlledApplication),
                    typeof(string),
                    typeof(int),
                    typeof(string)
                },
                null);

            if (method == null)
            {
                throw new InvalidOperationException(
                    "В AltaFen.EntryPoint не найден метод public static Start(UIControlledApplication application, string rootDir, int revitYear, string channel).");
            }

            try
            {
                method.Invoke(null, new object[]
                {
                    application,
                    env.RootDir,
                    env.RevitYear,
                    env.Channel
                });

                // Recorded after Invoke, so a failing Start leaves the launcher in the not-started
                // state.
                _entryType = type;
                _started = true;
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                throw new InvalidOperationException(
                    "Ошибка внутри AltaFen.EntryPoint.Start(...): " + ex.InnerException.Message,
                    ex.InnerException);
            }
        }

        public static void Shutdown(UIControlledApplication application)
        {
            // Returns early unless Launch completed, so calling this without a prior successful
            // Launch does nothing.
            if (!_started || application == null || _entryType == null)
                return;

            try
            {
                MethodInfo method = _entryType.GetMethod(
                    "Shutdown",
                    BindingFlags.Static | BindingFlags.Public,
                    null,
                    new[] { typeof(UIControlledApplication) },
                    null);

                // If the entry type has no matching Shutdown(UIControlledApplication), nothing is
                // invoked and no error is raised.
                method?.Invoke(null, new object[] { application });
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                throw new InvalidOperationException(
                    "Ошибка внутри AltaFen.EntryPoint.Shutdown(...): " + ex.InnerException.Message,
                    ex.InnerException);
            }
            finally
            {
                // Runs even when Shutdown throws, so a repeated call returns early instead of
                // invoking the entry point again.
                _entryType = null;
                _started = false;
            }
        }
    }
}
