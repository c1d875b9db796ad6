/*
 * Reads plate reinforcement and crack results for one element through late-bound calls on the
 * response object, each passing the scope's element number and default stage and returning the
 * float value with the call's error code through the out parameter.
 */
namespace CreateDirectShapes
{
    internal static partial class LiraCsvExporter
    {
        private sealed partial class PlateResultScope
        {
            internal float ReadAsw2(out int error)
            {
                // Unlike the other readers, this one also passes the reinforcement data cast to
                // int; names bind at run time, so a missing method fails then rather than at
                // compile.
                return ((dynamic)response).GetPlateASW2(elementNumber, (int)reinforcementData, DefaultStage, out error);
            }

            internal float ReadPercX(out int error)
            {
                return ((dynamic)response).GetPlatePercX(elementNumber, DefaultStage, out error);
            }

            internal float ReadPercY(out int error)
            {
                return ((dynamic)response).GetPlatePercY(elementNumber, DefaultStage, out error);
            }

            internal float ReadPercXY(out int error)
            {
                return ((dynamic)response).GetPlatePercXY(elementNumber, DefaultStage, out error);
            }

            internal float ReadCrackShort(out int error)
            {
                return ((dynamic)response).GetPlateCrackSHORT(elementNumber, DefaultStage, out error);
            }

            internal float ReadCrackLong(out int error)
            {
                return ((dynamic)response).GetPlateCrackLONG(elementNumber, DefaultStage, out error);
            }
        }
    }
}
