using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace LiraResultsViewer
{
    /// <summary>
    /// Stores and reads the explicit relationship between an annotation TextNote and
    /// the DirectShape that owns the associated result values.
    /// </summary>
    internal static class ResultsTextNoteLinkStorage
    {
        /// <summary>
        /// Persistent schema GUID. Do not change it after annotations have been created.
        /// </summary>
        internal static readonly Guid SchemaGuid = new Guid("2C1865EB-713F-49A1-B846-1D6FA4560F86");

        /// <summary>
        /// These field names are stored inside the registered schema. Once a document holds a
        /// schema with this GUID, GetField resolves only the names it was registered with.
        /// </summary>
        private const string SourceUniqueIdField = "SourceUniqueId";
        private const string SourceApplicationIdField = "SourceApplicationId";
        private const string SourceApplicationDataIdField = "SourceApplicationDataId";
        private const string SelectionField = "Selection";
        private const string SchemaVersionField = "SchemaVersion";

        /// <summary>
        /// Registers the TextNote link schema in the active Revit database when needed.
        /// </summary>
        /// <returns>Registered Revit schema definition.</returns>
        public static Schema GetOrCreateSchema()
        {
            // Reuse the schema already loaded for this GUID. The builder below runs only when no
            // such schema exists yet.
            Schema schema = Schema.Lookup(SchemaGuid);
            if (schema != null)
                return schema;

            using (var builder = new SchemaBuilder(SchemaGuid))
            {
                builder.SetSchemaName("LiraResultsViewerTextNoteLink");
                builder.SetDocumentation(
                    "Links a TextNote managed by LiraResultsViewer to its source DirectShape.");
                // Public access lets any add-in read and overwrite these fields on the notes.
                builder.SetReadAccessLevel(AccessLevel.Public);
                builder.SetWriteAccessLevel(AccessLevel.Public);
                builder.AddSimpleField(SourceUniqueIdField, typeof(string));
                builder.AddSimpleField(SourceApplicationIdField, typeof(string));
                builder.AddSimpleField(SourceApplicationDataIdField, typeof(string));
                builder.AddSimpleField(SelectionField, typeof(string));
                // Write always stores 1 here. TryRead does not check the version.
                builder.AddSimpleField(SchemaVersionField, typeof(int));
                return builder.Finish();
            }
        }

        /// <summary>
        /// Writes the source link and selection key into a TextNote.
        /// </summary>
        /// <param name="note">TextNote to mark as managed by the plugin.</param>
        /// <param name="source">Source packet containing result values.</param>
        /// <param name="selection">Key of the displayed parameters, "primary|extra".</param>
        /// <param name="schema">Registered plugin schema.</param>
        public static void Write(TextNote note, DirectShape source, string selection, Schema schema)
        {
            var entity = new Entity(schema);
            entity.Set(schema.GetField(SourceUniqueIdField), source.UniqueId);
            // Nulls are written as empty strings, so every string field always holds a value.
            entity.Set(schema.GetField(SourceApplicationIdField), source.ApplicationId ?? string.Empty);
            entity.Set(schema.GetField(SourceApplicationDataIdField), source.ApplicationDataId ?? string.Empty);
            // The selection key is written but TryRead never reads it back.
            entity.Set(schema.GetField(SelectionField), selection ?? string.Empty);
            entity.Set(schema.GetField(SchemaVersionField), 1);
            // This modifies the element, so it needs an open transaction. It replaces any entity
            // of this schema already on the note.
            note.SetEntity(entity);
        }

        /// <summary>
        /// Reads the source link from a TextNote when the plugin schema is present.
        /// </summary>
        /// <param name="note">TextNote to inspect.</param>
        /// <param name="schema">Registered plugin schema.</param>
        /// <param name="link">Returned source link when present.</param>
        /// <returns><c>true</c> when the TextNote contains a valid link; otherwise <c>false</c>.</returns>
        public static bool TryRead(TextNote note, Schema schema, out ResultsTextNoteLink link)
        {
            link = null;
            Entity entity = note.GetEntity(schema);
            // GetEntity returns an invalid entity rather than null when the note has no data for
            // this schema. That is how unmanaged notes are told apart.
            if (!entity.IsValid())
                return false;

            // Only the three source identifiers are read back. Selection and SchemaVersion are
            // ignored here.
            link = new ResultsTextNoteLink(
                entity.Get<string>(schema.GetField(SourceUniqueIdField)),
                entity.Get<string>(schema.GetField(SourceApplicationIdField)),
                entity.Get<string>(schema.GetField(SourceApplicationDataIdField)));
            return true;
        }
    }

    /// <summary>
    /// Immutable DirectShape reference persisted with a managed annotation TextNote.
    /// </summary>
    internal sealed class ResultsTextNoteLink
    {
        /// <summary>
        /// Creates a persisted source link.
        /// </summary>
        /// <param name="sourceUniqueId">Source DirectShape UniqueId.</param>
        /// <param name="sourceApplicationId">Source DirectShape ApplicationId.</param>
        /// <param name="sourceApplicationDataId">Source DirectShape ApplicationDataId.</param>
        public ResultsTextNoteLink(
            string sourceUniqueId,
            string sourceApplicationId,
            string sourceApplicationDataId)
        {
            // Nulls become empty strings, so consumers never see a null identifier.
            SourceUniqueId = sourceUniqueId ?? string.Empty;
            SourceApplicationId = sourceApplicationId ?? string.Empty;
            SourceApplicationDataId = sourceApplicationDataId ?? string.Empty;
        }

        /// <summary>
        /// Primary explicit identity of the source DirectShape.
        /// </summary>
        public string SourceUniqueId { get; }

        /// <summary>
        /// Source DirectShape ApplicationId.
        /// </summary>
        public string SourceApplicationId { get; }

        /// <summary>
        /// Source DirectShape ApplicationDataId.
        /// </summary>
        public string SourceApplicationDataId { get; }
    }
}
