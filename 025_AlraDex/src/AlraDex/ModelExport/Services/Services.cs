/*
 * Writes a Revit model to IFC or NWC files through Revit's built-in exporters and returns success
 * as a bool plus a user-facing error text. The IFC path copies the settings into IFCExportOptions
 * and runs the export inside an ApiContext transaction, with a failure preprocessor collecting
 * messages. It filters by a 3D view named via NwcExporter.FindExportView, or by a temporary
 * isometric view, and commits only when IFC GUIDs must be kept, rolling back otherwise. The NWC
 * path maps settings onto NavisworksExportOptions without a transaction. Both paths compare the
 * output file's last write time before and after the call, so an export that writes no newer file
 * counts as failure. Partial problems are joined into the error text with "; ".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using AlraDex.Core;
using AlraDex.ModelExport.Models;

namespace AlraDex.ModelExport.Services
{
    /// <summary>Выгрузка модели в IFC штатным IFC-экспортёром Revit.</summary>
    public static class IfcExporter
    {
        /// <summary>
        /// Выгружает модель в IFC с настройками <see cref="IfcSettings"/>.
        /// FilterViewId — вид, найденный по имени среди 3D-видов; не найден — выгрузка идёт
        /// через временный 3D-вид, о чём сообщается в <paramref name="error"/>.
        /// Успех проверяется дважды: по коду возврата и по времени записи файла.
        /// </summary>
        public static bool Export(Document doc, string folder, string fileName, IfcSettings s,
            string exportViewName, out string error)
        {
            // A non-null error does not by itself mean failure: a missing view, a leftover
            // temporary view or rolled-back GUIDs are reported here while the method can still
            // return true.
            error = null;
            // Created outside the try so the catch block can still append the failure texts
            // collected before an exception.
            var catcher = new FailureCatcher();
            try
            {
                var options = new IFCExportOptions();
                // Flags are passed as bool.ToString(), that is "True" or "False".
                Action<string, bool> bool_ = (key, value) => options.AddOption(key, value.ToString());

                // Версия строкой вида «Версия+Требование»: часть после «+» уходит
                // опцией ExchangeRequirement.
                var version = (s.Version ?? string.Empty).Trim();
                // Example: "IFC4+ABC" splits at index 4 into version "IFC4" and requirement "ABC".
                // A leading "+" (index 0) is not split, so the whole string goes to the enum
                // parse.
                string requirement = null;
                int plus = version.IndexOf('+');
                if (plus > 0)
                {
                    requirement = version.Substring(plus + 1);
                    version = version.Substring(0, plus);
                }
                // If the version does not parse, FileVersion keeps its default. Enum.TryParse here
                // is case-sensitive and also accepts numeric strings.
                if (Enum.TryParse(version, out IFCVersion ifcVersion))
                    options.FileVersion = ifcVersion;
                if (!string.IsNullOrWhiteSpace(requirement))
                    options.AddOption("ExchangeRequirement", requirement);

                options.SpaceBoundaryLevel = s.SpaceBoundaries;
                options.ExportBaseQuantities = s.ExportBaseQuantities;
                options.WallAndColumnSplitting = s.WallAndColumnSplitting;
                // An empty or whitespace SitePlacement falls back to "Shared".
                options.AddOption("SitePlacement", string.IsNullOrWhiteSpace(s.SitePlacement) ? "Shared" : s.SitePlacement);
                // Clamped to the range 0..1 before formatting: 1.5 becomes "1" and -0.2 becomes
                // "0".
                options.AddOption("TessellationLevelOfDetail",
                    Math.Max(0, Math.Min(1, s.TessellationLevelOfDetail)).ToString(CultureInfo.CurrentCulture));

                bool_("IncludeSteelElements", s.IncludeSteelElements);
                bool_("Export2DElements", s.Export2DElements);
                bool_("ExportRoomsInView", s.ExportRoomsInView);
                bool_("ExportPartsAsBuildingElements", s.ExportPartsAsBuildingElements);
                bool_("ExportSolidModelRep", s.ExportSolidModelRep);
                bool_("UseActiveViewGeometry", s.UseActiveViewGeometry);
                bool_("UseFamilyAndTypeNameForReference", s.UseFamilyAndTypeNameForReference);
                bool_("Use2DRoomBoundaryForVolume", s.Use2DRoomBoundaryForVolume);
                bool_("IncludeSiteElevation", s.IncludeSiteElevation);
                bool_("StoreIFCGUID", s.StoreIFCGUID);
                bool_("ExportBoundingBox", s.ExportBoundingBox);
                bool_("UseOnlyTriangulation", s.UseOnlyTriangulation);
                bool_("UseTypeNameOnlyForIfcType", s.UseTypeNameOnlyForIfcType);
                bool_("UseVisibleRevitNameAsEntityName", s.UseVisibleRevitNameAsEntityName);

                bool_("ExportInternalRevitPropertySets", s.ExportInternalRevitPropertySets);
                bool_("ExportIFCCommonPropertySets", s.ExportIFCCommonPropertySets);
                bool_("ExportMaterialPsets", s.ExportMaterialPsets);
                bool_("ExportSchedulesAsPsets", s.ExportSchedulesAsPsets);
                bool_("ExportSpecificSchedules", s.ExportSpecificSchedules);
                bool_("ExportUserDefinedPsets", s.ExportUserDefinedPsets);
                // The file name option is added only when the flag is on and a name is given. The
                // flag itself is always passed by the line above.
                if (s.ExportUserDefinedPsets && !string.IsNullOrWhiteSpace(s.ExportUserDefinedPsetsFileName))
                    options.AddOption("ExportUserDefinedPsetsFileName", s.ExportUserDefinedPsetsFileName);
                // Сопоставление параметров Revit со свойствами IFC — файлом из настроек.
                if (s.ExportUserDefinedParameterMapping && !string.IsNullOrWhiteSpace(s.ExportUserDefinedParameterMappingFileName))
                    options.AddOption("ExportUserDefinedParameterMappingFileName", s.ExportUserDefinedParameterMappingFileName);

                // Creates the whole folder chain and does nothing if it already exists.
                Directory.CreateDirectory(folder);
                var fullPath = Path.Combine(folder, fileName + ".ifc");
                // A missing file yields DateTime.MinValue, so any written file counts as newer. An
                // existing file must get a later timestamp to count as rewritten.
                var before = File.Exists(fullPath) ? File.GetLastWriteTimeUtc(fullPath) : DateTime.MinValue;

                bool ok;
                // The export and the temporary view share one transaction, so unless GUIDs are
                // kept, everything it changed is undone by the rollback below.
                using (var tx = ApiContext.Begin(doc, "AlraDex: экспорт IFC"))
                {
                    // Предупреждения гасятся, ошибки собираются в понятный текст.
                    var fh = tx.GetFailureHandlingOptions();
                    // With false, failures are not cleared when the transaction rolls back. The
                    // preprocessor must be attached before the export so it sees failures raised
                    // during it.
                    fh.SetClearAfterRollback(false);
                    fh.SetFailuresPreprocessor(catcher);
                    tx.SetFailureHandlingOptions(fh);

                    // An empty name returns null without a message; only a named view that is not
                    // found is reported.
                    var view = NwcExporter.FindExportView(doc, exportViewName);
                    if (view == null && !string.IsNullOrWhiteSpace(exportViewName))
                        error = "вид «" + exportViewName.Trim() + "» не найден. Выгружаю модель целиком, через временный 3D-вид";
                    View3D helper = null;
                    // helper stays null when the named view was found, so only the temporary view
                    // is ever deleted.
                    if (view == null)
                        view = helper = CreateTempView(doc);
                    // If the temporary view could not be created either, FilterViewId stays unset.
                    if (view != null)
                        options.FilterViewId = view.Id;

                    ok = doc.Export(folder, fileName, options);
                    // GUID, записанные экспортёром в модель, сохраняются только фиксацией транзакции.
                    if (ok && s.StoreIFCGUID)
                    {
                        // Временный вид убирается до фиксации; сбой — в текст ошибки, не фатально.
                        if (helper != null)
                            try
                            {
                                // Deleted only on the commit path; on rollback the view vanishes
                                // with the transaction.
                                doc.Delete(helper.Id);
                            }
                            catch (Exception ex)
                            {
                                // Appended rather than assigned so an earlier missing-view note is
                                // kept.
                                var l = RevitErrors.Line("Временный 3D-вид «" + helper.Name + "» остался в модели", ex);
                                error = string.IsNullOrEmpty(error) ? l : error + "; " + l;
                            }
                        // A failed commit leaves ok true, since the IFC file may already be
                        // written; only the note about lost GUIDs is added.
                        if (!ApiContext.Commit(tx, out var invalidated))
                        {
                            var l = ApiContext.RolledBack("IFC GUID не сохранились в модели, Revit отменил запись.", invalidated);
                            error = string.IsNullOrEmpty(error) ? l : error + "; " + l;
                        }
                    }
                    else
                    {
                        // Reached when the export failed or StoreIFCGUID is off. Either way,
                        // nothing the export did stays in the model.
                        tx.RollBack();
                    }
                }

                // Second check: even when doc.Export returned true, no newer file turns the result
                // into failure.
                var wrote = File.Exists(fullPath) && File.GetLastWriteTimeUtc(fullPath) > before;
                if (ok && !wrote) ok = false;
                if (!ok)
                {
                    // The collected Revit failure texts are preferred over the generic message.
                    var detail = catcher.Summary() ?? "IFC-экспортёр Revit прервал выгрузку, файл не создан";
                    error = string.IsNullOrEmpty(error) ? detail : error + "; " + detail;
                }
                return ok;
            }
            catch (Exception ex)
            {
                // Any exception, including one from the transaction, gives false. The catcher's
                // texts are appended if it collected any.
                error = RevitErrors.Explain(ex);
                var extra = catcher.Summary();
                if (extra != null) error += "; " + extra;
                return false;
            }
        }

        /// <summary>Временный изометрический 3D-вид для выгрузки модели целиком; при сбое — null.</summary>
        private static View3D CreateTempView(Document doc)
        {
            try
            {
                // Takes the first ViewFamilyType whose family is ThreeDimensional; a document
                // without one gives null.
                var type = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                    .FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional);
                if (type == null) return null;
                var view = View3D.CreateIsometric(doc, type.Id);
                // A fixed name: if assigning it throws (for example on a name clash), the catch
                // returns null and the export runs without a view filter.
                view.Name = "AlraDex_IFC_Export";
                doc.Regenerate();
                return view;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Фильтр сбоев IFC-экспорта: предупреждения гасятся тихо, тексты остальных
        /// сообщений собираются без повторов для пользователя.
        /// </summary>
        private sealed class FailureCatcher : IFailuresPreprocessor
        {
            /// <summary>
            /// Texts are kept in arrival order; List.Contains removes exact (ordinal) duplicates.
            /// </summary>
            private readonly List<string> _messages = new List<string>();

            public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
            {
                try
                {
                    foreach (var f in accessor.GetFailureMessages())
                    {
                        // Warnings are deleted so they do not interrupt the export. Errors and
                        // other severities are only recorded, not resolved.
                        var severity = f.GetSeverity();
                        if (severity == FailureSeverity.Warning)
                            accessor.DeleteWarning(f);
                        else
                        {
                            var text = f.GetDescriptionText();
                            if (!string.IsNullOrWhiteSpace(text) && !_messages.Contains(text)) _messages.Add(text);
                        }
                    }
                }
                catch
                {
                }
                // Always Continue, even when reading the messages threw. Revit then handles the
                // remaining failures its own way.
                return FailureProcessingResult.Continue;
            }

            public string Summary()
            {
                // null when nothing was collected, so callers' ?? falls back to their generic
                // text.
                if (_messages.Count == 0) return null;
                // Messages are joined by spaces and line breaks become spaces, so the summary fits
                // a one-line error.
                return string.Join(" ", _messages).Replace("\r", " ").Replace("\n", " ").Trim();
            }
        }
    }

    /// <summary>Выгрузка NWC штатным экспортёром Revit.</summary>
    public static class NwcExporter
    {
        /// <summary>Доступен ли в Revit экспортёр Navisworks.</summary>
        public static bool IsAvailable()
        {
            // Any exception from the check counts as "not available".
            try { return OptionalFunctionalityUtils.IsNavisworksExporterAvailable(); }
            catch { return false; }
        }

        /// <summary>
        /// Same contract as the IFC export, but with no transaction and no failure preprocessor.
        /// Success depends only on the output file's timestamp.
        /// </summary>
        public static bool Export(Document doc, string folder, string fileName, NwcSettings s,
            string exportViewName, out string error)
        {
            error = null;
            try
            {
                // A non-positive FacetingFactor is replaced by 1.0.
                var options = new NavisworksExportOptions
                {
                    ExportElementIds = s.ConvertElementIds,
                    ConvertElementProperties = s.ConvertElementProperties,
                    Coordinates = s.CoordinatesShared ? NavisworksCoordinates.Shared : NavisworksCoordinates.Internal,
                    FacetingFactor = s.FacetingFactor > 0 ? s.FacetingFactor : 1.0,
                    ExportUrls = s.ConvertUrls,
                    ConvertLights = s.ConvertLights,
                    ExportRoomAsAttribute = s.RoomAsAttribute,
                    ExportRoomGeometry = s.ExportRoomGeometry,
                    ConvertLinkedCADFormats = s.ConvertLinkedCad,
                    ExportLinks = s.ExportLinks,
                    ExportParts = s.ExportParts,
                    FindMissingMaterials = s.FindMissingMaterials,
                    DivideFileIntoLevels = s.DivideIntoLevels
                };
                // Matched exactly and case-sensitively after trimming: "None" gives None, but
                // "none", null or anything unknown gives All.
                switch ((s.Parameters ?? "All").Trim())
                {
                    case "None": options.Parameters = NavisworksParameters.None; break;
                    case "Elements": options.Parameters = NavisworksParameters.Elements; break;
                    default: options.Parameters = NavisworksParameters.All; break;
                }

                // With ScopeView off, the whole model is exported and the view name is ignored.
                if (s.ScopeView)
                {
                    // An empty name also returns null, so it lands in the Model branch with a
                    // message.
                    var view = FindExportView(doc, exportViewName);
                    if (view != null)
                    {
                        options.ExportScope = NavisworksExportScope.View;
                        options.ViewId = view.Id;
                    }
                    else
                    {
                        // Вид не найден — модель выгружается целиком, и об этом сообщается.
                        options.ExportScope = NavisworksExportScope.Model;
                        error = "вид «" + exportViewName + "» не найден. Выгружаю модель целиком, без фильтра по виду";
                    }
                }
                else
                {
                    options.ExportScope = NavisworksExportScope.Model;
                }

                Directory.CreateDirectory(folder);
                var fullPath = Path.Combine(folder, fileName + ".nwc");
                var before = File.Exists(fullPath) ? File.GetLastWriteTimeUtc(fullPath) : DateTime.MinValue;

                // Any return value of Export is ignored here; the timestamp comparison below
                // decides.
                doc.Export(folder, fileName, options);

                // Успех выгрузки определяется по времени записи файла.
                var wrote = File.Exists(fullPath) && File.GetLastWriteTimeUtc(fullPath) > before;
                if (!wrote)
                {
                    error = string.IsNullOrEmpty(error)
                        ? "NWC-экспортёр прервал выгрузку, файл не создан"
                        : error + "; NWC-экспортёр прервал выгрузку, файл не создан";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                error = RevitErrors.Explain(ex);
                return false;
            }
        }

        /// <summary>
        /// Ищет 3D-вид по имени без учёта регистра, пропуская шаблоны видов.
        /// Пустое имя — null.
        /// </summary>
        internal static View3D FindExportView(Document doc, string name)
        {
            // Whitespace-only names count as empty.
            if (string.IsNullOrWhiteSpace(name)) return null;
            // Returns the first match in collector order. View templates are skipped, and the name
            // is compared trimmed and case-insensitively.
            return new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>()
                .FirstOrDefault(v => !v.IsTemplate && string.Equals(v.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
        }
    }
}
