/*
 * Creates COM objects for installed LIRA-SAPR servers by class ID and turns activation failures
 * into InvalidOperationException with a message naming the component. Before the results server is
 * activated, its InprocServer32 path is read from the 64-bit HKCR view. Three DLLs from that
 * server's directory are then loaded with LoadLibraryEx, once per process under a lock, and their
 * handles are kept in a static list. It also reports whether any process named LiraSapr is
 * running.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace CreateDirectShapes;

/// <summary>
/// Создает COM-объекты установленных ЛИРА-САПР API.
/// </summary>
internal static class LiraComApi
{
    private static readonly Guid FemApplicationClassId = new("B6A075EA-CA19-4011-86B9-6D22F7409C5B");
    private static readonly Guid ResultsAccessClassId = new("4F4546AE-AC54-48A2-9414-1B9EF6519A37");
    /// <summary>
    /// Loaded in array order; a missing or unloadable file stops the loop, leaves the flag false,
    /// and a later call retries the whole list.
    /// </summary>
    private static readonly string[] ResultsRuntimeDependencies = ["U8.dll", "mpbu.dll", "SapReg.dll"];
    private static readonly object ResultsRuntimeSync = new();
    /// <summary>
    /// Handles are stored and never freed here, so the modules stay loaded for the rest of the
    /// process.
    /// </summary>
    private static readonly List<nint> ResultsRuntimeModules = [];
    private static bool _resultsRuntimeLoaded;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint LoadLibraryEx(string fileName, nint fileHandle, uint flags);

    /// <summary>
    /// With a full path, this flag makes the loader resolve the DLL's own dependencies from that
    /// DLL's directory first, not from the application's directory.
    /// </summary>
    private const uint LoadWithAlteredSearchPath = 0x00000008;

    /// <summary>
    /// Запускает официальный прикладной COM-сервер ЛИРА-САПР.
    /// </summary>
    /// <returns>COM-объект приложения ЛИРА-САПР.</returns>
    public static object CreateFemApplication()
    {
        return CreateInstalledComponent(FemApplicationClassId, "LiraFem");
    }

    /// <summary>
    /// Создает официальный COM-сервер результатов ЛИРА-САПР.
    /// </summary>
    /// <returns>COM-объект доступа к результатам LIRA.RSE.</returns>
    public static object CreateResultsAccess()
    {
        // Preloading must come before activation so the server's dependencies are already loaded
        // from its install directory.
        EnsureResultsRuntimeLoaded();
        return CreateInstalledComponent(ResultsAccessClassId, "LiraSaprRes");
    }

    /// <summary>
    /// Проверяет наличие запущенных процессов LIRA-SAPR.
    /// </summary>
    /// <returns>True, если хотя бы один процесс ЛИРА-САПР запущен.</returns>
    public static bool IsFemApplicationRunning()
    {
        var processes = Process.GetProcessesByName("LiraSapr");
        try
        {
            return processes.Length > 0;
        }
        finally
        {
            // Each Process object is disposed after the count is read, including when none are
            // found and the array is empty.
            foreach (var process in processes)
            {
                process.Dispose();
            }
        }
    }

    private static object CreateInstalledComponent(Guid classId, string componentName)
    {
        try
        {
            var type = Type.GetTypeFromCLSID(classId, throwOnError: true)!;
            return Activator.CreateInstance(type)!;
        }
        catch (Exception exception)
            when (exception is ExternalException or TypeLoadException)
        {
            // Only ExternalException (which includes COMException from activation) and
            // TypeLoadException are wrapped; other exceptions propagate unchanged.
            throw new InvalidOperationException(
                $"Не найден COM-компонент {componentName}. Установите ЛИРА-САПР на этом компьютере или восстановите регистрацию ее COM API.",
                exception);
        }
    }

    /// <summary>
    /// Заранее загружает зависимости зарегистрированного COM-сервера результатов из его каталога.
    /// </summary>
    private static void EnsureResultsRuntimeLoaded()
    {
        // Lock-free fast path; the check is repeated inside the lock so that two first callers
        // load the list only once.
        if (_resultsRuntimeLoaded)
        {
            return;
        }

        lock (ResultsRuntimeSync)
        {
            if (_resultsRuntimeLoaded)
            {
                return;
            }

            // The null-forgiving operator only silences the compiler; a null or empty directory is
            // caught by the check below.
            string resultsDirectory = Path.GetDirectoryName(
                GetRegisteredComServerPath(ResultsAccessClassId))!;
            if (string.IsNullOrWhiteSpace(resultsDirectory) ||
                !Directory.Exists(resultsDirectory))
            {
                throw new DirectoryNotFoundException(
                    $"Не найден каталог LIRA RES API: {resultsDirectory}");
            }

            foreach (string dependencyFileName in ResultsRuntimeDependencies)
            {
                string dependencyPath = Path.Combine(resultsDirectory, dependencyFileName);
                if (!File.Exists(dependencyPath))
                {
                    throw new FileNotFoundException(
                        $"Не найдена зависимость LIRA RES API {dependencyFileName}.",
                        dependencyPath);
                }

                nint module = LoadLibraryEx(
                    dependencyPath,
                    IntPtr.Zero,
                    LoadWithAlteredSearchPath);
                if (module == IntPtr.Zero)
                {
                    // Valid because the import sets SetLastError = true.
                    int errorCode = Marshal.GetLastWin32Error();
                    throw new Win32Exception(
                        errorCode,
                        $"Не удалось загрузить зависимость LIRA RES API {dependencyPath}.");
                }

                ResultsRuntimeModules.Add(module);
            }

            // Set only after all dependencies have loaded, so partial failure is not remembered as
            // success.
            _resultsRuntimeLoaded = true;
        }
    }

    private static string GetRegisteredComServerPath(Guid classId)
    {
        // Format "B" adds braces, e.g. CLSID\{4F4546AE-...}\InprocServer32.
        string keyPath = "CLSID\\" + classId.ToString("B") + "\\InprocServer32";
        using RegistryKey classesRoot =
            RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry64);
        using RegistryKey? key = classesRoot.OpenSubKey(keyPath);
        // The unnamed default value of InprocServer32 holds the server DLL path; a missing key
        // gives null.
        string? assemblyPath = key == null ? null : Convert.ToString(key.GetValue(null));
        if (string.IsNullOrWhiteSpace(assemblyPath))
        {
            throw new InvalidOperationException(
                $"Не найден зарегистрированный x64 COM-сервер LIRA RES API {classId:B}.");
        }

        // For a registered value such as ` "%ProgramFiles%\dir\srv.dll" `, spaces are trimmed
        // first, then the quotes, and then the variable is expanded.
        return Environment.ExpandEnvironmentVariables(assemblyPath!.Trim().Trim('"'));
    }
}
