/*
 * Two read-only event payloads. One names a play data field and its value type, and the other
 * carries the encoding options chosen for an export job.
 */
using System;
using ZalvaVex.Core.Enumerators;

namespace ZalvaVex.Mac.Events
{
    public class FieldChangedEventArgs : EventArgs
    {
        public string FieldName { get; }
        public UnboundColumnType FieldType { get; }

        public FieldChangedEventArgs(string fieldName, UnboundColumnType fieldType)
        {
            FieldName = fieldName;
            FieldType = fieldType;
        }
    }

    public class StartEncodingJobEventArgs : EventArgs
    {
        /// <summary>
        /// The options are set once in the constructor and cannot be replaced afterwards.
        /// </summary>
        public ZalvaVex.Core.Encoding.EncodingOptions EncodingOptions { get; }

        public StartEncodingJobEventArgs(ZalvaVex.Core.Encoding.EncodingOptions encodingOptions)
        {
            EncodingOptions = encodingOptions;
        }
    }
}
