/*
 * Declares what a sports video player offers its callers. It loads media and a playlist of Play
 * items, and controls transport through play, pause, stop, rate, skip and frame seeking. It also
 * moves between views, places itself full screen on a chosen monitor, and draws annotations with a
 * chosen tool, color and width. It shows an overlay of data columns as well. Callers learn of
 * encoding, start, stop and view changes through the four events, and can read PlayerState
 * directly.
 */
using System.Threading.Tasks;
using System.Drawing;
using System.Collections.Generic;
using ZalvaVex.Core.Models;
using ZalvaVex.Core.Enumerators;
using System;
using ZalvaVex.Core.Events;
using ZalvaVex.Core.Remotes;

namespace ZalvaVex.Core.Interfaces
{
    public interface ISportsVideoPlayer
    {
        /// <summary>
        /// Unlike the other members here, this returns a Task, so callers await it to know when
        /// loading has finished.
        /// </summary>
        public Task SetFullFileMediaObject(string source);

        public VideoPlayerState PlayerState { get; }

        public void OpenNextAndPreviousReaders();

        public TempoMediaObject CurrentMediaObject { get; set; }

        public DrawingTools SelectedDrawingTool { get; set; }

        public Color SelectedColor { get; set; }

        public bool IsViewCheckEnabled { get; set; }

        public bool EnableAudio { get; set; }

        public bool ShowOverlay { get; set; }

        public bool DrawingMode { get; set; }

        public event EventHandler<FileEncodedEventArgs> EncodingFinished;

        public event EventHandler<EventArgs> PlayerStarted;

        public event EventHandler<EventArgs> PlayerStopped;

        public event EventHandler<ViewChangedEventArgs> ViewChanged;

        public void Stop();

        public void Play();

        public void Pause();

        public void SetRate(VideoPlayerRate rate);

        public void MoveNextView();

        public void MovePreviousView(bool seekToEnd);

        public void InitializePlaylist(List<Play> plays);

        public void UpdateCurrentPlay(TempoMediaObject mediaObject);

        public void Skip(double time);

        public double SkipDuration { get; set; }

        public void EnterFullScreen();

        public void ExitFullScreen();

        public bool IsFullScreen { get; }

        public decimal DrawingWidth { get; set; }

        public void ClearDrawings();

        public void UndoLastDrawing();

        public void MoveToMonitor(int direction);

        public void SetCurrentReader(TempoMediaObject mediaObject);

        public int CurrentFrameNumber { get; }

        public void SeekToFrame(int frameNumber);

        public void SaveFrameAsImage(string filePath);

        public void RefreshOverlayData(Play play);

        public int FullScreenMonitorIndex { get; set; }

        /// <summary>
        /// Fields defaults to null, so callers may call this with no argument at all.
        /// </summary>
        public void SetOverlayColumns(List<TempoColumn> Fields = null);

        public void UpdatePlaylistOrder(IEnumerable<TempoMediaObject> mediaObjects);
    }
}
