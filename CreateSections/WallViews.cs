/*
 * Creates up to three section views for a wall: one along it, one across it and one horizontal.
 * Each view's box is fitted around the wall's world vertices in a local frame. That frame is
 * centred at the midpoint of the wall's location curve, at the wall's mid-height. CreateWallSet
 * reads the vertices once and shares them with all three builders. Through CreateSectionsCommand
 * it resolves each view's section type and name, then applies the view template and counts the
 * views that succeed. Each view's TemplateWithOffsets supplies millimetre offsets that are
 * converted to feet before fitting. Since views are created in the document, calls need an open
 * Revit transaction.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using QuaviBex.RevitCommon;

namespace CreateSections
{
    public static class WallViews
    {
        /// <summary>
        /// Feet per millimetre, because Revit's internal length unit is the foot.
        /// </summary>
        private const double Mm = 1.0 / 304.8;

        public static int CreateWallSet(
            Document doc,
            ElementId sectionTypeId,
            Wall wall,
            TripleTemplates tpl,
            string tag)
        {
            // An invalid section type, a null document or a null wall creates nothing and returns
            // 0.
            if (doc is null || wall is null || sectionTypeId == ElementId.InvalidElementId)
                return 0;

            int created = 0;

            var verts = GeomVerts.GetWorldVertices(wall);

            // A null template set, or a null entry in it, counts as enabled. The fallback name
            // combines the wall id, the tag and a direction suffix.
            View viewAlong = (tpl?.Along?.Enabled ?? true)
                ? CreateWallAlong(
                    doc,
                    CreateSectionsCommand.ResolveSectionTypeId(doc, tpl?.Along, sectionTypeId),
                    wall,
                    CreateSectionsCommand.BuildViewName(wall, tpl?.Along, $"W{wall.Id.ValueToLong()}_{tag}_Вдоль"),
                    tpl?.Along,
                    verts)
                : null;
            if (viewAlong is not null)
            {
                Utilits.TryApplyTemplate(
                    viewAlong,
                    tpl?.Along?.TemplateId ?? ElementId.InvalidElementId);
                created++;
            }

            // The cross view passes default, which is 0 mm, for the extra depth past the wall end.
            View viewAcross = (tpl?.Across?.Enabled ?? true)
                ? CreateWallAcross(
                    doc,
                    CreateSectionsCommand.ResolveSectionTypeId(doc, tpl?.Across, sectionTypeId),
                    wall,
                    CreateSectionsCommand.BuildViewName(wall, tpl?.Across, $"W{wall.Id.ValueToLong()}_{tag}_Поперек"),
                    tpl?.Across,
                    default,
                    verts)
                : null;
            if (viewAcross is not null)
            {
                Utilits.TryApplyTemplate(
                    viewAcross,
                    tpl?.Across?.TemplateId ?? ElementId.InvalidElementId);
                created++;
            }

            // The horizontal view uses a total vertical depth of 50 mm.
            View viewPlan = (tpl?.Plan?.Enabled ?? true)
                ? CreateWallPlan(
                    doc,
                    CreateSectionsCommand.ResolveSectionTypeId(doc, tpl?.Plan, sectionTypeId),
                    wall,
                    CreateSectionsCommand.BuildViewName(wall, tpl?.Plan, $"W{wall.Id.ValueToLong()}_{tag}_Горизонт"),
                    tpl?.Plan,
                    50.0,
                    verts)
                : null;
            if (viewPlan is not null)
            {
                Utilits.TryApplyTemplate(
                    viewPlan,
                    tpl?.Plan?.TemplateId ?? ElementId.InvalidElementId);
                created++;
            }

            return created;
        }

        public static View CreateWallAlong(
            Document doc,
            ElementId sectionTypeId,
            Wall wall,
            string name,
            TemplateWithOffsets tpl = null,
            IList<XYZ> verts = null)
        {
            // A wall without a curve location, or with a degenerate direction, yields no view.
            if (!TryGetAxisMidAndTangentWall(wall, out var mid, out var dir))
                return null;

            double midZ = GetWallMidZ(doc, wall);
            var origin = new XYZ(mid.X, mid.Y, midZ);

            // The frame's X axis runs along the wall, Y points up, and Z is the horizontal normal.
            // For a wall running +X, Z = (1,0,0)×(0,0,1) = (0,-1,0), which keeps the frame
            // right-handed.
            var T = Transform.Identity;
            T.Origin = origin;
            T.BasisX = dir;
            T.BasisY = XYZ.BasisZ;
            T.BasisZ = dir.CrossProduct(XYZ.BasisZ).Normalize();

            verts ??= GeomVerts.GetWorldVertices(wall);

            // Offsets are null when there is no template entry or it has no Offsets.
            var bb = SectionBoxFitter.BuildBoxFromVertices(
                verts,
                T,
                paddingOverride: null,
                minHalfSizesOverride: null,
                lockCutAtOrigin: true,
                overrideHalfAlongView: null,
                overrideFrontAlongView: null,
                overrideBackAlongView: null,
                offsets: tpl?.Offsets?.ToFeet());

            var vs = ViewSection.CreateSection(doc, sectionTypeId, bb);
            // The view is renamed only when creation returned a view.
            if (vs is not null)
                Utilits.TryRenameSafe(doc, vs, name);

            return vs;
        }

        public static View CreateWallAcross(
            Document doc,
            ElementId sectionTypeId,
            Wall wall,
            string name,
            TemplateWithOffsets tpl = null,
            double extraInsideMm = 0.0,
            IList<XYZ> verts = null)
        {
            if (!TryGetAxisMidAndTangentWall(wall, out var mid, out var dir))
                return null;

            var zUp = XYZ.BasisZ;
            // For a wall running +X, right = (0,-1,0), and right×up = (-1,0,0). The frame's depth
            // axis therefore runs along the wall, opposite to the wall direction.
            var right = dir.CrossProduct(zUp).Normalize();

            double midZ = GetWallMidZ(doc, wall);
            var origin = new XYZ(mid.X, mid.Y, midZ);

            var T = Transform.Identity;
            T.Origin = origin;
            T.BasisX = right;
            T.BasisY = zUp;
            T.BasisZ = right.CrossProduct(zUp).Normalize();

            // The cast cannot fail here, because TryGetAxisMidAndTangentWall already returned
            // false for walls without a curve location.
            var axis = (wall.Location as LocationCurve)!.Curve;
            // For a straight 3 m wall centred at the origin, both endpoints lie 1.5 m (about 4.92
            // ft) along the depth axis.
            double halfAlong = HalfAlongFromMid(axis, T);
            double extraDepth = extraInsideMm * Mm;

            verts ??= GeomVerts.GetWorldVertices(wall);

            // Padding is zeroed on Z and the minimum half-size is kept only on Y, so the depth
            // extent comes solely from the explicit front and back values below.
            var paddingOverride = new XYZ(SectionBoxFitter.DefaultPadding.X, SectionBoxFitter.DefaultPadding.Y, 0);
            var minHalfSizesOverride = new XYZ(0, SectionBoxFitter.MinHalfSizes.Y, 0);

            // The depth runs from 0 at the cut plane to halfAlong plus the extra depth. For the 3
            // m wall with no extra, that is about 4.92 ft.
            var bb = SectionBoxFitter.BuildBoxFromVertices(
                verts,
                T,
                paddingOverride: paddingOverride,
                minHalfSizesOverride: minHalfSizesOverride,
                lockCutAtOrigin: true,
                overrideHalfAlongView: null,
                overrideFrontAlongView: 0.0,
                overrideBackAlongView: halfAlong + extraDepth,
                offsets: tpl?.Offsets?.ToFeet());

            var vs = ViewSection.CreateSection(doc, sectionTypeId, bb);
            if (vs is not null)
                Utilits.TryRenameSafe(doc, vs, name);

            return vs;
        }

        public static View CreateWallPlan(
            Document doc,
            ElementId sectionTypeId,
            Wall wall,
            string name,
            TemplateWithOffsets tpl = null,
            double totalZDepthMm = 50.0,
            IList<XYZ> verts = null)
        {
            if (!TryGetAxisMidAndTangentWall(wall, out var mid, out var dir))
                return null;

            double midZ = GetWallMidZ(doc, wall);
            var origin = new XYZ(mid.X, mid.Y, midZ);

            var viewDir = -dir;
            var T = Utilits.BuildPlanFrame(origin, viewDir, true);

            verts ??= GeomVerts.GetWorldVertices(wall);

            // The default 50 mm becomes about 0.164 ft.
            double totalZDepthFt = totalZDepthMm * Mm;

            var bb = SectionBoxFitter.BuildHorizontalBoxFromVertices(
                verts,
                T,
                padX: SectionBoxFitter.DefaultPadding.X,
                padY: SectionBoxFitter.DefaultPadding.Y,
                totalZDepth: totalZDepthFt,
                lockCutAtOrigin: true,
                offsets: tpl?.Offsets?.ToFeet());

            var vs = ViewSection.CreateSection(doc, sectionTypeId, bb);
            if (vs is not null)
                Utilits.TryRenameSafe(doc, vs, name);

            return vs;
        }

        /// <summary>
        /// Takes the point and tangent at normalized parameter 0.5. If the derivative fails, a Line
        /// falls back to its endpoint difference and any other curve gives false. The tangent is
        /// flattened to horizontal, and a zero-length result is rejected.
        /// </summary>
        private static bool TryGetAxisMidAndTangentWall(Wall w, out XYZ mid, out XYZ dir)
        {
            mid = XYZ.Zero;
            dir = XYZ.BasisX;
            if (w.Location is not LocationCurve lc || lc.Curve is null)
                return false;

            var c = lc.Curve;
            mid = c.Evaluate(0.5, true);

            try { dir = c.ComputeDerivatives(0.5, true).BasisX.Normalize(); }
            catch
            {
                if (c is Line l) dir = (l.GetEndPoint(1) - l.GetEndPoint(0)).Normalize();
                else return false;
            }

            if (Math.Abs(dir.Z) > 1e-6)
                dir = new XYZ(dir.X, dir.Y, 0).Normalize();

            return dir.GetLength() > 0;
        }

        /// <summary>
        /// Unconnected walls are those with a positive unconnected height and no top level. For
        /// them the bottom is the base level elevation plus the base offset, and the top is the
        /// bottom plus that height. Otherwise the top is the top level elevation plus the top
        /// offset, falling back to the bottom when there is no top level. Example: base at 0 with
        /// no offsets and the top level at 9.84 ft gives 4.92 ft.
        /// </summary>
        private static double GetWallMidZ(Document doc, Wall w)
        {
            var baseLevelId = w.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT)?.AsElementId()
                              ?? ElementId.InvalidElementId;
            var topLevelId = w.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.AsElementId()
                             ?? ElementId.InvalidElementId;
            double baseOffset = w.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0.0;
            double topOffset = w.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET)?.AsDouble() ?? 0.0;
            double? unconnectedHeight = w.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble();

            double zBottom, zTop;

            if (unconnectedHeight.HasValue && unconnectedHeight.Value > 1e-6 &&
                (topLevelId == null || topLevelId == ElementId.InvalidElementId))
            {
                var baseLevel = (baseLevelId != null && baseLevelId != ElementId.InvalidElementId)
                    ? doc.GetElement(baseLevelId) as Level
                    : null;

                zBottom = (baseLevel?.Elevation ?? 0.0) + baseOffset;
                zTop = zBottom + unconnectedHeight.Value;
            }
            else
            {
                var baseLevel = (baseLevelId != null && baseLevelId != ElementId.InvalidElementId)
                    ? doc.GetElement(baseLevelId) as Level
                    : null;
                var topLevel = (topLevelId != null && topLevelId != ElementId.InvalidElementId)
                    ? doc.GetElement(topLevelId) as Level
                    : null;

                zBottom = (baseLevel?.Elevation ?? 0.0) + baseOffset;
                zTop = (topLevel?.Elevation ?? zBottom) + topOffset;

                // Zero height is replaced by mirroring the bottom about the element centre, so the
                // midpoint equals center.Z. With bottom 0 and center.Z 5, top becomes 10 and the
                // midpoint 5.
                if (Math.Abs(zTop - zBottom) < 1e-9)
                {
                    var center = Utilits.GetElementCenter(doc, w);
                    if (!center.IsAlmostEqualTo(XYZ.Zero))
                        zTop = center.Z * 2.0 - zBottom;
                }
            }

            return 0.5 * (zBottom + zTop);
        }

        /// <summary>
        /// Maps both axis endpoints into frame coordinates and returns the larger absolute Z, the
        /// farthest endpoint along the depth axis from the origin.
        /// </summary>
        private static double HalfAlongFromMid(Curve axis, Transform frame)
        {
            var inv = frame.Inverse;
            double z0 = inv.OfPoint(axis.GetEndPoint(0)).Z;
            double z1 = inv.OfPoint(axis.GetEndPoint(1)).Z;
            return Math.Max(Math.Abs(z0), Math.Abs(z1));
        }
    }
}
