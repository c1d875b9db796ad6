/*
 * Formats a plugin's version for window titles and maps an ElementId to a long, with -1 for null.
 */
using System.Reflection;
using Autodesk.Revit.DB;

namespace QuaviBex.RevitCommon
{
    public static class PluginVersionInfo
    {
        public static string GetDisplayVersion(Assembly assembly)
        {
            var informational = assembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(informational))
            {
                // Drops build metadata after "+", so "1.4.2+abc123" gives "1.4.2"; a "+" at index
                // 0 leaves the string unchanged.
                var plus = informational.IndexOf('+');
                return plus > 0 ? informational.Substring(0, plus) : informational;
            }

            var version = assembly?.GetName().Version;
            return version == null ? "0.0.0" : version.ToString(3);
        }

        public static string FormatWindowTitle(string title, Assembly assembly)
        {
            return title + " — v" + GetDisplayVersion(assembly);
        }
    }

    public static class ElementIdExtensions
    {
        public static long ValueToLong(this ElementId id)
        {
            return id == null ? -1L : id.Value;
        }
    }
}
