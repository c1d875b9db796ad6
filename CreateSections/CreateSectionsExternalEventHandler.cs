/*
 * Queues one section-creation request from a modeless window and runs it when Revit calls Execute
 * in its API context. Request stores a copy of the user's selection under a lock, and Execute
 * takes and clears that copy under the same lock. Execute then checks that the active document
 * matches the one the handler was built for, and passes the copy to
 * CreateSectionsCommand.RunCreation. Every Execute ends by telling the window set through
 * SetWindow, if one is set, that it is no longer busy: after success, failure, an exception or an
 * empty queue.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace CreateSections
{
    internal sealed class CreateSectionsExternalEventHandler : IExternalEventHandler
    {
        private readonly Autodesk.Revit.DB.Document _document;
        private readonly string _documentKey;
        private CreateSectionsWindow _window;
        /// <summary>
        /// Holds at most one request. A second Request before Execute runs replaces the first, so
        /// only the latest selection is built.
        /// </summary>
        private UserSelection _pendingSelection;
        private readonly object _sync = new object();

        public CreateSectionsExternalEventHandler(Autodesk.Revit.DB.Document document)
        {
            _document = document;
            _documentKey = GetDocumentKey(document);
        }

        public void SetWindow(CreateSectionsWindow window)
        {
            _window = window;
        }

        public void Request(UserSelection selection)
        {
            lock (_sync)
            {
                // Storing a copy means later changes to the caller's UserSelection object do not
                // alter the queued request.
                _pendingSelection = CloneSelection(selection);
            }
        }

        public void Execute(UIApplication app)
        {
            UserSelection pending;
            lock (_sync)
            {
                // Taking and nulling in one locked step makes each request run once, even if
                // Execute is called again.
                pending = _pendingSelection;
                _pendingSelection = null;
            }

            // Nothing is queued, for example because an earlier Execute already took it, so only
            // the busy state is reset.
            if (pending == null)
            {
                SetBusy(false);
                return;
            }

            try
            {
                var activeDocument = app?.ActiveUIDocument?.Document;
                // On a mismatch a message is shown and the method returns; the finally block still
                // clears the busy state.
                if (!IsSameDocument(activeDocument))
                {
                    TaskDialog.Show(
                        "Create Sections",
                        "Активируйте документ, для которого открыто окно Create Sections.");
                    return;
                }
                string resultMessage;
                // A message is shown only for a non-Succeeded result with non-blank text, so
                // success stays silent.
                if (CreateSectionsCommand.RunCreation(app, pending, out resultMessage) != Result.Succeeded && !string.IsNullOrWhiteSpace(resultMessage))
                    TaskDialog.Show("Create Sections", resultMessage);
            }
            catch (Exception ex)
            {
                // Exceptions from the run are reported by their message and do not propagate out
                // of Execute.
                TaskDialog.Show("Create Sections", ex.Message);
            }
            finally
            {
                SetBusy(false);
            }
        }

        public string GetName()
        {
            return "Create Sections modeless request";
        }

        private void SetBusy(bool isBusy)
        {
            _window?.SetExecutionBusy(isBusy);
        }

        private bool IsSameDocument(Autodesk.Revit.DB.Document activeDocument)
        {
            // Missing documents count as a match, so the check only blocks when both sides are
            // known and differ.
            if (_document == null || activeDocument == null)
                return true;

            if (ReferenceEquals(_document, activeDocument))
                return true;

            var activeKey = GetDocumentKey(activeDocument);
            // The same holds when either key is empty, for example when neither path nor title
            // yields text.
            if (string.IsNullOrWhiteSpace(_documentKey) || string.IsNullOrWhiteSpace(activeKey))
                return true;

            // Keys that differ only in letter case, such as path:C:\Work\A.rvt and
            // path:c:\work\a.rvt, are equal.
            return string.Equals(_documentKey, activeKey, StringComparison.OrdinalIgnoreCase);
        }

        private static string GetDocumentKey(Autodesk.Revit.DB.Document document)
        {
            if (document == null)
                return string.Empty;

            try
            {
                // A saved document gives "path:" plus its full path, and the prefix keeps it from
                // ever equalling a title key. If PathName or GetFullPath throws, the title is
                // tried instead.
                var path = document.PathName;
                if (!string.IsNullOrWhiteSpace(path))
                    return "path:" + Path.GetFullPath(path);
            }
            catch
            {
                // Fall back to the document title for an unsaved document.
            }

            try
            {
                // An unsaved document titled Project1 gives "title:Project1". A blank or failing
                // title gives an empty key, which IsSameDocument treats as a match.
                return string.IsNullOrWhiteSpace(document.Title) ? string.Empty : "title:" + document.Title;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static UserSelection CloneSelection(UserSelection source)
        {
            if (source == null)
                return null;

            // Every nested list and template is rebuilt, and null lists become empty ones, so the
            // copy shares no list with the source. A null Common yields DoFormwork false and
            // default templates.
            return new UserSelection
            {
                Common = new ElementMode
                {
                    DoFormwork = source.Common?.DoFormwork ?? false,
                    FW = new TripleTemplates
                    {
                        Along = CloneTemplate(source.Common?.FW?.Along),
                        Across = CloneTemplate(source.Common?.FW?.Across),
                        Plan = CloneTemplate(source.Common?.FW?.Plan)
                    }
                },
                CreateSheets = source.CreateSheets,
                TitleblockTypeId = source.TitleblockTypeId,
                SheetNameTemplate = source.SheetNameTemplate,
                ScheduleRules = source.ScheduleRules?
                    .Select(rule => new ScheduleRule
                    {
                        SourceName = rule.SourceName,
                        ViewNameTemplate = rule.ViewNameTemplate,
                        FilterFieldName = rule.FilterFieldName,
                        FilterValue = rule.FilterValue
                    })
                    .ToList() ?? new System.Collections.Generic.List<ScheduleRule>(),
                CreateSchedules = source.CreateSchedules,
                SheetParameters = source.SheetParameters?
                    .Select(item => new SheetParameterValue { Name = item.Name, Value = item.Value })
                    .ToList() ?? new System.Collections.Generic.List<SheetParameterValue>(),
                ScheduleParameters = source.ScheduleParameters?
                    .Select(item => new ScheduleParameterValue { Name = item.Name, Value = item.Value })
                    .ToList() ?? new System.Collections.Generic.List<ScheduleParameterValue>()
            };
        }

        private static TemplateWithOffsets CloneTemplate(TemplateWithOffsets source)
        {
            // A null template becomes a default instance rather than null, so FW.Along, Across and
            // Plan are never null in the copy.
            if (source == null)
                return new TemplateWithOffsets();

            return new TemplateWithOffsets
            {
                Enabled = source.Enabled,
                TemplateId = source.TemplateId,
                ViewNameTemplate = source.ViewNameTemplate,
                ViewFamilyTypeId = source.ViewFamilyTypeId,
                ViewportTypeId = source.ViewportTypeId,
                Offsets = source.Offsets?.Clone() ?? SectionOffsetSettings.CreateDefault()
            };
        }
    }
}
