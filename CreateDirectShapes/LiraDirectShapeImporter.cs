/*
 * Turns a parsed LIRA model into Revit DirectShapes. For each element, the node numbers are
 * cleaned, checked against the node table and the elevation range, and transformed; a two-node
 * element becomes a line and a larger one a single tessellated face. An element that fails a check
 * or geometry creation is counted and skipped, and the import continues. LiraImportReport collects
 * the created ids, the counts and a capped list of reasons. Import modifies the document, so it
 * must run inside an open transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace CreateDirectShapes
{
    /// <summary>
    /// Creates one DirectShape per LIRA bar (a line) and plate (a tessellated face) in the Entourage category.
    /// </summary>
    internal sealed class LiraDirectShapeImporter
    {
        private const string ApplicationId = "CreateDirectShapes.LiraModelImport";
        private const string ElementNumberParameterName = "Lira.Элемент";
        /// <summary>
        /// The tolerance is in feet and is applied at both ends of the elevation range, so nodes
        /// lying exactly on a limit are not lost to rounding.
        /// </summary>
        private const double ElevationToleranceFeet = 1e-6;

        private readonly Document _document;

        public LiraDirectShapeImporter(Document document)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
        }

        public LiraImportReport Import(
            LiraModelData model,
            double rangeBottomFeet,
            double rangeTopFeet,
            LiraImportTransform transform)
        {
            if (model == null)
            {
                throw new ArgumentNullException(nameof(model));
            }

            // A null transform means no movement, so points stay in source coordinates.
            transform = transform ?? LiraImportTransform.Identity;
            // The shared parameter is ensured before the loop, so LookupParameter below can find
            // it on each new shape.
            LiraSharedParameterService.EnsureIntegerParameters(_document, new[] { ElementNumberParameterName });

            LiraImportReport report = new LiraImportReport(model.Nodes.Count, model.Elements.Count);
            string sourceName = Path.GetFileName(model.ModelPath ?? string.Empty);
            foreach (LiraElementData element in model.Elements)
            {
                // Zero node numbers are dropped and repeats removed. For example, nodes 5, 7, 9, 9
                // become a three-node plate, and nodes 5, 5 leave one node and are skipped.
                List<int> nodeNumbers = element.NodeNumbers
                    .Where(number => number != 0)
                    .Distinct()
                    .ToList();
                if (nodeNumbers.Count < 2)
                {
                    report.AddSkipped(element.Number, "less than two nodes.");
                    continue;
                }

                // FirstOrDefault returns 0 when every node exists. 0 works as "none missing" only
                // because zeros were removed above.
                int missingNode = nodeNumbers.FirstOrDefault(number => !model.Nodes.ContainsKey(number));
                if (missingNode != 0)
                {
                    report.AddSkipped(
                        element.Number,
                        "node " + missingNode.ToString(CultureInfo.InvariantCulture) + " was not found.");
                    continue;
                }

                List<XYZ> sourcePoints = nodeNumbers.Select(number => model.Nodes[number].Point).ToList();
                // The elevation filter uses source coordinates, before the transform, and drops
                // the whole element if any one node is outside the range. These elements are
                // counted but produce no warning.
                if (sourcePoints.Any(point => point.Z < rangeBottomFeet - ElevationToleranceFeet
                                              || point.Z > rangeTopFeet + ElevationToleranceFeet))
                {
                    report.HeightFilteredElements++;
                    continue;
                }

                List<XYZ> points = sourcePoints.Select(transform.OfPoint).ToList();
                bool isBar = points.Count == 2;
                IList<GeometryObject> shape;
                try
                {
                    // Line.CreateBound throws for points that are too close together, and
                    // CreatePlateShape throws when no face can be built; both become skip reasons.
                    shape = isBar ? new List<GeometryObject> { Line.CreateBound(points[0], points[1]) } : CreatePlateShape(points);
                }
                catch (Exception ex)
                {
                    report.AddSkipped(element.Number, ex.Message);
                    continue;
                }

                DirectShape directShape = DirectShape.CreateElement(_document, new ElementId(BuiltInCategory.OST_Entourage));
                directShape.ApplicationId = ApplicationId;
                // The shape is tagged with the source file name, its kind and the element number,
                // e.g. "model.lir:bar:15".
                directShape.ApplicationDataId = sourceName + ":" + (isBar ? "bar" : "plate") + ":"
                    + element.Number.ToString(CultureInfo.InvariantCulture);
                directShape.SetShape(shape);
                // The null-conditional call leaves the number unset, without error, when the
                // parameter is not found on the shape.
                directShape.LookupParameter(ElementNumberParameterName)?.Set(element.Number);

                report.AddCreated(directShape.Id, isBar);
            }

            return report;
        }

        private static IList<GeometryObject> CreatePlateShape(IList<XYZ> points)
        {
            TessellatedShapeBuilder builder = new TessellatedShapeBuilder
            {
                Target = TessellatedShapeBuilderTarget.AnyGeometry,
                Fallback = TessellatedShapeBuilderFallback.Mesh
            };
            // The face set is opened as not closed (false), since a single plate face is not a
            // solid. The Mesh fallback still gives mesh geometry when a surface result cannot be
            // made.
            builder.OpenConnectedFaceSet(false);
            // Face vertices follow the order of the cleaned node list, so that order defines the
            // polygon outline.
            builder.AddFace(new TessellatedFace(points, ElementId.InvalidElementId));
            builder.CloseConnectedFaceSet();
            builder.Build();
            IList<GeometryObject> shape = builder.GetBuildResult().GetGeometricalObjects();
            if (shape.Count == 0)
            {
                throw new InvalidOperationException("plate face could not be built.");
            }

            return shape;
        }
    }

    internal sealed class LiraImportReport
    {
        /// <summary>
        /// Only the first 20 reasons are kept, while SkippedElements still counts every skip.
        /// </summary>
        private const int WarningLimit = 20;
        private readonly List<string> _warnings = new List<string>();
        private readonly List<ElementId> _createdElementIds = new List<ElementId>();

        public LiraImportReport(int nodeCount, int elementCount)
        {
            NodeCount = nodeCount;
            ElementCount = elementCount;
        }

        public int NodeCount { get; }
        public int ElementCount { get; }
        public int BarsCreated { get; private set; }
        public int PlatesCreated { get; private set; }
        /// <summary>
        /// The setter is public because the importer increments this count directly for elements
        /// outside the elevation range.
        /// </summary>
        public int HeightFilteredElements { get; set; }
        public int SkippedElements { get; private set; }
        public IReadOnlyList<string> Warnings => _warnings;
        public IReadOnlyList<ElementId> CreatedElementIds => _createdElementIds;

        public void AddCreated(ElementId elementId, bool isBar)
        {
            _createdElementIds.Add(elementId);
            if (isBar)
                BarsCreated++;
            else
                PlatesCreated++;
        }

        public void AddSkipped(int elementNumber, string reason)
        {
            SkippedElements++;
            if (_warnings.Count < WarningLimit)
                _warnings.Add("Element " + elementNumber.ToString(CultureInfo.InvariantCulture) + ": " + reason);
        }
    }
}
