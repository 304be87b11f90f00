/*
 * Drives the main window's playlist table and player end to end from one shared setup, then checks
 * the table's data source rules on a bare table. OpenPlaylist makes a 3-second silent clip, saves
 * three plays and opens them, and every test in the first class starts from it. The sort
 * assertions show that renaming orders the plays by start, so game.001 starts at 0 (Pass, Down 1),
 * game.002 at 1 (Run, no Down) and game.003 at 2 (Run, Down 3). The expected row orders below
 * follow from those values. Tests that save field definitions delete the columns file afterwards,
 * so the next test opens with no saved fields.
 */
using AppKit;
using CoreGraphics;
using Xunit;
using ZalvaVex.Core;
using ZalvaVex.Core.Enumerators;
using ZalvaVex.Core.Models;
using ZalvaVex.Mac;
using ZalvaVex.Mac.Events;
using ZalvaVex.Mac.Models;

namespace ZalvaVex.Tests
{
    public class PlaylistTableTests
    {
        /// <summary>A clip with a saved playlist of three plays of two views each, opened in the main window.</summary>
        static async Task<(ViewController, string)> OpenPlaylist()
        {
            var folder = TestMedia.NewFolder();
            var clip = TestMedia.Clip(folder, "game.mp4", 3, silent: true);
            var plays = new List<Play>();
            // Each tuple is start, Down and Call. The first Down is cast to object so that the
            // array's tuple type can hold the null in the third entry, and that play then gets no
            // Down key at all.
            foreach (var (start, down, call) in new[] { (2.0, (object)3L, "Run"), (0.0, 1L, "Pass"), (1.0, null, "Run") })
            {
                var play = TempoFunctions.CreateNewEvent(start, clip);
                // The first view runs one second from the start and the added second view half a
                // second, so each play takes 1.5 s when its views are laid end to end.
                play.Views[0].OutPoint = start + 1;
                play.Views.Add(new TempoMediaObject(clip) { InPoint = start, OutPoint = start + 0.5, Camera = "EZ" });
                play.PlayData["Call"] = call;
                if (down != null) play.PlayData["Down"] = down;
                play.PlayData["Weather"] = "Rain";
                plays.Add(play);
            }
            TempoFunctions.SavePlaylist(TempoFunctions.RenameAndRenumberPlays(plays));
            var vc = MainWindow.Open(folder);
            await vc.OpenPlaylist(new[] { clip });
            return (vc, clip);
        }

        /// <summary>
        /// Returns the column's index among all columns, hidden ones included, or -1 when no column
        /// has that identifier.
        /// </summary>
        static int Column(NSTableView table, string id) => Array.FindIndex(table.TableColumns(), c => c.Identifier == id);

        /// <summary>
        /// The event's x coordinate carries the column index, not a pixel position.
        /// </summary>
        static NSMenu HeaderMenu(NSTableView table, string column) => table.HeaderView.MenuForEvent(new NSEvent { LocationInWindow = new CGPoint(Column(table, column), 0) });

        [Fact]
        public async Task ColumnsComeFromTheSavedFieldsPlusUndefinedOnes()
        {
            // Call is saved with true and 1, Down with false and 0. The table orders columns by
            // that last number and hides Down. Weather, found only in the plays' data, is appended
            // and marked undefined.
            var columns = new List<TempoColumn> { new("Call", UnboundColumnType.String, true, 1), new("Down", UnboundColumnType.Integer, false, 0) };
            // SaveFields writes beside the settings file, whose folder may not exist yet under the
            // fresh test root.
            Directory.CreateDirectory(Path.GetDirectoryName(TempoSettings.SettingsPath));
            TempoFunctions.SaveFields(columns);
            try
            {
                var (vc, _) = await OpenPlaylist();
                var tableColumns = vc.PlaylistTableView.TableColumns().OfType<MacTempoColumn>().ToList();
                Assert.Equal(new[] { "Down", "Call", "Weather" }, tableColumns.Select(c => c.Identifier));
                Assert.True(tableColumns[0].Hidden);
                Assert.True(tableColumns[2].MarkUndefined);

                // Once Down is dropped from the saved fields and the columns are refreshed, Down
                // is undefined too and moves after Call.
                TempoFunctions.SaveFields(columns.Take(1).ToList());
                TempoMessenger.SendNotification(this, new Message(Command.RefreshColumns, null), "mainviewcontroller");
                Assert.Equal(new[] { "Call", "Down", "Weather" }, vc.PlaylistTableView.TableColumns().OfType<MacTempoColumn>().Select(c => c.Identifier));
            }
            finally
            {
                // Deleting the file in finally keeps later tests free of these fields even when an
                // assertion above fails.
                File.Delete(Path.Combine(Path.GetDirectoryName(TempoSettings.SettingsPath), "tempocolumns.json"));
            }
        }

        [Fact]
        public async Task PlaylistRowsAndViewsLaidOneAfterAnother()
        {
            var (vc, _) = await OpenPlaylist();

            Assert.Equal(new[] { "game.001", "game.002", "game.003" }, vc.PlaylistTableView.Cells("Name"));
            var views = vc.PlaylistDataSource.Plays.SelectMany(p => p.Views).ToList();
            // Each play's views last 1 s and 0.5 s, so laid end to end in table order the six
            // views start at 0, 1, 1.5, 2.5, 3 and 4 s.
            Assert.Equal(new[] { 0, 1, 1.5, 2.5, 3, 4 }, views.Select(v => vc.TimeRangePlayDictionary[v.MediaId].Start.Seconds));
            Assert.Equal(views[0].MediaId, vc.CurrentMediaObjectId);
        }

        [Fact]
        public async Task CellEditsSaveThePlaylistAndNumbersRefuseLetters()
        {
            var (vc, clip) = await OpenPlaylist();
            var table = vc.PlaylistTableView;
            // Row 1 is game.002, which has no Down before the edit.
            table.ClickRow(1);

            ((NSTextField)table.GetView(Column(table, "Call"), 1, true)).Edit("Screen");
            ((NSTextField)table.GetView(Column(table, "Down"), 1, true)).Edit("x2");

            var saved = await TempoFunctions.GetPlaysFromFile(clip);
            Assert.Equal("Screen", saved[1].PlayData["Call"]);
            // Letters are dropped from a numeric cell, so x2 is stored as 2.
            Assert.Equal("2", saved[1].PlayData["Down"]);
            ((NSTextField)table.GetView(Column(table, "Down"), 0, true)).Edit("abc");
            // An entry with no digits is refused, and the cell keeps game.001's Down of 1.
            Assert.Equal("1", ((NSTextField)table.GetView(Column(table, "Down"), 0, true)).StringValue);
        }

        [Fact]
        public async Task HeaderClickSortsAndTheHeaderMenuClearsIt()
        {
            var (vc, _) = await OpenPlaylist();
            var table = vc.PlaylistTableView;
            var down = table.TableColumns()[Column(table, "Down")];

            // Empties sort last in both directions. Ascending Down gives 1, 3, none, and a second
            // click gives 3, 1, with the empty row still last.
            table.ClickHeader(down);
            Assert.Equal(new[] { "game.001", "game.003", "game.002" }, table.Cells("Name"));
            table.ClickHeader(down);
            Assert.Equal(new[] { "game.003", "game.001", "game.002" }, table.Cells("Name"));

            // Menu item 1 sorts descending. Call values Run, Run, Pass keep game.002 before
            // game.003 and put Pass last.
            HeaderMenu(table, "Call").PerformActionForItem(1);
            Assert.Equal(new[] { "game.002", "game.003", "game.001" }, table.Cells("Name"));
            Assert.Equal(("Call", false), (table.SortDescriptors.Single().Key, table.SortDescriptors.Single().Ascending));
            // Item 0 sorts ascending, here by Down.
            HeaderMenu(table, "Down").PerformActionForItem(0);
            Assert.Equal(new[] { "game.001", "game.003", "game.002" }, table.Cells("Name"));
            // Item 2 clears the sort, bringing back file order.
            HeaderMenu(table, "Down").PerformActionForItem(2);
            Assert.Equal(new[] { "game.001", "game.002", "game.003" }, table.Cells("Name"));

            // After sorting by Down, filtering Call to Run (filter row 3) keeps the sort on the
            // remaining rows, so game.003 (Down 3) comes before game.002 (no Down).
            table.ClickHeader(down);
            HeaderMenu(table, "Call").PerformActionForItem(4);
            ((NSButton)vc.FilterTableView.GetView(0, 3, true)).PerformClick(null);
            // The filter view's single button applies the checked values.
            vc.FilterView.Subviews.OfType<NSButton>().Single().PerformClick(null);
            Assert.Equal(new[] { "game.003", "game.002" }, table.Cells("Name"));
        }

        [Fact]
        public async Task FilterPopoverChecksValuesAndClearBringsRowsBack()
        {
            var (vc, _) = await OpenPlaylist();
            var table = vc.PlaylistTableView;
            var menu = HeaderMenu(table, "Call");
            // Item 4 opens the filter popover for the column.
            menu.PerformActionForItem(4);

            // No (Empty) entry is listed because every play has a Call. Each distinct value
            // appears once after the fixed entries.
            Assert.Equal(new[] { "(All)", "(Not Empty)", "Pass", "Run" }, vc.FilterTableView.Cells("ValueColumn"));
            ((NSButton)vc.FilterTableView.GetView(0, 3, true)).PerformClick(null);
            vc.FilterView.Subviews.OfType<NSButton>().Single().PerformClick(null);
            // With no sort set, the two Run plays stay in file order.
            Assert.Equal(new[] { "game.002", "game.003" }, table.Cells("Name"));

            menu = HeaderMenu(table, "Call");
            // Item 5 clears the filter and is enabled now that one is set.
            Assert.True(menu.Items[5].Enabled);
            menu.PerformActionForItem(5);
            Assert.Equal(3, (int)table.RowCount);

            table.ClickRow(0);
            ((NSTextField)table.GetView(Column(table, "Hang Time"), 0, true)).Edit("10");
            table.ClickRow(1);
            ((NSTextField)table.GetView(Column(table, "Hang Time"), 1, true)).Edit("3.50");
            // Row 2 still has no Hang Time, so (Empty) is offered. The value 3.50 sorts before 10
            // by number and is shown as typed.
            HeaderMenu(table, "Hang Time").PerformActionForItem(4);
            Assert.Equal(new[] { "(All)", "(Empty)", "(Not Empty)", "3.50", "10" }, vc.FilterTableView.Cells("ValueColumn"));
            ((NSTextField)table.GetView(Column(table, "Down"), 1, true)).Edit("07");
            // Row 1 is game.002, the only play without a Down. After it gets 07 there is no
            // (Empty) entry, and 07 sorts as 7 after 3 while keeping its leading zero.
            HeaderMenu(table, "Down").PerformActionForItem(4);
            Assert.Equal(new[] { "(All)", "(Not Empty)", "1", "3", "07" }, vc.FilterTableView.Cells("ValueColumn"));
        }

        [Fact]
        public async Task HeaderMenuDefinesAnUndefinedFieldAndMergesAField()
        {
            // Starting without a columns file leaves Weather undefined, so item 7, which defines
            // it, is enabled.
            File.Delete(Path.Combine(Path.GetDirectoryName(TempoSettings.SettingsPath), "tempocolumns.json"));
            var (vc, clip) = await OpenPlaylist();
            var table = vc.PlaylistTableView;

            var menu = HeaderMenu(table, "Weather");
            Assert.True(menu.Items[7].Enabled);
            // Item 7 opens a sheet for the new field's type. OK saves Weather to the columns file,
            // after which the item is disabled.
            menu.PerformActionForItem(7);
            var typeSheet = (FieldTypeSheetController)vc.PresentedViewControllers.Single();
            typeSheet.Outlet<NSPopUpButton>("FieldTypeDropDown").SelectItem("String");
            typeSheet.View.Subviews.OfType<NSButton>().First(b => b.Title == "OK").PerformClick(null);
            Assert.Contains(TempoFunctions.LoadColumns(), c => c.FieldName == "Weather");
            Assert.False(HeaderMenu(table, "Weather").Items[7].Enabled);

            // Item 8 opens the merge sheet for Call. Choosing Weather with overwrite checked
            // copies each play's Call over its Rain.
            HeaderMenu(table, "Call").PerformActionForItem(8);
            var mergeSheet = (MergeFieldViewController)vc.PresentedViewControllers.Single();
            var fieldsTable = mergeSheet.Outlet<NSTableView>("FieldsTableView");
            fieldsTable.SelectRow(Array.IndexOf(fieldsTable.Cells("FieldName"), "Weather"), false);
            mergeSheet.Outlet<NSButton>("OverwriteCheckBox").PerformClick(null);
            mergeSheet.View.Subviews.OfType<NSButton>().First(b => b.Title == "OK").PerformClick(null);

            var saved = await TempoFunctions.GetPlaysFromFile(clip);
            Assert.Equal(new object[] { "Pass", "Run", "Run" }, saved.Select(p => p.PlayData["Weather"]));
            File.Delete(Path.Combine(Path.GetDirectoryName(TempoSettings.SettingsPath), "tempocolumns.json"));
        }

        [Fact]
        public async Task SelectingARowSeeksThePlayerAndNextViewMovesWithinThePlay()
        {
            var (vc, _) = await OpenPlaylist();

            // Row 2 is game.003, whose first view is laid at 3 s. The player lands 1/60 s past
            // that start, and the label shows the view's 1-second length.
            vc.PlaylistTableView.ClickRow(2);
            MainWindow.RunUntil(() => vc.VideoPlayer.Player.CurrentTime.Seconds > 3);
            Assert.Equal(3 + 1 / 60.0, vc.VideoPlayer.Player.CurrentTime.Seconds, 3);
            Assert.Equal("00:00:01.000", vc.DurationLabel.StringValue);

            // Next View moves to the same play's half-second second view at 4 s and leaves row 2
            // selected.
            vc.View.Subviews.OfType<NSButton>().First(b => b.Title == "Next View").PerformClick(null);
            MainWindow.RunUntil(() => vc.VideoPlayer.Player.CurrentTime.Seconds > 4);
            Assert.Equal(0.5, vc.VideoProgressSlider.MaxValue);
            Assert.Equal(2, (int)vc.PlaylistTableView.SelectedRow);
        }

        [Fact]
        public async Task SliderSeeksInTheViewAndASecondPlaylistStartsAtItsFirstView()
        {
            var (vc, clip) = await OpenPlaylist();
            var slider = vc.VideoProgressSlider;
            // Row 1's first view spans 1.5 to 2.5 s of the composition.
            vc.PlaylistTableView.ClickRow(1);
            MainWindow.RunUntil(() => vc.VideoPlayer.Player.CurrentTime.Seconds > 1.5);

            // The slider works in seconds within the current view. A press at 0.75 seeks to 1.5 +
            // 0.75 = 2.25 s, and a seek to 2 s reads back as 2 - 1.5 = 0.5.
            slider.MouseDown(new NSEvent { LocationInWindow = new CGPoint(0.75, 0) });
            Assert.Equal(1.5 + 0.75, vc.VideoPlayer.Player.CurrentTime.Seconds, 3);
            vc.VideoPlayer.Player.Seek(CoreMedia.CMTime.FromSeconds(2, 600));
            Assert.Equal(0.5, slider.DoubleValue, 3);

            var second = TestMedia.Clip(TestMedia.NewFolder(), "scout.mp4", 4, silent: true);
            vc.PlaylistTableView.ClickRow(0);
            // With the 4-second scout clip first, the first view is 4 s long, so the label and
            // slider both read 4. Next View then selects row 1 and its 1-second view.
            await vc.OpenPlaylist(new[] { second, clip });
            Assert.StartsWith("00:00:04", vc.DurationLabel.StringValue);
            Assert.Equal(4, slider.MaxValue, 0);
            vc.View.Subviews.OfType<NSButton>().First(b => b.Title == "Next View").PerformClick(null);
            MainWindow.RunUntil(() => vc.PlaylistTableView.SelectedRow == 1);
            Assert.Equal("00:00:01.000", vc.DurationLabel.StringValue);
        }

        [Fact]
        public async Task CreateEventsAddsAnEventAtThePlayerTimeAndRenumbers()
        {
            var (vc, clip) = await OpenPlaylist();
            var buttons = vc.View.Subviews.OfType<NSButton>().ToList();

            buttons.First(b => b.Title == "Create Events").PerformClick(null);
            // Create Events switches the table to the event columns.
            Assert.Equal(new[] { "StartPosition", "MarkOut", "Duration" }, vc.PlaylistTableView.TableColumns().OfType<MacTempoColumn>().Select(c => c.Identifier));
            vc.VideoPlayer.Player.Seek(CoreMedia.CMTime.FromSeconds(0.25, 600));
            // The new event starts at the player's 0.25 s and is saved at index 1, between the
            // plays starting at 0 and 1. Its out point stays -1 until one is marked, and the cell
            // shows Set Out Point.
            buttons.First(b => b.Title == "New Event").PerformClick(null);

            var saved = await TempoFunctions.GetPlaysFromFile(clip);
            Assert.Equal(4, saved.Count);
            Assert.Equal(0.25, saved[1].Views[0].InPoint, 3);
            Assert.Equal(-1, saved[1].Views[0].OutPoint);
            Assert.Equal("Set Out Point", vc.PlaylistTableView.Cells("MarkOut")[1]);

            vc.PlaylistTableView.ClickRow(1);
            vc.VideoPlayer.Player.Seek(CoreMedia.CMTime.FromSeconds(0.75, 600));
            // Mark Out at 0.75 s sets the selected event's out point, so its duration is 0.75 -
            // 0.25 = 0.5 s.
            buttons.First(b => b.Title == "Mark Out").PerformClick(null);
            saved = await TempoFunctions.GetPlaysFromFile(clip);
            Assert.Equal(0.75, saved[1].Views[0].OutPoint, 3);
            Assert.Equal(new[] { "00:00:00.750", "00:00:00.500" }, new[] { "MarkOut", "Duration" }.Select(c => vc.PlaylistTableView.Cells(c)[1]));

            buttons.First(b => b.Title == "Create Events").PerformClick(null);
            vc.PlaylistTableView.ClickRow(1);
            var range = vc.TimeRangePlayDictionary[vc.CurrentMediaObjectId];
            // The current view's segment is found by its start in the composition, skipping
            // zero-length source segments. It takes 0.5 s of the clip from 0.25 s.
            var segment = ((AVFoundation.AVMutableComposition)vc.VideoPlayer.Player.CurrentItem.Asset).Segments.Single(s => s.At.Seconds == range.Start.Seconds && s.Source.Duration.Seconds > 0);
            Assert.Equal((0.25, 0.5), (segment.Source.Start.Seconds, segment.Source.Duration.Seconds));
            Assert.Equal(0.5, vc.VideoProgressSlider.MaxValue, 3);
        }
    }

    public class PlaylistDataSourceRules
    {
        /// <summary>
        /// Builds a table with one Decimal Down column over plays p0, p1 and so on. Down is set
        /// only for non-null arguments, so null leaves the key absent while an empty string stores
        /// an empty value.
        /// </summary>
        static PlaylistDataSource Source(params object[] downs)
        {
            var table = new NSTableView();
            table.AddColumn(new MacTempoColumn("Down", UnboundColumnType.Decimal, false));
            var source = new PlaylistDataSource();
            table.DataSource = source;
            var plays = downs.Select((d, i) => new PlayMac(new Play { PlayName = "p" + i, Views = { new TempoMediaObject("/v.mp4") } })).ToList();
            for (var i = 0; i < downs.Length; i++) if (downs[i] != null) plays[i].PlayData["Down"] = downs[i];
            source.SetSource(plays);
            table.ReloadData();
            return source;
        }

        [Fact]
        public void NumbersSortByValueWithEmptiesLast()
        {
            var source = Source("10", null, "9.5", "");
            // Down sorts by number, so 9.5 comes before 10, the reverse of text order. The missing
            // and the empty value stay last in both directions, in their original order.
            source.Sort("Down", true);
            Assert.Equal(new[] { "p2", "p0", "p1", "p3" }, source.Plays.Select(p => p.PlayName));
            source.Sort("Down", false);
            Assert.Equal(new[] { "p0", "p2", "p1", "p3" }, source.Plays.Select(p => p.PlayName));
        }

        [Fact]
        public void EmptyAndNotEmptyFiltersAndAllClears()
        {
            var source = Source("2", null, "3");
            // (Empty) matches the play with no Down key, (Not Empty) matches the rest, and (All)
            // removes the filter.
            source.SetFilter("Down", new List<FilterColumnData> { new() { Value = "(Empty)" } });
            Assert.Equal(new[] { "p1" }, source.Plays.Select(p => p.PlayName));
            source.SetFilter("Down", new List<FilterColumnData> { new() { Value = "(Not Empty)" } });
            Assert.Equal(new[] { "p0", "p2" }, source.Plays.Select(p => p.PlayName));
            // (Empty) is offered because p1 has no Down.
            Assert.Equal(new[] { "(All)", "(Empty)", "(Not Empty)", "2", "3" }, source.GetFilterDialogData("Down").Select(d => d.Value));
            source.SetFilter("Down", new List<FilterColumnData> { new() { Value = "(All)" } });
            Assert.False(source.IsDataFiltered);
            Assert.Equal(3, source.Plays.Count);
        }
    }
}
