// Замена Revit API (хост недоступен): TessellatedShapeBuilder, TessellatedFace — тело или сетка из плоских граней
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum TessellatedShapeBuilderTarget { AnyGeometry = 0, Solid = 1, Mesh = 2 }
    public enum TessellatedShapeBuilderFallback { Mesh = 0, Salvage = 1, Abort = 2 }
    public enum TessellatedShapeBuilderOutcome { Nothing = 0, Mesh = 1, Solid = 2 }

    public partial class TessellatedFace
    {
        public TessellatedFace(IList<XYZ> vertices, ElementId materialId)
        {
            Vertices = vertices?.ToList() ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(vertices));
            MaterialId = materialId;
        }

        internal List<XYZ> Vertices { get; }
        public ElementId MaterialId { get; }
        /// <summary>
        /// This stub always returns true. In Revit, IsValidObject turns false once the face has
        /// been disposed.
        /// </summary>
        public bool IsValidObject => true;
    }

    public partial class TessellatedShapeBuilderResult
    {
        private readonly List<GeometryObject> _objects;
        internal TessellatedShapeBuilderResult(TessellatedShapeBuilderOutcome outcome, List<GeometryObject> objects) { Outcome = outcome; _objects = objects; }
        public TessellatedShapeBuilderOutcome Outcome { get; }
        public IList<GeometryObject> GetGeometricalObjects() => _objects.ToList();
    }

    /// <summary>
    /// Набор граней становится телом, если он замкнут (каждое ребро — у двух граней в противоположных направлениях)
    /// и цель не Mesh; иначе — сеткой (веер треугольников), если запасной вариант не Abort.
    /// </summary>
    public partial class TessellatedShapeBuilder
    {
        private readonly List<List<TessellatedFace>> _sets = new List<List<TessellatedFace>>();
        private List<TessellatedFace> _open;
        private TessellatedShapeBuilderResult _result;

        public TessellatedShapeBuilder() { }

        public TessellatedShapeBuilderTarget Target { get; set; } = TessellatedShapeBuilderTarget.Solid;
        public TessellatedShapeBuilderFallback Fallback { get; set; } = TessellatedShapeBuilderFallback.Abort;
        public ElementId GraphicsStyleId { get; set; } = ElementId.InvalidElementId;

        /// <summary>
        /// The isSolid argument is ignored in this stub. Revit uses it to say whether the set is
        /// meant to enclose a volume. Here only the edge test in IsClosed, run during Build,
        /// decides whether a set becomes a solid.
        /// </summary>
        public void OpenConnectedFaceSet(bool isSolid) { _open = new List<TessellatedFace>(); }

        public void AddFace(TessellatedFace face)
        {
            if (_open == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("No open connected face set.");
            _open.Add(face);
        }

        public void CloseConnectedFaceSet()
        {
            if (_open == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("No open connected face set.");
            _sets.Add(_open);
            _open = null;
        }

        public void Build()
        {
            var objects = new List<GeometryObject>();
            var outcome = TessellatedShapeBuilderOutcome.Nothing;
            foreach (var set in _sets)
            {
                if (Target != TessellatedShapeBuilderTarget.Mesh && IsClosed(set))
                {
                    objects.Add(new Solid(set.Select(f => (IList<XYZ>)f.Vertices)) { GraphicsStyleId = GraphicsStyleId });
                    outcome = TessellatedShapeBuilderOutcome.Solid;
                    continue;
                }
                if (Target == TessellatedShapeBuilderTarget.Solid && Fallback == TessellatedShapeBuilderFallback.Abort)
                    throw new Autodesk.Revit.Exceptions.InvalidOperationException("The face set does not form a solid.");
                var vertices = new List<XYZ>();
                var indices = new List<int>();
                foreach (var f in set)
                {
                    var start = vertices.Count;
                    vertices.AddRange(f.Vertices);
                    for (var i = 1; i + 1 < f.Vertices.Count; i++) indices.AddRange(new[] { start, start + i, start + i + 1 });
                }
                objects.Add(HostGeometry.Mesh(vertices, indices));
                if (outcome == TessellatedShapeBuilderOutcome.Nothing) outcome = TessellatedShapeBuilderOutcome.Mesh;
            }
            _result = new TessellatedShapeBuilderResult(outcome, objects);
        }

        public TessellatedShapeBuilderResult GetBuildResult() =>
            _result ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("Build has not been called.");

        private static bool IsClosed(List<TessellatedFace> set)
        {
            var edges = new List<(XYZ A, XYZ B)>();
            foreach (var f in set)
                for (var i = 0; i < f.Vertices.Count; i++) edges.Add((f.Vertices[i], f.Vertices[(i + 1) % f.Vertices.Count]));
            return edges.Count > 0 && edges.All(e => edges.Count(o => o.A.IsAlmostEqualTo(e.B) && o.B.IsAlmostEqualTo(e.A)) == 1);
        }
    }
}
