/*
 * Collects lines for a Revit view from structural elements and rebar, and offers post-processing
 * passes over the resulting LineItem list. Collect takes structural lines from
 * ConstrLines.Collect, maps their kind and filters it against the allowed set, then appends rebar
 * lines. Rebar goes through one of two paths chosen by the view's detail level: a Coarse path that
 * takes the longest in-plane lines up to the bar quantity, or a Medium/Fine path that groups the
 * longest lines across the bar and keeps one line per group. GroupByDirection,
 * FilterDuplicateLines and MergeNearbyLines project endpoints onto the view's RightDirection and
 * UpDirection, so all their comparisons happen in the view plane. No state is kept between calls,
 * and each method builds its own lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using QuaviBex.RevitCommon;

namespace QuaviBex.Geometry
{
    /// <summary>
    /// Собирает линии конструкций и арматуры в виде и группирует их по направлениям.
    /// Источники: конструктивные элементы вида (стены, колонны, балки, плиты, фундаменты) и арматура
    /// (Rebar, RebarInSystem). Collect принимает опциональный log-делегат.
    /// </summary>
    public static class CollectLines
    {
        /// <summary>
        /// Сбор линий без фильтрации по источнику и без логирования.
        /// </summary>
        public static IList<LineItem> Collect(Document doc, View view, double minLengthFeet)
            => Collect(doc, view, minLengthFeet, null, null);

        /// <summary>
        /// Основная перегрузка: источники + опциональное логирование.
        /// allowedKinds — фильтр по источнику: null = без фильтрации;
        /// иначе коллектятся только элементы указанных источников.
        /// </summary>
        public static IList<LineItem> Collect(
            Document doc, View view, double minLengthFeet,
            ISet<LineSourceKind>? allowedKinds, Action<string>? log)
        {
            // Both arguments are checked before any collection, so a null document or view throws
            // instead of returning an empty list.
            if (doc is null) throw new ArgumentNullException(nameof(doc));
            if (view is null) throw new ArgumentNullException(nameof(view));

            var acc = new List<LineItem>();
            // The allowed set goes to ConstrLines.Collect and is also checked again after kind
            // mapping below, so a structural line survives only if its mapped kind is in the set.
            foreach (var line in ConstrLines.Collect(doc, view, minLengthFeet, allowedKinds))
            {
                // Any ConstrKind not listed falls into the default arm and is labelled Beam, so it
                // is filtered under Beam and gets Beam priority in MergeNearbyLines.
                var kind = line.Kind switch
                {
                    ConstrKind.Wall => LineSourceKind.Wall,
                    ConstrKind.Column => LineSourceKind.Column,
                    ConstrKind.Beam => LineSourceKind.Beam,
                    ConstrKind.Slab => LineSourceKind.Slab,
                    ConstrKind.Foundation => LineSourceKind.Foundation,
                    _ => LineSourceKind.Beam
                };
                if (IsKindAllowed(kind, allowedKinds))
                {
                    acc.Add(new LineItem(line.Line, line.ElementId, kind));
                }
            }

            // At this point the count covers structural lines only, because rebar lines are
            // appended to the same list afterwards.
            log?.Invoke($"CollectLines: конструктивных линий: {acc.Count}");

            // Rebar lines are added in place to acc, so the result holds structural lines first,
            // then Rebar, then RebarInSystem lines.
            CollectRebarLines(doc, view, minLengthFeet, allowedKinds, acc, log);

            log?.Invoke($"CollectLines: всего линий (конструкции + арматура): {acc.Count}");
            return acc;
        }

        /// <summary>
        /// Группирует линии по направлениям в плоскости вида с допуском angleTolDeg.
        /// </summary>
        public static IList<DirectionGroup> GroupByDirection(
            IList<LineItem> items, View view, double angleTolDeg)
        {
            var groups = new List<DirectionGroup>();
            // Null or empty input gives a new empty list, never null.
            if (items is null || items.Count == 0) return groups;

            var R = view.RightDirection.Normalize();
            var U = view.UpDirection.Normalize();
            // Two directions match when the absolute cosine of the angle between them is at least
            // cosTol; for example, angleTolDeg = 5 gives cosTol ≈ 0.9962.
            var cosTol = Math.Cos(angleTolDeg * Math.PI / 180.0);

            foreach (var item in items)
            {
                var line = item.Line;
                var s = line.GetEndPoint(0);
                var e = line.GetEndPoint(1);
                var dir = (e - s).Normalize();

                // Only the components along the view axes count, so a line running along the view
                // direction has a near-zero projected length and is skipped without joining any
                // group.
                var ddx = (e - s).DotProduct(R);
                var ddy = (e - s).DotProduct(U);
                var dlen = Math.Sqrt(ddx * ddx + ddy * ddy);
                if (dlen < 1e-9) continue;
                ddx /= dlen;
                ddy /= dlen;

                // Grouping is greedy: a line joins the first group within tolerance, and the group
                // direction is fixed by its first line and never averaged, so the result depends
                // on input order. Math.Abs makes opposite directions fall into the same group.
                DirectionGroup? found = null;
                foreach (var g in groups)
                {
                    var dot = Math.Abs(ddx * g.DirU + ddy * g.DirV);
                    if (dot >= cosTol) { found = g; break; }
                }
                if (found is null)
                {
                    // Dir3D is the full 3D unit direction of the first member, including any
                    // component along the view normal. DirU and DirV are its in-plane components
                    // renormalized to unit length.
                    found = new DirectionGroup
                    {
                        Dir3D = dir,
                        DirU = ddx,
                        DirV = ddy
                    };
                    groups.Add(found);
                }
                found.Items.Add(item);
            }

            return groups;
        }

        // ----- Арматура -----
        private static void CollectRebarLines(
            Document doc, View view, double minLengthFeet,
            ISet<LineSourceKind>? allowedKinds,
            IList<LineItem> acc, Action<string>? log)
        {
            // When both rebar kinds are rejected, no collector is run; a null allowedKinds allows
            // both.
            if (!IsKindAllowed(LineSourceKind.Rebar, allowedKinds) &&
                !IsKindAllowed(LineSourceKind.RebarInSystem, allowedKinds))
            {
                log?.Invoke("CollectRebarLines: пропущено (категория арматуры не выбрана)");
                return;
            }
            var viewDir = view.ViewDirection.Normalize();
            // These options are used only by the Coarse path. The Medium/Fine path builds its own
            // options for each bar.
            var geomOpt = new Options
            {
                ComputeReferences = false,
                IncludeNonVisibleObjects = false,
                View = view
            };

            // The collector is scoped to the view's id, which limits it to elements visible in
            // that view.
            var rebars = new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(Rebar))
                .Cast<Rebar>()
                .ToList();

            var rebarsSystem = new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(RebarInSystem))
                .Cast<RebarInSystem>()
                .ToList();

            // If only one rebar kind is allowed, the other list is emptied so neither branch below
            // processes it.
            if (!IsKindAllowed(LineSourceKind.Rebar, allowedKinds)) rebars.Clear();
            if (!IsKindAllowed(LineSourceKind.RebarInSystem, allowedKinds)) rebarsSystem.Clear();

            log?.Invoke($"CollectRebarLines: Rebar = {rebars.Count}, RebarInSystem = {rebarsSystem.Count}, Detail = {view.DetailLevel}");

            // Any detail level other than Medium or Fine takes the Coarse branch.
            bool useMediumFine =
                view.DetailLevel == ViewDetailLevel.Medium ||
                view.DetailLevel == ViewDetailLevel.Fine;

            if (!useMediumFine)
            {
                // The helpers add straight into the shared acc, so the count of added lines is the
                // size difference before and after.
                var beforeCount = acc.Count;

                foreach (var r in rebars)
                {
                    ProcessRebarElement(r, LineSourceKind.Rebar, geomOpt, viewDir, minLengthFeet, acc);
                }

                foreach (var bar in rebarsSystem)
                {
                    ProcessRebarElement(bar, LineSourceKind.RebarInSystem, geomOpt, viewDir, minLengthFeet, acc);
                }

                var added = acc.Count - beforeCount;
                log?.Invoke($"CollectRebarLines (Coarse): добавлено линий от арматуры: {added}");
            }
            else
            {
                var beforeCount = acc.Count;

                foreach (var r in rebars)
                {
                    ProcessRebarElement_MediumFine(r, LineSourceKind.Rebar, view, minLengthFeet, acc, log);
                }

                foreach (var bar in rebarsSystem)
                {
                    ProcessRebarElement_MediumFine(bar, LineSourceKind.RebarInSystem, view, minLengthFeet, acc, log);
                }

                var added = acc.Count - beforeCount;
                log?.Invoke($"CollectRebarLines (Medium/Fine): добавлено линий от арматуры: {added}");
            }
        }

        /// <summary>
        /// Обработка одного элемента арматуры (Rebar или RebarInSystem) для Coarse.
        /// Берёт самые длинные видимые линии по числу арматурин-стержней.
        /// </summary>
        private static void ProcessRebarElement(
            Element bar,
            LineSourceKind sourceKind,
            Options geomOpt,
            XYZ viewNormal,
            double minLengthFeet,
            IList<LineItem> acc)
        {
            // A bar whose get_Geometry throws or returns null is skipped without a log entry.
            GeometryElement? geom = null;
            var barLinesLocal = new List<Autodesk.Revit.DB.Line>();
            try { geom = bar.get_Geometry(geomOpt); } catch { return; }
            if (geom is null) return;

            CollectLinesFromGeomForBar(geom, viewNormal, minLengthFeet, barLinesLocal);
            if (barLinesLocal.Count == 0) return;

            // The quantity caps how many lines are taken, clamped to at least 1 and at most the
            // number of lines found. For example, Quantity 6 with 4 in-plane lines takes all 4,
            // and Quantity 0 takes 1.
            int quantity = 1;
            if (bar is Rebar rb) quantity = rb.Quantity;
            else if (bar is RebarInSystem rbs)
            {
                try { quantity = rbs.Quantity; } catch { quantity = 1; }
            }
            if (quantity < 1) quantity = 1;
            if (quantity > barLinesLocal.Count) quantity = barLinesLocal.Count;

            // Line indexes are sorted by length, longest first, and the first quantity of them are
            // kept. OrderByDescending is stable, so lines of equal length keep their geometry
            // order.
            var sorted = Enumerable.Range(0, barLinesLocal.Count)
                .OrderByDescending(i => barLinesLocal[i].Length)
                .Take(quantity)
                .ToList();

            foreach (var i in sorted)
            {
                var line = barLinesLocal[i];
                if (minLengthFeet > 0.0 && line.Length < minLengthFeet) continue;
                acc.Add(new LineItem(line, bar.Id, sourceKind));
            }
        }

        /// <summary>
        /// Рекурсивный сбор линий из геометрии арматуры (для Coarse-режима),
        /// с фильтрами по длине и направлению по виду.
        /// </summary>
        private static void CollectLinesFromGeomForBar(
            GeometryElement geom,
            XYZ viewNormal,
            double minLengthFeet,
            IList<Autodesk.Revit.DB.Line> acc)
        {
            foreach (var obj in geom)
            {
                // Nested instances are expanded recursively through GetInstanceGeometry, which
                // returns their geometry transformed by the instance placement.
                if (obj is GeometryInstance gi)
                {
                    var innerGeom = gi.GetInstanceGeometry();
                    if (innerGeom is not null)
                        CollectLinesFromGeomForBar(innerGeom, viewNormal, minLengthFeet, acc);
                }
                else if (obj is Autodesk.Revit.DB.Line line)
                {
                    if (minLengthFeet > 0.0 && line.Length < minLengthFeet)
                        continue;

                    // Only lines lying in the view plane pass: an absolute cosine below 0.001 to
                    // the view normal means the line tilts out of the plane by less than about
                    // 0.06 degrees.
                    var dir = (line.GetEndPoint(1) - line.GetEndPoint(0)).Normalize();
                    var dot = Math.Abs(dir.DotProduct(viewNormal));
                    if (dot >= 0.001) continue;

                    acc.Add(line);
                }
            }
        }

        /// <summary>
        /// Проверяет, является ли источник линии разрешённым для выбора.
        /// null = всё разрешено.
        /// </summary>
        private static bool IsKindAllowed(LineSourceKind kind, ISet<LineSourceKind>? allowedKinds)
        {
            // A non-null but empty set rejects every kind.
            if (allowedKinds is null) return true; // фильтрация отключена
            return allowedKinds.Contains(kind);
        }

        // ----- Фильтр дубликатов совмещённых линий (ViewDesign-specific) -----
        /// <summary>
        /// Удаляет дубликаты совмещённых линий. Алгоритм: сортировка линий по убыванию длины,
        /// затем для каждой пары одного элемента и источника проверка параллельности,
        /// расстояния между осями (≤ toleranceMm) и визуального перекрытия концов.
        /// </summary>
        public static IList<LineItem> FilterDuplicateLines(
            IList<LineItem> items, View view, double toleranceMm = 1.0)
        {
            // Null or empty input is returned as the same reference, so null stays null.
            if (items is null || items.Count == 0) return items;

            // Перевод допуска из мм в футы для выбора параллельных и совмещённых линий
            double tolFeet = toleranceMm / 304.8; // 1 фут = 304.8 мм

            var right = view.RightDirection.Normalize();
            var up = view.UpDirection.Normalize();

            // 1. Подготовка данных: кэширование проекций и длин
            var cacheList = new List<(LineItem Item, double Len, double Sx, double Sy, double Dx, double Dy)>();
            foreach (var it in items)
            {
                var line = it.Line;
                if (line is null) continue;
                // The 3D length only rules out degenerate lines. The tuple stores the projected
                // length dlen, so coverage below is measured in view-plane lengths.
                double L = line.Length;
                if (L <= 0.0) continue;

                var s = line.GetEndPoint(0);
                var e = line.GetEndPoint(1);

                double sx = s.DotProduct(right);
                double sy = s.DotProduct(up);
                double ex = e.DotProduct(right);
                double ey = e.DotProduct(up);

                double dx = ex - sx;
                double dy = ey - sy;
                double dlen = Math.Sqrt(dx * dx + dy * dy);

                // Lines seen end-on in the view project to a point and are dropped from the output
                // entirely, not just from comparison. Lines with a null Line are dropped the same
                // way.
                if (dlen < 1e-9) continue;

                // Нормализованные 2D-компоненты направления (dx, dy)
                double unx = dx / dlen;
                double uny = dy / dlen;

                cacheList.Add((it, dlen, sx, sy, unx, uny));
            }

            // 2. Сортировка по убыванию длины: длинные линии идут первыми и могут дать большее покрытие
            cacheList.Sort((a, b) => b.Len.CompareTo(a.Len));

            // 3. Фильтрация дубликатов
            var kept = new List<(LineItem Item, double Len, double Sx, double Sy, double Dx, double Dy,
                                double MinT, double MaxT)>();

            foreach (var candidate in cacheList)
            {
                var it = candidate.Item;
                double L = candidate.Len;
                double sx = candidate.Sx;
                double sy = candidate.Sy;
                double dx = candidate.Dx;
                double dy = candidate.Dy;

                // Проекция начала кандидата на его собственное направление
                double projStart = sx * dx + sy * dy;

                // Визуальный интервал кандидата в координатах кандидата (t_s и t_e)
                double candT_s = projStart;
                // The candidate's interval is measured on its own unit axis, from the projection
                // of its start to that projection plus its length. If the candidate is kept, these
                // values become its MinT and MaxT.
                double candT_e = projStart + L;
                double candMin = Math.Min(candT_s, candT_e);
                double candMax = Math.Max(candT_s, candT_e);

                bool dup = false;
                // Each candidate is compared only with lines already kept, which, because of the
                // sort, are at least as long in projection.
                foreach (var k in kept)
                {
                    // 1. Тот же элемент и та же категория
                    if (it.ElementId != k.Item.ElementId) continue;
                    if (it.SourceKind != k.Item.SourceKind) continue; // категория

                    // 2. Параллельность: косинус близок к ±1
                    double dot = dx * k.Dx + dy * k.Dy;
                    // A threshold of 0.9999 accepts angles up to about 0.81 degrees, in either
                    // sense.
                    if (Math.Abs(dot) < 0.9999) continue;

                    // 3. Расстояние между параллельными осями
                    double diffX = sx - k.Sx;
                    double diffY = sy - k.Sy;
                    // The 2D cross product of the offset between the start points with k's unit
                    // direction gives the perpendicular distance from the candidate's start to k's
                    // axis. The default 1 mm tolerance is about 0.00328 ft.
                    double dist = Math.Abs(diffX * (-k.Dy) + diffY * k.Dx);
                    if (dist > tolFeet) continue;

                    // 4. Визуальное перекрытие (окно)
                    // Проецируем концы кандидата на ось удержанной линии k
                    double projCandStart = sx * k.Dx + sy * k.Dy;
                    // The candidate's end is its start plus the unit direction times L. Both ends
                    // are projected onto k's axis, so they share k's coordinate even when the two
                    // lines point opposite ways.
                    double projCandEnd = (sx + dx * L) * k.Dx + (sy + dy * L) * k.Dy;

                    double cMin = Math.Min(projCandStart, projCandEnd);
                    double cMax = Math.Max(projCandStart, projCandEnd);

                    // For example, if k spans 0..10 and the candidate spans 0.2..9.8 (L 9.6), the
                    // overlap is 9.6 and the ratio is 1.0, so it is a duplicate. A candidate at
                    // 5..12 (L 7) overlaps by 5, a ratio of about 0.71, so it is kept.
                    double overlap = Math.Min(cMax, k.MaxT) - Math.Max(cMin, k.MinT);
                    if (overlap <= 0.0) continue; // не перекрываются

                    // Вычисляем длину меньшей линии
                    double lenMin = Math.Min(L, k.Len);
                    if (lenMin <= 0.0) continue;

                    // Если перекрытие >= 95% длины короткой линии — считаем дубликатом
                    if (overlap / lenMin >= 0.95)
                    {
                        dup = true;
                        break;
                    }
                }

                if (!dup)
                {
                    kept.Add((it, L, sx, sy, dx, dy, candMin, candMax));
                }
            }

            // Возвращаем List<LineItem>
            var result = new List<LineItem>(kept.Count);
            // The result comes out in descending projected-length order, not in input order.
            foreach (var k in kept) result.Add(k.Item);
            return result;
        }

        // ------------------------------------------------------------------
        //  Слияние близких параллельных линий
        // ------------------------------------------------------------------

        /// <summary>
        /// Объединяет близкие параллельные линии: из группы совпадающих остаётся одна.
        /// Вход: список линий и вид.
        /// mergeDistanceMm — порог в миллиметрах для совмещения.
        /// Линии считаются совпадающими, если они параллельны и расстояние между их осями не больше порога.
        /// Результат: сжатый список (часть линий удаляется) в исходном порядке.
        /// </summary>
        public static IList<LineItem> MergeNearbyLines(
            IList<LineItem> items, View view,
            double mergeDistanceMm, Action<string>? log = null)
        {
            // A non-positive distance turns merging off, and the input is returned unchanged.
            if (items is null || items.Count == 0 || mergeDistanceMm <= 0.0)
                return items;

            double mergeFeet = mergeDistanceMm / 304.8;

            var right = view.RightDirection.Normalize();
            var up = view.UpDirection.Normalize();

            // кэшируем проекции: (item, idx, приоритет, len, sx, sy, dx (norm), dy (norm))
            var cacheList = new List<(
                LineItem Item, int Index, int CatIndex, double Len,
                double Sx, double Sy, double Dx, double Dy)>();

            for (int i = 0; i < items.Count; i++)
            {
                var it = items[i];
                var line = it.Line;
                if (line is null) continue;

                double len = line.Length;
                if (len <= 0.0) continue;

                var s = line.GetEndPoint(0);
                var e = line.GetEndPoint(1);

                // Координаты концов линии проецируем на оси вида (right, up):
                // (sx, sy) для начала и (ex, ey) для конца.
                double sx = s.DotProduct(right);
                double sy = s.DotProduct(up);
    
                double ex = e.DotProduct(right);
                double ey = e.DotProduct(up);

                double dx = ex - sx; // направление линии в этих координатах
                double dy = ey - sy;

                double dlen = Math.Sqrt(dx * dx + dy * dy);
                if (dlen < 1e-9) continue;

                double unitDx = dx / dlen;
                double unitDy = dy / dlen;

                // Unlike FilterDuplicateLines, Len here is the 3D length. Index records the input
                // position so the input order can be restored later.
                cacheList.Add((it, i, GetMergePriority(it.SourceKind), len, sx, sy, unitDx, unitDy));
            }

            // Сортируем: сначала по приоритету категории, затем по убыванию длины, затем по индексу (для детерминизма)
            cacheList.Sort((a, b) =>
            {
                // The first sort key is category priority, so a wall line beats any rebar line
                // whatever their lengths.
                int catCmp = a.CatIndex.CompareTo(b.CatIndex);    // меньший индекс приоритетнее
                if (catCmp != 0) return catCmp;

                int lenCmp = b.Len.CompareTo(a.Len);              // длинные линии первыми
                if (lenCmp != 0) return lenCmp;
                return a.Index.CompareTo(b.Index);                // стабильность
            });

            var kept = new List<(LineItem Item, int Index,int CatIndex ,double Len,
                                double Sx, double Sy, double Dx, double Dy)>();
            int removed = 0;

            // Отбор одной линии из пары совпадающих:
            // линии параллельны, их оси проходят на расстоянии не больше порога.
            // Остаётся линия, обработанная раньше (с большим приоритетом категории).
            for (int it = 0; it < cacheList.Count; it++)
            {
                var candidate = cacheList[it];
                bool hasDuplicate = false;

                foreach (var k in kept)
                {
                    // проверка параллельности
                    double dot = candidate.Dx * k.Dx + candidate.Dy * k.Dy;
                    // A threshold of 0.999 accepts angles up to about 2.56 degrees.
                    if (Math.Abs(dot) < 0.999) continue;

                    double diffX = candidate.Sx - k.Sx;
                    double diffY = candidate.Sy - k.Sy;
                    // This is the perpendicular distance from the candidate's start point to the
                    // kept line's axis, in feet.
                    double orthoDist = Math.Abs(diffX * (-k.Dy) + diffY * k.Dx);
                    if (orthoDist > mergeFeet) continue;
                    // параллельны и расстояние между осями не больше порога — кандидат дубликат
                    hasDuplicate = true;
                    removed++;
                    break;
                }

                if (!hasDuplicate)
                    kept.Add(candidate);
            }

            // сохраняем порядок, как в исходном списке (Index)
            kept.Sort((a, b) => a.Index.CompareTo(b.Index));

            // kept has just been re-sorted by Index, so the surviving lines keep their relative
            // input order.
            var result = new List<LineItem>(kept.Count);
            foreach (var k in kept)
                result.Add(k.Item);

            log?.Invoke($"MergeNearbyLines: слито линий = {removed}, осталось = {result.Count}, порог = {mergeDistanceMm} мм.");

            return result;
        }

        /// <summary>
        /// Возвращает приоритет категории конструкции (меньше = выше приоритет).
        /// Wall, Slab, Beam, Column, Foundation, Rebar(InSystem); прочие — 10.
        /// </summary>
        private static int GetMergePriority(LineSourceKind kind)
        {
            // Lower numbers win in MergeNearbyLines, and both rebar kinds share one priority.
            return kind switch
            {
                LineSourceKind.Wall => 0,
                LineSourceKind.Slab => 1,
                LineSourceKind.Beam => 2,
                LineSourceKind.Column => 3,
                LineSourceKind.Foundation => 4,
                LineSourceKind.Rebar or LineSourceKind.RebarInSystem => 5,
                // прочие источники — наименьший приоритет
                _ => 10
            };
        }


        // ------------------------------------------------------------------
        //  Сбор арматуры для режима Medium/Fine
        // ------------------------------------------------------------------
        private static void ProcessRebarElement_MediumFine(
            Element bar,
            LineSourceKind sourceKind,
            View view,
            double minLengthFeet,
            IList<LineItem> acc,
            Action<string>? log)
        {
            // before lets the final log count only the lines this bar added.
            int before = acc.Count;

            // Unlike the Coarse path, these options include non-visible objects and compute
            // references, and they are built anew for each bar.
            var geomOpt = new Options
            {
                ComputeReferences = true,
                IncludeNonVisibleObjects = true,
                View = view
            };

            GeometryElement? geom = null;
            try
            {
                geom = bar.get_Geometry(geomOpt);
            }
            catch (Exception ex)
            {
                log?.Invoke($"Rebar {bar.Id.ValueToLong()}: get_Geometry(M/F) ошибка: {ex.Message}");
                return;
            }
            if (geom is null)
            {
                log?.Invoke($"Rebar {bar.Id.ValueToLong()}: get_Geometry(M/F) вернул null.");
                return;
            }

            var allLines = new List<Autodesk.Revit.DB.Line>();
            // Lines are collected whatever their orientation; only length is filtered next. If
            // minLengthFeet is 0 or less, every line passes.
            CollectAllLinesFromGeometry(geom, allLines);

            allLines = allLines.Where(l => l.Length >= minLengthFeet).ToList();
            if (allLines.Count == 0)
            {
                log?.Invoke($"Rebar {bar.Id.ValueToLong()}: линий в геометрии (M/F) не найдено.");
                return;
            }

            // 5 mm is about 0.0164 ft. If the longest line is 3.000 ft, a 2.990 ft line (about 3
            // mm shorter) stays and a 2.900 ft line does not.
            const double lenTolFeet = 5.0 / 304.8;
            double maxLen = allLines.Max(l => l.Length);

            var longLines = allLines
                .Where(l => Math.Abs(l.Length - maxLen) <= lenTolFeet)
                .ToList();

            if (longLines.Count == 0)
            {
                log?.Invoke($"Rebar {bar.Id.ValueToLong()}: длинных линий Lmax±5мм не найдено, берём все.");
                longLines = allLines.ToList();
            }

            // The diameter is the spacing expected between neighbouring lines. If the parameter
            // yields nothing, 10 mm is used instead.
            double stackStepFeet = GetBarDiameterFeet(bar);
            if (stackStepFeet <= 0.0)
                stackStepFeet = 10.0 / 304.8;

            // For a 16 mm bar the tolerance is 18 mm: one diameter plus 2 mm.
            double groupTol = stackStepFeet + 2.0 / 304.8;

            // The first long line sets the bar direction. groupDir, the cross product of the view
            // normal and the bar direction, runs across the bar within the view plane.
            XYZ longStart = longLines[0].GetEndPoint(0);
            XYZ longEnd = longLines[0].GetEndPoint(1);
            XYZ longDir = (longEnd - longStart).Normalize();

            XYZ viewNormal = view.ViewDirection.Normalize();
            XYZ groupDir = viewNormal.CrossProduct(longDir);
            // If the bar runs along the view normal, the global Z axis is used instead. If the bar
            // is also vertical, nothing is added for this bar.
            if (groupDir.IsZeroLength())
                groupDir = longDir.CrossProduct(XYZ.BasisZ);
            if (groupDir.IsZeroLength())
            {
                log?.Invoke($"Rebar {bar.Id.ValueToLong()}: не удалось построить нормаль для группирования.");
                return;
            }
            groupDir = groupDir.Normalize();

            var lineData = new List<(Autodesk.Revit.DB.Line Line, double W)>();
            foreach (var line in longLines)
            {
                var s = line.GetEndPoint(0);
                var e = line.GetEndPoint(1);
                var mid = 0.5 * (s + e);
                // w places each line's midpoint on the axis across the bar, reducing grouping to
                // one dimension.
                double w = mid.DotProduct(groupDir);
                lineData.Add((line, w));
            }

            if (lineData.Count == 0)
            {
                log?.Invoke($"Rebar {bar.Id.ValueToLong()}: lineData пустой.");
                return;
            }

            // Sorting by w makes lines of one group adjacent, which the single pass below relies
            // on.
            lineData.Sort((a, b) => a.W.CompareTo(b.W));

            var currentGroup = new List<(Autodesk.Revit.DB.Line Line, double W)>();
            double? groupCenter = null;

            // FlushGroup takes the element at Count / 2: index 1 of 3 or index 2 of 4, so
            // even-sized groups take the upper middle line.
            void FlushGroup()
            {
                if (currentGroup.Count == 0) return;

                int midIndex = currentGroup.Count / 2;
                var chosen = currentGroup[midIndex].Line;

                acc.Add(new LineItem(chosen, bar.Id, sourceKind));
            }

            foreach (var item in lineData)
            {
                // groupCenter tracks the last added w, not the group mean, so groups can chain.
                // For example, lines at 0, 15 and 30 mm with an 18 mm tolerance form one group
                // even though the ends are 30 mm apart.
                if (!groupCenter.HasValue)
                {
                    currentGroup.Clear();
                    currentGroup.Add(item);
                    groupCenter = item.W;
                }
                else
                {
                    double dist = Math.Abs(item.W - groupCenter.Value);
                    if (dist <= groupTol)
                    {
                        currentGroup.Add(item);
                        groupCenter = item.W;
                    }
                    else
                    {
                        FlushGroup();
                        currentGroup.Clear();
                        currentGroup.Add(item);
                        groupCenter = item.W;
                    }
                }
            }

            // The last group is never closed inside the loop, so it is flushed here.
            FlushGroup();

            int picked = acc.Count - before;
            log?.Invoke(
                $"Rebar {bar.Id.ValueToLong()}: всего линий={allLines.Count}, " +
                $"длинных (Lmax±5мм)={longLines.Count}, " +
                $"отобрано (центральных в группах)={picked}");
        }

        // Рекурсивный сбор всех линий из геометрии (без фильтрации по длине/ориентации)
        private static void CollectAllLinesFromGeometry(GeometryElement? geom,
                                                         IList<Autodesk.Revit.DB.Line> acc)
        {
            // A null geometry adds nothing, and recursion through instances stops on null inner
            // geometry.
            if (geom is null) return;

            foreach (var obj in geom)
            {
                if (obj is GeometryInstance gi)
                {
                    var inner = gi.GetInstanceGeometry();
                    if (inner is not null)
                        CollectAllLinesFromGeometry(inner, acc);
                }
                else if (obj is Autodesk.Revit.DB.Line line)
                {
                    acc.Add(line);
                }
            }
        }

        /// <summary>
        /// Returns 0 when no usable value exists, which makes the caller fall back to 10 mm.
        /// </summary>
        private static double GetBarDiameterFeet(Element bar)
        {
            if (bar is null) return 0.0;

            // The diameter is read as a double in Revit internal length units, which are feet. A
            // missing parameter, one not stored as a double, or a throwing AsDouble all end in 0.
            var p = bar.get_Parameter(BuiltInParameter.REBAR_BAR_DIAMETER);
            if (p is not null && p.StorageType == StorageType.Double)
            {
                try { return p.AsDouble(); }
                catch { }
            }

            return 0.0;
        }
    }
}
