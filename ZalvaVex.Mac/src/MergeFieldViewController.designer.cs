using Foundation;

namespace ZalvaVex.Mac
{
    partial class MergeFieldViewController
    {
        [Outlet]
        AppKit.NSTextField ColumnNameLabel { get; set; }

        [Outlet]
        AppKit.NSTableView FieldsTableView { get; set; }

        [Outlet]
        AppKit.NSButton OverwriteCheckBox { get; set; }

        [Action("CancelButtonAction:")]
        partial void CancelButtonAction(NSObject sender);

        [Action("OkButtonAction:")]
        partial void OkButtonAction(NSObject sender);

        void ReleaseDesignerOutlets()
        {
            if (ColumnNameLabel != null)
            {
                ColumnNameLabel.Dispose();
                ColumnNameLabel = null;
            }

            if (OverwriteCheckBox != null)
            {
                OverwriteCheckBox.Dispose();
                OverwriteCheckBox = null;
            }

            if (FieldsTableView != null)
            {
                FieldsTableView.Dispose();
                FieldsTableView = null;
            }
        }
    }
}
