/*
 * Drives the main window. ViewDidLoad wires the library outline, the playlist, filter and export
 * job tables to their sources and delegates, registers for messenger commands, loads columns and
 * the library, and hooks game controllers. LoadPlaylist lays every view of the plays end to end in
 * one composition and records each view's place in TimeRangePlayDictionary by MediaId.
 * CurrentMediaObjectId names the view being played, and seeking, the slider, event marking and
 * remote commands all read its range, so the dictionary must be rebuilt whenever the plays change.
 * Library actions change files on disk and then rebuild the tree with LoadLibrary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AppKit;
using AVFoundation;
using AVKit;
using CoreFoundation;
using CoreMedia;
using Foundation;
using GameController;
using NLog;
using ZalvaVex.Core;
using ZalvaVex.Core.Enumerators;
using ZalvaVex.Core.Models;
using ZalvaVex.Core.Remotes;
using ZalvaVex.Mac.Events;
using ZalvaVex.Mac.Models;

namespace ZalvaVex.Mac
{
    /// <summary>
    /// The main window: the library outline, the playlist table, the player, the filter and the export jobs.
    /// </summary>
    [Register("ViewController")]
    public class ViewController : NSViewController
    {
        static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        SystemTreeDataSource systemTreeDataSource;
        PlaylistDataSource playlistDataSource;
        PlaylistDelegate playlistDelegate;
        FilterColumnDataSource filterColumnDataSource;
        /// <summary>
        /// The column whose filter dialog is open. The LoadFilterData command sets it, and
        /// ApplyFilterAction reads it.
        /// </summary>
        string filterColumnName;
        /// <summary>
        /// The columns last built by LoadColumns, including the ones flagged MarkUndefined. The
        /// field sheets save only the columns that are not flagged.
        /// </summary>
        List<TempoColumn> playlistColumns = new List<TempoColumn>();
        public GameControllerHandler Remote { get; private set; }
        public List<EncodingJobViewModel> EncodingJobs { get; } = new List<EncodingJobViewModel>();

        /// <summary>
        /// Starts at -1, which lies outside any valid row index.
        /// </summary>
        public nint RowBeingEdited { get; set; } = -1;
        /// <summary>
        /// When true, LoadColumns shows the create-events column set, and the new event and mark
        /// out actions run. ToggleCreateEventsAction flips it.
        /// </summary>
        public bool CanCreateEvents { get; set; }
        /// <summary>
        /// The MediaId of the view the player is in, used as the key into TimeRangePlayDictionary.
        /// </summary>
        public Guid CurrentMediaObjectId { get; set; }
        /// <summary>
        /// Maps each view's MediaId to the span it takes inside the composition, not inside its
        /// source file. LoadPlaylist rebuilds it.
        /// </summary>
        public Dictionary<Guid, CMTimeRange> TimeRangePlayDictionary { get; } = new Dictionary<Guid, CMTimeRange>();
        public bool TableViewInEditingMode { get; set; }
        /// <summary>
        /// The checked rows of the open filter dialog. ApplyFilterAction passes a copy of them to
        /// the data source.
        /// </summary>
        public List<FilterColumnData> FilterColumnCriteria { get; set; } = new List<FilterColumnData>();

        [Outlet]
        public NSOutlineView SystemTreeOutlineView { get; set; }

        [Outlet]
        public TempoTableView PlaylistTableView { get; set; }

        [Outlet]
        public AVPlayerView VideoPlayer { get; set; }

        [Outlet]
        public VideoSlider VideoProgressSlider { get; set; }

        [Outlet]
        public NSTextField DurationLabel { get; set; }

        [Outlet]
        public NSView FilterView { get; set; }

        [Outlet]
        public NSTableView FilterTableView { get; set; }

        [Outlet]
        public NSTableView EncodingJobsTableView { get; set; }

        public ViewController(IntPtr handle) : base(handle)
        {
        }

        public PlaylistDataSource PlaylistDataSource => playlistDataSource;

        public override void ViewDidLoad()
        {
            try
            {
                // The player starts with no item. LoadPlaylist gives it one later.
                VideoPlayer.Player = new AVPlayer();
                // Every tenth of a second on the main queue, the slider shows the time within the
                // current view: composition time minus the view's start. At 47.3 s into a view
                // that starts at 40 s, it shows 7.3. The slider is left alone while
                // ShouldUpdateSliderValue is false or the current view has no range.
                VideoPlayer.Player.AddPeriodicTimeObserver(new CMTime(1, 10), DispatchQueue.MainQueue, time =>
                {
                    if (VideoProgressSlider.ShouldUpdateSliderValue && TimeRangePlayDictionary.TryGetValue(CurrentMediaObjectId, out var range))
                    {
                        VideoProgressSlider.DoubleValue = time.Seconds - range.Start.Seconds;
                    }
                });

                systemTreeDataSource = new SystemTreeDataSource();
                SystemTreeOutlineView.DataSource = systemTreeDataSource;
                SystemTreeOutlineView.Delegate = new SystemTreeDelegate(systemTreeDataSource);
                SystemTreeOutlineView.Menu.Delegate = new SystemTreeMenuDelegate(SystemTreeOutlineView);

                playlistDataSource = new PlaylistDataSource();
                playlistDelegate = new PlaylistDelegate(playlistDataSource, this);
                PlaylistTableView.DataSource = playlistDataSource;
                PlaylistTableView.Delegate = playlistDelegate;
                PlaylistTableView.HeaderView.Menu.Delegate = new PlaylistMenuDelegate { CanOpenMenu = true };

                filterColumnDataSource = new FilterColumnDataSource();
                FilterTableView.DataSource = filterColumnDataSource;
                FilterTableView.Delegate = new FilterColumnDelegate(this, filterColumnDataSource);
                FilterView.Menu = new NSMenu { Delegate = new FilterMenuDelegate(playlistDataSource) };

                // Both get the same EncodingJobs list, so StartEncodingJob only has to add to it
                // and reload.
                EncodingJobsTableView.DataSource = new EncodingJobsDataSource(EncodingJobs);
                EncodingJobsTableView.Delegate = new EncodingJobsDelegate(EncodingJobs);

                // Other screens reach this controller through the messenger under this name. A
                // later registration under the same name would replace this one.
                TempoMessenger.Register("mainviewcontroller", MessageReceived);

                // LoadColumns reads playlistDataSource, so it must run after the data source is
                // created above.
                LoadColumns();
                LoadLibrary();

                // The notification handles controllers that connect later, and the loop below
                // handles those already connected. ConnectController keeps only the first one.
                GCController.Notifications.ObserveDidConnect((sender, notification) => ConnectController((GCController)notification.Object));
                foreach (var controller in GCController.Controllers)
                {
                    ConnectController(controller);
                }
            }
            catch (Exception ex)
            {
                // A failure at any step is logged and shown, and the wiring after that step does
                // not run.
                Logger.Error(ex);
                ShowAlertBox(NSAlertStyle.Critical, "Error loading the main window.\n\nError: " + ex.Message, "Error");
            }
        }

        /// <summary>
        /// Handles commands sent to "mainviewcontroller" and ignores all others. Data is cast to
        /// the type each command expects, so a payload of another type throws here.
        /// </summary>
        void MessageReceived(object sender, Message message)
        {
            switch (message.Command)
            {
                case Command.RefreshColumns:
                    LoadColumns();
                    break;
                case Command.RefreshLibrary:
                    LoadLibrary();
                    break;
                case Command.SetAudio:
                    // Data says whether audio is on, so the player is muted when it is false.
                    VideoPlayer.Player.Muted = !(bool)message.Data;
                    break;
                case Command.SetCurrentMediaObjectId:
                    CurrentMediaObjectId = (Guid)message.Data;
                    break;
                case Command.LoadFilterData:
                    filterColumnName = (string)message.Data;
                    filterColumnDataSource.Data = playlistDataSource.GetFilterDialogData(filterColumnName);
                    // The criteria start as the rows already checked in the freshly loaded dialog
                    // data.
                    FilterColumnCriteria = filterColumnDataSource.Data.Where(x => x.IsChecked).ToList();
                    filterColumnDataSource.ReloadData();
                    break;
            }
        }

        #region Library

        /// <summary>
        /// This is async void, so callers do not wait for it, and cloud libraries may still be
        /// loading when the caller's next line runs. Errors are caught here because they cannot
        /// reach the caller.
        /// </summary>
        public async void LoadLibrary()
        {
            try
            {
                // The local tree replaces the old one first, and cloud libraries are appended to
                // it below.
                systemTreeDataSource.SystemTree = DisplayItemMac.BuildTree(TempoFunctions.LoadLibrary(TempoSettings.LibraryPath));
                // With no user or no subscriptions, the loop does nothing.
                foreach (var library in TempoSettings.User?.LibrarySubscriptions ?? new List<string>())
                {
                    // Each subscription fails on its own. A malformed Guid or a failed load shows
                    // a warning, and the remaining libraries still load.
                    try
                    {
                        systemTreeDataSource.SystemTree.AddRange(DisplayItemMac.BuildTree(await TempoFunctions.LoadCloudLibrary(Guid.Parse(library), Guid.Empty)));
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);
                        ShowAlertBox(NSAlertStyle.Warning, $"Error loading the library {library}.\n\nError: " + ex.Message, "Error");
                    }
                }
                systemTreeDataSource.SortData();
                SystemTreeOutlineView.ReloadData();
                // Expands the first root after sorting.
                SystemTreeOutlineView.ExpandItem(systemTreeDataSource.SystemTree.FirstOrDefault());
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                ShowAlertBox(NSAlertStyle.Critical, "Error loading the library.\n\nError: " + ex.Message, "Error");
            }
        }

        /// <summary>
        /// The item of the row the context menu was opened on.
        /// </summary>
        DisplayItemMac ClickedItem => (DisplayItemMac)SystemTreeOutlineView.ItemAtRow(SystemTreeOutlineView.ClickedRow);

        /// <summary>
        /// The tree items of all selected rows.
        /// </summary>
        IEnumerable<DisplayItemMac> SelectedItems => SystemTreeOutlineView.SelectedRows.Select(row => (DisplayItemMac)SystemTreeOutlineView.ItemAtRow((nint)row));

        [Action("OpenAction:")]
        async void OpenAction(NSObject sender)
        {
            await OpenPlaylist(new[] { ClickedItem.Item.FullPath });
        }

        [Action("PlayAsPlaylistAction:")]
        async void PlayAsPlaylistAction(NSObject sender)
        {
            var item = ClickedItem;
            // A folder plays its direct children that are files and not zips, in child order. Any
            // other clicked item plays the whole selection.
            var files = item.DocumentType == ObjectType.Folder
                ? item.Children.Where(c => c.DocumentType == ObjectType.File && !c.Item.IsZip).Select(c => c.Item.FullPath)
                : SelectedItems.Select(i => i.Item.FullPath);
            await OpenPlaylist(files.ToList());
        }

        [Action("NewFolderAction:")]
        void NewFolderAction(NSObject sender)
        {
            try
            {
                // The new folder is created inside the clicked item, with the clicked item's Id as
                // its parent.
                TempoFunctions.NewFolder(ClickedItem.Item.FullPath, ClickedItem.Item.Id);
                LoadLibrary();
            }
            catch (Exception ex)
            {
                ShowAlertBox(NSAlertStyle.Warning, ex.Message, "Error");
            }
        }

        [Action("RenameAction:")]
        void RenameAction(NSObject sender)
        {
            var item = ClickedItem.Item;
            var sheet = (SheetViewController)Storyboard.InstantiateControllerWithIdentifier("SheetViewController");
            sheet.Presentor = this;
            // The sheet opens with the current name already filled in.
            sheet.DialogResult = item.Name;
            sheet.SheetAccepted += (s, e) =>
            {
                try
                {
                    // A blank or unchanged name closes the sheet and changes nothing.
                    if (string.IsNullOrWhiteSpace(sheet.DialogResult) || sheet.DialogResult == item.Name)
                    {
                        return;
                    }
                    // The new name is placed in the same directory as the item.
                    var destination = Path.Combine(Path.GetDirectoryName(item.FullPath), sheet.DialogResult);
                    if (item.DocumentType == ObjectType.Folder || item.IsZip)
                    {
                        TempoFunctions.MoveDirectory(item.FullPath, destination);
                        if (item.IsZip)
                        {
                            // A zip folder keeps its data as ~<name>.tempo, so the file is renamed
                            // after the folder moves. Renaming Game1 to Final turns ~Game1.tempo
                            // into ~Final.tempo inside the moved folder.
                            File.Move(Path.Combine(destination, "~" + item.Name + ".tempo"), Path.Combine(destination, "~" + sheet.DialogResult + ".tempo"));
                        }
                    }
                    else
                    {
                        // A new name with no extension keeps the old one, so clip.mp4 renamed to
                        // first gives first.mp4. A name that has an extension is used as typed.
                        TempoFunctions.MoveFile(item.FullPath, destination + (Path.HasExtension(sheet.DialogResult) ? "" : Path.GetExtension(item.FullPath)));
                    }
                    LoadLibrary();
                }
                catch (Exception ex)
                {
                    ShowAlertBox(NSAlertStyle.Warning, ex.Message, "Error");
                }
            };
            PresentViewControllerAsSheet(sheet);
        }

        [Action("DeleteAction:")]
        void DeleteAction(NSObject sender)
        {
            // If the clicked row is part of the selection, the whole selection is deleted;
            // otherwise only the clicked item is.
            var items = SelectedItems.Contains(ClickedItem) ? SelectedItems.Select(i => i.Item).ToList() : new List<DisplayItem> { ClickedItem.Item };
            // Nothing is deleted unless Yes is chosen.
            if (ShowAlertBox(NSAlertStyle.Warning, $"Delete {string.Join(", ", items.Select(i => i.Name))}? This cannot be undone.", "Delete", AlertButtons.YesNo) != AlertResult.Yes)
            {
                return;
            }
            try
            {
                // Items are deleted in order. A failure stops at that item and skips the reload.
                items.ForEach(TempoFunctions.DeleteObject);
                LoadLibrary();
            }
            catch (Exception ex)
            {
                ShowAlertBox(NSAlertStyle.Warning, ex.Message, "Error");
            }
        }

        [Action("ImportFileAction:")]
        async void ImportFileAction(NSObject sender)
        {
            var folder = ClickedItem.Item;
            // Files only, and several may be chosen.
            var urls = OpenFileDialog(true, false);
            if (urls == null || urls.Length == 0)
            {
                return;
            }
            // One answer applies to every chosen file.
            var copyData = ShowAlertBox(NSAlertStyle.Informational, "Import the playlist data (.tempo) of these files too?", "Import", AlertButtons.YesNo) == AlertResult.Yes;
            foreach (var url in urls)
            {
                try
                {
                    // Files are imported one at a time. A failing file shows its own warning, and
                    // the rest continue.
                    await TempoFunctions.ImportFile(url.Path, copyData, folder.Id, CancellationToken.None, folder.FullPath);
                }
                catch (Exception ex)
                {
                    ShowAlertBox(NSAlertStyle.Warning, $"{Path.GetFileName(url.Path)}: {ex.Message}", "Error");
                }
            }
            // The tree is rebuilt once, after all files are done.
            LoadLibrary();
        }

        /// <summary>
        /// Several zip files may be picked, but ImportZip uses only the first.
        /// </summary>
        [Action("ImportZipFileAction:")]
        void ImportZipFileAction(NSObject sender) => ImportZip(OpenFileDialog(true, false));

        /// <summary>
        /// Only one already extracted folder can be picked.
        /// </summary>
        [Action("ImportExtractedZipAction:")]
        void ImportExtractedZipAction(NSObject sender) => ImportZip(OpenFileDialog(false, true));

        /// <summary>Extracts a zip (or copies its extracted folder) into the clicked folder, then asks for the order of the camera angles in its data.</summary>
        void ImportZip(NSUrl[] urls)
        {
            if (urls == null || urls.Length == 0)
            {
                return;
            }
            var folder = ClickedItem.Item;
            // Only the first chosen path is used.
            var source = urls[0].Path;
            // The target folder is named after the source without its extension and sits inside
            // the clicked folder, so Game1.zip imported into /lib/Games gives /lib/Games/Game1.
            var destination = Path.Combine(folder.FullPath, Path.GetFileNameWithoutExtension(source));
            // Refusing an existing folder means the cleanup below only ever removes a folder this
            // import created.
            if (Directory.Exists(destination))
            {
                ShowAlertBox(NSAlertStyle.Warning, $"{Path.GetFileName(destination)} already exists", "Error");
                return;
            }
            ImportZipSegueData import;
            List<Play> plays;
            try
            {
                // A file path is extracted as a zip. Anything else is treated as a folder whose
                // whole tree is copied file by file.
                if (File.Exists(source))
                {
                    ZipFile.ExtractToDirectory(source, destination);
                }
                else
                {
                    foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                    {
                        // Each file keeps its path relative to the source, and subfolders are
                        // created as needed.
                        var target = Path.Combine(destination, Path.GetRelativePath(source, file));
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        File.Copy(file, target);
                    }
                }
                // The first .tempo found anywhere in the folder tree is taken as the data.
                var dataPath = Directory.GetFiles(destination, "*.tempo", SearchOption.AllDirectories).FirstOrDefault()
                    ?? throw new FileNotFoundException("The zip holds no .tempo data");
                // The distinct cameras over all views, in first-seen order, become the angles the
                // user sorts.
                plays = LoadZipPlays(dataPath);
                import = new ImportZipSegueData(source, destination, dataPath, plays.SelectMany(p => p.Views).Select(v => v.Camera).Distinct().ToList(), folder.Id);
            }
            catch (Exception ex)
            {
                // Any failure removes the partly filled folder, which did not exist before this
                // import.
                if (Directory.Exists(destination))
                {
                    Directory.Delete(destination, true);
                }
                ShowAlertBox(NSAlertStyle.Warning, ex.Message, "Error");
                return;
            }

            var sheet = (SortAnglesViewController)Storyboard.InstantiateControllerWithIdentifier("SortAnglesViewController");
            sheet.Presentor = this;
            // The sheet is filled with the cameras before it is shown.
            sheet.LoadData(import.SortedAngles);
            sheet.SheetAccepted += (s, e) =>
            {
                foreach (var play in plays)
                {
                    // Each play's views are ordered by their camera's position in the sorted list.
                    // OrderBy is stable, so views with the same camera keep their order, and a
                    // camera missing from the list gets IndexOf -1 and comes first.
                    play.Views = play.Views.OrderBy(v => sheet.Angles.IndexOf(v.Camera)).ToList();
                }
                // The data is written as ~<folder name>.tempo inside the import folder, the name
                // that OpenPlaylist and rename look for.
                TempoDataFile.SavePlaylist(new TempoDataFile(plays, Path.Combine(import.DestinationPath, "~" + Path.GetFileName(import.DestinationPath) + ".tempo")));
                LoadLibrary();
            };
            // Cancelling the sheet removes the whole imported folder.
            sheet.SheetCanceled += (s, e) => Directory.Delete(import.DestinationPath, true);
            PresentViewControllerAsSheet(sheet);
        }

        /// <summary>The plays of a zip's .tempo data, in whichever of its two formats it is saved.</summary>
        static List<Play> LoadZipPlays(string dataPath)
        {
            // The format is chosen by a text search: the quoted word "FileVersion" anywhere in the
            // file selects the timecode loader, and otherwise the frame number loader is used.
            var json = File.ReadAllText(dataPath);
            return json.Contains("\"FileVersion\"") ? TempoFunctions.LoadTempoTimecodeFile(json, dataPath) : TempoFunctions.LoadTempoFrameNumberFile(json, dataPath);
        }

        [Action("RefreshLibraryAction:")]
        void RefreshLibraryAction(NSObject sender) => LoadLibrary();

        /// <summary>
        /// Only reloads the tree, which reads the user's subscriptions again.
        /// </summary>
        [Action("AddLibrariesAction:")]
        void AddLibrariesAction(NSObject sender) => LoadLibrary();

        [Action("DownloadAction:")]
        async void DownloadAction(NSObject sender)
        {
            var item = ClickedItem.Item;
            try
            {
                // The path of FullPath relative to <LocalApplicationData>/ZalvaVex/<CloudPath>.
                var cloudPath = Path.GetRelativePath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalvaVex", item.CloudPath), item.FullPath);
                // Progress is only logged. The returned result sets whether the item is marked as
                // downloaded.
                item.IsDownloaded = await TempoFunctions.DownloadCloudFile(item.CloudPath, cloudPath, item.FullPath,
                    new Progress<Core.Events.ProgressReportEventArgs>(p => Logger.Info($"{p.Status}: {p.CurrentValue}/{p.MaxValue}")));
                // Redraws the outline without rebuilding the tree, so the changed flag shows.
                SystemTreeOutlineView.ReloadData();
            }
            catch (Exception ex)
            {
                ShowAlertBox(NSAlertStyle.Warning, ex.Message, "Error");
            }
        }

        [Action("DeleteLocallyAction:")]
        void DeleteLocallyAction(NSObject sender)
        {
            // Unlike DeleteAction, this asks for no confirmation and does not rebuild the library;
            // it only redraws the outline.
            TempoFunctions.DeleteObject(ClickedItem.Item);
            SystemTreeOutlineView.ReloadData();
        }

        #endregion

        #region Playlist

        /// <summary>
        /// The plays of all files are gathered in order into one playlist. A failing file stops the
        /// whole open before LoadPlaylist, so the current playlist stays as it was.
        /// </summary>
        public async Task OpenPlaylist(IEnumerable<string> files)
        {
            try
            {
                var plays = new List<Play>();
                foreach (var file in files)
                {
                    // An imported zip is a folder whose plays are in its ~<name>.tempo
                    plays.AddRange(Directory.Exists(file) ? LoadZipPlays(Path.Combine(file, "~" + Path.GetFileName(file) + ".tempo")) : await TempoFunctions.GetPlaysFromFile(file));
                }
                LoadPlaylist(plays);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                ShowAlertBox(NSAlertStyle.Warning, "Error opening the playlist.\n\nError: " + ex.Message, "Error");
            }
        }

        /// <summary>Fills the table with the plays and lays their views one after another as the player's item.</summary>
        public void LoadPlaylist(List<Play> plays)
        {
            // Old ranges are cleared first so that no view from a previous playlist keeps a range.
            TimeRangePlayDictionary.Clear();
            var composition = new AVMutableComposition();
            // at is where the next view starts in the composition.
            var at = CMTime.Zero;
            foreach (var view in plays.SelectMany(p => p.Views))
            {
                // Times use a timescale of 600. A view whose OutPoint is before its InPoint gets
                // zero length rather than a negative one.
                var duration = CMTime.FromSeconds(Math.Max(view.OutPoint - view.InPoint, 0), 600);
                // The InPoint-to-OutPoint segment of each view's source is appended at at, and the
                // error result is discarded.
                composition.InsertTimeRange(new CMTimeRange { Start = CMTime.FromSeconds(view.InPoint, 600), Duration = duration }, AVAsset.FromUrl(NSUrl.FromFilename(view.Source)), at, out _);
                // Views of 5 s and 8 s get ranges starting at 0 s and 5 s. The slider and all
                // seeks measure from these starts.
                TimeRangePlayDictionary[view.MediaId] = new CMTimeRange { Start = at, Duration = duration };
                at = CMTime.Add(at, duration);
            }
            VideoPlayer.Player.ReplaceCurrentItemWithPlayerItem(new AVPlayerItem(composition));
            // Audio follows the saved setting each time a playlist loads.
            VideoPlayer.Player.Muted = !TempoSettings.IsAudioEnabled;

            // The table rows share their Views and PlayData with these plays.
            playlistDataSource.SetSource(plays.Select(p => new PlayMac(p)).ToList());
            // Columns are rebuilt because the new plays may bring data fields that no column
            // defines.
            LoadColumns();
            if (plays.Any())
            {
                // Requires the first row's play to have at least one view. The seek task is not
                // awaited.
                _ = SeekToView(playlistDataSource.Plays[0].Views[0].MediaId);
            }
        }

        /// <summary>The table's columns: the saved fields (or the defaults) and the play data fields that none defines, or the create-events columns.</summary>
        public void LoadColumns()
        {
            List<TempoColumn> columns;
            if (CanCreateEvents)
            {
                // Create-events mode uses its own set, with no fields from play data added.
                columns = TempoFunctions.LoadCreateEventsColumns();
            }
            else
            {
                try
                {
                    columns = TempoFunctions.LoadColumns();
                }
                catch (FileNotFoundException)
                {
                    // With no saved column file, the defaults are used and saved so the next load
                    // finds them.
                    columns = TempoFunctions.LoadDefaultColumns();
                    TempoFunctions.SaveFields(columns);
                }
                // Every data key of the plays in AllPlays, with each key counted once.
                var playFields = playlistDataSource.AllPlays.SelectMany(p => p.PlayData.Keys).Distinct();
                columns.AddRange(TempoFunctions.GetUndefinedColumns(playFields, columns.Select(c => c.FieldName)));
            }
            // Kept so that the field sheets can save the defined columns without loading them
            // again.
            playlistColumns = columns;

            // Only MacTempoColumn columns are removed, so any other column in the table stays.
            foreach (var column in PlaylistTableView.TableColumns().OfType<MacTempoColumn>())
            {
                PlaylistTableView.RemoveColumn(column);
            }
            // Columns with a non-negative Index come first, in Index order, followed by the
            // negative ones, because false sorts before true. Indexes 2, -1, 0 come out as 0, 2,
            // -1.
            foreach (var column in columns.OrderBy(c => c.Index < 0).ThenBy(c => c.Index))
            {
                // Invisible fields still get a column; it is only hidden.
                PlaylistTableView.AddColumn(new MacTempoColumn(column.FieldName, column.FieldType, column.MarkUndefined) { Hidden = !column.IsVisible });
            }
            PlaylistTableView.ReloadData();
        }

        /// <summary>
        /// Row numbers index Plays, the rows as the table shows them.
        /// </summary>
        IEnumerable<PlayMac> SelectedPlays => PlaylistTableView.SelectedRows.Select(row => playlistDataSource.Plays[(int)row]);

        /// <summary>
        /// The play that holds the current view, as the data source finds it.
        /// </summary>
        public PlayMac CurrentPlay => playlistDataSource.GetPlayFromMediaId(CurrentMediaObjectId);

        void SavePlaylist()
        {
            // Saves every play in AllPlays, converted back to core plays.
            TempoFunctions.SavePlaylist(playlistDataSource.AllPlays.Select(p => p.ConvertToWinPlay()).ToList());
        }

        /// <summary>Seeks the player to a view and selects its play.</summary>
        public async Task SeekToView(Guid mediaId)
        {
            // An empty or unknown id leaves the player, the slider and the selection unchanged.
            if (mediaId == Guid.Empty || !TimeRangePlayDictionary.ContainsKey(mediaId))
            {
                return;
            }
            CurrentMediaObjectId = mediaId;
            var range = TimeRangePlayDictionary[mediaId];
            // Seeks one sixtieth of a second past the view's start with zero tolerance, so a view
            // that starts at 5 s is shown from about 5.0167 s.
            await VideoPlayer.Player.SeekAsync(CMTime.Add(range.Start, new CMTime(1, 60)), CMTime.Zero, CMTime.Zero);
            // The slider spans only this view, from 0 to its length.
            VideoProgressSlider.MaxValue = range.Duration.Seconds;
            DurationLabel.StringValue = TempoMediaObject.ConvertSecondsToTimecode(range.Duration.Seconds);
            var row = playlistDataSource.GetRowIndex(CurrentPlay);
            // The play's row is selected only when it differs from the current one, and it
            // replaces the selection. A row of -1 selects nothing.
            if (row >= 0 && row != PlaylistTableView.SelectedRow)
            {
                PlaylistTableView.SelectRow(row, false);
            }
        }

        [Action("VideoSliderAction:")]
        async void VideoSliderAction(NSObject sender)
        {
            // The slider value is seconds into the current view, so it is added to the view's
            // start: 3 s into a view that starts at 40 s seeks to 43 s.
            if (TimeRangePlayDictionary.TryGetValue(CurrentMediaObjectId, out var range))
            {
                await VideoPlayer.Player.SeekAsync(CMTime.Add(range.Start, CMTime.FromSeconds(VideoProgressSlider.DoubleValue, 600)), CMTime.Zero, CMTime.Zero);
            }
        }

        [Action("NextViewAction:")]
        async void NextViewAction(NSObject sender) => await SeekToView(playlistDataSource.GetMediaIdOfNextView(CurrentMediaObjectId));

        [Action("PreviousViewAction:")]
        async void PreviousViewAction(NSObject sender) => await SeekToView(playlistDataSource.GetMediaIdOfPreviousView(CurrentMediaObjectId));

        [Action("PlayPauseAction:")]
        void PlayPauseAction(NSObject sender)
        {
            // A rate of 0 means paused. Any other rate, including a reverse scan, pauses.
            if (VideoPlayer.Player.Rate == 0)
            {
                VideoPlayer.Player.Play();
            }
            else
            {
                VideoPlayer.Player.Pause();
            }
        }

        [Action("ToggleCreateEventsAction:")]
        void ToggleCreateEventsAction(NSObject sender)
        {
            CanCreateEvents = !CanCreateEvents;
            // Switches the columns between the normal set and the create-events set.
            LoadColumns();
        }

        /// <summary>A new event at the player's time in the current view's source; the plays are renumbered and saved.</summary>
        [Action("NewEventAction:")]
        void NewEventAction(NSObject sender)
        {
            // The current view must belong to the current play, and nothing happens outside
            // create-events mode.
            var view = CurrentPlay?.Views.FirstOrDefault(v => v.MediaId == CurrentMediaObjectId);
            if (!CanCreateEvents || view == null)
            {
                return;
            }
            var plays = playlistDataSource.AllPlays.Select(p => p.ConvertToWinPlay()).ToList();
            // The new event starts at the player's time converted to a time in the view's source
            // file.
            plays.Add(TempoFunctions.CreateNewEvent(SourceTime(view), view.Source));
            SaveAndReloadEvents(plays);
        }

        /// <summary>The out point of the selected row's event at the player's time in the current view's source; the plays are saved and reloaded.</summary>
        [Action("MarkOutAction:")]
        void MarkOutAction(NSObject sender)
        {
            var view = CurrentPlay?.Views.FirstOrDefault(v => v.MediaId == CurrentMediaObjectId);
            // A selected row is also required.
            if (!CanCreateEvents || view == null || PlaylistTableView.SelectedRow < 0)
            {
                return;
            }
            // Sets the out point on the first view of the selected row's play. That play need not
            // be the one holding the current view. The change goes into the shared Views list,
            // which the conversion below passes on.
            playlistDataSource.Plays[(int)PlaylistTableView.SelectedRow].Views[0].OutPoint = SourceTime(view);
            SaveAndReloadEvents(playlistDataSource.AllPlays.Select(p => p.ConvertToWinPlay()).ToList());
        }

        /// <summary>
        /// Converts composition time back to source time: InPoint plus how far the player is into
        /// the view. With InPoint 120 s, the player at 47 s and the view starting at 40 s, it gives
        /// 127 s. The view must have a range.
        /// </summary>
        double SourceTime(TempoMediaObject view) => view.InPoint + VideoPlayer.Player.CurrentTime.Seconds - TimeRangePlayDictionary[view.MediaId].Start.Seconds;

        /// <summary>Renumbers, saves and reloads the plays; the player stays at its place in the current view.</summary>
        void SaveAndReloadEvents(List<Play> plays)
        {
            // The id and offset are read before LoadPlaylist clears the ranges and replaces the
            // player's item.
            var mediaId = CurrentMediaObjectId;
            // The offset within the current view: the player at 47 s in a view that starts at 40 s
            // gives 7 s.
            var offset = CMTime.FromSeconds(VideoPlayer.Player.CurrentTime.Seconds - TimeRangePlayDictionary[mediaId].Start.Seconds, 600);
            plays = TempoFunctions.RenameAndRenumberPlays(plays);
            TempoFunctions.SavePlaylist(plays);
            // LoadPlaylist starts a seek to the first view; the lines below restore the view and
            // seek to the same offset in its new range. The view's MediaId must still be among the
            // reloaded plays, or the dictionary indexer throws KeyNotFoundException.
            LoadPlaylist(plays);
            CurrentMediaObjectId = mediaId;
            VideoPlayer.Player.Seek(CMTime.Add(TimeRangePlayDictionary[mediaId].Start, offset));
        }

        #endregion

        #region Header menu and filter

        /// <summary>
        /// The column whose header was right-clicked, taken from the index the header menu delegate
        /// records. It is null when that column is not a MacTempoColumn.
        /// </summary>
        MacTempoColumn HeaderMenuColumn => PlaylistTableView.TableColumns()[(int)((PlaylistMenuDelegate)PlaylistTableView.HeaderView.Menu.Delegate).ClickedColumn] as MacTempoColumn;

        [Action("SortAscendingAction:")]
        void SortAscendingAction(NSObject sender) => SortHeaderMenuColumn(true);

        [Action("SortDescendingAction:")]
        void SortDescendingAction(NSObject sender) => SortHeaderMenuColumn(false);

        /// <summary>Sorts by the header menu's column as a click on its header does.</summary>
        void SortHeaderMenuColumn(bool ascending)
        {
            var key = HeaderMenuColumn.SortDescriptorPrototype.Key;
            // Puts this column's key first with the chosen direction and keeps the other sort keys
            // after it, dropping any old entry for the same key. [B asc, A desc] sorted A
            // ascending gives [A asc, B asc].
            PlaylistTableView.SortDescriptors = new[] { new NSSortDescriptor(key, ascending) }.Concat(PlaylistTableView.SortDescriptors.Where(d => d.Key != key)).ToArray();
        }

        [Action("ClearSortAction:")]
        void ClearSortAction(NSObject sender)
        {
            // Each sorted column gives back 30 points of width and loses its sorted flag.
            foreach (var column in PlaylistTableView.TableColumns().OfType<MacTempoColumn>().Where(c => c.IsSorted))
            {
                column.Width -= 30;
                column.IsSorted = false;
            }
            PlaylistTableView.SortDescriptors = new NSSortDescriptor[0];
            playlistDataSource.UpdatePlaylistCriteria();
        }

        [Action("FilterColumnAction:")]
        void FilterColumnAction(NSObject sender)
        {
            FilterView.Hidden = false;
            FilterTableView.ReloadData();
        }

        [Action("ApplyFilterAction:")]
        void ApplyFilterAction(NSObject sender)
        {
            // Passes a copy of the checked rows for the column that LoadFilterData chose last.
            playlistDataSource.SetFilter(filterColumnName, FilterColumnCriteria.ToList());
            FilterView.Hidden = true;
        }

        [Action("ClearAllFiltersAction:")]
        void ClearAllFiltersAction(NSObject sender) => playlistDataSource.RemoveAllFilters();

        [Action("DefineFieldAction:")]
        void DefineFieldAction(NSObject sender)
        {
            var column = HeaderMenuColumn;
            var sheet = (FieldTypeSheetController)Storyboard.InstantiateControllerWithIdentifier("FieldTypeSheetController");
            sheet.Presentor = this;
            sheet.FieldName = column.Identifier;
            sheet.SheetAccepted += (s, e) =>
            {
                // Only defined columns are saved. The new field is appended with Index equal to
                // their count, so after 7 defined fields it gets Index 7 and comes last.
                var fields = playlistColumns.Where(c => !c.MarkUndefined).ToList();
                fields.Add(new TempoColumn(column.Identifier, sheet.FieldType, true, fields.Count));
                TempoFunctions.SaveFields(fields);
                LoadColumns();
            };
            PresentViewControllerAsSheet(sheet);
        }

        [Action("MergeFieldAction:")]
        void MergeFieldAction(NSObject sender)
        {
            var column = HeaderMenuColumn;
            var sheet = (MergeFieldViewController)Storyboard.InstantiateControllerWithIdentifier("MergeFieldViewController");
            sheet.Presentor = this;
            sheet.SourceColumnName = column.Identifier;
            sheet.SheetAccepted += (s, e) =>
            {
                // The converted plays share their PlayData dictionaries with the table's rows, so
                // any changes made to them are what SavePlaylist writes below.
                TempoFunctions.MergeColumns(playlistDataSource.AllPlays.Select(p => p.ConvertToWinPlay()), sheet.SourceColumnName, sheet.TargetColumnName, sheet.OverwriteData);
                SavePlaylist();
                // Field definitions are saved again without the undefined ones, and then the
                // columns are rebuilt.
                TempoFunctions.SaveFields(playlistColumns.Where(c => !c.MarkUndefined).ToList());
                LoadColumns();
            };
            PresentViewControllerAsSheet(sheet);
        }

        #endregion

        #region Export

        [Action("ExportAction:")]
        void ExportAction(NSObject sender)
        {
            // With more than one row selected, only the selection is exported; otherwise every row
            // in the table is.
            var plays = (PlaylistTableView.SelectedRowCount > 1 ? SelectedPlays : playlistDataSource.Plays).Select(p => p.ConvertToWinPlay()).ToList();
            var sheet = (EncodingOptionsViewController)Storyboard.InstantiateControllerWithIdentifier("EncodingOptionsViewController");
            sheet.Presentor = this;
            // The plays are captured when the sheet opens, not when it is accepted.
            sheet.SheetAccepted += (s, e) => StartEncodingJob(new EncodingJobViewModel(e.EncodingOptions, plays));
            PresentViewControllerAsSheet(sheet);
        }

        /// <summary>
        /// Adds the job to the shared list that feeds the jobs table, then starts it.
        /// </summary>
        public void StartEncodingJob(EncodingJobViewModel job)
        {
            EncodingJobs.Add(job);
            // A change to any of the four displayed properties reloads the whole table.
            foreach (var key in new[] { "StatusTitle", "StatusBody", "PercentDone", "ButtonText" })
            {
                job.AddObserver(key, NSKeyValueObservingOptions.New, change => EncodingJobsTableView.ReloadData());
            }
            // The job removes itself from the shared list, and its row disappears on the reload.
            job.RemoveJob += (s, e) =>
            {
                EncodingJobs.Remove(job);
                EncodingJobsTableView.ReloadData();
            };
            EncodingJobsTableView.ReloadData();
            job.EncodingFinished += (s, e) => Logger.Info($"Encoding finished: {e.File}{(e.Canceled ? " (canceled)" : "")}");
            // Start runs on the thread pool, and its task is not kept.
            Task.Run(job.Start);
        }

        #endregion

        #region Remote

        void ConnectController(GCController controller)
        {
            // Only one controller is used at a time; any other that connects is ignored while one
            // is held.
            if (Remote != null)
            {
                return;
            }
            Remote = new GameControllerHandler(controller);
            // Commands are moved to the main thread because they drive the player and the table.
            Remote.CommandChanged += (s, e) => BeginInvokeOnMainThread(() => RemoteCommandReceived(e.Command));
            // Clearing Remote lets the next controller that connects take over.
            Remote.ControllerDisconnected += (s, e) => Remote = null;
        }

        /// <summary>
        /// The player rate saved when a step or scan command starts; NoContext restores it.
        /// </summary>
        float rateBeforePress;

        /// <summary>Runs the player action that a remote command names.</summary>
        public async void RemoteCommandReceived(RemoteCommands command)
        {
            var player = VideoPlayer.Player;
            // Read before any seek, so step commands move from the time of the press.
            var seconds = player.CurrentTime.Seconds;
            switch (command)
            {
                case RemoteCommands.PlayPause:
                    PlayPauseAction(this);
                    break;
                case RemoteCommands.NextMarker:
                    await SeekToView(playlistDataSource.GetMediaIdOfNextView(CurrentMediaObjectId));
                    break;
                case RemoteCommands.PreviousMarker:
                    await SeekToView(playlistDataSource.GetMediaIdOfPreviousView(CurrentMediaObjectId));
                    break;
                case RemoteCommands.ToggleAngle:
                    var play = CurrentPlay;
                    if (play != null && play.Views.Count > 1)
                    {
                        // Cycles to the next view of the play and wraps after the last, so view 3
                        // of 3 goes to view 1. If the current view is not in the play, FindIndex
                        // gives -1 and the first view is chosen.
                        var index = play.Views.FindIndex(v => v.MediaId == CurrentMediaObjectId);
                        await SeekToView(play.Views[(index + 1) % play.Views.Count].MediaId);
                    }
                    break;
                case RemoteCommands.MoveForwardOne:
                case RemoteCommands.MoveBackwardsOne:
                case RemoteCommands.MoveForwardTwelve:
                case RemoteCommands.MoveBackwardsTwelve:
                    rateBeforePress = player.Rate;
                    // Pausing first makes each press move by frames instead of resuming play.
                    player.Pause();
                    // Steps 1 or 12 frames at a fixed 30 per second, in composition time: 12
                    // frames back from 10 s gives 9.6 s. The result never goes below 0.
                    var frames = command == RemoteCommands.MoveForwardOne || command == RemoteCommands.MoveBackwardsOne ? 1 : 12;
                    var sign = command == RemoteCommands.MoveForwardOne || command == RemoteCommands.MoveForwardTwelve ? 1 : -1;
                    player.Seek(CMTime.FromSeconds(Math.Max(0, seconds + sign * frames / 30.0), 600));
                    break;
                case RemoteCommands.MoveForwards:
                case RemoteCommands.MoveBackwards:
                    rateBeforePress = player.Rate;
                    // Scans at twice normal speed, backwards when the rate is negative.
                    player.Rate = command == RemoteCommands.MoveForwards ? 2 : -2;
                    break;
                case RemoteCommands.NoContext:
                    // Restores normal speed if the controller recorded playing before the press,
                    // and otherwise the rate saved at the press.
                    player.Rate = Remote?.PlayerStateBeforeButtonPress == VideoPlayerState.Playing ? 1 : rateBeforePress;
                    break;
            }
        }

        #endregion

        /// <summary>
        /// Shows a modal alert and blocks until a button is pressed.
        /// </summary>
        public static AlertResult ShowAlertBox(NSAlertStyle alertStyle, string bodyText, string title, AlertButtons buttons = AlertButtons.OK)
        {
            var alert = new NSAlert { AlertStyle = alertStyle, InformativeText = bodyText, MessageText = title };
            if (buttons == AlertButtons.YesNo)
            {
                alert.AddButton("Yes");
                alert.AddButton("No");
            }
            else
            {
                alert.AddButton("OK");
            }
            var result = alert.RunModal();
            if (buttons == AlertButtons.YesNo)
            {
                // 1000 is the response of the first added button, which here is Yes; any other
                // response counts as No.
                return result == 1000 ? AlertResult.Yes : AlertResult.No;
            }
            // With the OK button the result is always OK.
            return AlertResult.OK;
        }

        public static NSUrl[] OpenFileDialog(bool canChooseFiles, bool canChooseDirectories)
        {
            var panel = NSOpenPanel.OpenPanel;
            panel.CanChooseFiles = canChooseFiles;
            panel.CanChooseDirectories = canChooseDirectories;
            // Multiple selection is allowed only when files can be chosen, so a folder pick
            // returns a single URL.
            panel.AllowsMultipleSelection = canChooseFiles;
            // 1 is the OK response. Cancelling gives null, which the callers check for.
            return panel.RunModal() == 1 ? panel.Urls : null;
        }
    }
}
