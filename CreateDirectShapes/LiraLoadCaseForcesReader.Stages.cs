using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CreateDirectShapes
{
    internal static partial class LiraLoadCaseForcesReader
    {
        // Runs one action and adds the current conversion stage to any failure.
        private static T RunStage<T>(string stage, Func<T> action)
        {
            try
            {
                return action();
            }
            catch (LiraExportStageException)
            {
                // Already-wrapped exceptions pass through unchanged, so the innermost stage name
                // is kept and not replaced by an outer stage.
                throw;
            }
            catch (Exception exception)
            {
                // The original exception is kept as the inner exception.
                throw new LiraExportStageException(stage, exception);
            }
        }

        // Runs one void action through the same failure-context wrapper.
        private static void RunStage(string stage, Action action)
        {
            // The bool result exists only to reuse the generic wrapper and is discarded.
            RunStage<bool>(
                stage,
                () =>
                {
                    action();
                    return true;
                });
        }

        // Identifies failures caused by an external component anywhere in the exception chain.
        private static bool IsExternalComponentFailure(Exception exception)
        {
            // The whole InnerException chain is checked, so a COMException wrapped by RunStage
            // still counts. COMException derives from ExternalException.
            for (Exception current = exception; current != null; current = current.InnerException)
            {
                if (current is ExternalException)
                {
                    return true;
                }
            }

            return false;
        }

        // Builds the load-case metadata values keyed by their labels.
        private static Dictionary<string, string> CreateMetadataValues(
            int loadCase,
            ShapeInfo shape,
            int history,
            int section)
        {
            // Uses the same metadata keys as the displacements reader plus the section. Keys are
            // compared by ordinal, case-sensitive matching.
            return new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["Загружение"] = FormatInt(loadCase),
                ["Форма"] = shape.Label,
                ["Тип формы"] = shape.Kind,
                ["Индекс формы"] = FormatInt(shape.ApiIndex),
                ["История"] = FormatInt(history),
                ["Расчетное сечение"] = FormatInt(section)
            };
        }
    }
}
