/*
 * Removes and creates project parameters that are stored in a shared parameter text file kept next
 * to the add-in assembly. DeleteLiraParameters unbinds every project definition whose name starts
 * with "Lira.", deletes the matching ParameterElements, then strips the same names from the file
 * and records each outcome in a report. EnsureIntegerParameters routes through EnsureParameters,
 * which points the application at that file for the duration of the call, creates missing
 * definitions and binds each one as an instance parameter on Entourage. Both entry points need an
 * open transaction, because they throw when the document is not modifiable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.Revit.DB;

namespace CreateDirectShapes
{
    /// <summary>
    /// Collects counts and up to eight warnings from one delete run, so that failures in single
    /// steps do not abort the run.
    /// </summary>
    internal sealed class LiraSharedParameterDeleteReport
    {
        public LiraSharedParameterDeleteReport(string sharedParameterFilePath)
        {
            SharedParameterFilePath = sharedParameterFilePath;
            Warnings = new List<string>();
        }

        public int ProjectBindingsRemoved { get; set; }
        public int ParameterElementsDeleted { get; set; }
        public int SharedParameterDefinitionsRemoved { get; set; }
        public int ExtensibleStorageEntitiesDeleted { get; set; }
        public bool SharedParameterFileDeleted { get; set; }
        public string SharedParameterFilePath { get; }
        public List<string> Warnings { get; }

        /// <summary>
        /// Blank warnings are dropped. Once eight are stored, later ones are silently ignored.
        /// </summary>
        public void AddWarning(string warning)
        {
            if (!string.IsNullOrWhiteSpace(warning) && Warnings.Count < 8)
            {
                Warnings.Add(warning);
            }
        }
    }

    internal static class LiraSharedParameterService
    {
        private const string SharedParameterFileName = "CreateDirectShapes_SharedParams.txt";
        private const string SharedParameterGroupName = "RDSD_Params";
        private const string LiraParameterPrefix = "Lira.";

        /// <summary>
        /// Runs three steps in order: binding removal, element deletion, then the file edit. A
        /// failure in one step is recorded as a warning and the later steps still run.
        /// </summary>
        public static LiraSharedParameterDeleteReport DeleteLiraParameters(Document document)
        {
            if (document == null)
            {
                throw new ArgumentNullException("document");
            }

            if (!document.IsModifiable)
            {
                throw new InvalidOperationException("Document must be modifiable to delete shared parameters.");
            }

            LiraSharedParameterDeleteReport report = new LiraSharedParameterDeleteReport(GetSharedParameterPath());
            BindingMap bindingMap = document.ParameterBindings;
            // The matching definitions are copied into a list first, so bindingMap.Remove runs
            // only after the binding map iteration has finished.
            List<Definition> projectDefinitions = CollectProjectLiraDefinitions(bindingMap);
            foreach (Definition definition in projectDefinitions)
            {
                try
                {
                    if (bindingMap.Remove(definition))
                    {
                        report.ProjectBindingsRemoved++;
                    }
                }
                catch (Exception ex)
                {
                    report.AddWarning("Не удалось удалить привязку параметра " + definition.Name + ": " + ex.Message);
                }
            }

            // Parameter elements are matched by the same ordinal "Lira." prefix, so elements whose
            // bindings were already removed above are still found.
            List<ElementId> parameterElementIds = new FilteredElementCollector(document)
                .OfClass(typeof(ParameterElement))
                .Cast<ParameterElement>()
                .Where(delegate(ParameterElement parameterElement)
                {
                    return IsLiraParameterName(parameterElement.Name);
                })
                .Select(delegate(ParameterElement parameterElement)
                {
                    return parameterElement.Id;
                })
                .ToList();

            if (parameterElementIds.Count > 0)
            {
                try
                {
                    // Revit returns every deleted id, including dependent elements, so this count
                    // can exceed parameterElementIds.Count.
                    ICollection<ElementId> deletedIds = document.Delete(parameterElementIds);
                    report.ParameterElementsDeleted = deletedIds.Count;
                }
                catch (Exception ex)
                {
                    report.AddWarning("Не удалось удалить элементы параметров в модели: " + ex.Message);
                }
            }

            // The file is edited even if earlier steps warned, because it lives outside the
            // document and the transaction does not roll it back.
            report.SharedParameterDefinitionsRemoved = DeleteLiraDefinitionsFromSharedParameterFile(report.SharedParameterFilePath, report);
            return report;
        }

        private static List<Definition> CollectProjectLiraDefinitions(BindingMap bindingMap)
        {
            List<Definition> definitions = new List<Definition>();
            DefinitionBindingMapIterator iterator = bindingMap.ForwardIterator();

            while (iterator.MoveNext())
            {
                Definition definition = iterator.Key as Definition;
                if (definition != null && IsLiraParameterName(definition.Name))
                {
                    definitions.Add(definition);
                }
            }

            return definitions;
        }

        /// <summary>
        /// Returns the number of PARAM lines removed. It returns 0 when the file is missing,
        /// nothing matched, or reading or writing failed.
        /// </summary>
        private static int DeleteLiraDefinitionsFromSharedParameterFile(string sharedParameterPath, LiraSharedParameterDeleteReport report)
        {
            if (string.IsNullOrWhiteSpace(sharedParameterPath) || !File.Exists(sharedParameterPath))
            {
                return 0;
            }

            string content;
            Encoding encoding;
            try
            {
                // The reader defaults to UTF-8 and detects a byte order mark. CurrentEncoding is
                // read after ReadToEnd so the file is written back in the encoding that was
                // actually detected.
                using (StreamReader reader = new StreamReader(sharedParameterPath, Encoding.UTF8, true))
                {
                    content = reader.ReadToEnd();
                    encoding = reader.CurrentEncoding;
                }
            }
            catch (Exception ex)
            {
                report.AddWarning("Не удалось прочитать файл метаданных shared parameters: " + ex.Message);
                return 0;
            }

            // If any CRLF appears, the whole file is rewritten with CRLF, so mixed line endings
            // are normalised.
            string lineBreak = content.Contains("\r\n") ? "\r\n" : "\n";
            // "\r\n" is listed before "\n" so a CRLF pair yields one break instead of an extra
            // empty line. A trailing newline leaves a final empty element, which Join restores.
            // For example, "a\nb\n" becomes ["a","b",""] and then "a\nb\n" again.
            string[] lines = content.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            List<string> remainingLines = new List<string>();
            int removedCount = 0;
            int remainingSharedParameterCount = 0;

            foreach (string line in lines)
            {
                if (IsLiraSharedParameterLine(line))
                {
                    removedCount++;
                    continue;
                }

                if (IsSharedParameterLine(line))
                {
                    remainingSharedParameterCount++;
                }

                remainingLines.Add(line);
            }

            // The file is left untouched when nothing matched, which keeps its timestamp and
            // encoding.
            if (removedCount == 0)
            {
                return 0;
            }

            try
            {
                // When no PARAM lines survive, the whole file is deleted, including its header and
                // GROUP lines. This happens only after at least one line was removed.
                if (remainingSharedParameterCount == 0)
                {
                    File.Delete(sharedParameterPath);
                    report.SharedParameterFileDeleted = true;
                }
                else
                {
                    File.WriteAllText(sharedParameterPath, string.Join(lineBreak, remainingLines), encoding);
                }
            }
            catch (Exception ex)
            {
                report.AddWarning("Не удалось обновить файл метаданных shared parameters: " + ex.Message);
                // A write or delete failure reports zero removed, even though the in-memory
                // filtering succeeded.
                return 0;
            }

            return removedCount;
        }

        /// <summary>
        /// A PARAM line in the shared parameter format is tab-separated as PARAM, GUID, NAME, and
        /// so on. For "PARAM\tg\tLira.X\t…" the split gives split[2] = "Lira.X", which matches.
        /// </summary>
        private static bool IsLiraSharedParameterLine(string line)
        {
            if (!IsSharedParameterLine(line))
            {
                return false;
            }

            string[] split = line.Split('\t');
            return split.Length > 2 && IsLiraParameterName(split[2]);
        }

        private static bool IsSharedParameterLine(string line)
        {
            // The prefix check includes the tab, so a line such as "PARAMX" or a "#" comment is
            // not counted.
            return !string.IsNullOrWhiteSpace(line) && line.StartsWith("PARAM\t", StringComparison.Ordinal);
        }

        /// <summary>
        /// Ordinal comparison makes the prefix case-sensitive, so "lira.X" does not match.
        /// </summary>
        private static bool IsLiraParameterName(string name)
        {
            return !string.IsNullOrWhiteSpace(name) && name.StartsWith(LiraParameterPrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Each name becomes an integer-spec definition. Duplicate and blank names are filtered
        /// later in EnsureParameters.
        /// </summary>
        public static void EnsureIntegerParameters(Document document, IEnumerable<string> names)
        {
            EnsureParameters(document, names.Select(delegate(string name)
            {
                return new SharedParameterDefinition(name, SpecTypeId.Int.Integer);
            }));
        }

        private static void EnsureParameters(Document document, IEnumerable<SharedParameterDefinition> definitions)
        {
            if (document == null)
            {
                throw new ArgumentNullException("document");
            }

            if (!document.IsModifiable)
            {
                throw new InvalidOperationException("Document must be modifiable to create shared parameters.");
            }

            // Null and blank entries are dropped. Duplicates are compared by exact name, and the
            // first definition for each name is kept, along with its spec type.
            List<SharedParameterDefinition> definitionList = definitions
                .Where(delegate(SharedParameterDefinition definition)
                {
                    return definition != null && !string.IsNullOrWhiteSpace(definition.Name);
                })
                .GroupBy(delegate(SharedParameterDefinition definition)
                {
                    return definition.Name;
                }, StringComparer.Ordinal)
                .Select(delegate(System.Linq.IGrouping<string, SharedParameterDefinition> group)
                {
                    return group.First();
                })
                .ToList();

            if (definitionList.Count == 0)
            {
                return;
            }

            Autodesk.Revit.ApplicationServices.Application application = document.Application;
            // Every parameter handled here is bound to this single category. If the document lacks
            // it, nothing is created.
            Category category = Category.GetCategory(document, BuiltInCategory.OST_Entourage);
            if (category == null)
            {
                throw new InvalidOperationException("Revit category Entourage was not found.");
            }

            CategorySet categories = application.Create.NewCategorySet();
            categories.Insert(category);
            // One instance binding is shared by all newly bound definitions in this call.
            InstanceBinding binding = application.Create.NewInstanceBinding(categories);

            BindingMap bindingMap = document.ParameterBindings;
            string externalDefinitionPath = GetSharedParameterPath();
            // An empty file is created beforehand so that OpenSharedParameterFile has a file at
            // this path to open.
            if (!File.Exists(externalDefinitionPath))
            {
                File.WriteAllText(externalDefinitionPath, string.Empty);
            }

            // The user's current shared parameter file setting is swapped out and restored in the
            // finally block, even when creation throws.
            string previousSharedParameterPath = application.SharedParametersFilename;
            application.SharedParametersFilename = externalDefinitionPath;
            try
            {
                DefinitionFile sharedParameterFile = application.OpenSharedParameterFile();
                if (sharedParameterFile == null)
                {
                    throw new InvalidOperationException("Shared parameter file could not be opened.");
                }

                // The indexer returns null for an absent group, in which case the group is created
                // once and reused for every new definition.
                DefinitionGroup group = sharedParameterFile.Groups[SharedParameterGroupName]
                    ?? sharedParameterFile.Groups.Create(SharedParameterGroupName);

                foreach (SharedParameterDefinition sharedParam in definitionList)
                {
                    Definition projectDefinition = FindDefinitionInProject(bindingMap, sharedParam.Name);
                    if (projectDefinition == null)
                    {
                        // The file is searched across all groups, not just RDSD_Params, so an
                        // existing definition with the same name is reused rather than duplicated.
                        Definition externalDefinition = FindDefinitionInSharedParameterFile(sharedParameterFile, sharedParam.Name);
                        if (externalDefinition == null)
                        {
                            ExternalDefinitionCreationOptions creationOptions = new ExternalDefinitionCreationOptions(sharedParam.Name, sharedParam.SpecType)
                            {
                                Visible = true
                            };
                            externalDefinition = group.Definitions.Create(creationOptions);
                        }

                        // Insert returns false when the definition is already bound, and ReInsert
                        // then overwrites that binding.
                        if (!bindingMap.Insert(externalDefinition, binding, GroupTypeId.Data))
                        {
                            bindingMap.ReInsert(externalDefinition, binding, GroupTypeId.Data);
                        }
                    }
                    else
                    {
                        // The parameter is already bound in the project, so only its categories
                        // are reconciled.
                        ElementBinding existingBinding = bindingMap[projectDefinition] as ElementBinding;
                        bool needsBindingUpdate = true;
                        InstanceBinding instanceBinding = existingBinding as InstanceBinding;
                        if (existingBinding != null && instanceBinding != null && existingBinding.Categories != null)
                        {
                            needsBindingUpdate = !existingBinding.Categories.Contains(category);
                        }

                        // An instance binding that lacks Entourage keeps its existing categories
                        // and gains Entourage. For example, {Walls} becomes {Walls, Entourage}.
                        if (needsBindingUpdate && instanceBinding != null && existingBinding.Categories != null)
                        {
                            existingBinding.Categories.Insert(category);
                            bindingMap.ReInsert(projectDefinition, existingBinding, GroupTypeId.Data);
                        }
                        else if (needsBindingUpdate)
                        {
                            // A binding that is not an instance binding, or that has no category
                            // set, is replaced entirely by the new Entourage-only instance
                            // binding.
                            bindingMap.ReInsert(projectDefinition, binding, GroupTypeId.Data);
                        }
                    }
                }
            }
            finally
            {
                application.SharedParametersFilename = previousSharedParameterPath;
            }
        }

        /// <summary>
        /// The file sits beside the executing assembly. When no directory is obtained from its
        /// location, the app domain base directory is used instead.
        /// </summary>
        private static string GetSharedParameterPath()
        {
            string assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (string.IsNullOrWhiteSpace(assemblyDirectory))
            {
                assemblyDirectory = AppDomain.CurrentDomain.BaseDirectory;
            }

            return Path.Combine(assemblyDirectory, SharedParameterFileName);
        }

        /// <summary>
        /// Walks the binding map linearly and returns the first definition with an exact ordinal
        /// name match, or null.
        /// </summary>
        private static Definition FindDefinitionInProject(BindingMap bindingMap, string name)
        {
            DefinitionBindingMapIterator iterator = bindingMap.ForwardIterator();
            while (iterator.MoveNext())
            {
                Definition definition = iterator.Key as Definition;
                if (definition != null && string.Equals(definition.Name, name, StringComparison.Ordinal))
                {
                    return definition;
                }
            }

            return null;
        }

        /// <summary>
        /// Groups are checked in file order. The first group whose definitions contain the name
        /// wins.
        /// </summary>
        private static Definition FindDefinitionInSharedParameterFile(DefinitionFile sharedParameterFile, string name)
        {
            foreach (DefinitionGroup group in sharedParameterFile.Groups)
            {
                Definition definition = group.Definitions[name];
                if (definition != null)
                {
                    return definition;
                }
            }

            return null;
        }

        /// <summary>
        /// Pairs a parameter name with the Revit spec type used when the external definition has to
        /// be created.
        /// </summary>
        private sealed class SharedParameterDefinition
        {
            public SharedParameterDefinition(string name, ForgeTypeId specType)
            {
                Name = name;
                SpecType = specType;
            }

            public string Name { get; }
            public ForgeTypeId SpecType { get; }
        }
    }
}
