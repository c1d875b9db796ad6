/*
 * Turns a list of 3D points into a Revit DirectShape element, either as a thin extruded solid or
 * as a single tessellated face. The extrusion path runs TryGetPlane, then NormalizeProfilePoints,
 * which uses CleanupProfilePoints, HasSelfIntersections and SortPointsAroundCentroid. It then
 * builds a CurveLoop with CreateCurveLoopFromOrderedPoints and extrudes it along the plane normal.
 * The 2D checks project points into an orthonormal (u, v) basis from GetPlaneBasis, with u × v
 * equal to the plane normal. Every failure surfaces as an InvalidOperationException, and the only
 * shared state is the Tol constant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevitDirectShape
{
    public static class GeometryHelpers
    {
        /// <summary>
        /// Absolute threshold in model units, used by TryGetPlane both for point separation and for
        /// the length of a cross product, which scales like an area rather than a distance.
        /// </summary>
        private const double Tol = 1e-8;
        /// <summary>
        /// Coordinates of a point in the plane's (u, v) basis, as produced by ProjectTo2D.
        /// </summary>
        private readonly struct UVPoint
        {
            public UVPoint(double u, double v)
            {
                U = u;
                V = v;
            }

            public double U { get; }
            public double V { get; }
        }

        /// <summary>
        /// The normal is normalized here, so the result is a true distance even if the plane's
        /// normal is not unit length; positive values lie on the normal's side.
        /// </summary>
        private static double SignedDistance(Plane pl, XYZ p)
        {
            return pl.Normal.Normalize().DotProduct(p - pl.Origin);
        }

        /// <summary>
        /// Builds the plane from point 0, the first point farther than Tol from it, and the first
        /// later point not collinear with those two. It then rejects the list if any point lies
        /// more than 1e-4 from that plane. Example: (0,0,0),(0,0,0),(1,0,0),(2,0,0),(0,1,0) picks
        /// i1=2, skips index 3 (zero cross product) and picks i2=4. On failure, msg holds the
        /// reason and plane stays null.
        /// </summary>
        public static bool TryGetPlane(IList<XYZ> pts, out Plane plane, out string msg)
        {
            plane = null;
            msg = "";
            if (pts == null || pts.Count < 3)
            {
                msg = "Точек меньше 3.";
                return false;
            }

            int i0 = 0;
            int i1 = -1;
            int i2 = -1;

            for (int i = 1; i < pts.Count; i++)
            {
                // i0 stays at 0, so leading duplicates of the first point are skipped rather than
                // chosen.
                if ((pts[i] - pts[i0]).GetLength() > Tol) { i1 = i; break; }
            }
            if (i1 < 0)
            {
                msg = "Все точки совпадают.";
                return false;
            }

            for (int i = i1 + 1; i < pts.Count; i++)
            {
                var v1 = pts[i1] - pts[i0];
                var v2 = pts[i] - pts[i0];
                // The cross product length is twice the triangle area, so near-collinear but long
                // spans still pass.
                if (v1.CrossProduct(v2).GetLength() > Tol) { i2 = i; break; }
            }
            if (i2 < 0)
            {
                msg = "Все точки коллинеарны.";
                return false;
            }

            var p0 = pts[i0];
            var p1 = pts[i1];
            var p2 = pts[i2];

            // The normal's direction follows the winding of the three chosen points, and later
            // steps orient the profile against it.
            plane = Plane.CreateByThreePoints(p0, p1, p2);

            foreach (var p in pts)
            {
                var d = Math.Abs(SignedDistance(plane, p));
                // This deviation limit is fixed and separate from Tol.
                if (d > 1e-4) // 0.03 мм если в футах.
                {
                    msg = $"Точка {p} отклонена от плоскости на {d}.";
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Joins each point to the next, wrapping the last to the first, and skips edges at or
        /// below the tolerance. It throws if fewer than three edges remain. On the extrusion path
        /// the points have already been cleaned, so near-coincident neighbours are normally gone by
        /// this stage.
        /// </summary>
        private static CurveLoop CreateCurveLoopFromOrderedPoints(
        IList<XYZ> pts,
        double toleranceFeet)
        {
            CurveLoop loop = new CurveLoop();
            int appendedCurveCount = 0;

            for (int i = 0; i < pts.Count; ++i)
            {
                XYZ currentPoint = pts[i];
                XYZ nextPoint = pts[(i + 1) % pts.Count];

                if (currentPoint.IsAlmostEqualTo(nextPoint))
                    continue;

                if ((nextPoint - currentPoint).GetLength() <= toleranceFeet)
                    continue;

                loop.Append(Line.CreateBound(currentPoint, nextPoint));
                ++appendedCurveCount;
            }

            if (appendedCurveCount < 3)
                throw new InvalidOperationException(
                    "Контур содержит меньше 3 ненулевых сторон.");

            return loop;
        }

        /// <summary>
        /// Returns the cleaned points when they form a simple polygon. Otherwise it retries with an
        /// angular reordering around the centroid, which only untangles outlines that are
        /// star-shaped about that point. A non-null message means failure, and the caller throws on
        /// it.
        /// </summary>
        private static List<XYZ> NormalizeProfilePoints(
            IList<XYZ> source,
            Plane plane,
            double toleranceFeet,
            out string message)
        {
            message = null;

            var cleanedSource = CleanupProfilePoints(source, plane, toleranceFeet);
            if (cleanedSource.Count < 3)
            {
                message = "После удаления дублирующихся/коротких сегментов осталось меньше 3 точек.";
                return cleanedSource;
            }

            // Fewer than four points are never reported as self-intersecting, so a cleaned
            // triangle returns here.
            if (!HasSelfIntersections(cleanedSource, plane, toleranceFeet))
                return cleanedSource;

            var sortedByAngle = SortPointsAroundCentroid(cleanedSource, plane);
            // The new order can create fresh collinear or duplicate runs and a different winding,
            // so cleanup runs again.
            sortedByAngle = CleanupProfilePoints(sortedByAngle, plane, toleranceFeet);

            if (sortedByAngle.Count >= 3 &&
                !HasSelfIntersections(sortedByAngle, plane, toleranceFeet))
            {
                return sortedByAngle;
            }

            message =
                "Контур самопересекается или узлы не образуют один простой полигон.";

            return cleanedSource;
        }

        /// <summary>
        /// Makes four passes. It drops consecutive near-duplicates, drops a closing point equal to
        /// the first, and drops any remaining near-duplicate pair while keeping the earlier point.
        /// It then repeatedly removes degenerate vertices, and finally reverses the list so the
        /// signed area about the plane normal is positive. A null source gives an empty list.
        /// </summary>
        private static List<XYZ> CleanupProfilePoints(
            IList<XYZ> source,
            Plane plane,
            double toleranceFeet)
        {
            var result = new List<XYZ>();

            foreach (var point in source ?? new List<XYZ>())
            {
                if (result.Count == 0 ||
                    (point - result[result.Count - 1]).GetLength() > toleranceFeet)
                {
                    result.Add(point);
                }
            }

            // A closed ring such as A,B,C,A becomes A,B,C here.
            if (result.Count > 1 &&
                (result[0] - result[result.Count - 1]).GetLength() <= toleranceFeet)
            {
                result.RemoveAt(result.Count - 1);
            }

            for (int i = 0; i < result.Count; ++i)
            {
                for (int j = i + 1; j < result.Count; ++j)
                {
                    if ((result[i] - result[j]).GetLength() <= toleranceFeet)
                    {
                        result.RemoveAt(j);
                        // RemoveAt shifts later items down, so j is stepped back to test the item
                        // that moved into slot j.
                        --j;
                    }
                }
            }

            bool changed;
            // Each removal changes the neighbours of adjacent vertices, so the scan restarts after
            // every removal. It stops once fewer than three points remain.
            do
            {
                changed = false;

                if (result.Count < 3)
                    break;

                for (int i = 0; i < result.Count; ++i)
                {
                    XYZ prev = result[(i - 1 + result.Count) % result.Count];
                    XYZ curr = result[i];
                    XYZ next = result[(i + 1) % result.Count];

                    if (IsDegenerateVertex(prev, curr, next, toleranceFeet))
                    {
                        result.RemoveAt(i);
                        changed = true;
                        break;
                    }
                }
            }
            while (changed);

            // Because u × v equals the normal, a positive area means counter-clockwise when viewed
            // from the normal's side.
            if (SignedArea2D(result, plane) < 0.0)
                result.Reverse();

            return result;
        }

        /// <summary>
        /// Flags a vertex whose adjacent edges or chord are within tolerance, covering spikes that
        /// return near prev. It also flags a vertex whose distance from the infinite line prev-next
        /// is within tolerance, computed as |(curr-prev)×(next-prev)|/|next-prev|. Example: prev
        /// (0,0,0), curr (1,1e-7,0), next (2,0,0) gives 2e-7/2 = 1e-7, so the vertex is removed.
        /// </summary>
        private static bool IsDegenerateVertex(
            XYZ prev,
            XYZ curr,
            XYZ next,
            double toleranceFeet)
        {
            XYZ vCurrPrev = curr - prev;
            XYZ vNextCurr = next - curr;
            XYZ vNextPrev = next - prev;

            double lCurrPrev = vCurrPrev.GetLength();
            double lNextCurr = vNextCurr.GetLength();
            double lNextPrev = vNextPrev.GetLength();

            if (lCurrPrev <= toleranceFeet ||
                lNextCurr <= toleranceFeet ||
                lNextPrev <= toleranceFeet)
            {
                return true;
            }

            double distance = vCurrPrev.CrossProduct(vNextPrev).GetLength() / lNextPrev;
            return distance <= toleranceFeet;
        }

        /// <summary>
        /// The centroid is the plain vertex average, not the area centroid. Points are ordered by
        /// Atan2 angle in the plane basis, from near -π upward, which is counter-clockwise about
        /// the normal. OrderBy is stable, so equal angles keep their input order.
        /// </summary>
        private static List<XYZ> SortPointsAroundCentroid(
            IList<XYZ> points,
            Plane plane)
        {
            var (uAxis, vAxis) = GetPlaneBasis(plane);

            XYZ centroid = new XYZ(
                points.Average(p => p.X),
                points.Average(p => p.Y),
                points.Average(p => p.Z));

            return points
                .OrderBy(point =>
                {
                    XYZ delta = point - centroid;
                    return Math.Atan2(
                        delta.DotProduct(vAxis),
                        delta.DotProduct(uAxis));
                })
                .ToList();
        }

        /// <summary>
        /// Edge k runs from point k to point k+1 with wraparound. Each pair of edges that share no
        /// vertex is tested, so adjacent pairs and the first/last pair are skipped. The tolerance
        /// here is applied to Orient2D values, which are area-like.
        /// </summary>
        private static bool HasSelfIntersections(
            IList<XYZ> points,
            Plane plane,
            double toleranceFeet)
        {
            if (points == null || points.Count < 4)
                return false;

            var projected = points
                .Select(point => ProjectTo2D(point, plane))
                .ToList();

            for (int i = 0; i < projected.Count; ++i)
            {
                UVPoint a1 = projected[i];
                UVPoint a2 = projected[(i + 1) % projected.Count];

                for (int j = i + 1; j < projected.Count; ++j)
                {
                    if (Math.Abs(i - j) <= 1)
                        continue;

                    if (i == 0 && j == projected.Count - 1)
                        continue;

                    UVPoint b1 = projected[j];
                    UVPoint b2 = projected[(j + 1) % projected.Count];

                    if (SegmentsIntersect2D(a1, a2, b1, b2, toleranceFeet))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Shoelace formula in plane coordinates. Example: the square (0,0),(1,0),(1,1),(0,1) sums
        /// the terms 0+1+1+0 = 2 and returns 1.
        /// </summary>
        private static double SignedArea2D(IList<XYZ> points, Plane plane)
        {
            if (points == null || points.Count < 3)
                return 0.0;

            var projected = points
                .Select(point => ProjectTo2D(point, plane))
                .ToList();

            double area = 0.0;

            for (int i = 0; i < projected.Count; ++i)
            {
                UVPoint current = projected[i];
                UVPoint next = projected[(i + 1) % projected.Count];
                area += current.U * next.V - next.U * current.V;
            }

            return area * 0.5;
        }

        /// <summary>
        /// Touching counts as intersecting: an endpoint that is collinear within tolerance and
        /// inside the other segment's bounding box returns true. Otherwise the segments must
        /// straddle each other strictly beyond the tolerance.
        /// </summary>
        private static bool SegmentsIntersect2D(
            UVPoint a1,
            UVPoint a2,
            UVPoint b1,
            UVPoint b2,
            double tolerance)
        {
            double orientation1 = Orient2D(a1, a2, b1);
            double orientation2 = Orient2D(a1, a2, b2);
            double orientation3 = Orient2D(b1, b2, a1);
            double orientation4 = Orient2D(b1, b2, a2);

            if (Math.Abs(orientation1) <= tolerance &&
                OnSegment2D(a1, b1, a2, tolerance))
            {
                return true;
            }

            if (Math.Abs(orientation2) <= tolerance &&
                OnSegment2D(a1, b2, a2, tolerance))
            {
                return true;
            }

            if (Math.Abs(orientation3) <= tolerance &&
                OnSegment2D(b1, a1, b2, tolerance))
            {
                return true;
            }

            if (Math.Abs(orientation4) <= tolerance &&
                OnSegment2D(b1, a2, b2, tolerance))
            {
                return true;
            }

            bool straddlesA =
                (orientation1 > tolerance && orientation2 < -tolerance) ||
                (orientation1 < -tolerance && orientation2 > tolerance);

            bool straddlesB =
                (orientation3 > tolerance && orientation4 < -tolerance) ||
                (orientation3 < -tolerance && orientation4 > tolerance);

            return straddlesA && straddlesB;
        }

        /// <summary>
        /// Twice the signed area of triangle abc, positive when c is left of a→b. Example: a(0,0),
        /// b(1,0), c(0,1) gives 1.
        /// </summary>
        private static double Orient2D(UVPoint a, UVPoint b, UVPoint c)
        {
            return (b.U - a.U) * (c.V - a.V) - (b.V - a.V) * (c.U - a.U);
        }

        /// <summary>
        /// Only a bounding-box test, so it means "on the segment" only after the caller has
        /// established collinearity.
        /// </summary>
        private static bool OnSegment2D(
            UVPoint a,
            UVPoint p,
            UVPoint b,
            double tolerance)
        {
            return p.U >= Math.Min(a.U, b.U) - tolerance &&
                   p.U <= Math.Max(a.U, b.U) + tolerance &&
                   p.V >= Math.Min(a.V, b.V) - tolerance &&
                   p.V <= Math.Max(a.V, b.V) + tolerance;
        }

        /// <summary>
        /// Coordinates are relative to the plane origin. The basis is recomputed on each call, and
        /// it is the same for a given plane, so results stay comparable.
        /// </summary>
        private static UVPoint ProjectTo2D(XYZ point, Plane plane)
        {
            var (uAxis, vAxis) = GetPlaneBasis(plane);
            XYZ delta = point - plane.Origin;
            return new UVPoint(
                delta.DotProduct(uAxis),
                delta.DotProduct(vAxis));
        }

        /// <summary>
        /// The reference axis is kept away from parallel to n (|cos| &lt; 0.9) so the cross product
        /// does not collapse. Example: n = Z selects X, giving u = X×Z = -Y and v = Z×(-Y) = X, and
        /// u×v = Z.
        /// </summary>
        private static (XYZ UAxis, XYZ VAxis) GetPlaneBasis(Plane plane)
        {
            XYZ n = plane.Normal.Normalize();
            XYZ reference = Math.Abs(n.DotProduct(XYZ.BasisZ)) < 0.9
                ? XYZ.BasisZ
                : XYZ.BasisX;

            XYZ uAxis = reference.CrossProduct(n).Normalize();
            XYZ vAxis = n.CrossProduct(uAxis).Normalize();

            return (uAxis, vAxis);
        }

        /// <summary>
        /// Creating the element needs an open transaction on doc. Points are in feet, and the solid
        /// is extruded by thicknessFeet from the profile plane along its normal.
        /// </summary>
        public static DirectShape CreateDirectShapeExtrudedFromPolygon(
    Document doc,
    IList<XYZ> polygonPtsFeet,
    BuiltInCategory bic,
    double thicknessFeet = 0.00656168)
        {
            if (!TryGetPlane(polygonPtsFeet, out var plane, out var err))
                throw new InvalidOperationException("Многоугольник не плоский: " + err);

            XYZ normal = plane.Normal.Normalize();
            // Using Revit's short-curve tolerance as the floor makes cleanup remove edges Revit
            // would reject as too short.
            double toleranceFeet = Math.Max(doc.Application.ShortCurveTolerance, 1e-6);

            var normalized = NormalizeProfilePoints(
                polygonPtsFeet,
                plane,
                toleranceFeet,
                out var normalizationMessage);

            if (!string.IsNullOrWhiteSpace(normalizationMessage))
            {
                throw new InvalidOperationException(normalizationMessage);
            }

            CurveLoop loop = CreateCurveLoopFromOrderedPoints(
                normalized,
                toleranceFeet);

            Solid solid;

            try
            {
                solid = GeometryCreationUtilities.CreateExtrusionGeometry(
                    new List<CurveLoop> { loop },
                    normal,
                    thicknessFeet);
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException ex)
            {
                // Revit's argument error is rewrapped, and the original exception is kept as the
                // inner exception.
                throw new InvalidOperationException(
                    "Revit отклонил профиль extrusion. Проверьте порядок узлов и самопересечения контура.",
                    ex);
            }

            DirectShape ds = DirectShape.CreateElement(doc, new ElementId(bic));
            ds.ApplicationId = "RevitDirectShape";
            // A new GUID on each call gives every created element its own application data id.
            ds.ApplicationDataId = Guid.NewGuid().ToString();
            ds.SetShape(new List<GeometryObject> { solid });

            return ds;
        }

        /// <summary>
        /// Uses the raw points without cleanup or self-intersection checks and builds one
        /// tessellated face. With the Salvage fallback, the builder may return geometry other than
        /// a closed solid, since one face encloses no volume.
        /// </summary>
        public static DirectShape CreatePlanarDirectShapeFromPolygon(
            Document doc,
            IList<XYZ> polygonPtsFeet,
            BuiltInCategory bic)
        {
            if (!TryGetPlane(polygonPtsFeet, out var plane, out var err))
                throw new InvalidOperationException("Многоугольник не плоский.");

            XYZ n = plane.Normal.Normalize();

            var tb = new TessellatedShapeBuilder
            {
                Target = TessellatedShapeBuilderTarget.Solid,
                Fallback = TessellatedShapeBuilderFallback.Salvage,
                GraphicsStyleId = ElementId.InvalidElementId
            };

            tb.OpenConnectedFaceSet(true);

            // Весь контур — одна грань (Revit сам разбивает её, в том числе невыпуклую), обход — против часовой вокруг n.
            var outline = polygonPtsFeet.ToList();
            // The sum of p_i × p_{i+1} is twice the polygon's vector area. Example: the unit
            // square (0,0,0),(1,0,0),(1,1,0),(0,1,0) sums to (0,0,2), so with n = +Z the order is
            // kept.
            XYZ doubledArea = XYZ.Zero;
            for (int i = 0; i < outline.Count; ++i)
                doubledArea += outline[i].CrossProduct(outline[(i + 1) % outline.Count]);

            if (doubledArea.DotProduct(n) < 0.0)
                outline.Reverse();

            var tf = new TessellatedFace(outline, ElementId.InvalidElementId);

            if (!tf.IsValidObject)
                throw new InvalidOperationException("Невалидный TessellatedFace.");

            tb.AddFace(tf);

            tb.CloseConnectedFaceSet();
            tb.Build();
            // Whatever the builder produced, including salvaged geometry, becomes the element's
            // shape.
            var geomObjects = tb.GetBuildResult().GetGeometricalObjects();

            DirectShape ds = DirectShape.CreateElement(doc, new ElementId(bic));
            ds.ApplicationId = "RevitDirectShape";
            ds.ApplicationDataId = Guid.NewGuid().ToString();
            ds.SetShape(geomObjects);
            return ds;
        }
    }
}
