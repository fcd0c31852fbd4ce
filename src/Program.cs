/*
 * Installs or updates the F4 client, showing progress in a custom-painted window. When the form is
 * first shown, RunAsync reads a remote manifest and first tries TryDeltaUpdateAsync, which
 * replaces only changed files in an existing install. Otherwise it downloads the manifest's zip
 * parts concurrently, extracts them into the install folder, and fetches the client executable,
 * whose signed description is checked against a built-in P-256 key. Installed files are then
 * checked against the manifest's SHA-256 hashes before version.txt is written and the client is
 * launched. Worker tasks report progress through static fields, which OnPaint reads on each
 * repaint.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.IO.Compression;

namespace F4Setup
{
    static class Program
    {
        /// <summary>
        /// Each address can be overridden through an environment variable and falls back to the
        /// built-in value when the variable is unset.
        /// </summary>
        static readonly string ManifestUrl = Environment.GetEnvironmentVariable("F4_MANIFEST_URL") ?? "https://cdn.zallera.example/manifest-v8.json";
        static readonly string ClientUrl = Environment.GetEnvironmentVariable("F4_CLIENT_URL") ?? "https://cdn.zallera.example/client.json";
        /// <summary>
        /// Caps how many manifest parts are downloaded at the same time during a full install.
        /// </summary>
        const int ParallelDownloads = 8;
        static readonly string InstallDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "F4");
        /// <summary>
        /// Subfolder that holds version.txt, desktop.ini and a copy of the setup executable. Its
        /// existence is what lets TryDeltaUpdateAsync attempt a delta update.
        /// </summary>
        static readonly string AppDir = Path.Combine(InstallDir, "F4.app");
        /// <summary>
        /// Shared with OnPaint. _progress is a fraction from 0 to 1, and the painter clamps it to
        /// that range.
        /// </summary>
        static double _progress = 0;
        static string _statusText = "Đang chuẩn bị...";
        /// <summary>
        /// _totalBytes is set once before part downloads start. _doneBytes is only changed through
        /// Interlocked because several download tasks add to it at once.
        /// </summary>
        static long _totalBytes, _doneBytes;

        /// <summary>
        /// Base64 X and Y coordinates of the P-256 public key used by VerifyCdnDocument. Each can
        /// be overridden by its own environment variable.
        /// </summary>
        static readonly string CdnPublicX = Environment.GetEnvironmentVariable("F4_CDN_PUBLIC_X") ?? "ES1w5PhMDFV8x2H3tUOoreY6CiT3UvBt2IDMTI2CR4s=";
        static readonly string CdnPublicY = Environment.GetEnvironmentVariable("F4_CDN_PUBLIC_Y") ?? "oRApUTg0oX6rc1+wTLfM/ZWPvNzqq6nwj+TUoilr9Xg=";

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SetupForm());
        }

        /// <summary>
        /// Stores the new text and fraction, then repaints the first open form. From a worker
        /// thread it only posts Refresh through BeginInvoke and returns. On the UI thread it paints
        /// at once and pumps messages with DoEvents so the window stays responsive.
        /// </summary>
        static void SetStatus(string text, double progress)
        {
            _statusText = text;
            _progress = progress;
            if (Application.OpenForms.Count > 0)
            {
                var form = Application.OpenForms[0];
                if (form.InvokeRequired) { form.BeginInvoke(new Action(form.Refresh)); return; }
                form.Invalidate();
                form.Update();
            }
            Application.DoEvents();
        }

        /// <summary>
        /// Drives the whole install, and every failure inside it ends in a message box followed by
        /// closing the form. TryDeltaUpdateAsync runs first; if it returns true it has already
        /// launched the client and closed the form, so this method returns immediately.
        /// </summary>
        static async Task RunAsync(Form form)
        {
            try
            {
                Directory.CreateDirectory(InstallDir);
                // These settings are process-wide and apply to every later WebClient request.
                // Raising the connection limit lets parallel part and chunk requests to one host
                // run concurrently instead of queuing behind the small default.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                ServicePointManager.CheckCertificateRevocationList = false;
                ServicePointManager.DefaultConnectionLimit = 16;

                SetStatus("Đang kiểm tra phiên bản...", 0.01);
                var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var manifest = serializer.Deserialize<Dictionary<string, object>>(await DownloadStringAsync(ManifestUrl));

                // An exception from the delta attempt is not caught here as a fallback; it reaches
                // the outer catch and aborts the install.
                var delta = await TryDeltaUpdateAsync(manifest, serializer);
                if (delta) return;
                var parts = ((System.Collections.IList)manifest["parts"]).Cast<Dictionary<string, object>>().ToList();
                if (!delta)
                {
                    // The progress total is the sum of the declared part sizes. Bytes counted for
                    // parts already in the temp folder are included in this total.
                    _totalBytes = parts.Sum(p => Convert.ToInt64(p["size"]));
                    _doneBytes = 0;
                    string tempDir = Path.Combine(Path.GetTempPath(), "f4setup");
                    Directory.CreateDirectory(tempDir);
                    var semaphore = new SemaphoreSlim(ParallelDownloads);
                    var tasks = new List<Task>();
                    var failures = new ConcurrentBag<string>();
                    foreach (var part in parts)
                    {
                        string url = (string)part["url"];
                        // The temp file name is the last segment of the part URL's path, so a
                        // cached file from an earlier run is found again under the same name.
                        string name = Path.GetFileName(new Uri(url).AbsolutePath);
                        string tmp = Path.Combine(tempDir, name);
                        long size = Convert.ToInt64(part["size"]);
                        // Waiting before Task.Run pauses the loop itself, so at most
                        // ParallelDownloads tasks exist at once. Each task releases the semaphore
                        // in its finally block.
                        await semaphore.WaitAsync();
                        tasks.Add(Task.Run(async () =>
                        {
                            try
                            {
                                // A temp file whose length equals the declared size is reused
                                // without downloading, and its size is added to _doneBytes in the
                                // else branch.
                                if (!File.Exists(tmp) || new FileInfo(tmp).Length != size)
                                {
                                    bool ok = false;
                                    for (int attempt = 0; attempt < 3 && !ok; attempt++)
                                    {
                                        // partDone records what this attempt has added to the
                                        // shared counter, so a failed attempt can take back
                                        // exactly that amount and the retry does not count those
                                        // bytes twice.
                                        long partDone = 0;
                                        Action<long> onProgress = (bytes) =>
                                        {
                                            Interlocked.Add(ref partDone, bytes);
                                            // Example: with 200 MB total and 50 MB done, p is 25,
                                            // and the bar shows 0.02 + 0.25 × 0.86 = 0.235.
                                            // Math.Max avoids dividing by zero when all sizes are
                                            // 0.
                                            double p = (double)Interlocked.Add(ref _doneBytes, bytes) * 100 / Math.Max(1, _totalBytes);
                                            SetStatus(string.Format("Đang tải {0}  •  {1:0}%", name, p), 0.02 + p / 100 * 0.86);
                                        };
                                        try
                                        {
                                            if (File.Exists(tmp)) File.Delete(tmp);
                                            try
                                            {
                                                // First tries four ranged requests. If any of them
                                                // fails, the code rolls back the counted bytes,
                                                // removes the partial file and retries once as a
                                                // single stream.
                                                await DownloadFileParallelAsync(url, tmp, size, onProgress);
                                            }
                                            catch
                                            {
                                                Interlocked.Add(ref _doneBytes, -partDone);
                                                partDone = 0;
                                                if (File.Exists(tmp)) { try { File.Delete(tmp); } catch { } }
                                                await DownloadFileAsync(url, tmp, onProgress);
                                            }
                                            // An attempt succeeds only if the file exists and its
                                            // length equals the manifest size; content is checked
                                            // later by VerifyInstalledFiles.
                                            ok = File.Exists(tmp) && new FileInfo(tmp).Length == size;
                                        }
                                        catch { ok = false; }
                                        if (!ok)
                                        {
                                            Interlocked.Add(ref _doneBytes, -partDone);
                                            // On failure, the bytes from this attempt are
                                            // subtracted and the loop pauses before the next of
                                            // the three attempts.
                                            Thread.Sleep(1200);
                                        }
                                    }
                                    if (!ok) throw new Exception("tải thất bại sau 3 lần thử");
                                }
                                else
                                {
                                    Interlocked.Add(ref _doneBytes, size);
                                }
                            }
                            catch (Exception ex) { failures.Add(name + ": " + ex.Message); }
                            finally { semaphore.Release(); }
                        }));
                    }
                    await Task.WhenAll(tasks);
                    // All tasks have finished by now. Only the first three failure messages are
                    // shown, but any failure stops the install before extraction.
                    if (failures.Count > 0) throw new Exception(string.Join("\n", failures.Take(3)));
                    SetStatus("Đang cài đặt...", 0.90);
                    // Parts are extracted in manifest order, so a path present in two archives
                    // ends up with the later part's copy.
                    foreach (var part in parts)
                    {
                        string name = Path.GetFileName(new Uri((string)part["url"]).AbsolutePath);
                        ExtractOverwrite(Path.Combine(tempDir, name), InstallDir);
                    }
                }

                SetStatus("Đang cập nhật launcher...", 0.96);
                var client = serializer.Deserialize<Dictionary<string, object>>(await DownloadStringAsync(ClientUrl));
                VerifyCdnDocument(client);
                string clientExe = Path.Combine(InstallDir, "F4.exe");
                // The new client is downloaded to a ".new" file and verified before the old
                // executable is removed. A failed download or hash mismatch therefore leaves the
                // existing F4.exe untouched. If the delete fails silently, File.Move throws
                // because the destination still exists.
                string newExe = clientExe + ".new";
                await DownloadFileAsync((string)client["url"], newExe, null);
                VerifyClientHash(newExe, client);
                try { File.Delete(clientExe); } catch { }
                File.Move(newExe, clientExe);

                // Every manifest file except the two F4.exe entries must now match its SHA-256. Up
                // to five bad paths are listed in the error.
                var stillBad = VerifyInstalledFiles(manifest);
                if (stillBad.Count > 0)
                    throw new Exception("Cài đặt chưa hoàn tất, còn " + stillBad.Count + " file lỗi:\n" + string.Join("\n", stillBad.Take(5)));

                // version.txt is written only after every check has passed, so a later run
                // compares against an install that verified completely.
                File.WriteAllText(Path.Combine(AppDir, "version.txt"), (string)client["version"]);
                try
                {
                    string exeTarget = Path.Combine(AppDir, "F4.exe");
                    // Copies the running setup program into AppDir as F4.exe, unless it is already
                    // running from that path. Copy errors are ignored.
                    if (!string.Equals(Application.ExecutablePath, exeTarget, StringComparison.OrdinalIgnoreCase))
                        File.Copy(Application.ExecutablePath, exeTarget, true);
                }
                catch { }
                CreateShortcut();
                CreateFiveMLikeLayout();

                SetStatus("Hoàn tất! Đang mở F4...", 1.0);
                Process.Start(new ProcessStartInfo(clientExe) { WorkingDirectory = InstallDir });
                form.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Cài đặt lỗi:\n\n" + ex.Message, "F4 Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
                form.Close();
            }
        }

        /// <summary>
        /// Returns false to request a full install in these cases: AppDir is missing, the local
        /// version equals the remote one and is non-empty, or the manifest has no "files" list.
        /// Otherwise it re-downloads every file that is missing, unreadable or has the wrong hash,
        /// replaces the client executable, verifies, launches and returns true. Any exception is
        /// written to f4setup-error.txt in the temp folder and rethrown.
        /// </summary>
        static async Task<bool> TryDeltaUpdateAsync(Dictionary<string, object> manifest, JavaScriptSerializer serializer)
        {
            try
            {
                if (!Directory.Exists(AppDir)) return false;
                string versionFile = Path.Combine(AppDir, "version.txt");
                string localVersion = File.Exists(versionFile) ? File.ReadAllText(versionFile).Trim() : "";
                var client = serializer.Deserialize<Dictionary<string, object>>(await DownloadStringAsync(ClientUrl));
                VerifyCdnDocument(client);
                string remoteVersion = (string)client["version"];
                // An absent or empty version.txt never counts as matching, so an install with no
                // recorded version always goes through the delta path.
                if (!string.IsNullOrEmpty(localVersion) && localVersion == remoteVersion) return false;
                if (!manifest.ContainsKey("files")) return false;
                var manifestFiles = (System.Collections.IList)manifest["files"];

                var need = new List<Dictionary<string, object>>();
                SetStatus("Đang kiểm tra bản cập nhật...", 0.02);
                foreach (Dictionary<string, object> f in manifestFiles)
                {
                    string rel = (string)f["path"];
                    // The client executable entries are skipped because the client is replaced
                    // from client.json rather than from the manifest.
                    if (string.Equals(rel, "F4.exe", StringComparison.OrdinalIgnoreCase) || string.Equals(rel, "F4.app\\F4.exe", StringComparison.OrdinalIgnoreCase)) continue;
                    // Manifest paths use forward slashes and are turned into Windows separators
                    // below InstallDir.
                    string local = Path.Combine(InstallDir, rel.Replace('/', '\\'));
                    string expected = (string)f["sha256"];
                    if (!File.Exists(local)) { need.Add(f); continue; }
                    try
                    {
                        string actual = Sha256File(local);
                        if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase)) need.Add(f);
                    }
                    catch { need.Add(f); }
                }
                if (need.Count > 0)
                {
                    // Up to six file downloads run at once, with the same wait-then-start pattern
                    // as the full install.
                    var semaphore = new SemaphoreSlim(6);
                    var tasks = new List<Task>();
                    var failed = new ConcurrentBag<string>();
                    long done = 0;
                    long total = need.Sum(e => Convert.ToInt64(e["size"]));
                    for (int i = 0; i < need.Count; i++)
                    {
                        var entry = need[i];
                        await semaphore.WaitAsync();
                        tasks.Add(Task.Run(async () =>
                        {
                            string rel = (string)entry["path"];
                            try
                            {
                                string url = (string)entry["url"];
                                string target = Path.Combine(InstallDir, rel.Replace('/', '\\'));
                                // Each file is downloaded beside its target with a ".new" suffix
                                // and only then moved over the old copy. A locked target makes
                                // File.Move throw, and that error is recorded in failed.
                                string tmp = target + ".new";
                                Directory.CreateDirectory(Path.GetDirectoryName(target));
                                await DownloadFileAsync(url, tmp, null);
                                try { File.Delete(target); } catch { }
                                File.Move(tmp, target);
                                long size = Convert.ToInt64(entry["size"]);
                                // Progress is counted per finished file, not per byte, and fills
                                // the bar from 2% up to 92%. Example: half of the needed bytes
                                // done gives 0.02 + 0.5 × 0.90 = 0.47.
                                double p = (double)Interlocked.Add(ref done, size) * 100 / Math.Max(1, total);
                                SetStatus(string.Format("Đang cập nhật {0} file  •  {1:0}%", need.Count, p), 0.02 + p / 100 * 0.90);
                            }
                            catch (Exception ex) { failed.Add(rel + ": " + ex.Message); }
                            finally { semaphore.Release(); }
                        }));
                    }
                    await Task.WhenAll(tasks);
                    if (!failed.IsEmpty)
                        throw new Exception("Không ghi được file (đóng game/F4 rồi thử lại):\n" + string.Join("\n", failed.Take(3)));
                }

                string clientExe = Path.Combine(InstallDir, "F4.exe");
                string newExe = clientExe + ".new";
                await DownloadFileAsync((string)client["url"], newExe, null);
                VerifyClientHash(newExe, client);
                try { File.Delete(clientExe); } catch { }
                File.Move(newExe, clientExe);

                // Rechecks every manifest hash, because a file that failed to replace would
                // otherwise go unnoticed.
                var bad = VerifyInstalledFiles(manifest);
                if (bad.Count > 0)
                    throw new Exception("Cập nhật chưa hoàn tất, còn " + bad.Count + " file bị khoá/ghi lỗi:\n" + string.Join("\n", bad.Take(5)) + "\n\nĐóng game và F4 rồi mở lại.");

                File.WriteAllText(versionFile, remoteVersion);
                CreateShortcut();
                CreateFiveMLikeLayout();
                SetStatus("Hoàn tất! Đang mở F4...", 1.0);
                Process.Start(new ProcessStartInfo(clientExe) { WorkingDirectory = InstallDir });
                // Closes the setup window directly, since this method does not receive the form.
                Application.OpenForms[0].Close();
                return true;
            }
            catch (Exception ex)
            {
                try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "f4setup-error.txt"), ex.ToString()); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Returns the relative paths of manifest files that are missing, have a different SHA-256,
        /// or cannot be hashed. The result is empty when the manifest has no "files" key. The two
        /// F4.exe entries are never checked here.
        /// </summary>
        static List<string> VerifyInstalledFiles(Dictionary<string, object> manifest)
        {
            var bad = new List<string>();
            var files = manifest.ContainsKey("files") ? (System.Collections.IList)manifest["files"] : null;
            if (files == null) return bad;
            foreach (Dictionary<string, object> f in files)
            {
                string rel = (string)f["path"];
                if (string.Equals(rel, "F4.exe", StringComparison.OrdinalIgnoreCase) || string.Equals(rel, "F4.app\\F4.exe", StringComparison.OrdinalIgnoreCase)) continue;
                string expected = (string)f["sha256"];
                string local = Path.Combine(InstallDir, rel.Replace('/', '\\'));
                try
                {
                    if (!File.Exists(local) || !string.Equals(Sha256File(local), expected, StringComparison.OrdinalIgnoreCase)) bad.Add(rel);
                }
                catch { bad.Add(rel); }
            }
            return bad;
        }

        /// <summary>
        /// Returns the digest as 64 lowercase hex characters without dashes, the same form the
        /// manifest comparisons use, which are case-insensitive anyway.
        /// </summary>
        static string Sha256File(string path)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var s = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// On a mismatch, the downloaded file is deleted before throwing so no unverified ".new"
        /// executable is left behind.
        /// </summary>
        static void VerifyClientHash(string path, Dictionary<string, object> client)
        {
            if (!string.Equals(Sha256File(path), Convert.ToString(client["sha256"]), StringComparison.OrdinalIgnoreCase))
            {
                try { File.Delete(path); } catch { }
                throw new Exception("Mã băm của F4.exe tải về không khớp với client.json.");
            }
        }

        /// <summary>
        /// The signed message is the url, the lowercased sha256 and the version, joined by
        /// newlines. For example, url "u", sha256 "AB" and version "1.0" give "u\nab\n1.0". The
        /// signature is checked with SHA-256 over the UTF-8 bytes, in .NET's default r-then-s
        /// layout, which is 64 bytes for P-256. Missing keys, bad base64 and a failed check all
        /// surface as one exception with a common prefix.
        /// </summary>
        static void VerifyCdnDocument(Dictionary<string, object> doc)
        {
            try
            {
                string signed = string.Format("{0}\n{1}\n{2}", doc["url"], Convert.ToString(doc["sha256"]).ToLowerInvariant(), doc["version"]);
                byte[] sig = Convert.FromBase64String(Convert.ToString(doc["sig"]));
                using (var ecdsa = System.Security.Cryptography.ECDsa.Create())
                {
                    var p = new System.Security.Cryptography.ECParameters {
                        Curve = System.Security.Cryptography.ECCurve.NamedCurves.nistP256,
                        Q = new System.Security.Cryptography.ECPoint { X = Convert.FromBase64String(CdnPublicX), Y = Convert.FromBase64String(CdnPublicY) }
                    };
                    ecdsa.ImportParameters(p);
                    bool ok = ecdsa.VerifyData(System.Text.Encoding.UTF8.GetBytes(signed), sig, System.Security.Cryptography.HashAlgorithmName.SHA256);
                    if (!ok) throw new Exception("Chữ ký client.json không hợp lệ.");
                }
            }
            catch (Exception ex) { throw new Exception("Không xác minh được bản cập nhật: " + ex.Message); }
        }

        /// <summary>
        /// Directory entries (those with an empty Name) are skipped. Parent folders are created for
        /// each file, and existing files are overwritten.
        /// </summary>
        static void ExtractOverwrite(string zipPath, string targetDir)
        {
            using (var archive = ZipFile.OpenRead(zipPath))
            {
                foreach (var entry in archive.Entries)
                {
                    if (string.IsNullOrEmpty(entry.Name)) continue;
                    string dest = Path.Combine(targetDir, entry.FullName.Replace('/', '\\'));
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    entry.ExtractToFile(dest, true);
                }
            }
        }

        static void CreateFiveMLikeLayout()
        {
            try
            {
                string iconPath = Path.Combine(AppDir, "F4.ico");
                string iniPath = Path.Combine(AppDir, "desktop.ini");
                // desktop.ini is written only when the icon exists and no ini is present yet, so
                // an existing ini is never replaced. The UTF-16 encoding and the Hidden and System
                // attributes follow Explorer's conventions for this file.
                if (File.Exists(iconPath) && !File.Exists(iniPath))
                {
                    File.WriteAllText(iniPath, "[.ShellClassInfo]\r\nLocalizedResourceName=F4 Application Data\r\nIconResource=F4.ico,0\r\n", System.Text.Encoding.Unicode);
                    File.SetAttributes(iniPath, FileAttributes.Hidden | FileAttributes.System);
                }
                // Explorer only applies a folder's desktop.ini when the folder has the System or
                // ReadOnly attribute.
                File.SetAttributes(AppDir, FileAttributes.System);
                string visualElements = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<Application xmlns=\"urn:schemas-microsoft-com:asm.v3\">\n  <VisualElements DisplayName=\"F4\" Description=\"F4\" BackgroundColor=\"#0B0E0C\" />\n</Application>\n";
                // Windows looks for a file named after the executable with
                // ".VisualElementsManifest.xml" beside it to style its Start tile. Every error in
                // this method is ignored.
                File.WriteAllText(Path.Combine(InstallDir, "F4.VisualElementsManifest.xml"), visualElements);
            }
            catch { }
        }

        /// <summary>
        /// Creates a desktop shortcut to InstallDir\F4.exe through late-bound COM. It returns
        /// silently if WScript.Shell is not registered and ignores any other error.
        /// </summary>
        static void CreateShortcut()
        {
            try
            {
                string exePath = Path.Combine(InstallDir, "F4.exe");
                string shortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "F4.lnk");
                var shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null) return;
                dynamic shell = Activator.CreateInstance(shellType);
                dynamic shortcut = shell.CreateShortcut(shortcutPath);
                shortcut.TargetPath = exePath;
                shortcut.WorkingDirectory = InstallDir;
                shortcut.IconLocation = exePath + ",0";
                shortcut.Save();
            }
            catch { }
        }

        /// <summary>
        /// Makes up to three attempts, waiting 700 ms after each failure, then rethrows the last
        /// exception. Each request has a 20-second timeout.
        /// </summary>
        static async Task<string> DownloadStringAsync(string url)
        {
            using (var wc = new TimeoutWebClient { TimeoutMs = 20000 })
            {
                wc.Headers[HttpRequestHeader.UserAgent] = "F4Setup/1.2";
                Exception last = null;
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    try { return await wc.DownloadStringTaskAsync(url); }
                    catch (Exception ex) { last = ex; await Task.Delay(700); }
                }
                throw last;
            }
        }

        /// <summary>
        /// Splits the file into four inclusive byte ranges; the last range also takes the
        /// remainder. Example: size 10 gives chunkSize 2 and the ranges 0-1, 2-3, 4-5 and 6-9. Each
        /// range goes to its own ".partN" file, and the parts are joined in index order once all
        /// four have finished.
        /// </summary>
        static async Task DownloadFileParallelAsync(string url, string path, long size, Action<long> progress)
        {
            const int chunks = 4;
            long chunkSize = size / chunks;
            var tasks = new List<Task>();
            for (int i = 0; i < chunks; i++)
            {
                int idx = i;
                long from = idx * chunkSize;
                long to = (idx == chunks - 1) ? size - 1 : from + chunkSize - 1;
                string part = path + ".part" + idx;
                tasks.Add(Task.Run(async () =>
                {
                    using (var client = new TimeoutWebClient { TimeoutMs = 60000 })
                    {
                        client.Headers[HttpRequestHeader.UserAgent] = "F4Setup/1.3";
                        client.Headers[HttpRequestHeader.Range] = "bytes=" + from + "-" + to;
                        if (progress != null)
                        {
                            long last = 0;
                            // BytesReceived is cumulative per request. Only the increase since the
                            // previous event is forwarded, so several clients can add to one
                            // shared counter.
                            client.DownloadProgressChanged += delegate(object s, DownloadProgressChangedEventArgs e)
                            {
                                long delta = e.BytesReceived - last;
                                last = e.BytesReceived;
                                progress(delta);
                            };
                        }
                        await client.DownloadFileTaskAsync(url, part);
                    }
                }));
            }
            // A failure in any chunk faults this await, and the caller then switches to a
            // single-stream download.
            await Task.WhenAll(tasks);

            using (var final = File.Create(path))
            {
                for (int i = 0; i < chunks; i++)
                {
                    string part = path + ".part" + i;
                    using (var src = File.OpenRead(part))
                        src.CopyTo(final);
                    try { File.Delete(part); } catch { }
                }
            }
        }

        /// <summary>
        /// Downloads the whole file in one request with a 60-second timeout. A non-null callback
        /// receives byte increments rather than running totals.
        /// </summary>
        static async Task DownloadFileAsync(string url, string path, Action<long> progress)
        {
            using (var client = new TimeoutWebClient { TimeoutMs = 60000 })
            {
                client.Headers[HttpRequestHeader.UserAgent] = "F4Setup/1.2";
                if (progress != null)
                {
                    long last = 0;
                    client.DownloadProgressChanged += delegate(object s, DownloadProgressChangedEventArgs e)
                    {
                        long delta = e.BytesReceived - last;
                        last = e.BytesReceived;
                        progress(delta);
                    };
                }
                await client.DownloadFileTaskAsync(url, path);
            }
        }

        /// <summary>
        /// Fixed-size window that paints everything itself. It starts the install from its Shown
        /// event, so the work begins only once the window is visible.
        /// </summary>
        sealed class SetupForm : Form
        {
            private readonly Image _art;
            public SetupForm()
            {
                Text = "F4 Setup";
                ClientSize = new Size(520, 666);
                FormBorderStyle = FormBorderStyle.FixedDialog;
                StartPosition = FormStartPosition.CenterScreen;
                MaximizeBox = false;
                MinimizeBox = false;
                DoubleBuffered = true;
                try
                {
                    // The embedded backdrop is copied into a new Bitmap so the resource stream can
                    // be disposed; an image loaded from a stream needs that stream to stay open.
                    // Without the resource, OnPaint falls back to a flat dark fill.
                    using (var stream = typeof(Program).Assembly.GetManifestResourceStream("F4Setup.backdrop.png"))
                        if (stream != null) using (var image = Image.FromStream(stream)) _art = new Bitmap(image);
                }
                catch { }
                Shown += async delegate { await Program.RunAsync(this); };
            }

            /// <summary>
            /// Paints the backdrop, a translucent black overlay, the title and status text (each
            /// with a one-pixel shadow), and the progress bar.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                if (_art != null)
                    g.DrawImage(_art, new Rectangle(0, 0, ClientSize.Width, ClientSize.Height));
                else
                    g.Clear(Color.FromArgb(10, 16, 12));

                using (var shade = new SolidBrush(Color.FromArgb(150, 0, 0, 0)))
                    g.FillRectangle(shade, 0, 0, ClientSize.Width, ClientSize.Height);

                using (var font = new Font("Segoe UI", 18, FontStyle.Bold))
                using (var shadow = new SolidBrush(Color.FromArgb(180, 0, 0, 0)))
                using (var text = new SolidBrush(Color.White))
                {
                    g.DrawString("F4 SETUP", font, shadow, 21, 17);
                    g.DrawString("F4 SETUP", font, text, 20, 16);
                }

                var barOuter = new Rectangle(20, 612, 480, 16);
                using (var bg = new SolidBrush(Color.FromArgb(220, 0, 0, 0))) g.FillRectangle(bg, barOuter);
                var barFillArea = new Rectangle(barOuter.X + 2, barOuter.Y + 2, barOuter.Width - 4, barOuter.Height - 4);
                using (var bg2 = new SolidBrush(Color.FromArgb(255, 14, 22, 16))) g.FillRectangle(bg2, barFillArea);
                // The inner bar is inset 2 px from the 480×16 outline, giving 476×12. Example: a
                // progress of 0.45 fills (int)(476 × 0.45) = 214 px.
                int w = (int)(barFillArea.Width * Math.Max(0, Math.Min(1, _progress)));
                if (w > 0)
                    using (var fill = new SolidBrush(Color.FromArgb(255, 70, 225, 130)))
                        g.FillRectangle(fill, new Rectangle(barFillArea.X, barFillArea.Y, w, barFillArea.Height));

                using (var font = new Font("Segoe UI", 10, FontStyle.Bold))
                using (var shadow = new SolidBrush(Color.FromArgb(200, 0, 0, 0)))
                using (var text = new SolidBrush(Color.White))
                {
                    g.DrawString(_statusText, font, shadow, 21, 585);
                    g.DrawString(_statusText, font, text, 20, 584);
                }
            }
        }

        /// <summary>
        /// WebClient that applies one timeout value both to obtaining the response and to each
        /// stream read or write, and keeps connections alive so repeated requests can reuse them.
        /// </summary>
        sealed class TimeoutWebClient : WebClient
        {
            public int TimeoutMs = 30000;
            protected override WebRequest GetWebRequest(Uri address)
            {
                var r = base.GetWebRequest(address);
                if (r != null)
                {
                    r.Timeout = TimeoutMs;
                    var http = r as HttpWebRequest;
                    if (http != null)
                    {
                        http.ReadWriteTimeout = TimeoutMs;
                        http.KeepAlive = true;
                    }
                }
                return r;
            }
        }
    }
}
