/*
 * Drives the apartment classification pane: it recounts the classification when the model changes,
 * writes the plan to the Revit document, and turns clicks on plan and problem rows into model
 * selections or table edits. Plan rows carry an apartment, so they lead to showing its rooms or to
 * adding a prefilled row to the plan's table. Problem rows carry a room key and a table, so they
 * lead to showing rooms by key, opening the failing cell, or splitting or editing by key. After
 * splitting, editing or changing tables, Classify recounts. All of these share _doc, Tables, Rows
 * and SelectedTable, and report through Say or dialogs owned by OwnerWindow.
 */
using Apartments.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using AlraDex.Apartments.Models;
using AlraDex.Apartments.Services;
using AlraDex.Core;
using AlraDex.Core.Presets;
using AlraDex.Core.Views;
using AlraDex.Core.Watch;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace AlraDex.Apartments.ViewModels
{
    public partial class ApartmentsViewModel : INotifyPropertyChanged, IWatchesModel, IWatchRelevance, IFollowsRevit
    {
        /// <summary>The owner window - the classification pane uses it to state a result.</summary>
        public Window OwnerWindow { get; set; }

        /// <summary>
        /// Passed to QuickFix.RoomsWithKey when rooms are looked up by a problem's key.
        /// </summary>
        public ApartmentsSettings Settings { get; private set; }

        /// <summary>The preset bar.</summary>
        public PresetBarViewModel Presets { get; private set; }

        /// <summary>
        /// Re-counts the classification when the model changes apartments or parameters. While the pane is not
        /// shown the count is only marked stale.
        /// </summary>
        private void ClassifyModelChanged(WatchScan scan)
        {
            // While ClassifyShown is false the method returns before anything is marked stale.
            if (!ClassifyShown) { return; }
            if (!scan.AnyApartment && !scan.ParametersChanged) { return; }
            // When Show8 is false the recount is deferred by setting _classifyStale instead of
            // running it now.
            if (!Show8) { _classifyStale = true; return; }
            // ClassifyFromEntries returns a note or null, and only a real note is added to the
            // scan.
            string note = ClassifyFromEntries(false);
            if (note != null) { scan.Notes.Add(note); }
        }

        private void ApplyClassify()
        {
            // An empty plan writes nothing and reports nothing.
            if (ClassifyPlan.Count == 0) { return; }
            OperationResult result = WriteClassify();
            Report(result, "Классифицировано");
        }

        private OperationResult WriteClassify()
        {
            // The parameters are collected before writing so the reload check below can ask
            // whether the book-area filter reads any of them.
            List<string> param = ClassifyPlan.Select(r => r.Plan.Parameter).ToList();
            OperationResult result = ClassifyService.Apply(_doc,
                ClassifyPlan.Select(r => r.Plan).ToList());
            // A rolled-back write changed nothing, so the reload and recount are skipped and the
            // result goes straight to Report.
            if (result.RolledBack) { return result; }
            if (_bookArea != null && _bookArea.FilterUses(param))
            {
                // _classifying stays true only for the duration of Reload; the finally block
                // resets it even if Reload throws.
                _classifying = true;
                try { Reload(); }
                finally { _classifying = false; }
            }
            // The recount makes the plan reflect the values just written; its note is not used
            // here.
            ClassifyFromEntries(false);
            return result;
        }

        // Shows the rooms of the row's apartment in the model.
        private void ShowClassifyRow(ClassifyPlanRow row)
        {
            ApartmentEntry apartment = row == null ? null : row.Plan.Apartment;
            if (apartment == null || _doc == null) { return; }
            // Only non-null rooms are looked up, and rooms no longer in the model drop out, so
            // zero means none of the apartment's rooms remain.
            List<Room> rooms = RoomsById(apartment.Rooms.Where(r => r != null).Select(r => r.Id));
            if (rooms.Count == 0) { Say("Помещений квартиры в модели больше нет. Нажмите «Проверить условия»"); return; }
            ShowIds(rooms.Select(r => r.Id).ToList(), row.Display + ": показано помещений " + rooms.Count);
        }

        // Puts a row for the apartment at the top of the table the plan belongs to and selects it. The user writes
        // a value and checks the conditions again.
        private void ClassifyAddRow(ClassifyPlanRow row)
        {
            ApartmentEntry apartment = row == null ? null : row.Plan.Apartment;
            if (apartment == null) { return; }
            // A missing table means the set changed since the plan was built.
            ClassificationTable table = FindClassifyTable(row.Plan.Table, row.Plan.Parameter);
            if (table == null)
            {
                TelretiaDialog.Message(OwnerWindow, "Таблицы «" + row.Plan.Table + "» в наборе больше нет. Нажмите «Проверить условия».", "AlraDex: Квартирография");
                return;
            }
            // The row opens with the conditions the apartment satisfies today - the user adjusts values, not builds a row.
            ClassificationRow row2 = new ClassificationRow();
            // Conditions come from the apartment's living-room count, level count and whether any
            // of its rooms is a mezzanine.
            row2.Conditions.AddRange(QuickFixRules.ClassifyRowConditions(
                table, apartment.LivingRooms, apartment.LevelCount, apartment.Rooms.Any(r => r != null && r.Mezzanine)));
            table.Rows.Insert(0, row2);
            // When the table is already shown, the view-model row is inserted by hand to mirror
            // the model; otherwise switching SelectedTable is left to bring it into Rows, and the
            // lookup below copes with it being absent.
            if (SelectedTable == table)
            {
                Rows.Insert(0, new ClassificationRowViewModel(row2));
            }
            else
            {
                SelectedTable = table;
            }
            ClassificationRowViewModel vm = Rows.FirstOrDefault(r => r.Model == row2);
            SelectedClassifyRow = vm;
            if (vm != null && ClassifyRowAdded != null) { ClassifyRowAdded(vm); }
            // A null or blank number falls back to the apartment key, so "  " shows Key instead.
            string number = (apartment.Number ?? string.Empty).Trim();
            Say("В начало таблицы «" + table.Name + "» добавлена строка для квартиры " + (number.Length == 0 ? apartment.Key : number) + ". Впишите значение и нажмите «Проверить условия»");
        }

        /// <summary>The table the plan was built from - the required parameter distinguishes two tables whose name is equal.</summary>
        private ClassificationTable FindClassifyTable(string name, string parameter)
        {
            // The first pass needs an enabled table matching both name and parameter; the fallback
            // matches the name alone, enabled or not. With two tables "A" for P1 and P2, a plan
            // for P2 picks the second; if that one is disabled, the fallback returns the first
            // "A".
            return Tables.FirstOrDefault(t => t.Enabled
                && string.Equals(t.Name, name, StringComparison.CurrentCulture)
                && string.Equals(t.TargetParameter, parameter, StringComparison.CurrentCulture))
                ?? Tables.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.CurrentCulture));
        }

        // Shows the rooms that carry the problem's ID.
        private void ShowClassifyIssue(ClassifyIssueRow row)
        {
            // An empty key cannot identify rooms, so nothing is shown.
            if (row == null || _doc == null || row.Issue.Key.Length == 0) { return; }
            List<Room> rooms = QuickFix.RoomsWithKey(_doc, row.Issue.Key, Settings);
            if (rooms.Count == 0) { Say("Помещений с ID «" + row.Issue.Key + "» в модели больше нет. Нажмите «Проверить условия»"); return; }
            ShowIds(rooms.Select(r => r.Id).ToList(), "Показано помещений: " + rooms.Count);
        }

        // Opens the table of a problem. A problem without a row asks for the target parameter; otherwise the row is
        // selected with the failing condition in front of the user.
        private void ClassifyOpenTable(ClassifyIssueRow row)
        {
            ClassificationTable table = row == null ? null : row.Issue.Table;
            if (table == null) { return; }
            if (!Tables.Contains(table)) { Say("Таблицы уже поменялись. Нажмите «Проверить условия»"); return; }
            if (SelectedTable != table) { SelectedTable = table; }
            // A row number of zero or less marks a problem with the table itself, which is
            // resolved by choosing its target parameter.
            if (row.Issue.Row <= 0)
            {
                if (ClassifyTargetRequested != null) { ClassifyTargetRequested(); }
                Say("Таблица «" + table.Name + "»: укажите целевой параметр");
                return;
            }
            ConditionCell cell = row.Issue.Condition;
            // The row is found first by holding the failing cell; failing that, Row is read as
            // 1-based, so Row 3 gives Rows[2] when at least three rows exist.
            ClassificationRowViewModel vm = cell == null ? null : Rows.FirstOrDefault(r => r.Model.Conditions.Contains(cell));
            if (vm == null && row.Issue.Row >= 1 && row.Issue.Row <= Rows.Count) { vm = Rows[row.Issue.Row - 1]; }
            if (vm == null) { Say("Строки " + row.Issue.Row + " в таблице «" + table.Name + "» уже нет. Нажмите «Проверить условия»"); return; }
            // The exact cell is preferred, then any condition with an error; the result may be
            // null.
            ConditionViewModel condition = vm.Conditions.FirstOrDefault(c => cell != null && c.Model == cell)
                ?? vm.Conditions.FirstOrDefault(c => c.HasError);
            SelectedClassifyRow = vm;
            if (ClassifyCellRequested != null) { ClassifyCellRequested(vm, condition); }
            // The number shown is the row's current position, which can differ from Issue.Row.
            int rowNumber = Rows.IndexOf(vm) + 1;
            Say("Строка " + rowNumber + " таблицы «" + table.Name + "»: исправьте условие, подсвеченное красным");
        }

        private void ClassifyEnableTables()
        {
            // Every table is enabled before the recount so none is skipped.
            SetAllTables(true);
            Classify();
        }

        private void ClassifyNewTable()
        {
            // Comparing counts recounts only when AddTable actually added a table.
            int before = Tables.Count;
            AddTable();
            if (Tables.Count > before) { Classify(); }
        }

        private void ClassifySplit(ClassifyIssueRow row)
        {
            if (row == null || _doc == null || row.Issue.Key.Length == 0) { return; }
            SplitResult split = SplitKey(row.Issue.Key, null);
            // A null result means nothing was split, so there is no recount and no message.
            if (split == null) { return; }
            Classify();
            SaySplit(split, row.Issue.Key, null);
        }

        private void ClassifyMultiLevel(ClassifyIssueRow row)
        {
            if (row == null || _doc == null || row.Issue.Key.Length == 0) { return; }
            EditResult edit = MultiLevelKey(row.Issue.Key);
            // A null result means no edit was made, so there is no recount and no message.
            if (edit == null) { return; }
            Classify();
            SayMultiLevel(edit, row.Issue.Key, null);
        }

        private void OpenClassifyLog()
        {
            if (ClassifyProblems.Count == 0) { return; }
            try
            {
                // The file name is fixed in the temp folder, so each call overwrites the previous
                // log.
                string path = Path.Combine(Path.GetTempPath(), "AlraDex-классификация-квартир.txt");
                // One problem message per line, written as UTF-8.
                File.WriteAllText(path, string.Join(Environment.NewLine, ClassifyProblems.Select(p => p.Message)), System.Text.Encoding.UTF8);
                // Shell execution opens the text file in the application associated with it.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex) { TelretiaDialog.Message(OwnerWindow, "Не удалось открыть журнал: " + RevitErrors.Explain(ex), "AlraDex: Квартирография"); }
        }
    }
}
