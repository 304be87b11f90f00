/*
 * Holds the settings for one encoding job. The three derived paths put an .mp4, a .tempo and a
 * .csv file side by side in FilePath under the same PlaylistName base.
 */
using System.IO;

namespace ZalvaVex.Core.Encoding
{
    public class EncodingOptions
    {
        public bool RemoveAudio { get; set; }
        public bool CreateSingleFile { get; set; }
        public bool UseSoftwareEncoding { get; set; }
        public bool UseInteropSpec { get; set; }
        public bool ExportData { get; set; }
        public bool UseDeinterlacing { get; set; }
        public int Bitrate { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int FrameRateDen { get; set; }
        public int FrameRateNum { get; set; }
        public int VideoTimeScale { get; set; }
        public string PlaylistName { get; set; }
        public string FilePath { get; set; }
        public string Profile { get; set; }
        public string Level { get; set; }
        /// <summary>
        /// With FilePath "out" and PlaylistName "a", this gives "out/a.mp4" on Unix. A null
        /// FilePath makes Path.Combine throw ArgumentNullException.
        /// </summary>
        public string FullFileName => Path.Combine(FilePath, PlaylistName + ".mp4");
        public string FullTempoFileName => Path.Combine(FilePath, PlaylistName + ".tempo");
        public string FullDataFileName => Path.Combine(FilePath, PlaylistName + ".csv");
    }
}
