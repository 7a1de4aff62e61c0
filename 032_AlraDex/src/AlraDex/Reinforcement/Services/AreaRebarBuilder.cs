/*
 * Creates Revit area reinforcement meshes on walls and floors and provides the host checks and
 * mesh direction that this needs. Build resolves the bar type, the area reinforcement type and an
 * optional hook through RebarCatalog. It then opens one transaction for all hosts. Inside it, a
 * cover type is prepared once and shared, and each host goes through existing-rebar handling,
 * cover assignment, MajorDirection, AreaReinforcement.Create and Configure. MajorDirection tries,
 * in order, the wall axis, SlopeDirection, LongestSide and the bounding box. Suits is a separate
 * check on a candidate element and is not called by Build.
 */
using App.Rebar;
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using AlraDex.Core;
using AlraDex.Reinforcement.Models;

namespace AlraDex.Reinforcement.Services
{
    /// <summary>
    /// Построение армирования плит и стен сетками.
    ///
    /// Сетка — это штатный объект Revit <see cref="AreaReinforcement"/>. Ей нужен тип
    /// армирования по площади, без него сетка не строится.
    ///
    /// Наклонную плиту армируют обычной сеткой, как любую другую: тем же вызовом,
    /// сетка ориентируется по уклону.
    /// </summary>
    public static class AreaRebarBuilder
    {
        // Защитный слой в Revit хранится в футах, пользователь задаёт в миллиметрах.
        private const double MmToFeet = 1.0 / 304.8;

        // Параметры армирования по площади, которые задаёт команда.
        private const BuiltInParameter AreaMajorDirBottom = (BuiltInParameter)(-1018103);
        private const BuiltInParameter AreaMinorDirBottom = (BuiltInParameter)(-1018104);
        /// <summary>
        /// Configure writes the switch, layer and spacing parameters below only through the Set
        /// overloads, so a parameter that is absent or read-only on a mesh is skipped and keeps its
        /// type value.
        /// </summary>
        private const BuiltInParameter AreaMajorDirBottomIsPrimary = (BuiltInParameter)(-1018200);
        private const BuiltInParameter AreaMinorDirBottomIsPrimary = (BuiltInParameter)(-1018203);
        private const BuiltInParameter AreaMajorDirBottomIsOneLayer = (BuiltInParameter)(-1018100);
        private const BuiltInParameter AreaMinorDirBottomIsOneLayer = (BuiltInParameter)(-1018102);
        private const BuiltInParameter AreaMajorDirBottom1IsOneLayer = (BuiltInParameter)(-1018204);
        private const BuiltInParameter AreaMinorDirBottom1IsOneLayer = (BuiltInParameter)(-1018205);
        private const BuiltInParameter AreaMajorSpacing = (BuiltInParameter)(-1018123);
        private const BuiltInParameter AreaMinorSpacing = (BuiltInParameter)(-1018124);
        private const BuiltInParameter AreaMajorDirBottom1Spacing = (BuiltInParameter)(-1018121);
        private const BuiltInParameter AreaMinorDirBottom1Spacing = (BuiltInParameter)(-1018122);
        private const BuiltInParameter AreaMajorDirBottom2Spacing = (BuiltInParameter)(-1018222);
        private const BuiltInParameter AreaMinorDirBottom2Spacing = (BuiltInParameter)(-1018223);
        private const BuiltInParameter AreaMajorDirBottom3Spacing = (BuiltInParameter)(-1018224);
        private const BuiltInParameter AreaMinorDirBottom3Spacing = (BuiltInParameter)(-1018225);

        /// <summary>Строит сетки на выбранных основах.</summary>
        public static RebarResult Build(Document doc, IList<Element> hosts, AreaRebarSettings settings, string areaTypeName)
        {
            var result = new RebarResult();
            // Missing input returns an empty result with zero counters and no failure text, and no
            // transaction is opened.
            if (doc == null || hosts == null || hosts.Count == 0 || settings == null) return result;

            var catalog = new RebarCatalog(doc);
            // Every mesh needs the bar type, so a missing one stops the whole build before the
            // transaction starts.
            RebarBarType barType = catalog.Bar(settings.BarTypeId, settings.BarType);
            if (barType == null)
            {
                result.Failures.Add("Тип стержня не найден в проекте: «" + settings.BarType + "».");
                return result;
            }

            string typeNote;
            // A non-null typeNote means the catalog used another area type than the one named, and
            // typeNote holds that type's name for the note below.
            ElementId areaType = catalog.AreaType(settings.AreaTypeId, areaTypeName, out typeNote);
            if (areaType == ElementId.InvalidElementId)
            {
                result.Failures.Add("В проекте нет ни одного типа армирования по площади. " +
                    "Загрузите его из шаблона или создайте вручную.");
                return result;
            }

            var notes = new List<string>();
            if (typeNote != null) notes.Add("Типа армирования по площади «" + areaTypeName + "» в проекте нет, взят «" + typeNote + "»");

            // Отгиб необязателен: сетка без загнутого конца — частый случай для плит.
            RebarHookType hookType = catalog.Hook(settings.HookTypeId, settings.HookType);
            // InvalidElementId is passed to Create when there is no hook, so meshes are built
            // without hooks instead of failing.
            ElementId hookId = hookType != null ? hookType.Id : ElementId.InvalidElementId;
            if (hookType == null && !string.IsNullOrWhiteSpace(settings.HookType))
                notes.Add("Тип отгиба «" + settings.HookType + "» не найден в проекте, сетки без отгибов");
            // Notes are joined with ". ", so a type substitution and a missing hook give one line
            // of two sentences.
            if (notes.Count > 0) result.Note = string.Join(". ", notes);

            // All hosts share this transaction, so the commit result below decides for the whole
            // batch at once.
            using (Transaction tx = ApiContext.Begin(doc, "AlraDex: армирование сетками"))
            {
                // В проекте защитный слой не один: 20 и 50 мм могут относиться к
                // разным типам конструкций. Назначается тот, что просит пользователь.
                RebarCoverType cover = null;
                // CoverMm of zero or less leaves the hosts' cover settings untouched. A failure
                // here returns before Commit, so no host is processed.
                if (settings.CoverMm > 0)
                {
                    try { cover = CoverType(doc, settings.CoverMm); }
                    catch (Exception ex)
                    {
                        result.Failures.Add(RevitErrors.Line(
                            "Защитный слой " + settings.CoverMm + " мм не задан, сетки не строились", ex));
                        return result;
                    }
                }

                foreach (Element host in hosts)
                {
                    if (host == null) continue;

                    // Existing rebar is found per host. With the Skip policy the host counts only
                    // in Skipped, not in Hosts.
                    IList<ElementId> existing = LinearRebarBuilder.ExistingRebar(doc, host);
                    if (existing.Count > 0)
                    {
                        if (settings.Existing == ConflictPolicy.Skip) { result.Skipped++; continue; }
                        try
                        {
                            // Any policy other than Skip deletes the old bars first. Removed grows
                            // by their count, for example 3 deleted bars add 3. If deletion fails,
                            // the host is left out, and no mesh goes over rebar that remains.
                            doc.Delete(existing);
                            result.Removed += existing.Count;
                        }
                        catch (Exception ex)
                        {
                            result.Failures.Add(RevitErrors.Line(
                                LinearRebarBuilder.Describe(host) + ": не убрать прежнюю арматуру, сетка не строилась", ex));
                            continue;
                        }
                    }

                    if (cover != null)
                    {
                        try
                        {
                            // Cover is assigned per host before the mesh is created. An element
                            // without host data raises its own exception, which is reported in the
                            // same way as a Revit error.
                            RebarHostData data = RebarHostData.GetRebarHostData(host);
                            if (data == null) throw new InvalidOperationException("элемент не может быть основой арматуры");
                            data.SetCommonCoverType(cover);
                        }
                        catch (Exception ex)
                        {
                            result.Failures.Add(RevitErrors.Line(
                                LinearRebarBuilder.Describe(host) + ": защитный слой " + settings.CoverMm +
                                " мм не назначен, сетка не строилась", ex));
                            continue;
                        }
                    }

                    XYZ direction = MajorDirection(host);
                    if (direction == null)
                    {
                        result.Failures.Add(LinearRebarBuilder.Describe(host) + ": не удалось определить направление сетки.");
                        continue;
                    }

                    try
                    {
                        // The mesh uses the host, the computed major direction, the resolved area
                        // type, the bar type and the hook id (possibly invalid).
                        AreaReinforcement area = AreaReinforcement.Create(
                            doc, host, direction, areaType, barType.Id, hookId);
                        if (area == null)
                        {
                            result.Failures.Add(LinearRebarBuilder.Describe(host) + ": Revit не создал сетку.");
                            continue;
                        }
                        // Configure runs only after Create succeeds. Its parameter writes never
                        // throw, so Meshes is incremented even when some parameters could not be
                        // set.
                        Configure(area, settings);
                        result.Meshes++;
                    }
                    catch (Exception ex) { result.Failures.Add(RevitErrors.Line(LinearRebarBuilder.Describe(host), ex)); }
                    // Hosts counts a host whose Create either succeeded or threw, but not one
                    // where Create returned null, since that path continues before reaching this
                    // line.
                    result.Hosts++;
                }

                string problem;
                // On a failed commit the whole result is replaced by a single rollback failure,
                // which drops the counters and notes gathered so far.
                if (!ApiContext.Commit(tx, out problem))
                    result = new RebarResult { Failures = { ApiContext.RolledBack("Revit отменил построение целиком, модель не изменена.", problem) } };
            }

            return result;
        }

        /// <summary>
        /// Тип защитного слоя на нужную толщину: уже имеющийся в проекте с той же
        /// толщиной (с точностью до 0,1 мм) или новый с неповторяющимся именем.
        /// </summary>
        private static RebarCoverType CoverType(Document doc, double mm)
        {
            // Revit stores cover in feet, so 20 mm becomes 20 / 304.8 ≈ 0.0656 ft.
            double feet = mm * MmToFeet;
            var names = new HashSet<string>();
            foreach (RebarCoverType type in new FilteredElementCollector(doc).OfClass(typeof(RebarCoverType)))
            {
                // Tolerance is 0.1 mm expressed in feet. The first matching type in collector
                // order is reused. Names are gathered only until a match, and are complete only
                // when a new type must be made.
                if (Math.Abs(type.CoverDistance - feet) < MmToFeet / 10.0) return type;
                names.Add(type.Name);
            }
            // The "0.#" format with invariant culture gives "20" for 20 mm and "12.5" for 12.5 mm.
            string baseName = "Защитный слой " + mm.ToString("0.#", CultureInfo.InvariantCulture) + " мм";
            string name = baseName;
            // If the base name is taken, suffixes start at (2) and rise, for example "… (2)" and
            // then "… (3)", until a free name is found.
            for (int i = 2; names.Contains(name); i++) name = baseName + " (" + i + ")";
            return RebarCoverType.Create(doc, name, feet);
        }

        // ---------------------------------------------------------- параметры --

        private static void Configure(AreaReinforcement area, AreaRebarSettings settings)
        {
            // Spacings below 10 mm are raised to 10 mm before conversion. 150 mm gives 150 / 304.8
            // ≈ 0.492 ft, and 0 or 5 mm gives 10 mm.
            double major = Math.Max(settings.MajorSpacingMm, 10) * MmToFeet;
            double minor = Math.Max(settings.MinorSpacingMm, 10) * MmToFeet;
            // BothLayers true writes 1 to the four IsOneLayer switches, and false writes 0.
            int layers = settings.BothLayers ? 1 : 0;

            // Включается и основной слой, и переключатели числа слоёв, затем задаются шаги.
            Set(area, AreaMajorDirBottom, 1);
            Set(area, AreaMinorDirBottom, 1);
            Set(area, AreaMajorDirBottomIsPrimary, 1);
            Set(area, AreaMinorDirBottomIsPrimary, 1);

            // The same layers value goes to both directions and to both the plain and the numbered
            // IsOneLayer switches, so they never disagree.
            Set(area, AreaMajorDirBottomIsOneLayer, layers);
            Set(area, AreaMinorDirBottomIsOneLayer, layers);
            Set(area, AreaMajorDirBottom1IsOneLayer, layers);
            Set(area, AreaMinorDirBottom1IsOneLayer, layers);
            Set(area, AreaMajorSpacing, major);
            Set(area, AreaMinorSpacing, minor);

            // The numbered spacing parameters receive the same major and minor values as the main
            // ones, so every layer gets identical spacing.
            Set(area, AreaMajorDirBottom1Spacing, major);
            Set(area, AreaMinorDirBottom1Spacing, minor);
            Set(area, AreaMajorDirBottom2Spacing, major);
            Set(area, AreaMinorDirBottom2Spacing, minor);
            Set(area, AreaMajorDirBottom3Spacing, major);
            Set(area, AreaMinorDirBottom3Spacing, minor);
        }

        /// <summary>
        /// The double overload handles the spacings in feet. An int argument such as the literal 1
        /// binds to the int overload below.
        /// </summary>
        private static void Set(Element element, BuiltInParameter id, double value)
        {
            // Неизвестный параметр типа не валит построение: сетка остаётся со
            // значением типа, а не падает целиком.
            try
            {
                Parameter p = element.get_Parameter(id);
                // An absent or read-only parameter is left as it is, and any exception from Set is
                // swallowed in the catch below.
                if (p != null && !p.IsReadOnly) p.Set(value);
            }
            catch { }
        }

        /// <summary>
        /// The int overload writes the 0/1 switch values used by Configure.
        /// </summary>
        private static void Set(Element element, BuiltInParameter id, int value)
        {
            try
            {
                Parameter p = element.get_Parameter(id);
                if (p != null && !p.IsReadOnly) p.Set(value);
            }
            catch { }
        }

        // ------------------------------------------------------- направление --

        /// <summary>
        /// Основное направление сетки: у стены — её ось, у плиты и фундаментной
        /// плиты — направление уклона, если грань наклонная, иначе длинная сторона
        /// в плане, в крайнем случае длинная ось ограничивающего прямоугольника.
        /// </summary>
        public static XYZ MajorDirection(Element host)
        {
            // For a wall the axis is the chord between the location curve's end points. A wall
            // from (0,0,0) to (10,0,0) gives BasisX, and an arc wall gives its chord direction.
            if (host is Wall wall)
            {
                var lc = wall.Location as LocationCurve;
                if (lc != null && lc.Curve != null)
                {
                    try
                    {
                        Curve curve = lc.Curve;
                        XYZ axis = (curve.GetEndPoint(1) - curve.GetEndPoint(0)).Normalize();
                        if (!axis.IsZeroLength()) return axis;
                    }
                    catch { }
                }
                // A wall without a usable location curve gets BasisX and never falls through to
                // the slope or long-side searches.
                return XYZ.BasisX;
            }

            // Наклонная плита: сначала уклон, иначе длинная сторона.
            XYZ slope = SlopeDirection(host);
            // A tilted top face wins over plan geometry, so a sloped slab gets its mesh along the
            // slope.
            if (slope != null) return slope;

            // LongestSide is reached only when no upward face yields a slope, which in practice
            // means a flat top.
            XYZ longSide = LongestSide(host);
            if (longSide != null) return longSide;

            // Запасной вариант — ось ограничивающего прямоугольника.
            try
            {
                BoundingBoxXYZ bb = host.get_BoundingBox(null);
                if (bb == null) return XYZ.BasisX;
                double dx = bb.Max.X - bb.Min.X;
                double dy = bb.Max.Y - bb.Min.Y;
                // The wider plan extent wins, with ties going to X. For example, dx 12 ft and dy 8
                // ft give BasisX.
                return dx >= dy ? XYZ.BasisX : XYZ.BasisY;
            }
            catch
            {
                return XYZ.BasisX;
            }
        }

        /// <summary>
        /// Длинная сторона плиты в плане: самое длинное прямолинейное ребро
        /// наибольшей горизонтальной грани, спроецированное на план.
        /// </summary>
        public static XYZ LongestSide(Element host)
        {
            PlanarFace best = null;
            try
            {
                // Geometry is read at Medium detail. Only Solid objects directly in the result are
                // inspected, not nested instances.
                var opt = new Options { DetailLevel = ViewDetailLevel.Medium };
                GeometryElement geom = host.get_Geometry(opt);
                if (geom == null) return null;

                foreach (GeometryObject obj in geom)
                {
                    Solid solid = obj as Solid;
                    if (solid == null) continue;
                    foreach (Face face in solid.Faces)
                    {
                        PlanarFace pf = face as PlanarFace;
                        // A face counts as horizontal when |normal.Z| ≥ 0.999, so top and bottom
                        // faces both qualify. The largest area wins, and on a tie the first face
                        // found is kept.
                        if (pf == null || Math.Abs(pf.FaceNormal.Z) < 0.999) continue;
                        if (best == null || pf.Area > best.Area) best = pf;
                    }
                }
                if (best == null) return null;

                XYZ longest = null;
                double longestLen = 0;
                // Every edge loop is scanned, including inner loops of openings. Only straight
                // edges count, and the strict comparison keeps the first of equal-length edges.
                foreach (EdgeArray loop in best.EdgeLoops)
                    foreach (Edge edge in loop)
                    {
                        Line line = edge.AsCurve() as Line;
                        if (line == null || line.Length <= longestLen) continue;
                        var planDir = new XYZ(line.Direction.X, line.Direction.Y, 0);
                        // A vertical edge has no plan component and cannot give a direction.
                        if (planDir.GetLength() < 1e-6) continue;
                        longest = planDir.Normalize();
                        longestLen = line.Length;
                    }
                if (longest == null) return null;
                // Знак выбирается так, чтобы направление смотрело к положительному X.
                if (longest.X < -1e-9 || (Math.Abs(longest.X) <= 1e-9 && longest.Y < 0))
                    longest = longest.Negate();
                return longest;
            }
            catch { return null; }
        }

        /// <summary>
        /// Направление вниз по уклону в плоскости наибольшей грани, обращённой вверх:
        /// проекция вектора −Z на эту грань. У горизонтальной грани уклона нет,
        /// тогда возвращается null.
        /// </summary>
        private static XYZ SlopeDirection(Element host)
        {
            PlanarFace best = null;
            try
            {
                var options = new Options { DetailLevel = ViewDetailLevel.Medium };
                GeometryElement geometry = host.get_Geometry(options);
                if (geometry == null) return null;

                foreach (GeometryObject obj in geometry)
                {
                    Solid solid = obj as Solid;
                    if (solid == null) continue;
                    foreach (Face face in solid.Faces)
                    {
                        var pf = face as PlanarFace;
                        if (pf == null) continue;
                        // Берутся только грани, обращённые вверх.
                        if (pf.FaceNormal.Z <= 0.01) continue;
                        // Among the faces whose normal Z exceeds 0.01, the largest one is taken.
                        // On a tie, the first face found is kept.
                        if (best == null || pf.Area > best.Area) best = pf;
                    }
                }
            }
            catch { return null; }

            if (best == null) return null;
            XYZ n = best.FaceNormal;
            XYZ grad = XYZ.BasisZ.Negate();
            // This removes the normal component of −Z. For normal (0.6,0,0.8), grad·n = −0.8, and
            // the result is (0,0,−1) + (0.48,0,0.64) = (0.48,0,−0.36), with length 0.6.
            XYZ slope = grad - n * grad.DotProduct(n);
            // The projection's length is sqrt(1 − nz²), so even a slight tilt passes the 1e-6
            // threshold. The returned vector keeps its Z part, unlike LongestSide, and the example
            // above normalizes to (0.8,0,−0.6).
            return slope.GetLength() < 1e-6 ? null : slope.Normalize();
        }

        // ------------------------------------------------------------ пригодность --

        /// <summary>
        /// Ограничения Revit на основу.
        /// </summary>
        public static bool Suits(Element element, out string problem)
        {
            problem = null;
            // A null element is rejected with its own message, so callers always get problem text
            // on false.
            if (element == null) { problem = "нет элемента"; return false; }

            // Walls and floors are accepted by type alone, without asking Revit whether they are
            // valid hosts.
            if (element is Wall || element is Floor) return true;              // включая фундаментные плиты
            try
            {
                // Other elements pass if Revit reports them as valid rebar hosts. An exception
                // from that check is treated as "not valid".
                if (RebarHostData.IsValidHost(element)) return true;
            }
            catch { }

            // Stairs get a dedicated message pointing to a sloped slab, which this command meshes
            // along its slope.
            if (element is Autodesk.Revit.DB.Architecture.Stairs)
            {
                problem = "штатная «Лестница» основанием для арматуры быть не может: так устроен Revit. " +
                          "Монолитный марш моделируют наклонной плитой, и она армируется этой же командой: " +
                          "сетка ляжет по уклону";
                return false;
            }

            // Every other rejected element receives this generic message.
            problem = "сетками армируются только плиты, фундаментные плиты и стены";
            return false;
        }
    }
}
