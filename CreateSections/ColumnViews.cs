/*
 * Creates up to three section views per column: a vertical side section through the element
 * centre, a horizontal cut at mid-height and a horizontal cut at the top. The plan direction comes
 * from the column instance's own X axis, so the views turn with the column's rotation.
 * CreateColumnSet reads the column's world vertices once, shares them across the creators and
 * applies the matching template to each view made. The box is sized by SectionBoxFitter, and each
 * view is renamed after creation. Views are added to the document, so a transaction must be open.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using QuaviBex.RevitCommon;

namespace CreateSections
{
    public static class ColumnViews
    {
        private const double Mm = 1.0 / 304.8;

        public static int CreateColumnSet(
            Document doc,
            ElementId sectionTypeId,
            FamilyInstance column,
            TripleTemplates tpl,
            string tag)
        {
            // Returns 0 without creating anything when the document, the column or the section
            // type is missing.
            if (doc is null || column is null || sectionTypeId == ElementId.InvalidElementId)
                return 0;

            int created = 0;

            var verts = GeomVerts.GetWorldVertices(column);

            // The Along template drives the side section, Across the mid-height cut and Plan the
            // top cut. Each view is built unless its template sets Enabled to false, with a
            // default name such as "C12345_tag_Боковой".
            View viewSide = (tpl?.Along?.Enabled ?? true)
                ? CreateColumnSide(
                    doc,
                    CreateSectionsCommand.ResolveSectionTypeId(doc, tpl?.Along, sectionTypeId),
                    column,
                    CreateSectionsCommand.BuildViewName(column, tpl?.Along, $"C{column.Id.ValueToLong()}_{tag}_Боковой"),
                    tpl?.Along,
                    verts)
                : null;
            // The template is applied and counted only for a created view, so the result ranges
            // from 0 to 3.
            if (viewSide is not null)
            {
                Utilits.TryApplyTemplate(viewSide, tpl?.Along?.TemplateId ?? ElementId.InvalidElementId);
                created++;
            }

            View viewCut = (tpl?.Across?.Enabled ?? true)
                ? CreateColumnPlan(
                    doc,
                    CreateSectionsCommand.ResolveSectionTypeId(doc, tpl?.Across, sectionTypeId),
                    column,
                    CreateSectionsCommand.BuildViewName(column, tpl?.Across, $"C{column.Id.ValueToLong()}_{tag}_Сечение"),
                    tpl?.Across,
                    verts)
                : null;
            if (viewCut is not null)
            {
                Utilits.TryApplyTemplate(viewCut, tpl?.Across?.TemplateId ?? ElementId.InvalidElementId);
                created++;
            }

            View viewTop = (tpl?.Plan?.Enabled ?? true)
                ? CreateColumnPlanTop(
                    doc,
                    CreateSectionsCommand.ResolveSectionTypeId(doc, tpl?.Plan, sectionTypeId),
                    column,
                    CreateSectionsCommand.BuildViewName(column, tpl?.Plan, $"C{column.Id.ValueToLong()}_{tag}_Горизонт"),
                    tpl?.Plan,
                    verts)
                : null;
            if (viewTop is not null)
            {
                Utilits.TryApplyTemplate(viewTop, tpl?.Plan?.TemplateId ?? ElementId.InvalidElementId);
                created++;
            }

            return created;
        }

        // Вертикальный разрез через ось колонны, плоскость вдоль её локальной оси X.
        public static View CreateColumnSide(
            Document doc,
            ElementId sectionTypeId,
            FamilyInstance column,
            string name,
            TemplateWithOffsets tpl = null,
            IList<XYZ> verts = null)
        {
            var dir = GetColumnDirection(column);
            var origin = Utilits.GetElementCenter(doc, column);

            // This is the same frame as the beam's along view, with X along the column's plan
            // axis, Y up and Z = dir × Z, but the origin is the element centre.
            var T = Transform.Identity;
            T.Origin = origin;
            T.BasisX = dir;
            T.BasisY = XYZ.BasisZ;
            T.BasisZ = dir.CrossProduct(XYZ.BasisZ).Normalize();

            verts ??= GeomVerts.GetWorldVertices(column);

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

        // Горизонтальное сечение на середине высоты колонны.
        public static View CreateColumnPlan(
            Document doc,
            ElementId sectionTypeId,
            FamilyInstance column,
            string name,
            TemplateWithOffsets tpl = null,
            IList<XYZ> verts = null)
        {
            var origin = Utilits.GetElementCenter(doc, column);
            return CreateColumnHorizontal(doc, sectionTypeId, column, name, tpl, origin, verts);
        }

        // Горизонт по верху колонны.
        public static View CreateColumnPlanTop(
            Document doc,
            ElementId sectionTypeId,
            FamilyInstance column,
            string name,
            TemplateWithOffsets tpl = null,
            IList<XYZ> verts = null)
        {
            var center = Utilits.GetElementCenter(doc, column);
            // The top is the maximum Z of the model bounding box, taken with a null view. Without
            // a bounding box, the cut falls back to the centre height.
            var top = column.get_BoundingBox(null)?.Max.Z ?? center.Z;
            return CreateColumnHorizontal(doc, sectionTypeId, column, name, tpl, new XYZ(center.X, center.Y, top), verts);
        }

        private static View CreateColumnHorizontal(
            Document doc,
            ElementId sectionTypeId,
            FamilyInstance column,
            string name,
            TemplateWithOffsets tpl,
            XYZ origin,
            IList<XYZ> verts)
        {
            // The frame comes from Utilits.BuildPlanFrame with the reversed column direction, as
            // for beams.
            var T = Utilits.BuildPlanFrame(origin, -GetColumnDirection(column), true);

            verts ??= GeomVerts.GetWorldVertices(column);

            // The depth is fixed at 50 mm (≈0.164 ft) for both horizontal cuts.
            var bb = SectionBoxFitter.BuildHorizontalBoxFromVertices(
                verts,
                T,
                padX: SectionBoxFitter.DefaultPadding.X,
                padY: SectionBoxFitter.DefaultPadding.Y,
                totalZDepth: 50.0 * Mm,
                lockCutAtOrigin: true,
                offsets: tpl?.Offsets?.ToFeet());

            var vs = ViewSection.CreateSection(doc, sectionTypeId, bb);
            if (vs is not null)
                Utilits.TryRenameSafe(doc, vs, name);

            return vs;
        }

        private static XYZ GetColumnDirection(FamilyInstance column)
        {
            // The instance X axis is flattened to plan. When it is vertical or near zero length,
            // world X is used so the frame stays valid.
            var x = column.GetTransform().BasisX;
            var dir = new XYZ(x.X, x.Y, 0);
            return dir.GetLength() > 1e-9 ? dir.Normalize() : XYZ.BasisX;
        }
    }
}
