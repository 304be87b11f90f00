/*
 * Shows a field name in a sheet and lets the user pick a column type for it from a pop-up. The
 * presenter sets FieldName and Presentor before showing the sheet, and ViewWillAppear copies
 * FieldName into the label. OK parses the chosen title into FieldType, raises SheetAccepted and
 * then dismisses through Presentor. Cancel raises SheetCanceled and dismisses.
 */
using System;
using System.Linq;
using AppKit;
using Foundation;
using ZalvaVex.Core.Enumerators;

namespace ZalvaVex.Mac
{
    [Register("FieldTypeSheetController")]
    public partial class FieldTypeSheetController : NSViewController
    {
        #region Computed Properties

        public string FieldName { get; set; }
        public UnboundColumnType FieldType { get; set; }
        /// <summary>
        /// Must be set before either button is pressed, because both handlers call
        /// DismissViewController on it.
        /// </summary>
        public NSViewController Presentor { get; set; }
        public EventHandler SheetAccepted;
        public EventHandler SheetCanceled;

        #endregion

        #region Constructors

        // Called when created from unmanaged code
        public FieldTypeSheetController(IntPtr handle) : base(handle)
        {
        }

        public FieldTypeSheetController()
        {
        }

        #endregion

        #region Methods

        public override void ViewWillAppear()
        {
            base.ViewWillAppear();
            try
            {
                FieldNameLabel.StringValue = FieldName;
            }
            catch (Exception)
            {
                throw;
            }
        }

        internal void RaiseSheetAccepted()
        {
            SheetAccepted?.Invoke(this, EventArgs.Empty);
        }

        internal void RaiseSheetCanceled()
        {
            SheetCanceled?.Invoke(this, EventArgs.Empty);
        }

        partial void CancelButtonClicked(NSObject sender)
        {
            RaiseSheetCanceled();
            Presentor.DismissViewController(this);
        }

        partial void HelpButton(NSObject sender)
        {
            // Each label flips on its own, so the three stay in step only if they start in the
            // same state.
            StringHelpLabel.Hidden = !StringHelpLabel.Hidden;
            IntegerHelpLabel.Hidden = !IntegerHelpLabel.Hidden;
            DecimalHelpLabel.Hidden = !DecimalHelpLabel.Hidden;
        }

        partial void OkButtonClicked(NSObject sender)
        {
            // Enum.Parse needs the item title to match an UnboundColumnType member name exactly.
            // Otherwise it throws before the event is raised.
            FieldType = (UnboundColumnType)Enum.Parse(typeof(UnboundColumnType), FieldTypeDropDown.TitleOfSelectedItem);
            // FieldType is assigned first, so SheetAccepted handlers read the new value.
            RaiseSheetAccepted();
            Presentor.DismissViewController(this);
        }

        #endregion
    }
}
