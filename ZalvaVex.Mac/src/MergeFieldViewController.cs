/*
 * Lets the user pick a target field for SourceColumnName and choose whether to overwrite.
 * ViewDidLoad fills a table with the stored columns minus "Name". OK records TargetColumnName and
 * OverwriteData, raises SheetAccepted, then dismisses through Presentor. Cancel raises
 * SheetCanceled and dismisses. The presenter reads the two results in its SheetAccepted handler,
 * since they are set only just before it is raised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AppKit;
using Foundation;
using NLog;
using ZalvaVex.Core;
using ZalvaVex.Core.Models;

namespace ZalvaVex.Mac
{
    [Register("MergeFieldViewController")]
    public partial class MergeFieldViewController : NSViewController
    {
        static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// OkButtonAction indexes this list with the table's selected row, so row order must match
        /// Fields order.
        /// </summary>
        FieldsDataSource fieldsDataSource;

        #region Computed Properties

        public string SourceColumnName { get; set; }
        public string TargetColumnName { get; private set; }
        public bool OverwriteData { get; private set; }
        public NSViewController Presentor { get; set; }
        public EventHandler SheetAccepted;
        public EventHandler SheetCanceled;

        #endregion

        #region Constructors

        // Called when created from unmanaged code
        public MergeFieldViewController(IntPtr handle) : base(handle)
        {
        }

        #endregion

        #region Public Methods

        public override void ViewDidLoad()
        {
            try
            {
                fieldsDataSource = new FieldsDataSource();
                var columns = TempoFunctions.LoadColumns();
                var nameCol = columns.FirstOrDefault(x => x.FieldName == "Name");
                columns.Remove(nameCol);
                fieldsDataSource.Fields = columns;
                FieldsTableView.DataSource = fieldsDataSource;
                MergeFieldDelegate fieldsDelegate = new MergeFieldDelegate(fieldsDataSource);
                FieldsTableView.Delegate = fieldsDelegate;
            }
            catch (Exception ex)
            {
                // Load errors are only logged, with no alert shown.
                Logger.Error(ex);
            }
        }

        public override void ViewWillAppear()
        {
            ColumnNameLabel.StringValue = SourceColumnName;
        }

        internal void RaiseSheetAccepted()
        {
            SheetAccepted?.Invoke(this, EventArgs.Empty);
        }

        internal void RaiseSheetCanceled()
        {
            SheetCanceled?.Invoke(this, EventArgs.Empty);
        }

        partial void CancelButtonAction(NSObject sender)
        {
            RaiseSheetCanceled();
            Presentor.DismissViewController(this);
        }

        partial void OkButtonAction(NSObject sender)
        {
            // With no selection, OK does nothing and the sheet stays open.
            if (FieldsTableView.SelectedRow < 0)
                return;
            TargetColumnName = fieldsDataSource.Fields[Convert.ToInt32(FieldsTableView.SelectedRow)].FieldName;
            // Only On counts. Off and Mixed both give false.
            if (OverwriteCheckBox.State == NSCellStateValue.On)
                OverwriteData = true;
            else
                OverwriteData = false;
            RaiseSheetAccepted();
            Presentor.DismissViewController(this);
        }

        #endregion
    }
}
