/*
 * Console entry point that runs AddinHost on the manifest named by the first argument, or on
 * out/QuaviBex.addin under the working directory. It returns 2 if the file does not exist,
 * otherwise the host's exit code.
 */
using System;
using System.IO;

namespace RevitHost
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var manifest = args.Length > 0 ? args[0] : Path.Combine("out", "QuaviBex.addin");
            if (!File.Exists(manifest))
            {
                Console.Error.WriteLine("Манифест не найден: " + manifest + " (сначала dotnet build QuaviBex.sln).");
                return 2;
            }

            return AddinHost.Run(manifest, Console.Out);
        }
    }
}
