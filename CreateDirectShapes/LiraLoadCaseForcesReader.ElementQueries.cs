/*
 * Wraps late-bound calls on a results object and a load case, turning failed calls into fallback
 * values instead of exceptions. Per-element helpers give an element family, a section count and
 * the set of available force codes, and GetShapes builds the numbered list of shapes to read for a
 * load case.
 */
using System.Collections.Generic;

namespace CreateDirectShapes
{
    internal static partial class LiraLoadCaseForcesReader
    {
        private static LiraElementFamilyEnum GetFamilySafe(object response, int element)
        {
            try
            {
                return (LiraElementFamilyEnum)ReadInt(((dynamic)response).GetFamily(element));
            }
            catch
            {
                return LiraElementFamilyEnum.kLiraFamily_Undefined;
            }
        }

        private static int GetSectionCountSafe(object response, int element)
        {
            try
            {
                int count = ReadInt(((dynamic)response).GetSectionCount(element));
                // Zero or negative counts become 1, so callers always process at least one
                // section.
                return count > 0 ? count : 1;
            }
            catch
            {
                return 1;
            }
        }

        private static HashSet<int> GetAvailableForcesSafe(object response, int element)
        {
            object forces = null;
            try
            {
                forces = ((dynamic)response).GetForces(element);
                // Repeated force codes collapse into one set entry.
                return new HashSet<int>(ReadLongs(forces));
            }
            catch
            {
                return new HashSet<int>();
            }
            finally
            {
                // Runs on both paths; forces is still null if GetForces itself threw.
                ReleaseComObject(forces);
            }
        }

        private static List<ShapeInfo> GetShapes(object loadCase)
        {
            object shapesValue = null;
            List<int> shapes;
            try
            {
                shapesValue = ((dynamic)loadCase).DeformedShapes;
                shapes = ReadLongs(shapesValue);
            }
            finally
            {
                ReleaseComObject(shapesValue);
            }

            int dynamicModeCount = ReadInt(((dynamic)loadCase).DynamicModeShapeCount);
            int summaryShapeCount = ReadInt(((dynamic)loadCase).SummaryShapeCount);
            int deformedShapeCount = ReadInt(((dynamic)loadCase).DeformedShapeCount);
            // Any dynamic or summary shapes mark the ordinary shapes as "Mode".
            string normalKind = dynamicModeCount > 0 || summaryShapeCount > 0 ? "Mode" : "LoadCase";
            List<ShapeInfo> result = new List<ShapeInfo>();
            // An explicit shape list wins and is labelled by its values; otherwise shapes are
            // numbered, e.g. a count of 3 gives "1","2","3" with indices 1 to 3.
            if (shapes.Count > 0)
                for (int i = 0; i < shapes.Count; i++)
                    result.Add(new ShapeInfo(FormatInt(shapes[i]), normalKind, i + 1));
            else if (deformedShapeCount > 0)
                for (int i = 1; i <= deformedShapeCount; i++)
                    result.Add(new ShapeInfo(FormatInt(i), normalKind, i));
            // With no shapes at all, one static shape "0" at index 0 is used.
            if (result.Count == 0)
                result.Add(new ShapeInfo("0", "Static", 0));
            // Summary shapes take negative indices, e.g. 2 gives "S1" at -1 and "S2" at -2.
            for (int i = 1; i <= summaryShapeCount; i++)
                result.Add(new ShapeInfo("S" + FormatInt(i), "Summary", -i));
            return result;
        }
    }
}
