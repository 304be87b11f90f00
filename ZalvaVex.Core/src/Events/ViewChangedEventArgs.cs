/*
 * Event data holding a single TempoMediaObject reference for handlers of a view change.
 */
using System;
using ZalvaVex.Core.Models;

namespace ZalvaVex.Core.Events
{
    public class ViewChangedEventArgs : EventArgs
    {
        public TempoMediaObject NewMediaObject;

        public ViewChangedEventArgs(TempoMediaObject newMediaObject)
        {
            NewMediaObject = newMediaObject;
        }
    }
}
