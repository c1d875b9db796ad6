using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace LiraResultsViewer
{
    /// <summary>
    /// Reads the TextNote link written by the DirectShapeResultText plugin, so that its
    /// annotations of the same DirectShapes are reused instead of duplicated.
    /// </summary>
    internal static class DirectShapeResultTextLinkReader
    {
        /// <summary>
        /// Schema GUID of the DirectShapeResultText TextNote link.
        /// </summary>
        internal static readonly Guid SchemaGuid = new Guid("6F13F4ED-EAF4-4BF0-9A71-1DEBC26E1BBB");

        /// <summary>
        /// Field names must match the schema written by DirectShapeResultText exactly.
        /// </summary>
        private const string SourceUniqueIdField = "SourceUniqueId";
        private const string SourceApplicationIdField = "SourceApplicationId";
        private const string SourceApplicationDataIdField = "SourceApplicationDataId";

        /// <summary>
        /// Reads the source link from a TextNote created by DirectShapeResultText.
        /// </summary>
        /// <param name="note">TextNote to inspect.</param>
        /// <param name="schema">DirectShapeResultText link schema.</param>
        /// <param name="link">Returned source link when present.</param>
        /// <returns><c>true</c> when the TextNote contains a valid link; otherwise <c>false</c>.</returns>
        public static bool TryRead(TextNote note, Schema schema, out ResultsTextNoteLink link)
        {
            // link stays null whenever false is returned.
            link = null;
            // The schema must be the one identified by SchemaGuid. A note without that entity
            // yields an invalid entity and false.
            Entity entity = note.GetEntity(schema);
            if (!entity.IsValid())
                return false;

            // Field values are taken as stored, with no check that they are non-empty.
            link = new ResultsTextNoteLink(
                entity.Get<string>(schema.GetField(SourceUniqueIdField)),
                entity.Get<string>(schema.GetField(SourceApplicationIdField)),
                entity.Get<string>(schema.GetField(SourceApplicationDataIdField)));
            return true;
        }
    }
}
