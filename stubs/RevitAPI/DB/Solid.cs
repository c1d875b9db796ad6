// Замена Revit API (хост недоступен): Solid, Face/PlanarFace, Edge, Mesh — многогранник из плоских граней
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>Тело — многогранник: список плоских граней (внешний контур каждой — против часовой стрелки, если смотреть снаружи).</summary>
    public partial class Solid : GeometryObject
    {
        private readonly List<List<XYZ>> _loops;
        private FaceArray _faces;
        private EdgeArray _edges;

        internal Solid(IEnumerable<IList<XYZ>> faceLoops)
        {
            _loops = faceLoops.Select(l => l.ToList()).Where(l => l.Count >= 3).ToList();
        }

        internal IReadOnlyList<List<XYZ>> Loops => _loops;

        public FaceArray Faces { get { Build(); return _faces; } }
        public EdgeArray Edges { get { Build(); return _edges; } }

        /// <summary>Объём по теореме о дивергенции (кубические футы).</summary>
        public double Volume
        {
            get
            {
                double v = 0;
                foreach (var loop in _loops)
                {
                    for (var i = 1; i + 1 < loop.Count; i++)
                    {
                        v += loop[0].DotProduct(loop[i].CrossProduct(loop[i + 1]));
                    }
                }
                return v / 6.0;
            }
        }

        internal override GeometryObject TransformedBy(Transform transform)
        {
            var flip = transform.HasReflection;
            var s = new Solid(_loops.Select(l =>
            {
                IList<XYZ> pts = l.Select(transform.OfPoint).ToList();
                if (flip) pts = pts.Reverse().ToList();
                return pts;
            }));
            s.SetOwner(OwnerId);
            return s;
        }

        internal override void SetOwner(ElementId ownerId)
        {
            base.SetOwner(ownerId);
            _faces = null; _edges = null;
        }

        private void Build()
        {
            if (_faces != null) return;
            var faces = new FaceArray();
            var edges = new EdgeArray();
            var byKey = new Dictionary<string, Edge>();
            string Key(XYZ p) => $"{Math.Round(p.X, 6)};{Math.Round(p.Y, 6)};{Math.Round(p.Z, 6)}";
            for (var fi = 0; fi < _loops.Count; fi++)
            {
                var loop = _loops[fi];
                var face = new PlanarFace(loop, OwnerId, fi);
                var edgeLoop = new EdgeArray();
                for (var i = 0; i < loop.Count; i++)
                {
                    var a = loop[i]; var b = loop[(i + 1) % loop.Count];
                    var ka = Key(a); var kb = Key(b);
                    var key = string.CompareOrdinal(ka, kb) < 0 ? ka + "|" + kb : kb + "|" + ka;
                    if (!byKey.TryGetValue(key, out var edge))
                    {
                        edge = new Edge(a, b, OwnerId, edges.Size);
                        byKey[key] = edge;
                        edges.Append(edge);
                    }
                    edge.AddFace(face);
                    edgeLoop.Append(edge);
                }
                face.SetEdgeLoop(edgeLoop);
                faces.Append(face);
            }
            _faces = faces;
            _edges = edges;
        }
    }

    public abstract partial class Face : GeometryObject
    {
        public abstract double Area { get; }
        public Reference Reference { get; protected set; }
        public EdgeArrayArray EdgeLoops { get; protected set; } = new EdgeArrayArray();

        public abstract XYZ Evaluate(UV params_);
        public abstract XYZ ComputeNormal(UV point);
        public abstract IntersectionResult Project(XYZ point);
        public abstract bool IsInside(UV point);
        public abstract BoundingBoxUV GetBoundingBox();
        public abstract Mesh Triangulate();
    }

    public partial class PlanarFace : Face
    {
        private readonly List<XYZ> _pts;
        private readonly double _area;

        internal PlanarFace(IList<XYZ> loop, ElementId ownerId, int index)
        {
            _pts = loop.ToList();
            OwnerId = ownerId;
            var n = NewellNormal(_pts);
            _area = n.GetLength() / 2.0;
            FaceNormal = n.Normalize();
            Origin = _pts[0];
            var x = XYZ.Zero;
            for (var i = 1; i < _pts.Count && x.IsZeroLength(); i++)
            {
                var d = _pts[i] - _pts[0];
                x = (d - FaceNormal * d.DotProduct(FaceNormal)).Normalize();
            }
            XVector = x;
            YVector = FaceNormal.CrossProduct(x).Normalize();
            Reference = new Reference(ownerId, ElementReferenceType.REFERENCE_TYPE_SURFACE, index);
        }

        internal static XYZ NewellNormal(IList<XYZ> pts)
        {
            double x = 0, y = 0, z = 0;
            for (var i = 0; i < pts.Count; i++)
            {
                var a = pts[i]; var b = pts[(i + 1) % pts.Count];
                x += (a.Y - b.Y) * (a.Z + b.Z);
                y += (a.Z - b.Z) * (a.X + b.X);
                z += (a.X - b.X) * (a.Y + b.Y);
            }
            return new XYZ(x, y, z);
        }

        /// <summary>
        /// Every stub face has exactly one loop, the outer one, while Revit faces with holes also
        /// carry inner edge loops.
        /// </summary>
        internal void SetEdgeLoop(EdgeArray loop) { EdgeLoops = new EdgeArrayArray(); EdgeLoops.Append(loop); }

        /// <summary>Вершины внешнего контура.</summary>
        internal IList<XYZ> Vertices => _pts;

        public XYZ FaceNormal { get; }
        public XYZ Origin { get; }
        public XYZ XVector { get; }
        public XYZ YVector { get; }
        public override double Area => _area;

        private UV ToUV(XYZ p) { var d = p - Origin; return new UV(d.DotProduct(XVector), d.DotProduct(YVector)); }

        public override XYZ Evaluate(UV params_) => Origin + XVector * params_.U + YVector * params_.V;
        public override XYZ ComputeNormal(UV point) => FaceNormal;

        public override bool IsInside(UV point)
        {
            var poly = _pts.Select(ToUV).ToList();
            var inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                var a = poly[i]; var b = poly[j];
                if (DistToSeg(point, a, b) < 1e-9) return true;
                if ((a.V > point.V) != (b.V > point.V) && point.U < (b.U - a.U) * (point.V - a.V) / (b.V - a.V) + a.U) inside = !inside;
            }
            return inside;
        }

        private static double DistToSeg(UV p, UV a, UV b)
        {
            var ab = b - a; var l2 = ab.DotProduct(ab);
            var t = l2 < 1e-18 ? 0 : Math.Max(0, Math.Min(1, (p - a).DotProduct(ab) / l2));
            return p.DistanceTo(a + ab * t);
        }

        /// <summary>Проекция на грань; null, если основание перпендикуляра вне грани (как в Revit).</summary>
        public override IntersectionResult Project(XYZ point)
        {
            var uv = ToUV(point);
            if (!IsInside(uv)) return null;
            var p = Evaluate(uv);
            return new IntersectionResult(p, 0, point.DistanceTo(p)) { UVPoint = uv };
        }

        public override BoundingBoxUV GetBoundingBox()
        {
            var uvs = _pts.Select(ToUV).ToList();
            return new BoundingBoxUV(uvs.Min(p => p.U), uvs.Min(p => p.V), uvs.Max(p => p.U), uvs.Max(p => p.V));
        }

        /// <summary>Триангуляция отсечением ушей (контур может быть невыпуклым).</summary>
        public override Mesh Triangulate()
        {
            var uv = _pts.Select(ToUV).ToList();
            var idx = Enumerable.Range(0, _pts.Count).ToList();
            var tris = new List<int[]>();
            var guard = 0;
            while (idx.Count > 3 && guard++ < 10000)
            {
                var cut = false;
                for (var i = 0; i < idx.Count; i++)
                {
                    int a = idx[(i + idx.Count - 1) % idx.Count], b = idx[i], c = idx[(i + 1) % idx.Count];
                    if ((uv[b] - uv[a]).CrossProduct(uv[c] - uv[b]) <= 1e-12) continue;
                    var ear = true;
                    foreach (var k in idx)
                    {
                        if (k == a || k == b || k == c) continue;
                        if (InTri(uv[k], uv[a], uv[b], uv[c])) { ear = false; break; }
                    }
                    if (!ear) continue;
                    tris.Add(new[] { a, b, c });
                    idx.RemoveAt(i);
                    cut = true;
                    break;
                }
                if (!cut) break;
            }
            for (var i = 1; i + 1 < idx.Count; i++) tris.Add(new[] { idx[0], idx[i], idx[i + 1] });
            return new Mesh(_pts, tris);
        }

        private static bool InTri(UV p, UV a, UV b, UV c) =>
            (b - a).CrossProduct(p - a) >= 0 && (c - b).CrossProduct(p - b) >= 0 && (a - c).CrossProduct(p - c) >= 0;

        internal override GeometryObject TransformedBy(Transform transform) =>
            new PlanarFace(_pts.Select(transform.OfPoint).ToList(), OwnerId, 0);
    }

    public partial class Edge : GeometryObject
    {
        private readonly XYZ _a, _b;
        private readonly List<Face> _faces = new List<Face>();

        internal Edge(XYZ a, XYZ b, ElementId ownerId, int index)
        {
            _a = a; _b = b; OwnerId = ownerId;
            Reference = new Reference(ownerId, ElementReferenceType.REFERENCE_TYPE_LINEAR, index);
        }

        internal void AddFace(Face f) { if (_faces.Count < 2) _faces.Add(f); }

        public Reference Reference { get; }
        /// <summary>
        /// Stub edges are always straight segments, while Revit edges can also be arcs or other
        /// curves.
        /// </summary>
        public Curve AsCurve() => Line.CreateBound(_a, _b);
        public XYZ Evaluate(double param) => _a + (_b - _a) * param;

        internal override GeometryObject TransformedBy(Transform transform) => new Edge(transform.OfPoint(_a), transform.OfPoint(_b), OwnerId, 0);
    }

    public partial class BoundingBoxUV
    {
        public BoundingBoxUV() { Min = UV.Zero; Max = UV.Zero; }
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new UV(minU, minV); Max = new UV(maxU, maxV); }
        public UV Min { get; set; }
        public UV Max { get; set; }
    }

    public partial class Mesh : GeometryObject
    {
        private readonly List<XYZ> _vertices;
        private readonly List<int[]> _triangles;

        internal Mesh(IEnumerable<XYZ> vertices, IEnumerable<int[]> triangles)
        {
            _vertices = vertices.ToList();
            _triangles = triangles.ToList();
        }

        public IList<XYZ> Vertices => _vertices.ToList();
        public int NumTriangles => _triangles.Count;
        public MeshTriangle get_Triangle(int idx) => new MeshTriangle(this, _triangles[idx]);

        internal XYZ Vertex(int i) => _vertices[i];

        internal override GeometryObject TransformedBy(Transform transform) =>
            new Mesh(_vertices.Select(transform.OfPoint), transform.HasReflection ? _triangles.Select(t => new[] { t[0], t[2], t[1] }) : _triangles) { OwnerId = OwnerId };
    }

    public partial class MeshTriangle
    {
        private readonly Mesh _mesh;
        private readonly int[] _idx;
        internal MeshTriangle(Mesh mesh, int[] idx) { _mesh = mesh; _idx = idx; }
        public XYZ get_Vertex(int idx) => _mesh.Vertex(_idx[idx]);
    }

    public partial class EdgeArray : IEnumerable
    {
        private readonly List<Edge> _items = new List<Edge>();
        public EdgeArray() { }
        public int Size => _items.Count;
        public void Append(Edge item) => _items.Add(item);
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public partial class EdgeArrayArray : IEnumerable
    {
        private readonly List<EdgeArray> _items = new List<EdgeArray>();
        public EdgeArrayArray() { }
        public void Append(EdgeArray item) => _items.Add(item);
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public partial class FaceArray : IEnumerable
    {
        private readonly List<Face> _items = new List<Face>();
        public FaceArray() { }
        public int Size => _items.Count;
        public void Append(Face item) => _items.Add(item);
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    /// <summary>Замкнутый (или нет) контур из кривых.</summary>
    public partial class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> _curves = new List<Curve>();
        public CurveLoop() { }
        public static CurveLoop Create(IList<Curve> curves) { var l = new CurveLoop(); foreach (var c in curves) l.Append(c); return l; }
        /// <summary>
        /// Append accepts any curve here, even one that does not start where the previous one ends,
        /// while Revit throws for a curve that is not contiguous with the loop.
        /// </summary>
        public void Append(Curve curve) => _curves.Add(curve);
        public bool IsOpen() => _curves.Count == 0 || !_curves[_curves.Count - 1].GetEndPoint(1).IsAlmostEqualTo(_curves[0].GetEndPoint(0), 1e-6);
        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Только для хоста и тестов (в Revit такого класса нет): построение тел-многогранников,
    /// которые затем отдаются элементам (Element.SetGeometry, DirectShape.SetShape).
    /// </summary>
    public static class HostGeometry
    {

        /// <summary>Прямоугольный параллелепипед по осям.</summary>
        public static Solid Box(XYZ min, XYZ max) =>
            Prism(new List<XYZ> { min, new XYZ(max.X, min.Y, min.Z), new XYZ(max.X, max.Y, min.Z), new XYZ(min.X, max.Y, min.Z) }, new XYZ(0, 0, max.Z - min.Z));

        /// <summary>Призма: плоский контур, вытянутый на вектор.</summary>
        public static Solid Prism(IList<XYZ> baseLoop, XYZ extrusion)
        {
            var pts = baseLoop.ToList();
            // Нижняя грань смотрит против вытягивания.
            var n = PlanarFace.NewellNormal(pts);
            if (n.DotProduct(extrusion) > 0) pts.Reverse();
            var bottom = pts;
            var top = pts.Select(p => p + extrusion).Reverse().ToList();
            var loops = new List<IList<XYZ>> { bottom, top };
            for (var i = 0; i < pts.Count; i++)
            {
                var a = pts[i]; var b = pts[(i + 1) % pts.Count];
                loops.Add(new List<XYZ> { b, a, a + extrusion, b + extrusion });
            }
            return new Solid(loops);
        }

        public static Mesh Mesh(IList<XYZ> vertices, IList<int> triangleIndices)
        {
            var tris = new List<int[]>();
            for (var i = 0; i + 2 < triangleIndices.Count; i += 3) tris.Add(new[] { triangleIndices[i], triangleIndices[i + 1], triangleIndices[i + 2] });
            return new Mesh(vertices, tris);
        }

        /// <summary>Экземпляр геометрии символа, размещённый преобразованием (например, DirectShape по типу).</summary>
        public static GeometryInstance Instance(IEnumerable<GeometryObject> symbolGeometry, Transform transform) => new GeometryInstance(symbolGeometry, transform);
    }
}
