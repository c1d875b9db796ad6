/*
 * Holds the four crop offsets of a view frame in millimetres, each 300 by default. Clone copies
 * them, and ToFeet returns a new instance with every value multiplied by 1/304.8. ToFeet leaves
 * the original in millimetres, so calling it on its own result would scale the values twice.
 */
namespace CreateSections
{
    // Смещения рамки вида (в мм, конвертируются в футы).
    public class SectionOffsetSettings
    {
        private const double MmToFt = 1.0 / 304.8;
        public const double DefaultOffsetMm = 300.0;

        public double Top { get; set; } = DefaultOffsetMm;
        public double Bottom { get; set; } = DefaultOffsetMm;
        public double Left { get; set; } = DefaultOffsetMm;
        public double Right { get; set; } = DefaultOffsetMm;

        public SectionOffsetSettings Clone()
        {
            return new SectionOffsetSettings
            {
                Top = Top,
                Bottom = Bottom,
                Left = Left,
                Right = Right
            };
        }

        public SectionOffsetSettings ToFeet()
        {
            return new SectionOffsetSettings
            {
                Top = Top * MmToFt,
                Bottom = Bottom * MmToFt,
                Left = Left * MmToFt,
                Right = Right * MmToFt,
            };
        }

        public static SectionOffsetSettings CreateDefault()
        {
            return new SectionOffsetSettings();
        }
    }
}
