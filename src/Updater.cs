/*
 * Keeps a local folder in step with a remote manifest of relative paths, sizes and SHA-256 hashes.
 * Run fetches the manifest text with retries and ParseManifest turns it into a Manifest. An
 * optional migration then moves same-sized files over from another folder, and Pending hashes the
 * local copies to pick the stale ones. Those files are downloaded in parallel, hash-checked and
 * retried, and Run throws once at the end if any still failed. Every local path goes through
 * LocalPath, which rejects paths resolving outside the chosen base folder, and progress flows out
 * through the Status, Progress and Bytes delegates from several threads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace CalneLia
{
    /// <summary>
    /// One manifest file: Path is relative with '/' separators, Size is the expected length in
    /// bytes and Sha256 the expected hex digest, which callers compare case-insensitively.
    /// </summary>
    public class ManifestEntry
    {
        public string Path;
        public long Size;
        public string Sha256;
    }

    /// <summary>
    /// The field defaults equal the fallbacks ParseManifest passes, so a missing key yields the
    /// same value either way.
    /// </summary>
    public class Manifest
    {
        public string Version = "?";
        public string BaseUrl = "";
        public string Client = "otclient.exe";
        public List<ManifestEntry> Files = new List<ManifestEntry>();
    }

    public static class Json
    {
        // minimal manifest parser (no external JSON library needed)
        public static Manifest ParseManifest(string text)
        {
            Manifest m = new Manifest();
            m.Version = Str(text, "version", "?");
            m.BaseUrl = Str(text, "base", "");
            m.Client = Str(text, "client", "otclient.exe");
            // Scalar keys are read from the whole text first; the object loop below starts only
            // after the '[' that follows the "files" key.
            int idx = text.IndexOf("\"files\"", StringComparison.Ordinal);
            if (idx < 0) return m;
            int arr = text.IndexOf('[', idx);
            if (arr < 0) return m;
            int pos = arr;
            while (true)
            {
                int start = text.IndexOf('{', pos);
                int end = text.IndexOf(']', pos);
                // Ends when no '{' remains or the array's ']' comes before the next '{'. For
                // example, in [{..},{..}] the third pass finds ']' first and stops.
                if (start < 0 || (end >= 0 && end < start)) break;
                int close = text.IndexOf('}', start);
                if (close < 0) break;
                string obj = text.Substring(start, close - start + 1);
                ManifestEntry e = new ManifestEntry();
                e.Path = Str(obj, "path", null);
                e.Sha256 = Str(obj, "sha256", "");
                e.Size = Long(obj, "size", 0);
                // Entries without a path are dropped, while missing sha256 and size fall back to
                // "" and 0.
                if (!string.IsNullOrEmpty(e.Path)) m.Files.Add(e);
                // The next search starts just past this object's closing brace.
                pos = close + 1;
            }
            return m;
        }

        /// <summary>
        /// Returns the text between the first two double quotes after the colon that follows the
        /// first occurrence of the quoted key; escape sequences are kept as they are. Example:
        /// {"path": "data/a.dat"} with key path gives data/a.dat.
        /// </summary>
        private static string Str(string src, string key, string dflt)
        {
            string token = "\"" + key + "\"";
            int k = src.IndexOf(token, StringComparison.Ordinal);
            if (k < 0) return dflt;
            int colon = src.IndexOf(':', k + token.Length);
            if (colon < 0) return dflt;
            int q1 = src.IndexOf('"', colon + 1);
            if (q1 < 0) return dflt;
            int q2 = src.IndexOf('"', q1 + 1);
            if (q2 < 0) return dflt;
            return src.Substring(q1 + 1, q2 - q1 - 1);
        }

        /// <summary>
        /// Reads only the run of plain digits after the colon and any whitespace. A quoted number,
        /// a sign or a value too large for long yields dflt. Example: "size": 1048576, gives
        /// 1048576, while "size": "12" gives dflt.
        /// </summary>
        private static long Long(string src, string key, long dflt)
        {
            string token = "\"" + key + "\"";
            int k = src.IndexOf(token, StringComparison.Ordinal);
            if (k < 0) return dflt;
            int colon = src.IndexOf(':', k + token.Length);
            if (colon < 0) return dflt;
            int i = colon + 1;
            while (i < src.Length && char.IsWhiteSpace(src[i])) i++;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            while (i < src.Length && char.IsDigit(src[i])) { sb.Append(src[i]); i++; }
            long v;
            if (sb.Length > 0 && long.TryParse(sb.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) return v;
            return dflt;
        }
    }

    public class Updater
    {
        /// <summary>
        /// Entries with this path are skipped by Pending, the migration, the file count and the
        /// downloads.
        /// </summary>
        public const string Marker = "__end__";

        public string ManifestUrl = "https://updates.example/download/client/manifest.json";
        /// <summary>
        /// An empty Root resolves to the current directory in LocalPath.
        /// </summary>
        public string Root = "";
        // Optional: a folder that used to hold an older/different client install.
        // Files whose size already matches the manifest are moved (not downloaded)
        // into Root in a fresh place, then the leftovers are treated normally.
        public string MigrateFrom = null;
        // only status/progress reporting (can be a no-op)
        public Action<string> Status = delegate(string s) { };
        /// <summary>
        /// Receives (files done, files total); already-current files count as done from the start.
        /// </summary>
        public Action<int, int> Progress = delegate(int d, int t) { };
        // true bytes-based progress: (bytesDone, bytesTotal)
        public Action<long, long> Bytes = delegate(long b, long t) { };

        // ---- HTTP helpers ----
        private static void PrepareTls()
        {
            // enable TLS 1.2 for older .NET
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
            // These settings are process-wide and are set again before every request.
            ServicePointManager.DefaultConnectionLimit = 16;
            ServicePointManager.Expect100Continue = false;
        }

        public static string HttpGetString(string url)
        {
            PrepareTls();
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "CalneLia/1.0";
            req.Timeout = 30000;
            // Together with the changing ticks query in Run, this keeps a cached manifest from
            // being returned.
            req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            using (WebResponse resp = req.GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (StreamReader r = new StreamReader(s, System.Text.Encoding.UTF8))
                return r.ReadToEnd();
        }

        // onDelta reports bytes transferred since last call (optional)
        public static void HttpDownload(string url, string dest, Action<long> onDelta)
        {
            PrepareTls();
            string dir = Path.GetDirectoryName(dest);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            // The body goes to dest + ".part" and replaces dest only after the stream ends. A
            // failed transfer therefore leaves any existing dest untouched, and the next attempt's
            // FileMode.Create truncates the leftover .part.
            string tmp = dest + ".part";
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "CalneLia/1.0";
            req.Timeout = 120000;
            req.ReadWriteTimeout = 300000;
            req.AllowAutoRedirect = true;
            using (WebResponse resp = req.GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024))
            {
                byte[] buf = new byte[1024 * 1024];
                int n;
                long pending = 0;
                while ((n = s.Read(buf, 0, buf.Length)) > 0)
                {
                    fs.Write(buf, 0, n);
                    if (onDelta != null)
                    {
                        pending += n;
                        // Deltas are batched to at least 1 MiB (1 << 20 bytes). Example: a 2.5 MiB
                        // file read in full 1 MiB chunks reports 1 MiB, 1 MiB, then the 0.5 MiB
                        // remainder below.
                        if (pending >= (1 << 20)) { onDelta(pending); pending = 0; }
                    }
                }
                if (onDelta != null && pending > 0) onDelta(pending);
            }
            // File.Move throws when the destination exists, so the old file is deleted first.
            if (File.Exists(dest)) File.Delete(dest);
            File.Move(tmp, dest);
        }

        public static string EncodePath(string relative)
        {
            // encode each segment but keep slashes
            string[] parts = relative.Split('/');
            // Example: "data/my file.dat" becomes "data/my%20file.dat", so the slashes still
            // address folders on the server.
            for (int i = 0; i < parts.Length; i++) parts[i] = Uri.EscapeDataString(parts[i]);
            return string.Join("/", parts);
        }

        // resolves a manifest path below baseDir; paths leading outside of it are rejected
        private static string LocalPath(string baseDir, string relative)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            string full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            // The trailing separator stops a sibling such as C:\game2 from passing as inside
            // C:\game. A path that resolves to root itself also fails, since it lacks the
            // separator.
            string prefix = root.EndsWith(Path.DirectorySeparatorChar.ToString()) ? root : root + Path.DirectorySeparatorChar;
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Nieprawidlowa sciezka pliku: " + relative);
            return full;
        }

        public static string Sha256File(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(path))
            {
                byte[] h = sha.ComputeHash(fs);
                System.Text.StringBuilder sb = new System.Text.StringBuilder(h.Length * 2);
                // Gives 64 lowercase hex characters.
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        // ---- update logic ----
        public List<ManifestEntry> Pending(Manifest m, bool force)
        {
            // A file is pending unless it exists and its hash matches. Without force, the length
            // check runs first and short-circuits the hashing of mismatched files; with force,
            // only the hash decides. Any exception, such as a path outside Root or an unreadable
            // file, marks it pending, so the download loop later records the path error as a
            // failure.
            List<ManifestEntry> todo = new List<ManifestEntry>();
            foreach (ManifestEntry f in m.Files)
            {
                if (f.Path == Marker) continue;
                bool ok = false;
                try
                {
                    string local = LocalPath(Root, f.Path);
                    FileInfo fi = new FileInfo(local);
                    if (fi.Exists)
                    {
                        if (!force)
                        {
                            if (fi.Length == f.Size && string.Equals(Sha256File(local), f.Sha256, StringComparison.OrdinalIgnoreCase))
                                ok = true;
                        }
                        else
                        {
                            if (string.Equals(Sha256File(local), f.Sha256, StringComparison.OrdinalIgnoreCase))
                                ok = true;
                        }
                    }
                }
                catch { ok = false; }
                if (!ok) todo.Add(f);
            }
            return todo;
        }

        /// <summary>
        /// The steps run in order: fetch and parse the manifest, migrate once, find the pending
        /// files, download them, then report or throw. A manifest or base-address failure throws
        /// before any file is touched.
        /// </summary>
        public void Run(bool force)
        {
            // ---- fetch manifest (retry so a flaky connection doesn't kill it) ----
            Status("Laczenie z serwerem...");
            string manifestText = null;
            Exception lastErr = null;
            // Up to three attempts, waiting 2 s after the first failure and 4 s after the second,
            // with no wait after the last.
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    manifestText = HttpGetString(ManifestUrl + "?t=" + DateTime.Now.Ticks);
                    // lastErr is non-null after the loop only when all three attempts failed.
                    lastErr = null;
                    break;
                }
                catch (Exception e)
                {
                    lastErr = e;
                    if (attempt < 3) { Status("Nie udalo sie polaczyc (" + attempt + "/3), ponawiam za chwile..."); Thread.Sleep(2000 * attempt); }
                }
            }
            if (lastErr != null) throw new Exception("Nie moge polaczyc sie z serwerem: " + lastErr.Message);
            Manifest m = Json.ParseManifest(manifestText);
            if (string.IsNullOrEmpty(m.BaseUrl)) throw new Exception("Manifest nie zawiera adresu plikow.");
            string baseUrl = m.BaseUrl;
            // The slash is added so that appending an encoded relative path forms a valid address.
            if (!baseUrl.EndsWith("/")) baseUrl += "/";
            Status("Wersja plikow: " + m.Version + " | sprawdzanie plikow...");

            // one-time move of files from an older/different client folder
            if (!string.IsNullOrEmpty(MigrateFrom) && Directory.Exists(MigrateFrom))
            {
                // Only the size is compared, so moved files are still hashed by Pending and
                // re-downloaded if their content differs. Failures for single files are ignored
                // and leave them to the normal download.
                int moved = 0;
                foreach (ManifestEntry file in m.Files)
                {
                    if (file.Path == Marker) continue;
                    try
                    {
                        string src = LocalPath(MigrateFrom, file.Path);
                        string dst = LocalPath(Root, file.Path);
                        // only move if an identically-sized copy exists there
                        if (!File.Exists(src)) continue;
                        FileInfo sfi = new FileInfo(src);
                        if (sfi.Length != file.Size) continue;
                        string ddir = Path.GetDirectoryName(dst);
                        if (!string.IsNullOrEmpty(ddir) && !Directory.Exists(ddir)) Directory.CreateDirectory(ddir);
                        if (File.Exists(dst)) File.Delete(dst);
                        File.Move(src, dst);
                        moved++;
                    }
                    catch { }
                }
                Status("Przeniesiono " + moved + " plikow klienta do czystego folderu.");
                // Cleared so that a later Run on the same instance does not migrate again.
                MigrateFrom = null; // one-time
            }

            List<ManifestEntry> todo = Pending(m, force);
            int total = 0;
            // The count excludes marker entries, the same ones Pending skips. Example: 100 files
            // with 7 pending give done = 93.
            foreach (ManifestEntry x in m.Files) if (x.Path != Marker) total++;

            // count already-current files as done up front
            int done = total - todo.Count;
            Progress(done, total);

            long totalBytes = 0;
            // Uses the manifest sizes, so byte progress is measured against expected lengths
            // rather than response lengths.
            foreach (ManifestEntry f in todo) totalBytes += f.Size;

            if (todo.Count == 0)
            {
                // A zero total signals that there is nothing to fetch.
                Bytes(0, 0);
                Status("Wszystkie pliki aktualne (" + total + "). Gotowe do gry.");
                return;
            }

            Status("Aktualizacja: " + todo.Count + " z " + total + " plikow...");

            // pull client files down in parallel (faster and avoids one slow stream)
            long liveBytes = 0;  // bytes moved incl. files still in progress
            object sync = new object();
            List<string> failures = new List<string>();
            ParallelOptions opt = new ParallelOptions();
            // Stays below the connection limit of 16 set in PrepareTls.
            opt.MaxDegreeOfParallelism = 6;
            // Each worker resolves its file's path, downloads it up to four times and hashes the
            // result. The file counts as done only when the hash matches.
            Parallel.ForEach(todo, opt, delegate(ManifestEntry file)
            {
                string local;
                try
                {
                    local = LocalPath(Root, file.Path);
                }
                catch (Exception pathErr)
                {
                    // A path that escapes Root becomes a failure without any request being made.
                    lock (sync) { failures.Add(file.Path + " (" + pathErr.Message + ")"); }
                    return;
                }
                string url = baseUrl + EncodePath(file.Path);
                Exception fileErr = null;
                // After each failed attempt, including the last, the worker waits 400, 800, 1200,
                // then 1600 ms.
                for (int attempt = 1; attempt <= 4; attempt++)
                {
                    try
                    {
                        HttpDownload(url, local, delegate(long n)
                        {
                            // Interlocked.Add returns the new running sum across all workers, so
                            // each callback reports the global byte total. A retried file adds its
                            // bytes again.
                            Bytes(Interlocked.Add(ref liveBytes, n), totalBytes);
                        });
                        string sum = Sha256File(local);
                        if (!string.Equals(sum, file.Sha256, StringComparison.OrdinalIgnoreCase))
                            throw new Exception("zly checksum (otrzymano " + sum.Substring(0, 8) + ")");
                        fileErr = null;
                        break;
                    }
                    catch (Exception ex)
                    {
                        fileErr = ex;
                        Thread.Sleep(400 * attempt);
                    }
                }
                if (fileErr != null)
                {
                    lock (sync) { failures.Add(file.Path + " (" + fileErr.Message + ")"); }
                    return;
                }
                // The lock serializes the shared done counter and the callbacks, so the reported
                // counts rise by one at a time.
                lock (sync)
                {
                    done++;
                    Progress(done, total);
                    Bytes(liveBytes, totalBytes);
                    Status("Pobieranie: " + done + "/" + total + "   " + file.Path);
                }
            });

            // Progress and Bytes are set to complete even when some files failed, before the
            // failure is thrown.
            Progress(total, total);
            Bytes(totalBytes, totalBytes);
            if (failures.Count > 0)
            {
                // Only the first five failures are listed, in the order the workers finished,
                // while the count covers all of them.
                int show = Math.Min(5, failures.Count);
                var sb = new System.Text.StringBuilder();
                for (int i = 0; i < show; i++) sb.Append("\n  - ").Append(failures[i]);
                throw new Exception("Nie udalo sie pobrac " + failures.Count + " z " + total + " plikow:" + sb.ToString()
                    + "\n\nKliknij \"Napraw pliki\", aby sprobowac ponownie.");
            }
            Status("Aktualizacja zakonczona. Wersja plikow: " + m.Version + ".");
        }
    }
}
