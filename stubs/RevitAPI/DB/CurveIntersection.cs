// Замена Revit API (хост недоступен): пересечение кривых — Curve.Intersect, IntersectionResultArray, SetComparisonResult
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Revit's enum also has LeftEmpty, RightEmpty and BothEmpty below Disjoint; this stub defines
    /// only these five.
    /// </summary>
    public enum SetComparisonResult { Disjoint = 4, Overlap = 8, Subset = 16, Superset = 32, Equal = 64 }

    public partial class IntersectionResultArray : IEnumerable
    {
        private readonly List<IntersectionResult> _items = new List<IntersectionResult>();
        public IntersectionResultArray() { }
        public int Size => _items.Count;
        public IntersectionResult this[int index] => _items[index];
        public void Append(IntersectionResult item) => _items.Add(item);
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public abstract partial class Curve
    {

        /// <summary>
        /// Пересечение прямых/отрезков (кривые другого вида — по их разбиению на отрезки): Overlap с точками пересечения,
        /// Equal/Subset/Superset при совпадающих участках, иначе Disjoint.
        /// </summary>
        public SetComparisonResult Intersect(Curve curve, out IntersectionResultArray resultArray)
        {
            resultArray = null;
            const double tol = 1e-9;
            var a = Segments(this); var b = Segments(curve);
            var results = new IntersectionResultArray();
            foreach (var (p, d, t0, t1) in a)
            {
                foreach (var (q, e, s0, s1) in b)
                {
                    var n = d.CrossProduct(e);
                    var w = q - p;
                    if (n.GetLength() < tol)
                    {
                        // Параллельны: совпадают ли?
                        if (w.CrossProduct(d).GetLength() > 1e-7) continue;
                        double u0 = w.DotProduct(d) + s0 * e.DotProduct(d), u1 = w.DotProduct(d) + s1 * e.DotProduct(d);
                        double lo = Math.Max(t0, Math.Min(u0, u1)), hi = Math.Min(t1, Math.Max(u0, u1));
                        if (hi < lo - 1e-7) continue;
                        var thisInOther = t0 >= Math.Min(u0, u1) - 1e-7 && t1 <= Math.Max(u0, u1) + 1e-7;
                        var otherInThis = Math.Min(u0, u1) >= t0 - 1e-7 && Math.Max(u0, u1) <= t1 + 1e-7;
                        if (hi - lo < 1e-7)
                        {
                            results.Append(new IntersectionResult(p + d * lo, lo, 0));
                            continue;
                        }
                        resultArray = results;
                        return thisInOther && otherInThis ? SetComparisonResult.Equal : thisInOther ? SetComparisonResult.Subset : otherInThis ? SetComparisonResult.Superset : SetComparisonResult.Overlap;
                    }
                    // Ближайшие точки двух прямых; пересечение — если расстояние ~0.
                    var nn = n.DotProduct(n);
                    var t = w.CrossProduct(e).DotProduct(n) / nn;
                    var s = w.CrossProduct(d).DotProduct(n) / nn;
                    if (t < t0 - 1e-9 || t > t1 + 1e-9 || s < s0 - 1e-9 || s > s1 + 1e-9) continue;
                    var x = p + d * t;
                    if (x.DistanceTo(q + e * s) > 1e-7) continue;
                    results.Append(new IntersectionResult(x, t, 0));
                }
            }
            if (results.Size == 0) return SetComparisonResult.Disjoint;
            resultArray = results;
            return SetComparisonResult.Overlap;
        }

        /// <summary>Кривая как отрезки: начало, единичное направление, диапазон параметра по длине.</summary>
        private static List<(XYZ, XYZ, double, double)> Segments(Curve c)
        {
            var r = new List<(XYZ, XYZ, double, double)>();
            if (c is Line l && !l.IsBound)
            {
                // An unbound line is treated as a finite span of ±1e12 along its direction rather
                // than as an infinite line.
                r.Add((l.Origin, l.Direction, -1e12, 1e12));
                return r;
            }
            // Curves other than lines are replaced by their tessellation polyline, so
            // intersections with arcs or splines are approximate here, unlike Revit's exact
            // intersection.
            var pts = c.Tessellate();
            for (var i = 0; i + 1 < pts.Count; i++)
            {
                var d = pts[i + 1] - pts[i];
                var len = d.GetLength();
                if (len < 1e-12) continue;
                r.Add((pts[i], d / len, 0, len));
            }
            return r;
        }
    }
}
