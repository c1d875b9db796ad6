using System.Timers;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace CreateDirectShapes
{
    internal static partial class LiraLoadCaseForcesReader
    {
        private const int RequestBatchSize = 50;
    }
}
