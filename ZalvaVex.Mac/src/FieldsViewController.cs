/*
 * Edits the column definitions loaded by TempoFunctions, minus the reserved "Name" column, in a
 * table backed by FieldsDataSource. Selecting a row through FieldsDelegate fills the name field
 * and type pop-up, and records initFieldName/initFieldType as the baseline. Each edit is compared
 * with that baseline to show OK/Cancel and lock the table. Add appends a placeholder and holds the
 * view in new-field mode until OK or Cancel. OK and Delete persist the whole list with SaveFields
 * and send RefreshColumns to "mainviewcontroller".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AppKit;
using Foundation;
using NLog;
using ZalvaVex.Core;
using ZalvaVex.Core.Enumerators;
using ZalvaVex.Core.Models;
using ZalvaVex.Mac.Events;

namespace ZalvaVex.Mac
{
    [Register("FieldsViewController")]
    public partial class FieldsViewController : NSViewController
    {
        static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Baseline name of the selected field. It is used both to detect edits and to find the
        /// column to update, so it must equal a FieldName in the list. It is emptied while a new
        /// field is being edited.
        /// </summary>
        string initFieldName = "";
        /// <summary>
        /// Holds the enum's default value until a row is first selected.
        /// </summary>
        UnboundColumnType initFieldType;
        /// <summary>
        /// True from AddFieldAction until OK or Cancel. While it is set, the table is disabled and
        /// a second Add is refused.
        /// </summary>
        bool isNewField = false;
        /// <summary>
        /// The placeholder added by AddFieldAction. OkAction compares it by reference so that it
        /// does not count as its own duplicate.
        /// </summary>
        TempoColumn newField;
        public FieldsDataSource fieldsDataSource = new FieldsDataSource();

        #region Constructors

        // Called when created from unmanaged code
        public FieldsViewController(IntPtr handle) : base(handle)
        {
        }

        #endregion

        #region Methods

        public override void ViewWillAppear()
        {
            // Needs the view to already be in a window, and runs on every appearance.
            View.Window.Identifier = "FieldsWindow";
        }

        public override void ViewDidLoad()
        {
            try
            {
                fieldsDataSource = new FieldsDataSource();
                var columns = TempoFunctions.LoadColumns();
                // The reserved column is kept out of the editable list, and OkAction also refuses
                // that name for new fields.
                var nameCol = columns.FirstOrDefault(x => x.FieldName == "Name");
                columns.Remove(nameCol);
                fieldsDataSource.Fields = columns;
                FieldsDelegate fieldsDelegate = new FieldsDelegate(fieldsDataSource, this);
                fieldsDelegate.SelectedFieldChanged += FieldsDelegate_SelectedFieldChanged;
                FieldsTableView.Delegate = fieldsDelegate;
                FieldsTableView.DataSource = fieldsDataSource;
                // Fires on each edit, so OK/Cancel visibility follows typing as it happens.
                FieldNameTextField.Changed += FieldNameTextField_Changed;
                // Hidden until an edit makes the controls differ from the baseline.
                OkButton.Hidden = true;
                CancelButton.Hidden = true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                ViewController.ShowAlertBox(NSAlertStyle.Critical, "Error loading fields." + "\n\nError: " + ex.Message, "Error", AlertButtons.OK);
            }
        }

        /// <summary>
        /// Shows OK/Cancel and disables the table while there are unsaved differences, so another
        /// row cannot be picked mid-edit. Example: baseline "Age", typing "Ages" shows the buttons,
        /// and typing back to "Age" with the same type hides them.
        /// </summary>
        void FieldNameTextField_Changed(object sender, EventArgs e)
        {
            // Same test as DropDownMenuAction with the operands reordered. Keep both in step.
            if (isNewField || initFieldName != FieldNameTextField.StringValue || FieldTypeDropDown.TitleOfSelectedItem != initFieldType.ToString())
            {
                OkButton.Hidden = false;
                CancelButton.Hidden = false;
                FieldsTableView.Enabled = false;
            }
            else
            {
                OkButton.Hidden = true;
                CancelButton.Hidden = true;
                FieldsTableView.Enabled = true;
            }
        }

        void FieldsDelegate_SelectedFieldChanged(object sender, FieldChangedEventArgs e)
        {
            try
            {
                // A null name means no row is selected, so the editors are cleared and disabled.
                if (e.FieldName == null)
                {
                    FieldNameTextField.StringValue = "";
                    DeleteFieldButton.Enabled = false;
                    FieldNameTextField.Enabled = false;
                    FieldTypeDropDown.Enabled = false;
                }
                else
                {
                    if (isNewField == false)
                    {
                        // Must run before the baseline and text field are overwritten. It compares
                        // the old baseline with the text still showing the previous row, which
                        // persists a pending rename of that row.
                        SaveIfChanged();
                        initFieldName = e.FieldName;
                        initFieldType = e.FieldType;
                    }
                    else
                    {
                        // Makes the placeholder's name differ from the baseline, so it counts as
                        // changed.
                        initFieldName = "";
                    }
                    FieldNameTextField.Enabled = true;
                    FieldNameTextField.StringValue = e.FieldName;
                    FieldTypeDropDown.Enabled = true;
                    // Selects by title, which requires pop-up titles to equal enum member names.
                    FieldTypeDropDown.SelectItem(e.FieldType.ToString());
                    DeleteFieldButton.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Changes only the name. It finds the column by its old baseline name, renames it,
        /// reloads, saves and notifies. If no column has that name, nothing happens. Exceptions go
        /// to the caller, which logs them.
        /// </summary>
        void SaveIfChanged()
        {
            try
            {
                if (initFieldName != FieldNameTextField.StringValue)
                {
                    var column = fieldsDataSource.Fields.FirstOrDefault(x => x.FieldName == initFieldName);
                    if (column != null)
                    {
                        column.FieldName = FieldNameTextField.StringValue;
                        FieldsTableView.ReloadData();
                        TempoFunctions.SaveFields(fieldsDataSource.Fields);
                        TempoMessenger.SendNotification(this, new Message(Command.RefreshColumns, null), "mainviewcontroller");
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        partial void AddFieldAction(NSObject sender)
        {
            try
            {
                // Only one placeholder may exist at a time.
                if (isNewField)
                {
                    ViewController.ShowAlertBox(NSAlertStyle.Informational, "You are already editing a new field. Please cancel or save the current field and try again.", "Cannot Add New Field", AlertButtons.OK);
                    return;
                }
                isNewField = true;
                // The fourth argument is the current count, which equals the index the column
                // takes once appended. For example, with 5 fields it is 5.
                newField = new TempoColumn("New Field", UnboundColumnType.String, true, fieldsDataSource.Fields.Count, true, false);
                fieldsDataSource.Fields.Add(newField);
                FieldsTableView.ReloadData();
                // After Add the new column is last, so RowCount - 1 selects it.
                FieldsTableView.SelectRow(FieldsTableView.RowCount - 1, false);
                FieldsTableView.ScrollRowToVisible(FieldsTableView.SelectedRow);
                // The table is locked and Delete is disabled, so the placeholder can leave only
                // through OK or Cancel.
                FieldsTableView.Enabled = false;
                DeleteFieldButton.Enabled = false;
                OkButton.Hidden = false;
                CancelButton.Hidden = false;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                ViewController.ShowAlertBox(NSAlertStyle.Critical, "Error adding the new field." + "\n\nError: " + ex.Message, "Error", AlertButtons.OK);
            }
        }

        partial void CancelAction(NSObject sender)
        {
            try
            {
                // The table is disabled in new-field mode, so the selected row is still the
                // placeholder being removed.
                if (isNewField)
                {
                    fieldsDataSource.Fields.RemoveAt(Convert.ToInt32(FieldsTableView.SelectedRow));
                    FieldsTableView.ReloadData();
                    isNewField = false;
                    newField = null;
                    FieldNameTextField.StringValue = "";
                    FieldNameTextField.Enabled = false;
                    FieldTypeDropDown.Enabled = false;
                    FieldTypeDropDown.SelectItem(0);
                }
                else if (initFieldName != "")
                {
                    FieldTypeDropDown.SelectItem(initFieldType.ToString());
                    FieldNameTextField.StringValue = initFieldName;
                }
                OkButton.Hidden = true;
                CancelButton.Hidden = true;
                FieldsTableView.Enabled = true;
                // Returns keyboard focus to the re-enabled table.
                View.Window.MakeFirstResponder(FieldsTableView);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                ViewController.ShowAlertBox(NSAlertStyle.Critical, "Error canceling." + "\n\nError: " + ex.Message, "Error", AlertButtons.OK);
            }
        }

        partial void DeleteFieldAction(NSObject sender)
        {
            try
            {
                // No selection gives -1. SelectedRow is a native integer, hence the conversion
                // below.
                if (FieldsTableView.SelectedRow == -1)
                    return;
                // The row is removed and saved at once, without confirmation.
                fieldsDataSource.Fields.RemoveAt(Convert.ToInt32(FieldsTableView.SelectedRow));
                FieldsTableView.ReloadData();
                TempoFunctions.SaveFields(fieldsDataSource.Fields);
                FieldNameTextField.StringValue = "";
                FieldNameTextField.Enabled = false;
                FieldTypeDropDown.Enabled = false;
                DeleteFieldButton.Enabled = false;
                TempoMessenger.SendNotification(this, new Message(Command.RefreshColumns, null), "mainviewcontroller");
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                ViewController.ShowAlertBox(NSAlertStyle.Critical, "Error deleting the field." + "\n\nError: " + ex.Message, "Error", AlertButtons.OK);
            }
        }

        partial void DropDownMenuAction(NSObject sender)
        {
            // Mirrors FieldNameTextField_Changed so that either control can toggle OK/Cancel.
            if (isNewField || FieldTypeDropDown.TitleOfSelectedItem != initFieldType.ToString() || initFieldName != FieldNameTextField.StringValue)
            {
                OkButton.Hidden = false;
                CancelButton.Hidden = false;
                FieldsTableView.Enabled = false;
            }
            else
            {
                OkButton.Hidden = true;
                CancelButton.Hidden = true;
                FieldsTableView.Enabled = true;
            }
        }

        partial void HelpButtonClicked(NSObject sender)
        {
            NameHelpLabel.Hidden = !NameHelpLabel.Hidden;
            TypeHelpLabel.Hidden = !TypeHelpLabel.Hidden;
        }

        partial void OkAction(NSObject sender)
        {
            try
            {
                if (isNewField)
                {
                    // The duplicate test uses case-sensitive ==, so "age" is allowed beside "Age".
                    // The reserved check below lowercases, so every casing of "name" is rejected.
                    if (fieldsDataSource.Fields.Count(x => x != newField && x.FieldName == FieldNameTextField.StringValue) > 0)
                    {
                        ViewController.ShowAlertBox(NSAlertStyle.Warning, "This field already exists. Please rename this one or press cancel to remove it.", "Warning", AlertButtons.OK);
                        return;
                    }
                    if (FieldNameTextField.StringValue.ToLower() == "name")
                    {
                        ViewController.ShowAlertBox(NSAlertStyle.Warning, "'Name' is a reserved field and cannot be used. Please use a different name", "Warning", AlertButtons.OK);
                        return;
                    }
                    newField.FieldName = FieldNameTextField.StringValue;
                    newField.FieldType = (UnboundColumnType)Enum.Parse(typeof(UnboundColumnType), FieldTypeDropDown.TitleOfSelectedItem);
                    // The placeholder has been in the list since Add, so saving the list writes
                    // it.
                    TempoFunctions.SaveFields(fieldsDataSource.Fields);
                    isNewField = false;
                    newField = null;
                }
                else
                {
                    // An unchanged name matches itself, so that match is excused. Example: keeping
                    // "Age" passes, but renaming to "City" when City exists is blocked.
                    if (fieldsDataSource.Fields.Count(x => x.FieldName == FieldNameTextField.StringValue) > 0
                        && initFieldName != FieldNameTextField.StringValue)
                    {
                        ViewController.ShowAlertBox(NSAlertStyle.Warning, "This targeted field already exists. Please rename this one to continue", "Warning", AlertButtons.OK);
                        return;
                    }
                    var column = fieldsDataSource.Fields.FirstOrDefault(x => x.FieldName == initFieldName);
                    if (column != null)
                    {
                        column.FieldName = FieldNameTextField.StringValue;
                        column.FieldType = (UnboundColumnType)Enum.Parse(typeof(UnboundColumnType), FieldTypeDropDown.TitleOfSelectedItem);
                        // Name and type are written before asking. If the user declines the type
                        // change, both are rolled back and the method returns without saving,
                        // leaving OK/Cancel visible. Pure renames skip the prompt.
                        if (column.FieldType != initFieldType
                            && ViewController.ShowAlertBox(NSAlertStyle.Informational, "You are changing the data type of this field. This can cause data change/loss from the conversion. Are you sure you wish to continue?", "Confirm Action", AlertButtons.YesNo) == AlertResult.No)
                        {
                            column.FieldType = initFieldType;
                            column.FieldName = initFieldName;
                            FieldTypeDropDown.SelectItem(column.FieldType.ToString());
                            return;
                        }
                        TempoFunctions.SaveFields(fieldsDataSource.Fields);
                    }
                }
                // The new baseline comes from the controls, so later edits compare against what
                // was just applied.
                initFieldName = FieldNameTextField.StringValue;
                initFieldType = (UnboundColumnType)Enum.Parse(typeof(UnboundColumnType), FieldTypeDropDown.TitleOfSelectedItem);
                FieldsTableView.ReloadData();
                FieldsTableView.Enabled = true;
                OkButton.Hidden = true;
                CancelButton.Hidden = true;
                // Runs after either branch, including when no column matched the baseline.
                TempoMessenger.SendNotification(this, new Message(Command.RefreshColumns, null), "mainviewcontroller");
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                ViewController.ShowAlertBox(NSAlertStyle.Critical, "Error: " + ex.Message, "Error", AlertButtons.OK);
            }
        }

        #endregion
    }
}
