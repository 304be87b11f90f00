/*
 * Handles editing of text cells in the playlist table and saves each finished edit. EditingBegan
 * raises the main view controller's editing flag, and EditingEnded always lowers it. In between,
 * the edited text is trimmed and stored in the selected play's PlayData under the column
 * identifier. The column is then widened to fit, and the whole playlist is converted and saved.
 * The owner must set TableView, since EditingEnded does nothing without it.
 */
using System;
using AppKit;
using Foundation;
using NLog;
using ObjCRuntime;
using ZalvaVex.Core;
using ZalvaVex.Mac.Events;
using ZalvaVex.Mac.Models;

namespace ZalvaVex.Mac
{
    public class TempoTextFieldDelegate: NSTextFieldDelegate
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// EditingEnded indexes Plays by the table's selected row, so that row picks the play to
        /// update.
        /// </summary>
        private PlaylistDataSource DataSource;
        private ViewController MainViewController;

        public NSTableView TableView { get; set; }

        public TempoTextFieldDelegate(PlaylistDataSource playlistDataSource, ViewController mainViewController)
        {
            DataSource = playlistDataSource;
            MainViewController = mainViewController;
        }

        public override bool DoCommandBySelector(NSControl control, NSTextView textView, Selector commandSelector)
        {
            if (commandSelector.Name == "noop:") // Return key has been pressed (makes it so table cell doesnt flicker to colored bar)
            {
                return true;
            }
            return false;
        }

        public override void EditingBegan(NSNotification notification)
        {
            try
            {
                MainViewController.TableViewInEditingMode = true;
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        public override void EditingEnded(NSNotification notification)
        {
            try
            {
                // With no table or no selected row there is no play to update; the finally block
                // still clears the editing flag.
                if (TableView == null || TableView.SelectedRow == -1)
                {
                    return;
                }

                NSTextField textField = notification.Object as NSTextField;
                NSTableColumn column = TableView.TableColumns()[TableView.ColumnForView(textField)];

                // Only space characters are trimmed, from both ends; tabs and other whitespace
                // stay.
                string trimmedString = textField.StringValue.TrimEnd(' ').TrimStart(' ');
                textField.StringValue = trimmedString;

                if (DataSource.Plays != null)
                {
                    // Empty text removes the column's entry, and other text updates the entry or
                    // adds a new one. Empty text for a column with no entry falls through to the
                    // last branch and stores an empty string.
                    if (string.IsNullOrEmpty(textField.StringValue) && DataSource.Plays[(int)TableView.SelectedRow].PlayData.ContainsKey(column.Identifier))
                    {
                        DataSource.Plays[(int)TableView.SelectedRow].PlayData.Remove(column.Identifier);
                    }
                    else if (DataSource.Plays[(int)TableView.SelectedRow].PlayData.ContainsKey(column.Identifier))
                    {
                        DataSource.Plays[(int)TableView.SelectedRow].PlayData[column.Identifier] = textField.StringValue;
                    }
                    else
                    {
                        DataSource.Plays[(int)TableView.SelectedRow].PlayData.Add(column.Identifier, textField.StringValue);
                    }
                }

                // The column grows to the text width plus 8 points when it is too narrow, and it
                // never shrinks.
                if (column.Width < textField.AttributedStringValue.Size.Width)
                {
                    column.Width = textField.AttributedStringValue.Size.Width + 8;
                }

                // Every play in AllPlays is converted and saved, not just the edited one, so the
                // saved file reflects all rows.
                var convertedPlays = new System.Collections.Generic.List<Core.Models.Play>();

                foreach (PlayMac play in DataSource.AllPlays)
                {
                    convertedPlays.Add(play.ConvertToWinPlay());
                }

                TempoFunctions.SavePlaylist(convertedPlays, false);

                ((PlaylistDelegate)TableView.Delegate).TempoFileNeedsCleanup = false;
            }
            catch (Exception e)
            {
                Logger.Error(TableView.SelectedRow + " SelectedRowIndex. Error: " + e);
            }
            finally
            {
                // Pairs with EditingBegan, so the flag is cleared even when the update or the save
                // fails.
                MainViewController.TableViewInEditingMode = false;
            }
        }
    }
}
