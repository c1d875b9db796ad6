/*
 * Assigns each DirectShape visible in the active Revit view to a host element and exports the
 * pairs as a semicolon-separated CSV. Execute gathers the view's DirectShapes and hosts. It turns
 * each DirectShape into a DsInfo (solids, bounding box, sampled points, plane normal, line
 * direction) and each host into a HostGeomInfo (box, solids, distinct face normals). Each shape
 * then takes one of three paths: no plane normal goes to point-coverage and category scoring, a
 * steep plane searches only parallel walls with a slab-side priority, and a flatter plane takes
 * the best-aligned, category-weighted overlapping host. The CSV is named after the model,
 * unmatched shapes are selected, and a modal window reports counts and timing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QuaviBex.Abstractions;
using QuaviBex.RevitCommon;
using TextBox = System.Windows.Controls.TextBox;
using Transform = Autodesk.Revit.DB.Transform;

namespace Intersection
{
    [Transaction(TransactionMode.Manual)]
    public partial class CheckDsOwnershipCommand : IExternalCommand
    {
        /// <summary>
        /// ApplicationId value that marks DirectShapes from a particular importer.
        /// IsCreateDirectShapesDirectShape compares against it ordinally, and only
        /// FindBestHostForNonPlanarDs reads the resulting flag.
        /// </summary>
        private const string CREATE_DIRECT_SHAPES_APPLICATION_ID = "CreateDirectShapes.LiraModelImport";
        /// <summary>
        /// Largest bounding-box gap, in Revit internal feet, across which a DirectShape may still
        /// attach to a wall or, on the non-planar path, to any host. It also widens host boxes when
        /// counting covered points.
        /// </summary>
        private const double DIRECT_SHAPE_ATTACH_TOL_FT = 0.164042;
        /// <summary>
        /// Tolerance for deciding whether a DirectShape's box overlaps a floor's box in Z and in
        /// plan when looking for the slab that separates walls above from walls below.
        /// </summary>
        private const double SLAB_MATCH_TOL_FT = 0.164042;
        /// <summary>
        /// Dead band around a slab's mid-height: a shape bottom or wall centre within this distance
        /// of the split does not count as clearly above it.
        /// </summary>
        private const double SLAB_MIDPOINT_TOL_FT = 0.0164042;
        /// <summary>
        /// Distance below which two points count as the same when de-duplicating and a curve is too
        /// short to form a segment. It is also the minimum size for a fitted normal or line
        /// direction to be accepted.
        /// </summary>
        private const double DIRECT_SHAPE_POINT_TOL_FT = 1e-7;

        /// <summary>
        /// No transaction is opened, so the model is only read. The visible effects are the CSV
        /// file, the selection and the report window. The whole pipeline runs inside one try block,
        /// so any exception ends in an error report and Result.Failed instead of escaping to Revit.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var pluginTitle = PluginVersionInfo.FormatWindowTitle("Назначить хосты DS", typeof(CheckDsOwnershipCommand).Assembly);
            string error;
            // If the access check fails, the error text is shown and also returned through
            // message, and the command ends as Cancelled before any geometry is read.
            if (!QuaviBexRuntime.TryRequirePluginAccess(typeof(CheckDsOwnershipCommand).Assembly, "intersection", out _, out error))
            {
                message = error;
                TaskDialog.Show(pluginTitle, error);
                return Result.Cancelled;
            }

            var uidoc = commandData.Application.ActiveUIDocument;
            var doc = uidoc.Document;
            var view = uidoc.ActiveView;

            // The default button is No, so pressing Enter cancels. Any answer other than Yes
            // returns Cancelled below.
            var dlg = new TaskDialog(pluginTitle)
            {
                MainInstruction = "Выполнить анализ принадлежности DS?",
                MainContent = "Будет:\n" +
                              "  • просканированы видимые на активном виде DirectShape и конструкции,\n" +
                              "  • найден хост для каждого DS (или помечено как без хоста),\n" +
                              "  • записан CSV с именем текущего файла Revit в %appdata%\\QuaviBex_Data\\LIRA_PathReinf\\,\n" +
                              "  • выделены в модели DS без хоста.\n\n" +
                              "Продолжить?",
                CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                DefaultButton = TaskDialogResult.No
            };

            var tdResult = dlg.Show();
            if (tdResult != TaskDialogResult.Yes)
                return Result.Cancelled;

            // The stopwatch covers collection, matching and file writing. It is stopped before the
            // report window opens, so time spent reading the dialog is not counted.
            var sw = Stopwatch.StartNew();
            int dsCount = 0;
            int hostCount = 0;

            try
            {
                // ----------------------------
                // Collect elements by view (extended hosts)
                // ----------------------------
                IList<Element> hosts = GetHostElementsVisibleInView(doc, view);
                List<Element> directShapes = GetDirectShapesVisibleInView(doc, view);

                // Both counts come from the raw collections, so the summary reports elements seen
                // on the view even when some are later dropped for lacking geometry.
                hostCount = hosts.Count;
                dsCount = directShapes.Count;

                // ----------------------------
                // Build CSV output content (IN MEMORY + save to file)
                // ----------------------------
                var sb = new StringBuilder();
                // The header row is always written, so every early exit still produces a CSV with
                // at least this line. Pair rows are appended only after matching.
                sb.AppendLine("DS_Id;Host_Id");

                var unassignedDs = new List<ElementId>();

                // If no hosts or no DS - everything unassigned (if any DS)
                if (hosts.Count == 0 || directShapes.Count == 0)
                {
                    sw.Stop();
                    // With no hosts, every DirectShape is unassigned and selected. With hosts but
                    // no DirectShapes there is nothing to select, and the CSV holds only the
                    // header.
                    var csvPathNoGeom = SaveCsvToFile(doc, sb.ToString());

                    if (hosts.Count == 0 && directShapes.Count > 0)
                    {
                        foreach (var ds in directShapes)
                            unassignedDs.Add(ds.Id);

                        SafeSelectElements(uidoc, unassignedDs);
                    }

                    var textNoGeom = BuildSummaryText(csvPathNoGeom, view, hostCount, dsCount, pairsCount: 0, unassignedCount: unassignedDs.Count, elapsedMs: sw.ElapsedMilliseconds);
                    ShowReportWindow(textNoGeom);
                    return Result.Succeeded;
                }

                // A shape is kept only if it has a bounding box (from Revit or built from its
                // sampled points) and at least one solid, two sampled points or a plane normal.
                // The rest are added to unassignedDs just below.
                var dsInfos = directShapes
                    .Select(CreateDsInfo)
                    .Where(info => info.HasUsableGeometry && info.BBox != null)
                    .ToList();

                // unassignedDs is still empty at this point, so adding every DirectShape id here
                // does not count any shape twice.
                if (dsInfos.Count == 0)
                {
                    sw.Stop();
                    var csvPathNoGeom = SaveCsvToFile(doc, sb.ToString());

                    // Everything unassigned
                    foreach (var ds in directShapes)
                        unassignedDs.Add(ds.Id);

                    SafeSelectElements(uidoc, unassignedDs);

                    var textNoGeom = BuildSummaryText(csvPathNoGeom, view, hostCount, dsCount, 0, unassignedDs.Count, sw.ElapsedMilliseconds);
                    ShowReportWindow(textNoGeom);
                    return Result.Succeeded;
                }

                // DS without usable geometry stay unassigned
                var dsWithGeometry = new HashSet<ElementId>(dsInfos.Select(info => info.Element.Id));
                // Ids are checked against a HashSet, so this pass is linear in the number of
                // DirectShapes.
                foreach (var ds in directShapes)
                    if (!dsWithGeometry.Contains(ds.Id))
                        unassignedDs.Add(ds.Id);

                // Host info (bbox + solids + normals) cache by ElementId
                var hostInfos = new Dictionary<ElementId, HostGeomInfo>();

                // A host is kept only with a bounding box, at least one solid above 1e-6 volume,
                // and at least one planar face of area 0.1 or more. The checks run from cheapest
                // to costliest. The duplicate-id check keeps the first entry if the collection
                // repeats an element.
                foreach (var host in hosts)
                {
                    var hostBBox = GetBBoxSafe(host);
                    if (hostBBox == null)
                        continue;

                    var hostSolids = GetAllSolids(host);
                    if (hostSolids.Count == 0)
                        continue;

                    var hostNormals = GetHostMainNormals(hostSolids, minArea: 0.1);
                    if (hostNormals.Count == 0)
                        continue;

                    if (hostInfos.ContainsKey(host.Id))
                        continue;

                    hostInfos.Add(host.Id, new HostGeomInfo(host, hostBBox, hostSolids, hostNormals));
                }

                // If no host passed the geometry filters, nothing can be matched, so every
                // DirectShape is unassigned, including shapes that had usable geometry.
                if (hostInfos.Count == 0)
                {
                    sw.Stop();
                    var csvPathNoGeom = SaveCsvToFile(doc, sb.ToString());

                    // Everything unassigned
                    foreach (var ds in directShapes)
                        unassignedDs.Add(ds.Id);

                    SafeSelectElements(uidoc, unassignedDs);

                    var textNoGeom = BuildSummaryText(csvPathNoGeom, view, hostCount, dsCount, 0, unassignedDs.Count, sw.ElapsedMilliseconds);
                    ShowReportWindow(textNoGeom);
                    return Result.Succeeded;
                }

                // ----------------------------
                // Compute pairs DS -> Host (CSV uses RAW long IDs)
                // ----------------------------
                var pairs = new List<Tuple<ElementId, ElementId>>();

                // Each shape is routed by its main normal: none goes to the point-coverage scorer,
                // a steep plane to the wall search, anything else to the overlap search. Every
                // dsInfo ends up in exactly one of pairs or unassignedDs.
                foreach (var dsInfo in dsInfos)
                {
                    var normal = dsInfo.MainNormal;

                    if (normal == null)
                    {
                        // Without a plane normal, the host is chosen by box proximity, the share
                        // of sampled points inside the host box, and a category weight tied to the
                        // shape's main line direction.
                        var bestNonPlanarHostId = FindBestHostForNonPlanarDs(dsInfo, hostInfos.Values);
                        if (bestNonPlanarHostId != null)
                            pairs.Add(Tuple.Create(dsInfo.Element.Id, bestNonPlanarHostId));
                        else
                            unassignedDs.Add(dsInfo.Element.Id);

                        continue;
                    }

                    // IsDsVertical tests |normal.Z| < 0.5. A normal (0.8, 0, 0.6) gives 0.6 and
                    // goes to the non-vertical branch, while (0.95, 0, 0.31) gives 0.31 and is
                    // handled as a vertical plane.
                    var isVertical = IsDsVertical(normal, 0.5);

                    if (isVertical)
                    {
                        // bestPriority starts at int.MinValue, but the first accepted wall is
                        // taken through the bestHostId == null branch regardless of its priority.
                        ElementId bestHostId = null;
                        double bestScore = 0.0;
                        double bestDistance = double.PositiveInfinity;
                        int bestPriority = int.MinValue;
                        // The slab split is computed once per shape and reused for every wall. It
                        // is null when no floor overlaps the shape, and then every wall gets
                        // priority 0.
                        var slabSplit = FindRelevantSlabSplit(dsInfo, hostInfos.Values);

                        foreach (var kv in hostInfos)
                        {
                            var hostId = kv.Key;
                            var hostInfo = kv.Value;

                            var hostElem = hostInfo.HostElement;
                            // Only elements in the walls category are considered.
                            // GetWallMainNormal also returns null for elements that are not Wall
                            // instances, which skips them at the next check.
                            if (!IsWall(hostElem))
                                continue;

                            var wallNormal = GetWallMainNormal(hostElem);
                            if (wallNormal == null)
                                continue;

                            // The wall must be nearly parallel to the shape's plane: |dot| >= 0.9
                            // accepts up to about 25.8 degrees between the normals. The absolute
                            // value lets normals pointing either way match.
                            var dot = AbsDot(normal, wallNormal);
                            if (dot < 0.9)
                                continue;

                            var gapFt = BBoxDistance(hostInfo.BBox, dsInfo.BBox);
                            var touchesByBoxOrVolume = false;

                            // The costly Boolean intersection is tried only when the boxes already
                            // touch. A real volume overlap forces the gap to 0, so the wall ranks
                            // as touching.
                            if (gapFt <= 1e-6 && AnySolidsIntersect(hostInfo.Solids, dsInfo.Solids, 1e-6))
                            {
                                touchesByBoxOrVolume = true;
                                gapFt = 0.0;
                            }

                            // Allow attach also across a small gap (~0.05 m)
                            if (!touchesByBoxOrVolume && gapFt > DIRECT_SHAPE_ATTACH_TOL_FT)
                                continue;

                            // slabPriority is 1 when the wall lies on the same side of the nearest
                            // slab's mid-height as the shape's bottom, -1 on the opposite side,
                            // and 0 when this cannot be decided. It outranks every geometric
                            // tie-break below.
                            var slabPriority = GetWallSlabPriority(dsInfo, hostInfo, slabSplit);

                            if (bestHostId == null)
                            {
                                bestHostId = hostId;
                                bestScore = dot;
                                bestDistance = gapFt;
                                bestPriority = slabPriority;
                                continue;
                            }

                            // A higher slab priority wins outright and a lower one is rejected, so
                            // geometry only decides between walls of equal priority.
                            if (slabPriority > bestPriority)
                            {
                                bestHostId = hostId;
                                bestScore = dot;
                                bestDistance = gapFt;
                                bestPriority = slabPriority;
                                continue;
                            }

                            if (slabPriority < bestPriority)
                                continue;

                            // Gaps within 1e-6 count as touching. Among touching walls the
                            // better-aligned one wins, and a touching wall replaces a gapped best.
                            // Among gapped walls the smaller gap wins, and gaps equal within 1e-9
                            // fall back to alignment. A gapped wall never replaces a touching
                            // best, because that combination has no branch.
                            bool bestTouches = bestDistance <= 1e-6;
                            bool currentTouches = gapFt <= 1e-6;

                            if (bestTouches && currentTouches)
                            {
                                if (dot > bestScore)
                                {
                                    bestHostId = hostId;
                                    bestScore = dot;
                                    bestDistance = gapFt;
                                    bestPriority = slabPriority;
                                }
                            }
                            else if (!bestTouches && currentTouches)
                            {
                                bestHostId = hostId;
                                bestScore = dot;
                                bestDistance = gapFt;
                                bestPriority = slabPriority;
                            }
                            else if (!bestTouches && !currentTouches)
                            {
                                if (gapFt + 1e-9 < bestDistance)
                                {
                                    bestHostId = hostId;
                                    bestScore = dot;
                                    bestDistance = gapFt;
                                    bestPriority = slabPriority;
                                }
                                else if (Math.Abs(gapFt - bestDistance) < 1e-9 && dot > bestScore)
                                {
                                    bestHostId = hostId;
                                    bestScore = dot;
                                    bestDistance = gapFt;
                                    bestPriority = slabPriority;
                                }
                            }
                        }

                        if (bestHostId != null)
                            pairs.Add(Tuple.Create(dsInfo.Element.Id, bestHostId));
                        else
                            unassignedDs.Add(dsInfo.Element.Id);

                        continue;
                    }

                    // Not vertical DS -> any element by bbox intersection, best by planarity and category.
                    ElementId bestNonVerticalHostId = null;
                    // The score must be strictly above 0 to be taken, so a host is chosen only if
                    // at least one of its normals has a non-zero |dot| with the shape's normal. On
                    // equal scores the earlier host is kept.
                    double bestNonVerticalScore = 0.0;

                    foreach (var kv in hostInfos)
                    {
                        var hostId = kv.Key;
                        var hostInfo = kv.Value;

                        if (!BBoxIntersects(hostInfo.BBox, dsInfo.BBox))
                            continue;

                        var gapFt = BBoxDistance(hostInfo.BBox, dsInfo.BBox);
                        if (!AnySolidsIntersect(hostInfo.Solids, dsInfo.Solids, 1e-6) && gapFt > 1e-6)
                            continue;

                        // bestAligned is the largest |dot| between the shape's normal and any of
                        // the host's distinct normals. For a horizontal shape with normal (0, 0,
                        // 1) over a floor slab, the slab's top face gives 1.0.
                        double bestAligned = 0.0;
                        foreach (var hostN in hostInfo.MainNormals)
                        {
                            var dot = AbsDot(normal, hostN);
                            if (dot > bestAligned)
                                bestAligned = dot;
                        }

                        // With dsIsVertical false, floors and foundations weigh 2.0, framing 1.5,
                        // columns and walls 0.5, and others 1.0. A fully aligned floor scores 2.0
                        // and beats a fully aligned beam at 1.5.
                        var weight = GetCategoryWeight(hostInfo.HostElement, dsIsVertical: false);
                        var score = bestAligned * weight;

                        if (score > bestNonVerticalScore)
                        {
                            bestNonVerticalScore = score;
                            bestNonVerticalHostId = hostId;
                        }
                    }

                    if (bestNonVerticalHostId != null)
                        pairs.Add(Tuple.Create(dsInfo.Element.Id, bestNonVerticalHostId));
                    else
                        unassignedDs.Add(dsInfo.Element.Id);
                }

                // Build CSV lines (RAW long IDs)
                foreach (var p in pairs)
                {
                    // Each ElementId is written as its integer value, giving rows such as
                    // 123456;789012.
                    var dsRaw = p.Item1.ValueToLong();
                    var hostRaw = p.Item2.ValueToLong();

                    sb.Append(dsRaw);
                    sb.Append(";");
                    sb.Append(hostRaw);
                    sb.AppendLine();
                }

                // Save to file
                var csvText = sb.ToString();
                // File.WriteAllText replaces any existing file, so each run overwrites the CSV
                // left by the previous run on the same model.
                var csvPath = SaveCsvToFile(doc, csvText);

                sw.Stop();

                // Select unassigned DS in view
                SafeSelectElements(uidoc, unassignedDs);

                // Show report window
                var text = BuildSummaryText(csvPath, view, hostCount, dsCount, pairs.Count, unassignedDs.Count, sw.ElapsedMilliseconds);
                ShowReportWindow(text);

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // The error CSV keeps the header and adds lines starting with '#' that carry the
                // exception text. It is written under the same model-based name, so it replaces
                // any earlier result.
                sw.Stop();

                // Even on error, try to show debug window, maybe partial info
                var sbErr = new StringBuilder();
                sbErr.AppendLine("DS_Id;Host_Id");
                sbErr.AppendLine("# ERROR");
                sbErr.AppendLine("# " + ex.ToString());

                string csvPath;
                // Saving is wrapped on its own so that a failure to write the file is folded into
                // the report instead of hiding the original exception.
                try
                {
                    csvPath = SaveCsvToFile(doc, sbErr.ToString());
                }
                catch (Exception saveEx)
                {
                    csvPath = "(не записан: " + saveEx.Message + ")";
                }

                var text =
                    "ОШИБКА во время работы." + Environment.NewLine +
                    "Файл (для дебага) записан: " + csvPath + Environment.NewLine +
                    "Время до ошибки: " + sw.ElapsedMilliseconds + " мс" + Environment.NewLine + Environment.NewLine +
                    ex.ToString();

                ShowReportWindow(text);

                // The full exception text is also returned through message together with
                // Result.Failed.
                message = ex.ToString();
                return Result.Failed;
            }
        }

        /// <summary>
        /// Replaces the current selection with the given ids. A null or empty list leaves the
        /// existing selection untouched. Any exception from the selection call is swallowed, so a
        /// selection failure never turns a finished run into a failed one.
        /// </summary>
        private void SafeSelectElements(UIDocument uidoc, List<ElementId> ids)
        {
            try
            {
                if (ids != null && ids.Count > 0)
                    uidoc.Selection.SetElementIds(ids);
            }
            catch
            {
                // Ignore selection errors
            }
        }

        /// <summary>
        /// Formats the plain-text summary for normal and early-exit runs. The view name and numeric
        /// id come from the active view passed in, and the counts are passed straight through.
        /// </summary>
        private string BuildSummaryText(string filePath, View view, int hostCount, int dsCount, int pairsCount, int unassignedCount, long elapsedMs)
        {
            var sb = new StringBuilder();
            sb.AppendLine("DS -> Host экспорт завершён.");
            sb.AppendLine("Файл сохранён:");
            sb.AppendLine(filePath);
            sb.AppendLine();
            sb.AppendLine("Вид: " + view.Name + " (Id " + view.Id.ValueToLong() + ")");
            sb.AppendLine("Конструкций на виде: " + hostCount);
            sb.AppendLine("DirectShape на виде: " + dsCount);
            sb.AppendLine("Назначенных пар DS->Host: " + pairsCount);
            sb.AppendLine("DS без хоста: " + unassignedCount + " (они выделены в модели)");
            sb.AppendLine("Время выполнения: " + elapsedMs + " мс");
            return sb.ToString();
        }

        /// <summary>
        /// Writes the CSV as UTF-8 into a fixed folder under the roaming application-data
        /// directory. CreateDirectory does nothing when the folder already exists. IO exceptions
        /// propagate, reaching Execute's outer catch or the inner catch on the error path.
        /// </summary>
        private string SaveCsvToFile(Document doc, string csvText)
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuaviBex_Data", "LIRA_PathReinf");
            Directory.CreateDirectory(dir);

            var fileName = BuildCsvFileName(doc);

            var filePath = Path.Combine(dir, fileName);

            File.WriteAllText(filePath, csvText, Encoding.UTF8);

            return filePath;
        }

        /// <summary>
        /// The name comes from the document path, then its title, then a fixed placeholder. It is
        /// checked again after sanitizing, because a name made only of spaces or dots trims to
        /// empty. A model saved as Tower.rvt gives Tower.csv; an unsaved model with a blank title
        /// gives UnsavedRevitModel.csv.
        /// </summary>
        private static string BuildCsvFileName(Document doc)
        {
            string baseName = null;

            if (doc != null)
            {
                baseName = TryGetFileNameWithoutExtension(doc.PathName);

                if (string.IsNullOrWhiteSpace(baseName))
                    baseName = TryGetFileNameWithoutExtension(doc.Title);
            }

            if (string.IsNullOrWhiteSpace(baseName))
                baseName = "UnsavedRevitModel";

            baseName = SanitizeFileName(baseName);
            if (string.IsNullOrWhiteSpace(baseName))
                baseName = "UnsavedRevitModel";

            return baseName + ".csv";
        }

        /// <summary>
        /// Returns null for blank input. If Path.GetFileNameWithoutExtension returns a blank result
        /// or throws, the raw value is returned and left for SanitizeFileName to clean.
        /// </summary>
        private static string TryGetFileNameWithoutExtension(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            try
            {
                var fileName = Path.GetFileNameWithoutExtension(value);
                return string.IsNullOrWhiteSpace(fileName) ? value : fileName;
            }
            catch
            {
                return value;
            }
        }

        /// <summary>
        /// Each character the platform forbids in file names becomes an underscore, then
        /// surrounding whitespace and trailing dots are stripped; "A:B." becomes "A_B".
        /// </summary>
        private static string SanitizeFileName(string fileName)
        {
            foreach (var invalidChar in Path.GetInvalidFileNameChars())
                fileName = fileName.Replace(invalidChar, '_');

            return fileName.Trim().TrimEnd('.');
        }

        /// <summary>
        /// Shows the text in a read-only, selectable TextBox inside a resizable window. ShowDialog
        /// makes it modal, so Execute returns only after the user closes it.
        /// </summary>
        private void ShowReportWindow(string text)
        {
            var tb = new TextBox
            {
                Text = text,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                AcceptsReturn = true,
                AcceptsTab = false,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                Background = Brushes.White,
                Foreground = Brushes.Black,
                BorderThickness = new Thickness(10),
                Margin = new Thickness(10),
                IsReadOnly = true
            };

            var win = new Window
            {
                Title = PluginVersionInfo.FormatWindowTitle("DS -> Host экспорт", typeof(CheckDsOwnershipCommand).Assembly),
                Width = 500,
                Height = 360,
                Content = tb,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.CanResize,
                Topmost = false,
                Background = Brushes.White
            };

            win.ShowDialog();
        }

        // ---------------------------------------------------------------------
        // DS collection + info
        // ---------------------------------------------------------------------

        private static List<Element> GetDirectShapesVisibleInView(Document doc, View view)
        {
            // Passing the view id limits the collector to elements visible in that view, and
            // WhereElementIsNotElementType drops DirectShape types.
            var collector = new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(DirectShape))
                .WhereElementIsNotElementType();

            return collector.ToElements().ToList();
        }

        /// <summary>
        /// Per-shape geometry summary, built once by CreateDsInfo and read by every matching path.
        /// MainNormal comes from the largest planar face or, failing that, the largest triangle of
        /// sampled points. LineDirection comes from the longest free-curve segment or the farthest
        /// pair of points.
        /// </summary>
        private class DsInfo
        {
            public Element Element { get; }
            public List<Solid> Solids { get; }
            public BoundingBoxXYZ BBox { get; }
            public List<XYZ> GeometryPoints { get; }
            public XYZ MainNormal { get; } // null if not planar
            public XYZ LineDirection { get; }
            public bool IsCreateDirectShapesGeometry { get; }
            public bool HasUsableGeometry => Solids.Count > 0 || GeometryPoints.Count >= 2 || MainNormal != null;

            public DsInfo(
                Element element,
                List<Solid> solids,
                BoundingBoxXYZ bbox,
                List<XYZ> geometryPoints,
                XYZ mainNormal,
                XYZ lineDirection,
                bool isCreateDirectShapesGeometry)
            {
                Element = element;
                Solids = solids ?? new List<Solid>();
                BBox = bbox;
                GeometryPoints = geometryPoints ?? new List<XYZ>();
                MainNormal = mainNormal;
                LineDirection = lineDirection;
                IsCreateDirectShapesGeometry = isCreateDirectShapesGeometry;
            }
        }

        /// <summary>
        /// Per-host cache built once in Execute. MainNormals holds unit normals of large planar
        /// faces with near-parallel duplicates merged, so a box-shaped slab has three entries.
        /// </summary>
        private class HostGeomInfo
        {
            public Element HostElement { get; }
            public BoundingBoxXYZ BBox { get; }
            public List<Solid> Solids { get; }
            public List<XYZ> MainNormals { get; }

            public HostGeomInfo(
                Element hostElement,
                BoundingBoxXYZ bbox,
                List<Solid> solids,
                List<XYZ> mainNormals)
            {
                HostElement = hostElement;
                BBox = bbox;
                Solids = solids ?? new List<Solid>();
                MainNormals = mainNormals ?? new List<XYZ>();
            }
        }

        /// <summary>
        /// Accumulator filled by CollectDirectShapeGeometryRecursive. It holds solids with volume,
        /// points sampled from edges, meshes and curves, and segments taken only from free curves.
        /// </summary>
        private sealed class DirectShapeGeometryData
        {
            public List<Solid> Solids { get; } = new List<Solid>();
            public List<XYZ> Points { get; } = new List<XYZ>();
            public List<CurveSegment> CurveSegments { get; } = new List<CurveSegment>();
        }

        /// <summary>
        /// Straight chord between a curve's end points. Only its direction and length are used, in
        /// TryGetMainLineDirection.
        /// </summary>
        private sealed class CurveSegment
        {
            public XYZ Start { get; }
            public XYZ End { get; }

            public CurveSegment(XYZ start, XYZ end)
            {
                Start = start;
                End = end;
            }
        }

        /// <summary>
        /// Builds the DsInfo from one geometry pass. The bounding box falls back to the sampled
        /// points when Revit gives none. The normal falls back from solid faces to the point cloud,
        /// so a flat mesh without solids can still get a plane.
        /// </summary>
        private static DsInfo CreateDsInfo(Element element)
        {
            var dsGeom = GetDirectShapeGeometryData(element);
            var bbox = GetBBoxSafe(element) ?? CreateBoundingBoxFromPoints(dsGeom.Points);
            var dsNormal = TryGetDsMainNormal(dsGeom.Solids);
            if (dsNormal == null)
                dsNormal = TryGetPointCloudMainNormal(dsGeom.Points);

            var lineDirection = TryGetMainLineDirection(dsGeom.CurveSegments, dsGeom.Points);

            return new DsInfo(
                element,
                dsGeom.Solids,
                bbox,
                dsGeom.Points,
                dsNormal,
                lineDirection,
                IsCreateDirectShapesDirectShape(element));
        }

        private static bool IsCreateDirectShapesDirectShape(Element element)
        {
            return element is DirectShape directShape &&
                   string.Equals(
                       directShape.ApplicationId,
                       CREATE_DIRECT_SHAPES_APPLICATION_ID,
                       StringComparison.Ordinal);
        }

        /// <summary>
        /// Passing null asks for the model-space box rather than a view-specific one. Any exception
        /// becomes null, which callers treat as having no box.
        /// </summary>
        private static BoundingBoxXYZ GetBBoxSafe(Element e)
        {
            try
            {
                return e.get_BoundingBox(null); // in document coordinates
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null for an empty list. Otherwise it seeds the extremes from the first point and
        /// widens them over the rest, skipping null entries; a single point gives a zero-size box.
        /// </summary>
        private static BoundingBoxXYZ CreateBoundingBoxFromPoints(IList<XYZ> points)
        {
            if (points == null || points.Count == 0)
                return null;

            var minX = points[0].X;
            var minY = points[0].Y;
            var minZ = points[0].Z;
            var maxX = points[0].X;
            var maxY = points[0].Y;
            var maxZ = points[0].Z;

            foreach (var point in points)
            {
                if (point == null)
                    continue;

                minX = Math.Min(minX, point.X);
                minY = Math.Min(minY, point.Y);
                minZ = Math.Min(minZ, point.Z);
                maxX = Math.Max(maxX, point.X);
                maxY = Math.Max(maxY, point.Y);
                maxZ = Math.Max(maxZ, point.Z);
            }

            return new BoundingBoxXYZ
            {
                Min = new XYZ(minX, minY, minZ),
                Max = new XYZ(maxX, maxY, maxZ)
            };
        }

        /// <summary>
        /// Shortest gap between two axis-aligned boxes: each axis contributes its separation, or 0
        /// when the ranges overlap. Boxes 2 apart in X, overlapping in Y and 1 apart in Z give
        /// sqrt(4 + 1), about 2.236. Overlapping or touching boxes give 0, and a missing box gives
        /// infinity, so it fails every tolerance test.
        /// </summary>
        private static double BBoxDistance(BoundingBoxXYZ a, BoundingBoxXYZ b)
        {
            if (a == null || b == null)
                return double.PositiveInfinity;

            var aMin = a.Min;
            var aMax = a.Max;
            var bMin = b.Min;
            var bMax = b.Max;

            var dx = 0.0;
            if (aMax.X < bMin.X)
                dx = bMin.X - aMax.X;
            else if (bMax.X < aMin.X)
                dx = aMin.X - bMax.X;

            var dy = 0.0;
            if (aMax.Y < bMin.Y)
                dy = bMin.Y - aMax.Y;
            else if (bMax.Y < aMin.Y)
                dy = aMin.Y - bMax.Y;

            var dz = 0.0;
            if (aMax.Z < bMin.Z)
                dz = bMin.Z - aMax.Z;
            else if (bMax.Z < aMin.Z)
                dz = aMin.Z - bMax.Z;

            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Boxes that only share a face count as intersecting, because the separation tests use
        /// strict less-than. A null box never intersects.
        /// </summary>
        private static bool BBoxIntersects(BoundingBoxXYZ a, BoundingBoxXYZ b)
        {
            if (a == null || b == null)
                return false;

            var aMin = a.Min;
            var aMax = a.Max;
            var bMin = b.Min;
            var bMax = b.Max;

            bool separated =
                (aMax.X < bMin.X || bMax.X < aMin.X) ||
                (aMax.Y < bMin.Y || bMax.Y < aMin.Y) ||
                (aMax.Z < bMin.Z || bMax.Z < aMin.Z);

            return !separated;
        }

        /// <summary>
        /// Checks intersection by XY projection only (2D). Two boxes intersect if their X and Y ranges overlap.
        /// </summary>
        private static bool BBoxIntersectsXY(BoundingBoxXYZ a, BoundingBoxXYZ b, double toleranceFt = 0.0)
        {
            if (a == null || b == null)
                return false;

            var aMin = a.Min;
            var aMax = a.Max;
            var bMin = b.Min;
            var bMax = b.Max;

            // The tolerance is added on both sides: with toleranceFt 0.164042, a box ending at X
            // 10.0 still meets one starting at 10.1.
            bool separatedX = aMax.X + toleranceFt < bMin.X || bMax.X + toleranceFt < aMin.X;
            bool separatedY = aMax.Y + toleranceFt < bMin.Y || bMax.Y + toleranceFt < aMin.Y;

            return !separatedX && !separatedY;
        }

        /// <summary>
        /// Holds the mid-height of the floor chosen as the reference level for deciding whether
        /// walls and a DirectShape lie above or below it.
        /// </summary>
        private class SlabSplitInfo
        {
            public double MidZ { get; }

            public SlabSplitInfo(double midZ)
            {
                MidZ = midZ;
            }
        }

        /// <summary>
        /// Among floors whose boxes overlap the shape's box in Z and in plan, picks the one whose Z
        /// range is nearest the shape's bottom. Distance outside the range counts 1000 times, then
        /// distance to the floor's mid-height is added. For a shape bottom at 11.1 and a floor from
        /// 10 to 11, priority is 0.1 * 1000 + 0.6 = 100.6, so any floor whose range contains 11.1
        /// beats it.
        /// </summary>
        private static SlabSplitInfo FindRelevantSlabSplit(DsInfo dsInfo, IEnumerable<HostGeomInfo> hostInfos)
        {
            if (dsInfo == null || dsInfo.BBox == null || hostInfos == null)
                return null;

            SlabSplitInfo best = null;
            double bestPriority = double.PositiveInfinity;

            foreach (var hostInfo in hostInfos)
            {
                if (hostInfo == null || hostInfo.BBox == null || !IsFloor(hostInfo.HostElement))
                    continue;

                var slabBox = hostInfo.BBox;
                var dsInSlabPlan = RangesOverlap(
                    dsInfo.BBox.Min.Z, dsInfo.BBox.Max.Z,
                    slabBox.Min.Z, slabBox.Max.Z,
                    SLAB_MATCH_TOL_FT) &&
                    BBoxIntersectsXY(dsInfo.BBox, slabBox, SLAB_MATCH_TOL_FT);

                if (!dsInSlabPlan)
                    continue;

                var slabMidZ = (slabBox.Min.Z + slabBox.Max.Z) / 2.0;
                double priority = DistanceToRange(dsInfo.BBox.Min.Z, slabBox.Min.Z, slabBox.Max.Z) * 1000.0;
                priority += Math.Abs(dsInfo.BBox.Min.Z - slabMidZ);

                if (priority < bestPriority)
                {
                    bestPriority = priority;
                    best = new SlabSplitInfo(slabMidZ);
                }
            }

            return best;
        }

        /// <summary>
        /// A shape whose bottom is more than SLAB_MIDPOINT_TOL_FT above the mid-height counts as
        /// above; anything else counts as below. With the split at 10.5 and a shape bottom at 10.8,
        /// a wall centred at 15 gets 1 and a wall centred at 5 gets -1.
        /// </summary>
        private static int GetWallSlabPriority(DsInfo dsInfo, HostGeomInfo wallInfo, SlabSplitInfo slabSplit)
        {
            if (dsInfo == null || dsInfo.BBox == null || wallInfo == null || wallInfo.BBox == null || slabSplit == null)
                return 0;

            var dsSide = dsInfo.BBox.Min.Z > slabSplit.MidZ + SLAB_MIDPOINT_TOL_FT ? 1 : -1;
            var wallSide = GetWallSideRelativeToZ(wallInfo.BBox, slabSplit.MidZ);
            if (wallSide == 0)
                return 0;

            return wallSide == dsSide ? 1 : -1;
        }

        /// <summary>
        /// Classifies the wall by its centre height first. When the centre falls within the dead
        /// band, it checks whether the whole box sits above or below the split. A wall that
        /// straddles the split with its centre on it returns 0.
        /// </summary>
        private static int GetWallSideRelativeToZ(BoundingBoxXYZ wallBox, double splitZ)
        {
            if (wallBox == null)
                return 0;

            var midZ = (wallBox.Min.Z + wallBox.Max.Z) / 2.0;
            if (midZ > splitZ + SLAB_MIDPOINT_TOL_FT)
                return 1;

            if (midZ < splitZ - SLAB_MIDPOINT_TOL_FT)
                return -1;

            if (wallBox.Min.Z >= splitZ - SLAB_MIDPOINT_TOL_FT)
                return 1;

            if (wallBox.Max.Z <= splitZ + SLAB_MIDPOINT_TOL_FT)
                return -1;

            return 0;
        }

        /// <summary>
        /// Closed-interval overlap with the ranges widened by the tolerance. Ranges 0..1 and 1.1..2
        /// overlap with tolerance 0.164042 but not with 0.
        /// </summary>
        private static bool RangesOverlap(double aMin, double aMax, double bMin, double bMax, double toleranceFt)
        {
            return aMax + toleranceFt >= bMin && bMax + toleranceFt >= aMin;
        }

        /// <summary>
        /// Returns how far value lies outside [min, max], or 0 inside; 11.1 against 10..11 gives
        /// 0.1.
        /// </summary>
        private static double DistanceToRange(double value, double min, double max)
        {
            if (value < min)
                return min - value;
            if (value > max)
                return value - max;
            return 0.0;
        }

        /// <summary>
        /// Scores each host within DIRECT_SHAPE_ATTACH_TOL_FT of the shape: 1000 for touching
        /// boxes, up to 250 for the share of points inside the enlarged host box, 25 times the line
        /// category weight, minus 100 per foot of gap. A touching wall holding every point of a
        /// steep line scores 1000 + 250 + 50 = 1300. Any touching host scores above 1000, while a
        /// gapped one stays near 300 or below.
        /// </summary>
        private static ElementId FindBestHostForNonPlanarDs(DsInfo dsInfo, IEnumerable<HostGeomInfo> hostInfos)
        {
            if (dsInfo == null || dsInfo.BBox == null || hostInfos == null)
                return null;

            ElementId bestHostId = null;
            double bestScore = double.NegativeInfinity;

            foreach (var hostInfo in hostInfos)
            {
                if (hostInfo == null || hostInfo.BBox == null)
                    continue;

                var gapFt = BBoxDistance(hostInfo.BBox, dsInfo.BBox);
                if (gapFt > DIRECT_SHAPE_ATTACH_TOL_FT)
                    continue;

                var directBoxTouch = gapFt <= 1e-6 ||
                                     BBoxIntersects(hostInfo.BBox, dsInfo.BBox);

                var pointCoverage = GetPointCoverageInBBox(dsInfo.GeometryPoints, hostInfo.BBox, DIRECT_SHAPE_ATTACH_TOL_FT);
                var categoryWeight = GetLineHostCategoryWeight(hostInfo.HostElement, dsInfo.LineDirection);

                double score = 0.0;
                if (directBoxTouch)
                    score += 1000.0;

                score += pointCoverage * 250.0;
                score += categoryWeight * 25.0;
                score -= gapFt * 100.0;

                if (dsInfo.IsCreateDirectShapesGeometry)
                    score += 1.0;

                if (score > bestScore)
                {
                    bestScore = score;
                    bestHostId = hostInfo.HostElement.Id;
                }
            }

            return bestHostId;
        }

        /// <summary>
        /// Returns the fraction, from 0 to 1, of non-null points inside the box grown by the
        /// tolerance on every side. Three of four points inside gives 0.75; an empty or all-null
        /// list gives 0.
        /// </summary>
        private static double GetPointCoverageInBBox(IList<XYZ> points, BoundingBoxXYZ bbox, double toleranceFt)
        {
            if (points == null || points.Count == 0 || bbox == null)
                return 0.0;

            int inside = 0;
            int total = 0;

            foreach (var point in points)
            {
                if (point == null)
                    continue;

                total++;
                if (IsPointInsideBBox(point, bbox, toleranceFt))
                    inside++;
            }

            if (total == 0)
                return 0.0;

            return (double)inside / total;
        }

        private static bool IsPointInsideBBox(XYZ point, BoundingBoxXYZ bbox, double toleranceFt)
        {
            if (point == null || bbox == null)
                return false;

            return point.X >= bbox.Min.X - toleranceFt &&
                   point.X <= bbox.Max.X + toleranceFt &&
                   point.Y >= bbox.Min.Y - toleranceFt &&
                   point.Y <= bbox.Max.Y + toleranceFt &&
                   point.Z >= bbox.Min.Z - toleranceFt &&
                   point.Z <= bbox.Max.Z + toleranceFt;
        }

        /// <summary>
        /// Reads fine-detail geometry, including non-visible objects, and flattens instances into a
        /// list of solids with positive volume. Used for hosts; DirectShapes go through
        /// GetDirectShapeGeometryData instead.
        /// </summary>
        private static List<Solid> GetAllSolids(Element elem)
        {
            var acc = new List<Solid>();
            if (elem == null)
                return acc;

            var opts = new Options
            {
                DetailLevel = ViewDetailLevel.Fine,
                ComputeReferences = false,
                IncludeNonVisibleObjects = true
            };

            var geoElem = elem.get_Geometry(opts);
            if (geoElem == null)
                return acc;

            foreach (GeometryObject gObj in geoElem)
                CollectSolidsRecursive(gObj, acc);

            return acc;
        }

        /// <summary>
        /// Solids at or below 1e-6 volume are dropped. Instance geometry is expanded recursively
        /// through GetInstanceGeometry, which is already placed in model coordinates. Curves,
        /// meshes and other objects are ignored.
        /// </summary>
        private static void CollectSolidsRecursive(GeometryObject gObj, List<Solid> acc)
        {
            if (gObj is Solid s)
            {
                if (s.Volume > 1e-6)
                    acc.Add(s);
                return;
            }

            if (gObj is GeometryInstance gi)
            {
                var instGeom = gi.GetInstanceGeometry();
                if (instGeom != null)
                {
                    foreach (GeometryObject inner in instGeom)
                        CollectSolidsRecursive(inner, acc);
                }
            }
        }

        /// <summary>
        /// Uses the same geometry options as GetAllSolids, but the walk also samples points and
        /// segments, so shapes made only of curves or meshes still yield data. The walk starts with
        /// the identity transform.
        /// </summary>
        private static DirectShapeGeometryData GetDirectShapeGeometryData(Element elem)
        {
            var acc = new DirectShapeGeometryData();
            if (elem == null)
                return acc;

            var opts = new Options
            {
                DetailLevel = ViewDetailLevel.Fine,
                ComputeReferences = false,
                IncludeNonVisibleObjects = true
            };

            var geoElem = elem.get_Geometry(opts);
            if (geoElem == null)
                return acc;

            foreach (GeometryObject gObj in geoElem)
                CollectDirectShapeGeometryRecursive(gObj, Transform.Identity, acc);

            return acc;
        }

        /// <summary>
        /// Dispatches on geometry type. Instances recurse with the same transform. Solids add
        /// themselves when they have volume, plus three sample points per edge. Meshes add every
        /// vertex, and bound curves add sample points and a segment. Solid edges never create
        /// segments, so LineDirection comes from free curves when there are any.
        /// </summary>
        private static void CollectDirectShapeGeometryRecursive(
            GeometryObject gObj,
            Transform transform,
            DirectShapeGeometryData acc)
        {
            if (gObj == null || acc == null)
                return;

            if (gObj is GeometryInstance gi)
            {
                // GetInstanceGeometry() уже в координатах модели
                var instGeom = gi.GetInstanceGeometry();
                if (instGeom != null)
                {
                    foreach (GeometryObject inner in instGeom)
                        CollectDirectShapeGeometryRecursive(inner, transform, acc);
                }

                return;
            }

            if (gObj is Solid solid)
            {
                if (solid.Volume > 1e-6)
                    acc.Solids.Add(solid);

                foreach (Edge edge in solid.Edges)
                    AddCurvePoints(edge.AsCurve(), transform, acc, addSegment: false);

                return;
            }

            if (gObj is Mesh mesh)
            {
                foreach (var vertex in mesh.Vertices)
                    AddGeometryPoint(acc, transform.OfPoint(vertex));

                return;
            }

            if (gObj is Curve curve)
                AddCurvePoints(curve, transform, acc, addSegment: true);
        }

        /// <summary>
        /// Adds the start and end of a bound curve, plus its midpoint at normalized parameter 0.5
        /// when evaluation succeeds. Unbound curves are skipped. A segment is kept only when the
        /// chord is longer than DIRECT_SHAPE_POINT_TOL_FT, so a closed circle yields points but no
        /// segment.
        /// </summary>
        private static void AddCurvePoints(Curve curve, Transform transform, DirectShapeGeometryData acc, bool addSegment)
        {
            if (curve == null || !curve.IsBound)
                return;

            var start = transform.OfPoint(curve.GetEndPoint(0));
            var end = transform.OfPoint(curve.GetEndPoint(1));

            AddGeometryPoint(acc, start);
            AddGeometryPoint(acc, end);

            try
            {
                var middle = transform.OfPoint(curve.Evaluate(0.5, true));
                AddGeometryPoint(acc, middle);
            }
            catch
            {
                // End points are enough if the curve cannot be evaluated inside its bounds.
            }

            if (addSegment && start.DistanceTo(end) > DIRECT_SHAPE_POINT_TOL_FT)
                acc.CurveSegments.Add(new CurveSegment(start, end));
        }

        private static void AddGeometryPoint(DirectShapeGeometryData acc, XYZ point)
        {
            if (acc == null || point == null)
                return;

            acc.Points.Add(point);
        }

        /// <summary>
        /// Returns true on the first pair whose Boolean intersection has volume above the
        /// tolerance. A Boolean failure on a pair is swallowed and counts as no overlap. Each solid
        /// pair costs one Boolean operation, so callers check the boxes first.
        /// </summary>
        private static bool AnySolidsIntersect(List<Solid> solidsA, List<Solid> solidsB, double volumeTolerance = 1e-6)
        {
            foreach (var a in solidsA)
            {
                if (a == null || a.Volume <= volumeTolerance)
                    continue;

                foreach (var b in solidsB)
                {
                    if (b == null || b.Volume <= volumeTolerance)
                        continue;

                    try
                    {
                        var inter = BooleanOperationsUtils.ExecuteBooleanOperation(a, b, BooleanOperationsType.Intersect);
                        if (inter != null && inter.Volume > volumeTolerance)
                            return true;
                    }
                    catch
                    {
                        // Ignore invalid solids
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns a unit copy of the vector, or null for null input or near-zero length, so
        /// callers can treat null as no direction.
        /// </summary>
        private static XYZ NormalizeSafe(XYZ v)
        {
            if (v == null)
                return null;

            var len = v.GetLength();
            if (len < 1e-9)
                return null;

            return new XYZ(v.X / len, v.Y / len, v.Z / len);
        }

        /// <summary>
        /// Absolute dot product: for unit vectors, the cosine of the angle between the two lines
        /// regardless of direction, and 0 when either is null.
        /// </summary>
        private static double AbsDot(XYZ a, XYZ b)
        {
            if (a == null || b == null)
                return 0.0;

            var dot = a.X * b.X + a.Y * b.Y + a.Z * b.Z;
            return Math.Abs(dot);
        }

        /// <summary>
        /// Fits a plane to up to 48 distinct points by trying every triangle and keeping the cross
        /// product with the largest length, which is twice the triangle's area. 48 points give
        /// 17296 triangles. Fewer than 3 points, collinear points, or a best length at or below
        /// DIRECT_SHAPE_POINT_TOL_FT give null.
        /// </summary>
        private static XYZ TryGetPointCloudMainNormal(IList<XYZ> points)
        {
            var distinctPoints = GetDistinctGeometryPoints(points, 48);
            if (distinctPoints.Count < 3)
                return null;

            XYZ bestNormal = null;
            double bestAreaProxy = 0.0;

            for (int i = 0; i < distinctPoints.Count - 2; i++)
            {
                var p0 = distinctPoints[i];
                for (int j = i + 1; j < distinctPoints.Count - 1; j++)
                {
                    var v1 = Subtract(distinctPoints[j], p0);
                    for (int k = j + 1; k < distinctPoints.Count; k++)
                    {
                        var v2 = Subtract(distinctPoints[k], p0);
                        var normal = v1.CrossProduct(v2);
                        var areaProxy = normal.GetLength();
                        if (areaProxy > bestAreaProxy)
                        {
                            bestAreaProxy = areaProxy;
                            bestNormal = normal;
                        }
                    }
                }
            }

            if (bestAreaProxy <= DIRECT_SHAPE_POINT_TOL_FT)
                return null;

            return NormalizeSafe(bestNormal);
        }

        /// <summary>
        /// Prefers the longest curve segment; only when there is none does it fall back to the
        /// farthest pair among up to 32 distinct points. Points (0,0,0) and (0,0,3) give (0,0,1).
        /// The result is unit length, or null when the best length is within
        /// DIRECT_SHAPE_POINT_TOL_FT.
        /// </summary>
        private static XYZ TryGetMainLineDirection(IList<CurveSegment> curveSegments, IList<XYZ> points)
        {
            XYZ best = null;
            double bestLength = 0.0;

            if (curveSegments != null)
            {
                foreach (var segment in curveSegments)
                {
                    if (segment == null)
                        continue;

                    var dir = Subtract(segment.End, segment.Start);
                    var length = dir.GetLength();
                    if (length > bestLength)
                    {
                        bestLength = length;
                        best = dir;
                    }
                }
            }

            if (best == null)
            {
                var distinctPoints = GetDistinctGeometryPoints(points, 32);
                for (int i = 0; i < distinctPoints.Count - 1; i++)
                {
                    for (int j = i + 1; j < distinctPoints.Count; j++)
                    {
                        var dir = Subtract(distinctPoints[j], distinctPoints[i]);
                        var length = dir.GetLength();
                        if (length > bestLength)
                        {
                            bestLength = length;
                            best = dir;
                        }
                    }
                }
            }

            if (bestLength <= DIRECT_SHAPE_POINT_TOL_FT)
                return null;

            return NormalizeSafe(best);
        }

        /// <summary>
        /// Keeps points in input order, skipping nulls and any point within
        /// DIRECT_SHAPE_POINT_TOL_FT of one already kept, and stops at maxCount. The cap bounds the
        /// cubic and quadratic searches that use the list.
        /// </summary>
        private static List<XYZ> GetDistinctGeometryPoints(IList<XYZ> points, int maxCount)
        {
            var distinctPoints = new List<XYZ>();
            if (points == null)
                return distinctPoints;

            foreach (var point in points)
            {
                if (point == null)
                    continue;

                var duplicate = distinctPoints.Any(existing => existing.DistanceTo(point) <= DIRECT_SHAPE_POINT_TOL_FT);
                if (duplicate)
                    continue;

                distinctPoints.Add(point);
                if (distinctPoints.Count >= maxCount)
                    break;
            }

            return distinctPoints;
        }

        private static XYZ Subtract(XYZ a, XYZ b)
        {
            return new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        /// <summary>
        /// Takes the normal of the single largest planar face across all solids. Curved faces are
        /// ignored, and a shape with no planar face returns null. For a thin plate the largest face
        /// is a broad side, so the normal is perpendicular to the plate.
        /// </summary>
        private static XYZ TryGetDsMainNormal(List<Solid> dsSolids)
        {
            PlanarFace best = null;
            double bestArea = 0.0;

            foreach (var s in dsSolids)
            {
                if (s == null)
                    continue;

                foreach (Face f in s.Faces)
                {
                    if (!(f is PlanarFace pf))
                        continue;

                    var area = pf.Area;
                    if (area > bestArea)
                    {
                        bestArea = area;
                        best = pf;
                    }
                }
            }

            if (best == null)
                return null;

            return NormalizeSafe(best.FaceNormal);
        }

        /// <summary>
        /// A normal with |Z| below the threshold means a steep plane. The default 0.5 sets the cut
        /// at a normal 30 degrees from horizontal, which is a plane tilted 60 degrees. A null
        /// normal gives false.
        /// </summary>
        private static bool IsDsVertical(XYZ dsNormal, double zThreshold = 0.5)
        {
            if (dsNormal == null)
                return false;

            return Math.Abs(dsNormal.Z) < zThreshold;
        }

        /// <summary>
        /// Collects unit normals of planar faces with area at least minArea, then keeps one per
        /// direction. A normal is dropped if its |dot| with a kept one exceeds 0.99, so opposite
        /// faces merge and a rectangular slab yields 3 normals.
        /// </summary>
        private static List<XYZ> GetHostMainNormals(List<Solid> hostSolids, double minArea = 0.1)
        {
            var normals = new List<XYZ>();

            foreach (var solid in hostSolids)
            {
                if (solid == null)
                    continue;

                foreach (Face f in solid.Faces)
                {
                    if (!(f is PlanarFace pf))
                        continue;

                    if (pf.Area < minArea)
                        continue;

                    var n = NormalizeSafe(pf.FaceNormal);
                    if (n != null)
                        normals.Add(n);
                }
            }

            var distinct = new List<XYZ>();
            foreach (var n in normals)
            {
                bool exists = distinct.Any(u => AbsDot(u, n) > 0.99);
                if (!exists)
                    distinct.Add(n);
            }

            return distinct;
        }

        /// <summary>
        /// Uses the wall's Orientation, normalized, rather than face normals. Returns null for
        /// elements that are not walls and for a zero-length orientation.
        /// </summary>
        private static XYZ GetWallMainNormal(Element hostElem)
        {
            if (!(hostElem is Wall wall))
                return null;

            var o = wall.Orientation;
            if (o == null)
                return null;

            var len = o.GetLength();
            if (len < 1e-9)
                return null;

            return new XYZ(o.X / len, o.Y / len, o.Z / len);
        }

        /// <summary>
        /// Compares the category id's integer value with the built-in walls category. Any element
        /// in that category passes, even one that is not a Wall instance.
        /// </summary>
        private static bool IsWall(Element hostElem)
        {
            if (hostElem?.Category == null)
                return false;

            var catId = hostElem.Category.Id;
            return catId.ValueToLong() == (long)BuiltInCategory.OST_Walls;
        }

        private static bool IsFloor(Element hostElem)
        {
            if (hostElem?.Category == null)
                return false;

            return hostElem.Category.Id.ValueToLong() == (long)BuiltInCategory.OST_Floors;
        }

        /// <summary>
        /// Weights hosts by how steep the shape's main line is. |Z| of 0.75 or more favours walls
        /// and columns (2.0). 0.35 or less favours framing (2.0) and floors or foundations (1.8).
        /// The middle band gives 1.0. A null direction counts as horizontal.
        /// </summary>
        private static double GetLineHostCategoryWeight(Element hostElem, XYZ lineDirection)
        {
            if (hostElem?.Category == null)
                return 1.0;

            var catId = hostElem.Category.Id;
            var bic = (BuiltInCategory)catId.ValueToLong();
            var lineVerticality = lineDirection == null ? 0.0 : Math.Abs(lineDirection.Z);

            if (lineVerticality >= 0.75)
            {
                if (bic == BuiltInCategory.OST_Walls || bic == BuiltInCategory.OST_StructuralColumns)
                    return 2.0;
                if (bic == BuiltInCategory.OST_StructuralFraming)
                    return 0.9;
                if (bic == BuiltInCategory.OST_Floors || bic == BuiltInCategory.OST_StructuralFoundation)
                    return 0.6;
                return 1.0;
            }

            if (lineVerticality <= 0.35)
            {
                if (bic == BuiltInCategory.OST_StructuralFraming)
                    return 2.0;
                if (bic == BuiltInCategory.OST_Floors || bic == BuiltInCategory.OST_StructuralFoundation)
                    return 1.8;
                if (bic == BuiltInCategory.OST_Walls)
                    return 1.2;
                if (bic == BuiltInCategory.OST_StructuralColumns)
                    return 0.8;
                return 1.0;
            }

            return 1.0;
        }

        /// <summary>
        /// Category weight for the overlap search. With dsIsVertical true, walls and columns weigh
        /// 2.0, framing 1.5, and floors and foundations 0.5. With false the order flips towards
        /// floors and foundations. Any other category, or a missing one, gives 1.0.
        /// </summary>
        private static double GetCategoryWeight(Element hostElem, bool dsIsVertical)
        {
            if (hostElem?.Category == null)
                return 1.0;

            var catId = hostElem.Category.Id;
            var bic = (BuiltInCategory)catId.ValueToLong();

            if (dsIsVertical)
            {
                if (bic == BuiltInCategory.OST_Walls || bic == BuiltInCategory.OST_StructuralColumns)
                    return 2.0;
                if (bic == BuiltInCategory.OST_StructuralFraming)
                    return 1.5;
                if (bic == BuiltInCategory.OST_Floors || bic == BuiltInCategory.OST_StructuralFoundation)
                    return 0.5;
                return 1.0;
            }

            if (bic == BuiltInCategory.OST_Floors || bic == BuiltInCategory.OST_StructuralFoundation)
                return 2.0;

            if (bic == BuiltInCategory.OST_StructuralFraming)
                return 1.5;

            if (bic == BuiltInCategory.OST_StructuralColumns || bic == BuiltInCategory.OST_Walls)
                return 0.5;

            return 1.0;
        }
    }
}
