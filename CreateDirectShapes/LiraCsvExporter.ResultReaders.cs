/*
 * Builds ordered arrays of deferred readers over a dynamic results object. Each reader fetches one
 * float for a given element and reports a status code through its out parameter. Bar readers also
 * take a section; all readers pass the shared DefaultStage.
 */
namespace CreateDirectShapes
{
    internal static partial class LiraCsvExporter
    {
        /// <summary>
        /// Each delegate returns one value and writes the call's status into error. Because
        /// response is dynamic, each call binds at run time, so a bad member fails only when the
        /// delegate is invoked.
        /// </summary>
        private delegate float ResultReader(out int error);

        // Стержень, сечение: AU3, AU4, процент армирования, кратковременное и длительное раскрытие трещин
        private static ResultReader[] BarReaders(dynamic response, int elementNumber, int section,
            LiraReinforcementDataEnum reinforcementData)
        {
            // Array order fixes result order. The two crack readers take no reinforcement data
            // argument.
            return new ResultReader[]
            {
                (out int error) => response.GetBarAU3(elementNumber, section, (int)reinforcementData, 0, DefaultStage, out error),
                (out int error) => response.GetBarAU4(elementNumber, section, (int)reinforcementData, 0, DefaultStage, out error),
                (out int error) => response.GetBarPERC(elementNumber, section, (int)reinforcementData, 0, DefaultStage, out error),
                (out int error) => response.GetBarCrackSHORT(elementNumber, section, 0, DefaultStage, out error),
                (out int error) => response.GetBarCrackLONG(elementNumber, section, 0, DefaultStage, out error),
            };
        }

        // Пластина: AS1..AS4 и поперечное армирование ASW1
        private static ResultReader[] PlateReaders(dynamic response, int elementNumber,
            LiraReinforcementDataEnum reinforcementData)
        {
            // The lambdas only capture response and elementNumber, so nothing is read until a
            // delegate runs.
            return new ResultReader[]
            {
                (out int error) => response.GetPlateAS1(elementNumber, (int)reinforcementData, DefaultStage, out error),
                (out int error) => response.GetPlateAS2(elementNumber, (int)reinforcementData, DefaultStage, out error),
                (out int error) => response.GetPlateAS3(elementNumber, (int)reinforcementData, DefaultStage, out error),
                (out int error) => response.GetPlateAS4(elementNumber, (int)reinforcementData, DefaultStage, out error),
                (out int error) => response.GetPlateASW1(elementNumber, (int)reinforcementData, DefaultStage, out error),
            };
        }
    }
}
