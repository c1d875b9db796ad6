// Замена Revit API (хост недоступен): GeometryCreationUtilities — тело вытягивания плоского контура
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public static partial class GeometryCreationUtilities
    {
        /// <summary>
        /// Призма: замкнутый плоский контур, вытянутый на extrusionDist вдоль extrusionDir.
        /// Замена строит профиль из одного контура (без отверстий).
        /// </summary>
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist)
        {
            if (profileLoops == null || extrusionDir == null)
                throw new Autodesk.Revit.Exceptions.ArgumentNullException(profileLoops == null ? nameof(profileLoops) : nameof(extrusionDir));
            // Revit accepts several profile loops, an outer loop with holes inside it, while this
            // stub throws for any count other than exactly one.
            if (profileLoops.Count != 1)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The stand-in extrudes a single profile loop.", nameof(profileLoops));
            if (extrusionDist <= 0 || extrusionDir.IsZeroLength())
                throw new Autodesk.Revit.Exceptions.ArgumentException("The extrusion distance must be positive and the direction non-zero.", nameof(extrusionDist));

            var loop = profileLoops[0];
            if (loop.IsOpen())
                throw new Autodesk.Revit.Exceptions.ArgumentException("The profile loop is not closed.", nameof(profileLoops));
            // Each curve is reduced to its tessellation points, so arcs and splines give a faceted
            // prism with only flat faces here, where Revit builds true curved faces.
            var pts = loop.SelectMany(c => c.Tessellate().Take(c.Tessellate().Count - 1)).ToList();
            var normal = PlanarFace.NewellNormal(pts);
            if (pts.Count < 3 || normal.IsZeroLength())
                throw new Autodesk.Revit.Exceptions.ArgumentException("The profile loop is degenerate.", nameof(profileLoops));
            normal = normal.Normalize();
            if (pts.Any(p => System.Math.Abs((p - pts[0]).DotProduct(normal)) > 1e-6))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The profile loop is not planar.", nameof(profileLoops));
            var dir = extrusionDir.Normalize();
            if (System.Math.Abs(dir.DotProduct(normal)) < 1e-9)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The extrusion direction lies in the profile plane.", nameof(extrusionDir));
            return HostGeometry.Prism(pts, dir * extrusionDist);
        }
    }
}
