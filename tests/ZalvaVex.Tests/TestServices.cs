/*
 * Starts Azurite and the services app once per test process, each on a free loopback port, and
 * waits until each accepts TCP connections. It then publishes their addresses through environment
 * variables that the core code and Container read. Both child processes get the path of a seeded
 * JSON store whose ids match the public constants here. Tests call EnsureStarted before anything
 * that reads those variables, and SignIn installs a session token for a given user.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Azure.Storage.Blobs;
using Microsoft.Identity.Client;
using ZalvaVex.Core.Api;

namespace ZalvaVex.Tests
{
    /// <summary>
    /// Azurite and the services stand-in (stubs/ZalvaVexServices) on free ports, started once, with the
    /// settings that point the core at them and a store of one user, one library and one account.
    /// </summary>
    public static class TestServices
    {
        /// <summary>
        /// These values are written into the seeded store by Start, so tests can refer to the same
        /// user, session, account and token.
        /// </summary>
        public const string UserId = "u1", SessionId = "s1", Email = "coach@team.test", Token = "t1";
        public static readonly Guid LibraryId = Guid.Parse("5d2c1f7e-1111-4c1b-9a55-0c7e0e2d4a01");
        public static string StorePath { get; private set; }
        /// <summary>
        /// The default Lazy mode runs Start on only one thread; if Start throws, later calls to
        /// Value throw the same exception.
        /// </summary>
        static readonly Lazy<bool> started = new Lazy<bool>(Start);
        static readonly List<Process> processes = new List<Process>();

        public static void EnsureStarted() => _ = started.Value;

        public static BlobContainerClient Container(Guid id)
        {
            // The connection string is set by Start, so EnsureStarted must run first or the
            // variable is null.
            var container = new BlobContainerClient(Environment.GetEnvironmentVariable("ZALVAVEX_STORAGE_CONNECTION"), id.ToString());
            container.CreateIfNotExists();
            return container;
        }

        /// <summary>A signed-in session's token, as the sign-in leaves it; the id token names the user.</summary>
        public static void SignIn(string userId)
        {
            // The middle segment is base64 of a JSON body holding the user id as "oid", with
            // padding trimmed, e.g. {"oid":"u1"}.
            var idToken = "e30." + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes($"{{\"oid\":\"{userId}\"}}")).TrimEnd('=') + ".sig";
            ApiFunctions.AuthResult = new AuthenticationResult("access-token", false, userId, DateTimeOffset.Now.AddHours(1), DateTimeOffset.Now.AddHours(1),
                "tenant", null, idToken, new[] { "scope" }, Guid.NewGuid());
        }

        static bool Start()
        {
            var folder = TestMedia.NewFolder();
            StorePath = Path.Combine(folder, "store.json");
            File.WriteAllText(StorePath, $$"""
                { "users": [ { "Id": "{{UserId}}", "Email": "{{Email}}", "SessionId": "{{SessionId}}", "IsSubscriptionActive": true, "IsSuperUser": true,
                               "LibrarySubscriptions": [ "{{LibraryId}}" ] } ],
                  "libraries": [ { "Id": "{{LibraryId}}", "Name": "Team Film" } ],
                  "latestVersion": { "windows": "2.1.0", "mac": "2.0.5" },
                  "accounts": [ { "Email": "{{Email}}", "Token": "{{Token}}" } ] }
                """);
            // Kills each child's whole process tree when the test process exits.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => processes.ForEach(p => p.Kill(true));

            var blobPort = FreePort();
            Launch("azurite-blob", $"--blobHost 127.0.0.1 --blobPort {blobPort} --location \"{Path.Combine(folder, "azurite")}\" --silent --skipApiVersionCheck", blobPort);
            Environment.SetEnvironmentVariable("ZALVAVEX_STORAGE_CONNECTION", "DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;"
                + "AccountKey=Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;"
                + $"BlobEndpoint=http://127.0.0.1:{blobPort}/devstoreaccount1;");

            var servicePort = FreePort();
            // Maps the test output folder to the matching stubs output folder by swapping that
            // path segment.
            var service = AppContext.BaseDirectory.Replace(Path.Combine("tests", "ZalvaVex.Tests"), Path.Combine("stubs", "ZalvaVexServices"));
            Launch("dotnet", $"\"{Path.Combine(service, "ZalvaVexServices.dll")}\" --urls http://127.0.0.1:{servicePort}", servicePort);
            foreach (var name in new[] { "ZALVAVEX_MEDIA_SERVICE_URL", "ZALVAVEX_FILESHARE_URL", "ZALVAVEX_ACCOUNTS_URL" })
            {
                Environment.SetEnvironmentVariable(name, $"http://127.0.0.1:{servicePort}");
            }
            return true;
        }

        static void Launch(string program, string arguments, int port)
        {
            var info = new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true };
            // Both children read the seeded store from this variable.
            info.Environment["ZALVAVEX_SERVICES_STORE"] = StorePath;
            var process = Process.Start(info);
            // Reads stdout asynchronously so the child does not block once the pipe buffer fills.
            process.BeginOutputReadLine();
            processes.Add(process);
            // Retries every 200 ms; after 150 failures (about 30 seconds), the SocketException
            // escapes and Start fails.
            for (var tries = 0; ; tries++)
            {
                try
                {
                    using var client = new TcpClient("127.0.0.1", port);
                    return;
                }
                catch (SocketException) when (tries < 150)
                {
                    Thread.Sleep(200);
                }
            }
        }

        /// <summary>
        /// Binding to port 0 lets the OS pick an unused port, which is released on Stop before it
        /// is returned.
        /// </summary>
        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
