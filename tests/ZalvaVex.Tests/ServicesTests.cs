/*
 * Exercises the core's cloud library, download, file share and account calls against locally run
 * services. Tests upload clips into blob containers, then check what the library loader, the
 * downloader, the share records and the user checks report. Tests that change process-wide state,
 * namely the service URL variable, the signed-in user and console output, set it back before
 * returning.
 */
using Microsoft.Identity.Client;
using Xunit;
using ZalvaVex.Core;
using ZalvaVex.Core.Api;
using ZalvaVex.Core.Events;
using ZalvaVex.Core.Models;

namespace ZalvaVex.Tests
{
    /// <summary>The core's web service and cloud storage calls, against Azurite and the services stand-in.</summary>
    public class ServicesTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so this runs before every test.
        /// </summary>
        public ServicesTests()
        {
            TestServices.EnsureStarted();
        }

        /// <summary>
        /// Local copies of a library's files go under application data, in a folder named by the
        /// library id. The module initializer points HOME inside the test root, so this folder is
        /// there too.
        /// </summary>
        static string LibraryFolder(Guid id) =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalvaVex", id.ToString());

        [Fact]
        public async Task Cloud_library_lists_supported_blobs_marked_downloaded_when_a_copy_exists()
        {
            TestServices.SignIn(TestServices.UserId);
            var folder = TestMedia.NewFolder();
            var clip = TestMedia.Clip(folder, "drill.mp4", 1);
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "not media");
            TestServices.Container(TestServices.LibraryId);
            await TempoFunctions.UploadFile(TestServices.LibraryId.ToString(), clip, "week1/drill.mp4");
            await TempoFunctions.UploadFile(TestServices.LibraryId.ToString(), clip, "week1/game.mp4");
            await TempoFunctions.UploadFile(TestServices.LibraryId.ToString(), Path.Combine(folder, "notes.txt"), "notes.txt");
            Directory.CreateDirectory(Path.Combine(LibraryFolder(TestServices.LibraryId), "week1"));
            // The local copy of game.mp4 is what marks it downloaded, and drill.mp4 has none.
            File.Copy(clip, Path.Combine(LibraryFolder(TestServices.LibraryId), "week1", "game.mp4"), true);

            // The first item is the library's folder, named from the service's library record, and
            // the files follow it.
            var items = await TempoFunctions.LoadCloudLibrary(TestServices.LibraryId, Guid.Empty);

            Assert.Equal("Team Film", items[0].Name);
            Assert.Equal(ObjectType.CloudFolder, items[0].DocumentType);
            var files = items.Skip(1).ToDictionary(i => Path.GetFileName(i.FullPath));
            Assert.Contains("drill.mp4", files.Keys);
            // Blobs that are not supported media, like notes.txt, are left out.
            Assert.DoesNotContain("notes.txt", files.Keys);
            Assert.All(files.Values, f => Assert.Equal((ObjectType.CloudFile, items[0].Id, TestServices.LibraryId.ToString()), (f.DocumentType, f.ParentId, f.CloudPath)));
            Assert.False(files["drill.mp4"].IsDownloaded);
            Assert.True(files["game.mp4"].IsDownloaded);

            var unknown = Guid.NewGuid();
            TestServices.Container(unknown);
            await TempoFunctions.UploadFile(unknown.ToString(), clip, "drill.mp4");
            // A container the service has no library record for makes loading fail.
            await Assert.ThrowsAnyAsync<Exception>(() => TempoFunctions.LoadCloudLibrary(unknown, Guid.Empty));

            var serviceUrl = Environment.GetEnvironmentVariable("ZALVAVEX_MEDIA_SERVICE_URL");
            // Nothing listens on port 1, so the record lookup fails and returns null rather than
            // throwing.
            Environment.SetEnvironmentVariable("ZALVAVEX_MEDIA_SERVICE_URL", "http://127.0.0.1:1");
            Assert.Null(await ApiFunctions.GetLibraryRecord(TestServices.LibraryId));
            Environment.SetEnvironmentVariable("ZALVAVEX_MEDIA_SERVICE_URL", serviceUrl);
        }

        [Fact]
        public async Task Download_writes_the_blob_and_its_playlist_with_progress()
        {
            var folder = TestMedia.NewFolder();
            var clip = TestMedia.Clip(folder, "scrimmage.mp4", 2);
            File.WriteAllText(Path.Combine(folder, "scrimmage.tempo"), "{}");
            var container = Guid.NewGuid();
            TestServices.Container(container);
            await TempoFunctions.UploadFile(container.ToString(), clip, "scrimmage.mp4");
            await TempoFunctions.UploadFile(container.ToString(), Path.Combine(folder, "scrimmage.tempo"), "scrimmage.tempo");
            var reports = new List<double>();
            var destination = Path.Combine(TestMedia.NewFolder(), "copy", "scrimmage.mp4");

            // The destination's copy folder does not exist yet and gets created. The playlist
            // lands beside the clip with the .tempo extension, and progress ends at the file's
            // byte count after more than one report.
            Assert.True(await TempoFunctions.DownloadCloudFile(container.ToString(), "scrimmage.mp4", destination, new SyncProgress(p => reports.Add(p.CurrentValue))));

            Assert.Equal(File.ReadAllBytes(clip), File.ReadAllBytes(destination));
            Assert.Equal("{}", File.ReadAllText(Path.ChangeExtension(destination, ".tempo")));
            Assert.Equal(new FileInfo(clip).Length, reports.Last());
            Assert.True(reports.Count > 1);
        }

        /// <summary>
        /// Calls the action inline, so every report is already in the list when the download's
        /// await returns. Progress&lt;T&gt; would post reports to a context or the thread pool
        /// instead.
        /// </summary>
        class SyncProgress : IProgress<ProgressReportEventArgs>
        {
            readonly Action<ProgressReportEventArgs> report;
            public SyncProgress(Action<ProgressReportEventArgs> report) => this.report = report;
            public void Report(ProgressReportEventArgs value) => report(value);
        }

        [Fact]
        public async Task File_shares_round_trip_by_name_email_and_md5()
        {
            var clip = TestMedia.Clip(TestMedia.NewFolder(), "shared.mp4", 1);
            // Shares are looked up by file name, a recipient email and the file's MD5, and a wrong
            // recipient or hash finds nothing.
            var md5 = TempoFunctions.CalculateMd5(clip);
            var share = new SharedFile(Guid.NewGuid(), md5, "shared.mp4", "cloud/shared.mp4", TestServices.Email, new List<string> { "assistant@team.test" }, DateTime.Now);

            await share.InsertRecord();
            Assert.Equal(share.Id, (await TempoFunctions.GetFileShare("shared.mp4", "assistant@team.test", md5)).Id);
            Assert.Null(await TempoFunctions.GetFileShare("shared.mp4", "other@team.test", md5));
            Assert.Null(await TempoFunctions.GetFileShare("shared.mp4", "assistant@team.test", "0000"));

            share.SharedTo = new List<string> { "other@team.test" };
            // UpdateRecord replaces the recipient list and writes it to the services' store file.
            await share.UpdateRecord();
            Assert.Equal(new[] { "other@team.test" }, (await TempoFunctions.GetFileShare("shared.mp4", "other@team.test", md5)).SharedTo);
            Assert.Contains("other@team.test", File.ReadAllText(TestServices.StorePath));

            // After deletion even the owner finds nothing, and deleting or updating again throws.
            await share.DeleteFileShare();
            Assert.Null(await TempoFunctions.GetFileShare("shared.mp4", TestServices.Email, md5));
            await Assert.ThrowsAnyAsync<Exception>(() => share.DeleteFileShare());
            await Assert.ThrowsAnyAsync<Exception>(() => share.UpdateRecord());
        }

        [Fact]
        public async Task User_session_update_and_account_checks_give_the_service_answer()
        {
            // VerifyUser checks the signed-in user's session id with the service. The user is
            // cleared afterwards so later tests start signed out.
            TempoSettings.User = new UserModel { Id = TestServices.UserId, SessionId = TestServices.SessionId };
            Assert.True(await ApiFunctions.VerifyUser());
            TempoSettings.User.SessionId = "another session";
            Assert.False(await ApiFunctions.VerifyUser());
            TempoSettings.User = null;

            Assert.True(await ApiFunctions.IsUpdateAvailable(false, 2, 0, 4));
            Assert.False(await ApiFunctions.IsUpdateAvailable(false, 2, 0, 5));
            Assert.False(await ApiFunctions.IsUpdateAvailable(true, 2, 1, 0));

            // UserAccount.VerifyUser returns the service's answer for the email and token as the
            // text true or false.
            Assert.Equal("true", await new UserAccount(TestServices.Email, TestServices.Token).VerifyUser());
            Assert.Equal("false", await new UserAccount(TestServices.Email, "old token").VerifyUser());
        }

        [Fact]
        public async Task Signed_in_user_is_never_subscribed_so_the_check_stays_shut()
        {
            TestServices.SignIn(TestServices.UserId);
            // GetUserInfo returns the signed-in user's record, subscribed to the one library but
            // with no active subscription, trial or super user flag.
            var user = await ApiFunctions.GetUserInfo();
            Assert.Equal(TestServices.Email, user.Email);
            Assert.Equal(new[] { TestServices.LibraryId.ToString() }, user.LibrarySubscriptions);
            Assert.False(user.IsSubscriptionActive || user.IsTrial || user.IsSuperUser);

            TestServices.SignIn("nobody");
            // An unknown user makes it throw a plain Exception carrying the service's message.
            Assert.Equal("No user was found", (await Assert.ThrowsAsync<Exception>(() => ApiFunctions.GetUserInfo())).Message);
        }
    
        [Fact]
        public async Task Outline_shows_the_cloud_libraries_and_downloads_or_deletes_a_local_copy()
        {
            TestServices.SignIn(TestServices.UserId);
            var clip = TestMedia.Clip(TestMedia.NewFolder(), "film.mp4", 1);
            TestServices.Container(TestServices.LibraryId);
            await TempoFunctions.UploadFile(TestServices.LibraryId.ToString(), clip, "film.mp4");
            var local = Path.Combine(LibraryFolder(TestServices.LibraryId), "film.mp4");
            var unknown = Guid.NewGuid().ToString();
            var output = new StringWriter();
            // Console output is captured because a library that fails to load is reported only
            // there.
            Console.SetOut(output);
            // The user subscribes to the uploaded library and to an id with no container. The
            // failing id must not stop the other library from loading.
            var vc = MainWindow.Open(TestMedia.NewFolder(), "", new UserModel { LibrarySubscriptions = new List<string> { TestServices.LibraryId.ToString(), unknown } });

            MainWindow.RunUntil(() => output.ToString().Contains($"Error loading the library {unknown}") && vc.Row("film.mp4") != null);
            await TempoFunctions.UploadFile(TestServices.LibraryId.ToString(), clip, "film2.mp4");
            // The library's menu offers adding libraries and refreshing, and a refresh picks up
            // film2.mp4, uploaded after the first load.
            Assert.Equal(new[] { "addlibraries", "refreshlibrary" }, vc.OpenMenu("Team Film"));
            vc.Choose("refreshlibrary");
            MainWindow.RunUntil(() => vc.Row("film2.mp4") != null);
            // A file without a local copy offers download, and once it is downloaded the same slot
            // offers deletelocally.
            Assert.Equal(new[] { "open", "separator1", "download" }, vc.OpenMenu("film.mp4"));
            vc.Choose("download");
            MainWindow.RunUntil(() => vc.Row("film.mp4").IsDownloaded);
            Assert.Equal(File.ReadAllBytes(clip), File.ReadAllBytes(local));

            Assert.Equal(new[] { "open", "separator1", "deletelocally" }, vc.OpenMenu("film.mp4"));
            vc.Choose("deletelocally");
            MainWindow.RunUntil(() => !vc.Row("film.mp4").IsDownloaded);
            // Standard output is restored, with AutoFlush, before the last check.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            Assert.False(File.Exists(local));
        }
    }
}
