/*
 * Fixed catalog of the result components that can be shown for bar forces and for plate stresses.
 * The constructor is private, so the only instances are the ones in the two static lists, built
 * through the Bar and Plate helpers that set the family. Each component keeps a display label
 * apart from a storage key. They match everywhere except τxy, which is stored as "Txy", and
 * LiraMosaicSelection.Identity uses the key while display text uses the label.
 */
using System.Collections.Generic;

namespace DirectShapeResultText
{
    internal sealed class LiraResultComponentOption
    {
        /// <summary>
        /// No null checks here; every caller passes literal strings.
        /// </summary>
        private LiraResultComponentOption(
            LiraResultFamily family,
            string displayName,
            string storageKey)
        {
            Family = family;
            DisplayName = displayName;
            StorageKey = storageKey;
        }

        public LiraResultFamily Family { get; }

        public string DisplayName { get; }

        public string StorageKey { get; }

        /// <summary>
        /// Six bar-force components, each with an identical label and storage key.
        /// </summary>
        public static IReadOnlyList<LiraResultComponentOption> BarComponents { get; } =
            new List<LiraResultComponentOption>
            {
                Bar("N", "N"),
                Bar("Mx", "Mx"),
                Bar("Qy", "Qy"),
                Bar("My", "My"),
                Bar("Qz", "Qz"),
                Bar("Mz", "Mz")
            };

        /// <summary>
        /// Nine plate components. Only the τxy entry uses a storage key that differs from its
        /// label.
        /// </summary>
        public static IReadOnlyList<LiraResultComponentOption> PlateComponents { get; } =
            new List<LiraResultComponentOption>
            {
                Plate("Mx", "Mx"),
                Plate("Qx", "Qx"),
                Plate("My", "My"),
                Plate("Qy", "Qy"),
                Plate("Mxy", "Mxy"),
                Plate("Rz", "Rz"),
                Plate("Nx", "Nx"),
                Plate("Ny", "Ny"),
                Plate("τxy", "Txy")
            };

        /// <summary>
        /// Fixes the family to BarForces so list entries need only label and key.
        /// </summary>
        private static LiraResultComponentOption Bar(
            string displayName,
            string storageKey)
        {
            return new LiraResultComponentOption(
                LiraResultFamily.BarForces,
                displayName,
                storageKey);
        }

        /// <summary>
        /// Fixes the family to PlateStresses, mirroring Bar.
        /// </summary>
        private static LiraResultComponentOption Plate(
            string displayName,
            string storageKey)
        {
            return new LiraResultComponentOption(
                LiraResultFamily.PlateStresses,
                displayName,
                storageKey);
        }
    }
}
