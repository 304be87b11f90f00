using Foundation;

namespace ZalvaVex.Mac
{
    partial class FieldTypeSheetController
    {
        [Outlet]
        AppKit.NSTextField DecimalHelpLabel { get; set; }

        [Outlet]
        AppKit.NSTextField FieldNameLabel { get; set; }

        [Outlet]
        AppKit.NSPopUpButton FieldTypeDropDown { get; set; }

        [Outlet]
        AppKit.NSTextField IntegerHelpLabel { get; set; }

        [Outlet]
        AppKit.NSTextField StringHelpLabel { get; set; }

        [Action("CancelButtonClicked:")]
        partial void CancelButtonClicked(NSObject sender);

        [Action("HelpButton:")]
        partial void HelpButton(NSObject sender);

        [Action("OkButtonClicked:")]
        partial void OkButtonClicked(NSObject sender);

        void ReleaseDesignerOutlets()
        {
            if (FieldNameLabel != null)
            {
                FieldNameLabel.Dispose();
                FieldNameLabel = null;
            }

            if (FieldTypeDropDown != null)
            {
                FieldTypeDropDown.Dispose();
                FieldTypeDropDown = null;
            }

            if (StringHelpLabel != null)
            {
                StringHelpLabel.Dispose();
                StringHelpLabel = null;
            }

            if (IntegerHelpLabel != null)
            {
                IntegerHelpLabel.Dispose();
                IntegerHelpLabel = null;
            }

            if (DecimalHelpLabel != null)
            {
                DecimalHelpLabel.Dispose();
                DecimalHelpLabel = null;
            }
        }
    }
}
