/*
 * Builds ffmpeg command lines from the plays' clips and runs ffmpeg once per clip to re-encode it
 * as an H.264 MP4 in a folder named after the playlist. It can then stream-copy those clips into
 * one file with the concat demuxer. The constructor probes every distinct source, fixes the
 * encoding settings and the frame total, and assembles the fixed argument strings that Start
 * combines with each clip's segment arguments. While ffmpeg runs, its stderr is parsed for frame
 * counts and, during concatenation, for each clip's start time. Start then builds and saves a new
 * playlist whose views point at the exported files, and raises EncodingFinished.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using ZalvaVex.Core.Events;
using ZalvaVex.Core.MediaInfo;
using ZalvaVex.Core.Models;
using System.IO;
using System.Threading;

namespace ZalvaVex.Core.Encoding
{
    /// <summary>
    /// A job is built once and run once: Start clears Plays, MediaObjects and SourceInfo in its
    /// finally block, so a second Start would fail. ProgressUpdated is invoked without a null
    /// check, so it needs a subscriber before Start.
    /// </summary>
    public class EncodingJob
    {
        public List<Play> Plays;
        /// <summary>
        /// Shared with the caller. SetEncodingSpecs overwrites its bitrate, size, frame rate,
        /// profile and level, so values set before construction are replaced.
        /// </summary>
        public EncodingOptions EncodingOptions;
        /// <summary>
        /// One probe result per distinct source path, filled in SetProperties.
        /// </summary>
        List<StreamInfo> SourceInfo;
        /// <summary>
        /// All views of all plays flattened in play order, so its count is the total number of clip
        /// files Start writes.
        /// </summary>
        List<TempoMediaObject> MediaObjects;
        private string PreInputString;
        private string TranscodeString;
        private bool IncludeAudio;
        /// <summary>
        /// Sum of every clip's length in frames at the chosen output rate; it is the progress
        /// maximum while clips are encoded.
        /// </summary>
        private double TotalFrames;
        /// <summary>
        /// Frames actually found in the clips written so far. The running clip's frame number is
        /// added to this base for progress.
        /// </summary>
        private double EncodedFrames = 0;
        /// <summary>
        /// Keyed by clip output path in encoding order. The tuple holds the clip's start offset in
        /// the joined file (0 until concatenation fills it) and its duration, OutPoint minus
        /// InPoint. CreateNewPlays turns these into the new in and out points.
        /// </summary>
        private Dictionary<string, Tuple<double, double>> CompletedFiles = new Dictionary<string, Tuple<double, double>>();

        private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Token of the source above, read by Start between clips and by StartFFMpegProcess on
        /// every stderr line.
        /// </summary>
        private CancellationToken CancellationToken;

        public event EventHandler<FileEncodedEventArgs> EncodingFinished;
        public event EventHandler<ProgressReportEventArgs> ProgressUpdated;

        /// <summary>
        /// The three setup calls must keep this order, because the argument strings read
        /// IncludeAudio and the encoding options that SetProperties sets.
        /// </summary>
        public EncodingJob( EncodingOptions encodingOptions, List<Play> plays )
        {
            EncodingOptions = encodingOptions;
            CancellationToken = cancellationTokenSource.Token;

            Plays = plays;
            MediaObjects = Plays.SelectMany( p => p.Views ).ToList();

            SetProperties();
            SetPreInputString();
            SetTranscodeString();
        }

        /// <summary>
        /// Each distinct source file is probed once, and the result is shared by every view that
        /// uses it.
        /// </summary>
        public void SetProperties()
        {
            try
            {
                var sources = MediaObjects.Select( mo => mo.Source );
                SourceInfo = new List<StreamInfo>();
                foreach( var source in sources.Distinct().ToList() )
                {
                    SourceInfo.Add( new StreamInfo( source ) );
                }

                foreach( var mo in MediaObjects )
                {
                    mo.MediaProperties = SourceInfo.First( si => si.FileName == mo.Source );
                }

                // Must run before the frame total below, since durations in frames use the frame
                // rate chosen here.
                SetEncodingSpecs( SourceInfo, EncodingOptions.UseInteropSpec );
                foreach( var x in MediaObjects )
                {
                    TotalFrames += x.GetDurationInFrames( EncodingOptions.FrameRateNum, EncodingOptions.FrameRateDen );
                }
                // Audio is kept only when the options do not remove it and at least one source has
                // an audio stream. One source with audio is enough to turn it on for every clip.
                if( EncodingOptions.RemoveAudio || !SourceInfo.Any( s => s.AudioStreams.Count > 0 ) )
                {
                    IncludeAudio = false;
                }
                else
                {
                    IncludeAudio = true;
                }
            }
            catch( Exception )
            {
                throw;
            }
        }

        /// <summary>
        /// Builds the options placed before each clip's segment arguments: optional hardware
        /// decoding, dropping audio when the job has none, dropping data and subtitle streams, and
        /// -y so existing outputs are overwritten.
        /// </summary>
        public void SetPreInputString()
        {
            try
            {
                string hwAccel;
                if( !EncodingOptions.UseSoftwareEncoding )
                {
                    hwAccel = "-hwaccel:v auto";
                }
                else
                {
                    hwAccel = "";
                }

                var skipAudio = "";
                if( !IncludeAudio )
                {
                    skipAudio = " -an";
                }

                PreInputString = hwAccel + skipAudio + " -dn -y -sn";
            }
            catch( Exception )
            {
                throw;
            }
        }

        /// <summary>
        /// Output settings shared by every clip. Audio becomes 192k stereo AAC at 48 kHz. Video is
        /// libx264 at the chosen profile, level, bitrate and frame rate, using yuv420p and CAVLC
        /// (-coder 0). It has a fixed 30-frame keyframe interval, no scene-cut keyframes, no
        /// B-frames and one reference frame, so all clips share matching stream parameters, which
        /// -c copy concatenation needs.
        /// </summary>
        public void SetTranscodeString()
        {
            try
            {
                string audioSettings;

                if( IncludeAudio )
                {
                    audioSettings = "-c:a aac -b:a 192k -ar 48000 -ac 2 -async 48000 ";
                }
                else
                {
                    audioSettings = "";
                }

                TranscodeString = audioSettings +

                   "-c:v libx264 -vsync 1 " +
                   "-profile:v " + QuoteArgument( EncodingOptions.Profile ) + " " + "-level:v " + QuoteArgument( EncodingOptions.Level ) + " " +
                   $"-b:v {EncodingOptions.Bitrate} " +
                   $"-video_track_timescale {EncodingOptions.FrameRateNum} " +
                   $"-r {EncodingOptions.FrameRateNum }/{EncodingOptions.FrameRateDen } " +
                   "-coder 0 -pix_fmt yuv420p -x264-params keyint=30:scenecut=0:bframes=0:b-adapt=0:b-pyramid=0:ref=1 " +
                   "-f mp4 ";
            }
            catch( Exception )
            {
                throw;
            }
        }

        /// <summary>
        /// Wraps a value in double quotes after deleting any quotes and backslashes inside it, so
        /// it stays one argument. My"Pro\file becomes "MyProfile", and null becomes "".
        /// </summary>
        private static string QuoteArgument( string value )
        {
            return "\"" + ( value ?? "" ).Replace( "\"", "" ).Replace( "\\", "" ) + "\"";
        }

        /// <summary>
        /// Encodes each view in play order, then either joins the clips into one file and deletes
        /// them, or leaves them in place. Cancellation is checked after each clip and ends both
        /// loops.
        /// </summary>
        public void Start()
        {
            try
            {
                var progressReport = new ProgressReportEventArgs( "Encoding", "Beginning encoding process", 4, 1 );
                ProgressUpdated( this, progressReport );

                // All clips go into a folder named after the playlist inside the target path; the
                // joined file goes in the target path itself.
                var dir = Path.Combine( EncodingOptions.FilePath, EncodingOptions.PlaylistName );
                if( !Directory.Exists( dir ) )
                {
                    Directory.CreateDirectory( dir );
                }

                for( var i = 0; i < Plays.Count; i++ )
                {
                    for( var j = 0; j < Plays[i].Views.Count; j++ )
                    {
                        progressReport.Title = $"Encoding file {CompletedFiles.Count + 1} of {MediaObjects.Count}";
                        ProgressUpdated( this, progressReport );

                        var mo = Plays[i].Views[j];
                        var playIndex = i + 1;
                        // Single-view plays get no camera suffix; play 3 with two views yields
                        // Name.003.cam1.mp4 and Name.003.cam2.mp4. CreateNewPlays rebuilds this
                        // same path to look up CompletedFiles, so both must change together.
                        var camIndex = Plays[i].Views.Count == 1 ? "" : $".cam{j + 1}";
                        var outputFile = Path.Combine( dir, EncodingOptions.PlaylistName + "." + playIndex.ToString( "000" ) + camIndex + ".mp4" );

                        var returnEntireVideo = "";
                        // When the job carries audio but this clip's source has none, -shortest
                        // ends the output when its shortest stream ends.
                        if( IncludeAudio && mo.MediaProperties.AudioStreams.Count == 0 )
                        {
                            returnEntireVideo = " -shortest";
                        }

                        var args = PreInputString + " " + mo.GetFFMpegSegmentString( IncludeAudio, EncodingOptions ) + " " + TranscodeString + returnEntireVideo + " \"" + outputFile + "\"";
                        // Blocks until ffmpeg closes stderr, which also happens after a cancel
                        // kills it.
                        StartFFMpegProcess( args, CancellationToken, progressReport );

                        // Counting the frames in the written file makes the progress base follow
                        // what was actually encoded.
                        var frames = MediaInfo.MediaInfo.GetFrameCount( outputFile );
                        EncodedFrames += frames;
                        var duration = mo.OutPoint - mo.InPoint;

                        // Added even on cancel, so the partial output is in the list that the
                        // cleanup below deletes.
                        CompletedFiles.Add( outputFile, new Tuple<double, double>( 0, duration ) );

                        if( CancellationToken.IsCancellationRequested )
                        {
                            foreach( var file in CompletedFiles.Keys )
                            {
                                if( File.Exists( file ) )
                                    File.Delete( file );
                            }

                            // Directory.Delete without the recursive flag only removes an empty
                            // folder and throws otherwise.
                            if( Directory.Exists( dir ) )
                            {
                                Directory.Delete( dir );
                            }

                            break;
                        }
                    }

                    if( CancellationToken.IsCancellationRequested )
                    {
                        break;
                    }
                }

                string outputPath = "";
                if( EncodingOptions.CreateSingleFile && !CancellationToken.IsCancellationRequested )
                {
                    // Writes the concat list of clip paths in encoding order, which is the order
                    // they appear in the joined file.
                    var txtFile = CreateInputFile( CompletedFiles.Keys.ToList() );

                    var outputFile = Path.Combine( EncodingOptions.FilePath, EncodingOptions.PlaylistName + ".mp4" );
                    // The concat demuxer reads the list, and -safe 0 lets it take absolute paths.
                    // -c copy joins without re-encoding. Trace logging makes ffmpeg print the
                    // per-packet lines that StartConcatFFMpegProcess parses for each clip's start
                    // time.
                    var concatArgs = "-f concat -safe 0 -i \"" + txtFile + "\" -c copy -loglevel trace -y \"" + outputFile + "\"";

                    progressReport.Title = "Concatenating files...";
                    progressReport.MaxValue = 1;
                    progressReport.CurrentValue = 0;
                    progressReport.Status = "Starting...";
                    ProgressUpdated( this, progressReport );

                    // Fills each CompletedFiles entry with the clip's start offset in the joined
                    // file; CreateNewPlays later reads these offsets.
                    StartConcatFFMpegProcess( concatArgs, CompletedFiles.Keys.ToList(), progressReport );

                    outputPath = outputFile;

                    progressReport.Title = "Cleaning up files";
                    ProgressUpdated( this, progressReport );

                    //Delete the individual files
                    foreach( var file in CompletedFiles )
                    {
                        // A clip that cannot be deleted is retried once after 500 ms; a second
                        // failure propagates out of Start.
                        try
                        {
                            if( File.Exists( file.Key ) )
                                File.Delete( file.Key );
                        }
                        catch( Exception )
                        {
                            Thread.Sleep( 500 );
                            File.Delete( file.Key );
                        }
                    }

                    if( Directory.Exists( dir ) )
                    {
                        Directory.Delete( dir );
                    }

                    if( CancellationToken.IsCancellationRequested )
                    {
                        if( File.Exists( EncodingOptions.FullFileName ) )
                        {
                            File.Delete( EncodingOptions.FullFileName );
                        }
                    }

                    // The list file is retried the same way, but a second failure is ignored.
                    if( File.Exists( txtFile ) )
                    {
                        try
                        {
                            File.Delete( txtFile );
                        }
                        catch( Exception )
                        {
                            try
                            {
                                Thread.Sleep( 500 );
                                File.Delete( txtFile );
                            }
                            catch( Exception )
                            {

                            }
                        }
                    }
                }
                else if( !EncodingOptions.CreateSingleFile && !cancellationTokenSource.IsCancellationRequested )
                {
                    // Without joining, the reported output path is a ~-prefixed .tempo file in the
                    // clip folder; on cancel it stays empty.
                    outputPath = Path.Combine( dir, "~" + EncodingOptions.PlaylistName + ".tempo" );
                }

                progressReport.CurrentValue = 0;
                progressReport.MaxValue = 0;
                if( CancellationToken.IsCancellationRequested )
                {
                    progressReport.Title = "Canceled";
                    progressReport.Status = "The user canceled the export process.";
                    ProgressUpdated( this, progressReport );
                }
                else
                {
                    progressReport.Title = "Create Data Files";
                    progressReport.Status = "Creating data files";
                    ProgressUpdated( this, progressReport );

                    // The new playlist is built only when not canceled, and it relies on the
                    // offsets and durations in CompletedFiles.
                    var newPlays = CreateNewPlays();
                    TempoFunctions.SavePlaylist( newPlays, false );

                    if( EncodingOptions.ExportData )
                    {
                        TempoFunctions.CreateCsvFile( newPlays, TempoFunctions.LoadColumns(), EncodingOptions.FullDataFileName );
                    }

                    progressReport.Title = "Finished";
                    progressReport.Status = EncodingOptions.PlaylistName + " was successfully created.";
                    ProgressUpdated( this, progressReport );
                }

                // Raised on both finish and cancel; the flag tells them apart, and outputPath is
                // empty on cancel.
                EncodingFinished?.Invoke( this, new FileEncodedEventArgs( outputPath, CancellationToken.IsCancellationRequested ) );
            }
            catch( Exception )
            {
                throw;
            }
            finally
            {
                // Cleared even when an exception escapes, which releases the probe results and
                // clip lists and makes the job single-use.
                SourceInfo = null;
                MediaObjects = null;
                Plays = null;
            }
        }

        /// <summary>
        /// Only signals the token. Work stops when the encoding loop next checks it: at the next
        /// stderr line or after the current clip.
        /// </summary>
        public void Cancel()
        {
            cancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Writes one concat line per path in ffmpeg's list format and returns the list's path.
        /// </summary>
        private string CreateInputFile( List<string> files )
        {
            try
            {
                var localAppDataPath = Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData );
                var tempoPath = Path.Combine( localAppDataPath, "ZalvaVex", "EncodingFiles" );
                if( !Directory.Exists( tempoPath ) )
                {
                    Directory.CreateDirectory( tempoPath );
                }

                var file = Path.GetRandomFileName();
                var newPath = Path.Combine( tempoPath, file );
                var fileStream = File.OpenWrite( newPath );
                using( var writer = new StreamWriter( fileStream ) )
                {
                    foreach( var f in files )
                    {
                        // A single quote inside a path is written as '\'' (close, escaped quote,
                        // reopen), so /a/it's.mp4 becomes file '/a/it'\''s.mp4'.
                        writer.WriteLine( $"file '{f.Replace( "'", "'\\''" )}'" );
                    }

                    return newPath;
                }
            }
            catch( Exception )
            {
                throw;
            }
        }

        /// <summary>
        /// Runs ffmpeg with the given arguments and reads its stderr line by line until ffmpeg
        /// closes it, turning frame= lines into progress.
        /// </summary>
        private void StartFFMpegProcess( string arguments, CancellationToken cancelToken, ProgressReportEventArgs ProgressReport )
        {
            var processInfo = new ProcessStartInfo()
            {
                FileName = "ffmpeg",
                Arguments = arguments,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                RedirectStandardError = true
            };

            var process = new Process
            {
                StartInfo = processInfo,
                EnableRaisingEvents = true
            };

            using( process )
            {
                try
                {
                    string line = null;
                    // The maximum covers the whole job, not this clip, since CurrentValue below
                    // adds the frames of earlier clips.
                    ProgressReport.MaxValue = TotalFrames;
                    process.Start();

                    double currentFrame = 0;
                    while( ( line = process.StandardError.ReadLine() ) != null )
                    {
                        // Cancel if the user requested it
                        if( cancelToken.IsCancellationRequested )
                        {
                            // Killing the process closes its stderr. The one-second pause comes
                            // before Start deletes the killed process's output file.
                            process.Kill();
                            ProgressReport.Title = "Canceling...";
                            ProgressReport.Status = "Cleaning up files";
                            ProgressUpdated( this, ProgressReport );

                            Thread.Sleep( 1000 );
                            break;
                        }

                        // Takes the text right after frame= up to fps= and trims it; for
                        // frame=  240 fps=59 that is 240, for frame=10240 fps=59 10240. Lines whose
                        // number fails to parse are skipped and keep the last value.
                        int index = line.IndexOf( "frame=" );
                        if( index >= 0 )
                        {
                            var fpsIndex = line.Substring( index + 6 ).IndexOf( "fps=" );
                            if( fpsIndex >= 0 )
                            {
                                string frameTxt = line.Substring( index + 6, fpsIndex ).Trim();

                                try
                                {
                                    currentFrame = Convert.ToDouble( frameTxt );
                                    // With 300 frames in earlier clips and this clip at frame 120,
                                    // progress shows 420 of TotalFrames.
                                    ProgressReport.CurrentValue = Math.Round( EncodedFrames + currentFrame, 0 );
                                }
                                catch( Exception ) { }
                            }
                        }

                        // Raised for every stderr line, including lines without a frame count.
                        ProgressReport.Status = string.Format( $"Encoding frame {ProgressReport.CurrentValue}/{TotalFrames}" );
                        ProgressUpdated.Invoke( this, ProgressReport );
                    }

                    try
                    {
                        foreach( ProcessThread t in process.Threads )
                        {
                            t.Dispose();
                        }
                    }
                    catch( Exception )
                    {

                    }
                }
                catch( Exception )
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Reads ffmpeg's trace output during concatenation to find, for each joined clip in turn,
        /// the first presentation time of its streams. That time is stored as the clip's offset in
        /// CompletedFiles.
        /// </summary>
        private void StartConcatFFMpegProcess( string arguments, List<string> files, ProgressReportEventArgs progressReport )
        {
            var processInfo = new ProcessStartInfo()
            {
                FileName = "ffmpeg",
                Arguments = arguments,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                RedirectStandardError = true
            };

            var process = new Process
            {
                StartInfo = processInfo,
                EnableRaisingEvents = true
            };

            using( process )
            {
                try
                {
                    process.Start();

                    // One stream per clip without audio, two with audio. This many distinct stream
                    // indexes must be seen for a clip before its offset is taken.
                    var fileIndexCount = IncludeAudio ? 2 : 1;
                    if( fileIndexCount == 0 )
                    {
                        throw new Exception( "Error getting the number of streams in the input file" );
                    }

                    string line = null;

                    for( int i = 0; i < CompletedFiles.Count; i++ )
                    {
                        var lines = new Dictionary<int, double>();
                        double diff = 0;
                        // Reading continues from where the previous clip stopped, so clips are
                        // matched strictly in order. If stderr ends first, the remaining clips
                        // keep an offset of 0.
                        while( ( line = process.StandardError.ReadLine() ) != null )
                        { 
                            if( line.Contains( $"file:{i}" ) && line.Contains( "concat" ) )
                            {
                                var fileIndexText = line.IndexOf( "file:" );
                                // The file index lies between "file:" and " stream", and the
                                // stream index between "stream:" and " pts:". The time comes after
                                // "pts_time:", in the part after the first '>', up to " dts:". A
                                // line holding file:1 stream:0 and, after '>', pts_time:12.5 dts:
                                // gives stream 0 at 12.5 seconds.
                                var fileIndex = Convert.ToInt32( line.Substring( fileIndexText + 5, line.IndexOf( " stream" ) - ( fileIndexText + 5 ) ) );

                                var streamIndexText = line.IndexOf( "stream:" );
                                var streamIndex = Convert.ToInt32( line.Substring( streamIndexText + 7, line.IndexOf( " pts:" ) - ( streamIndexText + 7 ) ) );

                                // Only the first time seen per stream is kept, which is where that
                                // clip starts in the joined file.
                                if( !lines.ContainsKey( streamIndex ) )
                                {
                                    var split = line.Split( '>' );
                                    var ptsIndex = split[1].IndexOf( "pts_time" );
                                    var pts = Convert.ToDouble( split[1].Substring( ptsIndex + 9, split[1].IndexOf( " dts:" ) - ( ptsIndex + 9 ) ), System.Globalization.CultureInfo.InvariantCulture );

                                    lines.Add( streamIndex, pts );
                                }

                                if( lines.Count == fileIndexCount && fileIndexCount == 1 )
                                {
                                    // The offset is stream 0's first time. A second clip first
                                    // seen at 12.5 seconds with duration 8 gets in point 12.5 and
                                    // out point 20.5 in CreateNewPlays.
                                    diff = lines[0];
                                    break;
                                }
                                else if( lines.Count == fileIndexCount && fileIndexCount == 2 )
                                {
                                    diff = lines[0];
                                    break;
                                }
                            }
                        }

                        var oldDuration = CompletedFiles[files[i]].Item2;
                        CompletedFiles[files[i]] = new Tuple<double, double>( diff, oldDuration );

                        try
                        {
                            foreach( ProcessThread t in process.Threads )
                            {
                                t.Dispose();
                            }
                        }
                        catch( Exception )
                        {

                        }
                    }

                    // The joined file is complete only once ffmpeg has written the rest of its output and exited.
                    process.StandardError.BaseStream.CopyTo( Stream.Null );
                    process.WaitForExit();
                }
                catch( Exception )
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// With the interop flag, fixed settings are used: 8 Mbit/s, 1280x720, 60000/1001 fps, High
        /// profile and level 4.0. Otherwise the settings are derived from the sources.
        /// </summary>
        private void SetEncodingSpecs( List<StreamInfo> streams, bool useInterop )
        {
            try
            {
                if( useInterop )
                {
                    EncodingOptions.Bitrate = 8000000;
                    EncodingOptions.Width = 1280;
                    EncodingOptions.Height = 720;
                    EncodingOptions.FrameRateNum = 60000;
                    EncodingOptions.FrameRateDen = 1001;
                    EncodingOptions.Profile = "High";
                    EncodingOptions.Level = "4.0";
                }
                else
                {
                    var bitrate = 0;
                    var w = 0;
                    var h = 0;
                    var num = 0;
                    var den = 0;
                    var profile = "";
                    var level = "";

                    foreach( var stream in streams )
                    {
                        // The widest source sets width, height, profile and level together, and an
                        // empty profile or level falls back to High or 4.0. If no source reports a
                        // positive width, profile and level stay empty.
                        if( w < stream.VideoStream.Width )
                        {
                            w = stream.VideoStream.Width;
                            h = stream.VideoStream.Height;
                            if( string.IsNullOrEmpty( stream.VideoStream.Profile ) )
                            {
                                profile = "High";
                            }
                            else
                            {
                                profile = stream.VideoStream.Profile;
                            }

                            if( string.IsNullOrEmpty( stream.VideoStream.Level ) )
                            {
                                level = "4.0";
                            }
                            else
                            {
                                level = stream.VideoStream.Level;
                            }
                        }

                        // Bitrate is the highest among the sources. HEVC sources count double (5
                        // Mbit/s HEVC counts as 10 Mbit/s), H.264 or AVC count as is, and other
                        // formats add nothing.
                        if( ( stream.VideoStream.Format.ToLower() == "h265" || stream.VideoStream.Format.ToLower() == "hevc" ) )
                        {
                            if( bitrate < stream.VideoStream.BitRate * 2 )
                            {
                                bitrate = stream.VideoStream.BitRate * 2;
                            }
                        }
                        else if( stream.VideoStream.Format.ToLower() == "h264" || stream.VideoStream.Format.ToLower().Contains( "avc" ) )
                        {
                            if( bitrate < stream.VideoStream.BitRate )
                            {
                                bitrate = stream.VideoStream.BitRate;
                            }
                        }

                        if( den == 0 )
                        {
                            num = stream.VideoStream.FrameRate_Num;
                            den = stream.VideoStream.FrameRate_Den;
                        }
                        else if( stream.VideoStream.FrameRate_Den != 0 )
                        {
                            // Rates are compared after integer division, so 60000/1001 counts as
                            // 59 and 30/1 as 30. Until a nonzero denominator is stored, each
                            // source's rate is taken as is. After that, a source replaces it only
                            // when strictly higher, and sources with a zero denominator are
                            // skipped.
                            if( num / den < stream.VideoStream.FrameRate_Num / stream.VideoStream.FrameRate_Den )
                            {
                                num = stream.VideoStream.FrameRate_Num;
                                den = stream.VideoStream.FrameRate_Den;
                            }
                        }
                    }

                    // Missing sizes fall back to 1280x720, so h is positive below. A zero bitrate
                    // therefore becomes 12 Mbit/s above 720 lines and 8 Mbit/s otherwise.
                    if( h == 0 || w == 0 )
                    {
                        w = 1280;
                        h = 720;
                    }

                    if( bitrate == 0 )
                    {
                        if( h > 720 )
                        {
                            bitrate = 12000000;
                        }
                        else if( h > 0 )
                        {
                            bitrate = 8000000;
                        }
                    }

                    // A zero numerator or denominator falls back to 60000/1001.
                    if( den == 0 || num == 0 )
                    {
                        num = 60000;
                        den = 1001;
                    }

                    EncodingOptions.Bitrate = bitrate;
                    EncodingOptions.Width = w;
                    EncodingOptions.Height = h;
                    EncodingOptions.FrameRateNum = num;
                    EncodingOptions.FrameRateDen = den;
                    EncodingOptions.Profile = profile;
                    EncodingOptions.Level = level;
                }
            }
            catch( Exception )
            {
                throw;
            }
        }

        /// <summary>
        /// Builds one play per original play, numbered from 1, with the same data and one view per
        /// original view. In single-file mode every view points at the joined file with its own in
        /// and out points; otherwise each points at its clip, from 0 to its duration.
        /// </summary>
        private List<Play> CreateNewPlays()
        {
            try
            {
                var newPlays = new List<Play>();
                for( var i = 0; i < Plays.Count; i++ )
                {
                    var playIndex = i + 1;
                    var newPlay = new Play
                    {
                        PlayData = Plays[i].PlayData,
                        PlayNumber = playIndex,
                        PlayName = EncodingOptions.PlaylistName + "." + playIndex.ToString( "000" ),
                        UpdateCompilationPlaylist = !EncodingOptions.CreateSingleFile
                    };

                    for( var j = 0; j < Plays[i].Views.Count; j++ )
                    {
                        var camIndex = Plays[i].Views.Count == 1 ? "" : $".cam{j + 1}";

                        var path = Path.Combine( EncodingOptions.FilePath, EncodingOptions.PlaylistName, EncodingOptions.PlaylistName + "." + playIndex.ToString( "000" ) + camIndex + ".mp4" );

                        TempoMediaObject mo;
                        if( EncodingOptions.CreateSingleFile )
                        {
                            mo = new TempoMediaObject( EncodingOptions.FullFileName );
                        }
                        else
                        {
                            mo = new TempoMediaObject( path );
                        }

                        // The lookup key must match the path Start wrote; a mismatch throws
                        // KeyNotFoundException.
                        mo.InPoint = CompletedFiles[path].Item1;
                        mo.OutPoint = CompletedFiles[path].Item1 + CompletedFiles[path].Item2;
                        mo.Camera = Plays[i].Views[j].Camera;

                        newPlay.Views.Add( mo );
                    }

                    newPlays.Add( newPlay );
                }

                return newPlays;
            }
            catch( Exception )
            {
                throw;
            }
        }

    }
}
