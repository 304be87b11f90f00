/*
 * Drives the Mac app from its tests. Nearly every test builds a fresh library on disk, opens the
 * main window on it with MainWindow.Open, acts through the library outline's context menu with
 * OpenMenu and Choose, and then waits with MainWindow.RunUntil until the result shows in the
 * table, outline, player or files. The second argument of Open is a script of answers, one per
 * line, that the app's dialogs take in turn, as the delete and import tests show. Text the app
 * writes to the console is read back by pointing Console at a StringWriter and then pointing it
 * back at standard output, since Console is shared by the whole process.
 */
using AppKit;
using Xunit;
using ZalvaVex.Core;
using ZalvaVex.Core.Enumerators;
using ZalvaVex.Core.Models;
using ZalvaVex.Mac;
using ZalvaVex.Mac.Events;
using ZalvaVex.Mac.Models;

namespace ZalvaVex.Tests
{
    public class AppStartTests
    {
        [Fact]
        public void MainWindowLoadsFromTheStoryboardWithItsOutlets()
        {
            // A fresh, empty folder is enough here. The root row is named My Library whatever the
            // folder is called.
            var vc = MainWindow.Open(TestMedia.NewFolder());

            Assert.NotNull(vc.VideoPlayer.Player);
            Assert.IsType<PlaylistDataSource>(vc.PlaylistTableView.DataSource);
            Assert.IsType<SystemTreeDataSource>(vc.SystemTreeOutlineView.DataSource);
            Assert.IsType<TempoTableHeaderView>(vc.PlaylistTableView.HeaderView);
            Assert.Equal("My Library", vc.Row("My Library").Name);
            // Only the order of the first three columns is pinned.
            Assert.Equal(new[] { "RowNumber", "Name", "Down" }, vc.PlaylistTableView.TableColumns().Take(3).Select(c => c.Identifier));
        }

        [Fact]
        public void CorePlaysAndItemsConvertForTheTableAndOutline()
        {
            var play = new Play { PlayNumber = 3, PlayName = "game.003", PlayData = { ["Down"] = 2L } };
            play.Views.Add(new TempoMediaObject("/v/game.mp4") { InPoint = 1, OutPoint = 2 });
            var back = new PlayMac(play).ConvertToWinPlay();
            Assert.Equal(Newtonsoft.Json.JsonConvert.SerializeObject(play), Newtonsoft.Json.JsonConvert.SerializeObject(back));
            Assert.Equal(play.Views[0].MediaId, back.Views[0].MediaId);

            // The items are passed child first (clip, root, folder), so BuildTree has to link them
            // by parent Id, not by input order. The root, whose parent is Guid.Empty, ends up as
            // the single top node.
            var root = new DisplayItem(Guid.NewGuid(), Guid.Empty, "/lib", ObjectType.Folder);
            var folder = new DisplayItem(Guid.NewGuid(), root.Id, "/lib/Week1", ObjectType.Folder);
            var clip = new DisplayItem(Guid.NewGuid(), folder.Id, "/lib/Week1/a.mp4", ObjectType.File);
            var tree = Assert.Single(DisplayItemMac.BuildTree(new[] { clip, root, folder }));
            Assert.Equal("a.mp4", tree.Children.Single().Children.Single().Name);
        }
    }

    public class LibraryOutlineTests
    {
        /// <summary>
        /// Each test in this class starts from this layout: a fresh library whose Week1 folder
        /// holds game.mp4, returned through clip, and practice.mp4.
        /// </summary>
        static string Library(out string clip)
        {
            var library = TestMedia.NewFolder();
            Directory.CreateDirectory(Path.Combine(library, "Week1"));
            clip = TestMedia.Clip(Path.Combine(library, "Week1"), "game.mp4");
            TestMedia.Clip(Path.Combine(library, "Week1"), "practice.mp4", 1);
            return library;
        }

        [Fact]
        public void MenuKeepsTheItemsOfTheClickedType()
        {
            var vc = MainWindow.Open(Library(out _));

            // OpenMenu returns the identifiers of the menu items kept for the clicked rows. A
            // folder gets rename, delete, play as playlist, new folder and the three imports. One
            // file gets open, rename and delete. Two files lose open and gain play as playlist.
            Assert.Equal(new[] { "separator1", "rename", "delete", "playasplaylist", "newfolder", "separator2", "importfile", "importzipfile", "importextractedzip", "separator3" }, vc.OpenMenu("Week1"));
            Assert.Equal(new[] { "open", "separator1", "rename", "delete" }, vc.OpenMenu("game.mp4"));
            Assert.Equal(new[] { "separator1", "rename", "delete", "playasplaylist" }, vc.OpenMenu("game.mp4", "practice.mp4"));
        }

        [Fact]
        public void OpenAndPlayAsPlaylistFillTheTable()
        {
            var vc = MainWindow.Open(Library(out _));

            vc.OpenMenu("game.mp4");
            vc.Choose("open");
            // The menu action finishes on later turns of the loop, so the test spins it until the
            // row appears instead of asserting at once.
            MainWindow.RunUntil(() => vc.PlaylistTableView.RowCount == 1);
            Assert.Equal(new[] { "game.001" }, vc.PlaylistTableView.Cells("Name"));

            // Play as playlist on Week1 replaces the single row with both clips, game before
            // practice, so the count goes to 2, not 3.
            vc.OpenMenu("Week1");
            vc.Choose("playasplaylist");
            MainWindow.RunUntil(() => vc.PlaylistTableView.RowCount == 2);
            Assert.Equal(new[] { "game.001", "practice.001" }, vc.PlaylistTableView.Cells("Name"));
        }

        [Fact]
        public void NewFolderTwiceReportsTheCoreError()
        {
            var library = Library(out _);
            // Output is captured before the window opens, so the error written for the second New
            // Folder in Week1, FolderExistsException, lands in output.
            var output = new StringWriter();
            Console.SetOut(output);
            var vc = MainWindow.Open(library);

            vc.OpenMenu("Week1");
            vc.Choose("newfolder");
            MainWindow.RunUntil(() => vc.Row("New Folder") != null);
            vc.OpenMenu("Week1");
            vc.Choose("newfolder");
            MainWindow.RunUntil(() => output.ToString().Contains("FolderExistsException"));
            // Console is process-wide, so it is pointed back at standard output for the tests that
            // follow.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
        }

        [Fact]
        public void RenameAsksForTheNameAndEmptyChangesNothing()
        {
            var library = Library(out var clip);
            var vc = MainWindow.Open(library);
            void Rename(string name)
            {
                vc.OpenMenu("game.mp4");
                vc.Choose("rename");
                // The rename sheet is presented after the menu action returns, hence the wait. It
                // comes prefilled with the current file name.
                MainWindow.RunUntil(() => vc.PresentedViewControllers.Any());
                var sheet = (SheetViewController)vc.PresentedViewControllers[0];
                Assert.Equal("game.mp4", sheet.Outlet<NSTextField>("DialogResultTextBox").StringValue);
                sheet.Outlet<NSTextField>("DialogResultTextBox").Edit(name);
                sheet.View.Subviews.OfType<NSButton>().First(b => b.Title == "OK").PerformClick(null);
            }

            // An empty name leaves game.mp4 where it is. opponent keeps the .mp4 extension, so the
            // file becomes opponent.mp4 and its row shows up.
            Rename("");
            Assert.True(File.Exists(clip));
            Rename("opponent");
            Assert.True(File.Exists(Path.Combine(library, "Week1", "opponent.mp4")));
            Assert.NotNull(vc.Row("opponent.mp4"));
        }

        [Fact]
        public void DeleteAsksFirstAndTakesTheWholeSelection()
        {
            var output = new StringWriter();
            Console.SetOut(output);
            // The scripted answers go to the two delete confirmations in turn: No to the first,
            // Yes to the second.
            var vc = MainWindow.Open(Library(out var clip), "No\nYes\n");

            vc.OpenMenu("game.mp4");
            vc.Choose("delete");
            // With No nothing changes on disk, so there is no state to wait for; the loop is run
            // directly before checking that the clip is still there.
            NSApplication.MainLoop.Run();
            Assert.True(File.Exists(clip));
            // The second delete covers both selected clips with one prompt that names them,
            // comma-separated, and leaves Week1 with no files and practice.mp4 with no row.
            vc.OpenMenu("game.mp4", "practice.mp4");
            vc.Choose("delete");
            MainWindow.RunUntil(() => !File.Exists(clip));
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            Assert.Contains("Delete game.mp4, practice.mp4?", output.ToString());
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(clip)));
            Assert.Null(vc.Row("practice.mp4"));
        }

        [Fact]
        public void ImportFileCopiesThePickedFilesAndReportsAnExistingOne()
        {
            var library = Library(out var clip);
            var source = TestMedia.NewFolder();
            var extra = TestMedia.Clip(source, "scout.mp4", 1);
            // The .tempo file with the same base name as scout.mp4 is imported along with it, as
            // the check for scout.tempo shows.
            File.WriteAllText(Path.ChangeExtension(extra, ".tempo"), "{}");
            var output = new StringWriter();
            Console.SetOut(output);
            // The script picks scout.mp4 and then the library's own game.mp4; the blank line and
            // Yes answer the dialogs that follow. Importing game.mp4 into its own folder gives the
            // already-exists message.
            var vc = MainWindow.Open(library, $"{extra}\n{clip}\n\nYes\n");

            vc.OpenMenu("Week1");
            vc.Choose("importfile");
            MainWindow.RunUntil(() => vc.Row("scout.mp4") != null);
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });

            Assert.True(File.Exists(Path.Combine(library, "Week1", "scout.tempo")));
            Assert.Contains("game.mp4: File already exists", output.ToString());
        }

        /// <summary>A game's film as a zip holds: two angles and the .tempo data of two plays, tight before wide.</summary>
        static string ZipFolder()
        {
            var folder = TestMedia.NewFolder();
            var game = Directory.CreateDirectory(Path.Combine(folder, "game")).FullName;
            // Two plays, game.001 and game.002. Each gets one view per camera, Tight first, and
            // each view spans 0 to 1 of its clip.
            var plays = Enumerable.Range(1, 2).Select(n => new Play { PlayNumber = n, PlayName = $"game.00{n}" }).ToList();
            foreach (var (camera, file) in new[] { ("Tight", "tight.mp4"), ("Wide", "wide.mp4") })
            {
                var clip = TestMedia.Clip(game, file, 1, true);
                plays.ForEach(p => p.Views.Add(new TempoMediaObject(clip) { Camera = camera, InPoint = 0, OutPoint = 1 }));
            }
            // The data file is named after the folder, game.tempo, and the game folder itself is
            // returned, not its parent.
            TempoDataFile.SavePlaylist(new TempoDataFile(plays, Path.Combine(game, "game.tempo")));
            return game;
        }

        /// <summary>
        /// Starts an import from the Week1 menu and returns the angle-sorting sheet it presents.
        /// The source comes from the script given to Open.
        /// </summary>
        static SortAnglesViewController ImportZip(ViewController vc, string identifier)
        {
            vc.OpenMenu("Week1");
            vc.Choose(identifier);
            MainWindow.RunUntil(() => vc.PresentedViewControllers.Any());
            return (SortAnglesViewController)vc.PresentedViewControllers[0];
        }

        [Fact]
        public void ImportZipSavesThePlaylistInTheSortedAngleOrder()
        {
            var library = Library(out _);
            var game = ZipFolder();
            System.IO.Compression.ZipFile.CreateFromDirectory(game, game + ".zip");
            var vc = MainWindow.Open(library, $"{game}.zip\n\n");

            var sheet = ImportZip(vc, "importzipfile");
            // The angles come in the saved order, Tight then Wide. Selecting row 1 (Wide) and
            // pressing Up gives Wide, Tight, the order that every saved play's views must then
            // have.
            Assert.Equal(new[] { "Tight", "Wide" }, sheet.Angles);
            var table = sheet.Outlet<NSTableView>("AnglesTableView");
            table.ClickRow(1);
            sheet.View.Subviews.OfType<NSButton>().First(b => b.Title == "Up").PerformClick(null);
            sheet.View.Subviews.OfType<NSButton>().First(b => b.Title == "OK").PerformClick(null);

            // The zip is unpacked into Week1/game. The reordered playlist is written there as
            // ~game.tempo, with view sources pointing at the unpacked clips.
            var saved = Path.Combine(library, "Week1", "game", "~game.tempo");
            var plays = TempoFunctions.LoadTempoTimecodeFile(File.ReadAllText(saved), saved);
            Assert.All(plays, p => Assert.Equal(new[] { "Wide", "Tight" }, p.Views.Select(v => v.Camera)));
            Assert.Equal(Path.Combine(library, "Week1", "game", "wide.mp4"), plays[0].Views[0].Source);
            Assert.True(vc.Row("game").Item.IsZip);

            // Opening the zip folder loads a composition with one segment per view, play by play:
            // wide, tight for play 1, then wide, tight for play 2, plus two table rows. Run again
            // after the rename, it checks that the sources follow the new folder name.
            void OpenZip(string name)
            {
                vc.OpenMenu(name);
                vc.Choose("open");
                var sources = new[] { "wide", "tight", "wide", "tight" }.Select(f => Path.Combine(library, "Week1", name, f + ".mp4"));
                MainWindow.RunUntil(() => (vc.VideoPlayer.Player.CurrentItem?.Asset as AVFoundation.AVMutableComposition)?.Segments.Select(s => s.Asset.Url.Path).SequenceEqual(sources) == true);
                Assert.Equal(2, (int)vc.PlaylistTableView.RowCount);
            }
            OpenZip("game");
            vc.OpenMenu("game");
            vc.Choose("rename");
            MainWindow.RunUntil(() => vc.PresentedViewControllers.Any());
            var renameSheet = (SheetViewController)vc.PresentedViewControllers[0];
            renameSheet.Outlet<NSTextField>("DialogResultTextBox").Edit("scrimmage");
            renameSheet.View.Subviews.OfType<NSButton>().First(b => b.Title == "OK").PerformClick(null);
            // The renamed row keeps its IsZip flag.
            Assert.True(vc.Row("scrimmage").Item.IsZip);
            OpenZip("scrimmage");
        }

        [Fact]
        public void ImportExtractedZipCancelledLeavesNothing()
        {
            var library = Library(out _);
            // The already unzipped game folder is picked instead of a zip file.
            var vc = MainWindow.Open(library, $"{ZipFolder()}\n\n");

            var sheet = ImportZip(vc, "importextractedzip");
            // The clips are copied into Week1/game before the sheet appears, so Cancel has to
            // remove that folder again.
            Assert.True(File.Exists(Path.Combine(library, "Week1", "game", "wide.mp4")));
            sheet.View.Subviews.OfType<NSButton>().First(b => b.Title == "Cancel").PerformClick(null);

            Assert.False(Directory.Exists(Path.Combine(library, "Week1", "game")));
        }

        [Fact]
        public void ImportOfAFolderWithoutDataIsReportedAndRemoved()
        {
            var library = Library(out _);
            var game = ZipFolder();
            // Without game.tempo, the import reports that no .tempo data was found and removes the
            // folder it had copied into Week1.
            File.Delete(Path.Combine(game, "game.tempo"));
            var output = new StringWriter();
            Console.SetOut(output);
            var vc = MainWindow.Open(library, $"{game}\n\n");

            vc.OpenMenu("Week1");
            vc.Choose("importextractedzip");
            MainWindow.RunUntil(() => output.ToString().Contains("The zip holds no .tempo data"));
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            Assert.False(Directory.Exists(Path.Combine(library, "Week1", "game")));
        }

        [Fact]
        public void RefreshLibraryMessageReloadsTheOutline()
        {
            var library = Library(out _);
            var vc = MainWindow.Open(library);
            Directory.CreateDirectory(Path.Combine(library, "Week2"));
            File.Copy(Path.Combine(library, "Week1", "practice.mp4"), Path.Combine(library, "root.mp4"));
            File.WriteAllText(Path.Combine(library, "._root.mp4"), "macOS metadata");
            // Changes made on disk after the window opened stay hidden until the RefreshLibrary
            // message.
            Assert.Null(vc.Row("Week2"));

            // The rows are checked right after this call with no RunUntil, so the outline has to
            // reload before SendNotification returns. After the reload, Week2 and root.mp4 appear,
            // and ._root.mp4, a macOS metadata file starting with ._, is left out.
            TempoMessenger.SendNotification(this, new Message(Command.RefreshLibrary, null), "mainviewcontroller");

            Assert.NotNull(vc.Row("Week2"));
            Assert.NotNull(vc.Row("root.mp4"));
            Assert.Null(vc.Row("._root.mp4"));
        }
    }
}
