/*
 * Reduces a list of LineItem segments to those that Revit actually draws on a given view.
 * FilterByVisibleLines runs a CustomExporter with a 2D export context that records, for each
 * target element, the straight segments emitted for that view. Each item is kept only if it is
 * parallel to one of its own element's recorded segments, lies close to it and overlaps it in the
 * view plane. The survivors then pass a depth check that drops lines lying behind a parallel,
 * overlapping line nearer the viewer. Rebar items skip both tests and keep their original
 * positions. If the export throws or yields nothing, the input list comes back unchanged.
 */
using Autodesk.Revit.DB;

using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaviBex.Geometry
{
    /// <summary>
    /// Исключение невидимых в текущем виде линий через Revit ExportContext2D.
    /// Линии сравниваются с геометрией, которую CustomExporter фактически выводит на текущем виде,
    /// затем отсеиваются линии, перекрытые параллельными линиями другой глубины.
    ///
    /// Допуски сравнения намеренно ослаблены: экспортированная геометрия может слегка не
    /// совпадать с линией 3D-модели.
    /// </summary>
    public static class VisibleLineFilter
    {
        /// <summary>
        /// Returns the very same list instance when the input is null or empty, when the export
        /// fails, or when the export produced no segments. Otherwise it returns a new list in the
        /// input order.
        /// </summary>
        public static IList<LineItem> FilterByVisibleLines(Document doc,
                                                           View view,
                                                           IList<LineItem> items,
                                                           Action<string> log)
        {
            // If items is null, null is returned. The caller must accept either the same list or a
            // filtered copy.
            if (doc == null || view == null || items == null || items.Count == 0)
                return items;

            Dictionary<ElementId, List<Line>> visibleLinesByElement;

            try
            {
                // The id sequence is lazy. The export context turns it into a HashSet in its
                // constructor, before Export runs, so the items are enumerated only once here.
                visibleLinesByElement = CollectVisibleLines(
                    doc,
                    view,
                    items.Select(i => i.ElementId));
            }
            catch (Exception ex)
            {
                if (log != null)
                    log("VisibleLineFilter: не удалось получить видимые линии через CustomExporter: " + ex.Message);

                return items;
            }

            // This is a total over all elements. A zero total means the exporter reported nothing
            // usable, so the filter is skipped rather than treating every line as hidden.
            int exportedVisibleCount = visibleLinesByElement.Values.Sum(l => l.Count);

            if (exportedVisibleCount == 0)
            {
                if (log != null)
                    log("VisibleLineFilter: видимые линии не получены, фильтр пропущен.");

                return items;
            }

            var result = new List<LineItem>(items.Count);
            int skippedHiddenCount = 0;

            foreach (var item in items)
            {
                // Items that are null or have no Line are dropped silently. They are not added to
                // skippedHiddenCount.
                if (item?.Line == null)
                    continue;

                // Rebar lines are kept without any comparison, because geometry matching is not
                // applied to them.
                if (IsRebarKind(item.SourceKind))
                {
                    result.Add(item);
                    continue;
                }

                List<Line> visibleParts;

                // An element for which the exporter emitted no straight segment counts as hidden,
                // along with every item that belongs to it.
                if (!visibleLinesByElement.TryGetValue(item.ElementId, out visibleParts) ||
                    visibleParts.Count == 0)
                {
                    skippedHiddenCount++;
                    continue;
                }

                // A single matching exported segment of the same element is enough. Segments of
                // other elements are never consulted for this item.
                bool visible = visibleParts.Any(candidate =>
                    LinesOverlapInView(
                        item.Line,
                        candidate,
                        view,
                        0.00984251968503937,      // 3 мм в футах
                        0.016404199475065617));   // 5 мм в футах

                if (visible)
                    result.Add(item);
                else
                    skippedHiddenCount++;
            }

            // Only first-pass survivors reach the depth pass, so its count adds to the hidden
            // total without double counting.
            int occludedSkipped;
            IList<LineItem> occlusionFiltered =
                FilterHiddenBehindCloserLines(view, result, out occludedSkipped);
            skippedHiddenCount += occludedSkipped;

            if (log != null)
            {
                log(string.Format(
                    "VisibleLineFilter: исключено невидимых линий = {0}, осталось = {1}.",
                    skippedHiddenCount,
                    occlusionFiltered.Count));
            }

            return occlusionFiltered;
        }

        /// <summary>
        /// Export drives the context callbacks synchronously, so LinesByElement is complete once
        /// Export returns. Annotation objects and pattern lines are left out of the traversal, and
        /// ShouldStopOnError is false so that an element error does not abort the whole export.
        /// </summary>
        private static Dictionary<ElementId, List<Line>> CollectVisibleLines(
            Document doc,
            View view,
            IEnumerable<ElementId> targetIds)
        {
            var context = new VisibleLinesExportContext(targetIds);

            CustomExporter exporter = new CustomExporter(doc, context)
            {
                IncludeGeometricObjects = true,
                Export2DIncludingAnnotationObjects = false,
                Export2DGeometricObjectsIncludingPatternLines = false,
                ShouldStopOnError = false
            };

            exporter.Export(view);

            return context.LinesByElement;
        }

        /// <summary>
        /// Compares two lines only by their projection onto the view plane, using RightDirection
        /// and UpDirection, so depth plays no part. Example: target from u=0 to u=1 at v=0, and
        /// candidate from u=0.5 to u=2 at v=0.005. The lines are parallel, the distance 0.005 is
        /// within 0.00984, and the overlap from 0.5 to 1 is 0.5, which is at least 0.0164, so the
        /// result is true.
        /// </summary>
        private static bool LinesOverlapInView(Line target,
                                               Line candidate,
                                               View view,
                                               double maxDistanceFeet,
                                               double minOverlapFeet)
        {
            if (target == null || candidate == null || view == null)
                return false;

            XYZ targetStart = target.GetEndPoint(0);
            XYZ targetEnd = target.GetEndPoint(1);
            XYZ candidateStart = candidate.GetEndPoint(0);
            XYZ candidateEnd = candidate.GetEndPoint(1);

            XYZ right = view.RightDirection.Normalize();
            XYZ up = view.UpDirection.Normalize();

            // view-local plane coordinates
            double targetStartU = targetStart.DotProduct(right);
            double targetStartV = targetStart.DotProduct(up);
            double targetEndU = targetEnd.DotProduct(right);
            double targetEndV = targetEnd.DotProduct(up);

            double targetDU = targetEndU - targetStartU;
            double targetDV = targetEndV - targetStartV;
            double targetLength = Math.Sqrt(targetDU * targetDU + targetDV * targetDV);

            // A line pointing along the view direction projects to a point and has no direction,
            // so it can never match.
            if (targetLength <= 1e-9)
                return false;

            double candidateStartU = candidateStart.DotProduct(right);
            double candidateStartV = candidateStart.DotProduct(up);
            double candidateEndU = candidateEnd.DotProduct(right);
            double candidateEndV = candidateEnd.DotProduct(up);

            double candidateDU = candidateEndU - candidateStartU;
            double candidateDV = candidateEndV - candidateStartV;
            double candidateLength = Math.Sqrt(candidateDU * candidateDU + candidateDV * candidateDV);

            if (candidateLength <= 1e-9)
                return false;

            // The candidate is parallel when the absolute cosine between the two unit directions
            // is at least 0.999, about 2.6 degrees. Taking the absolute value accepts segments
            // stored in opposite directions.
            double targetDirU = targetDU / targetLength;
            double targetDirV = targetDV / targetLength;

            double candidateDirU = candidateDU / candidateLength;
            double candidateDirV = candidateDV / candidateLength;

            double dirDot = targetDirU * candidateDirU + targetDirV * candidateDirV;

            // не параллельны — совпадением не считаем
            if (Math.Abs(dirDot) < 0.999)
                return false;

            // The lateral gap is measured from the candidate's midpoint to the target's infinite
            // line, using the unit normal (-dirV, dirU).
            double candidateCenterU = 0.5 * (candidateStartU + candidateEndU);
            double candidateCenterV = 0.5 * (candidateStartV + candidateEndV);

            double targetNormalU = -targetDirV;
            double targetNormalV = targetDirU;

            double distanceBetweenLines = Math.Abs(
                (candidateCenterU - targetStartU) * targetNormalU +
                (candidateCenterV - targetStartV) * targetNormalV);

            if (distanceBetweenLines > maxDistanceFeet)
                return false;

            // Candidate endpoints are expressed as offsets along the target, measured from its
            // start. The target itself spans 0 to targetLength on this axis.
            double candidate0 =
                (candidateStartU - targetStartU) * targetDirU +
                (candidateStartV - targetStartV) * targetDirV;

            double candidate1 =
                (candidateEndU - targetStartU) * targetDirU +
                (candidateEndV - targetStartV) * targetDirV;

            double candidateMin = Math.Min(candidate0, candidate1);
            double candidateMax = Math.Max(candidate0, candidate1);

            // The overlap is clipped to the target's extent and becomes negative when the segments
            // are disjoint, so it then fails any positive threshold.
            double overlapStart = Math.Max(0.0, candidateMin);
            double overlapEnd = Math.Min(targetLength, candidateMax);
            double overlap = overlapEnd - overlapStart;

            // For short lines the required overlap falls to 20% of the shorter one. For example, a
            // 0.05 ft line needs min(0.0164, 0.01) = 0.01 ft.
            double adaptiveMinOverlapFeet = Math.Min(
                minOverlapFeet,
                Math.Min(targetLength, candidateLength) * 0.2);

            return overlap >= adaptiveMinOverlapFeet;
        }

        /// <summary>
        /// Works greedily from the viewer outward. A line is dropped if an already accepted line,
        /// at least maxDistanceFeet nearer, is parallel to it, within maxDistanceFeet laterally and
        /// overlapping it enough. Dropped lines never occlude others. Non-rebar items whose
        /// projected length is at or below 1e-9 are left out of the result without being counted.
        /// The pair check is quadratic in the number of lines.
        /// </summary>
        private static IList<LineItem> FilterHiddenBehindCloserLines(
            View view,
            IList<LineItem> items,
            out int skipped)
        {
            skipped = 0;

            // With fewer than two items nothing can occlude anything, so the list is returned as
            // is.
            if (view == null || items == null || items.Count < 2)
                return items;

            XYZ viewRight = view.RightDirection.Normalize();
            XYZ viewUp = view.UpDirection.Normalize();
            XYZ viewDirection = view.ViewDirection.Normalize();

            // Index holds the position in items, so the final order can be restored after the
            // depth sort.
            var prepared = new List<(
                LineItem Item,
                int Index,
                double Length,
                double StartU,
                double StartV,
                double DirU,
                double DirV,
                double MinAlong,
                double MaxAlong,
                double Depth)>();

            for (int i = 0; i < items.Count; i++)
            {
                Line line = items[i].Line;

                if (line == null || line.Length <= 1e-9)
                    continue;

                if (IsRebarKind(items[i].SourceKind))
                    continue;

                XYZ start = line.GetEndPoint(0);
                XYZ end   = line.GetEndPoint(1);

                double startU = start.DotProduct(viewRight);
                double startV = start.DotProduct(viewUp);
                double endU   = end.DotProduct(viewRight);
                double endV   = end.DotProduct(viewUp);

                double du     = endU - startU;
                double dv     = endV - startV;
                double length = Math.Sqrt(du * du + dv * dv);

                if (length <= 1e-9)
                    continue;

                double dirU = du / length;
                double dirV = dv / length;

                // Along-coordinates are measured from the view-plane origin along the line's own
                // direction. This lets another parallel line's endpoints be projected onto the
                // same axis for comparison.
                double along0    = startU * dirU   + startV * dirV;
                double along1    = endU   * dirU   + endV   * dirV;
                double minAlong  = Math.Min(along0, along1);
                double maxAlong  = Math.Max(along0, along1);
                // start + end equals twice the midpoint, so depth is minus the midpoint's
                // component along ViewDirection. A larger value means farther from the viewer.
                double depth     = -0.5 * (start + end).DotProduct(viewDirection); // ViewDirection смотрит на зрителя: глубина растёт от него

                prepared.Add((
                    items[i],
                    i,
                    length,
                    startU,
                    startV,
                    dirU,
                    dirV,
                    minAlong,
                    maxAlong,
                    depth));
            }

            // Сортировка по глубине вдоль направления вида
            prepared.Sort((a, b) =>
            {
                // List.Sort is not stable, so the index tie-break keeps the processing order
                // deterministic when depths are equal.
                int cmp = a.Depth.CompareTo(b.Depth);
                return cmp != 0 ? cmp : a.Index.CompareTo(b.Index);
            });

            // These are the same 3 mm and 5 mm tolerances as in the first pass. maxDistanceFeet
            // serves both as the required depth gap and as the lateral tolerance.
            double maxDistanceFeet     = 0.00984251968503937;
            double minVisibleFeet      = 0.016404199475065617;

            var accepted = new List<(
                LineItem Item,
                int Index,
                double Length,
                double StartU,
                double StartV,
                double DirU,
                double DirV,
                double MinAlong,
                double MaxAlong,
                double Depth)>();

            foreach (var candidate in prepared)
            {
                bool hiddenBehindCloserLine = false;

                // Because of the sort, every accepted line is no deeper than the candidate. The
                // depth test below still requires a clear gap, so coplanar duplicates do not hide
                // each other.
                foreach (var closer in accepted)
                {
                    // Сравниваем только с линиями, глубина которых заметно отличается.
                    if (candidate.Depth <= closer.Depth + maxDistanceFeet)
                        continue;

                    double dirDot =
                        candidate.DirU * closer.DirU +
                        candidate.DirV * closer.DirV;

                    // Тот же допуск параллельности, что в LinesOverlapInView.
                    if (Math.Abs(dirDot) < 0.999)
                        continue;

                    // This is the distance from the candidate's start point to the closer line's
                    // infinite line. It is valid as a line distance only because the directions
                    // were already checked as parallel.
                    double du = candidate.StartU - closer.StartU;
                    double dv = candidate.StartV - closer.StartV;

                    double perpDistance = Math.Abs(
                        du * -closer.DirV +
                        dv *  closer.DirU);

                    // Расстояние до полной бесконечной прямой, а не до отрезка.
                    if (perpDistance > maxDistanceFeet)
                        continue;

                    // Both candidate endpoints are projected onto the closer line's direction,
                    // measured from the same origin as closer.MinAlong and MaxAlong. The end point
                    // is rebuilt from the start plus direction times length.
                    double candidateStartOffset =
                        candidate.StartU * closer.DirU +
                        candidate.StartV * closer.DirV;

                    double candidateEndOffset =
                        (candidate.StartU + candidate.DirU * candidate.Length) * closer.DirU +
                        (candidate.StartV + candidate.DirV * candidate.Length) * closer.DirV;

                    double candidateMinOffset = Math.Min(candidateStartOffset, candidateEndOffset);
                    double candidateMaxOffset = Math.Max(candidateStartOffset, candidateEndOffset);

                    // This is the length of the shared interval on the closer line's axis. It is
                    // negative when the two intervals do not meet.
                    double coveredOffset =
                        Math.Min(candidateMaxOffset, closer.MaxAlong) -
                        Math.Max(candidateMinOffset, closer.MinAlong);

                    // This uses the same 20%-of-shorter-line rule as LinesOverlapInView, so short
                    // segments can still be judged hidden.
                    double adaptiveMinVisibleFeet = Math.Min(
                        minVisibleFeet,
                        Math.Min(candidate.Length, closer.Length) * 0.2);

                    if (coveredOffset < adaptiveMinVisibleFeet)
                        continue;

                    hiddenBehindCloserLine = true;
                    break;
                }

                if (hiddenBehindCloserLine)
                {
                    skipped++;
                    continue;
                }

                accepted.Add(candidate);
            }

            // Accepted lines and all rebar items from the input are merged and ordered by their
            // original index. Rebar items therefore keep their places, even ones with a null Line.
            var result = accepted
                .Select(t => (t.Item, t.Index))
                .Concat(items
                    .Select((item, index) => (Item: item, Index: index))
                    .Where(x => x.Item != null && IsRebarKind(x.Item.SourceKind)))
                .OrderBy(x => x.Index)
                .Select(x => x.Item)
                .ToList();

            return result;
        }

        private static bool IsRebarKind(LineSourceKind kind)
            => kind == LineSourceKind.Rebar ||
               kind == LineSourceKind.RebarInSystem;

        /// <summary>
        /// Revit calls this context during Export. It tracks the element currently being traversed
        /// and records straight segments only for target ids, grouped by element in the order they
        /// arrive.
        /// </summary>
        private sealed class VisibleLinesExportContext : IExportContext2D
        {
            private readonly HashSet<ElementId> _targetIds;
            /// <summary>
            /// Set on element begin and reset to InvalidElementId on element end. AddLine relies on
            /// it to decide which element owns a segment.
            /// </summary>
            private ElementId _currentElementId;

            public Dictionary<ElementId, List<Line>> LinesByElement { get; } =
                new Dictionary<ElementId, List<Line>>();

            public VisibleLinesExportContext(IEnumerable<ElementId> targetIds)
            {
                // Null ids are removed, and duplicate ids collapse into one entry.
                _targetIds = new HashSet<ElementId>(
                    targetIds.Where(id => id != null));

                _currentElementId = ElementId.InvalidElementId;
            }

            public bool Start()
            {
                return true;
            }

            public void Finish()
            {
            }

            public bool IsCanceled()
            {
                return false;
            }

            public RenderNodeAction OnViewBegin(ViewNode node)
            {
                return RenderNodeAction.Proceed;
            }

            public void OnViewEnd(ElementId elementId)
            {
            }

            /// <summary>
            /// Returning Skip for non-target elements keeps their geometry out of the traversal.
            /// </summary>
            public RenderNodeAction OnElementBegin(ElementId elementId)
            {
                _currentElementId = elementId;

                // Обрабатываем только целевые элементы, остальные пропускаем.
                if (!ShouldExportCurrentElement())
                    return RenderNodeAction.Skip;

                return RenderNodeAction.Proceed;
            }

            public void OnElementEnd(ElementId elementId)
            {
                _currentElementId = ElementId.InvalidElementId;
            }

            /// <summary>
            /// The 2D element callback sets the same current-element state as OnElementBegin,
            /// treating a null node as invalid.
            /// </summary>
            public RenderNodeAction OnElementBegin2D(ElementNode node)
            {
                _currentElementId = node?.ElementId ?? ElementId.InvalidElementId;

                if (!ShouldExportCurrentElement())
                    return RenderNodeAction.Skip;

                return RenderNodeAction.Proceed;
            }

            public void OnElementEnd2D(ElementNode node)
            {
                _currentElementId = ElementId.InvalidElementId;
            }

            public RenderNodeAction OnInstanceBegin(InstanceNode node)
            {
                return RenderNodeAction.Proceed;
            }

            public void OnInstanceEnd(InstanceNode node)
            {
            }

            /// <summary>
            /// Linked models are skipped, so geometry from linked documents is never recorded.
            /// </summary>
            public RenderNodeAction OnLinkBegin(LinkNode node)
            {
                return RenderNodeAction.Skip;
            }

            public void OnLinkEnd(LinkNode node)
            {
            }

            public RenderNodeAction OnFaceBegin(FaceNode node)
            {
                return RenderNodeAction.Proceed;
            }

            public void OnFaceEnd(FaceNode node)
            {
            }

            public RenderNodeAction OnFaceEdge2D(FaceEdgeNode node)
            {
                // Видимые участки ребра приходят в OnLineSegment/OnPolylineSegments.
                return RenderNodeAction.Proceed;
            }

            /// <summary>
            /// Silhouette edges are not traversed, so only the face-edge segments and curves
            /// handled below are recorded.
            /// </summary>
            public RenderNodeAction OnFaceSilhouette2D(FaceSilhouetteNode node)
            {
                return RenderNodeAction.Skip;
            }

            /// <summary>
            /// Only curves that are Line instances are recorded, as their full bound endpoints.
            /// Arcs and other curve types are ignored.
            /// </summary>
            public RenderNodeAction OnCurve(CurveNode node)
            {
                AddCurve(node?.GetCurve());
                return RenderNodeAction.Skip;
            }

            /// <summary>
            /// The polyline is recorded as consecutive straight pieces, then the node is skipped
            /// once its points have been taken.
            /// </summary>
            public RenderNodeAction OnPolyline(PolylineNode node)
            {
                IList<XYZ> points = node?.GetPolyline()?.GetCoordinates();

                AddPolyline(points);

                return RenderNodeAction.Skip;
            }

            public void OnLineSegment(LineSegment segment)
            {
                if (segment == null)
                    return;

                AddLine(segment.StartPoint, segment.EndPoint);
            }

            public void OnPolylineSegments(PolylineSegments segments)
            {
                IList<XYZ> points = segments?.GetVertices();

                AddPolyline(points);
            }

            public void OnText(TextNode node)
            {
            }

            public void OnPolymesh(PolymeshTopology node)
            {
            }

            public void OnMaterial(MaterialNode node)
            {
            }

            public void OnRPC(RPCNode node)
            {
            }

            public void OnLight(LightNode node)
            {
            }

            private bool ShouldExportCurrentElement()
            {
                return _currentElementId != null &&
                       _currentElementId != ElementId.InvalidElementId &&
                       _targetIds.Contains(_currentElementId);
            }

            private void AddCurve(Curve curve)
            {
                Line line = curve as Line;

                if (line != null)
                    AddLine(line.GetEndPoint(0), line.GetEndPoint(1));
            }

            /// <summary>
            /// n points yield n-1 segments. For example, 3 points give 2 lines, and fewer than 2
            /// points give none.
            /// </summary>
            private void AddPolyline(IList<XYZ> points)
            {
                if (points == null || points.Count < 2)
                    return;

                for (int i = 1; i < points.Count; i++)
                {
                    AddLine(points[i - 1], points[i]);
                }
            }

            /// <summary>
            /// The ownership check comes first, so segments arriving outside a target element are
            /// discarded. Segments of length 1e-9 or less are ignored before Line.CreateBound is
            /// called.
            /// </summary>
            private void AddLine(XYZ start, XYZ end)
            {
                if (!ShouldExportCurrentElement())
                    return;

                if (start == null || end == null)
                    return;

                if (start.DistanceTo(end) <= 1e-9)
                    return;

                List<Line> lines;

                // The list for an element is created on its first segment, so elements that emit
                // nothing never get a key. The filter above reads a missing key as hidden.
                if (!LinesByElement.TryGetValue(_currentElementId, out lines))
                {
                    lines = new List<Line>();
                    LinesByElement[_currentElementId] = lines;
                }

                lines.Add(Line.CreateBound(start, end));
            }
        }
    }
}
