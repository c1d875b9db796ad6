// Замена Revit API (хост недоступен): BooleanOperationsUtils — пересечение тел-многогранников отсечением плоскостями граней
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Revit's enum also has a Difference value (1); this stub defines only Union and Intersect.
    /// </summary>
    public enum BooleanOperationsType { Union = 0, Intersect = 2 }

    public static partial class BooleanOperationsUtils
    {
        private const double Eps = 1e-9;

        /// <summary>
        /// Пересечение: тело solid0, отсечённое полупространствами граней solid1 (точно для выпуклого solid1).
        /// Нет общего объёма — тело нулевого объёма.
        /// </summary>
        public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType booleanType)
        {
            if (solid0 == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(solid0));
            if (solid1 == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(solid1));
            // Revit also computes Union and Difference, but this stub throws for every type except
            // Intersect.
            if (booleanType != BooleanOperationsType.Intersect)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Заменой Revit поддерживается только Intersect.");

            var loops = solid0.Loops.Select(l => (IList<XYZ>)l.ToList()).ToList();
            foreach (Face face in solid1.Faces)
            {
                if (loops.Count == 0) break;
                // Unlike Revit's exact boolean, only the planar faces of solid1 clip here and
                // curved faces are skipped, so the result is exact only for a convex solid1
                // bounded by planes.
                if (face is PlanarFace pf) loops = Clip(loops, pf.FaceNormal, pf.Origin);
            }
            return new Solid(loops);
        }

        /// <summary>Оставляет часть по обратную сторону от нормали плоскости и закрывает срез гранью.</summary>
        private static List<IList<XYZ>> Clip(List<IList<XYZ>> loops, XYZ normal, XYZ origin)
        {
            var result = new List<IList<XYZ>>();
            var cut = new List<XYZ>();
            var anyOutside = false;
            foreach (var loop in loops)
            {
                var kept = new List<XYZ>();
                for (var i = 0; i < loop.Count; i++)
                {
                    var a = loop[i]; var b = loop[(i + 1) % loop.Count];
                    var da = (a - origin).DotProduct(normal); var db = (b - origin).DotProduct(normal);
                    if (da <= Eps) kept.Add(a);
                    else anyOutside = true;
                    if (Math.Abs(da) <= Eps) cut.Add(a);
                    if ((da < -Eps && db > Eps) || (da > Eps && db < -Eps))
                    {
                        var p = a + (b - a) * (da / (da - db));
                        kept.Add(p);
                        cut.Add(p);
                    }
                }
                if (kept.Count >= 3) result.Add(kept);
            }
            if (!anyOutside) return loops;

            var cap = new List<XYZ>();
            foreach (var p in cut)
                if (!cap.Any(q => q.DistanceTo(p) < 1e-7)) cap.Add(p);
            if (cap.Count >= 3)
            {
                // Обход против часовой стрелки, если смотреть по нормали (наружу отсечённого тела).
                var c = cap.Aggregate(XYZ.Zero, (s, p) => s + p) / cap.Count;
                var u = (cap[0] - c).Normalize();
                var v = normal.CrossProduct(u);
                result.Add(cap.OrderBy(p => Math.Atan2((p - c).DotProduct(v), (p - c).DotProduct(u))).ToList());
            }
            return result;
        }
    }
}
