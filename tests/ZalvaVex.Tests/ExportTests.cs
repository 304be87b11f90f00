/*
 * Drives the Mac export flow end to end and checks the ffmpeg argument strings an encoding job
 * builds. The UI tests open the main window on generated clips, press Export..., fill the options
 * sheet through its outlets and press Start. They then wait on the main loop for the job row to
 * change, and check the output with ffprobe. Panels and alerts read their answers from stdin and
 * print their messages to stdout, so the tests feed Console.SetIn and capture Console.SetOut,
 * restoring stdout afterward. EncodingJobArgumentTests builds jobs without the UI and reads their
 * private fields by reflection.
 */
using AppKit;
using Xunit;
using ZalvaVex.Core;
using ZalvaVex.Core.Encoding;
using ZalvaVex.Core.Models;
using ZalvaVex.Mac;
using ZalvaVex.Mac.Models;

namespace ZalvaVex.Tests
{
    /// <summary>
    /// The three UI export cases: one combined file with data, several files without audio after
    /// refused names, and cancelling a running job.
    /// </summary>
    public class ExportTests
    {
        /// <summary>The jobs table's button of the only job.</summary>
        static NSButton JobButton(ViewController vc) => (NSButton)vc.EncodingJobsTableView.GetView(3, 0, true);

        [Fact]
        public async Task ExportAsOneFileGivesTheClipsInOrderWithPlaylistAndData()
        {
            var folder = TestMedia.NewFolder();
            // The clips are 12 s and 6 s long, so the joined export should last about 18 s.
            var first = TestMedia.Clip(folder, "first.mp4", 12);
            var second = TestMedia.Clip(folder, "second.mp4", 6);
            var vc = MainWindow.Open(folder);
            await vc.OpenPlaylist(new[] { first, second });
            // Setting a value on the first play gives the exported CSV a data row to check.
            vc.PlaylistDataSource.Plays[0].PlayData["Down"] = 2L;
            var output = TestMedia.NewFolder();

            vc.View.Subviews.OfType<NSButton>().First(b => b.Title == "Export...").PerformClick(null);
            var sheet = (EncodingOptionsViewController)vc.PresentedViewControllers.Single();
            sheet.Outlet<NSTextField>("playlistNameTextBox").Edit("Cutup");
            sheet.Outlet<NSButton>("exportDataCheckBox").PerformClick(null);
            // Stdin answers the folder chooser with the output path; the blank lines answer any
            // later prompts.
            Console.SetIn(new StringReader(output + "\n\n"));
            sheet.View.Subviews.OfType<NSButton>().First(b => b.Title == "Choose...").PerformClick(null);
            sheet.View.Subviews.OfType<NSButton>().First(b => b.Title == "Start").PerformClick(null);

            var file = Path.Combine(output, "Cutup.mp4");
            double? probed = null;
            // probed is set when the job reports its output file, using ffprobe on that file.
            vc.EncodingJobs.Single().EncodingFinished += (s, e) => probed = TestMedia.ProbeDuration(e.File);
            // The job's button switches to Remove once the job has finished.
            MainWindow.RunUntil(() => JobButton(vc).Title == "Remove");
            Assert.Equal(new[] { "Finished" }, vc.EncodingJobsTableView.Cells("StatusTitle"));
            // 12 s + 6 s = 18 s; the range allows for container rounding.
            Assert.InRange(probed.Value, 17.9, 18.2);
            Assert.Contains("audio", TestMedia.Run("ffprobe", $"-v error -show_entries stream=codec_type -of csv=p=0 \"{file}\""));
            Assert.Equal(2, (await TempoFunctions.GetPlaysFromFile(file)).Count);
            // The first CSV column holds the header "Down", the first play's 2, and nothing for
            // the second play.
            Assert.Equal(new[] { "Down", "2", "" }, File.ReadAllLines(Path.Combine(output, "Cutup.csv")).Select(l => l.Split(',')[0]));
            // Pressing Remove on a finished job deletes its row.
            JobButton(vc).PerformClick(null);
            Assert.Equal(0, (int)vc.EncodingJobsTableView.RowCount);
        }
    
        [Fact]
        public async Task ExportAsSeveralFilesWithoutAudioAfterBadNamesAreRefused()
        {
            var folder = TestMedia.NewFolder();
            var clip = TestMedia.Clip(folder, "game.mp4", 2);
            var vc = MainWindow.Open(folder);
            await vc.OpenPlaylist(new[] { clip });
            var output = TestMedia.NewFolder();
            vc.View.Subviews.OfType<NSButton>().First(b => b.Title == "Export...").PerformClick(null);
            var sheet = (EncodingOptionsViewController)vc.PresentedViewControllers.Single();
            NSButton Button(string title) => sheet.View.Subviews.OfType<NSButton>().First(b => b.Title == title);
            sheet.Outlet<NSTextField>("folderPathTextBox").Edit(output);
            var printed = new StringWriter();
            Console.SetOut(printed);

            // With no playlist name entered, Start prints a refusal instead of starting a job.
            Button("Start").PerformClick(null);
            Assert.Contains("You must specify a playlist name", printed.ToString());
            Directory.CreateDirectory(Path.Combine(output, "Taken"));
            // Each bad name is refused for its own reason: a leading ~, a slash, or a folder of
            // that name already in the destination.
            foreach (var (name, refusal) in new[] { ("~cut", "utilizes the ~ character"), ("a/b", "check for invalid symbols"), ("Taken", "already exists in the destination") })
            {
                sheet.Outlet<NSTextField>("playlistNameTextBox").Edit(name);
                Button("Start").PerformClick(null);
                Assert.Contains(refusal, printed.ToString());
            }
            // None of the refused attempts queued a job.
            Assert.Empty(vc.EncodingJobs);
            sheet.Outlet<NSTextField>("playlistNameTextBox").Edit("Parts");
            Button("Multiple files").PerformClick(null);
            Button("Remove audio").PerformClick(null);
            Button("Start").PerformClick(null);
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });

            // Pressed once the job has finished, before the main loop shows Remove.
            var job = vc.EncodingJobs.Single();
            // EncodingJob is a private field of the job's view model; it becomes null once the job
            // has finished.
            var encodingJob = typeof(EncodingJobViewModel).GetField("EncodingJob", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            // Polling the field without running the main loop leaves the button showing Cancel
            // even though the job is done.
            Assert.True(SpinWait.SpinUntil(() => encodingJob.GetValue(job) == null, TimeSpan.FromSeconds(60)));
            Assert.Equal("Cancel", JobButton(vc).Title);
            // Cancel on an already finished job still removes it from the list.
            JobButton(vc).PerformClick(null);
            Assert.Empty(vc.EncodingJobs);
            // Multiple-file export writes into a subfolder named after the playlist, with numbered
            // files such as Parts.001.mp4.
            var part = Path.Combine(output, "Parts", "Parts.001.mp4");
            // Remove audio leaves only a video stream in the part.
            Assert.Equal("video", TestMedia.Run("ffprobe", $"-v error -show_entries stream=codec_type -of csv=p=0 \"{part}\"").Trim());
            Assert.False(File.Exists(Path.Combine(output, "Parts.mp4")));
        }

        [Fact]
        public async Task CancelStopsARunningJobLeavesNoFileAndRemovesIt()
        {
            var folder = TestMedia.NewFolder();
            // Three 20 s clips give the encoder enough work to be caught mid-encode.
            var clip = TestMedia.Clip(folder, "long.mp4", 20);
            var vc = MainWindow.Open(folder);
            await vc.OpenPlaylist(new[] { clip, clip, clip });
            var output = TestMedia.NewFolder();
            vc.View.Subviews.OfType<NSButton>().First(b => b.Title == "Export...").PerformClick(null);
            var sheet = (EncodingOptionsViewController)vc.PresentedViewControllers.Single();
            sheet.Outlet<NSTextField>("folderPathTextBox").Edit(output);
            sheet.Outlet<NSTextField>("playlistNameTextBox").Edit("Stopped");
            sheet.View.Subviews.OfType<NSButton>().First(b => b.Title == "Start").PerformClick(null);
            var job = vc.EncodingJobs.Single();
            Core.Events.FileEncodedEventArgs finished = null;
            job.EncodingFinished += (s, e) => finished = e;
            var jobs = vc.EncodingJobsTableView;

            // Waits until frames are being reported and the progress bar has moved, so the cancel
            // hits a running job.
            MainWindow.RunUntil(() => jobs.Cells("StatusBody")[0].StartsWith("Encoding frame") && ((NSProgressIndicator)jobs.GetView(2, 0, true)).DoubleValue > 0);
            Assert.StartsWith("Encoding file", jobs.Cells("StatusTitle")[0]);
            // The progress bar shows CurrentValue / MaxValue.
            Assert.Equal(job.CurrentValue / job.MaxValue, ((NSProgressIndicator)jobs.GetView(2, 0, true)).DoubleValue);
            Assert.Equal("Cancel", JobButton(vc).Title);
            JobButton(vc).PerformClick(null);
            // Cancelling removes the row right away, before the encoder has stopped.
            Assert.Equal(0, (int)jobs.RowCount);

            MainWindow.RunUntil(() => finished != null);
            Assert.True(finished.Canceled);
            // A cancelled job reports Canceled with an empty File, and leaves nothing in the
            // output folder.
            Assert.Equal("", finished.File);
            Assert.Empty(Directory.GetFileSystemEntries(output));
        }
    }

    /// <summary>The ffmpeg argument strings that an EncodingJob builds for each clip, read from its private fields.</summary>
    public class EncodingJobArgumentTests
    {
        /// <summary>
        /// Reads a private instance field of the job by name; a misspelled name makes GetField
        /// return null and the call fails.
        /// </summary>
        static T Field<T>(EncodingJob job, string name) =>
            (T)typeof(EncodingJob).GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(job);

        /// <summary>
        /// Builds one play per clip, each numbered from 1 with a single view from 0 to 1 s.
        /// </summary>
        static List<Play> Plays(params string[] clips) =>
            clips.Select((c, i) => new Play { PlayNumber = i + 1, Views = { new TempoMediaObject(c) { InPoint = 0, OutPoint = 1 } } }).ToList();

        /// <summary>
        /// The video part of the transcode string that interop mode produces, fixed at 60000/1001
        /// fps, 8 Mb/s, High profile, level 4.0.
        /// </summary>
        const string Video = "-c:v libx264 -vsync 1 -profile:v \"High\" -level:v \"4.0\" -b:v 8000000 -video_track_timescale 60000 -r 60000/1001 "
            + "-coder 0 -pix_fmt yuv420p -x264-params keyint=30:scenecut=0:bframes=0:b-adapt=0:b-pyramid=0:ref=1 -f mp4 ";

        [Fact]
        public void OneSourceWithAudioKeepsAudioForAllAndInteropFixesTheVideo()
        {
            var folder = TestMedia.NewFolder();
            var options = new EncodingOptions { UseInteropSpec = true };
            // The first clip is made with the extra flag, which on its own gives a job without
            // audio (see the last assertion of the next test); the second clip has audio.
            var job = new EncodingJob(options, Plays(TestMedia.Clip(folder, "silent.mp4", 1, true), TestMedia.Clip(folder, "tone.mp4", 1)));

            // One source with audio is enough for audio to be kept for the whole job.
            Assert.True(Field<bool>(job, "IncludeAudio"));
            Assert.Equal("-hwaccel:v auto -dn -y -sn", Field<string>(job, "PreInputString"));
            Assert.Equal("-c:a aac -b:a 192k -ar 48000 -ac 2 -async 48000 " + Video, Field<string>(job, "TranscodeString"));
            // Two 1 s plays at 60000/1001 ≈ 59.94 fps give 119.88 frames, which rounds to 120.
            Assert.Equal(120, Field<double>(job, "TotalFrames"), 0);

            // The quote and backslash are stripped from the profile, leaving High.
            options.Profile = "Hi\"gh\\";
            job.SetTranscodeString();
            Assert.Contains("-profile:v \"High\" ", Field<string>(job, "TranscodeString"));
        }

        [Fact]
        public void RemovedOrMissingAudioIsSkippedAndSourcesSetTheVideo()
        {
            var folder = TestMedia.NewFolder();
            var options = new EncodingOptions { RemoveAudio = true, UseSoftwareEncoding = true };
            var job = new EncodingJob(options, Plays(TestMedia.Clip(folder, "tone.mp4", 1)));

            Assert.False(Field<bool>(job, "IncludeAudio"));
            // Removing audio puts -an at the front of the pre-input string.
            Assert.Equal(" -an -dn -y -sn", Field<string>(job, "PreInputString"));
            Assert.StartsWith("-c:v libx264 -vsync 1 ", Field<string>(job, "TranscodeString"));
            // Without interop, the timescale and frame rate follow the source's 25 fps.
            Assert.Contains("-video_track_timescale 25 -r 25/1 ", Field<string>(job, "TranscodeString"));
            // The options' size is filled in from the source, 160×120.
            Assert.Equal((160, 120), (options.Width, options.Height));

            Assert.False(Field<bool>(new EncodingJob(new EncodingOptions(), Plays(TestMedia.Clip(folder, "silent.mp4", 1, true))), "IncludeAudio"));
        }
    }
}
