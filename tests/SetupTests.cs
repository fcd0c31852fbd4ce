using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

namespace F4Setup.Tests
{
    // Each test runs the built F4Setup.exe with mono, as a user would, against the CDN stand-in on a free
    // port, with the client stand-in as F4.exe and its data and temp folders in a fresh temporary folder.
    public sealed class SetupTests : IDisposable
    {
        /// <summary>
        /// Config is the name of the folder above the test output folder, for example Debug for
        /// bin/Debug/&lt;framework&gt;, so the other projects' builds are looked up in the same
        /// configuration.
        /// </summary>
        static readonly string Root = FindRoot(AppContext.BaseDirectory);
        static readonly string Config = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own empty home.
        /// </summary>
        readonly string _home = Directory.CreateTempSubdirectory("f4setup-test").FullName;
        readonly List<Process> _started = new List<Process>();
        /// <summary>
        /// Counts release folders, so successive MakeRelease calls write release0, release1 and so
        /// on.
        /// </summary>
        int _releases;

        /// <summary>
        /// The setup installs under XDG_DATA_HOME/F4, and StartSetup points XDG_DATA_HOME at
        /// _home/data; errors go to TMPDIR, which is _home/tmp.
        /// </summary>
        string InstallDir => Path.Combine(_home, "data", "F4");
        string InstalledVersion => File.ReadAllText(Path.Combine(InstallDir, "F4.app", "version.txt"));
        string ErrorFile => Path.Combine(_home, "tmp", "f4setup-error.txt");

        [Fact]
        public void FreshInstallPutsTheReleaseInPlaceAndStartsTheClient()
        {
            // Every release file must arrive byte for byte at the same relative path, F4.exe at
            // the root included.
            string release = Install();
            foreach (string file in Directory.GetFiles(release, "*", SearchOption.AllDirectories))
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(InstallDir, Path.GetRelativePath(release, file))));
            Assert.Equal("1.0", InstalledVersion);
            Assert.True(File.Exists(Path.Combine(InstallDir, "F4.app", "F4.exe")));
            Assert.Equal(1, ClientStarts(1));
        }

        [Fact]
        public void UpdateFetchesOnlyChangedFilesAndStartsTheClientOnce()
        {
            Install();
            // Only resources/base.txt changes and F4.app/new.txt is added; settings.ini, F4.ico
            // and the F4.exe copy match the installed ones.
            Cdn cdn = StartCdn(MakeRelease(Release("changed").Append(("F4.app/new.txt", "new")).ToArray()), "1.1");
            Assert.Equal(0, RunSetup(cdn));
            // Just the two changed files may be fetched through /files/, so any unchanged file
            // being downloaded fails here.
            Assert.Equal(new[] { "/files/F4.app/new.txt", "/files/resources/base.txt" }, cdn.Requests.Where(r => r.StartsWith("/files/")).OrderBy(r => r, StringComparer.Ordinal));
            Assert.Equal("1.1", InstalledVersion);
            Assert.Equal("changed", File.ReadAllText(Path.Combine(InstallDir, "resources", "base.txt")));
            // The client log keeps one line per start across both runs, hence 2.
            Assert.Equal(2, ClientStarts(2));
        }

        [Fact]
        public void UpdateIsRefusedForAnotherKeyABadClientHashOrABadFile()
        {
            Install();
            // The extra settings come after the CDN's in the environment and overwrite its
            // F4_CDN_PUBLIC_X and F4_CDN_PUBLIC_Y, so client.json fails verification before F4.exe
            // is requested.
            using (var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            {
                ECPoint q = otherKey.ExportParameters(false).Q;
                Cdn cdn = RefusedUpdate("Chữ ký client.json không hợp lệ.", release => { },
                    ("F4_CDN_PUBLIC_X", Convert.ToBase64String(q.X)), ("F4_CDN_PUBLIC_Y", Convert.ToBase64String(q.Y)));
                Assert.DoesNotContain("/F4.exe", cdn.Requests);
            }
            // The CDN hashed F4.exe at start but serves it from disk, so the appended byte makes
            // the download differ from client.json.
            RefusedUpdate("Mã băm của F4.exe tải về không khớp với client.json.", release => File.AppendAllText(Path.Combine(release, "F4.exe"), "x"));
            // Files under /files/ are also read from disk, so the spoilt base.txt no longer
            // matches its manifest hash.
            RefusedUpdate("Cập nhật chưa hoàn tất", release => File.WriteAllText(Path.Combine(release, "resources", "base.txt"), "spoilt"));
        }

        // Offers 1.1 over the installed 1.0, with a change of its own in resources/base.txt, spoils the release
        // after the CDN has published it, and waits for the error.
        Cdn RefusedUpdate(string message, Action<string> spoil, params (string, string)[] settings)
        {
            // Passing the message as base.txt's text makes it differ from the installed "base", so
            // there is a change to fetch.
            string release = MakeRelease(Release(message));
            Cdn cdn = StartCdn(release, "1.1");
            spoil(release);
            // Stops an error file left by an earlier refusal from satisfying the wait.
            File.Delete(ErrorFile);
            Process setup = StartSetup(cdn, settings);
            Assert.True(WaitFor(() => File.Exists(ErrorFile) && File.ReadAllText(ErrorFile).Contains(message)), message);
            // The setup is not awaited; once the message appears it is killed, and the install
            // must still be 1.0 with no new client start.
            setup.Kill(true);
            Assert.Equal("1.0", InstalledVersion);
            Assert.Equal(1, ClientStarts(1));
            return cdn;
        }

        static (string, string)[] Release(string baseText)
        {
            return new[] { ("F4.app/settings.ini", "a=1"), ("F4.app/F4.ico", "icon"), ("resources/base.txt", baseText) };
        }

        string Install()
        {
            string release = MakeRelease(Release("base"));
            Assert.Equal(0, RunSetup(StartCdn(release, "1.0")));
            return release;
        }

        string MakeRelease((string Path, string Text)[] files)
        {
            string release = Path.Combine(_home, "release" + _releases++);
            foreach (var file in files)
            {
                string path = Path.Combine(release, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, file.Text);
            }
            File.Copy(Path.Combine(Root, "stubs", "Client", "bin", Config, "net48", "Client.exe"), Path.Combine(release, "F4.exe"));
            return release;
        }

        sealed class Cdn
        {
            /// <summary>
            /// Filled by the reader thread while the test reads it, hence the concurrent queue.
            /// </summary>
            public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();
            public IEnumerable<string> Settings => Lines.Where(l => l.StartsWith("F4_"));
            public IEnumerable<string> Requests => Lines.Where(l => l.StartsWith("/"));
        }

        Cdn StartCdn(string release, string version)
        {
            // Port 0 lets the system pick a free port, which is released again so the CDN can bind
            // it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var cdn = new Cdn();
            Process process = Start("dotnet", new[] { Path.Combine(Root, "stubs", "Cdn", "bin", Config, "net10.0", "Cdn.dll"), release, version, port.ToString() });
            new Thread(() => { for (string line; (line = process.StandardOutput.ReadLine()) != null;) cdn.Lines.Enqueue(line); }) { IsBackground = true }.Start();
            // The CDN prints its settings only after its listener has started, so four lines mean
            // it is serving.
            Assert.True(WaitFor(() => cdn.Settings.Count() == 4), "the CDN stand-in did not start");
            return cdn;
        }

        Process StartSetup(Cdn cdn, params (string Name, string Value)[] settings)
        {
            Directory.CreateDirectory(Path.Combine(_home, "tmp"));
            // Splitting at the first '=' only keeps the Base64 padding: a 32-byte coordinate
            // encodes to 44 characters ending in '='.
            var environment = cdn.Settings.Select(l => l.Split('=', 2)).Select(p => (p[0], p[1]))
                .Concat(new[] { ("MONO_IOMAP", "all"), ("XDG_DATA_HOME", Path.Combine(_home, "data")), ("TMPDIR", Path.Combine(_home, "tmp")) })
                .Concat(settings);
            return Start("mono", new[] { Path.Combine(Root, "src", "bin", Config, "net48", "F4Setup.exe") }, environment);
        }

        int RunSetup(Cdn cdn)
        {
            Process setup = StartSetup(cdn);
            // Waits at most 90 seconds; -1 stands for a setup that did not exit in that time.
            return setup.WaitForExit(90000) ? setup.ExitCode : -1;
        }

        Process Start(string program, string[] arguments, IEnumerable<(string Name, string Value)> environment = null)
        {
            // Standard output must be redirected so StartCdn can read the CDN's lines.
            var info = new ProcessStartInfo(program) { UseShellExecute = false, RedirectStandardOutput = true };
            foreach (string argument in arguments) info.ArgumentList.Add(argument);
            foreach (var setting in environment ?? Enumerable.Empty<(string, string)>()) info.Environment[setting.Name] = setting.Value;
            Process process = Process.Start(info);
            _started.Add(process);
            return process;
        }

        int ClientStarts(int expected)
        {
            string log = Path.Combine(InstallDir, "client-started.txt");
            Func<int> count = () => File.Exists(log) ? File.ReadAllLines(log).Length : 0;
            // Waits up to 20 seconds, then reports the actual count, so both too few and too many
            // starts show in the assertion.
            WaitFor(() => count() >= expected, 20);
            return count();
        }

        static bool WaitFor(Func<bool> done, int seconds = 60)
        {
            var clock = Stopwatch.StartNew();
            // Polls every 100 ms and gives up with false after the given seconds.
            while (!done())
            {
                if (clock.Elapsed.TotalSeconds > seconds) return false;
                Thread.Sleep(100);
            }
            return true;
        }

        static string FindRoot(string dir)
        {
            // Trimming the trailing slash makes GetDirectoryName go up one folder instead of just
            // dropping the slash.
            return File.Exists(Path.Combine(dir, "F4Setup.slnx")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));
        }

        public void Dispose()
        {
            foreach (Process process in _started)
                try { process.Kill(true); } catch { }
            try { Directory.Delete(_home, true); } catch { }
        }
    }
}
