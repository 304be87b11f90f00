/*
 * Event data pairing a file string with a flag saying whether the work on that file was canceled.
 */
using System;

namespace ZalvaVex.Core.Events
{
    public class FileEncodedEventArgs : EventArgs
    {
        public string File;
        public bool Canceled;

        public FileEncodedEventArgs(string file, bool wasCanceled) {
            File = file;
            Canceled = wasCanceled;
        }
    }
}
