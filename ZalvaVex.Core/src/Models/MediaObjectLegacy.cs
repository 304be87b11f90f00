namespace ZalvaVex.Core.Models
{
    /// <summary>
    /// A view of the original .tempo format, placed in frames (StartPosition, Duration).
    /// </summary>
    public class MediaObjectLegacy : MediaObject
    {
        public MediaObjectLegacy() : base(null, 0, 0, null, 0)
        {
        }

        public TempoMediaObject ConvertToTempoMediaObject(string source, int frameRateNum, int frameRateDen)
        {
            var inPoint = (double)StartPosition * frameRateDen / frameRateNum;
            return new TempoMediaObject(source)
            {
                Camera = Camera,
                InPoint = inPoint,
                OutPoint = inPoint + (double)Duration * frameRateDen / frameRateNum
            };
        }
    }
}
