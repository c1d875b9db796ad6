using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace DirectShapeResultText
{
    /// <summary>
    /// Читает связь TextNote, записанную плагином LiraResultsViewer, чтобы его подписи тех же DirectShape
    /// обновлялись, а не дублировались.
    /// </summary>
    internal static class LiraResultsViewerTextNoteLinkReader
    {
        /// <summary>
        /// GUID схемы связи TextNote плагина LiraResultsViewer.
        /// </summary>
        internal static readonly Guid SchemaGuid = new Guid("2C1865EB-713F-49A1-B846-1D6FA4560F86");

        private const string SourceUniqueIdField = "SourceUniqueId";
        private const string SourceApplicationIdField = "SourceApplicationId";
        private const string SourceApplicationDataIdField = "SourceApplicationDataId";

        /// <summary>
        /// Читает связь из TextNote плагина LiraResultsViewer.
        /// </summary>
        /// <param name="note">TextNote для проверки.</param>
        /// <param name="schema">Схема связи LiraResultsViewer.</param>
        /// <param name="link">Прочитанная связь.</param>
        /// <returns>true, если TextNote несёт связь.</returns>
        public static bool TryRead(TextNote note, Schema schema, out TextNoteLink link)
        {
            link = null;
            Entity entity = note.GetEntity(schema);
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
}
