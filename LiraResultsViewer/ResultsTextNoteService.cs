/*
 * Keeps text notes on the active view in step with parameter values read from the DirectShape
 * elements visible in it. Synchronize builds one label per shape that has a formattable value,
 * lies parallel to the view and has a bounding box. It matches each label to an existing linked
 * note, creates or updates the note, rewrites its link and then deletes managed notes that were
 * not reused. UpdateExistingNotes only rewrites the text of notes already matched to the given
 * shapes and deletes extra managed notes linked to those shapes. Both methods change the document,
 * so the caller needs an open Revit transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace LiraResultsViewer;

/// <summary>
/// Пересчитывает видимые текстовые примечания активного вида по значениям параметров фигур.
/// </summary>
internal sealed class ResultsTextNoteService
{
    private readonly Document _document;
    private readonly View _view;
    /// <summary>
    /// Reads a named parameter value from a DirectShape; both public methods and CollectLabels pass
    /// their parameter names to it.
    /// </summary>
    private readonly ReinforcementValueResolver _valueResolver;

    /// <summary>
    /// Инициализирует сервис для активного вида и резолвера арматурных параметров.
    /// </summary>
    /// <param name="document">Активный документ Revit.</param>
    /// <param name="view">Вид, в котором создаются текстовые примечания.</param>
    /// <param name="valueResolver">Резолвер значений параметров фигур.</param>
    public ResultsTextNoteService(Document document, View view, ReinforcementValueResolver valueResolver)
    {
        _document = document ?? throw new ArgumentNullException(nameof(document));
        _view = view ?? throw new ArgumentNullException(nameof(view));
        _valueResolver = valueResolver ?? throw new ArgumentNullException(nameof(valueResolver));
    }

    /// <summary>
    /// Выполняет полную синхронизацию текстов с активными параметрами.
    /// Если на виде нет подписываемых фигур, существующие заметки не изменяются.
    /// </summary>
    /// <param name="primaryParameterName">Имя первого видимого параметра.</param>
    /// <param name="extraParameterName">Имя второго видимого параметра; пустое значение выводит только первый параметр.</param>
    /// <param name="textTypeId">Id выбранного типоразмера TextNote в активном документе.</param>
    /// <returns>Количество созданных, обновлённых и удалённых залинкованных текстов.</returns>
    public ResultsTextNoteReport Synchronize(
        string primaryParameterName,
        string extraParameterName,
        ElementId textTypeId)
    {
        // The type id is checked before any change, so a wrong id throws before any note is
        // created or deleted.
        if (!(_document.GetElement(textTypeId) is TextNoteType))
        {
            throw new ArgumentException("Выбранный типоразмер TextNote не найден в активном документе.");
        }

        var report = new ResultsTextNoteReport();
        // CollectLabels also fills the visibility and skip counters of the report while it filters
        // shapes.
        var labels = CollectLabels(primaryParameterName, extraParameterName, report);
        // Returning here also skips the stale-note deletion below, so existing notes survive a run
        // in which no shape yields a label.
        if (labels.Count == 0)
        {
            report.SynchronizationSkipped = true;
            return report;
        }

        // The schema is created if missing because Write below needs it, unlike
        // UpdateExistingNotes, which only looks it up.
        var schema = ResultsTextNoteLinkStorage.GetOrCreateSchema();
        var candidates = CollectCandidateNotes(schema);
        // Each index maps a key to a queue of notes, because several notes can carry a link to the
        // same source.
        var notesByUniqueId = BuildIndex(candidates, note => note.Link.SourceUniqueId);
        var notesByApplicationDataId = BuildIndex(
            candidates,
            note => CreateApplicationDataKey(note.Link.SourceApplicationId, note.Link.SourceApplicationDataId));
        // Shared by both index lookups, so a note reachable under both keys is handed to at most
        // one label.
        var usedNoteIds = new HashSet<ElementId>();
        // Stored in each link, for example "As|Bs", or "As|" when no second parameter is given.
        var parameterKey = primaryParameterName + "|" + (extraParameterName ?? string.Empty);

        foreach (var label in labels)
        {
            var matchingNote = FindMatchingNote(notesByUniqueId, notesByApplicationDataId, usedNoteIds, label.Source);
            TextNote note;
            if (matchingNote == null)
            {
                note = CreateTextNote(label.Position, label.Text, textTypeId);
                report.Created++;
            }
            else
            {
                note = matchingNote.Note;
                UpdateTextNote(note, label.Position, label.Text, textTypeId);
                report.Updated++;
            }

            // The link is rewritten for reused notes as well as new ones, so the next run can
            // match the note by the source's current identifiers.
            ResultsTextNoteLinkStorage.Write(note, label.Source, parameterKey, schema);
            usedNoteIds.Add(note.Id);
        }

        // Only notes flagged as managed can be deleted; notes that carry only the reinforcement
        // link and were not matched stay on the view.
        var staleNoteIds = candidates
            .Where(note => note.IsManagedByResultsViewer && !usedNoteIds.Contains(note.Note.Id))
            .Select(note => note.Note.Id)
            .Distinct()
            .ToList();
        if (staleNoteIds.Count > 0)
        {
            // Deletion runs after the loop, so removing notes cannot disturb matching against the
            // candidate list.
            _document.Delete(staleNoteIds);
            report.Removed = staleNoteIds.Count;
        }

        return report;
    }

    /// <summary>
    /// Обновляет только существующие залинкованные TextNote и не создаёт заметки для новых фигур.
    /// </summary>
    /// <param name="sources">Текущие результатные DirectShape; дубликат одного элемента учитывается один раз.</param>
    /// <param name="primaryParameterName">Имя первого видимого параметра.</param>
    /// <param name="extraParameterName">Имя второго видимого параметра; пустое значение выводит только первый параметр.</param>
    /// <param name="primaryValueOverride">Передаваемое значение первого параметра для всех исходных элементов; пустое значение получает значения из моделей.</param>
    /// <returns>Счётчики обновлённых, пропущенных и удалённых заметок.</returns>
    public ResultsTextNoteUpdateReport UpdateExistingNotes(
        IEnumerable<DirectShape> sources,
        string primaryParameterName,
        string extraParameterName,
        double? primaryValueOverride = null)
    {
        if (sources == null) throw new ArgumentNullException(nameof(sources));

        // Nulls are dropped and a shape passed more than once is kept once, by its first
        // occurrence.
        var directShapes = sources
            .Where(source => source != null)
            .GroupBy(source => source.Id)
            .Select(group => group.First())
            .ToList();
        var report = new ResultsTextNoteUpdateReport
        {
            SourceDirectShapes = directShapes.Count
        };
        // With no shapes nothing is looked up and nothing is deleted.
        if (directShapes.Count == 0) return report;

        // Lookup does not create the schema; when it is missing, no note is read as managed, so
        // this call deletes nothing.
        var schema = Schema.Lookup(ResultsTextNoteLinkStorage.SchemaGuid);
        var candidates = CollectCandidateNotes(schema);
        var notesByUniqueId = BuildIndex(candidates, note => note.Link.SourceUniqueId);
        var notesByApplicationDataId = BuildIndex(
            candidates,
            note => CreateApplicationDataKey(note.Link.SourceApplicationId, note.Link.SourceApplicationDataId));
        var usedNoteIds = new HashSet<ElementId>();
        foreach (var source in directShapes)
        {
            var note = FindMatchingNote(notesByUniqueId, notesByApplicationDataId, usedNoteIds, source);
            if (note == null)
            {
                // A shape without a matching note is only counted; no note is created for it here.
                report.SkippedWithoutTextNote++;
                continue;
            }
            // The note is marked used before the value check, so a note whose value cannot be
            // formatted keeps its old text and is not deleted as a duplicate.
            usedNoteIds.Add(note.Note.Id);

            // An override replaces the resolved first value for every source, while the second
            // value is still read from each shape.
            var primaryValue = primaryValueOverride
                               ?? _valueResolver.GetValue(_document, source, primaryParameterName);
            var extraValue = !string.IsNullOrWhiteSpace(extraParameterName)
                ? _valueResolver.GetValue(_document, source, extraParameterName)
                : null;
            if (!ResultValueTextFormatter.TryFormat(primaryParameterName, primaryValue, extraParameterName, extraValue, CultureInfo.CurrentCulture, out var text))
            {
                report.SkippedWithoutValue++;
                continue;
            }

            // Only the text changes; position, type, alignment and stored link stay as they were.
            note.Note.Text = text;
            report.Updated++;
        }

        // A duplicate is a managed, unused note linked to one of the given shapes; notes linked to
        // other shapes are left alone, unlike in Synchronize.
        var sourceUniqueIds = new HashSet<string>(
            directShapes.Select(source => source.UniqueId),
            StringComparer.Ordinal);
        // Blank keys are left out, so notes without application data cannot count as duplicates
        // through an empty key.
        var sourceApplicationDataKeys = new HashSet<string>(
            directShapes
                .Select(source => CreateApplicationDataKey(source.ApplicationId, source.ApplicationDataId))
                .Where(key => !string.IsNullOrWhiteSpace(key)),
            StringComparer.Ordinal);
        var duplicateNoteIds = candidates
            .Where(note => note.IsManagedByResultsViewer
                           && !usedNoteIds.Contains(note.Note.Id)
                           && (sourceUniqueIds.Contains(note.Link.SourceUniqueId)
                               || sourceApplicationDataKeys.Contains(
                                   CreateApplicationDataKey(note.Link.SourceApplicationId, note.Link.SourceApplicationDataId))))
            .Select(note => note.Note.Id)
            .Distinct()
            .ToList();
        if (duplicateNoteIds.Count > 0)
        {
            _document.Delete(duplicateNoteIds);
            report.RemovedDuplicates = duplicateNoteIds.Count;
        }

        return report;
    }

    private List<DirectShapeLabel> CollectLabels(
        string primaryParameterName,
        string extraParameterName,
        ResultsTextNoteReport report)
    {
        var labels = new List<DirectShapeLabel>();
        // A collector scoped to the view id returns only elements visible in that view.
        var directShapes = new FilteredElementCollector(_document, _view.Id)
            .OfClass(typeof(DirectShape))
            .Cast<DirectShape>();

        foreach (var directShape in directShapes)
        {
            // The checks run in a fixed order (value, orientation, geometry), so each shape lands
            // in at most one skip counter; DirectShapesWithValue also counts shapes later skipped
            // for orientation or geometry.
            report.VisibleDirectShapes++;

            var primaryValue = _valueResolver.GetValue(_document, directShape, primaryParameterName);
            var extraValue = !string.IsNullOrWhiteSpace(extraParameterName)
                ? _valueResolver.GetValue(_document, directShape, extraParameterName)
                : null;
            if (!ResultValueTextFormatter.TryFormat(
                primaryParameterName,
                primaryValue,
                extraParameterName,
                extraValue,
                CultureInfo.CurrentCulture,
                out var text))
            {
                report.SkippedWithoutValue++;
                continue;
            }

            report.DirectShapesWithValue++;
            if (!ResultsTextNoteOrientationService.IsParallelToView(directShape, _view))
            {
                report.SkippedNotParallel++;
                continue;
            }

            if (!TryGetViewPosition(directShape, out var position))
            {
                report.SkippedWithoutGeometry++;
                continue;
            }

            labels.Add(new DirectShapeLabel(directShape, position, text));
        }

        return labels;
    }

    /// <summary>
    /// Returns the centre of the shape's bounding box projected onto the view plane through the
    /// view origin.
    /// </summary>
    private bool TryGetViewPosition(DirectShape source, out XYZ position)
    {
        // On failure the out value is null, and the caller skips the shape.
        position = null!;
        // The view-specific box is tried first, with the model box as a fallback.
        var box = source.get_BoundingBox(_view) ?? source.get_BoundingBox(null);
        if (box == null)
        {
            return false;
        }

        // The box centre is in the box's own coordinates and is moved into model space by its
        // transform.
        var localCenter = (box.Min + box.Max) * 0.5;
        var modelCenter = box.Transform.OfPoint(localCenter);
        var normal = _view.ViewDirection.Normalize();
        // Signed distance from the view plane along its unit normal; for origin (0,0,0), direction
        // (0,0,1) and centre (2,3,5), the distance is 5 and the position is (2,3,0).
        var planeDistance = (modelCenter - _view.Origin).DotProduct(normal);
        position = modelCenter - (normal * planeDistance);
        return true;
    }

    private TextNote CreateTextNote(XYZ position, string text, ElementId textTypeId)
    {
        // These settings match those set in UpdateTextNote, so created and updated notes look
        // alike; the options object is disposed after creation.
        using var options = new TextNoteOptions(textTypeId);
        options.HorizontalAlignment = HorizontalTextAlignment.Right;
        options.VerticalAlignment = VerticalTextAlignment.Bottom;
        options.KeepRotatedTextReadable = true;
        return TextNote.Create(_document, _view.Id, position, text, options);
    }

    private static void UpdateTextNote(TextNote note, XYZ position, string text, ElementId textTypeId)
    {
        // The type changes only when it differs, which avoids an extra change for each note.
        if (!note.GetTypeId().Equals(textTypeId))
        {
            note.ChangeTypeId(textTypeId);
        }

        note.Text = text;
        note.Coord = position;
        note.HorizontalAlignment = HorizontalTextAlignment.Right;
        note.VerticalAlignment = VerticalTextAlignment.Bottom;
        note.KeepRotatedTextReadable = true;
    }

    private List<ManagedTextNote> CollectCandidateNotes(Schema? viewerSchema)
    {
        // With no viewer schema, no note is read as viewer-managed, and every candidate comes from
        // the reinforcement schema unflagged.
        var viewerNotes = viewerSchema == null
            ? new List<ManagedTextNote>()
            : CollectViewerManagedNotes(viewerSchema);
        var viewerManagedNoteIds = new HashSet<ElementId>(viewerNotes.Select(note => note.Note.Id));

        // Reinforcement-linked notes come first and are flagged when they also carry a viewer
        // link; viewer-only notes are appended. A note with both links therefore appears once,
        // with the link read from the reinforcement schema, and such notes are dequeued first.
        var directShapeNotes = CollectReinforcementTextNotes(viewerManagedNoteIds);
        var reinforcementTextNoteIds = new HashSet<ElementId>(directShapeNotes.Select(note => note.Note.Id));
        directShapeNotes.AddRange(viewerNotes.Where(note => !reinforcementTextNoteIds.Contains(note.Note.Id)));

        return directShapeNotes;
    }

    private List<ManagedTextNote> CollectViewerManagedNotes(Schema schema)
    {
        var notes = new List<ManagedTextNote>();
        // The storage filter narrows the search to notes carrying the schema; a note whose entity
        // TryRead rejects is still skipped.
        var textNotes = new FilteredElementCollector(_document, _view.Id)
            .OfClass(typeof(TextNote))
            .WherePasses(new ExtensibleStorageFilter(ResultsTextNoteLinkStorage.SchemaGuid))
            .Cast<TextNote>();
        foreach (var note in textNotes)
        {
            if (ResultsTextNoteLinkStorage.TryRead(note, schema, out var link))
            {
                notes.Add(new ManagedTextNote(note, link!, isManagedByResultsViewer: true));
            }
        }

        return notes;
    }

    private List<ManagedTextNote> CollectReinforcementTextNotes(ISet<ElementId> viewerManagedNoteIds)
    {
        // Without this schema no reinforcement-linked notes exist, and the result is empty.
        var schema = Schema.Lookup(DirectShapeResultTextLinkReader.SchemaGuid);
        if (schema == null)
        {
            return new List<ManagedTextNote>();
        }

        var notes = new List<ManagedTextNote>();
        var textNotes = new FilteredElementCollector(_document, _view.Id)
            .OfClass(typeof(TextNote))
            .WherePasses(new ExtensibleStorageFilter(DirectShapeResultTextLinkReader.SchemaGuid))
            .Cast<TextNote>();
        foreach (var note in textNotes)
        {
            if (DirectShapeResultTextLinkReader.TryRead(note, schema, out var link))
            {
                // The managed flag is set only when the note also carries a viewer link, so notes
                // linked only by this schema are never deleted.
                notes.Add(new ManagedTextNote(note, link!, viewerManagedNoteIds.Contains(note.Id)));
            }
        }

        return notes;
    }

    private static Dictionary<string, Queue<ManagedTextNote>> BuildIndex(
        IEnumerable<ManagedTextNote> notes,
        Func<ManagedTextNote, string> keySelector)
    {
        var index = new Dictionary<string, Queue<ManagedTextNote>>(StringComparer.Ordinal);
        foreach (var note in notes)
        {
            var key = keySelector(note);
            // Blank keys are skipped, so notes with no UniqueId or no application data are
            // reachable only through the other index.
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            if (!index.TryGetValue(key, out var queue))
            {
                queue = new Queue<ManagedTextNote>();
                index.Add(key, queue);
            }

            queue.Enqueue(note);
        }

        return index;
    }

    /// <summary>
    /// Tries the source's UniqueId first and falls back to its application-data key when that finds
    /// no unused note.
    /// </summary>
    private static ManagedTextNote? FindMatchingNote(
        IReadOnlyDictionary<string, Queue<ManagedTextNote>> notesByUniqueId,
        IReadOnlyDictionary<string, Queue<ManagedTextNote>> notesByApplicationDataId,
        ISet<ElementId> usedNoteIds,
        DirectShape source)
    {
        var note = TakeUnusedNote(notesByUniqueId, source.UniqueId, usedNoteIds);
        if (note != null) return note;

        return TakeUnusedNote(
            notesByApplicationDataId,
            CreateApplicationDataKey(source.ApplicationId, source.ApplicationDataId),
            usedNoteIds);
    }

    private static ManagedTextNote? TakeUnusedNote(
        IReadOnlyDictionary<string, Queue<ManagedTextNote>> index,
        string key,
        ISet<ElementId> usedNoteIds)
    {
        if (string.IsNullOrWhiteSpace(key)
            || !index.TryGetValue(key, out var queue))
        {
            return null;
        }

        // Dequeuing removes notes from the index; used notes are dropped, and the returned note is
        // removed too. The caller must still add it to the used set so the other index cannot
        // return it.
        while (queue.Count > 0)
        {
            var note = queue.Dequeue();
            if (!usedNoteIds.Contains(note.Note.Id))
            {
                return note;
            }
        }

        return null;
    }

    private static string CreateApplicationDataKey(string? applicationId, string? applicationDataId)
    {
        return !string.IsNullOrWhiteSpace(applicationDataId)
            ? string.Concat(applicationId ?? string.Empty, "\u001F", applicationDataId)
            : string.Empty;
    }

    /// <summary>
    /// Holds one shape with its projected position and formatted text, ready for creating or
    /// updating a note.
    /// </summary>
    private sealed class DirectShapeLabel
    {
        public DirectShapeLabel(DirectShape source, XYZ position, string text)
        {
            Source = source;
            Position = position;
            Text = text;
        }

        public DirectShape Source { get; }

        public XYZ Position { get; }

        public string Text { get; }
    }

    /// <summary>
    /// Pairs a note with its stored link; the flag decides whether the note may be deleted as stale
    /// or duplicate.
    /// </summary>
    private sealed class ManagedTextNote
    {
        public ManagedTextNote(TextNote note, ResultsTextNoteLink link, bool isManagedByResultsViewer)
        {
            Note = note;
            Link = link;
            IsManagedByResultsViewer = isManagedByResultsViewer;
        }

        public TextNote Note { get; }

        public ResultsTextNoteLink Link { get; }

        public bool IsManagedByResultsViewer { get; }
    }
}

/// <summary>
/// Суммирует проверяемый результат пересчёта текстовых примечаний.
/// </summary>
internal sealed class ResultsTextNoteReport
{
    /// <summary>
    /// Видимые результатные DirectShape активного вида.
    /// </summary>
    public int VisibleDirectShapes { get; set; }

    /// <summary>
    /// Видимые DirectShape с хотя бы одним отображаемым параметром.
    /// </summary>
    public int DirectShapesWithValue { get; set; }

    /// <summary>
    /// Результатные DirectShape, пропущенные из-за отсутствия отображаемого параметра.
    /// </summary>
    public int SkippedWithoutValue { get; set; }

    /// <summary>
    /// Результатные DirectShape, пропущенные из-за непараллельности виду.
    /// </summary>
    public int SkippedNotParallel { get; set; }

    /// <summary>
    /// Результатные DirectShape без связанной с активным видом геометрии.
    /// </summary>
    public int SkippedWithoutGeometry { get; set; }

    /// <summary>
    /// Количество созданных TextNote.
    /// </summary>
    public int Created { get; set; }

    /// <summary>
    /// Количество обновлённых TextNote.
    /// </summary>
    public int Updated { get; set; }

    /// <summary>
    /// Количество удалённых устаревших TextNote.
    /// </summary>
    public int Removed { get; set; }

    /// <summary>
    /// Истина, когда на виде нет результатных DirectShape, для которых можно создать подпись.
    /// </summary>
    public bool SynchronizationSkipped { get; set; }
}

/// <summary>
/// Суммирует обновление уже существующих залинкованных TextNote без создания новых заметок.
/// </summary>
internal sealed class ResultsTextNoteUpdateReport
{
    /// <summary>
    /// Исходные видимые DirectShape с уникальными Id.
    /// </summary>
    public int SourceDirectShapes { get; set; }

    /// <summary>
    /// Обновлённые существующие TextNote.
    /// </summary>
    public int Updated { get; set; }

    /// <summary>
    /// Исходные DirectShape без существующего залинкованного TextNote.
    /// </summary>
    public int SkippedWithoutTextNote { get; set; }

    /// <summary>
    /// Исходные DirectShape без значения выбранного параметра.
    /// </summary>
    public int SkippedWithoutValue { get; set; }

    /// <summary>
    /// Удалённые дубликаты TextNote для пересчитанных DirectShape.
    /// </summary>
    public int RemovedDuplicates { get; set; }
}
