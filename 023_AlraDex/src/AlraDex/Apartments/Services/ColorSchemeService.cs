/*
 * Colours the rooms on the current floor plan by their apartment ID text. Apply checks the view
 * and gathers placed rooms on the plan's level that carry a non-empty ID, then sorts the distinct
 * IDs. It then finds or copies a room colour fill scheme, binds it to the ID parameter and writes
 * one coloured entry per ID through WriteEntries. If no view template controls the scheme, it also
 * assigns the scheme to the view. All model changes run in one ApiContext transaction that is
 * rolled back on failure, and Palette turns each ID's position in the sorted list into a fixed
 * light colour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using AlraDex.Apartments.Models;
using AlraDex.Core;

namespace AlraDex.Apartments.Services
{
    /// <summary>
    /// Naznachaet planu tsvetovuyu skhemu pomeshcheniy po parametru ID: odinakovyy ID — odin tsvet,
    /// raznyy — raznyy. Novuyu skhemu Revit daet tolko kopiey, poetomu pri otsutstvii svoey skhemy
    /// kopiruetsya lyubaya suschestvuyushchaya skhema pomeshcheniy.
    /// </summary>
    public static class ColorSchemeService
    {
        /// <summary>
        /// Searched first; SchemeNamePlain is the fallback both when looking for an existing scheme
        /// and when Revit rejects the first name for a new copy.
        /// </summary>
        public const string SchemeName = "AlraDex: квартиры";
        public const string SchemeNamePlain = "AlraDex квартиры";
        const string LegendTitle = "Квартиры";

        /// <summary>Raskrashivaet kvartiry na tekushchem plane etazha; itog i soobshchenie — v rezultate.</summary>
        public static ColorSchemeResult Apply(Document doc, View view, ApartmentsSettings settings)
        {
            var result = new ColorSchemeResult();
            if (doc == null || settings == null) { result.Message = "Нет открытого документа."; return result; }

            var planView = view as ViewPlan;
            // Templates are excluded because the scheme is assigned to the open view itself.
            if (planView == null || planView.IsTemplate)
            {
                result.Message = "Откройте план этажа и повторите: схема назначается текущему плану.";
                return result;
            }

            var category = new ElementId(BuiltInCategory.OST_Rooms);
            if (!Supports(planView, category))
            {
                result.Message = "На этом виде Revit не раскрашивает помещения. Откройте план этажа и повторите.";
                return result;
            }

            var idParam = settings.ParamName("id");
            Level level;
            // GenLevel can throw on some plans; a null level turns the level filter off, so rooms
            // from every level are taken.
            try { level = planView.GenLevel; } catch { level = null; }

            // Rooms are materialised before their parameters are read; rooms whose trimmed ID is
            // missing or empty are dropped, so every item in keyed has a real key.
            var keyed = RoomGeometry.Placed(doc)
                .Where(r => (level == null || r.LevelId == level.Id) && OpeningGraph.InCurrentOption(r))
                .ToList()
                .Select(r => new { Room = r, Key = (ParamService.GetText(r, idParam) ?? string.Empty).Trim() })
                .Where(x => x.Key.Length > 0)
                .ToList();
            if (keyed.Count == 0)
            {
                result.Message = "На плане нет помещений с ID квартиры. Сначала соберите квартиры.";
                return result;
            }

            // The scheme needs the parameter's ElementId rather than its name, so it is read from
            // the first keyed room; a missing or invalid id ends the run before any transaction
            // starts.
            var firstParam = keyed[0].Room.LookupParameter(idParam);
            var parameterId = firstParam != null ? firstParam.Id : null;
            if (parameterId == null || parameterId == ElementId.InvalidElementId)
            {
                result.Message = "У помещений нет параметра «" + idParam + "». Проверьте раздел «Параметры».";
                return result;
            }

            // A key's position in this list is the index passed to Palette, so a new ID that sorts
            // earlier shifts the colours of all IDs after it.
            var keys = keyed.Select(x => x.Key).Distinct(StringComparer.CurrentCulture)
                .OrderBy(k => k, new NaturalOrder()).ToList();

            var schemes = new FilteredElementCollector(doc).OfClass(typeof(ColorFillScheme))
                .Cast<ColorFillScheme>().Where(s => s.CategoryId == category).ToList();
            // An existing scheme under either name is reused. Otherwise any room scheme becomes
            // the template to copy, because new schemes only come from duplicating.
            ColorFillScheme scheme = schemes.FirstOrDefault(s => s.Name == SchemeName)
                ?? schemes.FirstOrDefault(s => s.Name == SchemeNamePlain);
            ColorFillScheme template = scheme ?? schemes.FirstOrDefault();
            if (template == null)
            {
                result.Message = "В проекте нет ни одной цветовой схемы помещений, а новую Revit даёт только копией. "
                    + "Создайте любую: вкладка «Архитектура», панель «Помещения и зоны», «Цветовые схемы», "
                    + "категория «Помещения». Затем повторите.";
                return result;
            }

            string newName = null;
            if (scheme == null)
            {
                // The name is checked against the template before the transaction, so a rejected
                // name exits without changing the model.
                newName = ValidName(template, SchemeName) ? SchemeName
                    : ValidName(template, SchemeNamePlain) ? SchemeNamePlain
                    : null;
                if (newName == null)
                {
                    result.Message = "Не удалось создать схему «AlraDex: квартиры»: Revit не принял имя.";
                    return result;
                }
            }

            // Checked on the reused scheme when there is one, otherwise on the template; a scheme
            // already bound to this parameter passes without asking Revit.
            if (!ValidParameter(template, parameterId))
            {
                result.Message = "Параметр «" + idParam + "» нельзя взять для цветовой схемы помещений: "
                    + "нужен текстовый параметр экземпляра помещения.";
                return result;
            }

            // The controlling template and the solid fill are only read from the model, so both
            // are looked up before the transaction.
            var controlling = Controlling(planView);
            var solid = SolidFill(doc);
            bool created = false;
            string messageName;
            using (var t = ApiContext.Begin(doc, "AlraDex: цветовая схема квартир"))
            {
                try
                {
                    if (scheme == null)
                    {
                        // Duplicate returns the new element's id; created then makes the catch
                        // message say "configure" and lets the legend title be set.
                        scheme = doc.GetElement(template.Duplicate(newName)) as ColorFillScheme;
                        if (scheme == null) throw new InvalidOperationException("Revit не вернул созданную схему.");
                        created = true;
                    }
                    // Assigned only when different; the legend title is set only on a fresh copy,
                    // so a title on a reused scheme is kept.
                    if (scheme.ParameterDefinition != parameterId) scheme.ParameterDefinition = parameterId;
                    if (created) scheme.Title = LegendTitle;
                }
                catch (Exception ex)
                {
                    // The rollback also undoes the duplicate, so no half-configured copy remains.
                    t.RollBack();
                    result.Message = "Не удалось " + (created || newName == null ? "настроить" : "создать") + " схему «" +
                                     (newName ?? template.Name) + "»: " + RevitErrors.Explain(ex);
                    return result;
                }

                // StorageType follows the bound parameter, so it is checked only after
                // ParameterDefinition is set; string entries cannot go into a scheme of another
                // type.
                if (scheme.StorageType != StorageType.String)
                {
                    t.RollBack();
                    result.Message = "Параметр «" + idParam + "» не текстовый: цвета по нему не расставить.";
                    return result;
                }

                // Entry failures go into result.Failures instead of aborting, so this count can be
                // lower than keys.Count.
                result.Apartments = WriteEntries(scheme, keys, solid, result);

                // Under a controlling template the view's own setting is left alone, and the final
                // message tells the user to change the template instead.
                if (controlling == null)
                {
                    try
                    {
                        // A refused or failing assignment keeps the written entries; Applied stays
                        // false and the message asks for manual assignment.
                        if (planView.CanApplyColorFillScheme(category, scheme.Id))
                        {
                            planView.SetColorFillSchemeId(category, scheme.Id);
                            result.Applied = true;
                        }
                    }
                    catch (Exception ex) { result.Failures.Add(RevitErrors.Line("Вид «" + planView.Name + "»", ex)); }
                }

                string reason;
                // After a rollback on commit, the counts are reset so the result reports no
                // changes that were undone.
                if (!ApiContext.Commit(t, out reason))
                {
                    result.Message = ApiContext.RolledBack("Revit отменил схему, модель не изменена.", reason);
                    result.Apartments = 0;
                    result.Applied = false;
                    return result;
                }
            }

            result.Done = true;
            messageName = scheme.Name;
            if (controlling != null)
            {
                result.Message = "Схема «" + messageName + "» " + (created ? "создана" : "обновлена") +
                                 ": квартир " + result.Apartments + ". Вид «" + planView.Name +
                                 "» под шаблоном «" + controlling.Name + "», и цветовой схемой управляет шаблон. " +
                                 "Назначьте схему в шаблоне или снимите в нём отметку «Включить» у строки «Цветовая схема».";
            }
            else if (!result.Applied)
            {
                result.Message = "Схема «" + messageName + "» " + (created ? "создана" : "обновлена") +
                                 ", но Revit не дал назначить её виду «" + planView.Name +
                                 "». Назначьте её в свойствах вида, параметр «Цветовая схема».";
            }
            else result.Message = "Квартиры раскрашены на виде «" + planView.Name + "»: " + result.Apartments +
                                  ". Схема «" + messageName + "» " + (created ? "создана." : "обновлена.");
            return result;
        }

        /// <summary>
        /// Builds one entry per key with its Palette colour and, when found, the solid fill. It
        /// first tries to replace all entries at once; if the set is inconsistent or throws, it
        /// updates existing keys and adds new ones one by one. It returns how many entries were
        /// written, and failure lines are capped at 20 for the whole result.
        /// </summary>
        static int WriteEntries(ColorFillScheme scheme, IList<string> keys, ElementId solid, ColorSchemeResult result)
        {
            var entries = new List<ColorFillSchemeEntry>();
            for (int i = 0; i < keys.Count; i++)
            {
                try
                {
                    var entry = new ColorFillSchemeEntry(StorageType.String);
                    entry.SetStringValue(keys[i]);
                    byte r, g, b;
                    Palette(i, out r, out g, out b);
                    entry.Color = new Color(r, g, b);
                    if (solid != null) entry.FillPatternId = solid;
                    entry.IsVisible = true;
                    entries.Add(entry);
                }
                catch (Exception ex)
                {
                    if (result.Failures.Count < 20) result.Failures.Add(RevitErrors.Line("ID «" + keys[i] + "»", ex));
                }
            }
            // Nothing is sent to the scheme when every entry failed to build.
            if (entries.Count == 0) return 0;
            try
            {
                // SetEntries replaces the entry list, so IDs no longer on the plan drop out only
                // on this path; the fallback below never removes old entries.
                if (scheme.AreEntriesConsistentWithScheme(entries) == EntryAndSchemeConsistency.Consistent)
                {
                    scheme.SetEntries(entries);
                    return entries.Count;
                }
            }
            catch (Exception ex) { if (result.Failures.Count < 20) result.Failures.Add(RevitErrors.Line("Записи схемы", ex)); }

            // Esli nabor tselikom ne podkhodit, suschestvuyushchie zapisi obnovlyaem, a novye dobavlyaem po odnoy.
            var existing = new HashSet<string>(StringComparer.Ordinal);
            // If reading old entries fails, existing stays empty and every entry is tried as a new
            // one.
            try
            {
                foreach (ColorFillSchemeEntry old in scheme.GetEntries())
                    if (old.StorageType == StorageType.String) existing.Add(old.GetStringValue());
            }
            catch { }

            int written = 0;
            foreach (var entry in entries)
            {
                string key = entry.GetStringValue();
                try
                {
                    if (existing.Contains(key))
                    {
                        // An existing key counts as written whether or not CanUpdateEntry allowed
                        // the update.
                        if (scheme.CanUpdateEntry(entry)) scheme.UpdateEntry(entry);
                        written++;
                    }
                    else if (scheme.IsEntryConsistentWithScheme(entry) == EntryAndSchemeConsistency.Consistent)
                    {
                        scheme.AddEntry(entry);
                        written++;
                    }
                    else if (result.Failures.Count < 20) result.Failures.Add("ID «" + key + "»: запись не подходит к схеме.");
                }
                catch (Exception ex)
                {
                    if (result.Failures.Count < 20) result.Failures.Add(RevitErrors.Line("ID «" + key + "»", ex));
                }
            }
            return written;
        }

        /// <summary>
        /// Any API exception is treated as "not supported".
        /// </summary>
        static bool Supports(View view, ElementId category)
        {
            try
            {
                ICollection<ElementId> ids = view.SupportedColorFillCategoryIds();
                return ids != null && ids.Contains(category);
            }
            catch { return false; }
        }

        static bool ValidName(ColorFillScheme scheme, string name)
        {
            try { return scheme.IsValidSchemeName(name); } catch { return false; }
        }

        static bool ValidParameter(ColorFillScheme scheme, ElementId parameterId)
        {
            // An exception from either check counts as invalid.
            try { return scheme.ParameterDefinition == parameterId || scheme.IsValidParameterDefinitionId(parameterId); }
            catch { return false; }
        }

        /// <summary>
        /// Shablon vida, kotoryy upravlyaet ego tsvetovoy skhemoy; null, esli skhemu vid zadaet sam.
        /// </summary>
        static View Controlling(View view)
        {
            // Returns null, so the view sets its own scheme, when there is no template, the
            // template lacks the colour scheme parameter, or that parameter is marked not
            // controlled. Only otherwise is the template returned; any exception also yields null,
            // and Apply then tries assigning to the view directly.
            try
            {
                ElementId id = view.ViewTemplateId;
                if (id == null || id == ElementId.InvalidElementId) return null;
                var template = view.Document.GetElement(id) as View;
                if (template == null) return null;
                var colours = new ElementId(BuiltInParameter.VIEW_COLOR_FILL_SCHEME_ID);
                IList<ElementId> available = template.GetTemplateParameterIds();
                if (available == null || !available.Contains(colours)) return null;
                ICollection<ElementId> free = template.GetNonControlledTemplateParameterIds();
                return free != null && free.Contains(colours) ? null : template;
            }
            catch { return null; }
        }

        /// <summary>Sploshnaya chertezhnaya zalivka; null, esli takoy v modeli net.</summary>
        static ElementId SolidFill(Document doc)
        {
            try
            {
                foreach (Element element in new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)))
                {
                    var fillPattern = element as FillPatternElement;
                    FillPattern pattern = fillPattern != null ? fillPattern.GetFillPattern() : null;
                    // Only a solid drafting pattern qualifies, and the first one in collector
                    // order is used; with none, entries keep their default pattern.
                    if (pattern != null && pattern.IsSolidFill && pattern.Target == FillPatternTarget.Drafting)
                        return fillPattern.Id;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Svetlaya palitra: ton shagaet po zolotomu uglu, a kazhdye tri indeksa menyayut nasyshchennost i yarkost,
        /// chtoby sosednie ID ne slivalis.
        /// </summary>
        public static void Palette(int index, out byte red, out byte green, out byte blue)
        {
            // Negative indexes are clamped to 0 so a colour is always defined.
            if (index < 0) index = 0;
            double hue = index * 137.508 % 360.0;
            // Band cycles every three indexes: 0–2 give band 0, 3–5 band 1, 6–8 band 2, and 9
            // returns to band 0.
            int band = index / 3 % 3;
            double saturation = band == 0 ? 0.50 : (band == 1 ? 0.34 : 0.62);
            double lightness = band == 0 ? 0.96 : (band == 1 ? 0.90 : 0.84);
            // Chroma is lightness times saturation, and m lifts all channels. For example, index 0
            // gives hue 0, c = 0.48, x = 0 and m = 0.48, so r = 0.96 and g = b = 0.48, which
            // become bytes 245, 122, 122.
            double c = lightness * saturation;
            // x is the middle channel within the hue's 60-degree sector. For example, index 1
            // gives hue 137.508 and x ≈ 0.140; the 120–180 sector gives 0, 0.48, 0.14, and adding
            // m yields 122, 245, 158.
            double x = c * (1 - Math.Abs(hue / 60.0 % 2 - 1));
            double m = lightness - c;
            double r, g, b;
            if (hue < 60) { r = c; g = x; b = 0; }
            else if (hue < 120) { r = x; g = c; b = 0; }
            else if (hue < 180) { r = 0; g = c; b = x; }
            else if (hue < 240) { r = 0; g = x; b = c; }
            else if (hue < 300) { r = x; g = 0; b = c; }
            else { r = c; g = 0; b = x; }
            red = ToByte(r + m); green = ToByte(g + m); blue = ToByte(b + m);
        }

        /// <summary>
        /// Rounds to the nearest value and clamps to 0–255, so values outside the range cannot wrap
        /// on the byte cast.
        /// </summary>
        static byte ToByte(double value) { return (byte)Math.Max(0, Math.Min(255, Math.Round(value * 255))); }
    }
}
