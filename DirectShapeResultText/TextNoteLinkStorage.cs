using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace DirectShapeResultText
{
    /// <summary>
    /// Хранит и читает связь TextNote мозаики результатов с исходной DirectShape.
    /// </summary>
    internal static class TextNoteLinkStorage
    {
        /// <summary>
        /// GUID схемы связи. Его читает LiraResultsViewer; после создания подписей не менять.
        /// </summary>
        internal static readonly Guid SchemaGuid = new Guid("6F13F4ED-EAF4-4BF0-9A71-1DEBC26E1BBB");

        /// <summary>
        /// These are the stored field names of the schema. Readers look fields up by these names,
        /// so they must stay as they were registered.
        /// </summary>
        private const string SourceUniqueIdField = "SourceUniqueId";
        private const string SourceApplicationIdField = "SourceApplicationId";
        private const string SourceApplicationDataIdField = "SourceApplicationDataId";
        private const string SelectionField = "Selection";
        private const string SchemaVersionField = "SchemaVersion";

        /// <summary>
        /// Регистрирует схему связи TextNote, если её ещё нет.
        /// </summary>
        /// <returns>Схема связи.</returns>
        public static Schema GetOrCreateSchema()
        {
            // A schema with this GUID stays registered once it exists, so it is reused here.
            // Changing the fields below does not alter a schema that is already registered.
            Schema schema = Schema.Lookup(SchemaGuid);
            if (schema != null)
            {
                return schema;
            }

            using (var builder = new SchemaBuilder(SchemaGuid))
            {
                builder.SetSchemaName("DirectShapeResultTextNoteLink");
                builder.SetDocumentation("Связь TextNote мозаики результатов с исходной DirectShape.");
                // Public read and write access lets other add-ins, such as LiraResultsViewer, read
                // and rewrite these entities.
                builder.SetReadAccessLevel(AccessLevel.Public);
                builder.SetWriteAccessLevel(AccessLevel.Public);
                builder.AddSimpleField(SourceUniqueIdField, typeof(string));
                builder.AddSimpleField(SourceApplicationIdField, typeof(string));
                builder.AddSimpleField(SourceApplicationDataIdField, typeof(string));
                builder.AddSimpleField(SelectionField, typeof(string));
                builder.AddSimpleField(SchemaVersionField, typeof(int));
                return builder.Finish();
            }
        }

        /// <summary>
        /// Записывает в TextNote связь с DirectShape и ключ выбранного результата.
        /// </summary>
        /// <param name="note">TextNote мозаики.</param>
        /// <param name="source">Исходная DirectShape.</param>
        /// <param name="selection">Ключ выбранного результата.</param>
        /// <param name="schema">Схема связи.</param>
        public static void Write(TextNote note, DirectShape source, string selection, Schema schema)
        {
            var entity = new Entity(schema);
            entity.Set(schema.GetField(SourceUniqueIdField), source.UniqueId);
            // Missing ids are stored as empty strings, so readers get an empty value rather than
            // null for these fields.
            entity.Set(schema.GetField(SourceApplicationIdField), source.ApplicationId ?? string.Empty);
            entity.Set(schema.GetField(SourceApplicationDataIdField), source.ApplicationDataId ?? string.Empty);
            entity.Set(schema.GetField(SelectionField), selection ?? string.Empty);
            // The version written here is always 1. TryRead neither checks it nor returns
            // Selection.
            entity.Set(schema.GetField(SchemaVersionField), 1);
            note.SetEntity(entity);
        }

        /// <summary>
        /// Читает связь TextNote с DirectShape.
        /// </summary>
        /// <param name="note">TextNote для проверки.</param>
        /// <param name="schema">Схема связи.</param>
        /// <param name="link">Прочитанная связь.</param>
        /// <returns>true, если TextNote несёт связь.</returns>
        public static bool TryRead(TextNote note, Schema schema, out TextNoteLink link)
        {
            link = null;
            Entity entity = note.GetEntity(schema);
            // A note without this entity yields an invalid Entity rather than null, so validity is
            // the presence test.
            if (!entity.IsValid())
            {
                return false;
            }

            link = new TextNoteLink(
                entity.Get<string>(schema.GetField(SourceUniqueIdField)),
                entity.Get<string>(schema.GetField(SourceApplicationIdField)),
                entity.Get<string>(schema.GetField(SourceApplicationDataIdField)));
            return true;
        }
    }

    /// <summary>
    /// Ссылка TextNote на исходную DirectShape.
    /// </summary>
    internal sealed class TextNoteLink
    {
        /// <summary>
        /// Null ids become empty strings, so callers can compare these properties without null
        /// checks.
        /// </summary>
        public TextNoteLink(string sourceUniqueId, string sourceApplicationId, string sourceApplicationDataId)
        {
            SourceUniqueId = sourceUniqueId ?? string.Empty;
            SourceApplicationId = sourceApplicationId ?? string.Empty;
            SourceApplicationDataId = sourceApplicationDataId ?? string.Empty;
        }

        public string SourceUniqueId { get; }

        public string SourceApplicationId { get; }

        public string SourceApplicationDataId { get; }
    }
}
