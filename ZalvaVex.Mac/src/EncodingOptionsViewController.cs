/*
 * Collects the choices for an encoding job in a sheet, checks the playlist name and destination
 * folder, and hands the result to the controller that presented the sheet. The presenter sets
 * Presentor and subscribes to SheetAccepted or SheetCanceled before showing the sheet. The start
 * button validates the text fields in a fixed order, packs the check boxes and fields into an
 * EncodingOptions, raises SheetAccepted with it and then dismisses the sheet through Presentor.
 * Cancel raises SheetCanceled and dismisses the same way. FilePath is exposed to Objective-C
 * key-value observing under the key filePath.
 */
using System;
using System.IO;
using AppKit;
using Foundation;
using ZalvaVex.Core;
using ZalvaVex.Core.Encoding;
using ZalvaVex.Mac.Events;

namespace ZalvaVex.Mac
{
    [Register("EncodingOptionsViewController")]
    public class EncodingOptionsViewController : NSViewController
    {
        /// <summary>
        /// Backing store for FilePath, written only through the property so that observers are
        /// notified of each change.
        /// </summary>
        private string _filePath;

        public EncodingOptionsViewController(IntPtr handle)
            : base(handle)
        {
        }

        /// <summary>
        /// Raised only after every check in the start button passes, with a
        /// StartEncodingJobEventArgs that wraps the options built from the controls.
        /// </summary>
        public EventHandler<StartEncodingJobEventArgs> SheetAccepted;
        public EventHandler SheetCanceled;

        /// <summary>
        /// The controller that presented this sheet. It must be set before either button is
        /// clicked, because both buttons dismiss the sheet through it.
        /// </summary>
        public NSViewController Presentor { get; set; }

        [Export("filePath")]
        public string FilePath
        {
            get { return _filePath; }
            set
            {
                // The will/did pair around the assignment lets key-value observers and bindings on
                // filePath see the new value; setting the field directly would leave them showing
                // the old one.
                WillChangeValue("filePath");
                _filePath = value;
                DidChangeValue("filePath");
            }
        }

        [Outlet]
        private NSButton exportDataCheckBox { get; set; }

        [Outlet]
        private NSTextField folderPathTextBox { get; set; }

        [Outlet]
        private NSButton multipleFilesCheckBox { get; set; }

        [Outlet]
        private NSTextField playlistNameTextBox { get; set; }

        [Outlet]
        private NSButton removeAudioCheckBox { get; set; }

        [Outlet]
        private NSButton singleFileCheckBox { get; set; }

        [Outlet]
        private NSButton useSoftwareEncodingCheckBox { get; set; }

        [Action("chooseFolderAction:")]
        void chooseFolderAction(NSObject sender)
        {
            try
            {
                // Only the first URL returned is used. A null or empty result leaves the text box
                // as it was, and any exception from the dialog is dropped so the sheet stays open.
                var urls = ViewController.OpenFileDialog(false, true);
                if (urls != null && urls.Length > 0)
                {
                    folderPathTextBox.StringValue = urls[0].Path;
                }
            }
            catch
            {
                // ignore
            }
        }

        [Action("encodingOptionsCancelButton:")]
        void encodingOptionsCancelButton(NSObject sender)
        {
            RaiseSheetCanceled();
            Presentor.DismissViewController(this);
        }

        [Action("encodingOptionsStartButton:")]
        void encodingOptionsStartButton(NSObject sender)
        {
            try
            {
                // The checks run in this order and each one stops at its own alert. The sheet
                // stays open and no event is raised until all of them pass.
                if (string.IsNullOrEmpty(playlistNameTextBox.StringValue) || string.IsNullOrEmpty(folderPathTextBox.StringValue))
                {
                    ViewController.ShowAlertBox(NSAlertStyle.Informational, "You must specify a playlist name and save destination", "Error", AlertButtons.OK);
                    return;
                }

                // The tilde is refused by its own check, ahead of the general filename test, and
                // it gets its own message.
                if (playlistNameTextBox.StringValue.Contains("~"))
                {
                    ViewController.ShowAlertBox(NSAlertStyle.Informational, "Invalid filename. Tempo utilizes the ~ character internally and could result in errors. Please change the file name to exclude the ~ character.", "Error", AlertButtons.OK);
                    return;
                }

                // Path.GetInvalidFileNameChars depends on the platform, so the set of refused
                // symbols follows the running system.
                var invalidChars = Path.GetInvalidFileNameChars();
                if (playlistNameTextBox.StringValue.IndexOfAny(invalidChars) >= 0)
                {
                    ViewController.ShowAlertBox(NSAlertStyle.Informational, "Invalid filename. Please check for invalid symbols", "Error", AlertButtons.OK);
                    return;
                }

                // This looks for a folder named after the playlist inside the destination. With
                // destination /out and name Game1, the job is refused if /out/Game1 already
                // exists.
                if (Directory.Exists(Path.Combine(folderPathTextBox.StringValue, playlistNameTextBox.StringValue)))
                {
                    ViewController.ShowAlertBox(NSAlertStyle.Informational, "A folder with the same name as the new playlist already exists in the destination folder directory. Change either the destination folder or the playlist name and try again", "Error", AlertButtons.OK);
                    return;
                }

                // Each check box counts as true only when its state is fully On. The
                // multiple-files box is not read here.
                EncodingOptions options = new EncodingOptions()
                {
                    RemoveAudio = removeAudioCheckBox.State == NSCellStateValue.On,
                    CreateSingleFile = singleFileCheckBox.State == NSCellStateValue.On,
                    ExportData = exportDataCheckBox.State == NSCellStateValue.On,
                    UseSoftwareEncoding = useSoftwareEncodingCheckBox.State == NSCellStateValue.On,
                    PlaylistName = playlistNameTextBox.StringValue,
                    FilePath = folderPathTextBox.StringValue
                };
                // The event is raised before dismissal, so handlers run while the sheet is still
                // presented.
                RaiseSheetAccepted(options);
                Presentor.DismissViewController(this);
            }
            catch (Exception e)
            {
                // Any failure while building or handing off the options ends here, including one
                // thrown by a SheetAccepted handler. In that case Dismiss is skipped and the sheet
                // stays open.
                ViewController.ShowAlertBox(NSAlertStyle.Critical, "Error setting encoding options\n\nError: " + e.Message, "Error", AlertButtons.OK);
            }
        }

        [Action("ExportTypeChanged:")]
        private void ExportTypeChanged(NSObject sender)
        {
            // A sender with tag 0 clears the multiple-files box, and any other tag clears the
            // single-file box, so both choices can't stay on after a click. The sender's own state
            // is left as the click set it.
            if (((NSButton)sender).Tag == 0)
            {
                multipleFilesCheckBox.State = NSCellStateValue.Off;
            }
            else
            {
                singleFileCheckBox.State = NSCellStateValue.Off;
            }
        }

        internal void RaiseSheetAccepted(EncodingOptions encodingOptions)
        {
            // The null-conditional invoke makes raising the event with no subscriber a no-op.
            SheetAccepted?.Invoke(this, new StartEncodingJobEventArgs(encodingOptions));
        }

        internal void RaiseSheetCanceled()
        {
            SheetCanceled?.Invoke(this, EventArgs.Empty);
        }

        void ReleaseDesignerOutlets()
        {
            // Each outlet's native wrapper is disposed and the property nulled, so a second call
            // does nothing.
            if (exportDataCheckBox != null)
            {
                exportDataCheckBox.Dispose();
                exportDataCheckBox = null;
            }

            if (multipleFilesCheckBox != null)
            {
                multipleFilesCheckBox.Dispose();
                multipleFilesCheckBox = null;
            }

            if (playlistNameTextBox != null)
            {
                playlistNameTextBox.Dispose();
                playlistNameTextBox = null;
            }

            if (removeAudioCheckBox != null)
            {
                removeAudioCheckBox.Dispose();
                removeAudioCheckBox = null;
            }

            if (singleFileCheckBox != null)
            {
                singleFileCheckBox.Dispose();
                singleFileCheckBox = null;
            }

            if (useSoftwareEncodingCheckBox != null)
            {
                useSoftwareEncodingCheckBox.Dispose();
                useSoftwareEncodingCheckBox = null;
            }

            if (folderPathTextBox != null)
            {
                folderPathTextBox.Dispose();
                folderPathTextBox = null;
            }
        }
    }
}
