/*
 * Defines a compile-time batch size constant visible throughout this partial class.
 */
namespace CreateDirectShapes
{
    internal static partial class LiraLoadCaseForcesReader
    {
        private const int RequestBatchSize = 50;
    }
}
