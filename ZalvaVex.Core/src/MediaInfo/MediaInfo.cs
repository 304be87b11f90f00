/*
 * Runs the external mediainfo tool as a child process and turns its standard output into a frame
 * count, a duration in seconds, or a list of typed stream objects. GetMediaStreams writes an
 * output template to a temp file once per process through a lazy value. It then reads key|value
 * lines: each StreamStart opens a VideoStream or AudioStream, the keys that follow go to that
 * object, and StreamEnd adds it to the result list. GetFrameCount and GetDuration pass a short
 * inline --Output template instead. Every call quotes the file name through EscapeArgument, and
 * each method rethrows failures to its caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;


namespace ZalvaVex.Core.MediaInfo
{
    public static class MediaInfo
    {

        /// <summary>
        /// The \\r\\n pairs are literal backslash sequences in the string, left for the tool to
        /// expand into line breaks in its output. Each field line is Key|%Field%, and
        /// StreamStart/StreamEnd bracket each stream for the parser. The video section uses
        /// Duration/String3 while the audio section uses plain Duration.
        /// </summary>
        private const string WinInformTemplate = "Video;StreamStart|%StreamKind%\\r\\nStreamCount|%StreamCount%\\r\\nID|%ID%\\r\\nFormat|%Format%\\r\\nFormatProfile|%Format_Profile%\\r\\nFormatSettingsCabac|%Format_Settings_CABAC%\\r\\nFormatSettingsRefFrames|%Format_Settings_RefFrames%\\r\\nFormatSettingsGOP|%Format_Settings_GOP%\\r\\nCodecID|%CodecID%\\r\\nDuration|%Duration/String3%\\r\\nBitRateMode|%BitRate_Mode%\\r\\nBitRate|%BitRate%\\r\\nWidth|%Width%\\r\\nHeight|%Height%\\r\\nPixelAspectRatio|%PixelAspectRatio%\\r\\nDisplayAspectRatio|%DisplayAspectRatio%\\r\\nFrameRateMode|%FrameRate_Mode%\\r\\nFrameRate_Num|%FrameRate_Num%\\r\\nFrameRate_Den|%FrameRate_Den%\\r\\nFrameRate/String|%FrameRate/String%\\r\\nFrameRate|%FrameRate%\\r\\nFrameCount|%FrameCount%\\r\\nColorSpace|%ColorSpace%\\r\\nChromaSubsampling|%ChromaSubsampling%\\r\\nBitDepth|%BitDepth%\\r\\nScanType|%ScanType%\\r\\nTimeStampFirstFrame|%TimeStamp_FirstFrame%\\r\\nTimeCodeFirstFrame|%TimeCode_FirstFrame%\\r\\nGopOpenClosed|%Gop_OpenClosed%\\r\\nStreamSize|%StreamSize%\\r\\nStreamEnd|Video\\r\\nAudio;StreamStart|%StreamKind%\\r\\nStreamCount|%StreamCount%\\r\\nID|%ID%\\r\\nFormat|%Format%\\r\\nDuration|%Duration%\\r\\nBitRateMode|%BitRate_Mode%\\r\\nBitRate|%BitRate%\\r\\nChannels|%Channel(s)%\\r\\nSamplingRate|%SamplingRate%\\r\\nStreamSize|%StreamSize%\\r\\nStreamEnd|Audio\\r\\n";
        /// <summary>
        /// Same fields as the Windows template but with LF-only escapes; it is chosen for every
        /// platform that is not Windows.
        /// </summary>
        private const string MacInformTemplate = "Video;StreamStart|%StreamKind%\\nStreamCount|%StreamCount%\\nID|%ID%\\nFormat|%Format%\\nFormatProfile|%Format_Profile%\\nFormatSettingsCabac|%Format_Settings_CABAC%\\nFormatSettingsRefFrames|%Format_Settings_RefFrames%\\nFormatSettingsGOP|%Format_Settings_GOP%\\nCodecID|%CodecID%\\nDuration|%Duration/String3%\\nBitRateMode|%BitRate_Mode%\\nBitRate|%BitRate%\\nWidth|%Width%\\nHeight|%Height%\\nPixelAspectRatio|%PixelAspectRatio%\\nDisplayAspectRatio|%DisplayAspectRatio%\\nFrameRateMode|%FrameRate_Mode%\\nFrameRate_Num|%FrameRate_Num%\\nFrameRate_Den|%FrameRate_Den%\\nFrameRate/String|%FrameRate/String%\\nFrameRate|%FrameRate%\\nFrameCount|%FrameCount%\\nColorSpace|%ColorSpace%\\nChromaSubsampling|%ChromaSubsampling%\\nBitDepth|%BitDepth%\\nScanType|%ScanType%\\nTimeStampFirstFrame|%TimeStamp_FirstFrame%\\nTimeCodeFirstFrame|%TimeCode_FirstFrame%\\nGopOpenClosed|%Gop_OpenClosed%\\nStreamSize|%StreamSize%\\nStreamEnd|Video\\nAudio;StreamStart|%StreamKind%\\nStreamCount|%StreamCount%\\nID|%ID%\\nFormat|%Format%\\nDuration|%Duration%\\nBitRateMode|%BitRate_Mode%\\nBitRate|%BitRate%\\nChannels|%Channel(s)%\\nSamplingRate|%SamplingRate%\\nStreamSize|%StreamSize%\\nStreamEnd|Audio\\n";


        // The command line reads one section inline; a template file, written once, holds one a line.
        private static readonly Lazy<string> InformTemplateFile = new Lazy<string>(() =>
        {
            // Evaluated once, on the first read of Value, so the platform check and the file write
            // happen a single time per process.
            var template = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? WinInformTemplate
                : MacInformTemplate;
            // The path is fixed, so each process run overwrites the file left by the previous one.
            var templateFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "zalvavex-inform.txt");
            // Inserts a real newline before the single Audio; section header, which is what splits
            // the two sections onto separate lines of the file.
            System.IO.File.WriteAllText(templateFile, template.Replace("Audio;", "\nAudio;"));
            return templateFile;
        });

        /// <summary>
        /// Prepares a value to sit between double quotes on a command line. Backslashes just before
        /// a quote are doubled, and the quote itself is escaped. Trailing backslashes are doubled
        /// so the caller's closing quote is not escaped. For example, C:\dir\ becomes C:\dir\\.
        /// </summary>
        private static string EscapeArgument(string value)
        {
            // Null and empty both return an empty string, which yields an empty quoted argument.
            if (string.IsNullOrEmpty(value)) return string.Empty;
            // Trace: x\"y gives group x's one backslash, written twice and then followed by \",
            // producing x\\\"y.
            var escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            return Regex.Replace(escaped, @"(\\+)$", "$1$1");
        }

        /// <summary>
        /// Returns the number parsed from the last line read before the first empty line or the end
        /// of output.
        /// </summary>
        public static int GetFrameCount(string fileName)
        {
            try
            {
                var arguments = $@"--Output=""Video;%FrameCount%"" ""{EscapeArgument(fileName)}""";

                using var process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "mediainfo",
                        Arguments = arguments,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        CreateNoWindow = true,
                        RedirectStandardError = true,
                    },
                    EnableRaisingEvents = true
                };

                process.Start();
                string line;
                var frameCount = 0;
                // ReadLine returns null at end of output, so IsNullOrEmpty stops the loop both at
                // the end and at a blank line.
                while (!string.IsNullOrEmpty(line = process.StandardOutput.ReadLine()))
                {
                    // TryParse writes 0 on failure, so a non-numeric last line makes the result 0
                    // rather than keeping an earlier value.
                    int.TryParse(line, out frameCount);
                }

                return frameCount;
            }
            catch (Exception)
            {

                // A bare throw keeps the original stack trace, so callers see the tool or parse
                // failure unchanged.
                throw;
            }
        }

        /// <summary>
        /// Returns VideoStream and AudioStream objects in the order the tool reports them. They are
        /// typed as object, so callers must test each item's type.
        /// </summary>
        public static List<object> GetMediaStreams(string fileName)
        {
            try
            {
                var arguments = $@"--Inform=""file://{InformTemplateFile.Value}"" ""{EscapeArgument(fileName)}""";


                using var process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "mediainfo",
                        Arguments = arguments,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        CreateNoWindow = true,
                        RedirectStandardError = true, 
                    },
                    EnableRaisingEvents = true
                };

                process.Start();
                var result = new List<object>();
                object stream = null;

                // Starts reading standard error asynchronously. No handler is attached, so the
                // error text is discarded, but the pipe keeps draining while standard output is
                // read.
                process.BeginErrorReadLine();

                while (!process.StandardOutput.EndOfStream)
                {
                    // Splits on every '|', so for a value that itself contains '|' only the part
                    // before it is kept.
                    var keyValue = process.StandardOutput.ReadLine().Split('|');
                    switch (keyValue[0])
                    {
                        case "StreamStart":
                            // Any stream kind other than Video becomes an AudioStream.
                            if (keyValue[1] == "Video")
                                stream = new VideoStream();
                            else
                                stream = new AudioStream();
                            break;
                        case "StreamEnd":
                            result.Add(stream);
                            stream = null;
                            break;
                        default:
                            // Lines outside a StreamStart/StreamEnd pair are skipped, including
                            // the blank line the template file inserts between sections.
                            if (stream == null) continue;
                            // Exact type comparison routes the key to whichever type the open
                            // section created.
                            if (stream.GetType() == typeof(VideoStream))
                                (stream as VideoStream).SetProperty(keyValue[0], keyValue[1]);
                            else
                                (stream as AudioStream).SetProperty(keyValue[0], keyValue[1]);
                            break;
                    }
                }

                return result;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The tool reports the general duration in milliseconds, and this returns seconds; for
        /// example, 90500 becomes 90.5.
        /// </summary>
        public static double GetDuration(string fileName)
        {
            try
            {
                string arguments = $@"--Output=""General;%Duration%"" ""{EscapeArgument(fileName)}""";

                using var process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "mediainfo",
                        Arguments = arguments,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        CreateNoWindow = true,
                        RedirectStandardError = true,
                    },
                    EnableRaisingEvents = true
                };

                process.Start();
                string output;
                while (!string.IsNullOrEmpty(output = process.StandardOutput.ReadLine()))
                {
                    // Invariant culture makes a '.' decimal parse the same under any system
                    // locale.
                    return Convert.ToDouble(output, CultureInfo.InvariantCulture) / 1000;
                    
                }
              
                // Reached when the output is empty or its first line is blank.
                throw new Exception("Unable to get duration");

            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
