using Foundation;

namespace ZalvaVex.Mac
{
    partial class FieldsViewController
    {
        [Outlet]
        AppKit.NSButton CancelButton { get; set; }

        [Outlet]
        AppKit.NSButton DeleteFieldButton { get; set; }

        [Outlet]
        AppKit.NSTextField FieldNameTextField { get; set; }

        [Outlet]
        AppKit.NSTableView FieldsTableView { get; set; }

        [Outlet]
        AppKit.NSPopUpButton FieldTypeDropDown { get; set; }

        [Outlet]
        AppKit.NSTextField NameHelpLabel { get; set; }

        [Outlet]
        AppKit.NSButton OkButton { get; set; }

        [Outlet]
        AppKit.NSTextField TypeHelpLabel { get; set; }

        [Action("AddFieldAction:")]
        partial void AddFieldAction(NSObject sender);

        [Action("CancelAction:")]
        partial void CancelAction(NSObject sender);

        [Action("DeleteFieldAction:")]
        partial void DeleteFieldAction(NSObject sender);

        [Action("DropDownMenuAction:")]
        partial void DropDownMenuAction(NSObject sender);

        [Action("HelpButtonClicked:")]
        partial void HelpButtonClicked(NSObject sender);

        [Action("OkAction:")]
        partial void OkAction(NSObject sender);

        void ReleaseDesignerOutlets()
        {
            if (CancelButton != null)
            {
                CancelButton.Dispose();
                CancelButton = null;
            }

            if (DeleteFieldButton != null)
            {
                DeleteFieldButton.Dispose();
                DeleteFieldButton = null;
            }

            if (FieldNameTextField != null)
            {
                FieldNameTextField.Dispose();
                FieldNameTextField = null;
            }

            if (FieldsTableView != null)
            {
                FieldsTableView.Dispose();
                FieldsTableView = null;
            }

            if (FieldTypeDropDown != null)
            {
                FieldTypeDropDown.Dispose();
                FieldTypeDropDown = null;
            }

            if (OkButton != null)
            {
                OkButton.Dispose();
                OkButton = null;
            }

            if (NameHelpLabel != null)
            {
                NameHelpLabel.Dispose();
                NameHelpLabel = null;
            }

            if (TypeHelpLabel != null)
            {
                TypeHelpLabel.Dispose();
                TypeHelpLabel = null;
            }
        }
    }
}
