/*
 * Runs the add-in start chain from a copy of the built out layout: the manifest goes to
 * RevitHost.AddinHost.Run, and startup must fail with exit code 1. It fails first because no
 * signed assemblies.json exists, then, once an unsigned one is written, because its signature is
 * absent.
 */
using System.IO;
using System.Linq;
using Autodesk.Revit.UI;
using QuaviBex.Tests.TestSupport;
using Xunit;

namespace QuaviBex.Tests.Loader
{
    public class StartChainTests
    {
        [Fact]
        public void AddinManifest_StartsBootstrapper_LoaderRefusesMissingThenUnsignedAssembliesJson()
        {
            // Копия установленной раскладки: out/QuaviBex.addin и out/QuaviBex/...
            var temp = RepoPaths.NewTempDir();
            // Needs the build output under out/QuaviBex; working on a temp copy leaves those files
            // as they are when assemblies.json is added below.
            CopyDirectory(Path.Combine(RepoPaths.Root, "out", "QuaviBex"), Path.Combine(temp, "QuaviBex"));
            var manifest = Path.Combine(temp, "QuaviBex.addin");
            File.Copy(Path.Combine(RepoPaths.Root, "out", "QuaviBex.addin"), manifest);

            // TaskDialog.Shown holds the texts of shown dialogs, so it is cleared before each run
            // to judge only that run.
            TaskDialog.Shown.Clear();
            var output = new StringWriter();
            Assert.Equal(1, RevitHost.AddinHost.Run(manifest, output));
            Assert.Contains("OnStartup: Failed", output.ToString());
            Assert.Contains(TaskDialog.Shown, d => d.Contains("Signed assemblies.json was not found"));

            var manifestsDir = Path.Combine(temp, "QuaviBex", "Manifests", "Revit 2025");
            File.WriteAllText(Path.Combine(manifestsDir, "assemblies.json"),
                "{\"product\":\"QuaviBex\",\"revitYear\":2025,\"channel\":\"stable\",\"assemblies\":[{\"relativePath\":\"UserCabinet/UserCabinet.dll\"}]}");
            TaskDialog.Shown.Clear();
            Assert.Equal(1, RevitHost.AddinHost.Run(manifest, new StringWriter()));
            Assert.Contains(TaskDialog.Shown, d => d.Contains("assemblies.json: подпись отсутствует"));
            // The earlier message is gone, which shows the file written above is the one the
            // loader reads.
            Assert.DoesNotContain(TaskDialog.Shown, d => d.Contains("Signed assemblies.json was not found"));
        }

        private static void CopyDirectory(string from, string to)
        {
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }
    }
}
