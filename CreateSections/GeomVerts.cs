/*
 * Flattens an element's visible fine-detail geometry into one list of points. GetWorldVertices
 * sets the geometry options, and Collect walks the geometry tree, recursing into instances. It
 * appends the triangulated vertices of solid faces, mesh vertices, tessellated curve points and
 * polyline coordinates.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace CreateSections
{
    internal static class GeomVerts
    {
        public static List<XYZ> GetWorldVertices(Element e)
        {
            var opt = new Options
            {
                ComputeReferences = false,
                IncludeNonVisibleObjects = false,
                DetailLevel = ViewDetailLevel.Fine
            };

            var results = new List<XYZ>(1024);
            // e must not be null. The accumulated transform starts as identity and is never
            // changed.
            Collect(e.get_Geometry(opt), Transform.Identity, results);
            return results;
        }

        private static void Collect(GeometryElement ge, Transform acc, List<XYZ> dst)
        {
            if (ge == null) return;

            foreach (var go in ge)
            {
                // Geometry types not matched below, such as points, add nothing.
                switch (go)
                {
                    // Solids without faces contribute nothing. Points on shared edges appear once
                    // per face, so the list contains duplicates. That is harmless for extents, but
                    // it is not a set of unique vertices.
                    case Solid s when s.Faces.Size > 0:
                        foreach (Face f in s.Faces)
                        {
                            var mesh = f.Triangulate();
                            if (mesh == null)
                            {
                                continue;
                            }
                            int count = mesh.Vertices.Count;
                            for (int i = 0; i < count; i++)
                                dst.Add(acc.OfPoint(mesh.Vertices[i]));
                        }
                        break;

                    case Mesh m:
                        {
                            int count = m.Vertices.Count;
                            for (int i = 0; i < count; i++)
                                dst.Add(acc.OfPoint(m.Vertices[i]));
                        }
                        break;

                    case GeometryInstance gi:
                        {
                            // GetInstanceGeometry already applies the instance's transform, so acc
                            // is passed on unchanged rather than composed with it.
                            Collect(gi.GetInstanceGeometry(), acc, dst);
                        }
                        break;

                    case Curve c:
                        {
                            var pts = c.Tessellate();
                            for (int i = 0; i < pts.Count; i++)
                                dst.Add(acc.OfPoint(pts[i]));
                        }
                        break;

                    case PolyLine pl:
                        {
                            var pts = pl.GetCoordinates();
                            for (int i = 0; i < pts.Count; i++)
                                dst.Add(acc.OfPoint(pts[i]));
                        }
                        break;
                }
            }
        }
    }
}
