/*
 * Supplies and fills the playlist table's cells, one text field per play and column, and reacts to
 * selection and column changes on that table. Cell text comes from the shared PlaylistDataSource.
 * Fixed columns show the row number, the name and timecodes taken from each play's first view.
 * Other columns show values stored in the play's PlayData under the column identifier. Blank
 * PlayData entries found while drawing are removed and flagged, and the next handled selection
 * change saves the whole playlist before the player seeks to the chosen play; moving a column
 * saves the new column order and reloads the table.
 */
using System;
using AppKit;
using CoreMedia;
using Foundation;
using NLog;
using ZalvaVex.Core;
using ZalvaVex.Core.Enumerators;
using ZalvaVex.Core.Models;
using ZalvaVex.Mac.Models;

namespace ZalvaVex.Mac
{
    public class PlaylistDelegate : NSTableViewDelegate
    {
        /// <summary>
        /// Reuse identifier passed to MakeView so recycled cells come back from the table's pool;
        /// new fields are given the same value.
        /// </summary>
        private const string CellIdentifier = "PlayCell";

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private PlaylistDataSource DataSource;
        private ViewController MainViewController;
        private TempoTextFieldDelegate tempoTextFieldDelegate;

        /// <summary>
        /// Captured on the first GetViewForItem call; ColumnDidMove reloads through it, so it stays
        /// null until the table has asked for a cell.
        /// </summary>
        private NSTableView TableView;

        /// <summary>
        /// Set by SelectionIsChanging and cleared at the end of SelectionDidChange; only selection
        /// changes preceded by SelectionIsChanging are acted on.
        /// </summary>
        public bool isMouseChange = false;
        /// <summary>
        /// Raised when GetViewForItem removes a blank PlayData entry; SelectionDidChange then saves
        /// the whole playlist and lowers it.
        /// </summary>
        public bool TempoFileNeedsCleanup = false;

        public PlaylistDelegate(PlaylistDataSource datasource, ViewController mainView)
        {
            DataSource = datasource;
            MainViewController = mainView;
            tempoTextFieldDelegate = new TempoTextFieldDelegate(datasource, mainView);
        }

        /// <summary>
        /// Returns the text field for one play and column; any exception is logged, shown in an
        /// alert and answered with a fresh blank editable field, so the table can still draw.
        /// </summary>
        public override NSView GetViewForItem(NSTableView tableView, NSTableColumn tableColumn,
            nint row)
        {
            // This pattern allows you reuse existing views when they are no longer in use.
            // If the returned view is null, you instance up a new view
            // If a non-null view is returned, you modify it enough to reflect the new data
            try
            {
                if (TableView == null)
                {
                    TableView = tableView;
                    tempoTextFieldDelegate.TableView = tableView;
                }
                // A recycled field keeps its editable state, formatter and background from its
                // last use, so the branches below set Editable again and, where they use them, the
                // formatter and background.
                NSTextField view = (NSTextField)tableView.MakeView(CellIdentifier, this);

                var macColumn = tableColumn as MacTempoColumn;

                if (view == null)
                {
                    view = new NSTextField
                    {
                        Identifier = CellIdentifier,
                        BackgroundColor = NSColor.Clear,
                        Bordered = false,
                        Selectable = false,
                        Editable = true,
                        Delegate = tempoTextFieldDelegate
                    };
                }

                // Exact type match, so only MacTempoColumn itself gets a formatter from its
                // ColumnDataType: Integer allows no fractions, Decimal shows one to four fraction
                // digits with the separator always visible, and any other type clears the
                // formatter.
                if (tableColumn.GetType() == typeof(MacTempoColumn))
                {
                    if (macColumn.ColumnDataType == UnboundColumnType.Integer)
                    {
                        view.Cell.Formatter = new IntegerNumberFormatterSubClass
                        {
                            NumberStyle = NSNumberFormatterStyle.None,
                            UsesGroupingSeparator = false,
                            AllowsFloats = false
                        };
                    }
                    else if (macColumn.ColumnDataType == UnboundColumnType.Decimal)
                    {
                        view.Cell.Formatter = new DecimalNumberFormatterSubClass
                        {
                            NumberStyle = NSNumberFormatterStyle.Decimal,
                            MinimumFractionDigits = 1,
                            MaximumFractionDigits = 4,
                            AlwaysShowsDecimalSeparator = true,
                            UsesGroupingSeparator = false,
                            AllowsFloats = true
                        };
                    }
                    else
                    {
                        view.Cell.Formatter = null;
                    }
                }


                switch (tableColumn.Identifier)
                {
                    // IndexOf finds the first position of that play in Plays, so a play listed
                    // once at row 2 shows 3.
                    case "RowNumber":
                        view.Editable = false;

                        view.Alignment = NSTextAlignment.Center;
                        view.Cell.Formatter = null;

                        view.StringValue = (DataSource.Plays.IndexOf(DataSource.Plays[(int)row]) + 1).ToString();
                        break;
                    case "Name":
                        view.Editable = false;
                        view.Cell.Formatter = null;
                        view.StringValue = DataSource.Plays[(int)row].PlayName;
                        break;
                    // Times come from the play's first view and are turned into timecode text; the
                    // column title is assigned each time a cell is built.
                    case "StartPosition":
                        tableColumn.Title = "Start Position";
                        view.Editable = false;
                        view.StringValue =
                            TempoMediaObject.ConvertSecondsToTimecode(DataSource.Plays[(int)row].Views[0].InPoint);
                        break;
                    case "MarkOut":
                        tableColumn.Title = "Mark Out";
                        view.Editable = false;
                        // An OutPoint of -1 marks a play without an out point; the else branch
                        // clears the red again because a recycled field may have been red.
                        if (DataSource.Plays[(int)row].Views[0].OutPoint == -1)
                        {
                            view.BackgroundColor = NSColor.Red;
                            view.StringValue = "Set Out Point";
                        }
                        else
                        {
                            view.BackgroundColor = NSColor.Clear;
                            view.StringValue =
                            TempoMediaObject.ConvertSecondsToTimecode(DataSource.Plays[(int)row].Views[0].OutPoint);
                        }
                        break;
                    case "Duration":
                        view.Editable = false;
                        // OutPoint minus InPoint of the first view, e.g. 25.5 − 10 gives 15.5
                        // seconds before conversion to timecode.
                        view.StringValue = TempoMediaObject.ConvertSecondsToTimecode(DataSource.Plays[(int)row].Views[0].OutPoint - DataSource.Plays[(int)row].Views[0].InPoint);
                        break;
                    default:
                        // User-defined columns read PlayData by column identifier; a missing key
                        // shows an empty cell.
                        if (DataSource.Plays[(int)row].PlayData.ContainsKey(tableColumn.Identifier))
                        {
                            var playData = DataSource.Plays[(int)row].PlayData[tableColumn.Identifier];
                            // Null or empty values are removed and TempoFileNeedsCleanup is set,
                            // so the next handled selection change writes the playlist without
                            // them.
                            if (playData == null || string.IsNullOrEmpty(playData.ToString()))
                            {
                                DataSource.Plays[(int)row].PlayData.Remove(tableColumn.Identifier);
                                TempoFileNeedsCleanup = true;
                                view.StringValue = "";
                            }
                            else
                            {
                                if (macColumn.ColumnDataType == UnboundColumnType.Integer)
                                {
                                    try
                                    {
                                        // A value that will not convert to the column's type is
                                        // removed and shown empty; unlike the blank case, this
                                        // does not set TempoFileNeedsCleanup.
                                        view.StringValue = Convert.ToInt32(playData).ToString();
                                    }
                                    catch (Exception)
                                    {
                                        view.StringValue = "";
                                        DataSource.Plays[(int)row].PlayData.Remove(tableColumn.Identifier);
                                    }
                                }
                                else if (macColumn.ColumnDataType == UnboundColumnType.Decimal)
                                {
                                    try
                                    {
                                        view.StringValue = Convert.ToDouble(playData).ToString();
                                    }
                                    catch (Exception)
                                    {
                                        view.StringValue = "";
                                        DataSource.Plays[(int)row].PlayData.Remove(tableColumn.Identifier);
                                    }
                                }
                                else
                                {
                                    view.StringValue = playData.ToString();
                                }
                            }
                        }
                        else
                        {
                            view.StringValue = "";
                        }
                        // Keep editable
                        view.Editable = true;
                        break;
                }

                // Widens the column to the text width plus 8 points and never narrows it: text 120
                // points wide in a 100-point column makes it 128.
                if (tableColumn.Width < view.AttributedStringValue.Size.Width)
                {
                    tableColumn.Width = view.AttributedStringValue.Size.Width + 8;
                }
                return view;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                ViewController.ShowAlertBox(NSAlertStyle.Warning, "Error creating table cell.\n\nError: " + ex.Message, "Error");
                var view = new NSTextField
                {
                    Identifier = CellIdentifier,
                    BackgroundColor = NSColor.Clear,
                    Bordered = false,
                    Selectable = false,
                    Editable = true
                };
                return view;
            }
        }

        /// <summary>
        /// Columns 0 and 1 stay put; they cannot be dragged, and no column may be dropped into
        /// either position.
        /// </summary>
        public override bool ShouldReorder(NSTableView tableView, nint columnIndex, nint newColumnIndex)
        {
            if (columnIndex == 0 || newColumnIndex == 0 || columnIndex == 1 || newColumnIndex == 1)
                return false;

            return true;
        }

        /// <summary>
        /// While a row is being edited (RowBeingEdited not -1), the change is refused when the
        /// selected row is that edited row, so the selection cannot leave it.
        /// </summary>
        public override bool SelectionShouldChange(NSTableView tableView)
        {
            if (MainViewController.RowBeingEdited != -1)
            {
                return tableView.SelectedRow != MainViewController.RowBeingEdited;
            }
            return true;

        }

        /// <summary>
        /// Acts only when isMouseChange is set and CanCreateEvents is false; otherwise returns at
        /// once.
        /// </summary>
        public override async void SelectionDidChange(NSNotification notification)
        {
            if (!isMouseChange || MainViewController.CanCreateEvents)
            {
                return;
            }



            if (TempoFileNeedsCleanup)
            {
                // Every play in AllPlays is converted with ConvertToWinPlay and saved, so entries
                // removed in GetViewForItem are written out.
                var playList = new System.Collections.Generic.List<Play>();
                foreach (var pm in DataSource.AllPlays)
                {
                    playList.Add(pm.ConvertToWinPlay());
                }
                TempoFunctions.SavePlaylist(playList);
                TempoFileNeedsCleanup = false;
            }



            var clickedTable = (NSTableView)notification.Object;
            // With no row selected the method returns here, and isMouseChange stays set.
            if (clickedTable.SelectedRow == -1)
            {
                return;
            }

            // The play's first view gives the media id that keys TimeRangePlayDictionary and
            // becomes the current media object.
            var mediaObjectId = DataSource.Plays[Convert.ToInt32(clickedTable.SelectedRow)].Views[0].MediaId;

            MainViewController.CurrentMediaObjectId = mediaObjectId;
            var start = MainViewController.TimeRangePlayDictionary[mediaObjectId].Start;
            // Seeks to 1/60 second past the clip start with zero tolerances, so the player lands
            // on that exact time: a start of 12 s gives about 12.017 s.
            var seekToTarget = CMTime.Add(start, new CMTime(1, 60));

            await MainViewController.VideoPlayer.Player.SeekAsync(seekToTarget, CMTime.Zero, CMTime.Zero);
            // The slider maximum and duration label come from the current media object's time
            // range, in seconds.
            var timeRange = MainViewController.TimeRangePlayDictionary[MainViewController.CurrentMediaObjectId];
            var time = timeRange.Duration.Seconds;
            MainViewController.VideoProgressSlider.MaxValue = time;
            MainViewController.DurationLabel.StringValue =
                TempoMediaObject.ConvertSecondsToTimecode(time);
            isMouseChange = false;
        }

        public override void SelectionIsChanging(NSNotification notification)
        {
            if (!MainViewController.CanCreateEvents)
            {
                isMouseChange = true;
            }
        }

        public override void ColumnDidMove(NSNotification notification)
        {
            try
            {
                var tableView = (TempoTableView)notification.Object;
                var tempoColumns = tableView.TableColumns();
                var fields = new System.Collections.Generic.List<TempoColumn>();
                for (var i = 0; i < tempoColumns.Length; i++)
                {
                    // Plain NSTableColumn entries are skipped, and every other column is cast to
                    // MacTempoColumn and saved with its index i among all columns, so skipped
                    // columns still count toward positions.
                    if (tempoColumns[i].GetType() != typeof(NSTableColumn))
                    {
                        var tempoColumn = (MacTempoColumn)tempoColumns[i];
                        var tempoField = new TempoColumn(tempoColumn.Identifier, tempoColumn.ColumnDataType,
                            true, i, true, false);
                        fields.Add(tempoField);
                    }
                }
                TempoFunctions.SaveFields(fields);
                // Uses the TableView captured in GetViewForItem; any exception here, including one
                // from saving, is only logged.
                TableView.ReloadData();

            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

        }
    }}
