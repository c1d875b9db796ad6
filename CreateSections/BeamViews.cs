/*
 * Creates up to three section views per beam: one along the axis, a cross section at mid-span and
 * a horizontal cut. Each view starts from a local frame whose origin is the axis midpoint at the
 * height of the element centre. The frame and the beam's world vertices go to SectionBoxFitter to
 * size the section box; ViewSection.CreateSection then makes the view, and the name is applied
 * afterwards. CreateBeamSet shares one vertex list across the three views and applies the matching
 * template. The single-view creators can also be called alone, and then read the vertices
 * themselves. Views are added to the document, so a transaction must be open.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using QuaviBex.RevitCommon;

namespace CreateSections
{
    public static class BeamViews
    {
        /// <summary>
        /// Feet per millimetre, since Revit's internal length unit is the foot; for example, 50 mm
        /// becomes 50 × Mm ≈ 0.164 ft.
        /// </summary>
        private const double Mm = 1.0 / 304.8;

        public static int CreateBeamSet(
            Document doc,
            ElementId sectionTypeId,
            FamilyInstance beam,
            TripleTemplates tpl,
            string tag)
        {
            // Returns 0 without creating anything when the document, the beam or the section type
            // is missing.
            if (doc is null || beam is null || sectionTypeId == ElementId.InvalidElementId)
                return 0;

            int created = 0;

            // Vertices are read once and passed to all three creators, so the geometry is not read
            // again for each view.
            var verts = GeomVerts.GetWorldVertices(beam);

            // A view is built unless its template sets Enabled to false; with no templates, all
            // three are built. Each view resolves its own section type and name, with a default
            // such as "B12345_tag_Вдоль" built from the element id.
            View viewAlong = (tpl?.Along?.Enabled ?? true)
                ? CreateBeamAlong(
                    doc,
                    CreateSectionsCommand.ResolveSectionTypeId(doc, tpl?.Along, sectionTypeId),
                    beam,
                    CreateSectionsCommand.BuildViewName(beam, tpl?.Along, $"B{beam.Id.ValueToLong()}_{tag}_Вдоль"),
                    tpl?.Along,
                    verts)
                : null;
            // The template is applied and counted only for a view that was actually created, so
            // the result ranges from 0 to 3.
            if (viewAlong is not null)
            {
                Utilits.TryApplyTemplate(viewAlong, tpl?.Along?.TemplateId ?? ElementId.InvalidElementId);
                created++;
            }

            View viewCut = (tpl?.Across?.Enabled ?? true)
                ? CreateBeamCut(
                    doc,
                    CreateSectionsCommand.ResolveSectionTypeId(doc, tpl?.Across, sectionTypeId),
                    beam,
                    CreateSectionsCommand.BuildViewName(beam, tpl?.Across, $"B{beam.Id.ValueToLong()}_{tag}_Сечение"),
                    tpl?.Across,
                    default,
                    verts)
                : null;
            if (viewCut is not null)
            {
                Utilits.TryApplyTemplate(viewCut, tpl?.Across?.TemplateId ?? ElementId.InvalidElementId);
                created++;
            }

            // The horizontal view is created with a total depth of 50 mm.
            View viewPlan = (tpl?.Plan?.Enabled ?? true)
                ? CreateBeamPlan(
                    doc,
                    CreateSectionsCommand.ResolveSectionTypeId(doc, tpl?.Plan, sectionTypeId),
                    beam,
                    CreateSectionsCommand.BuildViewName(beam, tpl?.Plan, $"B{beam.Id.ValueToLong()}_{tag}_Горизонт"),
                    tpl?.Plan,
                    50.0,
                    verts)
                : null;
            if (viewPlan is not null)
            {
                Utilits.TryApplyTemplate(viewPlan, tpl?.Plan?.TemplateId ?? ElementId.InvalidElementId);
                created++;
            }

            return created;
        }

        public static View CreateBeamAlong(
            Document doc,
            ElementId sectionTypeId,
            FamilyInstance beam,
            string name,
            TemplateWithOffsets tpl = null,
            IList<XYZ> verts = null)
        {
            if (!TryGetAxisMidAndTangentBeam(doc, beam, out var origin, out var dir))
                return null;

            // In this frame, X runs along the horizontal beam axis, Y points straight up and Z is
            // the horizontal normal dir × Z. For dir (1,0,0), Z is (0,-1,0).
            var T = Transform.Identity;
            T.Origin = origin;
            T.BasisX = dir;
            T.BasisY = XYZ.BasisZ;
            T.BasisZ = dir.CrossProduct(XYZ.BasisZ).Normalize();

            verts ??= GeomVerts.GetWorldVertices(beam);

            var bb = SectionBoxFitter.BuildBoxFromVertices(
                verts,
                T,
                lockCutAtOrigin: true,
                offsets: tpl?.Offsets?.ToFeet());

            var vs = ViewSection.CreateSection(doc, sectionTypeId, bb);
            if (vs is not null)
                Utilits.TryRenameSafe(doc, vs, name);

            return vs;
        }

        // Поперечное сечение в середине пролёта, глубина — до конца балки.
        public static View CreateBeamCut(
            Document doc,
            ElementId sectionTypeId,
            FamilyInstance beam,
            string name,
            TemplateWithOffsets tpl = null,
            double extraInsideMm = 0.0,
            IList<XYZ> verts = null)
        {
            if (!TryGetAxisMidAndTangentBeam(doc, beam, out var origin, out var dir))
                return null;

            var zUp = XYZ.BasisZ;
            // In the cross-section frame, X is dir × Z, Y points up and Z is right × Z, which
            // points back along the beam. For dir (1,0,0), right is (0,-1,0) and Z is (-1,0,0).
            var right = dir.CrossProduct(zUp).Normalize();

            var T = Transform.Identity;
            T.Origin = origin;
            T.BasisX = right;
            T.BasisY = zUp;
            T.BasisZ = right.CrossProduct(zUp).Normalize();

            // This cast cannot fail, because TryGetAxisMidAndTangentBeam already returned false
            // for a beam without a LocationCurve.
            var axis = (beam.Location as LocationCurve)!.Curve;
            var inv = T.Inverse;
            // The distance along the view depth from the mid-span origin to the farther axis end.
            // For a straight 6 m beam, both ends lie 3 m away, so halfAlong ≈ 9.84 ft.
            double halfAlong = Math.Max(Math.Abs(inv.OfPoint(axis.GetEndPoint(0)).Z), Math.Abs(inv.OfPoint(axis.GetEndPoint(1)).Z));

            verts ??= GeomVerts.GetWorldVertices(beam);

            // The depth runs from the cut (front 0) back to the beam end plus extraInsideMm. Depth
            // padding is zeroed, and only the Y minimum half size is kept.
            var bb = SectionBoxFitter.BuildBoxFromVertices(
                verts,
                T,
                paddingOverride: new XYZ(SectionBoxFitter.DefaultPadding.X, SectionBoxFitter.DefaultPadding.Y, 0),
                minHalfSizesOverride: new XYZ(0, SectionBoxFitter.MinHalfSizes.Y, 0),
                lockCutAtOrigin: true,
                overrideFrontAlongView: 0.0,
                overrideBackAlongView: halfAlong + extraInsideMm * Mm,
                offsets: tpl?.Offsets?.ToFeet());

            var vs = ViewSection.CreateSection(doc, sectionTypeId, bb);
            if (vs is not null)
                Utilits.TryRenameSafe(doc, vs, name);

            return vs;
        }

        public static View CreateBeamPlan(
            Document doc,
            ElementId sectionTypeId,
            FamilyInstance beam,
            string name,
            TemplateWithOffsets tpl = null,
            double totalZDepthMm = 50.0,
            IList<XYZ> verts = null)
        {
            if (!TryGetAxisMidAndTangentBeam(doc, beam, out var origin, out var dir))
                return null;

            var T = Utilits.BuildPlanFrame(origin, -dir, true);

            verts ??= GeomVerts.GetWorldVertices(beam);

            var bb = SectionBoxFitter.BuildHorizontalBoxFromVertices(
                verts,
                T,
                padX: SectionBoxFitter.DefaultPadding.X,
                padY: SectionBoxFitter.DefaultPadding.Y,
                totalZDepth: totalZDepthMm * Mm,
                lockCutAtOrigin: true,
                offsets: tpl?.Offsets?.ToFeet());

            var vs = ViewSection.CreateSection(doc, sectionTypeId, bb);
            if (vs is not null)
                Utilits.TryRenameSafe(doc, vs, name);

            return vs;
        }

        // Середина оси балки на высоте центра её сечения и горизонтальное направление оси.
        private static bool TryGetAxisMidAndTangentBeam(Document doc, FamilyInstance beam, out XYZ origin, out XYZ dir)
        {
            origin = XYZ.Zero;
            dir = XYZ.BasisX;
            if (beam?.Location is not LocationCurve lc || lc.Curve is null)
                return false;

            var c = lc.Curve;
            // Evaluates at normalized parameter 0.5, the middle of the curve's parameter range.
            var mid = c.Evaluate(0.5, true);
            var d = c.GetEndPoint(1) - c.GetEndPoint(0);
            // Z is dropped so dir stays horizontal for sloped beams. A vertical or zero-length
            // axis then fails the length check, and every view creator returns null.
            d = new XYZ(d.X, d.Y, 0);
            if (d.GetLength() < 1e-9)
                return false;

            dir = d.Normalize();
            var center = Utilits.GetElementCenter(doc, beam);
            // An element centre equal to the zero vector is treated as unavailable, and the axis
            // midpoint height is used instead.
            origin = new XYZ(mid.X, mid.Y, center.IsAlmostEqualTo(XYZ.Zero) ? mid.Z : center.Z);
            return true;
        }
    }
}
