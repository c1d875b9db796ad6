/*
 * Runs a Revit external command that checks plugin access and then shows an import dialog in a
 * loop. It dispatches on the chosen action: start an interactive alignment, delete the
 * DirectShapes this import tagged, delete LIRA parameters and storage, write analysis results onto
 * existing shapes, or import a LIRA model as DirectShapes and optionally write results onto the
 * new ones. Between dialog rounds it keeps the window state, an optional two-node binding and any
 * model read while binding. That binding becomes the import transform only for the same source
 * path. A static field tracks one modeless alignment window across command runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using QuaviBex.RevitCommon;
using QuaviBex.Abstractions;

namespace CreateDirectShapes
{
    /// <summary>
    /// Imports geometry from a LIRA model and creates DirectShape elements in the active project.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ImportLiraModelCommand : IExternalCommand
    {
        /// <summary>
        /// Static so it outlives a single Execute call. The Closed handler in ShowAlignmentWindow
        /// resets it to null, and the visibility checks decide whether a new alignment starts or
        /// the open window is only brought forward.
        /// </summary>
        private static AlignmentInstructionWindow _alignmentWindow;

        /// <inheritdoc />
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The versioned title is used only for the access-denied dialog; the other dialogs use
            // fixed captions.
            string commandTitle = PluginVersionInfo.FormatWindowTitle(
                "Импорт модели ЛИРА",
                typeof(ImportLiraModelCommand).Assembly);
            string accessMessage;
            // The access check runs before the document is touched. On refusal the text goes both
            // to Revit's out message and to a dialog, and the command ends as Cancelled rather
            // than Failed.
            if (!QuaviBexRuntime.TryRequirePluginAccess(
                    typeof(ImportLiraModelCommand).Assembly,
                    "create-direct-shapes",
                    out _,
                    out accessMessage))
            {
                message = accessMessage;
                TaskDialog.Show(commandTitle, accessMessage);
                return Result.Cancelled;
            }

            UIDocument uiDocument = commandData.Application.ActiveUIDocument;
            // Without an open document the command fails with a message but shows no dialog of its
            // own.
            if (uiDocument == null || uiDocument.Document == null)
            {
                message = "Open a Revit document before importing a LIRA model.";
                return Result.Failed;
            }

            try
            {
                // windowState is reused for every reopening of the dialog, so its inputs survive a
                // binding round. nodeBinding, pickedModel and pickedModelPath also persist across
                // loop passes and are read after the loop.
                LiraImportWindowState windowState = new LiraImportWindowState();
                LiraNodeBinding nodeBinding = null;
                LiraModelData pickedModel = null;
                string pickedModelPath = null;
                LiraImportOptions importOptions;
                // Each BindNodes choice runs the binding step and reopens the dialog. Any other
                // action leaves the loop, and Cancel or closing the dialog ends the command as
                // Cancelled.
                while (true)
                {
                    importOptions = ShowImportWindow(
                        commandData.Application.MainWindowHandle,
                        windowState,
                        nodeBinding);
                    if (importOptions == null || importOptions.Action == LiraImportWindowAction.Cancel)
                    {
                        return Result.Cancelled;
                    }

                    string selectedPath = GetSelectedSourcePath(importOptions);
                    // A binding belongs to one source path. If the user switched file or folder,
                    // the stale binding is dropped so its node numbers and points are not applied
                    // to a different model.
                    if (nodeBinding != null && !nodeBinding.IsForSource(selectedPath))
                    {
                        nodeBinding = null;
                    }

                    if (importOptions.Action != LiraImportWindowAction.BindNodes)
                    {
                        break;
                    }

                    // Reading here can throw for a Files source without parsed data, which lands
                    // in the general catch. The model is cached in pickedModel so a later import
                    // of the same path skips a second read.
                    LiraModelData boundModel = ReadSelectedModel(importOptions);
                    nodeBinding = ConfigureNodeBinding(
                        uiDocument,
                        commandData.Application.MainWindowHandle,
                        boundModel,
                        nodeBinding);
                    pickedModel = boundModel;
                    pickedModelPath = boundModel.ModelPath;
                }

                // Every action except import is handled in this chain and returns; import falls
                // through to the code after it.
                if (importOptions.Action == LiraImportWindowAction.BeginAlign)
                {
                    // If an alignment window is already open, it is only activated and no second
                    // aligner is started.
                    if (ActivateAlignmentWindow())
                    {
                        return Result.Succeeded;
                    }

                    // Alignment is modeless: the command returns Succeeded right after showing the
                    // instruction window, and the rest happens through that window's external
                    // event.
                    LiraSchemeAligner aligner = new LiraSchemeAligner(uiDocument);
                    AlignmentStartReport alignmentReport = aligner.BeginAlignment();
                    ShowAlignmentWindow(commandData.Application.MainWindowHandle, alignmentReport);
                    return Result.Succeeded;
                }
                else if (importOptions.Action == LiraImportWindowAction.DeleteElements)
                {
                    // Any open alignment window is closed before deletion;
                    // DeleteCreatedDirectShapes also cancels pending alignment.
                    CloseAlignmentWindow();
                    int deletedCount = DeleteCreatedDirectShapes(uiDocument.Document);
                    TaskDialog.Show(
                        "LIRA DirectShape",
                        "Удалено элементов КЭ: " + deletedCount);
                    return Result.Succeeded;
                }
                else if (importOptions.Action == LiraImportWindowAction.DeleteParameters)
                {
                    // Parameter removal and storage deletion share one transaction inside
                    // DeleteLiraParameters; the report is shown after it commits.
                    LiraSharedParameterDeleteReport deleteReport = DeleteLiraParameters(uiDocument.Document);
                    ShowDeleteParametersReport(deleteReport);
                    return Result.Succeeded;
                }
                else if (importOptions.Action == LiraImportWindowAction.WriteResults)
                {
                    // Writing results needs the path for the chosen source; a blank path ends the
                    // command as Cancelled with no message. For Files the folder path is checked,
                    // not the parsed folder model as in the import branch below.
                    if (importOptions.DataSource == LiraImportDataSource.LiraScheme
                        && string.IsNullOrWhiteSpace(importOptions.ModelPath))
                    {
                        return Result.Cancelled;
                    }

                    if (importOptions.DataSource == LiraImportDataSource.Files
                        && string.IsNullOrWhiteSpace(importOptions.FolderPath))
                    {
                        return Result.Cancelled;
                    }

                    // No element ids are passed here, unlike the import path, which hands over the
                    // ids it just created.
                    LiraResultsWriteReport writeReport =
                        WriteSelectedResults(uiDocument.Document, uiDocument.ActiveView, importOptions, null);
                    ShowResultsReport(writeReport);
                    return Result.Succeeded;
                }

                // Import needs a model file for the scheme source, or, for Files, a model the
                // dialog already parsed from the folder.
                if (importOptions.DataSource == LiraImportDataSource.LiraScheme
                    && string.IsNullOrWhiteSpace(importOptions.ModelPath))
                {
                    return Result.Cancelled;
                }

                if (importOptions.DataSource == LiraImportDataSource.Files && importOptions.FolderModel == null)
                {
                    return Result.Cancelled;
                }

                string selectedSourcePath = GetSelectedSourcePath(importOptions);
                // The model read during binding is reused only when its path matches the current
                // source. For example, binding on A and then importing A reads A once; switching
                // to B reads B afresh.
                LiraModelData model = pickedModel != null
                    && PathsEqual(pickedModelPath, selectedSourcePath)
                        ? pickedModel
                        : ReadSelectedModel(importOptions);
                // The binding turns into a transform only if it was made for this model's path;
                // otherwise geometry is placed as read, with the identity transform.
                LiraImportTransform importTransform = nodeBinding != null
                    && nodeBinding.IsForSource(model.ModelPath)
                        ? nodeBinding.CreateTransform(model)
                        : LiraImportTransform.Identity;

                LiraImportReport report;
                // The whole import runs in one transaction. If Import throws, Commit is never
                // reached, the using block disposes the uncommitted transaction and the general
                // catch reports the error.
                using (Transaction transaction = new Transaction(uiDocument.Document, "Import LIRA model"))
                {
                    transaction.Start();
                    LiraDirectShapeImporter importer = new LiraDirectShapeImporter(uiDocument.Document);
                    report = importer.Import(
                        model,
                        importOptions.RangeBottomFeet,
                        importOptions.RangeTopFeet,
                        importTransform);
                    transaction.Commit();
                }

                LiraResultsWriteReport resultsReport = null;
                // Results are written only after the import transaction has committed, and only
                // onto the DirectShapes this import created, when at least one result kind is
                // ticked.
                if (HasSelectedResultData(importOptions))
                {
                    resultsReport = WriteSelectedResults(
                        uiDocument.Document,
                        uiDocument.ActiveView,
                        importOptions,
                        report.CreatedElementIds);
                }

                // A single dialog shows the import counts, binding details and, if results were
                // written, the results summary.
                ShowReport(model, report, importTransform, nodeBinding, resultsReport);

                return Result.Succeeded;
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // HResult is printed as eight hex digits; for example -2147467259 becomes
                // "0x80004005".
                message = "LIRA COM error 0x" + ex.HResult.ToString("X8") + ": " + ex.Message;
                TaskDialog.Show("LIRA Import", message);
                return Result.Failed;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Any Revit cancellation not handled deeper, such as one from the aligner or the
                // import, ends the command quietly as Cancelled.
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                TaskDialog.Show("LIRA Import", "Import failed: " + ex.Message);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Shows the import dialog modally, owned by Revit's main window through
        /// WindowInteropHelper. It captures the dialog state even when the dialog is cancelled,
        /// returns null unless it was accepted, and converts the height range from meters to
        /// Revit's internal feet.
        /// </summary>
        private static LiraImportOptions ShowImportWindow(
            IntPtr ownerHandle,
            LiraImportWindowState state,
            LiraNodeBinding binding)
        {
            ImportLiraModelWindow window = new ImportLiraModelWindow(state, binding);
            WindowInteropHelper helper = new WindowInteropHelper(window);
            helper.Owner = ownerHandle;
            bool? accepted = window.ShowDialog();
            window.CaptureState(state);
            if (accepted != true)
            {
                return null;
            }

            // For example, 3.0 m becomes about 9.8425 ft.
            double rangeBottomFeet = MetersToFeet(window.RangeBottomMeters);
            double rangeTopFeet = MetersToFeet(window.RangeTopMeters);
            return new LiraImportOptions(
                window.SelectedAction,
                window.DataSource,
                window.ModelPath,
                window.FolderPath,
                window.FolderModel,
                rangeBottomFeet,
                rangeTopFeet,
                window.WriteBarReinforcement,
                window.WritePlateReinforcement,
                window.WriteSections,
                window.WriteForces,
                window.WriteRsu,
                window.WriteRsn);
        }

        /// <summary>
        /// Runs the node-binding dialog in a loop. A pick action closes the dialog so PickPoint can
        /// run in the model, then the dialog is rebuilt from the same draft. Done builds a new
        /// binding from the draft, while closing the dialog returns existingBinding unchanged.
        /// </summary>
        private static LiraNodeBinding ConfigureNodeBinding(
            UIDocument uiDocument,
            IntPtr ownerHandle,
            LiraModelData model,
            LiraNodeBinding existingBinding)
        {
            LiraNodeBindingDraft draft = new LiraNodeBindingDraft();
            // The draft is prefilled only from a binding that belongs to this model; otherwise the
            // user starts with empty fields.
            if (existingBinding != null
                && existingBinding.IsForSource(model.ModelPath))
            {
                draft.FirstNodeText = existingBinding.FirstNodeNumber.ToString();
                draft.SecondNodeText = existingBinding.SecondNodeNumber.ToString();
                draft.FirstNodeNumber = existingBinding.FirstNodeNumber;
                draft.SecondNodeNumber = existingBinding.SecondNodeNumber;
                draft.FirstRevitPoint = existingBinding.FirstRevitPoint;
                draft.SecondRevitPoint = existingBinding.SecondRevitPoint;
            }

            while (true)
            {
                // A fresh window is built on each pass because the previous one closed for
                // picking. The shared draft carries typed node numbers and picked points from pass
                // to pass.
                LiraNodeBindingWindow window = new LiraNodeBindingWindow(
                    model.ModelPath,
                    model.Nodes,
                    draft);
                WindowInteropHelper helper = new WindowInteropHelper(window);
                helper.Owner = ownerHandle;

                bool? accepted = window.ShowDialog();
                if (accepted != true)
                {
                    return existingBinding;
                }

                if (window.SelectedAction == LiraNodeBindingWindowAction.Done)
                {
                    return new LiraNodeBinding(
                        model.ModelPath,
                        draft.FirstNodeNumber,
                        draft.SecondNodeNumber,
                        draft.FirstRevitPoint,
                        draft.SecondRevitPoint);
                }

                try
                {
                    // Snapping is allowed to all these object snap kinds together while picking.
                    const ObjectSnapTypes snapTypes =
                        ObjectSnapTypes.Endpoints
                        | ObjectSnapTypes.Midpoints
                        | ObjectSnapTypes.Nearest
                        | ObjectSnapTypes.Intersections
                        | ObjectSnapTypes.Centers
                        | ObjectSnapTypes.Quadrants
                        | ObjectSnapTypes.Points;
                    // The prompt and the draft field that gets the point both depend on which pick
                    // action closed the window; anything but SelectFirstPoint fills the second
                    // point.
                    string prompt = window.SelectedAction == LiraNodeBindingWindowAction.SelectFirstPoint
                        ? "Выберите в модели Revit точку, соответствующую первому узлу LIRA."
                        : "Выберите в модели Revit точку, соответствующую второму узлу LIRA.";
                    // PickPoint needs a view with a work plane. Otherwise Revit throws
                    // InvalidOperationException, which is caught below so the user can switch
                    // views and try again.
                    XYZ point = uiDocument.Selection.PickPoint(snapTypes, prompt);
                    if (window.SelectedAction == LiraNodeBindingWindowAction.SelectFirstPoint)
                    {
                        draft.FirstRevitPoint = point;
                    }
                    else
                    {
                        draft.SecondRevitPoint = point;
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // The user only canceled the pick. Return to the same window.
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException ex)
                {
                    // After this advice the loop reopens the binding window with the draft
                    // unchanged.
                    TaskDialog.Show(
                        "Привязка LIRA",
                        "Не удалось включить привязки точек на текущем виде."
                        + " Перейдите на план, разрез или фасад с рабочей плоскостью"
                        + " и повторите выбор.\n\n" + ex.Message);
                }
            }
        }

        /// <summary>
        /// A Files source uses the model the dialog already parsed; a scheme source reads the file
        /// through LiraModelReader on every call.
        /// </summary>
        private static LiraModelData ReadSelectedModel(LiraImportOptions options)
        {
            if (options.DataSource == LiraImportDataSource.Files)
            {
                return options.FolderModel
                    ?? throw new InvalidOperationException("В выбранной папке отсутствуют данные схемы LIRA.");
            }

            return LiraModelReader.Read(options.ModelPath);
        }

        /// <summary>
        /// The path that identifies the source: the folder for Files, the model file otherwise.
        /// Binding checks and model reuse compare against it.
        /// </summary>
        private static string GetSelectedSourcePath(LiraImportOptions options)
        {
            return options.DataSource == LiraImportDataSource.Files
                ? options.FolderPath
                : options.ModelPath;
        }

        /// <summary>
        /// Blank or null paths never compare equal, even to each other. Otherwise both are
        /// normalized with GetFullPath and compared case-insensitively, so "C:\A\..\B\m.lir" equals
        /// "c:\b\M.LIR". If normalization throws, the raw strings are compared instead.
        /// </summary>
        private static bool PathsEqual(string first, string second)
        {
            if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
            {
                return false;
            }

            try
            {
                return string.Equals(
                    System.IO.Path.GetFullPath(first),
                    System.IO.Path.GetFullPath(second),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
            }
        }

        private static void ShowReport(
            LiraModelData model,
            LiraImportReport report,
            LiraImportTransform importTransform,
            LiraNodeBinding nodeBinding,
            LiraResultsWriteReport resultsReport)
        {
            List<string> lines = new List<string>
            {
                "Source: " + Path.GetFileName(model.ModelPath),
                "Units: " + model.GeometryUnits,
                "Nodes read: " + report.NodeCount,
                "Elements read: " + report.ElementCount,
                "Bars created: " + report.BarsCreated,
                "Plates created: " + report.PlatesCreated,
                "Filtered by height: " + report.HeightFilteredElements,
                "Skipped elements: " + report.SkippedElements
            };

            // Binding details are listed only when a non-identity transform was actually applied.
            if (importTransform != null && !importTransform.IsIdentity && nodeBinding != null)
            {
                lines.Add(string.Empty);
                lines.Add(
                    "Binding nodes: "
                    + nodeBinding.FirstNodeNumber.ToString()
                    + ", "
                    + nodeBinding.SecondNodeNumber.ToString());
                // Radians are shown as degrees; for example, π/2 shows as 90.
                lines.Add(
                    "Rotation: "
                    + (importTransform.RotationAngleRadians * 180.0 / Math.PI).ToString("0.###")
                    + "°");
                // Feet are shown as meters by multiplying by 0.3048; for example, 10 ft shows as
                // 3.048.
                lines.Add(
                    "Translation XYZ, m: "
                    + (importTransform.Translation.X * 0.3048).ToString("0.###") + "; "
                    + (importTransform.Translation.Y * 0.3048).ToString("0.###") + "; "
                    + (importTransform.Translation.Z * 0.3048).ToString("0.###"));
                // Feet are shown as millimeters by multiplying by 304.8; for example, 0.01 ft is
                // 3.048 mm, printed as "3" by the "0.#" format.
                lines.Add(
                    "Binding residual, mm: "
                    + (importTransform.MaxResidualFeet * 304.8).ToString("0.#"));
            }

            if (!string.IsNullOrWhiteSpace(model.Messages))
            {
                lines.Add(string.Empty);
                lines.Add("LIRA messages:");
                lines.Add(model.Messages.Trim());
            }

            // Warnings may hold only the first skipped elements; "..." marks that more were
            // skipped than are listed.
            if (report.Warnings.Count > 0)
            {
                lines.Add(string.Empty);
                lines.Add("First skipped elements:");
                foreach (string warning in report.Warnings)
                {
                    lines.Add(warning);
                }

                if (report.SkippedElements > report.Warnings.Count)
                {
                    lines.Add("...");
                }
            }

            if (resultsReport != null)
            {
                lines.Add(string.Empty);
                lines.Add("Запись выбранных результатов в созданные DirectShape:");
                AppendResultsReport(lines, resultsReport);
            }

            TaskDialog.Show("LIRA Import", string.Join(Environment.NewLine, lines));
        }

        /// <summary>
        /// Used when results are written on their own, without an import.
        /// </summary>
        private static void ShowResultsReport(LiraResultsWriteReport report)
        {
            List<string> lines = new List<string>();
            AppendResultsReport(lines, report);
            TaskDialog.Show("LIRA Results", string.Join(Environment.NewLine, lines));
        }

        /// <summary>
        /// Shared by the standalone results dialog and the import report, so both list the same
        /// counts.
        /// </summary>
        private static void AppendResultsReport(ICollection<string> lines, LiraResultsWriteReport report)
        {
            lines.Add("Source: " + Path.GetFileName(report.ModelPath));
            lines.Add("DirectShapes found: " + report.DirectShapesFound);
            lines.Add(
                "Extensible Storage entities written: "
                + report.ExtensibleStorageEntitiesWritten
                + " (reinforcement "
                + report.ReinforcementEntitiesWritten
                + ", sections "
                + report.SectionEntitiesWritten
                + ", forces "
                + report.ForceEntitiesWritten
                + ", RSU "
                + report.RsuEntitiesWritten
                + ", RSN "
                + report.RsnEntitiesWritten
                + ")");
            lines.Add("DirectShapes without newly read values: " + report.ElementsWithoutValues);
            lines.Add("Values missing: " + report.MissingValues);
            lines.Add("CSV rows: " + report.CsvRowCount);
            if (!string.IsNullOrWhiteSpace(report.CsvPath))
            {
                lines.Add("CSV: " + report.CsvPath);
            }

            if (report.SourceFiles.Count > 0)
            {
                lines.Add("Result files read: " + report.SourceFiles.Count);
            }

            if (report.Warnings.Count > 0)
            {
                lines.Add(string.Empty);
                lines.Add("First warnings:");
                foreach (string warning in report.Warnings)
                {
                    lines.Add(warning);
                }

                // Warnings may list fewer entries than there are missing values; "..." marks the
                // rest.
                if (report.MissingValues > report.Warnings.Count)
                {
                    lines.Add("...");
                }
            }
        }

        /// <summary>
        /// Any single ticked result kind is enough for results to be written after an import.
        /// </summary>
        private static bool HasSelectedResultData(LiraImportOptions options)
        {
            return options.WriteBarReinforcement
                || options.WritePlateReinforcement
                || options.WriteSections
                || options.WriteForces
                || options.WriteRsu
                || options.WriteRsn;
        }

        /// <summary>
        /// Chooses the writer entry point by data source, with the folder path for Files and the
        /// model file otherwise. Both calls take the same argument layout: the six user flags in
        /// their positions, three fixed false values in between, and the optional DirectShape ids
        /// last.
        /// </summary>
        private static LiraResultsWriteReport WriteSelectedResults(
            Document document,
            View view,
            LiraImportOptions options,
            IEnumerable<ElementId> directShapeIds)
        {
            LiraResultWriter writer = new LiraResultWriter(document, view);
            if (options.DataSource == LiraImportDataSource.Files)
            {
                return writer.WriteFromFolder(
                    options.FolderPath,
                    options.WriteBarReinforcement,
                    options.WritePlateReinforcement,
                    options.WriteSections,
                    options.WriteForces,
                    false,
                    options.WriteRsu,
                    false,
                    options.WriteRsn,
                    false,
                    directShapeIds);
            }

            return writer.Write(
                options.ModelPath,
                options.WriteBarReinforcement,
                options.WritePlateReinforcement,
                options.WriteSections,
                options.WriteForces,
                false,
                options.WriteRsu,
                false,
                options.WriteRsn,
                false,
                directShapeIds);
        }

        /// <summary>
        /// Lists the deletion counts, then the shared parameter file path and any warnings.
        /// </summary>
        private static void ShowDeleteParametersReport(LiraSharedParameterDeleteReport report)
        {
            List<string> lines = new List<string>
            {
                "Удалено привязок параметров проекта: " + report.ProjectBindingsRemoved,
                "Удалено элементов параметров в модели: " + report.ParameterElementsDeleted,
                "Удалено определений shared parameters: " + report.SharedParameterDefinitionsRemoved,
                "Удалено сущностей Extensible Storage: " + report.ExtensibleStorageEntitiesDeleted
            };

            if (report.SharedParameterFileDeleted)
            {
                lines.Add("Файл метаданных shared parameters удален.");
            }

            if (!string.IsNullOrWhiteSpace(report.SharedParameterFilePath))
            {
                lines.Add("Файл метаданных: " + report.SharedParameterFilePath);
            }

            if (report.Warnings.Count > 0)
            {
                lines.Add(string.Empty);
                lines.Add("Предупреждения:");
                foreach (string warning in report.Warnings)
                {
                    lines.Add(warning);
                }
            }

            TaskDialog.Show("LIRA Parameters", string.Join(Environment.NewLine, lines));
        }

        /// <summary>
        /// Cancels any pending alignment first, then deletes only DirectShapes whose ApplicationId
        /// exactly matches this import's tag; other DirectShapes are kept. With no matches, no
        /// transaction is opened and 0 is returned. Otherwise it returns the number of ids passed
        /// to Delete.
        /// </summary>
        private static int DeleteCreatedDirectShapes(Document document)
        {
            LiraSchemeAligner.CancelPendingAlignment();

            List<ElementId> elementIds = new List<ElementId>();
            foreach (Element element in new FilteredElementCollector(document).OfClass(typeof(DirectShape)))
            {
                DirectShape directShape = element as DirectShape;
                if (directShape != null
                    && string.Equals(
                        directShape.ApplicationId,
                        "CreateDirectShapes.LiraModelImport",
                        StringComparison.Ordinal))
                {
                    elementIds.Add(directShape.Id);
                }
            }

            if (elementIds.Count == 0)
            {
                return 0;
            }

            using (Transaction transaction = new Transaction(document, "Delete LIRA DirectShapes"))
            {
                transaction.Start();
                document.Delete(elementIds);
                transaction.Commit();
            }

            return elementIds.Count;
        }

        private static LiraSharedParameterDeleteReport DeleteLiraParameters(Document document)
        {
            using (Transaction transaction = new Transaction(document, "Delete LIRA parameters"))
            {
                transaction.Start();
                // If the parameter service throws, the exception leaves this method before Commit,
                // so nothing in this transaction is committed.
                LiraSharedParameterDeleteReport report = LiraSharedParameterService.DeleteLiraParameters(document);
                try
                {
                    // A storage failure becomes a warning and the transaction still commits, so
                    // parameter removal is kept even when storage cleanup fails.
                    report.ExtensibleStorageEntitiesDeleted = LiraExtensibleStorageService.DeleteAllEntities(document);
                }
                catch (Exception ex)
                {
                    report.AddWarning("Не удалось удалить данные Extensible Storage: " + ex.Message);
                }
                transaction.Commit();
                return report;
            }
        }

        /// <summary>
        /// Closes the window only if it is shown; its Closed handler then clears the static field.
        /// </summary>
        private static void CloseAlignmentWindow()
        {
            if (_alignmentWindow != null && _alignmentWindow.IsVisible)
            {
                _alignmentWindow.Close();
            }
        }

        /// <summary>
        /// Returns true only when a visible window exists and was activated, which tells Execute to
        /// skip starting a new alignment.
        /// </summary>
        private static bool ActivateAlignmentWindow()
        {
            if (_alignmentWindow == null || !_alignmentWindow.IsVisible)
            {
                return false;
            }

            _alignmentWindow.Activate();
            return true;
        }

        /// <summary>
        /// A modeless window cannot call the Revit API directly, so its actions go through an
        /// ExternalEvent. The event is created here, inside the command's API context, and the
        /// handler keeps a reference to the window. The window is shown without blocking, and
        /// Execute returns right after.
        /// </summary>
        private static void ShowAlignmentWindow(IntPtr ownerHandle, AlignmentStartReport report)
        {
            FinishAlignmentExternalEventHandler handler = new FinishAlignmentExternalEventHandler();
            ExternalEvent externalEvent = ExternalEvent.Create(handler);
            AlignmentInstructionWindow window = new AlignmentInstructionWindow(
                externalEvent,
                report.ControlElementCount);
            handler.Window = window;

            WindowInteropHelper helper = new WindowInteropHelper(window);
            helper.Owner = ownerHandle;
            // The field is cleared only if it still refers to this window, so closing an older
            // window cannot unregister a newer one.
            window.Closed += delegate
            {
                if (ReferenceEquals(_alignmentWindow, window))
                {
                    _alignmentWindow = null;
                }
            };
            _alignmentWindow = window;
            window.Show();
        }

        /// <summary>
        /// One foot is exactly 0.3048 m; for example, 1 m is about 3.2808 ft.
        /// </summary>
        private static double MetersToFeet(double value)
        {
            return value / 0.3048;
        }

        /// <summary>
        /// An immutable snapshot of the accepted dialog. The range values are already in feet, and
        /// FolderModel is the model parsed from the folder for the Files source.
        /// </summary>
        private sealed class LiraImportOptions
        {
            public LiraImportOptions(
                LiraImportWindowAction action,
                LiraImportDataSource dataSource,
                string modelPath,
                string folderPath,
                LiraModelData folderModel,
                double rangeBottomFeet,
                double rangeTopFeet,
                bool writeBarReinforcement,
                bool writePlateReinforcement,
                bool writeSections,
                bool writeForces,
                bool writeRsu,
                bool writeRsn)
            {
                Action = action;
                DataSource = dataSource;
                ModelPath = modelPath;
                FolderPath = folderPath;
                FolderModel = folderModel;
                RangeBottomFeet = rangeBottomFeet;
                RangeTopFeet = rangeTopFeet;
                WriteBarReinforcement = writeBarReinforcement;
                WritePlateReinforcement = writePlateReinforcement;
                WriteSections = writeSections;
                WriteForces = writeForces;
                WriteRsu = writeRsu;
                WriteRsn = writeRsn;
            }

            public LiraImportWindowAction Action { get; }
            public LiraImportDataSource DataSource { get; }
            public string ModelPath { get; }
            public string FolderPath { get; }
            public LiraModelData FolderModel { get; }
            public double RangeBottomFeet { get; }
            public double RangeTopFeet { get; }
            public bool WriteBarReinforcement { get; }
            public bool WritePlateReinforcement { get; }
            public bool WriteSections { get; }
            public bool WriteForces { get; }
            public bool WriteRsu { get; }
            public bool WriteRsn { get; }
        }
    }
}
