/*
 * Immutable item pairing a text note type id with its display name and a default flag. ToString
 * returns the name, so lists that render items by ToString show it, and a null name becomes empty.
 */
using Revit = Autodesk.Revit.DB;

namespace LiraResultsViewer
{
    internal sealed class TextNoteTypeOption
    {
        public TextNoteTypeOption(Revit.ElementId id, string displayName, bool isDefault)
        {
            Id = id;
            DisplayName = displayName ?? string.Empty;
            IsDefault = isDefault;
        }

        public Revit.ElementId Id { get; }
        public string DisplayName { get; }
        public bool IsDefault { get; }

        public override string ToString() => DisplayName;
    }
}
