/*
 * Aligns the imported LIRA scheme DirectShapes in plan to control elements that the user moves by
 * hand, in two calls. BeginAlignment records the current geometry points of the chosen plugin
 * DirectShapes, together with an identity of the document, into a static snapshot shared by every
 * instance. After the user moves or rotates those controls, FinishAlignment reads the same
 * elements' points again. It fits a rotation about the vertical axis plus a translation between
 * the old and new positions, and applies that move to every other plugin DirectShape in one
 * transaction. The snapshot is cleared after a committed finish or by CancelPendingAlignment, and
 * HasPendingAlignment reports whether one is waiting.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using QuaviBex.RevitCommon;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CreateDirectShapes
{
    /// <summary>
    /// Each instance works on one UIDocument, but the captured state lives in the static field, so
    /// a new command instance can finish an alignment that an earlier one began.
    /// </summary>
    internal sealed class LiraSchemeAligner
    {
        /// <summary>
        /// Static, so only one alignment can be pending at a time for all open documents;
        /// FinishAlignment therefore checks that the active document matches the one captured here.
        /// </summary>
        private static AlignmentSnapshot? _snapshot;
        private readonly UIDocument _uiDocument;
        private readonly Document _document;

        public LiraSchemeAligner(UIDocument uiDocument)
        {
            _uiDocument = uiDocument ?? throw new ArgumentNullException(nameof(uiDocument));
            _document = uiDocument.Document
                ?? throw new ArgumentException("Revit document is not available.", nameof(uiDocument));
        }

        public static bool HasPendingAlignment => _snapshot is not null;

        public static void CancelPendingAlignment()
        {
            _snapshot = null;
        }

        /// <summary>
        /// Uses the already selected plugin DirectShapes; if none are selected it asks the user to
        /// pick them. If the pick is cancelled, the exception propagates and the previous snapshot
        /// is left untouched.
        /// </summary>
        public AlignmentStartReport BeginAlignment()
        {
            List<ElementId> selectedSchemeIds = GetSelectedSchemeElementIds();
            if (selectedSchemeIds.Count == 0)
            {
                List<Reference> references = _uiDocument.Selection.PickObjects(
                    ObjectType.Element,
                    new LiraDirectShapeSelectionFilter(),
                    "Выберите один или несколько DirectShape элементов схемы ЛИРЫ.").ToList();
                // Distinct guards against the same element being picked twice, which would
                // duplicate its points in the fit.
                selectedSchemeIds = references
                    .Select(reference => reference.ElementId)
                    .Distinct()
                    .ToList();
            }
            // Reached when the interactive pick returns no references.
            if (selectedSchemeIds.Count == 0)
                throw new InvalidOperationException("No control DirectShape elements were selected.");

            List<ControlElementSnapshot> controls = new List<ControlElementSnapshot>();
            foreach (ElementId elementId in selectedSchemeIds)
            {
                Element? element = _document.GetElement(elementId);
                // At least two points per control are required, because one point gives no plan
                // direction. FinishAlignment pairs the points by index, so the geometry must
                // enumerate in the same order on both reads.
                List<XYZ> points = GetElementGeometryPoints(element!);
                if (points.Count < 2)
                    throw new InvalidOperationException("Selected control element does not contain enough geometry points.");

                controls.Add(new ControlElementSnapshot(
                    elementId,
                    points));
            }

            // Replaces any earlier pending snapshot without warning.
            _snapshot = new AlignmentSnapshot(
                DocumentIdentity.Create(_document),
                GetDocumentDisplayName(_document),
                controls);
            // Re-selects the controls so the user can see which elements must be moved before
            // finishing.
            _uiDocument.Selection.SetElementIds(selectedSchemeIds);
            return new AlignmentStartReport(selectedSchemeIds.Count);
        }

        /// <summary>
        /// Compares the captured control points with their current positions, derives a single plan
        /// transform, and applies it to the non-control scheme elements. Throws without changing
        /// the model if the document, the controls or their point counts no longer match.
        /// </summary>
        public AlignmentReport FinishAlignment()
        {
            AlignmentSnapshot snapshot = _snapshot
                ?? throw new InvalidOperationException("Control DirectShape elements were not captured.");

            if (!snapshot.IsForDocument(_document))
            {
                throw new InvalidOperationException(
                    "Совмещение было начато в другом документе Revit (" +
                    snapshot.DocumentDisplayName +
                    "). Вернитесь в исходный документ или отмените операцию.");
            }

            // Collects every plugin DirectShape in the document, controls included; the controls
            // are filtered out below.
            List<ElementId> schemeIds = GetSchemeElementIds();
            if (schemeIds.Count == 0)
                throw new InvalidOperationException("No DirectShape elements created by this plugin were found.");

            List<XYZ> sourcePoints = new List<XYZ>();
            List<XYZ> targetPoints = new List<XYZ>();
            HashSet<long> controlIds = new HashSet<long>();

            foreach (ControlElementSnapshot control in snapshot.Controls)
            {
                Element? current = _document.GetElement(control.ElementId);
                if (current is null)
                    throw new InvalidOperationException("A captured control DirectShape element no longer exists.");

                List<XYZ> currentPoints = GetElementGeometryPoints(current);
                // The points are paired one-to-one by index, so a control whose geometry now
                // yields a different number of points cannot be used.
                if (currentPoints.Count != control.Points.Count)
                    throw new InvalidOperationException("Control DirectShape geometry changed and cannot be compared.");

                // Points of all controls are pooled, so several controls together constrain one
                // common rotation and translation.
                sourcePoints.AddRange(control.Points);
                targetPoints.AddRange(currentPoints);
                // Controls are excluded from the move because the user has already placed them at
                // their target positions.
                controlIds.Add(control.ElementId.ValueToLong());
            }

            PlanTransform transform = ComputePlanTransform(sourcePoints, targetPoints);
            List<ElementId> transformedIds = schemeIds
                .Where(elementId => !controlIds.Contains(elementId.ValueToLong()))
                .ToList();

            using (Transaction transaction = new Transaction(_document, "Align LIRA scheme"))
            {
                transaction.Start();

                // Rotation must come before translation: the rotation is about the source
                // centroid, and the translation was computed for points that have already been
                // rotated about it.
                if (Math.Abs(transform.RotationAngleRadians) > 1e-12 && transformedIds.Count > 0)
                {
                    Line axis = Line.CreateBound(
                        transform.RotationOrigin,
                        transform.RotationOrigin.Add(XYZ.BasisZ));
                    ElementTransformUtils.RotateElements(
                        _document,
                        transformedIds,
                        axis,
                        transform.RotationAngleRadians);
                }

                // Tiny angles and shifts are skipped to avoid no-op edits; the translation may
                // include a vertical component.
                if (transform.Translation.GetLength() > 1e-9 && transformedIds.Count > 0)
                    ElementTransformUtils.MoveElements(_document, transformedIds, transform.Translation);

                transaction.Commit();
            }

            // Cleared only after a successful commit, so any exception thrown earlier leaves the
            // snapshot in place for a retry or a cancel.
            _snapshot = null;
            return new AlignmentReport(
                transformedIds.Count,
                controlIds.Count,
                transform.RotationAngleRadians,
                transform.Translation,
                transform.MaxResidualFeet);
        }

        private List<ElementId> GetSelectedSchemeElementIds()
        {
            return _uiDocument.Selection.GetElementIds()
                .Where(IsPluginDirectShape)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Plugin ownership is recognised only by an exact, case-sensitive ApplicationId match; the
        /// selection filter and IsPluginDirectShape use the same test.
        /// </summary>
        private List<ElementId> GetSchemeElementIds()
        {
            return new FilteredElementCollector(_document)
                .OfClass(typeof(DirectShape))
                .Cast<DirectShape>()
                .Where(shape => string.Equals(
                    shape.ApplicationId,
                    "CreateDirectShapes.LiraModelImport",
                    StringComparison.Ordinal))
                .Select(shape => shape.Id)
                .ToList();
        }

        private bool IsPluginDirectShape(ElementId elementId)
        {
            return _document.GetElement(elementId) is DirectShape shape
                && string.Equals(shape.ApplicationId, "CreateDirectShapes.LiraModelImport", StringComparison.Ordinal);
        }

        /// <summary>
        /// Collects points at Fine detail level and skips invisible objects; an element with no
        /// geometry yields an empty list, which callers reject as too few points.
        /// </summary>
        private List<XYZ> GetElementGeometryPoints(Element element)
        {
            Options options = new Options
            {
                DetailLevel = ViewDetailLevel.Fine,
                ComputeReferences = false,
                IncludeNonVisibleObjects = false,
            };

            List<XYZ> points = new List<XYZ>();
            GeometryElement? geometry = element.get_Geometry(options);
            if (geometry is not null)
                CollectGeometryPoints(geometry, Transform.Identity, points);

            return points;
        }

        private void CollectGeometryPoints(GeometryElement geometry, Transform transform, ICollection<XYZ> points)
        {
            foreach (GeometryObject geometryObject in geometry)
                CollectGeometryPoints(geometryObject, transform, points);
        }

        private void CollectGeometryPoints(
            GeometryObject geometryObject,
            Transform transform,
            ICollection<XYZ> points)
        {
            if (geometryObject is null)
                return;

            // The instance geometry is already placed in model coordinates, so the same transform
            // is passed on unchanged rather than being combined with the instance transform.
            if (geometryObject is GeometryInstance instance)
            {
                GeometryElement? instanceGeometry = instance.GetInstanceGeometry();
                if (instanceGeometry is not null)
                    CollectGeometryPoints(instanceGeometry, transform, points);

                return;
            }

            // Only bound curves contribute, and only their two end points. Unbound curves and
            // geometry types not handled below, such as points, add nothing.
            if (geometryObject is Curve curve && curve.IsBound)
            {
                points.Add(transform.OfPoint(curve.GetEndPoint(0)));
                points.Add(transform.OfPoint(curve.GetEndPoint(1)));
                return;
            }

            if (geometryObject is Mesh mesh)
            {
                foreach (XYZ vertex in mesh.Vertices)
                    points.Add(transform.OfPoint(vertex));

                return;
            }

            // Edges that share a vertex add it more than once; this does no harm because the
            // pairing is by index and the order is the same on both reads.
            if (geometryObject is Solid solid)
            {
                foreach (Edge edge in solid.Edges)
                {
                    Curve? edgeCurve = edge.AsCurve();
                    if (edgeCurve is not null && edgeCurve.IsBound)
                    {
                        points.Add(transform.OfPoint(edgeCurve.GetEndPoint(0)));
                        points.Add(transform.OfPoint(edgeCurve.GetEndPoint(1)));
                    }
                }
            }
        }

        /// <summary>
        /// Fits a rotation about Z plus a translation that minimise the squared plan error between
        /// the paired points. Example: the source points (0,0) and (2,0) have centroid (1,0); the
        /// targets (5,5) and (5,7) have centroid (5,6). The centred sums give a numerator of 2 and
        /// a denominator of 0, so the angle is 90°. The translation is (4,6): rotating (0,0) about
        /// (1,0) gives (1,-1), and adding the translation gives (5,5).
        /// </summary>
        private PlanTransform ComputePlanTransform(
            IReadOnlyList<XYZ> sourcePoints,
            IReadOnlyList<XYZ> targetPoints)
        {
            if (sourcePoints.Count != targetPoints.Count || sourcePoints.Count < 2)
                throw new InvalidOperationException("Control point sets are not comparable.");

            XYZ sourceCentroid = GetCentroid(sourcePoints);
            XYZ targetCentroid = GetCentroid(targetPoints);

            double numerator = 0;
            double denominator = 0;
            for (int i = 0; i < sourcePoints.Count; i++)
            {
                double sourceX = sourcePoints[i].X - sourceCentroid.X;
                double sourceY = sourcePoints[i].Y - sourceCentroid.Y;
                double targetX = targetPoints[i].X - targetCentroid.X;
                double targetY = targetPoints[i].Y - targetCentroid.Y;

                // The numerator sums the cross products and the denominator sums the dot products
                // of the centred pairs; their atan2 is the best-fit rotation angle.
                numerator += sourceX * targetY - sourceY * targetX;
                denominator += sourceX * targetX + sourceY * targetY;
            }

            // Both sums vanish when every point sits at its centroid in plan, for example when all
            // the controls are vertical, so no direction can be measured.
            if (Math.Abs(numerator) < 1e-12 && Math.Abs(denominator) < 1e-12)
                throw new InvalidOperationException("Control elements do not provide enough plan direction to compute rotation.");

            double angle = Math.Atan2(numerator, denominator);
            // Rotating the centroid about itself returns it unchanged, so the translation is
            // effectively the difference between the two centroids, including any change in Z.
            XYZ rotatedSourceCentroid = RotatePointAroundOrigin(sourceCentroid, sourceCentroid, angle);
            XYZ translation = targetCentroid.Subtract(rotatedSourceCentroid);

            // The residual is the largest 3D distance between a transformed source point and its
            // target, a measure of how well a single rigid plan move explains the controls'
            // displacement.
            double maxResidual = 0;
            for (int i = 0; i < sourcePoints.Count; i++)
            {
                XYZ transformed = RotatePointAroundOrigin(sourcePoints[i], sourceCentroid, angle).Add(translation);
                maxResidual = Math.Max(maxResidual, transformed.DistanceTo(targetPoints[i]));
            }

            return new PlanTransform(sourceCentroid, angle, translation, maxResidual);
        }

        /// <summary>
        /// Restricts the interactive pick to whole plugin DirectShape elements; returning false
        /// from AllowReference rejects picks of faces or edges.
        /// </summary>
        private sealed class LiraDirectShapeSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element element)
            {
                return element is DirectShape shape
                    && string.Equals(
                        shape.ApplicationId,
                        "CreateDirectShapes.LiraModelImport",
                        StringComparison.Ordinal);
            }

            public bool AllowReference(Reference reference, XYZ position)
            {
                return false;
            }
        }

        /// <summary>
        /// With an empty list the count is zero and the result is NaN; callers ensure there are at
        /// least two points.
        /// </summary>
        private static XYZ GetCentroid(IReadOnlyList<XYZ> points)
        {
            double x = 0;
            double y = 0;
            double z = 0;
            foreach (XYZ point in points)
            {
                x += point.X;
                y += point.Y;
                z += point.Z;
            }

            double count = points.Count;
            return new XYZ(x / count, y / count, z / count);
        }

        /// <summary>
        /// Prefers the saved file path and falls back to the title for unsaved documents; it is
        /// used only in the message shown for a wrong document.
        /// </summary>
        private static string GetDocumentDisplayName(Document document)
        {
            if (document is null)
                return string.Empty;

            if (!string.IsNullOrWhiteSpace(document.PathName))
                return document.PathName;

            return document.Title;
        }

        /// <summary>
        /// Rotates counter-clockwise for a positive angle in the XY plane about the origin's plan
        /// position and keeps the point's own Z.
        /// </summary>
        private static XYZ RotatePointAroundOrigin(XYZ point, XYZ origin, double angle)
        {
            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);
            double offsetX = point.X - origin.X;
            double offsetY = point.Y - origin.Y;
            return new XYZ(
                origin.X + offsetX * cos - offsetY * sin,
                origin.Y + offsetX * sin + offsetY * cos,
                point.Z);
        }

        private sealed class AlignmentSnapshot
        {
            public AlignmentSnapshot(
                DocumentIdentity documentIdentity,
                string documentDisplayName,
                IReadOnlyList<ControlElementSnapshot> controls)
            {
                DocumentIdentity = documentIdentity ?? throw new ArgumentNullException(nameof(documentIdentity));
                DocumentDisplayName = documentDisplayName ?? string.Empty;
                Controls = controls.ToList();
            }

            public DocumentIdentity DocumentIdentity { get; }
            public string DocumentDisplayName { get; }
            public IReadOnlyList<ControlElementSnapshot> Controls { get; }
            public bool IsForDocument(Document document)
                => DocumentIdentity.Matches(document);
        }

        /// <summary>
        /// Identifies the document that was active at BeginAlignment, so a later FinishAlignment
        /// can refuse to run against a different one.
        /// </summary>
        private sealed class DocumentIdentity
        {
            private DocumentIdentity(string? pathName, string? title, string? projectInformationUniqueId)
            {
                PathName = pathName ?? string.Empty;
                Title = title ?? string.Empty;
                ProjectInformationUniqueId = projectInformationUniqueId ?? string.Empty;
            }

            private string PathName { get; }
            private string Title { get; }
            private string ProjectInformationUniqueId { get; }

            public static DocumentIdentity Create(Document document)
            {
                if (document is null)
                    throw new ArgumentNullException(nameof(document));

                return new DocumentIdentity(
                    document.PathName,
                    document.Title,
                    GetProjectInformationUniqueId(document));
            }

            /// <summary>
            /// Checks are applied in order. If either document has a path, the paths must match
            /// ignoring case, so a saved and an unsaved document never match. Otherwise, if either
            /// has a project information UniqueId, both that id and the title must match. Failing
            /// both, only the titles are compared.
            /// </summary>
            public bool Matches(Document document)
            {
                if (document is null)
                    return false;

                string currentPath = document.PathName ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(PathName) || !string.IsNullOrWhiteSpace(currentPath))
                {
                    return string.Equals(
                        PathName,
                        currentPath,
                        StringComparison.OrdinalIgnoreCase);
                }

                string currentProjectInformationUniqueId = GetProjectInformationUniqueId(document);
                if (!string.IsNullOrWhiteSpace(ProjectInformationUniqueId)
                    || !string.IsNullOrWhiteSpace(currentProjectInformationUniqueId))
                {
                    return string.Equals(
                        ProjectInformationUniqueId,
                        currentProjectInformationUniqueId,
                        StringComparison.Ordinal)
                        && string.Equals(Title, document.Title, StringComparison.OrdinalIgnoreCase);
                }

                return string.Equals(
                    Title,
                    document.Title,
                    StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Returns an empty string when project information or its UniqueId is absent, which
            /// sends Matches to the title-only check.
            /// </summary>
            private static string GetProjectInformationUniqueId(Document document)
            {
                ProjectInfo? projectInformation = document.ProjectInformation;
                return projectInformation is null ? string.Empty : projectInformation.UniqueId ?? string.Empty;
            }
        }

        /// <summary>
        /// Holds one control's element id and its own copy of the point list, in the order in which
        /// the geometry was read.
        /// </summary>
        private sealed class ControlElementSnapshot
        {
            public ControlElementSnapshot(ElementId elementId, IReadOnlyList<XYZ> points)
            {
                ElementId = elementId;
                Points = points.ToList();
            }

            public ElementId ElementId { get; }
            public IReadOnlyList<XYZ> Points { get; }
        }

        /// <summary>
        /// The rotation is about RotationOrigin, the source centroid, and is applied before
        /// Translation; MaxResidualFeet is the worst point mismatch after both.
        /// </summary>
        private sealed class PlanTransform
        {
            public PlanTransform(XYZ rotationOrigin, double rotationAngleRadians, XYZ translation, double maxResidualFeet)
            {
                RotationOrigin = rotationOrigin;
                RotationAngleRadians = rotationAngleRadians;
                Translation = translation;
                MaxResidualFeet = maxResidualFeet;
            }

            public XYZ RotationOrigin { get; }
            public double RotationAngleRadians { get; }
            public XYZ Translation { get; }
            public double MaxResidualFeet { get; }
        }
    }

    /// <summary>
    /// Returned by BeginAlignment with the number of control elements captured.
    /// </summary>
    internal sealed class AlignmentStartReport
    {
        public AlignmentStartReport(int controlElementCount)
        {
            ControlElementCount = controlElementCount;
        }

        public int ControlElementCount { get; }
    }

    /// <summary>
    /// Returned by FinishAlignment; the angle is in radians and the residual is in Revit internal
    /// length units.
    /// </summary>
    internal sealed class AlignmentReport
    {
        public AlignmentReport(
            int transformedElementCount,
            int controlElementCount,
            double rotationAngleRadians,
            XYZ translation,
            double maxResidualFeet)
        {
            TransformedElementCount = transformedElementCount;
            ControlElementCount = controlElementCount;
            RotationAngleRadians = rotationAngleRadians;
            Translation = translation;
            MaxResidualFeet = maxResidualFeet;
        }

        public int TransformedElementCount { get; }
        public int ControlElementCount { get; }
        public double RotationAngleRadians { get; }
        public XYZ Translation { get; }
        public double MaxResidualFeet { get; }
    }
}
