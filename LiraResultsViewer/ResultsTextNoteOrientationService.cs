using Autodesk.Revit.DB;
using System;

namespace LiraResultsViewer
{
    /// <summary>
    /// Evaluates whether a source geometry belongs to a view plane and may therefore
    /// host a TextNote without being silently rejected by Revit.
    /// </summary>
    internal static class ResultsTextNoteOrientationService
    {
        /// <summary>
        /// Maximum angular deviation between the dominant source normal and the view
        /// normal accepted for in-plane annotation placement.
        /// </summary>
        private const double MaximumAngularDeviationRadians = Math.PI / 180.0;

        /// <summary>
        /// Minimum dot product accepted between the source plane normal and the view direction.
        /// </summary>
        private static readonly double MinimumParallelDotProduct = Math.Cos(
            MaximumAngularDeviationRadians);

        /// <summary>
        /// Maximum dot product accepted between a source curve direction and the view direction.
        /// </summary>
        private static readonly double MaximumInPlaneDotProduct = Math.Sin(
            MaximumAngularDeviationRadians);

        /// <summary>
        /// Checks whether a DirectShape source is parallel to the current view plane.
        /// </summary>
        /// <param name="source">Source geometry owner with result values.</param>
        /// <param name="view">Current active view.</param>
        /// <returns>
        /// <c>true</c> when the dominant source planar face is nearly parallel to the
        /// current view normal or when its dominant curve is nearly in plane.
        /// </returns>
        public static bool IsParallelToView(DirectShape source, View view)
        {
            if (source == null || view == null)
                return false;

            // Passing the view makes Revit return the geometry as that view shows it, not the full
            // model geometry.
            Options options = new Options
            {
                ComputeReferences = false,
                IncludeNonVisibleObjects = false,
                View = view
            };
            GeometryElement geometry = source.get_Geometry(options);
            // With a unit view direction, the dot products below are the cosines of the angles.
            XYZ viewDirection = view.ViewDirection.Normalize();

            // Planar faces and mesh triangles take precedence. Curves are consulted only when the
            // geometry has no face or triangle with positive area.
            if (TryGetDominantPlanarNormal(geometry, out XYZ normal))
            {
                // Abs treats opposite normals alike. The 1° limit gives a threshold of cos(1°) ≈
                // 0.99985.
                double value = Math.Abs(normal.Normalize().DotProduct(viewDirection));
                return IsValidAbsoluteDotProduct(value)
                    && value >= MinimumParallelDotProduct;
            }

            if (TryGetDominantCurveDirection(geometry, out XYZ direction))
            {
                // A curve lying in the view plane is perpendicular to the view direction. Here
                // |cos| must be at most sin(1°) ≈ 0.01745.
                double value = Math.Abs(direction.Normalize().DotProduct(viewDirection));
                return IsValidAbsoluteDotProduct(value)
                    && value <= MaximumInPlaneDotProduct;
            }

            // Geometry with no planar area and no bound curve is reported as not parallel.
            return false;
        }

        /// <summary>
        /// Finds the normal of the largest planar source face.
        /// </summary>
        /// <param name="geometry">Source DirectShape geometry.</param>
        /// <param name="normal">Dominant non-zero normal when one exists.</param>
        /// <returns><c>true</c> when a planar face was found.</returns>
        private static bool TryGetDominantPlanarNormal(
            GeometryElement geometry,
            out XYZ normal)
        {
            normal = null;
            if (geometry == null)
                return false;

            // Starting at zero means a zero-area face or triangle can never become dominant.
            double largestArea = 0.0;
            foreach (GeometryObject geometryObject in geometry)
                EvaluatePlanarGeometry(geometryObject, ref largestArea, ref normal);

            return normal != null && normal.GetLength() > 0.0;
        }

        /// <summary>
        /// Recursively evaluates planar solid faces, mesh triangles, and instance geometry.
        /// </summary>
        /// <param name="geometryObject">Geometry object being evaluated.</param>
        /// <param name="largestArea">Largest planar area found so far.</param>
        /// <param name="dominantNormal">Normal associated with the largest planar area.</param>
        private static void EvaluatePlanarGeometry(
            GeometryObject geometryObject,
            ref double largestArea,
            ref XYZ dominantNormal)
        {
            // Solid faces, mesh triangles and nested instances all compete for one running maximum
            // area across the whole tree.
            if (geometryObject is Solid solid)
            {
                foreach (Face face in solid.Faces)
                {
                    // The comparison is strict, so on equal areas the first face found is kept.
                    if (face is not PlanarFace planarFace || face.Area <= largestArea)
                        continue;

                    XYZ normal = planarFace.FaceNormal;
                    if (normal == null || normal.GetLength() <= 0.0)
                        continue;

                    largestArea = face.Area;
                    dominantNormal = normal;
                }
                return;
            }

            if (geometryObject is Mesh mesh)
            {
                for (int index = 0; index < mesh.NumTriangles; index++)
                {
                    MeshTriangle triangle = mesh.get_Triangle(index);
                    XYZ first = triangle.get_Vertex(0);
                    XYZ second = triangle.get_Vertex(1);
                    XYZ third = triangle.get_Vertex(2);
                    // The cross product's length is twice the triangle area. Right-angle legs of 2
                    // and 3 give length 6, so the area is 3. Degenerate triangles give 0 and are
                    // skipped.
                    XYZ normal = second.Subtract(first).CrossProduct(third.Subtract(first));
                    double area = normal.GetLength() * 0.5;
                    if (area <= largestArea)
                        continue;

                    largestArea = area;
                    dominantNormal = normal.Normalize();
                }
                return;
            }

            if (geometryObject is not GeometryInstance instance)
                return;

            // Instance geometry already has the instance transform applied, so its normals are in
            // model coordinates.
            GeometryElement instanceGeometry = instance.GetInstanceGeometry();
            if (instanceGeometry == null)
                return;

            foreach (GeometryObject child in instanceGeometry)
                EvaluatePlanarGeometry(child, ref largestArea, ref dominantNormal);
        }

        /// <summary>
        /// Finds the direction of the longest source curve.
        /// </summary>
        /// <param name="geometry">Source DirectShape geometry.</param>
        /// <param name="direction">Dominant curve direction when one exists.</param>
        /// <returns><c>true</c> when a usable curve was found.</returns>
        private static bool TryGetDominantCurveDirection(
            GeometryElement geometry,
            out XYZ direction)
        {
            direction = null;
            if (geometry == null)
                return false;

            double largestLength = 0.0;
            foreach (GeometryObject geometryObject in geometry)
                EvaluateCurveGeometry(geometryObject, ref largestLength, ref direction);

            return direction != null && direction.GetLength() > 0.0;
        }

        /// <summary>
        /// Recursively evaluates source curves.
        /// </summary>
        /// <param name="geometryObject">Geometry object being evaluated.</param>
        /// <param name="largestLength">Longest source curve length found so far.</param>
        /// <param name="dominantDirection">Direction associated with the longest curve.</param>
        private static void EvaluateCurveGeometry(
            GeometryObject geometryObject,
            ref double largestLength,
            ref XYZ dominantDirection)
        {
            if (geometryObject is Curve curve)
            {
                // Unbound curves have no finite length and are skipped.
                if (!curve.IsBound || curve.Length <= largestLength)
                    return;

                // Normalized parameter 0.5 gives the tangent at the curve's midpoint. For an arc
                // this is only the midpoint direction.
                XYZ curveDirection = curve
                    .ComputeDerivatives(0.5, true)
                    ?.BasisX;
                if (curveDirection == null || curveDirection.GetLength() <= 0.0)
                    return;

                largestLength = curve.Length;
                dominantDirection = curveDirection;
                return;
            }

            if (geometryObject is not GeometryInstance instance)
                return;

            GeometryElement instanceGeometry = instance.GetInstanceGeometry();
            if (instanceGeometry == null)
                return;

            foreach (GeometryObject child in instanceGeometry)
                EvaluateCurveGeometry(child, ref largestLength, ref dominantDirection);
        }

        /// <summary>
        /// Checks that a dot product is finite and within [0, 1], up to rounding of unit vectors.
        /// </summary>
        /// <param name="value">Absolute vector dot product.</param>
        /// <returns><c>true</c> when the value is valid.</returns>
        private static bool IsValidAbsoluteDotProduct(double value)
        {
            // Normalizing a zero vector can yield NaN, which is rejected here. The 1e-9 slack
            // admits rounding just above 1.
            return !double.IsNaN(value)
                && !double.IsInfinity(value)
                && value >= 0.0
                && value <= 1.0 + 1e-9;
        }
    }
}
