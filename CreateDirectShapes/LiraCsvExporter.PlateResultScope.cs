/*
 * Holds one plate's LIRA reinforcement response together with the element number and the
 * reinforcement kind it was requested for. This part of the partial class only stores those three
 * values, with the response kept untyped as object.
 */
namespace CreateDirectShapes
{
    internal static partial class LiraCsvExporter
    {
        /// <summary>
        /// Ответ ЛИРА по армированию одной пластины для выбранного вида армирования.
        /// </summary>
        private sealed partial class PlateResultScope
        {
            private readonly object response;
            private readonly int elementNumber;
            private readonly LiraReinforcementDataEnum reinforcementData;

            internal PlateResultScope(object response, int elementNumber, LiraReinforcementDataEnum reinforcementData)
            {
                this.response = response;
                this.elementNumber = elementNumber;
                this.reinforcementData = reinforcementData;
            }
        }
    }
}
