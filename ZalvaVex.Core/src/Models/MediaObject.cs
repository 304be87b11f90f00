/*
 * Holds a media clip's source paths, camera, frame-based start and length, frame rate and picture
 * size, and turns frame counts or seconds into clock strings. Every formatter adds a TimeSpan to a
 * default DateTime and prints it as HH:mm:ss.ff, so hours wrap after 24 and fractions are cut to
 * hundredths. Each method catches any exception, logs it through the shared static logger and
 * returns 00:00:00.00, the same text it gives for non-positive input.
 */
using System;
using System.ComponentModel;
using NLog;

namespace ZalvaVex.Core.Models
{
    public class MediaObject : INotifyPropertyChanged
    {
        // Logger
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Each instance gets a fresh random identifier unless a caller overwrites it.
        /// </summary>
        public Guid MediaId { get; set; } = Guid.NewGuid();
        public string Source { get; set; }
        public string CloudSource { get; set; }
        public int StartPosition { get; set; }
        public string Camera { get; set; }
        public int Duration { get; set; }
        public double FrameRate { get; set; }
        public int VideoWidth { get; set; }
        public int VideoHeight { get; set; }
        public bool IsFullFile { get; set; }

        /// <summary>
        /// Property Changed Event Handler
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// VideoWidth, VideoHeight and IsFullFile are left at their defaults here and must be set
        /// separately.
        /// </summary>
        public MediaObject(string source, int startPosition, int duration, string cameraView, double frameRate, string cloudSource = null)
        {
            this.Source = source;
            this.CloudSource = cloudSource;

            this.StartPosition = startPosition;
            this.Duration = duration;
            this.FrameRate = frameRate;
            this.Camera = cameraView;
        }

        public string CalculateTimeElapsed(int CurrentFrame)
        {
            try
            {
                if (CurrentFrame < 1)
                {
                    return "00:00:00.00";
                }
                else
                {
                    // An int divided by a double gives fractional seconds. For example, frame 90
                    // at 30 fps is 3.0 s, printed as 00:00:03.00. A zero FrameRate gives infinity,
                    // which TimeSpan.FromSeconds rejects, so control lands in the catch.
                    TimeSpan ts = TimeSpan.FromSeconds(CurrentFrame / FrameRate);
                    DateTime dt = new DateTime() + ts;
                    return dt.ToString(@"HH:mm:ss.ff");
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "CalculateTimeElapsed error - CurrentFrameNumber = " + CurrentFrame.ToString());
                return "00:00:00.00";
            }
        }

        public string CalculateTimeRemaining(int CurrentFrame)
        {
            try
            {
                if (CurrentFrame < 1)
                {
                    return "00:00:00.00";
                }
                else
                {
                    TimeSpan ts;
                    if (Duration <= 0)
                    {
                        ts = TimeSpan.FromSeconds(0);
                    }
                    else
                    {
                        // Duration counts frames from StartPosition, so the frames left are
                        // Duration minus the frames already played. For example, Duration 300,
                        // StartPosition 100 and frame 160 at 30 fps give (300 - 60) / 30 = 8 s.
                        var timeRemain = (Duration - (CurrentFrame - StartPosition)) / FrameRate;

                        // A frame past the end of the clip gives a negative value, which is
                        // clamped to zero rather than shown as negative time.
                        if (timeRemain < 0)
                        {
                            ts = TimeSpan.FromSeconds(0);
                        }
                        else
                        {
                            ts = TimeSpan.FromSeconds(timeRemain);
                        }
                    }

                    DateTime dt = new DateTime() + ts;
                    return dt.ToString(@"HH:mm:ss.ff");
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "CalculateTimeRemaining error - CurrentFrameNumber = " + CurrentFrame.ToString());
                return "00:00:00.00";
            }
        }

        /// <summary>
        /// Convert a number to a time based on the frame rate
        /// </summary>
        public string ConvertFramesToTime(int Number)
        {
            try
            {
                // Uses this clip's own FrameRate, so the result matches CalculateTimeElapsed for
                // the same frame.
                return ConvertFramesToTime(Number, FrameRate);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return "00:00:00.00";
            }
        }

        /// <summary>
        /// Convert a number to a time based on the frame rate
        /// </summary>
        public static string ConvertFramesToTime(int Number, double frameRate)
        {
            try
            {
                // Frame counts below one print as zero time, as in the instance formatters.
                if (Number < 1)
                {
                    return "00:00:00.00";
                }
                else
                {
                    TimeSpan ts = TimeSpan.FromSeconds(Number / frameRate);
                    DateTime dt = new DateTime() + ts;
                    return dt.ToString(@"HH:mm:ss.ff");
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return "00:00:00.00";
            }
        }

        public static string ConvertSecondsToTime(double seconds)
        {
            try
            {
                // Zero and negative seconds short-circuit to the zero string without building a
                // TimeSpan.
                if (seconds <= 0)
                {
                    return "00:00:00.00";
                }
                else
                {
                    TimeSpan ts;

                    ts = TimeSpan.FromSeconds(seconds);

                    DateTime dt = new DateTime() + ts;
                    return dt.ToString(@"HH:mm:ss.ff");
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return "00:00:00.00";
            }
        }
    }
}
