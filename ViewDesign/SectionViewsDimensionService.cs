/*
 * Holds view-decoration settings saved as XML in the user's application data folder, plus a
 * service that decorates a list of views inside one transaction. For each view, DecorateView runs
 * the CollectLines and VisibleLineFilter pipeline and places one dimension per direction group. It
 * then optionally adds rebar tags, break lines along the crop box, and floor height markers from
 * HeightMarkers. The service is configured through public properties that must be set before Run,
 * and its counters record what was created. Most placement failures are logged and skipped, but an
 * exception from an unguarded step ends the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using QuaviBex.Geometry;
using QuaviBex.RevitCommon;

namespace QuaviBex.Dimensions
{
    /// <summary>
    /// Настройки оформления видов разрезов: какие размеры ставить.
    /// </summary>
    [Serializable]
    public class SectionViewsSettings
    {
        /// <summary>
        /// Сменить тип размера (по полному имени типа).
        /// </summary>
        public string DimensionTypeName { get; set; }

        /// <summary>
        /// Мин. длина выбранной пары (мм); меньшие отсекаются. null = без ограничения.
        /// </summary>
        public double? MinLengthMm { get; set; }

        /// <summary>
        /// Добавлять цепочной размер по всему разрезу.
        /// </summary>
        public bool AddSetDimensions { get; set; }

        /// <summary>
        /// Тип для цепочного размера.
        /// </summary>
        public string SetDimensionTypeName { get; set; }

        /// <summary>
        /// Теги арматуры (из элементов разреза).
        /// </summary>
        public bool AddRebarTags { get; set; }

        /// <summary>
        /// Тип тегов арматуры.
        /// </summary>
        public string RebarTagTypeName { get; set; }

        /// <summary>
        /// Линии обрыва по углам.
        /// </summary>
        public bool AddBreakLines { get; set; }

        /// <summary>
        /// Семейство линии обрыва (по имени).
        /// </summary>
        public string BreakLineFamilyName { get; set; }

        /// <summary>
        /// Текст для пропуска форм арматуры.
        /// </summary>
        public string RebarShapeIgnoreText { get; set; }

        /// <summary>
        /// Выставлять высотные отметки на перекрытиях.
        /// </summary>
        public bool AddHeightMarkers { get; set; }

        /// <summary>
        /// Тип отметки высоты (имя типа отметок).
        /// </summary>
        public string HeightMarkerTypeName { get; set; }

        /// <summary>
        /// Включить суммирование размеров на одной линии.
        /// </summary>
        public bool MergeLines { get; set; }

        /// <summary>
        /// Максимальное расстояние между смежными размерами (мм).
        /// </summary>
        public double? MergeDistanceMm { get; set; }

        /// <summary>Теги выбранных категорий.</summary>
        public List<string> SelectedCategoryTags { get; set; } = new List<string>();

        /// <summary>
        /// Points to the per-user file ApplicationData\QuaviBex_Data\ViewDesign\settings.xml; being
        /// private and static, this property is not serialised itself.
        /// </summary>
        private static string SettingsFilePath
        {
            get
            {
                return System.IO.Path.Combine(System.Environment.GetFolderPath(
                        System.Environment.SpecialFolder.ApplicationData),
                    "QuaviBex_Data", "ViewDesign", "settings.xml");
            }
        }

        /// <summary>
        /// Returns null when the file does not exist or cannot be read or deserialised, so callers
        /// must handle null.
        /// </summary>
        public static SectionViewsSettings Load()
        {
            string path = SettingsFilePath;
            if (!System.IO.File.Exists(path)) return null;
            try
            {
                using (var fs = System.IO.File.OpenRead(path))
                {
                    var ser = new System.Xml.Serialization.XmlSerializer(typeof(SectionViewsSettings));
                    return ser.Deserialize(fs) as SectionViewsSettings;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Creates the folder if needed and overwrites any existing file; unlike Load, it does not
        /// catch I/O or serialisation exceptions.
        /// </summary>
        public void Save()
        {
            string path = SettingsFilePath;
            string dir = System.IO.Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
                System.IO.Directory.CreateDirectory(dir);
            using (var fs = System.IO.File.Create(path))
            {
                var ser = new System.Xml.Serialization.XmlSerializer(typeof(SectionViewsSettings));
                ser.Serialize(fs, this);
            }
        }
    }

    /// <summary>
    /// Оформление выбранных видов в одной транзакции: линии конструкций вида (CollectLines → VisibleLineFilter →
    /// дубликаты → слияние → группы направлений) дают по размеру на группу; по выбору — цепочной размер по всему
    /// разрезу, марки арматуры, линии обрыва и высотные отметки.
    /// </summary>
    public class SectionViewsDimensionService
    {
        /// <summary>
        /// Lines within 1° of each other form one direction group. The 10 mm offset is paper
        /// distance and is scaled by the view scale. References whose offsets differ by less than 1
        /// mm count as one position.
        /// </summary>
        private const double AngleToleranceDeg = 1.0;
        private const double DimensionOffsetPaperMm = 10.0;
        private const double SamePositionMm = 1.0;

        private readonly Document _doc;

        public SectionViewsDimensionService(Document doc)
        {
            _doc = doc;
        }

        public IList<View> Views { get; set; } = new List<View>();
        public ISet<LineSourceKind> Categories { get; set; }
        public double MinLengthMm { get; set; }
        public DimensionType DimensionType { get; set; }
        public bool AddSetDimensions { get; set; }
        public DimensionType SetDimensionType { get; set; }
        public bool AddRebarTags { get; set; }
        public FamilySymbol RebarTagType { get; set; }
        public IList<string> RebarShapeIgnoreFilters { get; set; } = new List<string>();
        public bool AddBreakLines { get; set; }
        public string BreakLineFamilyName { get; set; }
        public bool AddHeightMarkers { get; set; }
        public SpotDimensionType HeightMarkerType { get; set; }
        public bool MergeLines { get; set; }
        public double MergeDistanceMm { get; set; }

        public int ViewCount { get; private set; }
        public int DimensionCount { get; private set; }
        public int SetDimensionCount { get; private set; }
        public int RebarTagCount { get; private set; }
        public int BreakLineCount { get; private set; }
        public int HeightMarkerCount { get; private set; }

        /// <summary>
        /// All views share one transaction, so an exception from any view leaves the using block
        /// without Commit, and disposal rolls back every view's changes. The counters are only ever
        /// incremented, so a second Run on the same instance adds to the earlier totals.
        /// </summary>
        public void Run(Action<string> log)
        {
            using (var transaction = new Transaction(_doc, "Оформление видов"))
            {
                transaction.Start();
                foreach (View view in Views)
                {
                    DecorateView(view, log);
                    ViewCount++;
                }
                transaction.Commit();
            }
        }

        private void DecorateView(View view, Action<string> log)
        {
            // MinLengthMm is converted to feet, Revit's internal length unit, before collection.
            double minLengthFeet = UnitUtils.ConvertToInternalUnits(MinLengthMm, UnitTypeId.Millimeters);
            // Each stage takes the previous stage's list, so merging, when enabled, sees only
            // lines that survived visibility and duplicate filtering.
            IList<LineItem> items = CollectLines.Collect(_doc, view, minLengthFeet, Categories, log);
            items = VisibleLineFilter.FilterByVisibleLines(_doc, view, items, log);
            items = CollectLines.FilterDuplicateLines(items, view);
            if (MergeLines)
                items = CollectLines.MergeNearbyLines(items, view, MergeDistanceMm, log);

            foreach (DirectionGroup group in CollectLines.GroupByDirection(items, view, AngleToleranceDeg))
                PlaceGroupDimensions(view, group, log);

            if (AddRebarTags)
                PlaceRebarTags(view);

            if (AddBreakLines)
                PlaceBreakLines(view, log);

            // Height markers are counted from the value PlaceHeightMarkers returns, while the
            // other counters are incremented inside their placing methods.
            if (AddHeightMarkers)
                HeightMarkerCount += HeightMarkers.PlaceHeightMarkers(_doc, view, HeightMarkerType, log);
        }

        /// <summary>
        /// Размер поперёк линий группы по ссылкам на рёбра, из которых линии получены (одна ссылка на положение),
        /// за концами линий; цепочной размер по крайним ссылкам — ещё дальше.
        /// </summary>
        private void PlaceGroupDimensions(View view, DirectionGroup group, Action<string> log)
        {
            // along is the group's direction rebuilt in model space from its components on the
            // view's right and up axes. across is perpendicular to it within the view plane, so
            // projections onto across measure the spacing between parallel lines.
            XYZ viewDir = view.ViewDirection.Normalize();
            XYZ along = (view.RightDirection.Normalize() * group.DirU + view.UpDirection.Normalize() * group.DirV).Normalize();
            XYZ across = viewDir.CrossProduct(along).Normalize();
            double samePosition = UnitUtils.ConvertToInternalUnits(SamePositionMm, UnitTypeId.Millimeters);

            var positions = new List<(double Offset, Reference Reference)>();
            double end = double.NegativeInfinity;
            // end tracks the furthest line end along the group direction, so the dimension lines
            // land beyond every line in the group.
            foreach (LineItem item in group.Items)
            {
                XYZ s = item.Line.GetEndPoint(0);
                XYZ e = item.Line.GetEndPoint(1);
                end = Math.Max(end, Math.Max(s.DotProduct(along), e.DotProduct(along)));
                // A line's position is its midpoint projected onto across. Lines less than 1 mm
                // apart share a position, and only the first one whose reference is found is kept.
                double offset = 0.5 * (s + e).DotProduct(across);
                if (positions.Any(p => Math.Abs(p.Offset - offset) < samePosition))
                    continue;

                Reference reference = FindReference(item, view);
                if (reference == null)
                {
                    log?.Invoke($"Размеры: у линии элемента {item.ElementId.ValueToLong()} нет ссылки на ребро.");
                    continue;
                }
                positions.Add((offset, reference));
            }

            // A dimension needs at least two references, so a group with fewer distinct positions
            // gets nothing.
            if (positions.Count < 2)
                return;

            positions.Sort((a, b) => a.Offset.CompareTo(b.Offset));
            // The 10 mm paper gap is multiplied by the view scale; at 1:50 that is 500 mm in the
            // model, about 1.64 ft.
            double gap = UnitUtils.ConvertToInternalUnits(DimensionOffsetPaperMm * view.Scale, UnitTypeId.Millimeters);
            // depth places the dimension line in the plane through the view origin, because across
            // and along only supply the in-plane components.
            double depth = view.Origin.DotProduct(viewDir);
            // Builds a line from the smallest to the largest sorted offset at the given distance
            // along the group direction.
            Line LineAt(double level) => Line.CreateBound(
                across * positions[0].Offset + along * level + viewDir * depth,
                across * positions[positions.Count - 1].Offset + along * level + viewDir * depth);

            var references = new ReferenceArray();
            foreach (var position in positions)
                references.Append(position.Reference);

            if (TryCreateDimension(view, LineAt(end + gap), references, DimensionType, log))
                DimensionCount++;

            // The overall dimension takes only the two outermost references, one gap further out.
            // With exactly two positions it would repeat the first dimension, so it needs three or
            // more.
            if (AddSetDimensions && positions.Count > 2)
            {
                var overall = new ReferenceArray();
                overall.Append(positions[0].Reference);
                overall.Append(positions[positions.Count - 1].Reference);
                if (TryCreateDimension(view, LineAt(end + 2 * gap), overall, SetDimensionType, log))
                    SetDimensionCount++;
            }
        }

        /// <summary>
        /// Wraps NewDimension so that an API exception is logged and returned as false instead of
        /// propagating out of Run.
        /// </summary>
        private bool TryCreateDimension(View view, Line line, ReferenceArray references, DimensionType type, Action<string> log)
        {
            try
            {
                return _doc.Create.NewDimension(view, line, references, type) != null;
            }
            catch (Exception ex)
            {
                log?.Invoke($"Размеры: ошибка создания размера ({ex.Message}).");
                return false;
            }
        }

        /// <summary>Ссылка на ребро (или кривую арматуры) элемента, чья кривая совпадает с линией.</summary>
        private Reference FindReference(LineItem item, View view)
        {
            // Geometry is read for the same view with references computed, so a matched edge
            // reference can be used for a dimension in that view.
            GeometryElement geometry = _doc.GetElement(item.ElementId)?.get_Geometry(new Options
            {
                ComputeReferences = true,
                View = view
            });
            return geometry == null ? null : FindReference(geometry, item.Line);
        }

        /// <summary>
        /// Searches depth-first and returns the first reference found. Instance geometry is
        /// searched recursively, solids by their edges, and free lines directly.
        /// </summary>
        private static Reference FindReference(GeometryElement geometry, Line line)
        {
            foreach (GeometryObject obj in geometry)
            {
                Reference reference = null;
                if (obj is GeometryInstance gi)
                {
                    GeometryElement inst = gi.GetInstanceGeometry();
                    reference = inst == null ? null : FindReference(inst, line);
                }
                else if (obj is Solid solid && solid.Edges != null)
                {
                    foreach (Edge edge in solid.Edges)
                    {
                        if (IsSameLine(edge.AsCurve(), line))
                        {
                            reference = edge.Reference;
                            break;
                        }
                    }
                }
                else if (obj is Line curve && IsSameLine(curve, line))
                {
                    reference = curve.Reference;
                }

                if (reference != null)
                    return reference;
            }
            return null;
        }

        /// <summary>
        /// Matches the line in either direction using the default tolerance of IsAlmostEqualTo.
        /// Unbound curves have no end points and never match.
        /// </summary>
        private static bool IsSameLine(Curve curve, Line line)
        {
            if (curve == null || !curve.IsBound)
                return false;
            XYZ a = curve.GetEndPoint(0);
            XYZ b = curve.GetEndPoint(1);
            XYZ s = line.GetEndPoint(0);
            XYZ e = line.GetEndPoint(1);
            return (a.IsAlmostEqualTo(s) && b.IsAlmostEqualTo(e)) || (a.IsAlmostEqualTo(e) && b.IsAlmostEqualTo(s));
        }

        /// <summary>
        /// Tags each rebar visible in the view at the centre of its view bounding box, horizontal
        /// and without a leader. Rebar is skipped when its shape name equals one of
        /// RebarShapeIgnoreFilters, ignoring case; this is a whole-name match, not a substring.
        /// Rebar without a shape element gets an empty name.
        /// </summary>
        private void PlaceRebarTags(View view)
        {
            List<Rebar> rebars = new FilteredElementCollector(_doc, view.Id)
                .OfClass(typeof(Rebar))
                .Cast<Rebar>()
                .ToList();

            foreach (Rebar rebar in rebars)
            {
                string shapeName = _doc.GetElement(rebar.GetShapeId())?.Name ?? string.Empty;
                if (RebarShapeIgnoreFilters.Any(f => string.Equals(f, shapeName, StringComparison.OrdinalIgnoreCase)))
                    continue;

                BoundingBoxXYZ box = rebar.get_BoundingBox(view);
                if (box == null)
                    continue;

                IndependentTag.Create(_doc, RebarTagType.Id, view.Id, new Reference(rebar), false,
                    TagOrientation.Horizontal, (box.Min + box.Max) * 0.5);
                RebarTagCount++;
            }
        }

        /// <summary>Линии обрыва по углам рамки подрезки: от угла к углу вдоль каждой стороны.</summary>
        private void PlaceBreakLines(View view, Action<string> log)
        {
            // Uses the first loaded type of the named family, compared ignoring case; other types
            // of that family are not considered.
            FamilySymbol symbol = new FilteredElementCollector(_doc)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>()
                .FirstOrDefault(s => string.Equals(s.FamilyName, BreakLineFamilyName, StringComparison.OrdinalIgnoreCase));
            if (symbol == null)
            {
                log?.Invoke($"Линии обрыва: семейство «{BreakLineFamilyName}» не загружено.");
                return;
            }

            if (!view.CropBoxActive)
            {
                log?.Invoke("Линии обрыва: у вида нет подрезки.");
                return;
            }

            // A family symbol must be active before instances of it can be placed.
            if (!symbol.IsActive)
                symbol.Activate();

            BoundingBoxXYZ crop = view.CropBox;
            // Takes the corners in the crop box's local frame at Z = 0, in order around the
            // rectangle, and moves them into model space with its transform.
            List<XYZ> corners = new[]
                {
                    new XYZ(crop.Min.X, crop.Min.Y, 0), new XYZ(crop.Max.X, crop.Min.Y, 0),
                    new XYZ(crop.Max.X, crop.Max.Y, 0), new XYZ(crop.Min.X, crop.Max.Y, 0)
                }
                .Select(p => crop.Transform.OfPoint(p))
                .ToList();

            // The modulo closes the loop, so the fourth line runs from the last corner back to the
            // first; four instances are created per view.
            for (int i = 0; i < corners.Count; i++)
            {
                _doc.Create.NewFamilyInstance(Line.CreateBound(corners[i], corners[(i + 1) % corners.Count]), symbol, view);
                BreakLineCount++;
            }
        }
    }
}
