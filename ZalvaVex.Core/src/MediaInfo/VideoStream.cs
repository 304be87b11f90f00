/*
 * Collects one video stream's properties from text key/value pairs, each fed through SetProperty,
 * which matches the key exactly, stores strings as given and converts numeric fields, mostly
 * falling back to 0 (or 1 for reference frames) when conversion throws. The frame rate fraction
 * can be set by three keys: FrameRate_Num and FrameRate_Den overwrite it, while FrameRate/String
 * and FrameRate only fill it while either part is still zero, so the first of those to succeed
 * wins. LastFrameStartSeconds reads Duration and that fraction, so it is meaningful only once both
 * have been set.
 */
using System;
using System.Globalization;


namespace ZalvaVex.Core.MediaInfo
{
    public class VideoStream
    {
        public string Id { get; set; }
        public string Format { get; set; }
        public string Profile { get; set; }
        public string Level { get; set; }
        public int Cabac { get; set; }
        public int ReferenceFrames { get; set; }
        public int GopM { get; set; }
        public int GopN { get; set; }
        public string CodecId { get; set; }
        public double Duration { get; set; }
        public string BitRateMode { get; set; }
        public int BitRate { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int DurationFirstFrame { get; set; }
        public string PixelAspectRatio { get; set; }
        public string DisplayAspectRatio { get; set; }
        public string FrameRateMode { get; set; }
        public double FrameRate { get; set; }
        public string FrameCount { get; set; }
        public string ColorSpace { get; set; }
        public string ChromaSubsampling { get; set; }
        public string BitDepth { get; set; }
        public string ScanType { get; set; }
        public string TimeStampFirstFrame { get; set; }
        public string TimeCodeFirstFrame { get; set; }
        public string GopOpenClosed { get; set; }
        public string StreamSize { get; set; }
        public int FrameRate_Num { get; set; }
        public int FrameRate_Den { get; set; }

        /// <summary>
        /// Subtracts one frame period, Den/Num seconds, from Duration: 10 s at 24000/1001 gives 10
        /// - 0.0417 = 9.958. A zero numerator returns Duration untouched instead of dividing by
        /// zero.
        /// </summary>
        public double LastFrameStartSeconds {
            get { return FrameRate_Num == 0 ? Duration : Duration - (double)FrameRate_Den / FrameRate_Num; }
        }

        /// <summary>
        /// Each call touches only the fields tied to one key, so a stream is built by calling this
        /// once per reported property.
        /// </summary>
        public void SetProperty(string propertyName, string value)
        {
            // Keys are compared case-sensitively, and unknown keys fall to default, leaving every
            // field unchanged.
            switch (propertyName)
            {
                case "ID":
                    Id = value;
                    break;
                case "Format":
                    Format = value;
                    break;
                case "FormatProfile":

                  

                    if (string.IsNullOrEmpty(value) == false && value.Contains("@"))
                    {
                        var splitValue = value.Split('@');
                        Profile = splitValue[0];
                        Level = splitValue[1].Substring(1);
                    }
                    break;
                case "FormatSettingsCabac":
                    // Any casing of "yes" sets 1; every other text sets 0.
                    if (value.ToLower() == "yes")
                        Cabac = 1;
                    else
                        Cabac = 0;
                    break;
                case "FormatSettingsRefFrames":
                    //Sometimes the value can be non numeric something like one = 1
                    try
                    {
                        // Null converts to 0, while empty or non-numeric text throws and takes the
                        // fallback.
                        ReferenceFrames = Convert.ToInt32(value);
                    }
                    catch (System.Exception)
                    {
                        ReferenceFrames = 1;
                    }
                    break;
                case "FormatSettingsGOP":
                    // Expects text like "M=3, N=12": the part after '=' in the first comma piece
                    // becomes GopM and in the second GopN, each falling back to 0 on its own; text
                    // with no comma leaves both unchanged.
                    if (value.Contains(","))
                    {
                        var gopValues = value.Split(',');

                        try
                        {
                            GopM = Convert.ToInt32(gopValues[0].Split('=')[1].Trim());
                        }
                        catch (System.Exception)
                        {
                            GopM = 0;
                        }

                        try
                        {
                            GopN = Convert.ToInt32(gopValues[1].Split('=')[1].Trim());
                        }
                        catch (System.Exception)
                        {
                            GopN = 0;
                        }
                    }



                    break;
                case "CodecID":
                    CodecId = value;
                    break;
                case "Duration":
                    // Reads "h:m:s" with invariant culture, so "01:30:05.5" gives 3600 + 1800 +
                    // 5.5 = 5405.5 seconds; any other number of parts, or a non-numeric part,
                    // gives 0.
                    var values = value.Split(':');
                    try
                    {
                        if (values.Length == 3)
                            Duration = Convert.ToDouble(values[0], CultureInfo.InvariantCulture) * 3600 + Convert.ToDouble(values[1], CultureInfo.InvariantCulture) * 60 + Convert.ToDouble(values[2], CultureInfo.InvariantCulture);
                        else
                            Duration = 0;
                    }
                    catch (System.Exception)
                    {
                        Duration = 0;
                    }
                    break;
                case "Duration_FirstFrame":
                    try
                    {
                        // Only whole-number text parses; "40.5" throws and yields 0.
                        DurationFirstFrame = Convert.ToInt32(value);
                    }
                    catch (System.Exception)
                    {
                        DurationFirstFrame = 0;
                    }
                    break;
                case "BitRateMode":
                    BitRateMode = value;
                    break;
                case "BitRate":
                    try
                    {
                        // Bit rate, width and height share this pattern: integer text is stored,
                        // and anything that throws leaves 0.
                        BitRate = Convert.ToInt32(value);
                    }
                    catch (System.Exception)
                    {
                        BitRate = 0;
                    }
                    break;
                case "Width":
                    try
                    {
                        Width = Convert.ToInt32(value);
                    }
                    catch (System.Exception)
                    {
                        Width = 0;
                    }
                    break;
                case "Height":
                    try
                    {
                        Height = Convert.ToInt32(value);
                    }
                    catch (System.Exception)
                    {
                        Height = 0;
                    }
                    break;
                case "PixelAspectRatio":
                    PixelAspectRatio = value;
                    break;
                case "DisplayAspectRatio":
                    DisplayAspectRatio = value;
                    break;
                case "FrameRateMode":
                    FrameRateMode = value;
                    break;
                case "FrameRate_Num":
                    // These two overwrite the fraction whenever the value is non-empty, replacing
                    // anything derived earlier; non-numeric text is not caught and throws out of
                    // SetProperty.
                    if(string.IsNullOrEmpty(value) == false)
                        FrameRate_Num = Convert.ToInt32(value);
                    break;
                case "FrameRate_Den":
                    if(string.IsNullOrEmpty(value) == false)
                        FrameRate_Den = Convert.ToInt32(value);
                    break;
                case "FrameRate/String":
                    // using "FrameRate_Num" and "FrameRate_Den"
                    if(FrameRate_Num != 0 && FrameRate_Den != 0)
                        break;

                    // using "FrameRate/String"
                    // example: "23.976 (24000/1001) FPS" [dropped frame] 
                    // example: "25.000 (25/1) FPS" [no drop frame]
                    // split on '(' and ')' and then by '/'
                    int indexOfBracket = value.IndexOf('(');
                    // Text without brackets, such as a bare "25.000 FPS", leaves the fraction
                    // untouched.
                    if(indexOfBracket == -1)
                        break;
                    int indexOfCloseBracket = value.IndexOf(')');
                    if(indexOfCloseBracket == -1)
                        break;

                    // The text between the brackets, "24000/1001" in the first example, splits
                    // into numerator and denominator tokens; only the first two tokens are used.
                    string[] tokens = value.Substring(indexOfBracket + 1, indexOfCloseBracket - indexOfBracket - 1).Split('/');
                    if(tokens.Length <= 1)
                        break;

                    int frNum, frDen;
                    if(!Int32.TryParse(tokens[0], out frNum) || !Int32.TryParse(tokens[1], out frDen))
                        break;

                    // A zero part is rejected so the fraction stays unset and a later FrameRate
                    // key can still derive one.
                    if(frNum == 0 || frDen == 0)
                        break;

                    FrameRate_Num = frNum;
                    FrameRate_Den = frDen;
                    break;
                case "FrameRate":

                    try
                    {
                        // Invariant culture keeps '.' as the decimal separator both here and in
                        // the ToString below, so the whole/fraction split does not depend on the
                        // locale.
                        FrameRate = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                        // FrameRate_Num and FrameRate_Den are sometimes not populated (ugh) --> so let's try some math here
                        if(FrameRate_Den == 0 || FrameRate_Num == 0)
                        {
                            var tokenized = FrameRate.ToString(CultureInfo.InvariantCulture).Split('.');
                            if(tokenized.Length > 1)
                            {
                                // A fractional part with more digits than an int can hold
                                // overflows here and lands in the catch, which resets FrameRate to
                                // 0.
                                int fraction = Convert.ToInt32(tokenized[1]);
                                int whole = Convert.ToInt32(tokenized[0]);
                                // handle remainders
                                if(fraction == 0)
                                {
                                    FrameRate_Num = whole * 1000;
                                    FrameRate_Den = 1000;
                                }
                                else if(Math.Round((whole + 1) * 1000 / 1001.0, 2) == Math.Round(FrameRate, 2))
                                {
                                    // Checks for the 1000/1001 rate just under the next whole
                                    // number: 29.97 gives whole 29, and 30000/1001 is 29.97 after
                                    // rounding to two places, so the fraction becomes 30000/1001.
                                    FrameRate_Num = (whole + 1) * 1000;
                                    FrameRate_Den = 1001;
                                }
                                else
                                {
                                    // Otherwise the rate is kept to three decimals: 12.5 gives
                                    // 12500/1000, since 13000/1001 rounds to 12.99, not 12.5.
                                    FrameRate_Num = (int)Math.Round(FrameRate * 1000);
                                    FrameRate_Den = 1000;
                                }
                            }
                            else
                            {
                                // this means no remainders
                                int whole;
                                // A rate with no fractional text, such as 25, gives 25000/1000.
                                if(tokenized.Length == 1 && Int32.TryParse(tokenized[0], out whole))
                                {
                                    FrameRate_Num = whole * 1000;
                                    FrameRate_Den = 1000;
                                }
                            }
                        }

                    }
                    catch (System.Exception)
                    {
                        // Non-numeric text resets FrameRate to 0 and leaves the fraction as it
                        // was.
                        FrameRate = 0;
                    }

                    break;
                case "FrameCount":
                    // The remaining keys keep the raw text as given, with no conversion or checks.
                    FrameCount = value;
                    break;
                case "ColorSpace":
                    ColorSpace = value;
                    break;
                case "ChromaSubsampling":
                    ChromaSubsampling = value;
                    break;
                case "BitDepth":
                    BitDepth = value;
                    break;
                case "ScanType":
                    ScanType = value;
                    break;
                case "TimeStampFirstFrame":
                    TimeStampFirstFrame = value;
                    break;
                case "TimeCodeFirstFrame":
                    TimeCodeFirstFrame = value;
                    break;
                case "GopOpenClosed":
                    GopOpenClosed = value;
                    break;
                case "StreamSize":
                    StreamSize = value;
                    break;
                default:
                    break;
            }
        }
    }
}
