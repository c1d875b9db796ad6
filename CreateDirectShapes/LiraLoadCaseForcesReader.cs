/*
 * Reads force results from LIRA through its COM results API and gathers them into a table of rows
 * keyed by element number. Read chooses the bar or plate force columns, splits large selections
 * into batches and calls itself on each. For a small selection it builds a LoadCaseForces request
 * inside a ComScope that is disposed when the using block ends, then walks load cases, shapes,
 * histories and sections to add one row per combination. When a stage fails as an external
 * component failure, the element list is halved and each half is read again, and every recursive
 * result is merged into the caller's data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace CreateDirectShapes
{
    internal static partial class LiraLoadCaseForcesReader
    {
        public static LiraForcesExportData Read(
            string modelPath,
            ISet<int> selectedElementNumbers,
            bool includeBars,
            bool includePlates)
        {
            // When neither flag is set this picks the plate set, but the check below returns
            // before any reading, so only the empty table's columns reflect it.
            ForceComponent[] components = includeBars && includePlates
                ? BarComponents.Concat(PlateComponents).ToArray()
                : includeBars
                    ? BarComponents
                    : PlateComponents;
            // Columns are the common metadata columns, then each force name once (Distinct keeps a
            // single column when a name occurs in both sets), then the per-row error column.
            var data = new LiraForcesExportData(CommonColumns
                .Concat(components.Select(component => component.Name).Distinct())
                .Concat(new[] { "Ошибки усилий" }),
                components.Select(component => component.Name).Distinct());

            // Returns the empty table with its column layout, so callers get the same headers even
            // when nothing is read.
            if ((!includeBars && !includePlates) ||
                selectedElementNumbers == null ||
                selectedElementNumbers.Count == 0)
            {
                return data;
            }

            // Removing duplicates and sorting makes each batch and each half below a contiguous
            // ascending run of element numbers.
            var requestedElements = selectedElementNumbers
                .Distinct()
                .OrderBy(number => number)
                .ToList();
            // For example, 250 elements with a batch size of 100 give calls at offsets 0, 100 and
            // 200 with 100, 100 and 50 elements. Each call is at or under the limit, so it skips
            // this branch and reads directly.
            if (requestedElements.Count > RequestBatchSize)
            {
                for (int offset = 0;
                    offset < requestedElements.Count;
                    offset += RequestBatchSize)
                {
                    data.Merge(Read(
                        modelPath,
                        new HashSet<int>(requestedElements
                            .Skip(offset)
                            .Take(RequestBatchSize)),
                        includeBars,
                        includePlates));
                }

                return data;
            }

            // Declared outside the try so the stage lambdas can capture them.
            dynamic access;
            dynamic request;
            string documentName;

            try
            {
                using (var scope = new ComScope())
                {
                    access = scope.Track<dynamic>(RunStage(
                        "создание экземпляра LIRA RES API для усилий",
                        () => LiraComApi.CreateResultsAccess()));
                    dynamic createdRequest = RunStage(
                        "создание запроса LIRA LoadCaseForces",
                        () => access.CreateNewRequest(2));
                    request = scope.Track<dynamic>(createdRequest);
                    // The request identifies the model by file name alone, e.g. "frame.lir"
                    // becomes "frame".
                    documentName = Path.GetFileNameWithoutExtension(modelPath);
                    RunStage(
                        "настройка запроса LIRA LoadCaseForces (DocumentName=" +
                            documentName + ", элементов=" +
                            requestedElements.Count.ToString(
                                CultureInfo.InvariantCulture) + ")",
                        () =>
                        {
                            request.DocumentName = documentName;
                            // The whole sorted list goes in as one string built by
                            // ToLiraNumberList.
                            request.Elements.AddFromString(ToLiraNumberList(requestedElements));
                        });

                    dynamic items = scope.Track<dynamic>(
                        RunStage(
                            "выполнение запроса LIRA LoadCaseForces (DocumentName=" +
                                documentName + ", элементов=" +
                                requestedElements.Count.ToString(
                                    CultureInfo.InvariantCulture) + ")",
                            () => access.LoadCaseForces(request)));
                    // Only numbers the caller selected are kept, once each and in ascending order.
                    // A selected element the API does not return gets no rows.
                    List<int> availableNumbers = ReadLongs((object)items.ElementNumbers)
                        .Where(selectedElementNumbers.Contains)
                        .Distinct()
                        .OrderBy(number => number)
                        .ToList();
                    List<dynamic> loadCases = ReadComItems(items.LoadCases);
                    List<int> historyNumbers = ReadHistoryNumbers(items.Histories);
                    // Holds this call's count. How batched or halved calls combine it is left to
                    // Merge.
                    data.LoadCaseCount = loadCases.Count;

                    foreach (int elementNumber in availableNumbers)
                    {
                        LiraElementFamilyEnum elementType = GetFamilySafe(
                            items,
                            elementNumber);
                        // Elements of any other family, or of a family whose flag is off, produce
                        // no rows.
                        if (!((includeBars &&
                               elementType == LiraElementFamilyEnum.kLiraFamily_Bar) ||
                              (includePlates &&
                               elementType == LiraElementFamilyEnum.kLiraFamily_Plate)))
                        {
                            continue;
                        }

                        // Intersect keeps the order of the chosen components and limits them to
                        // this element's family. A non-plate element reaching here is a bar,
                        // because of the check above.
                        ForceComponent[] familyComponents = components
                            .Intersect(elementType == LiraElementFamilyEnum.kLiraFamily_Plate
                                ? PlateComponents
                                : BarComponents)
                            .ToArray();
                        int sectionCount = GetSectionCountSafe(
                            items,
                            elementNumber);
                        HashSet<int> availableForces = GetAvailableForcesSafe(
                            items,
                            elementNumber);
                        // Rows are load cases × shapes × histories × sections. For example, 2 load
                        // cases with 1 shape each, 1 history and 3 sections give 6 rows, and a
                        // section count of 0 gives none.
                        foreach (dynamic loadCaseItem in loadCases)
                        {
                            int loadCaseNumber = ReadInt(loadCaseItem.Number);
                            foreach (ShapeInfo shapeInfo in GetShapes(
                                loadCaseItem))
                            {
                                foreach (int historyNumber in historyNumbers)
                                {
                                    for (int sectionNumber = 1;
                                        sectionNumber <= sectionCount;
                                        sectionNumber++)
                                    {
                                        Dictionary<string, string> baseValues =
                                            CreateMetadataValues(
                                                loadCaseNumber,
                                                shapeInfo,
                                                historyNumber,
                                                sectionNumber);
                                        // GetForceValue appends a message here for each force it
                                        // cannot read, so a failed component leaves a note instead
                                        // of stopping the row.
                                        var forceErrors = new List<string>();
                                        foreach (ForceComponent component in familyComponents)
                                        {
                                            baseValues[component.Name] =
                                                FormatForce(GetForceValue(
                                                    items,
                                                    component,
                                                    availableForces,
                                                    elementNumber,
                                                    sectionNumber,
                                                    loadCaseNumber,
                                                    shapeInfo.ApiIndex,
                                                    historyNumber,
                                                    forceErrors));
                                        }

                                        // An empty string means every force in the row was read.
                                        baseValues["Ошибки усилий"] = string.Join(
                                            "|",
                                            forceErrors);
                                        data.AddRow(elementNumber, baseValues);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (LiraExportStageException exception) when (
                IsExternalComponentFailure(exception))
            {
                // A single element cannot be split further, so the failure is rethrown with that
                // element's number in the stage text.
                if (requestedElements.Count == 1)
                {
                    throw new LiraExportStageException(
                        "выполнение LIRA LoadCaseForces для элемента №" +
                            requestedElements[0].ToString(CultureInfo.InvariantCulture),
                        exception);
                }

                // With 5 elements the halves are 2 and 3. Halving repeats in each half until the
                // failing elements are isolated and reported.
                int midpoint = requestedElements.Count / 2;
                data.Merge(Read(
                    modelPath,
                    new HashSet<int>(requestedElements.Take(midpoint)),
                    includeBars,
                    includePlates));
                data.Merge(Read(
                    modelPath,
                    new HashSet<int>(requestedElements.Skip(midpoint)),
                    includeBars,
                    includePlates));
            }

            return data;
        }
    }
}
