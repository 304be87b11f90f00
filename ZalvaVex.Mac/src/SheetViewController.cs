/*
 * A small sheet that edits one string and reports whether the user accepted or cancelled it. The
 * presenter sets DialogResult and Presentor and subscribes to the events. When the sheet appears,
 * the text box is filled from DialogResult and every edit is copied back, so accept handlers read
 * the edited text from DialogResult. Both buttons raise their event before dismissing through
 * Presentor.
 */
using System;
using AppKit;
using Foundation;

namespace ZalvaVex.Mac
{
    [Register("SheetViewController")]
    public class SheetViewController : NSViewController
    {
        public EventHandler SheetAccepted;
        public EventHandler SheetCanceled;
        public SheetViewController(IntPtr handle)
            : base(handle)
        {
        }

        /// <summary>
        /// Allows the controller to be created in code rather than loaded from a storyboard.
        /// </summary>
        public SheetViewController()
        {

        }

        public NSViewController Presentor { get; set; }

        public string DialogResult { get; set; }

        [Outlet]
        private NSTextField DialogResultTextBox { get; set; }

        [Action("DialogCancelButton:")]
        void DialogCancelButton(NSObject sender)
        {
            RaiseSheetCanceled();
            Presentor.DismissViewController(this);
        }

        [Action("DialogOkButton:")]
        void DialogOkButton(NSObject sender)
        {
            RaiseSheetAccepted();
            Presentor.DismissViewController(this);
        }

        internal void RaiseSheetAccepted()
        {
            SheetAccepted?.Invoke(this, EventArgs.Empty);
        }

        internal void RaiseSheetCanceled()
        {
            SheetCanceled?.Invoke(this, EventArgs.Empty);
        }

        public override void ViewWillAppear()
        {

            base.ViewWillAppear();

            try
            {
                DialogResultTextBox.StringValue = DialogResult;

                // The text is copied on each change, so DialogResult is current when OK is clicked
                // even if the field hasn't ended editing.
                DialogResultTextBox.Changed += (object sender, EventArgs e) =>
                {
                    DialogResult = DialogResultTextBox.StringValue;
                };
            }
            catch
            {
                throw;
            }

        }

        void ReleaseDesignerOutlets()
        {
            if (DialogResultTextBox != null)
            {
                DialogResultTextBox.Dispose();
                DialogResultTextBox = null;
            }
        }
    }
}
