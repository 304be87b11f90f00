/*
 * Exercises the core library, playlist, media probe and settings functions directly on disk,
 * without the Mac UI. Each test builds fresh folders with TestMedia.NewFolder, and most use short
 * clips generated by TestMedia.Clip. Clip-based tests read results back through the same functions
 * that wrote them (SavePlaylist then GetPlaysFromFile, SaveFields then LoadColumns, SaveSettings
 * then LoadSettings). The static TempoSettings and the files in the settings folder (the columns
 * file and the TempoBackups folder) are shared between tests. So a test that deletes or swaps one
 * of them, as the columns and settings tests do, changes what the others see.
 */
using Newtonsoft.Json;
using Xunit;
using ZalvaVex.Core;
using ZalvaVex.Core.Enumerators;
using ZalvaVex.Core.Models;
using MediaInfoTool = ZalvaVex.Core.MediaInfo.MediaInfo;

namespace ZalvaVex.Tests
{
    /// <summary>
    /// Library tests build a throwaway folder tree and check how LoadLibrary, the move and delete
    /// helpers, import, backup and path resolution treat it.
    /// </summary>
    public class LibraryTests
    {
        [Fact]
        public void LoadLibraryListsFoldersSupportedFilesAndZipFolders()
        {
            // The tree covers every case the assertions check: a nested clip, an unsupported .txt,
            // a "._" prefixed copy of a clip, a clip at the root, and a folder that holds only a
            // "~Zipped.tempo" file.
            var library = TestMedia.NewFolder();
            Directory.CreateDirectory(Path.Combine(library, "Games", "Week1"));
            File.WriteAllText(Path.Combine(library, "Games", "Week1", "a.mp4"), "");
            File.WriteAllText(Path.Combine(library, "Games", "notes.txt"), "");
            File.WriteAllText(Path.Combine(library, "Games", "._a.mp4"), "");
            File.WriteAllText(Path.Combine(library, "root.mov"), "");
            Directory.CreateDirectory(Path.Combine(library, "Zipped"));
            File.WriteAllText(Path.Combine(library, "Zipped", "~Zipped.tempo"), "");

            // LoadLibrary returns a flat list in which each entry points to its parent through
            // ParentId, not a nested tree.
            var items = TempoFunctions.LoadLibrary(library);

            // The first entry is the synthetic root named "My Library"; top-level folders and
            // files have its Id as their ParentId.
            var root = items[0];
            Assert.Equal("My Library", root.Name);
            var games = items.Single(i => i.Name == "Games");
            var week = items.Single(i => i.Name == "Week1");
            Assert.Equal(root.Id, games.ParentId);
            Assert.Equal(games.Id, week.ParentId);
            var clip = items.Single(i => i.Name == "a.mp4");
            Assert.Equal(week.Id, clip.ParentId);
            Assert.True(clip.IsDownloaded);
            Assert.Equal(root.Id, items.Single(i => i.Name == "root.mov").ParentId);
            // A folder that contains only a "~<folder name>.tempo" file is reported as a single
            // File item with IsZip set, not as a folder.
            var zip = items.Single(i => i.Name == "Zipped");
            Assert.True(zip.IsZip);
            Assert.Equal(ObjectType.File, zip.DocumentType);
            // Both the unsupported extension and the "._" prefixed file are left out of the list.
            Assert.DoesNotContain(items, i => i.Name == "notes.txt" || i.Name == "._a.mp4");
        }

        [Fact]
        public void LoadLibraryCreatesAMissingLibraryFolder()
        {
            // The library path points to a folder that does not exist yet, inside a fresh temp
            // folder.
            var library = Path.Combine(TestMedia.NewFolder(), "New Library");
            // For a missing library, LoadLibrary creates the folder and returns only the root
            // item.
            Assert.Single(TempoFunctions.LoadLibrary(library));
            Assert.True(Directory.Exists(library));
        }

        [Fact]
        public void NewFolderMoveAndDelete()
        {
            var library = TestMedia.NewFolder();
            // NewFolder always uses the name "New Folder", so a second call in the same place
            // throws; Assert.Throws<Exception> needs exactly that type, not a subclass.
            var folder = TempoFunctions.NewFolder(library);
            Assert.Equal(Path.Combine(library, "New Folder"), folder.FullPath);
            Assert.Throws<Exception>(() => TempoFunctions.NewFolder(library));

            var clip = Path.Combine(library, "clip.mp4");
            File.WriteAllText(clip, "video");
            // The .tempo sidecar shares the clip's base name, which is how the move and delete
            // helpers find it.
            File.WriteAllText(Path.ChangeExtension(clip, ".tempo"), "data");
            var moved = Path.Combine(folder.FullPath, "renamed.mp4");
            // MoveFile moves the clip and its sidecar together, renaming both to the new base name
            // (renamed.mp4 and renamed.tempo).
            Assert.True(TempoFunctions.MoveFile(clip, moved));
            Assert.True(File.Exists(Path.ChangeExtension(moved, ".tempo")));
            Assert.False(File.Exists(clip));
            // The source path no longer exists after the move, so a second move of it throws.
            Assert.Throws<Exception>(() => TempoFunctions.MoveFile(clip, Path.Combine(library, "x.mp4")));

            var renamed = Path.Combine(library, "Plays");
            // MoveDirectory renames the folder; moving the library onto the now-existing "Plays"
            // throws.
            Assert.True(TempoFunctions.MoveDirectory(folder.FullPath, renamed));
            Assert.Throws<Exception>(() => TempoFunctions.MoveDirectory(library, renamed));

            // The Ids are arbitrary here; the item only carries the clip's path and its type.
            var file = new DisplayItem(Guid.NewGuid(), Guid.Empty, Path.Combine(renamed, "renamed.mp4"), ObjectType.File);
            TempoFunctions.DeleteObject(file);
            // The folder held renamed.mp4 and renamed.tempo, so an empty folder shows that
            // deleting the clip also removed its sidecar.
            Assert.Empty(Directory.GetFiles(renamed));
            TempoFunctions.DeleteObject(new DisplayItem(Guid.NewGuid(), Guid.Empty, renamed, ObjectType.Folder));
            Assert.False(Directory.Exists(renamed));
        }

        [Fact]
        public async Task ImportFileCopiesTheClipAndItsDataOnlyWhenAsked()
        {
            // Two separate destinations, so the plain import and the with-data import don't
            // collide on game.mp4.
            var source = TestMedia.NewFolder();
            var clip = Path.Combine(source, "game.mp4");
            File.WriteAllText(clip, "video");
            File.WriteAllText(Path.ChangeExtension(clip, ".tempo"), "data");
            var plain = TestMedia.NewFolder();
            var withData = TestMedia.NewFolder();

            // The second argument says whether to copy the .tempo data as well; Guid.Empty is the
            // parent id.
            var item = await TempoFunctions.ImportFile(clip, false, Guid.Empty, CancellationToken.None, plain);
            await TempoFunctions.ImportFile(clip, true, Guid.Empty, CancellationToken.None, withData);

            Assert.Equal(Path.Combine(plain, "game.mp4"), item.FullPath);
            // With the flag off, only the clip is copied.
            Assert.False(File.Exists(Path.Combine(plain, "game.tempo")));
            Assert.Equal("data", File.ReadAllText(Path.Combine(withData, "game.tempo")));
            // game.mp4 already exists in the destination, so importing it again throws.
            await Assert.ThrowsAsync<Exception>(() => TempoFunctions.ImportFile(clip, false, Guid.Empty, CancellationToken.None, plain));
        }

        [Fact]
        public void BackupAndMd5()
        {
            var library = TestMedia.NewFolder();
            Directory.CreateDirectory(Path.Combine(library, "sub"));
            File.WriteAllText(Path.Combine(library, "sub", "one.tempo"), "abc");

            // BackupTempoFiles writes into a TempoBackup folder on the real Desktop of the user
            // running the tests, keeping each file's subfolder path relative to the library.
            TempoFunctions.BackupTempoFiles(library);

            var backup = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "TempoBackup", "sub", "one.tempo");
            Assert.Equal("abc", File.ReadAllText(backup));
            // CalculateMd5 returns the digest as a lowercase hex string; the expected value is the
            // digest of the three bytes "abc" written above.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", TempoFunctions.CalculateMd5(backup));
            // A missing file raises FileNotFoundException rather than returning an empty digest.
            Assert.Throws<FileNotFoundException>(() => TempoFunctions.CalculateMd5(backup + ".missing"));
        }

        [Fact]
        public void CrossPlatformPathFindsTheClipBesideTheTempoFile()
        {
            var folder = TestMedia.NewFolder();
            var tempo = Path.Combine(folder, "game.tempo");
            File.WriteAllText(Path.Combine(folder, "game.mp4"), "");

            // A stored Windows-style path resolves to the file of the same name beside the .tempo
            // file.
            Assert.Equal(Path.Combine(folder, "game.mp4"), TempoFunctions.GetCrossPlatFormFilePath("C:/Users/coach/Videos/game.mp4", tempo));
            // When the stored file name is not found, the clip is looked up by the .tempo file's
            // base name with the stored extension: "renamed.mp4" resolves to game.mp4.
            Assert.Equal(Path.Combine(folder, "game.mp4"), TempoFunctions.GetCrossPlatFormFilePath("/old/place/renamed.mp4", tempo));
            // With a .mov extension, neither other.mov nor game.mov exists beside the .tempo file,
            // so resolution throws.
            Assert.Throws<FileNotFoundException>(() => TempoFunctions.GetCrossPlatFormFilePath("/old/other.mov", tempo));
        }
    }

    /// <summary>
    /// Playlist tests cover opening media as plays, saving and reloading playlists, legacy
    /// conversion, renumbering, column merging, field discovery, column storage and CSV export.
    /// </summary>
    public class PlaylistTests
    {
        /// <summary>
        /// Builds a play with CreateNewEvent at the given in point, then writes each (key, value)
        /// pair into PlayData; a repeated key keeps its last value.
        /// </summary>
        static Play NewPlay(string source, double inPoint, params (string, object)[] data)
        {
            var play = TempoFunctions.CreateNewEvent(inPoint, source);
            foreach (var (key, value) in data)
            {
                play.PlayData[key] = value;
            }
            return play;
        }

        [Fact]
        public async Task MediaFileOpensAsOnePlayAndSavesItsPlaylist()
        {
            var clip = TestMedia.Clip(TestMedia.NewFolder(), "game.mp4");

            // With no .tempo beside it, the bare clip opens as one play spanning the generated
            // clip (2 s), and a .tempo file is written for it.
            var plays = await TempoFunctions.GetPlaysFromFile(clip);

            var play = Assert.Single(plays);
            Assert.Equal("game.001", play.PlayName);
            Assert.Equal(2.0, play.Views[0].OutPoint, 1);
            Assert.True(File.Exists(Path.ChangeExtension(clip, ".tempo")));
        }

        [Fact]
        public async Task SavedPlaylistLoadsBackWithPlaysViewsAndData()
        {
            var folder = TestMedia.NewFolder();
            var clip = TestMedia.Clip(folder, "game.mp4");
            // Data values of three types (long, string, double) are used so the reload can show
            // that each comes back with its type.
            var first = NewPlay(clip, 0.5, ("Down", 1L), ("Formation", "Trips"));
            first.Views[0].OutPoint = 1;
            first.Views[0].Camera = "SL";
            first.Views.Add(new TempoMediaObject(clip) { InPoint = 0.5, OutPoint = 1, Camera = "EZ" });
            var second = NewPlay(clip, 1.2, ("Gain", 7.5));
            second.Views[0].OutPoint = 2;
            // The plays are passed in reverse order; renumbering sorts them by in point, so the
            // 0.5 s play becomes game.001 and the 1.2 s play becomes game.002.
            TempoFunctions.SavePlaylist(TempoFunctions.RenameAndRenumberPlays(new[] { second, first }));

            var plays = await TempoFunctions.GetPlaysFromFile(clip);

            Assert.Equal(new[] { "game.001", "game.002" }, plays.Select(p => p.PlayName));
            // The first play keeps both of its views, in the order they were added.
            Assert.Equal(new[] { "SL", "EZ" }, plays[0].Views.Select(v => v.Camera));
            Assert.Equal(1.0, plays[0].Views[1].OutPoint);
            Assert.Equal(1.2, plays[1].Views[0].InPoint);
            Assert.Equal("Trips", plays[0].PlayData["Formation"]);
            // JSON integers are read back as Int64, so the value is stored as 1L to compare equal
            // after the round trip.
            Assert.Equal(1L, plays[0].PlayData["Down"]);
            Assert.Equal(7.5, plays[1].PlayData["Gain"]);
        }

        [Fact]
        public async Task FrameNumberPlaylistIsConvertedAndBackedUp()
        {
            var folder = TestMedia.NewFolder();
            var clip = TestMedia.Clip(folder, "old.mp4");
            // A legacy playlist with frame-number positions (StartPosition, Duration), a Windows
            // source path and no FileVersion field.
            var legacy = "[{\"PlayNumber\":1,\"PlayName\":\"old.001\",\"Views\":[{\"Source\":\"C:\\\\Video\\\\old.mp4\",\"StartPosition\":25,\"Camera\":\"SL\",\"Duration\":0}],\"PlayData\":{\"Down\":\"2\"}}]";
            File.WriteAllText(Path.Combine(folder, "old.tempo"), legacy);

            var plays = await TempoFunctions.GetPlaysFromFile(clip);

            var view = Assert.Single(Assert.Single(plays).Views);
            // StartPosition 25 is a frame number; at the generated clip's 25 fps it becomes an
            // InPoint of 1.0 s.
            Assert.Equal(1.0, view.InPoint, 2);
            Assert.Equal(3.0, view.OutPoint, 1);
            Assert.Equal("2", plays[0].PlayData["Down"]);
            // A converted file is rewritten in the new format, and the original is kept in
            // TempoBackups next to the settings file.
            Assert.Contains("FileVersion", File.ReadAllText(Path.Combine(folder, "old.tempo")));
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(TempoSettings.SettingsPath), "TempoBackups", "old.tempo")));

            var other = TestMedia.Clip(folder, "other.mp4");
            // Pointing the legacy views at a clip name that is not beside the file makes the
            // conversion fail.
            var unreadable = legacy.Replace("old.mp4", "gone.mov");
            File.WriteAllText(Path.Combine(folder, "other.tempo"), unreadable);
            // On failure the clip opens like a bare clip, as one play ending at 2 s.
            Assert.Equal(2.0, Assert.Single(Assert.Single(await TempoFunctions.GetPlaysFromFile(other)).Views).OutPoint, 1);
            // The unconverted file is left exactly as it was.
            Assert.Equal(unreadable, File.ReadAllText(Path.Combine(folder, "other.tempo")));
        }

        [Fact]
        public void RenumberOrdersByInPointAndNamesFromTheSource()
        {
            // Numbering follows the sorted position across all sources, not per source: the play
            // at 3 s becomes a.001 and the play at 9 s becomes b.002.
            var plays = TempoFunctions.RenameAndRenumberPlays(new[] { NewPlay("/v/b.mp4", 9), NewPlay("/v/a.mp4", 3) });
            Assert.Equal(new[] { "a.001", "b.002" }, plays.Select(p => p.PlayName));
            // A new event's OutPoint stays -1 until it is set.
            Assert.Equal(-1, plays[0].Views[0].OutPoint);
        }

        [Fact]
        public void MergeColumnsOverwritesOnlyWhenAsked()
        {
            // Builds new plays for each call, so the two merges never share play objects.
            Play[] Plays() => new[] { NewPlay("/v/a.mp4", 0, ("Old", "x"), ("New", "keep")), NewPlay("/v/a.mp4", 1, ("Old", "y")), NewPlay("/v/a.mp4", 2, ("New", "gone")) };

            var kept = TempoFunctions.MergeColumns(Plays(), "Old", "New", false).ToList();
            var overwritten = TempoFunctions.MergeColumns(Plays(), "Old", "New", true).ToList();

            // Without overwrite, play 1 keeps "keep", play 2 gets "y" copied from Old, and play 3
            // has no Old, so its own "gone" stays.
            Assert.Equal(new object[] { "keep", "y", "gone" }, kept.Select(p => p.PlayData["New"]));
            Assert.Equal(new object[] { "x", "y" }, overwritten.Take(2).Select(p => p.PlayData["New"]));
            // With overwrite, New takes Old's value where Old exists; play 3 has no Old and loses
            // its New key entirely.
            Assert.False(overwritten[2].PlayData.ContainsKey("New"));
        }

        [Fact]
        public void FieldsThatNoColumnDefinesAreFound()
        {
            var plays = new List<Play> { NewPlay("/v/a.mp4", 0, ("Down", 1), ("Weather", "Rain"), ("Empty", null)) };

            // Of the play's three keys, Down is a default column and Empty holds null, so only
            // Weather is reported as a new field.
            Assert.Equal(new[] { "Weather" }, TempoFunctions.UpdateFields(TempoFunctions.LoadDefaultColumns(), plays));
            // The field names are matched to column names ignoring case: "down" matches "Down", so
            // only Weather is undefined.
            var undefined = Assert.Single(TempoFunctions.GetUndefinedColumns(new[] { "down", "Weather" }, new[] { "Down" }));
            Assert.Equal("Weather", undefined.FieldName);
            Assert.True(undefined.MarkUndefined);
        }

        [Fact]
        public void ColumnsSaveAndLoadWithoutTheNameColumn()
        {
            var file = Path.Combine(Path.GetDirectoryName(TempoSettings.SettingsPath), "tempocolumns.json");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Removing the columns file makes LoadColumns throw FileNotFoundException instead of
            // falling back to the defaults.
            File.Delete(file);
            Assert.Throws<FileNotFoundException>(() => TempoFunctions.LoadColumns());

            var columns = TempoFunctions.LoadDefaultColumns();
            // A Name column is added after the defaults, and one visibility flag is changed so the
            // save has something to keep.
            columns.Add(new TempoColumn("Name", UnboundColumnType.String, true, 0));
            columns[1].IsVisible = false;
            TempoFunctions.SaveFields(columns);
            var loaded = TempoFunctions.LoadColumns();

            // Only the first 18 columns, the defaults, come back, so SaveFields leaves out the
            // added Name column.
            Assert.Equal(18, loaded.Count);
            // Comparing the JSON of both lists checks every serialized property, including the
            // changed IsVisible.
            Assert.Equal(JsonConvert.SerializeObject(columns.Take(18)), JsonConvert.SerializeObject(loaded));
            // The create-events columns are all read-only and hidden from the column chooser.
            Assert.All(TempoFunctions.LoadCreateEventsColumns(), c => Assert.False(c.AllowEditing || c.ShowInColumnChooser));
        }

        [Fact]
        public void CsvHasAHeaderAndARowPerPlay()
        {
            var file = Path.Combine(TestMedia.NewFolder(), "plays.csv");
            // The Name column is given but does not appear in the CSV header.
            var columns = new List<TempoColumn> { new("Name", UnboundColumnType.String, true, 0), new("Down", UnboundColumnType.Integer, true, 1), new("Call", UnboundColumnType.String, true, 2) };

            TempoFunctions.CreateCsvFile(new List<Play> { NewPlay("/v/a.mp4", 0, ("Down", 3), ("Call", "Go, left")), NewPlay("/v/a.mp4", 1) }, columns, file);

            // A value that contains a comma is quoted, and a play with no data still gets a row
            // made of empty fields.
            Assert.Equal(new[] { "Down,Call", "3,\"Go, left\"", "," }, File.ReadAllLines(file));
        }
    }

    /// <summary>
    /// Media probing on generated clips, and settings persistence through the shared settings file.
    /// </summary>
    public class MediaAndSettingsTests
    {
        [Fact]
        public void MediaInfoReadsAGeneratedClip()
        {
            var folder = TestMedia.NewFolder();
            var clip = TestMedia.Clip(folder, "probe.mp4", 3);
            // The probe runs under a culture with a comma as the decimal separator, so the parsed
            // numbers must not depend on the current culture.
            using var culture = TestMedia.CommaDecimalCulture();
            var info = new ZalvaVex.Core.MediaInfo.StreamInfo(clip);

            Assert.Equal(160, info.VideoStream.Width);
            // FrameRate_Num / FrameRate_Den is integer division; 25/1 gives 25.
            Assert.Equal(25, info.VideoStream.FrameRate_Num / info.VideoStream.FrameRate_Den);
            Assert.Equal((25.0, 3.0), (info.VideoStream.FrameRate, info.VideoStream.Duration));
            Assert.Single(info.AudioStreams);
            // A 3 s clip at 25 fps has 3 × 25 = 75 frames.
            Assert.Equal(75, MediaInfoTool.GetFrameCount(clip));
            Assert.Equal(3.0, MediaInfoTool.GetDuration(clip), 1);
            Assert.Equal(1.0, MediaInfoTool.GetDuration(TestMedia.Clip(folder, "probe.ts", 1)), 1);
            // -to 1.54 equals OutPoint 1.5 plus one 25 fps frame of 0.04 s.
            Assert.StartsWith("-ss 0.5 -to 1.54s ", new TempoMediaObject(clip) { InPoint = 0.5, OutPoint = 1.5, MediaProperties = info }.GetFFMpegInputString());

            var many = Path.Combine(folder, "many.mkv");
            // Builds an mkv with one video stream and 600 mapped copies of the same silent mono
            // audio stream.
            TestMedia.Run("ffmpeg", "-v error -y -f lavfi -i testsrc=duration=0.2:size=64x48:rate=25 -f lavfi -i anullsrc=r=8000:cl=mono -t 0.2 -map 0:v "
                + string.Concat(Enumerable.Repeat("-map 1:a ", 600)) + $"-c:v libx264 -c:a pcm_s16le \"{many}\"");
            // The probe runs on a separate task with a 60 s limit, so a hang fails the test
            // instead of blocking it; 601 is 1 video stream plus 600 audio streams.
            var streams = Task.Run(() => MediaInfoTool.GetMediaStreams(many));
            Assert.True(streams.Wait(TimeSpan.FromSeconds(60)), "the probe of a file with 600 audio streams hangs");
            Assert.Equal(601, streams.Result.Count);
        }

        [Fact]
        public void SettingsSaveAndLoad()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(TempoSettings.SettingsPath));
            // With no settings file, LoadSettings falls back to "Tempo Library" under the user's
            // Videos folder and writes the file.
            File.Delete(TempoSettings.SettingsPath);
            TempoSettings.LoadSettings();
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Tempo Library"), TempoSettings.LibraryPath);
            Assert.True(File.Exists(TempoSettings.SettingsPath));

            TempoSettings.LibraryPath = "/videos/team";
            TempoSettings.DefaultSkipLength = 7.5;
            TempoSettings.HasMigrated = true;
            TempoSettings.DefaultControllerName = "Xbox Wireless Controller";
            TempoSettings.SaveSettings();
            // The values are changed in memory after saving, so the load must overwrite them from
            // the file.
            TempoSettings.LibraryPath = "changed";
            TempoSettings.DefaultControllerName = "changed";
            TempoSettings.LoadSettings();

            Assert.Equal("/videos/team", TempoSettings.LibraryPath);
            Assert.Equal(7.5, TempoSettings.DefaultSkipLength);
            Assert.True(TempoSettings.HasMigrated);
            Assert.Equal("Xbox Wireless Controller", TempoSettings.DefaultControllerName);

            // The app's own settings folder is the old folder's path too: a first start keeps what it holds.
            var testSettings = TempoSettings.SettingsPath;
            // Points SettingsPath at the app's own folder under LocalApplicationData and writes a
            // columns file there before any settings exist.
            TempoSettings.SettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalvaVex", "temposettings.json");
            Directory.CreateDirectory(Path.GetDirectoryName(TempoSettings.SettingsPath));
            File.Delete(TempoSettings.SettingsPath);
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(TempoSettings.SettingsPath), "tempocolumns.json"), "[]");
            TempoSettings.LoadSettings();
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(TempoSettings.SettingsPath), "tempocolumns.json")));
            Assert.True(File.Exists(TempoSettings.SettingsPath));
            // Restores the test settings path so later tests read and write their own file again.
            TempoSettings.SettingsPath = testSettings;
        }
    }
}
