/*
 * Reads reinforcement results for selected elements from LIRA over COM and gathers them into a
 * LiraReinforcementExportData while keeping the export report's counts current. Selections larger
 * than ReinforcementRequestBatchSize are split into sorted batches that go through the same method
 * again. Each direct request is built step by step through RunStage, and its COM objects are
 * tracked in a ComScope. On an external-component failure the element set is halved again and
 * again until single elements remain; a failing single element is recorded as skipped, and a
 * shared LiraReinforcementRequestState ends the export after five consecutive single-element
 * failures.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace CreateDirectShapes
{
    internal static partial class LiraCsvExporter
    {
        /// <summary>
        /// Each recursive call gets the same report and requestState, so failure tracking carries
        /// across batches and halves. The result holds data only for the elements this call was
        /// given.
        /// </summary>
        private static LiraReinforcementExportData ReadReinforcementData(
            string modelPath,
            LiraCsvExportOptions options,
            ISet<int> selectedElementNumbers,
            LiraCsvExportReport report,
            LiraElementKind? onlyKind = null,
            LiraReinforcementRequestState requestState = null)
        {
            // Bars are read only when both the include and export options are on, and onlyKind, if
            // set, limits reading to that one kind; the plate flag follows the same rule.
            bool readBars = options.IncludeBars && options.ExportBarReinforcement && (!onlyKind.HasValue || onlyKind.Value == LiraElementKind.Bar);
            bool readPlates = options.IncludePlates && options.ExportPlateReinforcement && (!onlyKind.HasValue || onlyKind.Value == LiraElementKind.Plate);
            LiraReinforcementExportData reinforcementData = new LiraReinforcementExportData();
            // A fresh state is created only at the top call; recursive calls pass this instance
            // on.
            requestState = requestState ?? new LiraReinforcementRequestState();
            // A null or empty selection, or no kind to read, returns empty data before any COM
            // object is created.
            if ((!readBars && !readPlates) || selectedElementNumbers == null || selectedElementNumbers.Count == 0)
            {
                return reinforcementData;
            }

            // Deduplicating and sorting turns batches and halves into contiguous, repeatable
            // ranges of element numbers.
            List<int> requestedElements = selectedElementNumbers.Distinct().OrderBy(number => number).ToList();
            if (requestedElements.Count > ReinforcementRequestBatchSize)
            {
                // With a batch size of 100, for example, 250 elements give batches of 100, 100 and
                // 50. Each batch fits the size, so its call takes the direct request path below.
                for (int offset = 0; offset < requestedElements.Count; offset += ReinforcementRequestBatchSize)
                {
                    HashSet<int> batch = new HashSet<int>(
                        requestedElements.Skip(offset).Take(ReinforcementRequestBatchSize));
                    reinforcementData.Merge(ReadReinforcementData(
                        modelPath,
                        options,
                        batch,
                        report,
                        onlyKind,
                        requestState));
                }

                // Row counts are recomputed from all merged element kinds, not added up per batch.
                UpdateReinforcementReportCounts(reinforcementData, report);
                return reinforcementData;
            }

            try
            {
                // Objects passed to scope.Track are released when this block ends, including when
                // a stage throws.
                using (LiraCsvExporter.ComScope scope = new LiraCsvExporter.ComScope())
                {
                    dynamic liraApp = scope.Track(RunStage(
                        "создание экземпляра LIRA RES API для армирования",
                        () => LiraComApi.CreateResultsAccess()));
                    dynamic request = scope.Track(RunStage<object>(
                        "создание запроса LIRA SelectedReinforcement",
                        () => liraApp.CreateNewRequest(9)));

                    // Only the file name without folder and extension is sent as the document
                    // name.
                    string documentName = Path.GetFileNameWithoutExtension(modelPath);
                    RunStage(
                        "настройка запроса LIRA SelectedReinforcement (DocumentName=" + documentName + ")",
                        () =>
                        {
                            request.DocumentName = documentName;
                            request.DesignOption = 1;
                            // A negative DefaultSuperElement leaves the request's own
                            // super-element value untouched.
                            if (DefaultSuperElement >= 0)
                            {
                                request.SuperElement = DefaultSuperElement;
                            }
                        });
                    RunStage(
                        "заполнение элементов запроса LIRA SelectedReinforcement (количество=" +
                            requestedElements.Count.ToString(CultureInfo.InvariantCulture) + ")",
                        () =>
                        {
                            object elements = request.Elements;
                            AddLongArrayFromString(elements, requestedElements);
                        });
                    RunStage(
                        "заполнение категорий армирования запроса LIRA SelectedReinforcement",
                        () =>
                        {
                            object reinforcementKinds = request.ReinforcementData;
                            // The reinforcement categories are cast to int so they fit the same
                            // array helper used for element numbers.
                            AddLongArrayFromString(reinforcementKinds, ReinforcementDataKinds.Select(value => (int)value));
                        });
                    // The assembly stage is sent only when DefaultStage is positive.
                    if (DefaultStage > 0)
                    {
                        RunStage<object>(
                            "заполнение стадии монтажа запроса LIRA SelectedReinforcement",
                            () => request.AssemblageStages.AddFromString(DefaultStage.ToString(CultureInfo.InvariantCulture)));
                    }
                    dynamic response = scope.Track(RunStage<object>(
                        "выполнение запроса LIRA SelectedReinforcement (DocumentName=" + documentName + ", элементов=" +
                            requestedElements.Count.ToString(CultureInfo.InvariantCulture) + ")",
                        () => liraApp.SelectedReinforcement(request)));
                    // Numbers in the response are kept only if they belong to this call's
                    // selection, then deduplicated and sorted. Elements outside the request are
                    // ignored.
                    List<int> responseElementNumbers = RunStage(
                        "чтение списка элементов ответа LIRA SelectedReinforcement",
                        () => ReadLongs((object)response.ElementNumbers)
                            .Where(selectedElementNumbers.Contains)
                            .Distinct()
                            .OrderBy(number => number)
                            .ToList());

                    // ElementsRead is set only while it is still zero, so later batches and halves
                    // leave the first recorded count in place.
                    if (report.ElementsRead == 0)
                    {
                        report.ElementsRead = responseElementNumbers.Count;
                    }

                    if (readBars)
                    {
                        FillBarReinforcementData(
                            response,
                            responseElementNumbers,
                            reinforcementData,
                            report);
                    }

                    if (readPlates)
                    {
                        FillPlateReinforcementData(
                            response,
                            responseElementNumbers,
                            reinforcementData,
                            report);
                    }

                    // Success is recorded only after both fill steps finish without throwing.
                    requestState.RecordSuccess();
                }
            }
            catch (LiraExportStageException error) when (IsExternalComponentFailure(error))
            {
                // A single element cannot be split further, so it is marked as skipped instead of
                // retried.
                if (requestedElements.Count == 1)
                {
                    int failedElementNumber = requestedElements[0];
                    int consecutiveFailures = requestState.RecordSingleFailure(failedElementNumber);
                    // The fifth single-element failure in a row aborts the whole read, and the
                    // message includes the numbers of the failing elements.
                    if (consecutiveFailures >= 5)
                    {
                        throw new LiraExportStageException(
                            "LIRA SelectedReinforcement последовательно завершился сбоем для одиночных элементов №" +
                                requestState.GetConsecutiveFailureNumbers(),
                            error);
                    }

                    // The failed element is tagged Bar when only bars were read, Plate when only
                    // plates were read, and Unknown when both were read.
                    LiraElementKind kind = readBars && !readPlates
                        ? LiraElementKind.Bar : readPlates && !readBars
                        ? LiraElementKind.Plate : LiraElementKind.Unknown;
                    reinforcementData.ElementKinds[failedElementNumber] = kind;
                    reinforcementData.GetValues(failedElementNumber);
                    reinforcementData.ErrorsByElement[failedElementNumber] =
                        "LIRA SelectedReinforcement: внешний компонент завершился сбоем";
                    report.AddWarning(
                        "Пропущен элемент №" + failedElementNumber.ToString(CultureInfo.InvariantCulture) +
                        ": LIRA SelectedReinforcement завершился сбоем.");
                    UpdateReinforcementReportCounts(reinforcementData, report);
                    return reinforcementData;
                }

                // Seven elements, for example, give a middle of 3: the first call gets three
                // elements and the second gets four. A half that fails again is split further.
                int middle = requestedElements.Count / 2;
                reinforcementData.Merge(ReadReinforcementData(
                    modelPath,
                    options,
                    new HashSet<int>(requestedElements.Take(middle)),
                    report,
                    onlyKind,
                    requestState));
                reinforcementData.Merge(ReadReinforcementData(
                    modelPath,
                    options,
                    new HashSet<int>(requestedElements.Skip(middle)),
                    report,
                    onlyKind,
                    requestState));
                // Counts are refreshed after both halves merge; the method then returns what was
                // gathered.
                UpdateReinforcementReportCounts(reinforcementData, report);
            }
            return reinforcementData;
        }

        /// <summary>
        /// Walks the exception and each of its inner exceptions, so a COM error wrapped by RunStage
        /// is still found.
        /// </summary>
        private static bool IsExternalComponentFailure(Exception exception)
        {
            for (Exception error = exception; error != null; error = error.InnerException)
            {
                if (error is ExternalException || error is SEHException)
                {
                    return true;
                }
            }

            return false;
        }

        private static void UpdateReinforcementReportCounts(
            LiraReinforcementExportData data,
            LiraCsvExportReport report)
        {
            // Counts come from the element kinds, so a skipped element tagged Bar or Plate counts
            // as a row, while one tagged Unknown counts in neither total.
            report.BarReinforcementRowsWritten = data.ElementKinds.Values.Count(kind => kind == LiraElementKind.Bar);
            report.PlateReinforcementRowsWritten = data.ElementKinds.Values.Count(kind => kind == LiraElementKind.Plate);
        }
    }
}
