/*
 * Records the identity of a Revit document and decides whether the document a window was opened
 * for is still the active one, producing a text diagnostic when it is not. CaptureDocument turns a
 * Document into an immutable snapshot of validity, title, path and reference-identity hash, and
 * keeps Revit exceptions from escaping. IsSameDocument compares the stored and active documents
 * first by reference, then by a stable key built from the full path or the title, and finally by
 * the snapshot taken when the window opened. BuildDocumentMismatchDiagnostic reruns the same
 * comparisons and reduces them to a reason code. TryAppendToLog then appends that text to a log
 * file under the user's application data folder.
 */
namespace DirectShapeResultText
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Text;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.UI;
    using QuaviBex.RevitCommon;

    // Жёстко вынесенная диагностика исключает скрытые фоллбэки для ошибки разных .NET-обёрток API одного Document.
    internal static class ReinforcementTextDiagnostics
    {
        /// <summary>
        /// Serializes log appends made from within this process, so two entries cannot interleave
        /// in the file.
        /// </summary>
        private static readonly object LogSync = new object();
        /// <summary>
        /// The directory is not created here; TryAppendToLog creates it on each write, so deleting
        /// it between writes is harmless.
        /// </summary>
        private static readonly string LogDirectoryPath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "QuaviBex_Data",
            "DirectShapeReinforcementText");
        private static readonly string LogFilePath = System.IO.Path.Combine(
            LogDirectoryPath,
            "diagnostics.log");

        internal sealed class DocumentSnapshot
        {
            /// <summary>
            /// Shared sentinel for a null document: its key is empty, so every key comparison
            /// against it yields null rather than a match.
            /// </summary>
            public static DocumentSnapshot Missing { get; } = new DocumentSnapshot(false, false, string.Empty, string.Empty, 0);

            /// <summary>
            /// Null title or path is stored as an empty string, so StableKey and Describe never see
            /// null.
            /// </summary>
            public DocumentSnapshot(bool exists, bool isValid, string title, string path, int managedHash)
            {
                Exists = exists;
                IsValid = isValid;
                Title = title ?? string.Empty;
                Path = path ?? string.Empty;
                ManagedHash = managedHash;
            }

            public bool Exists { get; }
            public bool IsValid { get; }
            public string Title { get; }
            public string Path { get; }
            /// <summary>
            /// Identity-based hash, so two wrappers of one document usually differ; it is only
            /// printed, never compared.
            /// </summary>
            public int ManagedHash { get; }
            /// <summary>
            /// Recomputed on every read; a non-empty path takes precedence over the title.
            /// </summary>
            public string StableKey => CreateStableKey(Path, Title);

            public string Describe()
            {
                if (!Exists)
                {
                    return "<отсутствует>";
                }

                // Booleans are printed through FormatBoolean, and empty strings as a placeholder,
                // so a blank title is distinguishable from a missing one.
                return "IsValid=" + FormatBoolean(IsValid) +
                    "; ManagedHash=" + ManagedHash +
                    "; Title=\"" + FormatValue(Title) + "\"" +
                    "; Path=\"" + FormatValue(Path) + "\"";
            }

            private static string FormatValue(string value)
            {
                return string.IsNullOrWhiteSpace(value) ? "<пусто>" : value;
            }
        }

        /// <summary>
        /// Each property is read through its own guarded helper, so an invalid document still
        /// yields a snapshot with Exists true and IsValid false.
        /// </summary>
        public static DocumentSnapshot CaptureDocument(Document document)
        {
            if (document == null)
            {
                return DocumentSnapshot.Missing;
            }

            return new DocumentSnapshot(
                true,
                TryGetIsValidObject(document),
                TryGetDocumentTitle(document),
                TryGetDocumentPath(document),
                RuntimeHelpers.GetHashCode(document));
        }

        public static string BuildDocumentMismatchDiagnostic(
            UIApplication application,
            DocumentSnapshot openedDocument,
            Document storedDocument,
            Document activeDocument)
        {
            DocumentSnapshot stored = CaptureDocument(storedDocument);
            DocumentSnapshot active = CaptureDocument(activeDocument);
            bool sameReference = ReferenceEquals(storedDocument, activeDocument);
            bool? sameStableKey = CompareStableKeys(stored.StableKey, active.StableKey);
            // The open-time snapshot may hold a path and title even after the stored document has
            // become invalid, which gives a second chance to match.
            bool? openedMatchesActive = CompareStableKeys(openedDocument.StableKey, active.StableKey);
            // A key comparison of null (an empty key) counts as no match here. For example, an
            // unsaved active document with no title gives DOC-05 rather than DOC-04.
            string reasonCode = GetReasonCode(
                active.Exists,
                stored.IsValid,
                active.IsValid,
                sameReference,
                sameStableKey == true || openedMatchesActive == true);

            var builder = new StringBuilder();
            builder.AppendLine("Код причины: " + reasonCode);
            builder.AppendLine("Время UTC: " + DateTime.UtcNow.ToString("O"));
            builder.AppendLine("Версия плагина: " + PluginVersionInfo.GetDisplayVersion(typeof(ReinforcementTextExternalEventHandler).Assembly));
            builder.AppendLine("Путь сборки: " + GetAssemblyLocation());
            builder.AppendLine("Версия Revit: " + GetRevitVersion(application));
            builder.AppendLine("ReferenceEquals: " + FormatBoolean(sameReference));
            builder.AppendLine("Стабильный ключ совпадает: " + FormatNullableBoolean(sameStableKey));
            builder.AppendLine("Ключ снимка при открытии совпадает: " + FormatNullableBoolean(openedMatchesActive));
            builder.AppendLine("Документ при открытии окна: " + openedDocument.Describe());
            builder.AppendLine("Сохранённый Document сейчас: " + stored.Describe());
            builder.Append("Активный Document: " + active.Describe());
            return builder.ToString();
        }

        /// <summary>
        /// Checks run from strongest to weakest. For example, stored wrapper A and active wrapper B
        /// for the same file at C:\m.rvt differ by reference, but both keys are "path:C:\m.rvt", so
        /// the second check returns true.
        /// </summary>
        public static bool IsSameDocument(DocumentSnapshot openedDocument, Document storedDocument, Document activeDocument)
        {
            DocumentSnapshot stored = CaptureDocument(storedDocument);
            DocumentSnapshot active = CaptureDocument(activeDocument);
            // With no valid active document there is nothing to act on, whatever the stored one
            // looks like.
            if (!active.Exists || !active.IsValid)
            {
                return false;
            }

            if (stored.Exists && stored.IsValid && ReferenceEquals(storedDocument, activeDocument))
            {
                return true;
            }

            if (stored.IsValid && CompareStableKeys(stored.StableKey, active.StableKey) == true)
            {
                return true;
            }

            // Reached when the stored document is invalid, for instance after the file was closed
            // and reopened. The snapshot taken while it was valid then decides the result.
            return openedDocument != null
                && openedDocument.IsValid
                && CompareStableKeys(openedDocument.StableKey, active.StableKey) == true;
        }

        /// <summary>
        /// Never throws: it returns either the log path or an error message. The caller shows
        /// either one after the word for the log, so the user always sees where the entry went or
        /// why it did not.
        /// </summary>
        public static string TryAppendToLog(string diagnostic)
        {
            try
            {
                lock (LogSync)
                {
                    System.IO.Directory.CreateDirectory(LogDirectoryPath);
                    const string Separator = "=== Document mismatch ===";
                    string entry = Environment.NewLine + Separator + Environment.NewLine
                        + (diagnostic ?? string.Empty) + Environment.NewLine;
                    // Appends without a byte-order mark, and each entry starts with a blank line
                    // and a separator so entries can be told apart.
                    System.IO.File.AppendAllText(LogFilePath, entry, new UTF8Encoding(false));
                }

                return LogFilePath;
            }
            catch (Exception exception)
            {
                return "Не удалось записать диагностический журнал: " + exception.Message;
            }
        }

        /// <summary>
        /// The first failing condition wins. A null stored document arrives as invalid, so a
        /// missing stored document reports DOC-02 once an active one exists.
        /// </summary>
        private static string GetReasonCode(
            bool activeDocumentExists,
            bool storedDocumentIsValid,
            bool activeDocumentIsValid,
            bool sameReference,
            bool sameStableKey)
        {
            if (!activeDocumentExists)
            {
                return "DRT-DOC-01 (ActiveUIDocument/Document отсутствует)";
            }

            if (!storedDocumentIsValid)
            {
                return "DRT-DOC-02 (исходный Document недействителен)";
            }

            if (!activeDocumentIsValid)
            {
                return "DRT-DOC-03 (активный Document недействителен)";
            }

            // The same document behind different wrappers: with both valid and references
            // differing, matching keys give DOC-04.
            if (!sameReference && sameStableKey)
            {
                return "DRT-DOC-04 (разные .NET-обёртки одного документа)";
            }

            // DOC-00 means the reference check alone would have passed, so the mismatch could not
            // be reproduced at diagnostic time.
            return sameReference
                ? "DRT-DOC-00 (условия ошибки не воспроизведены)"
                : "DRT-DOC-05 (активирован другой документ)";
        }

        /// <summary>
        /// Three-valued: null when either key is empty, so two unsaved, untitled documents never
        /// count as equal. The comparison ignores case, so "path:C:\A.rvt" and "path:c:\a.rvt"
        /// match.
        /// </summary>
        private static bool? CompareStableKeys(string left, string right)
        {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            {
                return null;
            }

            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The "path:" and "title:" prefixes keep a path key from ever equalling a title key. An
        /// empty path and an empty title give an empty key.
        /// </summary>
        private static string CreateStableKey(string path, string title)
        {
            string normalizedPath = (path ?? string.Empty).Trim();
            if (normalizedPath.Length > 0)
            {
                try
                {
                    // If GetFullPath rejects the string, the trimmed path is kept as it is, so a
                    // malformed path still produces a key.
                    normalizedPath = System.IO.Path.GetFullPath(normalizedPath);
                }
                catch
                {
                }

                return "path:" + normalizedPath;
            }

            string normalizedTitle = (title ?? string.Empty).Trim();
            return normalizedTitle.Length > 0 ? "title:" + normalizedTitle : string.Empty;
        }

        /// <summary>
        /// An exception while checking validity is treated as invalid.
        /// </summary>
        private static bool TryGetIsValidObject(Document document)
        {
            try
            {
                return document.IsValidObject;
            }
            catch
            {
                return false;
            }
        }

        private static string TryGetDocumentTitle(Document document)
        {
            try
            {
                // Title is read only for a valid object, since reading properties of an invalid
                // one can throw.
                return document.IsValidObject ? document.Title ?? string.Empty : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string TryGetDocumentPath(Document document)
        {
            try
            {
                // An unsaved document has no path, so its key falls back to the title.
                return document.IsValidObject ? document.PathName ?? string.Empty : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string GetRevitVersion(UIApplication application)
        {
            try
            {
                // The null-conditional chain covers a missing application; the catch covers a
                // throwing property.
                return application?.Application?.VersionNumber ?? "<недоступно>";
            }
            catch
            {
                return "<недоступно>";
            }
        }

        private static string GetAssemblyLocation()
        {
            try
            {
                // The fallback applies only when Location throws; an empty Location is printed as
                // it is.
                return typeof(ReinforcementTextExternalEventHandler).Assembly.Location;
            }
            catch
            {
                return "<недоступно>";
            }
        }

        private static string FormatBoolean(bool value)
        {
            return value ? "да" : "нет";
        }

        private static string FormatNullableBoolean(bool? value)
        {
            return value.HasValue ? FormatBoolean(value.Value) : "недоступно";
        }
    }
}
