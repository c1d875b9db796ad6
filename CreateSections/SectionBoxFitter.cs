/*
 * Computes a crop box for a section or plan view around a set of model-space points, expressed in
 * a given view frame. Both builders map the points into the frame's local coordinates with its
 * inverse, take their extents and pick a cut centre, either the frame origin or the middle of the
 * extents. X and Y are then sized either symmetrically about that centre, clamped to minimum half
 * sizes, or tightly with per-side offsets. The box keeps the frame's axes and moves its origin to
 * the centre; depth comes from the points or overrides, or from a fixed total in the horizontal
 * builder.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;

namespace CreateSections
{
    internal static class SectionBoxFitter
    {
        /// <summary>
        /// Converts millimetres to feet, Revit's internal length unit, since 1 ft = 304.8 mm.
        /// </summary>
        const double mm = 1.0 / 304.8;

        /// Отступы (ft)
        public static readonly XYZ DefaultPadding =
            new XYZ(0.0, 0.0, 0.0);

        // Минимальные половинные размеры
        public static readonly XYZ MinHalfSizes =
            new XYZ(800 * mm, 800 * mm, 600 * mm);

        public static BoundingBoxXYZ BuildBoxFromVertices(
            IList<XYZ> worldVerts,
            Transform sectionFrame,
            XYZ paddingOverride = null,
            XYZ minHalfSizesOverride = null,
            bool lockCutAtOrigin = false,
            double? overrideHalfAlongView = null,
            double? overrideBackAlongView = null,
            double? overrideFrontAlongView = null,
            SectionOffsetSettings offsets = null)
        {
            if (worldVerts == null || worldVerts.Count == 0)
                throw new InvalidOperationException("Нет вершин для расчёта рамки.");

            var padding = paddingOverride ?? DefaultPadding;
            var minHalf = minHalfSizesOverride ?? MinHalfSizes;

            var invFrame = sectionFrame.Inverse;

            double minX = double.PositiveInfinity, minY = double.PositiveInfinity, minZ = double.PositiveInfinity;
            double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity, maxZ = double.NegativeInfinity;

            var localVerts = new XYZ[worldVerts.Count];
            for (int i = 0; i < worldVerts.Count; i++)
            {
                var p = invFrame.OfPoint(worldVerts[i]);
                localVerts[i] = p;

                if (p.X < minX) minX = p.X;
                if (p.X > maxX) maxX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.Y > maxY) maxY = p.Y;
                if (p.Z < minZ) minZ = p.Z;
                if (p.Z > maxZ) maxZ = p.Z;
            }

            // With lockCutAtOrigin the centre is the frame origin, which is (0,0,0) in local
            // terms; otherwise it is the middle of the extents.
            XYZ cutCenter = lockCutAtOrigin
                ? invFrame.OfPoint(sectionFrame.Origin)
                : new XYZ(0.5 * (minX + maxX), 0.5 * (minY + maxY), 0.5 * (minZ + maxZ));

            double maxDx = 0, maxDy = 0, maxDz = 0;
            for (int i = 0; i < localVerts.Length; i++)
            {
                var v = localVerts[i];
                double dx = Math.Abs(v.X - cutCenter.X);
                double dy = Math.Abs(v.Y - cutCenter.Y);
                double dz = Math.Abs(v.Z - cutCenter.Z);
                if (dx > maxDx) maxDx = dx;
                if (dy > maxDy) maxDy = dy;
                if (dz > maxDz) maxDz = dz;
            }

            // Example: local X runs from 1 to 5 ft with no padding. Unlocked, the centre X is 3
            // and maxDx is 2, so half = max(2, 800 mm ≈ 2.625 ft) = 2.625 and the box spans
            // −2.625..2.625. Locked, the centre is 0 and maxDx is 5, so the box spans −5..5.
            double halfSizeX = Math.Max(maxDx + padding.X, minHalf.X);
            double halfSizeY = Math.Max(maxDy + padding.Y, minHalf.Y);

            var minPt = new XYZ(-halfSizeX, -halfSizeY, 0);
            var maxPt = new XYZ(halfSizeX, halfSizeY, 0);
            // Offsets replace symmetric sizing: the box hugs the extents plus each side's offset,
            // and neither padding nor minHalf applies to X and Y. With centre X = 3 and Left =
            // Right = 0.5, min = 1−3−0.5 = −2.5 and max = 5−3+0.5 = 2.5.
            if (offsets != null)
            {
                minPt = new XYZ(minX - cutCenter.X - offsets.Left, minY - cutCenter.Y - offsets.Bottom, 0);
                maxPt = new XYZ(maxX - cutCenter.X + offsets.Right, maxY - cutCenter.Y + offsets.Top, 0);
            }

            double backAlongView;
            double frontAlongView;
            // This branch takes precedence over overrideHalfAlongView. A side without an override
            // falls back to the geometric depth, and every depth is clamped to at least minHalf.Z
            // (600 mm ≈ 1.969 ft), so a back override of 1 ft becomes 1.969 ft.
            if (overrideBackAlongView != null || overrideFrontAlongView != null)
            {
                var geometricAlongView = Math.Max(maxDz + padding.Z, minHalf.Z);
                backAlongView = Math.Max(overrideBackAlongView ?? geometricAlongView, minHalf.Z);
                frontAlongView = Math.Max(overrideFrontAlongView ?? geometricAlongView, minHalf.Z);
            }
            else if (overrideHalfAlongView.HasValue)
            {
                backAlongView = frontAlongView = Math.Max(overrideHalfAlongView.Value, minHalf.Z);
            }
            else
            {
                backAlongView = frontAlongView = Math.Max(maxDz + padding.Z, minHalf.Z);
            }

            var newFrame = Transform.Identity;
            newFrame.BasisX = sectionFrame.BasisX;
            newFrame.BasisY = sectionFrame.BasisY;
            newFrame.BasisZ = sectionFrame.BasisZ;
            // Min and Max below are relative to this origin, so a centre away from the frame
            // origin shifts the whole box in the model.
            newFrame.Origin = lockCutAtOrigin ? sectionFrame.Origin : sectionFrame.OfPoint(cutCenter);

            return new BoundingBoxXYZ
            {
                Transform = newFrame,
                Min = new XYZ(minPt.X, minPt.Y, -backAlongView),
                Max = new XYZ(maxPt.X, maxPt.Y, frontAlongView)
            };
        }

        public static BoundingBoxXYZ BuildHorizontalBoxFromVertices(IList<XYZ> worldVerts, Transform frame, double padX, double padY, double totalZDepth, bool lockCutAtOrigin = true, SectionOffsetSettings offsets = null)
        {
            if (worldVerts == null || worldVerts.Count == 0)
                throw new InvalidOperationException("Нет вершин для расчёта рамки.");

            var inv = frame.Inverse;

            double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
            double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;

            foreach (var wv in worldVerts)
            {
                var p = inv.OfPoint(wv);
                if (p.X < minX) minX = p.X; if (p.X > maxX) maxX = p.X;
                if (p.Y < minY) minY = p.Y; if (p.Y > maxY) maxY = p.Y;
            }

            // Here lockCutAtOrigin defaults to true. The unlocked centre keeps local Z at 0, so
            // the origin only slides within the frame's XY plane.
            var cutCenter = lockCutAtOrigin
                ? inv.OfPoint(frame.Origin)
                : new XYZ(0.5 * (minX + maxX), 0.5 * (minY + maxY), 0);

            // This gives the same half sizes as BuildBoxFromVertices, but it is always clamped by
            // MinHalfSizes, with no override.
            double halfX = Math.Max(Math.Max(maxX - cutCenter.X, cutCenter.X - minX) + padX, MinHalfSizes.X);
            double halfY = Math.Max(Math.Max(maxY - cutCenter.Y, cutCenter.Y - minY) + padY, MinHalfSizes.Y);

            var minPt = new XYZ(-halfX, -halfY, 0);
            var maxPt = new XYZ(halfX, halfY, 0);
            if (offsets != null)
            {
                minPt = new XYZ(minX - cutCenter.X - offsets.Left, minY - cutCenter.Y - offsets.Bottom, 0);
                maxPt = new XYZ(maxX - cutCenter.X + offsets.Right, maxY - cutCenter.Y + offsets.Top, 0);
            }

            // Depth ignores the points and is split evenly, so a totalZDepth of 10 ft gives −5..5.
            var halfZ = totalZDepth * 0.5;

            var newFrame = Transform.Identity;
            newFrame.BasisX = frame.BasisX;
            newFrame.BasisY = frame.BasisY;
            newFrame.BasisZ = frame.BasisZ;
            newFrame.Origin = lockCutAtOrigin ? frame.Origin : frame.OfPoint(cutCenter);

            return new BoundingBoxXYZ
            {
                Transform = newFrame,
                Min = new XYZ(minPt.X, minPt.Y, -halfZ),
                Max = new XYZ(maxPt.X, maxPt.Y, halfZ)
            };
        }
    }
}
