/*
 * Holds one audio stream's fields as the raw text strings the output parser reads, filled one key
 * at a time through SetProperty while MediaInfo.GetMediaStreams walks the tool's key|value lines.
 */
namespace ZalvaVex.Core.MediaInfo
{
    public class AudioStream
    {
        public string Id { get; set; }

        public string Format { get; set; }
        public string Duration { get; set; }
        public string BitRateMode { get; set; }
        public string BitRate { get; set; }
        public string Channels { get; set; }
        public string SamplingRate { get; set; }
        public string StreamSize { get; set; }

        /// <summary>
        /// Maps a template key to its property by exact, case-sensitive match; any key without a
        /// case here, such as StreamCount, is ignored without error, so a new template line also
        /// needs a case to be stored.
        /// </summary>
        public void SetProperty(string propertyName, string value)
        {
            switch (propertyName)
            {
                // The template writes the key as upper-case ID while the property is Id, so this
                // case must match the template's spelling.
                case "ID":
                    Id = value;
                    break;
                case "Format":
                    Format = value;
                    break;
                case "Duration":
                    Duration = value;
                    break;
                case "BitRateMode":
                    BitRateMode = value;
                    break;
                case "BitRate":
                    BitRate = value;
                    break;
                case "Channels":
                    Channels = value;
                    break;
                case "SamplingRate":
                    SamplingRate = value;
                    break;
                case "StreamSize":
                    StreamSize = value;
                    break;
            }
        }
    }
}
