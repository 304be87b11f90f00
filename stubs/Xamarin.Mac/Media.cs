// Stands in for Apple's bindings (Xamarin.Mac): CoreGraphics, CoreMedia, AVFoundation and AVKit,
// headless. The player keeps its item, time and rate; it renders nothing.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Foundation;

namespace CoreGraphics
{
    public struct CGPoint
    {
        public double X, Y;
        public CGPoint(double x, double y) { X = x; Y = y; }
    }

    public struct CGSize
    {
        public double Width, Height;
        public CGSize(double width, double height) { Width = width; Height = height; }
    }

    public struct CGRect
    {
        public double X, Y, Width, Height;
        public CGRect(double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; }
    }
}

namespace CoreFoundation
{
    /// <summary>Headless: work for the main queue runs at once.</summary>
    public class DispatchQueue
    {
        public static DispatchQueue MainQueue { get; } = new DispatchQueue();
    }
}

namespace CoreMedia
{
    public struct CMTime
    {
        public long Value;
        public int TimeScale;
        public CMTime(long value, int timeScale) { Value = value; TimeScale = timeScale; }
        public static readonly CMTime Zero = new CMTime(0, 1);
        public double Seconds => TimeScale == 0 ? double.NaN : (double)Value / TimeScale;
        public static CMTime FromSeconds(double seconds, int preferredTimeScale) => new CMTime((long)Math.Round(seconds * preferredTimeScale), preferredTimeScale);
        public static CMTime Add(CMTime a, CMTime b)
        {
            var scale = Math.Max(a.TimeScale, b.TimeScale);
            return FromSeconds(a.Seconds + b.Seconds, scale);
        }
    }

    public struct CMTimeRange
    {
        public CMTime Start;
        public CMTime Duration;
    }
}

namespace AVFoundation
{
    using CoreMedia;

    public class AVAsset : NSObject
    {
        public NSUrl Url { get; }
        protected AVAsset(NSUrl url) { Url = url; }
        public static AVAsset FromUrl(NSUrl url) => new AVAsset(url);
    }

    /// <summary>A list of pieces of assets laid one after another.</summary>
    public class AVMutableComposition : AVAsset
    {
        public List<(CMTimeRange Source, AVAsset Asset, CMTime At)> Segments { get; } = new List<(CMTimeRange, AVAsset, CMTime)>();
        public AVMutableComposition() : base(null) { }
        public static AVMutableComposition Create() => new AVMutableComposition();
        public CMTime Duration { get; private set; } = CMTime.Zero;

        public bool InsertTimeRange(CMTimeRange sourceRange, AVAsset asset, CMTime atTime, out NSError error)
        {
            error = null;
            // This only records the segment and stretches Duration. It never reads the asset and
            // always succeeds with a null error, while AVFoundation inserts the asset's tracks and
            // can fail.
            Segments.Add((sourceRange, asset, atTime));
            var end = CMTime.Add(atTime, sourceRange.Duration);
            if (end.Seconds > Duration.Seconds) Duration = end;
            return true;
        }
    }

    public class AVPlayerItem : NSObject
    {
        public AVAsset Asset { get; }
        public AVPlayerItem(AVAsset asset) { Asset = asset; }
    }

    public class AVPlayer : NSObject
    {
        readonly List<Action<CMTime>> timeObservers = new List<Action<CMTime>>();
        CMTime currentTime = CMTime.Zero;
        public AVPlayerItem CurrentItem { get; private set; }

        /// <summary>The player renders nothing and its time moves only when set, so time observers hear each change.</summary>
        public CMTime CurrentTime
        {
            get => currentTime;
            private set
            {
                currentTime = value;
                timeObservers.ForEach(o => o(value));
            }
        }

        public NSObject AddPeriodicTimeObserver(CMTime interval, CoreFoundation.DispatchQueue queue, Action<CMTime> handler)
        {
            // The interval and queue are ignored. The handler runs at once on each set of
            // CurrentTime, while AVFoundation calls it at the interval during playback, on the
            // given queue.
            timeObservers.Add(handler);
            return new NSObject();
        }
        public float Rate { get; set; }
        public bool Muted { get; set; }
        public float Volume { get; set; } = 1;

        public void ReplaceCurrentItemWithPlayerItem(AVPlayerItem item)
        {
            CurrentItem = item;
            CurrentTime = CMTime.Zero;
        }

        /// <summary>
        /// This only sets Rate to 1. CurrentTime does not advance, unlike a real player.
        /// </summary>
        public void Play() => Rate = 1;
        public void Pause() => Rate = 0;
        public void Seek(CMTime time) => CurrentTime = time;
        public Task<bool> SeekAsync(CMTime time, CMTime toleranceBefore, CMTime toleranceAfter)
        {
            CurrentTime = time;
            return Task.FromResult(true);
        }
    }
}

namespace AVKit
{
    public class AVPlayerView : AppKit.NSView
    {
        public AVPlayerView() { }
        public AVPlayerView(IntPtr handle) : base(handle) { }
        public AVFoundation.AVPlayer Player { get; set; }
    }
}
