/*
 * Event data for progress updates: a title, a status text and a current value measured against a
 * maximum value.
 */
using System;

namespace ZalvaVex.Core.Events
{
    public class ProgressReportEventArgs : EventArgs
    {
        public string Title { get; set; }
        public string Status { get; set; }
        public double MaxValue { get; set; }
        public double CurrentValue { get; set; }

        /// <summary>
        /// Returns a fraction, not a percentage: 25 of 100 gives 0.25, and a MaxValue of 0 yields
        /// Infinity or NaN rather than an exception.
        /// </summary>
        public double PercentComplete {
            get { return CurrentValue / MaxValue; }
        }

        public ProgressReportEventArgs()
        {
        }
        public ProgressReportEventArgs(string title, string status, double maxValue, double currentValue)
        {
            Title = title;
            Status = status;
            MaxValue = maxValue;
            CurrentValue = currentValue;
        }
    }
}
