/*
 * Stores LIRA results on Revit elements through Extensible Storage, with one schema per result
 * kind, each found by a fixed GUID and built on first use. Reinforcement results arrive as a ready
 * numeric map. The other kinds arrive as a text payload that ParsePayload splits into rows and
 * name=value assignments, sorting numbers and leftover text into two case-insensitive maps. Every
 * entity also carries the common fields filled by CreateEntity. Each Replace method overwrites the
 * element's entity for its schema, or deletes it when there is nothing to store, and returns
 * whether it wrote. SetEntity and DeleteEntity change the document, so callers need an open
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace CreateDirectShapes
{
    internal static class LiraExtensibleStorageService
    {
        /// <summary>
        /// Written into every entity's FormatVersion field by CreateEntity.
        /// </summary>
        private const int FormatVersion = 1;

        private const string VersionField = "FormatVersion";
        private const string ElementNumberField = "ElementNumber";
        internal const string ElementKindField = "ElementKind";
        private const string SourceFileField = "SourceFile";
        private const string UpdatedUtcField = "UpdatedUtc";
        internal const string ValuesField = "Values";
        internal const string NumericValuesField = "NumericValues";
        internal const string TextValuesField = "TextValues";
        internal const string LoadCasesField = "LoadCases";

        /// <summary>
        /// Schema.Lookup finds stored data by these GUIDs, so changing one leaves entities already
        /// written under the old GUID out of reach of this class.
        /// </summary>
        internal static readonly Guid ReinforcementSchemaGuid = new Guid("337E9871-84CD-4FD3-90BF-E7A4DAA2534C");
        private static readonly Guid SectionsSchemaGuid = new Guid("421BBFFF-539D-4E5A-A468-637E681DBE11");
        internal static readonly Guid ForcesSchemaGuid = new Guid("D947D8CB-F5E4-4231-9DBC-AC49C0C1A693");
        private static readonly Guid ForceExtremaSchemaGuid = new Guid("2D96E78B-641D-459E-BC56-0AE806CE8AB9");
        internal static readonly Guid RsuSchemaGuid = new Guid("35F37273-0AED-43BD-B94B-541203B7016A");
        private static readonly Guid RsuExtremaSchemaGuid = new Guid("33E7870D-4112-4A65-B524-A2838D522045");
        internal static readonly Guid RsnSchemaGuid = new Guid("FE599088-4026-45E7-9E02-A9EDE64D7A24");
        internal static readonly Guid RsnExtremaSchemaGuid = new Guid("9E68992C-D62C-44A0-B613-8EEB32CF5D78");

        /// <summary>
        /// Returns false after deleting the existing entity when values is null or empty, and true
        /// after replacing it otherwise.
        /// </summary>
        public static bool ReplaceReinforcement(
            Element element,
            int elementNumber,
            string elementKind,
            string sourceFile,
            IReadOnlyDictionary<string, double> values)
        {
            // The schema is obtained even on the delete path because DeleteEntity needs it to know
            // which entity to remove.
            Schema schema = GetOrCreateReinforcementSchema();
            if (values == null || values.Count == 0)
            {
                element.DeleteEntity(schema);
                return false;
            }

            Entity entity = CreateEntity(schema, elementNumber, elementKind, sourceFile);
            // The sorted copy uses a case-insensitive comparer, so keys "as1" and "AS1" collapse
            // into one entry and the later value wins.
            IDictionary<string, double> orderedValues =
                new SortedDictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, double> item in values)
                orderedValues[item.Key] = item.Value;

            // The map field was built with a Number spec, so Set needs a unit; General stores the
            // numbers unconverted.
            entity.Set(schema.GetField(ValuesField), orderedValues, UnitTypeId.General);
            element.SetEntity(entity);
            return true;
        }

        public static bool ReplaceSections(
            Element element,
            int elementNumber,
            string elementKind,
            string sourceFile,
            string payload)
        {
            return ReplacePayload(
                element,
                GetOrCreateSectionsSchema(),
                elementNumber,
                elementKind,
                sourceFile,
                payload,
                null);
        }

        public static bool ReplaceForces(
            Element element,
            int elementNumber,
            string elementKind,
            string sourceFile,
            string payload,
            string loadCases)
        {
            // Load cases arrive as one string split on ", ", e.g. "1, 2, 5" becomes ["1","2","5"];
            // only the forces schema has a field to hold them.
            return ReplacePayload(
                element,
                GetOrCreateForcesSchema(),
                elementNumber,
                elementKind,
                sourceFile,
                payload,
                SplitValues(loadCases, ", "));
        }

        public static bool ReplaceForceExtrema(
            Element element,
            int elementNumber,
            string elementKind,
            string sourceFile,
            string payload)
        {
            return ReplacePayload(
                element,
                GetOrCreateForceExtremaSchema(),
                elementNumber,
                elementKind,
                sourceFile,
                payload,
                null);
        }

        public static bool ReplaceRsu(
            Element element,
            int elementNumber,
            string elementKind,
            string sourceFile,
            string payload)
        {
            return ReplacePayload(
                element,
                GetOrCreateRsuSchema(),
                elementNumber,
                elementKind,
                sourceFile,
                payload,
                null);
        }

        public static bool ReplaceRsuExtrema(
            Element element,
            int elementNumber,
            string elementKind,
            string sourceFile,
            string payload)
        {
            return ReplacePayload(
                element,
                GetOrCreateRsuExtremaSchema(),
                elementNumber,
                elementKind,
                sourceFile,
                payload,
                null);
        }

        public static bool ReplaceRsn(
            Element element,
            int elementNumber,
            string elementKind,
            string sourceFile,
            string payload)
        {
            return ReplacePayload(
                element,
                GetOrCreateRsnSchema(),
                elementNumber,
                elementKind,
                sourceFile,
                payload,
                null);
        }

        public static bool ReplaceRsnExtrema(
            Element element,
            int elementNumber,
            string elementKind,
            string sourceFile,
            string payload)
        {
            return ReplacePayload(
                element,
                GetOrCreateRsnExtremaSchema(),
                elementNumber,
                elementKind,
                sourceFile,
                payload,
                null);
        }

        /// <summary>
        /// Visits only DirectShape elements and only schemas already known to the session, and
        /// returns how many entities were removed across all of them.
        /// </summary>
        public static int DeleteAllEntities(Document document)
        {
            if (document == null)
                throw new ArgumentNullException("document");

            List<Schema> schemas = GetExistingSchemas();
            if (schemas.Count == 0)
                return 0;

            int deletedCount = 0;
            foreach (DirectShape element in new FilteredElementCollector(document).OfClass(typeof(DirectShape)))
            {
                foreach (Schema schema in schemas)
                {
                    // Checking validity first skips elements without data, so the count reflects
                    // only real deletions.
                    if (!element.GetEntity(schema).IsValid())
                        continue;

                    if (element.DeleteEntity(schema))
                        deletedCount++;
                }
            }

            return deletedCount;
        }

        /// <summary>
        /// A null, empty or whitespace payload deletes the element's entity for this schema and
        /// returns false; otherwise the entity is rebuilt from scratch, so no values from a
        /// previous import survive.
        /// </summary>
        private static bool ReplacePayload(
            Element element,
            Schema schema,
            int elementNumber,
            string elementKind,
            string sourceFile,
            string payload,
            IList<string> loadCases)
        {
            if (string.IsNullOrWhiteSpace(payload))
            {
                element.DeleteEntity(schema);
                return false;
            }

            SortedDictionary<string, double> numericValues =
                new SortedDictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            SortedDictionary<string, string> textValues =
                new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            ParsePayload(payload, numericValues, textValues);

            Entity entity = CreateEntity(schema, elementNumber, elementKind, sourceFile);
            // Entity.Set is generic over the field value type, so the sorted maps are passed
            // through IDictionary-typed locals, the type a map field takes.
            IDictionary<string, double> numericStorage = numericValues;
            IDictionary<string, string> textStorage = textValues;
            entity.Set(schema.GetField(NumericValuesField), numericStorage, UnitTypeId.General);
            entity.Set(schema.GetField(TextValuesField), textStorage);

            // GetField returns null when the schema has no LoadCases field, which is every payload
            // schema except forces; a null list is stored as empty.
            Field loadCasesField = schema.GetField(LoadCasesField);
            if (loadCasesField != null)
                entity.Set(loadCasesField, loadCases ?? new List<string>());

            element.SetEntity(entity);
            return true;
        }

        /// <summary>
        /// Builds an entity with only the common fields set; callers add the result fields and
        /// attach it. A null kind is stored as empty text.
        /// </summary>
        private static Entity CreateEntity(Schema schema, int elementNumber, string elementKind, string sourceFile)
        {
            Entity entity = new Entity(schema);
            entity.Set(schema.GetField(VersionField), FormatVersion);
            entity.Set(schema.GetField(ElementNumberField), elementNumber);
            entity.Set(schema.GetField(ElementKindField), elementKind ?? string.Empty);
            entity.Set(schema.GetField(SourceFileField), GetSourceFile(sourceFile));
            entity.Set(
                schema.GetField(UpdatedUtcField),
                DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            return entity;
        }

        /// <summary>
        /// Example: "N=1.5; Name=A | N=2; x" has two rows, giving Row.0001.N=1.5 and Row.0002.N=2
        /// as numbers, Row.0001.Name="A" as text, and Row.0002.Value="x" as text. A single-row
        /// payload gets no "Row.nnnn." prefix.
        /// </summary>
        private static void ParsePayload(
            string payload,
            IDictionary<string, double> numericValues,
            IDictionary<string, string> textValues)
        {
            string[] rows = SplitValues(payload, " | ").ToArray();
            for (int i = 0; i < rows.Length; i++)
            {
                string prefix = rows.Length > 1 ? "Row." + (i + 1).ToString("D4", CultureInfo.InvariantCulture) + "." : string.Empty;
                foreach (string assignment in SplitValues(rows[i], "; "))
                {
                    int separatorIndex = assignment.IndexOf('=');
                    // No '=' or a leading '=' (as in "=5") stores the whole assignment text under
                    // the row's Value key.
                    if (separatorIndex <= 0)
                    {
                        AddUnique(textValues, prefix + "Value", assignment);
                        continue;
                    }

                    string name = assignment.Substring(0, separatorIndex).Trim();
                    string value = assignment.Substring(separatorIndex + 1).Trim();
                    string key = prefix + name;
                    double number;
                    // Invariant culture with NumberStyles.Float rejects a comma decimal such as
                    // "1,5", which is then kept as text.
                    if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                        AddUnique(numericValues, key, number);
                    else
                        AddUnique(textValues, key, value);
                }
            }
        }

        /// <summary>
        /// Duplicate keys get ".2", ".3" and so on, e.g. a second "N" becomes "N.2". The map's
        /// case-insensitive comparer means "n" after "N" also becomes "n.2". A blank key becomes
        /// "Value".
        /// </summary>
        private static void AddUnique<T>(IDictionary<string, T> values, string key, T value)
        {
            string baseKey = string.IsNullOrWhiteSpace(key) ? "Value" : key;
            string uniqueKey = baseKey;
            int suffix = 2;
            while (values.ContainsKey(uniqueKey))
            {
                uniqueKey = baseKey + "." + suffix.ToString(CultureInfo.InvariantCulture);
                suffix++;
            }

            values[uniqueKey] = value;
        }

        /// <summary>
        /// The separator includes its spaces, so "1, 2,3" splits into ["1","2,3"]. Pieces are
        /// trimmed, blanks are dropped, and null or whitespace input gives an empty list.
        /// </summary>
        private static IList<string> SplitValues(string value, string separator)
        {
            if (string.IsNullOrWhiteSpace(value))
                return new List<string>();

            return value.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries)
                .Select(item => item.Trim())
                .Where(item => item.Length > 0)
                .ToList();
        }

        /// <summary>
        /// Stores an absolute path when the text resolves to one; text that GetFullPath rejects is
        /// kept as given.
        /// </summary>
        private static string GetSourceFile(string sourceFile)
        {
            if (string.IsNullOrWhiteSpace(sourceFile))
                return string.Empty;

            try
            {
                return Path.GetFullPath(sourceFile);
            }
            catch
            {
                return sourceFile;
            }
        }

        /// <summary>
        /// Builds the reinforcement schema only when Lookup finds none; Finish registers it, so
        /// later calls return the same schema.
        /// </summary>
        private static Schema GetOrCreateReinforcementSchema()
        {
            Schema schema = Schema.Lookup(ReinforcementSchemaGuid);
            if (schema != null)
                return schema;

            using (SchemaBuilder builder = CreateSchemaBuilder(
                ReinforcementSchemaGuid,
                "Lira_Reinforcement",
                "Lira.Reinforcement: structured reinforcement results for a LIRA element."))
            {
                AddCommonFields(builder);
                FieldBuilder valuesField = builder.AddMapField(ValuesField, typeof(string), typeof(double));
                valuesField.SetSpec(SpecTypeId.Number);
                valuesField.SetDocumentation("Case-insensitive keys such as Total.AS1 or Section.1.Strength.PERC and their numeric values.");
                return builder.Finish();
            }
        }

        private static Schema GetOrCreateSectionsSchema()
        {
            return GetOrCreatePayloadSchema(
                SectionsSchemaGuid,
                "Lira_Sections",
                "Lira.Sections: section properties for a LIRA element.",
                false);
        }

        private static Schema GetOrCreateForcesSchema()
        {
            return GetOrCreatePayloadSchema(
                ForcesSchemaGuid,
                "Lira_Forces",
                "Lira.Forces: load-case forces for a LIRA element.",
                true);
        }

        private static Schema GetOrCreateForceExtremaSchema()
        {
            return GetOrCreatePayloadSchema(
                ForceExtremaSchemaGuid,
                "Lira_ForceExtrema",
                "Lira.ForceExtrema: minimum and maximum force results for a LIRA element.",
                false);
        }

        private static Schema GetOrCreateRsuSchema()
        {
            return GetOrCreatePayloadSchema(
                RsuSchemaGuid,
                "Lira_RSU",
                "Lira.RSU: design combination forces for a LIRA element.",
                false);
        }

        private static Schema GetOrCreateRsuExtremaSchema()
        {
            return GetOrCreatePayloadSchema(
                RsuExtremaSchemaGuid,
                "Lira_RSUExtrema",
                "Lira.RSUExtrema: minimum and maximum design combination forces for a LIRA element.",
                false);
        }

        private static Schema GetOrCreateRsnSchema()
        {
            return GetOrCreatePayloadSchema(
                RsnSchemaGuid,
                "Lira_RSN",
                "Lira.RSN: load combination forces for a LIRA element.",
                false);
        }

        private static Schema GetOrCreateRsnExtremaSchema()
        {
            return GetOrCreatePayloadSchema(
                RsnExtremaSchemaGuid,
                "Lira_RSNExtrema",
                "Lira.RSNExtrema: minimum and maximum load combination forces for a LIRA element.",
                false);
        }

        /// <summary>
        /// An existing schema is returned as it is, whatever includeLoadCases says, which is why
        /// ReplacePayload checks for a missing LoadCases field.
        /// </summary>
        private static Schema GetOrCreatePayloadSchema(
            Guid schemaGuid,
            string schemaName,
            string documentation,
            bool includeLoadCases)
        {
            Schema schema = Schema.Lookup(schemaGuid);
            if (schema != null)
                return schema;

            using (SchemaBuilder builder = CreateSchemaBuilder(schemaGuid, schemaName, documentation))
            {
                AddCommonFields(builder);
                FieldBuilder numericValues = builder.AddMapField(NumericValuesField, typeof(string), typeof(double));
                numericValues.SetSpec(SpecTypeId.Number);
                numericValues.SetDocumentation("Numeric result values keyed by row and result name.");

                builder.AddMapField(TextValuesField, typeof(string), typeof(string))
                    .SetDocumentation("Text result values keyed by row and result name.");

                if (includeLoadCases)
                {
                    builder.AddArrayField(LoadCasesField, typeof(string))
                        .SetDocumentation("Load-case numbers represented in the force results.");
                }

                return builder.Finish();
            }
        }

        private static SchemaBuilder CreateSchemaBuilder(Guid schemaGuid, string schemaName, string documentation)
        {
            SchemaBuilder builder = new SchemaBuilder(schemaGuid);
            builder.SetSchemaName(schemaName);
            // Public read and write access lets code outside this add-in read and change the
            // stored data.
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.SetDocumentation(documentation);
            return builder;
        }

        private static void AddCommonFields(SchemaBuilder builder)
        {
            builder.AddSimpleField(VersionField, typeof(int))
                .SetDocumentation("Storage format version.");
            builder.AddSimpleField(ElementNumberField, typeof(int))
                .SetDocumentation("Finite-element number in the LIRA model.");
            builder.AddSimpleField(ElementKindField, typeof(string))
                .SetDocumentation("DirectShape kind: Bar, Plate, or Unknown.");
            builder.AddSimpleField(SourceFileField, typeof(string))
                .SetDocumentation("Full path of the source LIRA model.");
            builder.AddSimpleField(UpdatedUtcField, typeof(string))
                .SetDocumentation("UTC timestamp in ISO 8601 format.");
        }

        /// <summary>
        /// Lookup returns null for schemas not yet created or loaded, and those are dropped; an
        /// empty list makes DeleteAllEntities return 0 without scanning the model.
        /// </summary>
        private static List<Schema> GetExistingSchemas()
        {
            return new[]
            {
                ReinforcementSchemaGuid,
                SectionsSchemaGuid,
                ForcesSchemaGuid,
                ForceExtremaSchemaGuid,
                RsuSchemaGuid,
                RsuExtremaSchemaGuid,
                RsnSchemaGuid,
                RsnExtremaSchemaGuid
            }
            .Select(Schema.Lookup)
            .Where(schema => schema != null)
            .ToList();
        }
    }
}
