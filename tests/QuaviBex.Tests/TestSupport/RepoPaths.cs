/*
 * Finds the repository root by walking upward, directory by directory, from the folder this source
 * file was in at build time until one contains QuaviBex.sln. It also creates fresh, uniquely named
 * directories under the system temp path for tests.
 */
using System;
using System.IO;

namespace QuaviBex.Tests.TestSupport
{
    public static class RepoPaths
    {
        /// <summary>Корень репозитория (где лежит QuaviBex.sln), найденный от места этого файла при сборке.</summary>
        public static string Root => FindRoot();

        /// <summary>
        /// The compiler fills sourcePath with this file's build-time path, so callers pass nothing.
        /// On a machine without that path, every level fails the check, the walk ends at the drive
        /// root's null parent, and the method throws.
        /// </summary>
        private static string FindRoot([System.Runtime.CompilerServices.CallerFilePath] string sourcePath = "")
        {
            {
                var dir = new DirectoryInfo(Path.GetDirectoryName(sourcePath));
                while (dir != null && !File.Exists(Path.Combine(dir.FullName, "QuaviBex.sln")))
                    dir = dir.Parent;
                return dir?.FullName ?? throw new InvalidOperationException("QuaviBex.sln не найден.");
            }
        }

        public static string NewTempDir()
        {
            // The "N" format gives 32 hex digits without hyphens, so each call makes its own
            // folder. Nothing here deletes it.
            var dir = Path.Combine(Path.GetTempPath(), "qbx-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
