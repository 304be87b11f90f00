/*
 * Wraps one EncodingJob so a Cocoa view can bind to its progress. The constructor builds the job
 * from the options and plays and subscribes to its progress and finished events. Progress reports
 * are copied on the main thread into exported, key-value-observed properties. When the job
 * finishes, the view model passes the event on, switches the button from "Cancel" to "Remove" and
 * detaches from the job. Start begins encoding. Cancel stops a running job, then raises RemoveJob
 * in either state.
 */
using System;
using System.Collections.Generic;
using AppKit;
using Foundation;
using static ZalvaVex.Mac.NLogger;
using ZalvaVex.Core.Encoding;
using ZalvaVex.Core.Events;
using ZalvaVex.Core.Models;

namespace ZalvaVex.Mac.Models {
    [Register("EncodingJobViewModel")]
    public class EncodingJobViewModel : NSObject {

        private string _statusTitle,
            _statusBody;
        private double _percentDone,
            _currentValue,
            _maxValue;
        private string _buttonText;
        private EncodingJob EncodingJob;

		#region Events

		public event EventHandler<FileEncodedEventArgs> EncodingFinished;
        public event EventHandler RemoveJob;
		#endregion
		#region Constructors

		public EncodingJobViewModel (EncodingOptions encodingOptions, List<Play> plays)
		{
            EncodingJob = new EncodingJob(encodingOptions, plays);
            EncodingJob.ProgressUpdated += EncodingJob_ProgressUpdated;
            EncodingJob.EncodingFinished += EncodingJob_EncodingFinished;
			
			StatusTitle = "Loading File(s)";
			StatusBody = "Gathering information...";
			// These values hold only until the first progress report overwrites all five progress
			// properties.
			MaxValue = 2;
			CurrentValue = 1;
            ButtonText = "Cancel";
		}

        private void EncodingJob_EncodingFinished(object sender, FileEncodedEventArgs e)
        {
            try
            {
                // Listeners hear of the finish on the job's own thread, before the button text
                // changes and before the job is detached.
                EncodingFinished?.Invoke(this, e);
                BeginInvokeOnMainThread(() =>
                {
                    // "Remove" is also the flag Cancel reads to skip cancelling a job that has
                    // already finished.
                    ButtonText = "Remove";
                });
                DisposeEncodingJob();
            }
            catch(Exception)
            {
                throw;
            }

        }

        private void EncodingJob_ProgressUpdated(object sender, ProgressReportEventArgs e)
        {
            // The setters raise KVO notifications that AppKit bindings observe, so all five are
            // assigned together on the main thread.
            BeginInvokeOnMainThread(() =>
            {
                StatusTitle = e.Title;
                StatusBody = e.Status;
                CurrentValue = e.CurrentValue;
                MaxValue = e.MaxValue;
                PercentDone = e.PercentComplete;
            });
        }
        #endregion

        #region Computed Properties
        /// <summary>
        /// Each exported property follows the same pattern: the setter brackets the write with
        /// WillChangeValue and DidChangeValue under a key equal to its Export name, so a binding to
        /// that name refreshes. The key strings must stay in step with the Export attributes.
        /// </summary>
        [Export("MaxValue")]
		public double MaxValue {
			get { 
				return _maxValue;
			}
			set { 
				WillChangeValue ("MaxValue");
				_maxValue = value; 
				DidChangeValue ("MaxValue");
			}
		}

		[Export("CurrentValue")]
		public double CurrentValue {
			get { 
				return _currentValue;
			}
			set { 
				WillChangeValue ("CurrentValue");
				_currentValue = value; 
				DidChangeValue ("CurrentValue");
			}
		}

		[Export("StatusTitle")]
		public string StatusTitle {
			get { 
				return _statusTitle;
			}
			set { 
				WillChangeValue ("StatusTitle");
				_statusTitle = value; 
				DidChangeValue ("StatusTitle");
			}
		}

		[Export("StatusBody")]
		public string StatusBody {
			get { 
				return _statusBody;
			}
			set { 
				WillChangeValue ("StatusBody");
				_statusBody = value; 
				DidChangeValue ("StatusBody");
			}
		}

		[Export("PercentDone")]
		public double PercentDone {
			get { 
				return _percentDone;
			}
			set { 
				WillChangeValue ("PercentDone");
				_percentDone = value; 
				DidChangeValue ("PercentDone");
			}
		}

		[Export("ButtonText")]
		public string ButtonText {
			get { 
				return _buttonText;
			}
			set { 
				WillChangeValue ("ButtonText");
				_buttonText = value; 
				DidChangeValue ("ButtonText");
			}
		}
		#endregion
        
		public void Cancel ()
		{
            if(ButtonText != "Remove")
            {
                // The job reports until it has cleaned up; EncodingJob_EncodingFinished lets it go,
                // so a job that has just finished has none left to cancel.
                EncodingJob?.Cancel();
            }
            // The owner is asked to remove the job both when it was cancelled here and when it had
            // already finished.
            RemoveJob?.Invoke(this, new EventArgs());
		}
        
        public void Start ()
        {
            EncodingJob.Start();
        }

        /// <summary>
        /// After this runs, later progress or finish events from the job no longer reach this
        /// object. A second call stops at the null check.
        /// </summary>
        private void DisposeEncodingJob()
        {
            if(EncodingJob == null)
            {
                return;
            }

            EncodingJob.ProgressUpdated -= EncodingJob_ProgressUpdated;
            EncodingJob.EncodingFinished -= EncodingJob_EncodingFinished;

            EncodingJob = null;
        }
	}
}
