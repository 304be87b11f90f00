/*
 * Describes one clip of a source file, bounded by in and out points in seconds, and turns it into
 * timecode strings and ffmpeg argument fragments. LoadMediaProperties must run before any ffmpeg
 * builder, because each of them reads MediaProperties for frame rate, scan type or audio streams.
 * GetFFMpegSegmentString puts together the input arguments, an optional silent audio input and a
 * filter chain for input 0. In a multi-clip command, GetFFMpegFilterString with forConcat labels
 * each scaled stream [vN], and GetFFMpegConcatStitchString then pairs that label with the matching
 * audio input.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Newtonsoft.Json;
using System.IO;
using ZalvaVex.Core.Encoding;

namespace ZalvaVex.Core.Models
{
    public class TempoMediaObject
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Not serialized, so each instance gets a new Guid when it is built, including one rebuilt
        /// from JSON.
        /// </summary>
        [JsonIgnore]
        public Guid MediaId { get; set; } = System.Guid.NewGuid();

        /// <summary>
        /// Path to the media file
        /// </summary>
        public string Source { get; set; }

        /// <summary>
        /// In Point in Seconds in the Source Video for trimming/subclip
        /// </summary>
        public double InPoint { get; set; }

        /// <summary>
        /// Out Point in Seconds in the Source Video for trimming/subclip
        /// </summary>
        public double OutPoint { get; set; }

        /// <summary>
        /// Camera identifier
        /// </summary>
        public string Camera { get; set; }

        /// <summary>
        /// Not serialized and null until LoadMediaProperties runs. The ffmpeg builders dereference
        /// it.
        /// </summary>
        [JsonIgnore]
        public ZalvaVex.Core.MediaInfo.StreamInfo MediaProperties { get; set; }

        /// <summary>
        /// Only Source is set here, so InPoint and OutPoint start at 0 until they are assigned.
        /// </summary>
        public TempoMediaObject(string fileName)
        {
            Source = fileName;
        }

        /// <summary>
        /// Load Video Properties and assign the class properties
        /// </summary>
        public void LoadMediaProperties()
        {
            try
            {
                // Stream details are read from the Source path, and any failure goes to the
                // caller.
                MediaProperties = new Core.MediaInfo.StreamInfo(Source);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Calculates the time remaining in the source video based on the current position value
        /// </summary>
        /// <param name="currentTime"></param>
        /// <returns></returns>
        public string CalculateTimeRemaining(double currentTime)
        {
            TimeSpan outPointPosition = TimeSpan.FromSeconds(OutPoint);
            TimeSpan currentTimeTimespan = TimeSpan.FromSeconds(currentTime);
            try
            {
                // A zero or negative position returns the zero string right away, whatever the out
                // point is.
                if (currentTime <= 0)
                {
                    return "00:00:00.00";
                }

                // The remaining span is added to DateTime.MinValue so that it can be formatted as
                // a clock. For example, OutPoint 90 and currentTime 30 give 60 s, which is
                // "00:01:00.000". If currentTime is past OutPoint, the negative span makes the
                // addition throw, and the catch returns zero.
                DateTime result = new DateTime() + (outPointPosition- currentTimeTimespan);
                return result.ToString("HH:mm:ss.fff");

            }
            catch (Exception e)
            {
                return "00:00:00.00";
            }
        }

        /// <summary>
        /// Calculates the time elapsed ni the source video based on the current position value
        /// </summary>
        /// <param name="currentTime"></param>
        /// <returns></returns>
        public string CalculateTimeElapsed(double currentTime)
        {
            // Positions at or before the in point count as nothing elapsed, so the subtraction
            // below never goes negative.
            if (currentTime <= 0 || currentTime <= InPoint)
            {
                return "00:00:00.000";
            }

            TimeSpan inPointPosition = TimeSpan.FromSeconds(InPoint);
            TimeSpan currentTimeTimespan = TimeSpan.FromSeconds(currentTime);

            try
            {
                // Elapsed time is measured from the in point, not from the start of the file. For
                // example, InPoint 10 and currentTime 12.5 give "00:00:02.500".
                DateTime result = new DateTime() + currentTimeTimespan- inPointPosition;
                return result.ToString("HH:mm:ss.fff");

            }
            catch (Exception e)
            {
                return "00:00:00.00";
            }
        }

        /// <summary>
        /// Gets the number of frames between the in and out points for the given frame rate
        /// </summary>
        /// <param name="frameRateNum"></param>
        /// <param name="frameRateDen"></param>
        /// <returns></returns>
        public int GetDurationInFrames(int frameRateNum, int frameRateDen)
        {
            try
            {
                // Uses floating-point division, then rounds to the nearest integer. For example, a
                // 10 s clip at 30000/1001 gives 299.7, which becomes 300. A zero denominator gives
                // infinity or NaN, and Convert.ToInt32 then throws OverflowException.
                return Convert.ToInt32(((this.OutPoint - this.InPoint) * frameRateNum) / frameRateDen);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Convert are seconds to timecode
        /// </summary>
        /// <param name="seconds"></param>
        /// <returns></returns>
        public static string ConvertSecondsToTimecode(double seconds)
        {
            try
            {
                // Negative input returns the zero string instead of throwing.
                if (seconds < 0)
                    return "00:00:00.00";

                TimeSpan position = TimeSpan.FromSeconds(seconds);
                // HH shows the hour of the day, so spans of 24 hours or more wrap around. For
                // example, 3725.5 gives "01:02:05.500".
                DateTime result = new DateTime() + position;
                return result.ToString("HH:mm:ss.fff");
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return "00:00:00.00";
            }
        }

        /// <summary>
        /// Takes in the file, however this needs to be relative when we do the destination. Coming in this will be a full path
        /// </summary>
        /// <returns></returns>
        public string GetFFMpegInputString()
        {
            // -ss before -i seeks in the input. The -to end is pushed out by one frame duration
            // (Den/Num) so that the frame at OutPoint is kept. For example, InPoint 10, OutPoint
            // 20 at 25/1 fps gives -ss 10 -to 20.04s -i "path".
            return
                String.Format(System.Globalization.CultureInfo.InvariantCulture, "-ss {0} -to {1}s -i \"{2}\"", this.InPoint,
                    this.OutPoint + System.Convert.ToDouble(this.MediaProperties.VideoStream.FrameRate_Den) / this.MediaProperties.VideoStream.FrameRate_Num, this.Source);
        }

        /// <summary>
        /// Takes in the index and the desired options and returns the command line video encoding string that sets the pixel aspect ratio, the size etc normalised for a media type returned.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="desiredOptions"></param>
        /// <param name="forConcat"></param>
        /// <returns></returns>
        public string GetFFMpegFilterString(int index, EncodingOptions desiredOptions, bool forConcat)
        {
            try
            {
                string fString = "";
                // A negative index has no stream to refer to, so it throws.
                if (index >= 0)
                {
                    fString += String.Format("[{0}:v:0]", index);
                }
                else
                {
                    throw new Exception("No video to process");
                }

                string initialFieldOrder = "";
                // Any scan type other than progressive (any letter case) is deinterlaced with
                // yadif before scaling.
                if (MediaProperties.VideoStream.ScanType.ToLower() != "progressive")
                {
                    initialFieldOrder = "yadif,";
                }

                // The frame is scaled to the target height, keeping its aspect ratio, with square
                // pixels. It is then padded to the target width and centred. For example, index 2
                // with 1920x1080 and interlaced input gives
                // [2:v:0]yadif,scale=-1:1080:force_original_aspect_ratio=increase,setsar=1/1,pad=1920:ih:(ow-iw)/2.
                fString += String.Format("{0}scale=-1:{1}:force_original_aspect_ratio=increase,setsar=1/1,pad={2}:ih:(ow-iw)/2",
                    initialFieldOrder, desiredOptions.Height, desiredOptions.Width);

                if (forConcat)
                {
                    // Concat mode ends with the [vN] label and a separator, so that
                    // GetFFMpegConcatStitchString can refer to the output by the same index.
                    fString += String.Format("[v{0}];", index);
                }

                return fString;
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// A video may not have an audio, so we take in a bool for the presence of an audio and the index value for a null audio input
        /// </summary>
        /// <param name="index"></param>
        /// <param name="includeAudio"></param>
        /// <param name="nullAudioIndex"></param>
        /// <returns></returns>
        public string GetFFMpegConcatStitchString(int index, bool includeAudio, int nullAudioIndex)
        {
            string fString = String.Format("[v{0}]", index);
            if (includeAudio)
            {
                // A clip with no audio stream takes its sound from the silent input at
                // nullAudioIndex. For example, index 1 with nullAudioIndex 5 gives [v1][5:a:0],
                // and otherwise [v1][1:a:0].
                if (this.MediaProperties.AudioStreams.Count == 0)
                {
                    fString += String.Format("[{0}:a:0]", nullAudioIndex);
                }
                else
                {
                    fString += String.Format("[{0}:a:0]", index);
                }
            }

            return fString;
        }

        /// <summary>
        /// Gets the string that can be used to append to the end of a command line..
        /// </summary>
        /// <param name="includeAudio"></param>
        /// <param name="encodingOptions"></param>
        /// <returns></returns>
        public string GetFFMpegSegmentString(bool includeAudio, EncodingOptions encodingOptions)
        {
            List<string> fString = new List<string>();
            fString.Add(this.GetFFMpegInputString());
            if (includeAudio)
            {
                if (this.MediaProperties.AudioStreams.Count == 0)
                {
                    // A silent lavfi source is added as a second input so that audio output is
                    // still possible.
                    fString.Add("-f lavfi -i anullsrc");
                }
            }

            fString.Add("-filter_complex \"");
            // Index 0 is used because this clip's own file is the first input in a single-segment
            // command.
            fString.Add(this.GetFFMpegFilterString(0, encodingOptions, false));
            fString.Add("\"");
            // Joining with spaces puts a space inside each quote, as in -filter_complex "
            // [0:v:0]... ".
            return String.Join(" ", fString);
        }
    }
}
