/*
 * Collects the straight model edges of walls, columns, beams, floors and foundations shown in a
 * Revit view, and wraps each edge with its element id and kind. Collect checks each kind against
 * allowedKinds. CollectForCategory then fetches the category's elements in the view along with
 * their view geometry. CollectLinesFromGeometryElement walks instances and nested geometry down to
 * solids. Floor solids take a separate path that keeps only horizontal and vertical faces and
 * tests the whole segment against the crop box; other solids skip faces turned toward the viewer
 * and test only each edge's midpoint. Every match is appended to one list that is passed down
 * through all the calls.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace QuaviBex.Geometry
{
  /// <summary>
  /// Lightweight DTO to hold "construction" line info from model geometry.
  /// </summary>
  public class ConstrLineInfo
  {
    /// <summary>Construction line (model edge of an element).</summary>
    public Line Line { get; private set; }

    /// <summary>Source element Id (e.g. wall Id).</summary>
    public ElementId ElementId { get; private set; }

    /// <summary>Kind (wall, column, beam, slab, foundation).</summary>
    public ConstrKind Kind { get; private set; }

    /// <summary>
    /// Rejects a null line or element id; kind is stored as given.
    /// </summary>
    public ConstrLineInfo(Line line, ElementId elementId, ConstrKind kind)
    {
      if (line == null) throw new ArgumentNullException("line");
      if (elementId == null) throw new ArgumentNullException("elementId");
      Line = line;
      ElementId = elementId;
      Kind = kind;
    }
  }

  /// <summary>
  /// Central place for collecting, filtering and additional processing of "construction" lines.
  /// </summary>
  public static class ConstrLines
  {
    /// <summary>
    /// Collect construction lines from model geometry visible in the view.
    /// </summary>
    /// <param name="doc">Document.</param>
    /// <param name="view">View.</param>
    /// <param name="minLengthFeet">Minimal line length in feet; shorter will be skipped.</param>
    /// <param name="allowedKinds">Specifies allowed kinds; Null means all.</param>
    /// <returns>List of ConstrLineInfo. Order is not guaranteed.</returns>
    public static IList<ConstrLineInfo> Collect(
      Document doc,
      View view,
      double minLengthFeet,
      ISet<LineSourceKind> allowedKinds)
    {
      if (doc == null) throw new ArgumentNullException("doc");
      if (view == null) throw new ArgumentNullException("view");

      // This single list is handed to every helper, so results from all categories pile up in the
      // order the categories are visited.
      var acc = new List<ConstrLineInfo>();

      // WALLS
      if (IsAllowed(LineSourceKind.Wall, allowedKinds))
        CollectForCategory(doc, view, BuiltInCategory.OST_Walls, ConstrKind.Wall, minLengthFeet, acc);

      // COLUMNS (Architectural + Structural)
      if (IsAllowed(LineSourceKind.Column, allowedKinds))
        CollectForCategory(doc, view, BuiltInCategory.OST_Columns, ConstrKind.Column, minLengthFeet, acc);

      // Both column categories share the Column gate, so architectural and structural columns both
      // end up as ConstrKind.Column.
      if (IsAllowed(LineSourceKind.Column, allowedKinds))
        CollectForCategory(doc, view, BuiltInCategory.OST_StructuralColumns, ConstrKind.Column, minLengthFeet, acc);

      // BEAMS (structural framing)
      if (IsAllowed(LineSourceKind.Beam, allowedKinds))
        CollectForCategory(doc, view, BuiltInCategory.OST_StructuralFraming, ConstrKind.Beam, minLengthFeet, acc);

      // SLABS
      if (IsAllowed(LineSourceKind.Slab, allowedKinds))
        CollectForCategory(doc, view, BuiltInCategory.OST_Floors, ConstrKind.Slab, minLengthFeet, acc);

      // FOUNDATIONS
      if (IsAllowed(LineSourceKind.Foundation, allowedKinds))
        CollectForCategory(doc, view, BuiltInCategory.OST_StructuralFoundation, ConstrKind.Foundation, minLengthFeet, acc);

      return acc;
    }

    private static void CollectForCategory(
      Document doc,
      View view,
      BuiltInCategory bic,
      ConstrKind kind,
      double minLengthFeet,
      IList<ConstrLineInfo> acc)
    {
      // Passing view.Id limits the collector to elements visible in that view, and
      // WhereElementIsNotElementType drops type elements, which have no placed geometry.
      var col = new FilteredElementCollector(doc, view.Id);
      col.OfCategory(bic).WhereElementIsNotElementType();

      // Setting View makes get_Geometry return the geometry as drawn in that view. References are
      // not needed because only the line shapes are kept.
      var opts = new Options();
      opts.IncludeNonVisibleObjects = false;
      opts.ComputeReferences = false;
      opts.View = view;

      foreach (Element e in col)
      {
        GeometryElement geom = e.get_Geometry(opts);
        if (geom == null) continue;

        CollectLinesFromGeometryElement(geom, e, kind, minLengthFeet, view, acc);
      }
    }

    /// <summary>
    /// Recurses through nested geometry but passes the outer host element down, so edges found
    /// inside family instances are still credited to the collected element.
    /// </summary>
    private static void CollectLinesFromGeometryElement(
      GeometryElement geom,
      Element host,
      ConstrKind kind,
      double minLengthFeet,
      View view,
      IList<ConstrLineInfo> acc)
    {
      if (geom == null) return;

      foreach (GeometryObject go in geom)
      {
        // Instanced geometry (family instance)
        GeometryInstance gi = go as GeometryInstance;
        if (gi != null)
        {
          // GetInstanceGeometry returns the instance's geometry already transformed into model
          // coordinates, which the crop-box tests below rely on.
          GeometryElement instGeom = gi.GetInstanceGeometry();
          if (instGeom != null)
            CollectLinesFromGeometryElement(instGeom, host, kind, minLengthFeet, view, acc);
          continue;
        }

        // A solid with no faces is skipped here, and empty solids are common in Revit geometry.
        Solid solid = go as Solid;
        if (solid != null && solid.Faces != null && solid.Faces.Size > 0)
          CollectLinesFromSolid(solid, host, kind, minLengthFeet, view, acc);

        GeometryElement subGeom = go as GeometryElement;
        if (subGeom != null)
          CollectLinesFromGeometryElement(subGeom, host, kind, minLengthFeet, view, acc);
      }
    }

    private static void CollectLinesFromSolid(
      Solid solid,
      Element host,
      ConstrKind kind,
      double minLengthFeet,
      View view,
      IList<ConstrLineInfo> acc)
    {
      if (solid == null || solid.Faces == null || solid.Faces.Size == 0)
        return;

      // Floors branch off entirely, because the view-facing test below would drop their top faces
      // in plan views.
      if (kind == ConstrKind.Slab)
      {
        CollectSlabTopBottomAndSideEdgesFromSolid(solid, host, kind, minLengthFeet, view, acc);
        return;
      }

      XYZ viewDir = view.ViewDirection.Normalize();
      BoundingBoxXYZ cropBox = view.CropBox;
      bool useCropFilter = view.CropBoxActive && cropBox != null;

      // Pre-compute transform-related values for crop-box filtering
      Transform invCrop = null;
      XYZ bbMin = null;
      XYZ bbMax = null;
      if (useCropFilter)
      {
        // The inverse transform is computed once per solid and reused for every edge midpoint.
        invCrop = cropBox.Transform.Inverse;
        bbMin = cropBox.Min;
        bbMax = cropBox.Max;
      }

      foreach (Face f in solid.Faces)
      {
        PlanarFace planar = f as PlanarFace;
        if (planar == null)
          continue;

        XYZ n = planar.FaceNormal.Normalize();
        // Example: in a plan view the view direction is +Z, so a wall's top face (normal +Z, dot
        // 1) is skipped while its bottom face (dot -1) and vertical sides (dot 0) are kept.
        double dot = n.DotProduct(viewDir);

        // Skip faces facing the viewer – typically the front face of the wall/column/beam.
        if (dot > 0.95)
          continue;

        // An edge shared by two kept faces appears in both faces' loops, so the same line can be
        // added twice.
        foreach (EdgeArray eLoop in planar.EdgeLoops)
        {
          foreach (Edge e in eLoop)
          {
            if (e == null)
              continue;

            // Arcs, splines and other curved edges fail this cast and are ignored.
            Line line = e.AsCurve() as Line;
            if (line == null)
              continue;

            // A minLengthFeet of zero or less turns the length filter off.
            if (minLengthFeet > 0.0 && line.Length < minLengthFeet)
              continue;

            // Crop-box filter: only keep lines whose midpoint falls inside the view's crop box.
            if (useCropFilter)
            {
              // Only the midpoint is tested, so an edge that crosses the crop boundary is kept or
              // dropped depending on where its middle falls.
              XYZ mid = (line.GetEndPoint(0) + line.GetEndPoint(1)) * 0.5;
              if (!PointInsideCropBox(invCrop, bbMin, bbMax, mid))
                continue;
            }

            acc.Add(new ConstrLineInfo(line, host.Id, kind));
          }
        }
      }
    }

    /// <summary>
    /// The point is moved into the crop box's own frame, where the box is axis-aligned. The eps
    /// tolerance counts points lying on a face of the box as inside.
    /// </summary>
    private static bool PointInsideCropBox(
      Transform invCrop,
      XYZ bbMin,
      XYZ bbMax,
      XYZ pWorld)
    {
      const double eps = 1e-6;

      // Work in crop-box local coordinates for a robust axis-aligned test
      XYZ q = invCrop.OfPoint(pWorld);

      if (q.X < bbMin.X - eps || q.X > bbMax.X + eps) return false;
      if (q.Y < bbMin.Y - eps || q.Y > bbMax.Y + eps) return false;
      if (q.Z < bbMin.Z - eps || q.Z > bbMax.Z + eps) return false;

      return true;
    }

    private static void CollectSlabTopBottomAndSideEdgesFromSolid(
      Solid solid,
      Element host,
      ConstrKind kind,
      double minLengthFeet,
      View view,
      IList<ConstrLineInfo> acc)
    {
      if (solid == null || solid.Faces == null || solid.Faces.Size == 0)
        return;

      // world 'up' instead of view.ViewDirection
      XYZ up = XYZ.BasisZ;

      BoundingBoxXYZ cropBox = view.CropBox;
      bool useCropFilter = view.CropBoxActive && cropBox != null;

      foreach (Face f in solid.Faces)
      {
        PlanarFace planar = f as PlanarFace;
        if (planar == null)
          continue;

        XYZ n = planar.FaceNormal.Normalize();
        // The absolute value treats top and bottom faces alike. Example: a face tilted 5 degrees
        // from horizontal gives |cos 5°| ≈ 0.9962, which is below 0.999 and above 0.01, so the
        // face counts as sloped and is skipped.
        double dotUp = Math.Abs(n.DotProduct(up));

        // dot >= 0.999 -> normal almost parallel to up/down -> top or bottom face
        // dot <= 0.01  -> normal almost perpendicular to up -> side face
        bool isTopOrBottom = dotUp >= 0.999;
        bool isSide = dotUp <= 0.01;

        // Skip sloped faces
        if (!isTopOrBottom && !isSide)
          continue;

        foreach (EdgeArray eLoop in planar.EdgeLoops)
        {
          foreach (Edge e in eLoop)
          {
            if (e == null)
              continue;

            Line line = e.AsCurve() as Line;
            if (line == null)
              continue;

            if (minLengthFeet > 0.0 && line.Length < minLengthFeet)
              continue;

            XYZ p0 = line.GetEndPoint(0);
            XYZ p1 = line.GetEndPoint(1);

            // Unlike the midpoint test, this keeps an edge if any part of it lies inside the crop
            // box.
            if (useCropFilter && !SegmentIntersectsCropBox(cropBox, p0, p1))
              continue;

            acc.Add(new ConstrLineInfo(line, host.Id, kind));
          }
        }
      }
    }

    /// <summary>
    /// Clips the segment p0 + t·(p1 − p0), for t in [0, 1], against each axis of the crop box in
    /// the box's local frame. The segment meets the box only if the narrowed t interval stays
    /// non-empty.
    /// </summary>
    private static bool SegmentIntersectsCropBox(
      BoundingBoxXYZ crop,
      XYZ p0World,
      XYZ p1World)
    {
      if (crop == null) return false;

      // The inverse is recomputed on every call, which happens once per candidate floor edge.
      Transform invCrop = crop.Transform.Inverse;
      XYZ p0 = invCrop.OfPoint(p0World);
      XYZ p1 = invCrop.OfPoint(p1World);

      XYZ min = crop.Min;
      XYZ max = crop.Max;

      // Slab-based segment clipping in 3D
      double tMin = 0.0;
      double tMax = 1.0;
      XYZ d = p1 - p0;

      for (int i = 0; i < 3; i++)
      {
        double start;
        double delta;
        double boxMin;
        double boxMax;

        if (i == 0)
        {
          start = p0.X; delta = d.X; boxMin = min.X; boxMax = max.X;
        }
        else if (i == 1)
        {
          start = p0.Y; delta = d.Y; boxMin = min.Y; boxMax = max.Y;
        }
        else
        {
          start = p0.Z; delta = d.Z; boxMin = min.Z; boxMax = max.Z;
        }

        const double eps = 1e-9;
        // The segment runs parallel to this axis's slab, so it can only meet the box if its fixed
        // coordinate already lies between the bounds.
        if (Math.Abs(delta) < eps)
        {
          // parallel – must already be inside [boxMin, boxMax]
          if (start < boxMin - eps || start > boxMax + eps)
            return false;
        }
        else
        {
          // Example: box X range [0, 10], start −5, delta 10 gives t1 = 0.5 and t2 = 1.5, so the
          // interval narrows to [0.5, 1].
          double t1 = (boxMin - start) / delta;
          double t2 = (boxMax - start) / delta;

          // A negative delta gives t1 > t2, so they are swapped to keep t1 as the entry parameter.
          if (t1 > t2)
          {
            double tmp = t1;
            t1 = t2;
            t2 = tmp;
          }

          if (t1 > tMin) tMin = t1;
          if (t2 < tMax) tMax = t2;

          // An empty interval means no single t lies inside all the axis ranges checked so far.
          if (tMin > tMax)
            return false;
        }
      }

      return tMax >= 0.0 && tMin <= 1.0;
    }

    /// <summary>
    /// A null set allows every kind; an empty set allows none.
    /// </summary>
    private static bool IsAllowed(LineSourceKind kind, ISet<LineSourceKind> allowedKinds)
    {
      return allowedKinds == null || allowedKinds.Contains(kind);
    }
  }
}
