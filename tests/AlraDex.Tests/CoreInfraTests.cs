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
        private static RibbonPanel Panel(UIControlledApplication app, string tab, string title, RibbonSection section, params string[] buttons)
        {
            RibbonPanel panel = app.GetOrCreatePanel(tab, title, section);
            foreach (string name in buttons) panel.AddItem(new PushButtonData(name, name, "AlraDex.dll", "AlraDex.Some.Command"));
            return panel;
        }

        [Fact]
        public void SectionSwitcherSavesTheChoiceAndTheRibbonReadsItBack()
        {
            using (var profile = new TestProfile())
            {
                var app = new UIControlledApplication();
                app.CreateRibbonTab("Switch");
                RibbonPanel always = Panel(app, "Switch", "Выбор раздела", RibbonSection.Always, "SwitchPick");
                RibbonPanel common = Panel(app, "Switch", "Печать разделов", RibbonSection.Common, "SwitchPrint");
                RibbonPanel kr = Panel(app, "Switch", "Армирование разделов", RibbonSection.Kr, "SwitchRebar");
                RibbonPanel bim = Panel(app, "Switch", "Связи разделов", RibbonSection.Bim, "SwitchLinks");

                RibbonLayout.Select(RibbonSection.Kr);
                Assert.Equal("Kr", File.ReadAllText(profile.PathOf("ribbon.txt")));
                Assert.True(kr.Visible && common.Visible && always.Visible);
                Assert.False(bim.Visible);

                File.WriteAllText(profile.PathOf("ribbon.txt"), "Bim");
                RibbonLayout.Finish(app, "Switch");
                Assert.True(bim.Visible && common.Visible && always.Visible);
                Assert.False(kr.Visible);
            }
        }

        [Fact]
        public void HiddenButtonsAreSavedAndReadBack()
        {
            using (var profile = new TestProfile())
            {
                var app = new UIControlledApplication();
                app.CreateRibbonTab("Hide");
                RibbonPanel panel = Panel(app, "Hide", "Скрытие кнопок", RibbonSection.Common, "HideA", "HideB");
                RibbonVisibility.Collect(new[] { new KeyValuePair<RibbonPanel, RibbonSection>(panel, RibbonSection.Common) });
                RibbonItem a = panel.GetItems()[0], b = panel.GetItems()[1];

                // The section switcher is locked and never written as hidden.
                RibbonVisibility.Save(new[] { "HideA", "AlraDexSection" });
                Assert.Equal(new[] { "HideA" }, File.ReadAllLines(profile.PathOf("ribbon-hidden.txt")));
                Assert.False(a.Visible);
                Assert.True(b.Visible);

                File.WriteAllLines(profile.PathOf("ribbon-hidden.txt"), new[] { "HideB" });
                RibbonVisibility.Reload();
                Assert.True(a.Visible);
                Assert.False(b.Visible);
                Assert.Equal(new[] { "HideA", "HideB" }, RibbonVisibility.Entries.Select(e => e.Name));
            }
        }

        [Fact]
        public void CommandSearchRanksTitlesFirstAndTakesTheOtherLayout()
        {
            var app = new UIControlledApplication();
            app.CreateRibbonTab("Search");
            RibbonPanel panel = Panel(app, "Search", "Выдача", RibbonSection.Common);
            panel.AddItem(new PushButtonData("FindSpec", "Спецификация", "AlraDex.dll", "C1") { ToolTip = "Ведомость листов" });
            panel.AddItem(new PushButtonData("FindPrint", "Печать листов", "AlraDex.dll", "C2"));
            panel.AddItem(new PushButtonData("FindSheets", "Листы из Excel", "AlraDex.dll", "C3"));
            panel.AddItem(new PushButtonData("FindRooms", "Помещения", "AlraDex.dll", "C4"));
            CommandCatalog.Collect(app, "Search");

            var expected = new[] { "Листы из Excel", "Печать листов", "Спецификация" };
            Assert.Equal(expected, CommandCatalog.Find("лист").Select(e => e.Title));
            Assert.Equal(expected, CommandCatalog.Find("kbcn").Select(e => e.Title));
            Assert.Equal(new[] { "Печать листов" }, CommandCatalog.Find("лист печ").Select(e => e.Title));
            Assert.Empty(CommandCatalog.Find("лист склад"));
        }

        [Fact]
        public void PresetsAreStoredPerToolAndAppliedThroughTheRevitQueue()
        {
            using (var profile = new TestProfile())
            {
                PresetStore.Save("room-finish", "План А", "line\tone\nline two");
                PresetStore.Save("room-finish", "план а ", "second");
                Assert.Single(File.ReadAllLines(profile.PathOf("presets", "room-finish.txt")));

                var uiapp = new UIApplication(new Document("Presets"));
                RevitQueue.Start();
                try
                {
                    string applied = null;
                    var bar = new PresetBarViewModel("room-finish", () => string.Empty, body => applied = body, true);
                    bar.SelectAndApply("ПЛАН А");
                    Assert.Null(applied);
                    ExternalEvent.RunPending(uiapp);
                    Assert.Equal("second", applied);
                    Assert.Equal("план а", PresetStore.LoadLast("room-finish"));
                }
                finally { RevitQueue.Stop(); }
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

                int dropped = 0;
                Assert.True(RevitQueue.Deliver(null, app => seen.Add("late"), () => dropped++, "delivery"));
                RevitQueue.Stop();
                Assert.Equal(0, ExternalEvent.RunPending(uiapp));
                Assert.Equal(1, dropped);
                Assert.False(RevitQueue.Deliver(null, app => seen.Add("late"), () => dropped++, "delivery"));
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
