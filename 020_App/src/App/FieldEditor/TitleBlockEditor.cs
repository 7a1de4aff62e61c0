using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Elements;
using AlraDex.Core.Queue;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using AlraDex.ViewTools.Services;

namespace App.FieldEditor
{
    /// <summary>
    /// The Revit side of the title-block fields editor: reads the sheets and the title blocks placed on them with
    /// their parameters, writes edited values back to the frames in one transaction and selects the frames.
    /// </summary>
    public sealed class TitleBlockEditor : IValueSource
    {
        private const string DialogTitle = "AlraDex: Штампы";

        // The window, kept untyped so that the reading and writing run where WPF can't load.
        private readonly object _window;
        private readonly UIDocument _uidoc;

        public TitleBlockEditor(object window, UIDocument uidoc)
        {
            _window = window;
            _uidoc = uidoc;
        }

        private Document Doc => _uidoc?.Document;

        // The callback reads or writes the model, so it runs in Revit's turn; the gate keeps the window busy meanwhile.
        public void OpenWithCallback(string name, WorkGate gate, Action callback)
        {
            RevitQueue.Post(_window as Window, gate, app => callback(), name);
        }

        public ScopeSelection GetSnapshot()
        {
            var snapshot = new ScopeSelection { Whole = true, BlocksWhole = true };
            if (Doc == null) return snapshot;
            foreach (ViewSheet sheet in SheetNumberService.Sheets(Doc))
                snapshot.Sheets.Add(new SheetRecord { Key = ElementIds.Number(sheet.Id), Number = sheet.SheetNumber ?? string.Empty, Name = sheet.Name ?? string.Empty });
            foreach (FamilyInstance frame in new FilteredElementCollector(Doc).OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsNotElementType().OfType<FamilyInstance>())
            {
                var type = Doc.GetElement(frame.GetTypeId()) as ElementType;
                snapshot.Blocks.Add(new TitleBlockRecord
                {
                    Key = ElementIds.Number(frame.Id),
                    SheetKey = ElementIds.Number(frame.OwnerViewId),
                    IsTitleBlock = true,
                    FamilyName = type?.FamilyName ?? string.Empty,
                    TypeName = type?.Name ?? string.Empty,
                    Params = frame.GetOrderedParameters().Select(Record).Where(p => p != null).ToList(),
                });
            }
            return snapshot;
        }

        // A change that touches sheets or frames, or deletes a listed one, reads everything again; others are ignored.
        public ScopeSelection BuildSnapshot(ModelChange change, ICollection<long> firstIds, ICollection<long> secondIds)
        {
            if (change == null) return null;
            bool listed = change.DeletedAny(firstIds.Concat(secondIds).Select(ElementIds.From).Where(id => id != null));
            return change.Whole || listed || change.Touches<ViewSheet>() || change.Touches(BuiltInCategory.OST_TitleBlocks)
                ? GetSnapshot() : null;
        }

        // Writes the values to every frame that has the parameter and can change it, then reads the model again.
        public ApplyReport MatchItems(IList<long> ids, IList<ParameterValue> values)
        {
            var report = new ApplyReport();
            if (Doc == null) { report.Error = "Нет открытой модели."; return report; }
            using (var tx = ApiContext.Begin(Doc, "AlraDex: поля штампов"))
            {
                foreach (long id in ids)
                {
                    Element frame = Doc.GetElement(ElementIds.From(id));
                    if (frame == null) { report.Failures.Add(id + ": рамка не найдена, возможно, она удалена."); continue; }
                    report.Frames++;
                    bool changed = false;
                    foreach (ParameterValue value in values)
                    {
                        Parameter parameter = frame.LookupParameter(value.Key);
                        if (parameter == null || parameter.IsReadOnly) continue;
                        try
                        {
                            if (!Write(parameter, value, report)) continue;
                            report.Written.Add(value.Key);
                            changed = true;
                        }
                        catch (Exception ex) { report.Failures.Add(value.Name + " (" + id + "): " + RevitErrors.Explain(ex)); }
                    }
                    if (changed) report.Changed++;
                }
                string reason;
                if (!ApiContext.Commit(tx, out reason))
                {
                    report.Changed = 0;
                    report.Written.Clear();
                    report.Error = ApiContext.RolledBack("Revit отменил запись, штампы не изменены.", reason);
                }
            }
            report.Fresh = GetSnapshot();
            return report;
        }

        // Selects the frames; an empty answer means it worked and the window may close.
        public string DescribeIds(IList<long> ids)
        {
            try
            {
                var frames = ids.Select(ElementIds.From).Where(id => id != null && Doc.GetElement(id) != null).ToList();
                if (frames.Count == 0) return "Рамок уже нет в модели.";
                _uidoc.Selection.SetElementIds(frames);
                _uidoc.ShowElements(frames);
                return string.Empty;
            }
            catch (Exception ex) { return "Не удалось выделить рамки: " + RevitErrors.Explain(ex); }
        }

        // Shows the lines that could not be written.
        public void SelectByName(string name)
        {
            TelretiaDialog.Message(_window as Window, name, DialogTitle);
        }

        private static ParameterRecord Record(Parameter parameter)
        {
            FieldKind kind;
            string raw;
            switch (parameter.StorageType)
            {
                case StorageType.String: kind = FieldKind.Text; raw = parameter.AsString() ?? string.Empty; break;
                case StorageType.Integer:
                    kind = parameter.Definition.GetDataType() == SpecTypeId.Boolean.YesNo ? FieldKind.YesNo : FieldKind.Integer;
                    raw = parameter.AsInteger().ToString(CultureInfo.InvariantCulture);
                    break;
                case StorageType.Double: kind = FieldKind.Number; raw = parameter.AsDouble().ToString(CultureInfo.InvariantCulture); break;
                default: return null;
            }
            return new ParameterRecord
            {
                Kind = kind,
                ReadOnly = parameter.IsReadOnly,
                Key = parameter.Definition.Name,
                Name = parameter.Definition.Name,
                Spec = parameter.Definition.GetDataType().TypeId ?? string.Empty,
                Display = kind == FieldKind.Text ? raw : parameter.AsValueString() ?? string.Empty,
                Raw = raw,
            };
        }

        // False when the text is not a value of the field's kind: the field gets the error instead.
        private static bool Write(Parameter parameter, ParameterValue value, ApplyReport report)
        {
            switch (value.Kind)
            {
                case FieldKind.YesNo: return parameter.Set(value.Flag ? 1 : 0);
                case FieldKind.Integer: return parameter.Set(value.Integer);
                case FieldKind.Number:
                    double number;
                    if (!double.TryParse((value.Text ?? string.Empty).Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                    {
                        report.InputErrors[value.Key] = "Нужно число.";
                        return false;
                    }
                    return parameter.Set(number);
                default: return parameter.Set(value.Text ?? string.Empty);
            }
        }
    }
}
