using AppKit;
using Xunit;
using ZalvaVex.Core;
using ZalvaVex.Mac;

namespace ZalvaVex.Tests
{
    public class ExportTests
    {
        [Fact]
        public async Task ExportAsOneFileGivesTheClipsInOrderWithPlaylistAndData()
        {
            var folder = TestMedia.NewFolder();
            var first = TestMedia.Clip(folder, "first.mp4", 2);
            var second = TestMedia.Clip(folder, "second.mp4", 1);
            var vc = MainWindow.Open(folder);
            await vc.OpenPlaylist(new[] { first, second });
            vc.PlaylistDataSource.Plays[0].PlayData["Down"] = 2L;
            var output = TestMedia.NewFolder();

            vc.View.Subviews.OfType<NSButton>().First(b => b.Title == "Export...").PerformClick(null);
            var sheet = (EncodingOptionsViewController)vc.PresentedViewControllers.Single();
            sheet.Outlet<NSTextField>("playlistNameTextBox").Edit("Cutup");
            sheet.Outlet<NSButton>("exportDataCheckBox").PerformClick(null);
            Console.SetIn(new StringReader(output + "\n\n"));
            sheet.View.Subviews.OfType<NSButton>().First(b => b.Title == "Choose...").PerformClick(null);
            sheet.View.Subviews.OfType<NSButton>().First(b => b.Title == "Start").PerformClick(null);

            var job = vc.EncodingJobs.Single();
            MainWindow.RunUntil(() => job.ButtonText == "Remove");
            var file = Path.Combine(output, "Cutup.mp4");
            Assert.InRange(TestMedia.ProbeDuration(file), 2.9, 3.2);
            Assert.Contains("audio", TestMedia.Run("ffprobe", $"-v error -show_entries stream=codec_type -of csv=p=0 \"{file}\""));
            Assert.Equal(2, (await TempoFunctions.GetPlaysFromFile(file)).Count);
            Assert.Equal(new[] { "Down", "2", "" }, File.ReadAllLines(Path.Combine(output, "Cutup.csv")).Select(l => l.Split(',')[0]));
            job.Cancel();
            Assert.Empty(vc.EncodingJobs);
        }
    
        [Fact]
        public async Task ExportAsSeveralFilesWithoutAudioAfterAnEmptyNameIsRefused()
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

            Button("Start").PerformClick(null);
            Assert.Contains("You must specify a playlist name", printed.ToString());
            Assert.Empty(vc.EncodingJobs);
            sheet.Outlet<NSTextField>("playlistNameTextBox").Edit("Parts");
            Button("Multiple files").PerformClick(null);
            Button("Remove audio").PerformClick(null);
            Button("Start").PerformClick(null);
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });

            var job = vc.EncodingJobs.Single();
            MainWindow.RunUntil(() => job.ButtonText == "Remove");
            var part = Path.Combine(output, "Parts", "Parts.001.mp4");
            Assert.Equal("video", TestMedia.Run("ffprobe", $"-v error -show_entries stream=codec_type -of csv=p=0 \"{part}\"").Trim());
            Assert.False(File.Exists(Path.Combine(output, "Parts.mp4")));
        }
    }
}
