using System.Diagnostics;
using Xunit;
using ZalvaVex.Core;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalvaVex.Tests
{
    /// <summary>
    /// Folders and small clips made for the tests: ffmpeg's lavfi sources, settings in a fresh folder.
    /// </summary>
    public static class TestMedia
    {
        static readonly string Root = Path.Combine(Path.GetTempPath(), "zalvavex-tests-" + Environment.ProcessId);
        static int folders;

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Initialize()
        {
            Environment.SetEnvironmentVariable("HOME", Path.Combine(Root, "home"));
            // Without it, LocalApplicationData is "" and app data lands in the working folder, where later runs find it.
            Directory.CreateDirectory(Path.Combine(Root, "home", ".local", "share"));
            TempoSettings.SettingsPath = Path.Combine(Root, "settings", "temposettings.json");
        }

        public static string NewFolder()
        {
            var path = Path.Combine(Root, "f" + Interlocked.Increment(ref folders));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>Makes a clip of the given seconds at 25 fps, with a tone unless silent.</summary>
        public static string Clip(string folder, string name, int seconds = 2, bool silent = false)
        {
            var path = Path.Combine(folder, name);
            var audio = silent ? "" : $"-f lavfi -i sine=duration={seconds} -c:a aac ";
            Run("ffmpeg", $"-v error -y -f lavfi -i testsrc=duration={seconds}:size=160x120:rate=25 {audio}-c:v libx264 -pix_fmt yuv420p -shortest \"{path}\"");
            return path;
        }

        public static string Run(string program, string arguments)
        {
            var process = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true, RedirectStandardError = true });
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            Assert.True(process.ExitCode == 0, error);
            return output.Result;
        }

        /// <summary>Makes the current culture one whose decimal mark is a comma, until disposed.</summary>
        public static IDisposable CommaDecimalCulture()
        {
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            return new Restore(() => System.Globalization.CultureInfo.CurrentCulture = culture);
        }

        sealed class Restore(Action undo) : IDisposable
        {
            public void Dispose() => undo();
        }

        public static double ProbeDuration(string path) =>
            double.Parse(Run("ffprobe", $"-v error -show_entries format=duration -of csv=p=0 \"{path}\""), System.Globalization.CultureInfo.InvariantCulture);
    }
}
