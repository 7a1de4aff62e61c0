using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlraDex.Core;
using AlraDex.Core.Presets;
using AlraDex.Core.Queue;
using AlraDex.Core.Ribbon;
using AlraDex.Core.Watch;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace AlraDex.Tests
{
    [Collection("profile")]
    public class CoreInfraTests
    {
        [Fact]
        public void StartBuildsTheTabWithTheModulesButtonsNamingTheirCommands()
        {
            using (new TestProfile())
            {
                var app = new UIControlledApplication();
                var start = new AlraDexApplication();
                try
                {
                    // What needs WPF fails here and is recorded; the other modules go on.
                    Assert.Equal(Result.Succeeded, start.OnStartup(app));
                    List<PushButton> buttons = app.GetRibbonPanels(AlraDexApplication.TabName)
                        .SelectMany(p => p.GetItems()).OfType<PushButton>().ToList();
                    Assert.NotEmpty(buttons);
                    Assert.All(buttons, b => Assert.NotNull(typeof(AlraDexApplication).Assembly.GetType(b.ClassName)));
                }
                finally { start.OnShutdown(app); }
            }
        }

        [Fact]
        public void HiddenButtonsAreSavedAndReadBackWithoutTheLockedOnes()
        {
            using (var profile = new TestProfile())
            {
                // Save and Reload end by laying the ribbon out again, which needs WPF (missing here);
                // the list is written and read before that.
                Exception error = Record.Exception(() => RibbonVisibility.Save(new[] { "B", "AlraDexSection", "A" }));
                Assert.True(error == null || error is FileNotFoundException, error?.Message);
                Assert.Equal(new[] { "A", "B" }, File.ReadAllLines(profile.PathOf("ribbon-hidden.txt")));

                File.WriteAllLines(profile.PathOf("ribbon-hidden.txt"), new[] { " C ", "", "Account" });
                error = Record.Exception(() => RibbonVisibility.Reload());
                Assert.True(error == null || error is FileNotFoundException, error?.Message);
                Assert.True(RibbonVisibility.IsHidden("C"));
                Assert.False(RibbonVisibility.IsHidden("A"));
                Assert.True(RibbonVisibility.IsVisibleNow("Account"));
            }
        }

        // The section switcher's Select and Finish set ribbon icons before they write or read
        // ribbon.txt, so they need WPF at run time; what they rest on is tested here: the panels
        // and the sections the modules give them, and the buttons as they are placed.
        [Fact]
        public void ModulePanelsCarryTheirSectionAndQueuedButtonsAreStacked()
        {
            var app = new UIControlledApplication();
            app.CreateRibbonTab("Panels");
            RibbonPanel selector = RibbonHelper.GetOrCreatePanel(app, "Panels", "Раздел панелей", RibbonSection.Always);
            RibbonPanel kr = app.GetOrCreatePanel("Panels", "Правка панелей", RibbonSection.Kr);
            RibbonPanel ar = app.GetOrCreatePanel("Panels", "Правка панелей", RibbonSection.Ar);

            Assert.Same(kr, app.GetOrCreatePanel("Panels", "Правка панелей", RibbonSection.Kr));
            Assert.NotSame(kr, ar);
            Assert.Equal("Правка панелей", ar.Title);
            Assert.Equal(RibbonSection.Kr, RibbonLayout.SectionOf(kr));
            Assert.Equal(RibbonSection.Ar, RibbonLayout.SectionOf(ar));
            // The Always panel stays out of the layout, which hides registered panels of other sections.
            Assert.Equal(RibbonSection.Common, RibbonLayout.SectionOf(selector));

            for (int i = 1; i <= 5; i++) RibbonHelper.Stack(kr, new PushButtonData("Stack" + i, "Кнопка " + i, "AlraDex.dll", "AlraDex.Command" + i));
            RibbonHelper.SlideOut(kr, new PushButtonData("StackMore", "Ещё", "AlraDex.dll", "AlraDex.More"));
            Assert.Empty(kr.GetItems());
            RibbonHelper.FlushPendingButtons();
            Assert.Equal(new[] { "Stack1", "Stack2", "Stack3", "Stack4", "Stack5", "StackMore" }, kr.GetItems().Select(i => i.Name));
            Assert.Equal(5, kr.SlideOutStart);
        }

        [Fact]
        public void CommandSearchRanksTitlesFirstAndTakesTheOtherLayout()
        {
            // The catalogue as CommandCatalog.Collect builds it: the haystack holds title, panel,
            // section and hints in lower case.
            var catalogue = new[]
            {
                new CommandEntry { Title = "Спецификация", Haystack = "спецификация выдача общие ведомость листов" },
                new CommandEntry { Title = "Печать листов", Haystack = "печать листов выдача общие" },
                new CommandEntry { Title = "Листы из Excel", Haystack = "листы из excel выдача общие" },
                new CommandEntry { Title = "Помещения", Haystack = "помещения отделка ар" },
            };

            var expected = new[] { "Листы из Excel", "Печать листов", "Спецификация" };
            Assert.Equal(expected, CommandMatch.Find(catalogue, "лист").Select(e => e.Title));
            Assert.Equal(expected, CommandMatch.Find(catalogue, "kbcn").Select(e => e.Title));
            Assert.Equal(new[] { "Печать листов" }, CommandMatch.Find(catalogue, "лист печ").Select(e => e.Title));
            Assert.Empty(CommandMatch.Find(catalogue, "лист склад"));
        }

        [Fact]
        public void PresetsAreStoredPerToolUnderTheirNames()
        {
            using (var profile = new TestProfile())
            {
                PresetStore.Save("room-finish", "План А", "first");
                PresetStore.Save("room-finish", "план а ", "line\tone\nline two");
                PresetStore.Save("room-finish", "Б", "other");
                Assert.Equal(2, File.ReadAllLines(profile.PathOf("presets", "room-finish.txt")).Length);
                Assert.Equal("line\tone\nline two", PresetStore.Load("room-finish").Single(p => p.Key == "план а").Value);
                Assert.Empty(PresetStore.Load("other-tool"));

                Assert.False(PresetStore.Rename("room-finish", "Б", "ПЛАН А"));
                Assert.True(PresetStore.Rename("room-finish", "Б", "В"));
                PresetStore.Delete("room-finish", "ПЛАН А");
                Assert.Equal(new[] { "В" }, PresetStore.Load("room-finish").Select(p => p.Key));
            }
        }

        [Fact]
        public void RevitQueueRunsPostedWorkInTheExternalEventAndDropsWhatIsLeftOnStop()
        {
            var uiapp = new UIApplication(new Document("Queue"));
            RevitQueue.Start();
            try
            {
                var seen = new List<string>();
                RevitQueue.Post(app =>
                {
                    seen.Add("post " + RevitQueue.InWork);
                    // Work posted from inside a turn runs at once.
                    RevitQueue.Post(inner => seen.Add("nested"), "nested");
                }, "post");
                Assert.True(QueueState.Waiting);
                Assert.Empty(seen);
                Assert.Equal(1, ExternalEvent.RunPending(uiapp));
                Assert.Equal(new[] { "post True", "nested" }, seen);
                Assert.False(QueueState.Waiting);

                RevitQueue.Post(app => seen.Add("late"), "late");
                RevitQueue.Stop();
                Assert.Equal(0, ExternalEvent.RunPending(uiapp));
                Assert.Equal(2, seen.Count);
                Assert.Throws<InvalidOperationException>(() => RevitQueue.Post(app => seen.Add("late"), "late"));
            }
            finally { RevitQueue.Stop(); }
        }

        [Fact]
        public void ModelEditsStartOnlyInsideARevitTurnAndNeverDuringADelivery()
        {
            var document = new Document("Edits");
            var uiapp = new UIApplication(document);
            Assert.Null(ApiContext.Start(document, "outside"));

            RevitQueue.Start();
            try
            {
                bool committed = false, refusedInDelivery = false;
                RevitQueue.Post(app =>
                {
                    using (Transaction tx = ApiContext.Begin(document, "inside"))
                        committed = ApiContext.Commit(tx, out _);
                    using (DeliveryGuard.Enter("window"))
                        refusedInDelivery = ApiContext.Start(document, "delivery") == null;
                }, "edit");
                ExternalEvent.RunPending(uiapp);
                Assert.True(committed);
                Assert.True(refusedInDelivery);
            }
            finally { RevitQueue.Stop(); }
        }

        private sealed class Signal : IQueueSignal
        {
            public bool Accept;
            public int Raised;
            public bool Raise() { Raised++; return Accept; }
        }

        [Fact]
        public void WorkQueueRetriesARefusedSignalAndSplitsLongPasses()
        {
            var signal = new Signal();
            var queue = new WorkQueue<string>(signal);
            var ran = 0;
            queue.Post(context => ran++, "first");
            Assert.True(queue.NeedsRaise);
            signal.Accept = true;
            Assert.True(queue.RaiseAgain());
            Assert.False(queue.NeedsRaise);

            for (int i = 0; i < 149; i++) queue.Post(context => ran++, "more");
            int raised = signal.Raised;
            Assert.Equal(WorkQueue<string>.PassLimit, queue.Drain("turn"));
            Assert.Equal(raised + 1, signal.Raised);
            Assert.Equal(50, queue.Drain("turn"));
            Assert.Equal(150, ran);

            // Work cancelled before its turn tells its owner.
            int dropped = 0;
            queue.Defer(context => ran++, "late", true, () => dropped++);
            Assert.Equal(1, queue.CancelAll());
            Assert.Equal(1, dropped);
            Assert.Equal(0, queue.Drain("turn"));
        }

        [Fact]
        public void HeldSetDropsDeletedItemsAndRestoresThemWhenTheyComeBack()
        {
            var set = new HeldSet<string>();
            set.Add("wall", 1);
            set.Add("door", 2);
            var deleted = new ChangeSet();
            deleted.Record(ChangeOps.Done, new[] { "delete" }, 1, null, null, new long[] { 2 });
            HeldChange gone = set.Sync(deleted, item => true, number => null);
            Assert.Equal(new long[] { 2 }, gone.Deleted);
            Assert.Equal(new[] { "wall" }, set.Items);

            var undone = new ChangeSet();
            undone.Record(ChangeOps.Undone, new[] { "delete" }, 1, new long[] { 2 }, null, null);
            HeldChange back = set.Sync(undone, item => true, number => "door again");
            Assert.Equal(new long[] { 2 }, back.Restored);
            Assert.Equal(new[] { "wall", "door again" }, set.Items);
        }

        [Fact]
        public void DeliveryPlanWaitsForThePauseAndForTheReturnToTheWindow()
        {
            var plan = new DeliveryPlan(WatchMode.OnReturn);
            var start = new DateTime(2026, 1, 1, 12, 0, 0);
            plan.Changed(start);
            Assert.Equal(DeliveryStep.Wait, plan.Next(start.AddMilliseconds(100), true, false));
            Assert.Equal(DeliveryStep.Return, plan.Next(start.AddSeconds(1), true, false));
            Assert.Equal(DeliveryStep.Blocked, plan.Next(start.AddSeconds(1), false, true));
            Assert.Equal(DeliveryStep.Deliver, plan.Next(start.AddSeconds(1), true, true));

            var immediate = new DeliveryPlan(WatchMode.Immediately);
            immediate.Changed(start);
            Assert.Equal(DeliveryStep.Deliver, immediate.Next(start.AddSeconds(1), true, false));
            immediate.MarkPosted();
            Assert.Equal(DeliveryStep.Idle, immediate.Next(start.AddSeconds(1), true, false));
            Assert.True(immediate.Delivered(TimeSpan.FromSeconds(1)));
            Assert.Equal(WatchMode.OnReturn, immediate.Mode);
        }

        private sealed class Row
        {
            public int Key;
            public string Text;
        }

        [Fact]
        public void RowSyncKeepsMatchingRowsAndBuildsNewOnes()
        {
            var first = new Row { Key = 1, Text = "a" };
            var second = new Row { Key = 2, Text = "b" };
            List<Row> rows = RowSync.Merge(new[] { first, second }, new[] { "3:c", "1:z" },
                row => row.Key, data => int.Parse(data.Split(':')[0]),
                data => new Row { Key = int.Parse(data.Split(':')[0]), Text = data.Split(':')[1] },
                (row, data) => row.Text = data.Split(':')[1]);
            Assert.Equal(new[] { 3, 1 }, rows.Select(r => r.Key));
            Assert.Same(first, rows[1]);
            Assert.Equal("z", first.Text);
        }

        [Fact]
        public void ChoiceKeeperRemembersALostChoiceAndGivesItBack()
        {
            var keeper = new ChoiceKeeper<string>();
            string chosen;
            Assert.Equal(ChoiceStep.Kept, keeper.Next(true, "A", new[] { "A", "B" }, out chosen));
            Assert.Equal(ChoiceStep.Replaced, keeper.Next(true, "A", new[] { "B" }, out chosen));
            Assert.Equal(ChoiceStep.Kept, keeper.Next(true, "B", new[] { "B" }, out chosen));
            Assert.Equal(ChoiceStep.Returned, keeper.Next(true, "B", new[] { "A", "B" }, out chosen));
            Assert.Equal("A", chosen);
            Assert.False(keeper.HasLost);
        }
    }
}
