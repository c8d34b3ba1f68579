/*
 * Tests UpdaterClient against a local HttpListener that serves whatever each test puts into _files
 * and logs every requested path in _requested. The manifest tests assert what
 * TryGetUpdateInfoAsync reports for newer, unparsable or missing manifests. The StartUpdateAsync
 * and CheckAndMaybeUpdateAsync tests assert false returns plus the exact request order, which
 * shows which cases download the MSI. The worker tests run RunUpdateWorkerAsync against an msiexec
 * stub found on PATH. Each test gets a fresh instance, and so a new port and listener, which
 * Dispose closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace PrepareADUsers.Tests
{
    public class UpdaterClientTests : IDisposable
    {
        private const string MsiContent = "kein echtes MSI";
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, string> _files = new Dictionary<string, string>();
        /// <summary>
        /// Filled from the Serve task, hence the lock there; tests compare it only after their
        /// awaited client calls.
        /// </summary>
        private readonly List<string> _requested = new List<string>();
        private readonly string _baseUrl;

        public UpdaterClientTests()
        {
            TestProfile.Ensure();
            // Port 0 lets the OS pick a free loopback port; the probe is stopped so HttpListener
            // can then bind that port under its prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _baseUrl = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(_baseUrl);
            _listener.Start();
            Task.Run(Serve);
        }

        /// <summary>
        /// Closing the listener makes the pending GetContextAsync throw, which returns from Serve
        /// and ends the background loop.
        /// </summary>
        public void Dispose() => _listener.Close();

        /// <summary>Serves _files by path; any other path gets 404.</summary>
        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch { return; }
                string path = ctx.Request.Url.AbsolutePath;
                lock (_requested) _requested.Add(path);
                if (_files.TryGetValue(path, out string body))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                else
                {
                    ctx.Response.StatusCode = 404;
                }
                ctx.Response.Close();
            }
        }

        private string Manifest(string version, string msiUrl, string sha256) =>
            Newtonsoft.Json.JsonConvert.SerializeObject(
                new global::UpdateManifest { Version = version, MsiUrl = msiUrl, MsiSha256 = sha256 });

        [Fact]
        public async Task TryGetUpdateInfo_NewerVersion_ReportsUpdate()
        {
            // The assertion expects the -beta and +abc suffixes to be dropped, so the remote
            // version is 99.1.0 and is reported as an update.
            _files["/manifest.json"] = Manifest("99.1.0-beta+abc", _baseUrl + "update.msi", null);

            UpdateCheckResult info = await UpdaterClient.TryGetUpdateInfoAsync(_baseUrl + "manifest.json");

            Assert.True(info.UpdateAvailable);
            Assert.Equal(new Version(99, 1, 0), info.RemoteVersion);
            Assert.Equal(_baseUrl + "update.msi", info.Manifest.MsiUrl);
        }

        [Fact]
        public async Task TryGetUpdateInfo_BadVersionOrFailedRequest_ReportsNoUpdate()
        {
            // With a version string that is not a number, the manifest is still returned but no
            // update is reported; a 404 gives no manifest at all.
            _files["/manifest.json"] = Manifest("neu", _baseUrl + "update.msi", null);

            UpdateCheckResult badVersion = await UpdaterClient.TryGetUpdateInfoAsync(_baseUrl + "manifest.json");
            UpdateCheckResult notFound = await UpdaterClient.TryGetUpdateInfoAsync(_baseUrl + "fehlt.json");

            Assert.False(badVersion.UpdateAvailable);
            Assert.NotNull(badVersion.Manifest);
            Assert.False(notFound.UpdateAvailable);
            Assert.Null(notFound.Manifest);
        }

        [Fact]
        public async Task StartUpdate_HashMismatchNoHashOrNoMsiUrl_ReturnsFalse()
        {
            _files["/update.msi"] = MsiContent;
            // Three manifests that must each be refused: one whose 64-character hash the served
            // body is expected not to match, one with no hash, and one with no MSI URL.
            var mismatch = new global::UpdateManifest { Version = "99.1.0", MsiUrl = _baseUrl + "update.msi", MsiSha256 = new string('0', 64) };
            var noHash = new global::UpdateManifest { Version = "99.1.0", MsiUrl = _baseUrl + "update.msi" };
            var noMsi = new global::UpdateManifest { Version = "99.1.0" };

            Assert.False(await UpdaterClient.StartUpdateAsync("PrepareADUsers.exe", mismatch, new Version(99, 1, 0)));
            Assert.False(await UpdaterClient.StartUpdateAsync("PrepareADUsers.exe", noHash, new Version(99, 1, 0)));
            Assert.False(await UpdaterClient.StartUpdateAsync("PrepareADUsers.exe", noMsi, new Version(99, 1, 0)));
            // The MSI was downloaded once, so the hash check refused it; without a hash nothing is downloaded.
            Assert.Equal(new[] { "/update.msi" }, _requested);
        }

        [Fact]
        public async Task CheckAndMaybeUpdate_NewerWithHashMismatchOrNoHash_ReturnsFalse()
        {
            _files["/update.msi"] = MsiContent;
            _files["/manifest.json"] = Manifest("99.1.0", _baseUrl + "update.msi", new string('0', 64));
            _files["/nohash.json"] = Manifest("99.1.0", _baseUrl + "update.msi", null);

            Assert.False(await UpdaterClient.CheckAndMaybeUpdateAsync(_baseUrl + "manifest.json", "PrepareADUsers.exe"));
            Assert.False(await UpdaterClient.CheckAndMaybeUpdateAsync(_baseUrl + "nohash.json", "PrepareADUsers.exe"));
            // Only the mismatch manifest leads to a download of the MSI; the hashless one stops
            // after its own manifest request.
            Assert.Equal(new[] { "/manifest.json", "/update.msi", "/nohash.json" }, _requested);
        }

        [Fact]
        public async Task RunUpdateWorker_RunsMsiexecThenRelaunches()
        {
            string stub = FindStub();
            string work = Path.Combine(TestProfile.Folder, "worker");
            Directory.CreateDirectory(work);
            string record = Path.Combine(work, "msiexec-stub.log");
            string msi = Path.Combine(work, "update.msi");
            // The stub writes to this file, one line per run. PATH gets the stub's folder first,
            // so a call to msiexec resolves to the stub.
            Environment.SetEnvironmentVariable("MSIEXEC_STUB_LOG", record);
            Environment.SetEnvironmentVariable("PATH",
                Path.GetDirectoryName(stub) + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            int exitedPid;
            // Runs the true command to completion to get the id of a process that has already
            // exited, which is then passed as --pid.
            using (Process p = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false }))
            {
                p.WaitForExit();
                exitedPid = p.Id;
            }

            // The stub is the --launch program too, so its second record line is the restart.
            await UpdaterClient.RunUpdateWorkerAsync(new[]
            {
                "--update-worker", "--msi", msi, "--launch", stub,
                "--pid", exitedPid.ToString(), "--msiArgs", "/i \"{msi}\" /qn"
            });

            string[] lines = new string[0];
            // The relaunch runs in its own process, so the record is polled up to 100 times at 100
            // ms intervals until it has two lines.
            for (int i = 0; i < 100 && lines.Length < 2; i++)
            {
                Thread.Sleep(100);
                lines = File.Exists(record) ? File.ReadAllLines(record) : lines;
            }
            Assert.Equal(2, lines.Length);
            // The {msi} placeholder is replaced by the path, and the line shows the path without
            // quotes. After it come /L*V and a log file whose name ends in an 8-digit and a
            // 6-digit stamp.
            Assert.StartsWith($"/i {msi} /qn /L*V ", lines[0]);
            Assert.Matches(@"PrepareADUsers_Update_\d{8}_\d{6}\.log$", lines[0]);
            // The relaunch line is empty, so the program is restarted without arguments.
            Assert.Equal("", lines[1]);
        }

        [Fact]
        public async Task RunUpdateWorker_FlagWithoutValue_Throws()
        {
            // --launch is the last argument, with no value after it.
            await Assert.ThrowsAsync<ArgumentException>(() =>
                UpdaterClient.RunUpdateWorkerAsync(new[] { "--update-worker", "--msi", "a.msi", "--launch" }));
        }

        private static string FindStub()
        {
            // Walks up from the test output folder to the file system root, looking for
            // stubs/msiexec.exe in each folder.
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string stub = Path.Combine(dir.FullName, "stubs", "msiexec.exe");
                if (File.Exists(stub))
                    return stub;
            }
            throw new FileNotFoundException("stubs/msiexec.exe");
        }
    }
}
