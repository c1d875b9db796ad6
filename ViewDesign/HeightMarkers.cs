/*
 * Places spot elevations on the top and bottom horizontal faces of each floor visible in a non-3D
 * view and returns how many were created. For each floor, GetTopBottomFaces picks the faces from
 * view-specific geometry. TryGetPointOnFaceInView then finds a point where the view plane cuts the
 * face, preferring the end furthest to the view's right that lies inside the active crop box.
 * TryPlaceMarkerOnFace creates the elevation there with a leader pointing right. The helpers share
 * a line parameterisation pointOnLine + direction·t, with denom = |direction|², and report
 * failures through the optional log instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using QuaviBex.RevitCommon;

namespace QuaviBex.Dimensions
{
    /// <summary>
    /// Высотные отметки на перекрытиях для разреза/фасада/плана.
    /// </summary>
    internal static class HeightMarkers
    {
        /// <summary>
        /// Returns the number of markers created, at most two per floor, or 0 with a log message
        /// when the document or view is null, the view is 3D, or no floors are visible. It opens no
        /// transaction, so the caller must have one running for the creation calls.
        /// </summary>
        public static int PlaceHeightMarkers(Document doc, View view, SpotDimensionType spotType, Action<string> log)
        {
            if (doc == null || view == null)
            {
                log?.Invoke("Высотные отметки: документ или вид не определены.");
                return 0;
            }

            if (view.ViewType == ViewType.ThreeD)
            {
                log?.Invoke("Высотные отметки: выберите разрез/фасад/план.");
                return 0;
            }

            // Collecting with the view's id limits the set to floor instances visible in that
            // view.
            List<Element> floors = new FilteredElementCollector(doc, view.Id)
                .OfCategory(BuiltInCategory.OST_Floors)
                .WhereElementIsNotElementType()
                .ToList();

            if (floors.Count == 0)
            {
                log?.Invoke("Высотные отметки: на виде нет перекрытий.");
                return 0;
            }

            int created = 0;
            foreach (Element floor in floors)
            {
                (PlanarFace topFace, PlanarFace bottomFace) = GetTopBottomFaces(floor, view);
                // Top and bottom are tried independently, so a floor whose top face fails can
                // still get its bottom marker.
                if (topFace != null && TryPlaceMarkerOnFace(doc, view, topFace, spotType, log))
                    created++;

                if (bottomFace != null && TryPlaceMarkerOnFace(doc, view, bottomFace, spotType, log))
                    created++;
            }

            return created;
        }

        /// <summary>
        /// Returns the highest upward-facing and the lowest downward-facing horizontal planar face
        /// found in the floor's geometry; either may be null. Faces are gathered from instance
        /// geometry, from the faces of solids, and from free planar faces.
        /// </summary>
        private static (PlanarFace top, PlanarFace bottom) GetTopBottomFaces(Element floor, View view)
        {
            // ComputeReferences is needed because otherwise face.Reference is null and
            // TryPlaceMarkerOnFace rejects the face.
            Options opt = new Options
            {
                View = view,
                IncludeNonVisibleObjects = false,
                ComputeReferences = true
            };

            GeometryElement geometry = floor.get_Geometry(opt);
            if (geometry == null)
                return (null, null);

            var faces = new List<PlanarFace>();

            foreach (GeometryObject obj in geometry)
            {
                if (obj is GeometryInstance gi)
                {
                    GeometryElement inst = gi.GetInstanceGeometry();
                    if (inst == null)
                        continue;
                    foreach (GeometryObject o in inst)
                    {
                        if (o is PlanarFace pf)
                            faces.Add(pf);
                    }
                }
                else if (obj is Solid solid && solid.Faces != null)
                {
                    foreach (Face face in solid.Faces)
                    {
                        if (face is PlanarFace pf)
                            faces.Add(pf);
                    }
                }
                else if (obj is PlanarFace pf)
                {
                    faces.Add(pf);
                }
            }

            XYZ globalUp = XYZ.BasisZ;
            // A face counts as horizontal when its normal is within about 2.6° of vertical (|cos|
            // ≥ 0.999). The sign of the dot product with +Z separates top from bottom, and because
            // LINQ ordering is stable, ties on Origin.Z keep the first face found.
            PlanarFace topFace = faces
                .Where(f => IsHorizontalFace(f, globalUp, 0.999) && f.FaceNormal.DotProduct(globalUp) > 0)
                .OrderByDescending(f => f.Origin.Z)
                .FirstOrDefault();

            PlanarFace bottomFace = faces
                .Where(f => IsHorizontalFace(f, globalUp, 0.999) && f.FaceNormal.DotProduct(globalUp) < 0)
                .OrderBy(f => f.Origin.Z)
                .FirstOrDefault();

            return (topFace, bottomFace);
        }

        /// <summary>
        /// The normal is normalised before the dot product, so tol is compared with a true cosine;
        /// a null face is never horizontal.
        /// </summary>
        private static bool IsHorizontalFace(PlanarFace face, XYZ globalUp, double tol)
        {
            if (face == null)
                return false;
            XYZ n = face.FaceNormal.Normalize();
            return Math.Abs(n.DotProduct(globalUp)) >= tol;
        }

        /// <summary>
        /// Creates one spot elevation on the face and, when a type is given, switches it to that
        /// type. It returns false when the face has no reference, no usable point is found, or
        /// creation throws. A failed type change is only logged and still counts as success.
        /// </summary>
        private static bool TryPlaceMarkerOnFace(Document doc, View view, PlanarFace face, SpotDimensionType spotType, Action<string> log)
        {
            if (face?.Reference == null)
            {
                log?.Invoke("Высотные отметки: у грани нет Reference.");
                return false;
            }

            if (!TryGetPointOnFaceInView(face, view, out var markerPoint))
            {
                log?.Invoke("Высотные отметки: не удалось определить точку на грани в плоскости вида.");
                return false;
            }

            XYZ rn = view.RightDirection.Normalize();
            // 300 mm converts to about 0.984 ft. The bend sits 150 mm and the end 300 mm from the
            // face point, measured along the view's right direction.
            double markerLen = UnitUtils.ConvertToInternalUnits(300.0, UnitTypeId.Millimeters);
            XYZ spot = markerPoint + rn.Multiply(markerLen * 0.5);
            XYZ origin = markerPoint + rn.Multiply(markerLen);

            SpotDimension spotDim;
            try
            {
                // The face point is passed both as the leader origin and as the reference point,
                // so the elevation is measured where the leader starts.
                spotDim = doc.Create.NewSpotElevation(view, face.Reference, markerPoint, spot, origin, markerPoint, true);
            }
            catch (Exception ex)
            {
                log?.Invoke($"Высотные отметки: ошибка создания отметки ({ex.Message}).");
                return false;
            }

            // The type is changed only when it differs from the one assigned by the creation call.
            if (spotType != null && spotDim != null && spotDim.GetTypeId() != spotType.Id)
            {
                try
                {
                    spotDim.ChangeTypeId(spotType.Id);
                }
                catch (Exception ex)
                {
                    log?.Invoke($"Высотные отметки: не удалось применить тип {spotType.Name}: {ex.Message}");
                }
            }

            // Id -1 in the log means the creation call returned null without throwing.
            log?.Invoke($"Высотные отметки: создана отметка Id {(spotDim is null ? -1 : spotDim.Id.ValueToLong())}.");
            return spotDim != null;
        }

        /// <summary>
        /// Finds a point on the face that also lies in the view plane, which passes through
        /// view.Origin with ViewDirection as its normal. It picks a point on the two planes'
        /// intersection line via TryGetRightmostOnFace, or the face centre projected onto that line
        /// when that fails. It then snaps the point onto the face and checks it against the face
        /// boundary and the crop box. On false, point stays XYZ.Zero.
        /// </summary>
        private static bool TryGetPointOnFaceInView(PlanarFace face, View view, out XYZ point)
        {
            point = XYZ.Zero;
            Plane viewPlane = Plane.CreateByNormalAndOrigin(view.ViewDirection.Normalize(), view.Origin);

            XYZ faceNormal = face.FaceNormal.Normalize();
            XYZ viewNormal = viewPlane.Normal;
            // direction runs along the intersection line. denom = |direction|² is near zero when
            // the normals are parallel, as for a floor face seen in a plan.
            XYZ direction = faceNormal.CrossProduct(viewNormal);
            double denom = direction.DotProduct(direction);
            if (denom < 1e-12)
            {
                // Грань параллельна плоскости вида (план): точка — центр грани.
                BoundingBoxUV faceBox = face.GetBoundingBox();
                point = face.Evaluate(new UV(0.5 * (faceBox.Min.U + faceBox.Max.U), 0.5 * (faceBox.Min.V + faceBox.Max.V)));
                return IsPointInsideCropBox(view, point);
            }

            // Each plane is n·x = c. The two-plane formula (c1 (n2 × d) + c2 (d × n1)) / |d|²,
            // with n1 the face normal, n2 the view normal and d = n1 × n2, gives a point that
            // satisfies both.
            double cFace = faceNormal.DotProduct(face.Origin);
            double cView = viewNormal.DotProduct(viewPlane.Origin);
            XYZ intersectionPoint = viewNormal.CrossProduct(direction).Multiply(cFace);
            XYZ intersectionEnd = direction.CrossProduct(faceNormal).Multiply(cView);
            XYZ pointOnLine = (intersectionPoint + intersectionEnd).Multiply(1.0 / denom);

            XYZ rightmost;
            if (!TryGetRightmostOnFace(view, face, pointOnLine, direction, denom, out rightmost))
            {
                BoundingBoxUV bb = face.GetBoundingBox();
                UV uvCenter = new UV(0.5 * (bb.Min.U + bb.Max.U), 0.5 * (bb.Min.V + bb.Max.V));
                XYZ centerPoint = face.Evaluate(uvCenter);
                // The fallback projects the face centre orthogonally onto the intersection line,
                // using the same t = d·(p − p0)/|d|² parameterisation.
                double tValue = direction.DotProduct(centerPoint - pointOnLine) / denom;
                rightmost = pointOnLine + direction.Multiply(tValue);
            }

            // Projecting onto the face and testing IsInside rejects points that fall in a hole or
            // outside the face's outer edges.
            IntersectionResult proj = face.Project(rightmost);
            if (proj == null || !face.IsInside(proj.UVPoint))
                return false;

            if (!IsPointInsideCropBox(view, proj.XYZPoint))
                return false;

            point = proj.XYZPoint;
            return true;
        }

        /// <summary>
        /// Tests the point in the crop box's own coordinates with a 1e-6 ft margin on every side.
        /// Without an active crop box, or with a null one, every point passes.
        /// </summary>
        private static bool IsPointInsideCropBox(View view, XYZ point)
        {
            if (!view.CropBoxActive)
                return true;

            BoundingBoxXYZ cropBox = view.CropBox;
            if (cropBox == null)
                return true;

            XYZ p = cropBox.Transform.Inverse.OfPoint(point);
            XYZ min = cropBox.Min;
            XYZ max = cropBox.Max;
            const double eps = 1e-6;
            return p.X >= min.X - eps && p.X <= max.X + eps
                   && p.Y >= min.Y - eps && p.Y <= max.Y + eps
                   && p.Z >= min.Z - eps && p.Z <= max.Z + eps;
        }

        /// <summary>
        /// Overlaps the parameter span where the line crosses the face edges with the span where it
        /// lies inside the crop box. It returns the end of that overlap lying furthest along the
        /// view's right direction, or the other end if the first is outside the crop box. It
        /// returns false when the face span cannot be found or the spans do not overlap.
        /// </summary>
        private static bool TryGetRightmostOnFace(View view, PlanarFace face, XYZ pointOnLine, XYZ direction, double denom, out XYZ candidate)
        {
            candidate = null;
            if (!TryGetFaceLineSpan(face, pointOnLine, direction, denom, out double tFaceMin, out double tFaceMax))
                return false;

            double tMin = double.NegativeInfinity;
            double tMax = double.PositiveInfinity;
            // If the crop range cannot be computed, the limits stay infinite, so only the face
            // span applies.
            if (view.CropBoxActive && view.CropBox != null
                && TryGetCropRange(view, pointOnLine, direction, out double cropMin, out double cropMax))
            {
                tMin = cropMin;
                tMax = cropMax;
            }

            double interMin = Math.Max(tFaceMin, tMin);
            double interMax = Math.Min(tFaceMax, tMax);
            if (interMin > interMax)
                return false;

            XYZ ptMin = pointOnLine + direction.Multiply(interMin);
            XYZ ptMax = pointOnLine + direction.Multiply(interMax);
            XYZ rightDir = view.RightDirection.Normalize();
            double projMin = ptMin.DotProduct(rightDir);
            double projMax = ptMax.DotProduct(rightDir);

            // For a floor in a section the line runs across the screen, so this picks the
            // right-hand end, from which the leader then extends further right.
            XYZ cand1 = projMax >= projMin ? ptMax : ptMin;
            if (IsPointInsideCropBox(view, cand1))
            {
                candidate = cand1;
                return true;
            }

            XYZ cand2 = projMax >= projMin ? ptMin : ptMax;
            if (IsPointInsideCropBox(view, cand2))
            {
                candidate = cand2;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Collects the parameters t where the line crosses any edge of the face. tMin and tMax are
        /// the outermost crossings, so holes between them are ignored here and rejected later by
        /// IsInside. Fewer than two distinct crossings, such as a line touching a single vertex,
        /// gives false.
        /// </summary>
        private static bool TryGetFaceLineSpan(PlanarFace face, XYZ pointOnLine, XYZ direction, double denom, out double tMin, out double tMax)
        {
            tMin = double.PositiveInfinity;
            tMax = double.NegativeInfinity;
            if (face == null)
                return false;

            Line line = Line.CreateUnbound(pointOnLine, direction);
            List<double> tValues = new List<double>();
            foreach (EdgeArray loop in face.EdgeLoops)
            {
                foreach (Edge edge in loop)
                {
                    Curve c = edge.AsCurve();
                    if (c == null)
                        continue;
                    AddIntersectionParameters(c, line, pointOnLine, direction, denom, tValues);
                }
            }

            if (tValues.Count < 2)
                return false;

            tValues.Sort();
            tMin = tValues.First();
            tMax = tValues.Last();
            return true;
        }

        /// <summary>
        /// Only an Overlap result carries intersection points; any other outcome adds nothing.
        /// </summary>
        private static void AddIntersectionParameters(Curve curve, Line line, XYZ pointOnLine, XYZ direction, double denom, IList<double> tValues)
        {
            if (curve.Intersect(line, out IntersectionResultArray results) != SetComparisonResult.Overlap || results == null)
                return;

            for (int i = 0; i < results.Size; i++)
                AddIntersectionParameter(results[i].XYZPoint, pointOnLine, direction, denom, tValues);
        }

        private static void AddIntersectionParameter(XYZ point, XYZ pointOnLine, XYZ direction, double denom, IList<double> tValues)
        {
            if (point == null)
                return;
            // Dividing the projection by |direction|² makes pointOnLine + direction·t reproduce
            // the point. Values within 1e-9 of an existing one count as the same crossing, as
            // where two edges meet at a vertex.
            double t = direction.DotProduct(point - pointOnLine) / denom;
            if (tValues.All(existing => Math.Abs(existing - t) > 1e-9))
                tValues.Add(t);
        }

        /// <summary>
        /// Clips the line against the crop box by moving the point and direction into the box's
        /// local frame and applying ClipParam on X, Y and Z in turn. The &amp;&amp; stops at the
        /// first axis that leaves the range empty.
        /// </summary>
        private static bool TryGetCropRange(View view, XYZ pointOnLine, XYZ direction, out double tMin, out double tMax)
        {
            tMin = double.NegativeInfinity;
            tMax = double.PositiveInfinity;
            BoundingBoxXYZ cropBox = view.CropBox;
            if (cropBox == null)
                return false;

            Transform cropTrans = cropBox.Transform.Inverse;
            XYZ localP = cropTrans.OfPoint(pointOnLine);
            XYZ localD = cropTrans.OfVector(direction);
            XYZ min = cropBox.Min;
            XYZ max = cropBox.Max;

            return ClipParam(min.X, max.X, localP.X, localD.X, ref tMin, ref tMax)
                   && ClipParam(min.Y, max.Y, localP.Y, localD.Y, ref tMin, ref tMax)
                   && ClipParam(min.Z, max.Z, localP.Z, localD.Z, ref tMin, ref tMax)
                   && tMin <= tMax;
        }

        /// <summary>
        /// Applies one slab of slab clipping: it narrows [tMin, tMax] to the t where p + d·t lies
        /// in [min, max]. For example, min 0, max 10, p 2 and d −2 give t1 = 1 and t2 = −4, swapped
        /// to [−4, 1]. When the direction component is near zero, the range is left unchanged and
        /// the check is only whether p already lies in the slab.
        /// </summary>
        private static bool ClipParam(double min, double max, double p, double d, ref double tMin, ref double tMax)
        {
            if (Math.Abs(d) < 1e-12)
                return p >= min - 1e-12 && p <= max + 1e-12;

            double t1 = (min - p) / d;
            double t2 = (max - p) / d;
            if (t1 > t2)
            {
                double tmp = t2;
                t2 = t1;
                t1 = tmp;
            }

            tMin = Math.Max(tMin, t1);
            tMax = Math.Min(tMax, t2);
            return tMin <= tMax + 1e-12;
        }
    }
}
