using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.BatchRename;
using AlraDex.BatchRename.Matching;
using AlraDex.BatchRename.Models;
using AlraDex.BatchRename.Services;
using AlraDex.Core;
using AlraDex.Core.Presets;
using Xunit;

namespace AlraDex.Tests
{
    [Collection("profile")]
    public class BatchRenameTests
    {
        private static List<KeyValuePair<ElementId, string>> Proposals(params (Element element, string name)[] pairs)
        {
            return pairs.Select(p => new KeyValuePair<ElementId, string>(p.element.Id, p.name)).ToList();
        }

        /// <summary>Renames as the window does: in a Revit turn of the work queue.</summary>
        private static RenameResult ApplyInRevit(Document doc, List<KeyValuePair<ElementId, string>> proposals)
        {
            RenameResult result = null;
            RevitQueue.Start();
            try
            {
                RevitQueue.Post(app => result = RenameService.Apply(doc, RenameTarget.ByKind(TargetKind.Views), proposals), "rename");
                ExternalEvent.RunPending(new UIApplication(doc));
            }
            finally { RevitQueue.Stop(); }
            return result;
        }

        [Fact]
        public void The_module_puts_a_button_on_the_ribbon_that_names_its_command()
        {
            var app = new UIControlledApplication();
            app.CreateRibbonTab("AlraDex");

            new BatchRenameModule().Register(app, "AlraDex");

            var button = (PushButton)app.GetRibbonPanels("AlraDex").Single(p => p.Title == "Правка").GetItems().Single();
            Assert.True(typeof(IExternalCommand).IsAssignableFrom(typeof(BatchRenameModule).Assembly.GetType(button.ClassName, true)));
        }

        [Fact]
        public void Lists_the_names_of_a_kind_and_previews_new_ones()
        {
            var doc = new Document("model");
            doc.Add(new View { Name = "план 1", ViewType = ViewType.FloorPlan });
            doc.Add(new View { Name = "план 2", ViewType = ViewType.FloorPlan });
            doc.Add(new View { Name = "Шаблон", ViewType = ViewType.FloorPlan, IsTemplate = true });
            doc.Add(new View { Name = "Легенда", ViewType = ViewType.Legend });
            doc.Add(new ViewSheet { Name = "Лист", SheetNumber = "A1" });
            RenameTarget target = RenameTarget.ByKind(TargetKind.Views);

            List<string> names = target.Collect(doc).Select(target.GetName).OrderBy(n => n).ToList();
            var rules = new RenameRules { FindText = "план", ReplaceText = "План этажа", Numbering = true, NumberAt = NumberPlacement.Prefix };

            Assert.Equal(new[] { "план 1", "план 2" }, names);
            Assert.Equal(new[] { "01-План этажа 1", "02-План этажа 2" }, names.Select((n, i) => rules.Apply(n, i)));
            Assert.Equal(new[] { "A1" }, RenameTarget.ByKind(TargetKind.SheetNumber).Collect(doc).Select(RenameTarget.ByKind(TargetKind.SheetNumber).GetName));
        }

        [Fact]
        public void Finds_every_kind_of_problem_and_reports_a_bad_regex()
        {
            var a = new ElementId(1L); var b = new ElementId(2L); var c = new ElementId(3L); var d = new ElementId(4L); var e = new ElementId(5L); var other = new ElementId(9L);
            var proposals = new List<KeyValuePair<ElementId, string>>
            {
                new KeyValuePair<ElementId, string>(a, " "),
                new KeyValuePair<ElementId, string>(b, "A:1"),
                new KeyValuePair<ElementId, string>(c, "Same"),
                new KeyValuePair<ElementId, string>(d, "same"),
                new KeyValuePair<ElementId, string>(e, "Taken"),
            };
            var current = new Dictionary<ElementId, string> { { a, "x" }, { other, "taken" }, { e, "Old" } };

            Dictionary<ElementId, NameProblem> problems = RenameService.FindProblems(proposals, current);

            Assert.Equal(new[] { NameProblem.Empty, NameProblem.BadChars, NameProblem.DuplicateInSet, NameProblem.DuplicateInSet, NameProblem.TakenInModel },
                new[] { a, b, c, d, e }.Select(id => problems[id]));
            var bad = new RenameRules { FindText = "(", UseRegex = true };
            Assert.StartsWith("Неверное регулярное выражение", bad.Validate());
            Assert.Equal("a(b", bad.Apply("a(b", 0));
        }

        [Fact]
        public void Applies_in_one_transaction_with_swaps_and_reports_failures()
        {
            var doc = new Document("model");
            View one = doc.Add(new View { Name = "A" });
            View two = doc.Add(new View { Name = "B" });
            View three = doc.Add(new View { Name = "C" });
            doc.Add(new View { Name = "Kept" });

            RenameResult result = ApplyInRevit(doc, Proposals((one, "B"), (two, "A"), (three, "Kept")));

            Assert.Equal(2, result.Renamed);
            Assert.Equal(new[] { "B", "A", "C" }, new[] { one.Name, two.Name, three.Name });
            Assert.Single(result.Failures);
            Assert.StartsWith("«C» → «Kept»", result.Failures[0]);
            Assert.Null(doc.OpenTransaction);
        }

        [Fact]
        public void A_rolled_back_transaction_counts_nothing_renamed()
        {
            var doc = new Document("model");
            View one = doc.Add(new View { Name = "A" });
            doc.PostFailure("Ошибка", FailureSeverity.Error, false, one.Id);

            RenameResult result = ApplyInRevit(doc, Proposals((one, "Z")));

            Assert.Equal(0, result.Renamed);
            Assert.Single(result.Failures);
        }

        [Fact]
        public void Settings_and_presets_are_saved_and_read_back()
        {
            using (new TestProfile())
            {
                Assert.Equal(MatchMode.Contains, RenameSettings.Load().Match);
                var settings = new RenameSettings { Target = TargetKind.Levels, FindText = "L*", ReplaceText = "Уровень *", Case = CaseStyle.Upper };
                settings.SetMatch(MatchMode.Mask);
                settings.Save();
                var body = new StringWriter();
                new XmlSerializer(typeof(RenameSettings)).Serialize(body, settings);
                PresetStore.Save("batch-rename", "Уровни", body.ToString());

                RenameSettings loaded = RenameSettings.Load();
                string stored = PresetStore.Load("batch-rename").Single().Value;
                var preset = (RenameSettings)new XmlSerializer(typeof(RenameSettings)).Deserialize(new StringReader(stored));

                Assert.Equal(TargetKind.Levels, loaded.Target);
                Assert.Equal("УРОВЕНЬ 3", loaded.ToRules().Apply("L3", 0));
                Assert.Equal("УРОВЕНЬ 3", preset.ToRules().Apply("L3", 0));
            }
        }

        [Theory]
        [InlineData(MatchMode.Contains, false, "ab", "X", "AbcAB", "XcX")]
        [InlineData(MatchMode.Contains, true, "ab", "X", "AbcAB", "AbcAB")]
        [InlineData(MatchMode.StartsWith, false, "a", "X", "aba", "Xba")]
        [InlineData(MatchMode.EndsWith, false, "a", "X", "aba", "abX")]
        [InlineData(MatchMode.Exact, false, "ab", "X", "abc", "abc")]
        [InlineData(MatchMode.Mask, false, "A*-?", "X*_?", "Abc-1", "Xbc_1")]
        [InlineData(MatchMode.Mask, false, "A?", "X", "Abc", "Abc")]
        [InlineData(MatchMode.Regex, false, @"(\d+)$", "<$1>", "Plan 12", "Plan <12>")]
        public void Find_and_replace_follows_the_match_mode(MatchMode mode, bool matchCase, string find, string replace, string name, string expected)
        {
            var rules = new RenameRules { Match = mode, MatchCase = matchCase, FindText = find, ReplaceText = replace };
            Assert.Equal(expected, rules.Apply(name, 0));
        }

        [Theory]
        [InlineData(1, 2, CaseStyle.None, "ABCDEF", "BCD")]
        [InlineData(4, 4, CaseStyle.None, "ABCDEF", "")]
        [InlineData(0, 0, CaseStyle.Sentence, "12 MAIN st", "12 Main st")]
        [InlineData(0, 0, CaseStyle.Title, "LEVEL 2-north's", "Level 2-North's")]
        [InlineData(0, 0, CaseStyle.Lower, "AbC", "abc")]
        public void Trims_then_sets_the_case(int start, int end, CaseStyle style, string name, string expected)
        {
            Assert.Equal(expected, new RenameRules { TrimStart = start, TrimEnd = end, Case = style }.Apply(name, 0));
        }

        [Fact]
        public void Prefix_suffix_and_numbering_stand_outside_the_case_change()
        {
            var rules = new RenameRules { Case = CaseStyle.Upper, Prefix = "p-", Suffix = "-s", Numbering = true, NumberStart = 1, NumberStep = 2, NumberDigits = 2, NumberSeparator = "_", NumberAt = NumberPlacement.Suffix };
            Assert.Equal("p-NAME-s_07", rules.Apply("name", 3));
            rules.NumberStart = -5; rules.NumberStep = 0; rules.NumberDigits = 3; rules.NumberAt = NumberPlacement.Prefix;
            Assert.Equal("-005_p-NAME-s", rules.Apply("name", 0));
        }

        [Theory]
        [InlineData(-1, 1, 2)]
        [InlineData(0, 0, 2)]
        [InlineData(0, 1, 10)]
        public void Validate_rejects_bad_numbers(int trim, int step, int digits)
        {
            Assert.NotNull(new RenameRules { TrimStart = trim, Numbering = true, NumberStep = step, NumberDigits = digits }.Validate());
        }

        [Fact]
        public void Regex_flag_and_match_mode_stay_in_step()
        {
            var settings = new RenameSettings { UseRegex = true };
            Assert.Equal(MatchMode.Regex, settings.EffectiveMatch);
            settings.Match = MatchMode.Mask;
            Assert.Equal(MatchMode.Mask, settings.EffectiveMatch);
            var rules = new RenameRules { Match = MatchMode.Mask, UseRegex = false };
            Assert.Equal(MatchMode.Mask, rules.Match);
        }
    }
}
