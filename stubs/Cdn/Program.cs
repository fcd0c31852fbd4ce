// Stand-in for the F4 CDN, which this machine can't reach and whose key only the real CDN holds.
// Usage: dotnet Cdn.dll <release-folder> <version> <port>
// It publishes the release folder (laid out like an install, F4.exe at its root) on 127.0.0.1:<port>:
// one zip part per top-level folder, manifest-v8.json with the parts and every file, and client.json
// for F4.exe signed with a P-256 key made at start. Before it serves it prints the four F4_* settings
// that point F4Setup at it, then each requested path, one a line.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace F4Cdn
{
    static class Program
    {
        static void Main(string[] args)
        {
            string release = Path.GetFullPath(args[0]);
            string version = args[1];
            string baseUrl = "http://127.0.0.1:" + int.Parse(args[2]) + "/";

            var served = new Dictionary<string, byte[]>();
            var onDisk = new Dictionary<string, string> { ["/F4.exe"] = Path.Combine(release, "F4.exe") };
            var parts = new List<object>();
            foreach (string dir in Directory.GetDirectories(release).OrderBy(d => d, StringComparer.Ordinal))
            {
                var zipped = new MemoryStream();
                using (var zip = new ZipArchive(zipped, ZipArchiveMode.Create, true))
                    foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                        zip.CreateEntryFromFile(file, Path.GetRelativePath(release, file));
                string partPath = "/parts/" + Path.GetFileName(dir) + ".zip";
                served[partPath] = zipped.ToArray();
                parts.Add(new { url = Url(baseUrl, partPath), size = zipped.Length });
            }
            var files = new List<object>();
            foreach (string file in Directory.GetFiles(release, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                string rel = Path.GetRelativePath(release, file);
                onDisk["/files/" + rel] = file;
                files.Add(new { path = rel.Replace('/', '\\'), sha256 = Sha256(file), size = new FileInfo(file).Length, url = Url(baseUrl, "/files/" + rel) });
            }
            served["/manifest-v8.json"] = JsonSerializer.SerializeToUtf8Bytes(new { parts, files });

            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            string clientExeUrl = baseUrl + "F4.exe", clientSha256 = Sha256(onDisk["/F4.exe"]);
            byte[] sig = key.SignData(Encoding.UTF8.GetBytes(clientExeUrl + "\n" + clientSha256 + "\n" + version), HashAlgorithmName.SHA256);
            served["/client.json"] = JsonSerializer.SerializeToUtf8Bytes(new { url = clientExeUrl, sha256 = clientSha256, version, sig = Convert.ToBase64String(sig) });

            var listener = new HttpListener();
            listener.Prefixes.Add(baseUrl);
            listener.Start();
            ECPoint q = key.ExportParameters(false).Q;
            Console.WriteLine("F4_MANIFEST_URL=" + baseUrl + "manifest-v8.json");
            Console.WriteLine("F4_CLIENT_URL=" + baseUrl + "client.json");
            Console.WriteLine("F4_CDN_PUBLIC_X=" + Convert.ToBase64String(q.X));
            Console.WriteLine("F4_CDN_PUBLIC_Y=" + Convert.ToBase64String(q.Y));
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
                Console.WriteLine(path);
                byte[] body = served.TryGetValue(path, out byte[] b) ? b : onDisk.TryGetValue(path, out string f) && File.Exists(f) ? File.ReadAllBytes(f) : null;
                try
                {
                    if (body == null) context.Response.StatusCode = 404;
                    else context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
                catch (Exception ex) { Console.Error.WriteLine(path + ": " + ex.Message); }
            }
        }

        static string Url(string baseUrl, string path)
        {
            return baseUrl + string.Join("/", path.TrimStart('/').Split('/').Select(Uri.EscapeDataString));
        }

        static string Sha256(string path)
        {
            return Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)));
        }
    }
}
