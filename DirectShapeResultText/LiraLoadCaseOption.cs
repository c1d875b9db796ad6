/*
 * Immutable load case choice pairing its kind with the value that locates it in stored results and
 * a label; null strings become empty, and ToString returns the label.
 */
namespace DirectShapeResultText
{
    internal sealed class LiraLoadCaseOption
    {
        public LiraLoadCaseOption(
            LiraLoadCaseKind kind,
            string storageValue,
            string displayName)
        {
            Kind = kind;
            StorageValue = storageValue ?? string.Empty;
            DisplayName = displayName ?? string.Empty;
        }

        public LiraLoadCaseKind Kind { get; }

        public string StorageValue { get; }

        public string DisplayName { get; }

        public override string ToString()
        {
            return DisplayName;
        }
    }
}
