using System;
using System.Collections.Generic;

namespace DirectShapeResultText
{
    /// <summary>
    /// Чистые правила сервиса TextNote арматуры.
    /// </summary>
    internal static class ReinforcementTextRules
    {
        /// <summary>
        /// Максимально допустимое отклонение от параллельности в радианах.
        /// </summary>
        private const double MaximumAngularDeviationRadians = Math.PI / 180.0;

        /// <summary>
        /// Минимальный модуль скалярного произведения для параллельных направлений.
        /// </summary>
        private static readonly double MinimumParallelDotProduct = Math.Cos(MaximumAngularDeviationRadians);

        /// <summary>
        /// Максимальный модуль скалярного произведения для направлений, лежащих в видовой плоскости.
        /// </summary>
        private static readonly double MaximumInPlaneDotProduct = Math.Sin(MaximumAngularDeviationRadians);

        /// <summary>
        /// Проверяет, параллельна ли нормаль пластинчатой формы плоскости вида.
        /// </summary>
        /// <param name="absoluteDotProduct">Модуль скалярного произведения нормали и направления вида.</param>
        public static bool IsPlanarNormalParallelToView(double absoluteDotProduct)
        {
            // |dot| ≥ cos(1°) means the normal lies within 1° of the view direction.
            return IsValidAbsoluteDotProduct(absoluteDotProduct)
                && absoluteDotProduct >= MinimumParallelDotProduct;
        }

        /// <summary>
        /// Проверяет, лежит ли направление криволинейного элемента в плоскости вида.
        /// </summary>
        /// <param name="absoluteDotProduct">Модуль скалярного произведения направления и нормали вида.</param>
        public static bool IsCurveDirectionInViewPlane(double absoluteDotProduct)
        {
            // |dot| ≤ sin(1°) means the direction lies within 1° of the view plane.
            return IsValidAbsoluteDotProduct(absoluteDotProduct)
                && absoluteDotProduct <= MaximumInPlaneDotProduct;
        }

        /// <summary>
        /// Проверяет, нужна ли синхронизация TextNote.
        /// </summary>
        /// <param name="labelCount">Количество подходящих подписей для создания или обновления.</param>
        /// <returns>true, если найдена хотя бы одна подпись для отображения; такая ситуация означает, что DirectShape видимы на текущем виде, имеют требуемые для подписи данные и их можно отобразить на виде; в обратном случае false.</returns>
        public static bool ShouldSynchronize(int labelCount)
        {
            return labelCount > 0;
        }

        /// <summary>
        /// Выбирает экстремум среди числовых кандидатов выбранного режима фильтра.
        /// </summary>
        /// <param name="candidates">Числа для сравнения.</param>
        /// <param name="mode">Режим экстремума: MAX, MIN или ABS.</param>
        /// <param name="value">Выбранный экстремум.</param>
        public static bool TrySelectExtremum(
            IEnumerable<double> candidates,
            LiraLoadCaseExtremumMode mode,
            out double value)
        {
            // When false is returned, value is 0.
            value = 0;
            var hasValue = false;

            if (candidates == null)
            {
                return false;
            }

            foreach (var candidate in candidates)
            {
                // Non-finite candidates are ignored. If every candidate is NaN or infinite, the
                // result is false.
                if (double.IsNaN(candidate) || double.IsInfinity(candidate))
                {
                    continue;
                }

                // The first finite candidate is always accepted. The comparisons are strict, so on
                // a tie the earlier value is kept.
                if (!hasValue || IsBetterExtremum(candidate, value, mode))
                {
                    value = candidate;
                    hasValue = true;
                }
            }

            return hasValue;
        }

        /// <summary>
        /// Проверяет, является ли кандидат лучшим выбранным текущим экстремумом.
        /// </summary>
        /// <param name="candidate">Новое значение для сравнения.</param>
        /// <param name="current">Текущий выбранный экстремум.</param>
        /// <param name="mode">Режим экстремума: MAX, MIN или ABS.</param>
        private static bool IsBetterExtremum(double candidate, double current, LiraLoadCaseExtremumMode mode)
        {
            switch (mode)
            {
                case LiraLoadCaseExtremumMode.Maximum:
                    return candidate > current;

                case LiraLoadCaseExtremumMode.Minimum:
                    return candidate < current;

                // Covers ABS and any other mode. The signed value is returned, so {3, -5} gives
                // -5.
                default:
                    return Math.Abs(candidate) > Math.Abs(current);
            }
        }

        /// <summary>
        /// Проверяет, находится ли модуль скалярного произведения в допустимом диапазоне.
        /// </summary>
        /// <param name="value">Значение для проверки.</param>
        private static bool IsValidAbsoluteDotProduct(double value)
        {
            // Anything outside [0, 1], or NaN, makes both view checks return false.
            return !double.IsNaN(value)
                && !double.IsInfinity(value)
                && value >= 0d
                && value <= 1d;
        }
    }
}
