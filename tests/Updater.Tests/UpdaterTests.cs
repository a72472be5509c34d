/*
 * Tests the updater against a TestServer and a temporary folder, which each test gets fresh and
 * Dispose deletes. Entry builds a manifest entry with the real UTF-8 size and SHA-256 of a text.
 * Publish also serves that text under files/, and Client serves a manifest of the entries and
 * returns an Updater aimed at it and at Root. The tests cover manifest parsing, which files count
 * as pending, downloading, repair, migration from an old folder, error messages and Main's exit
 * codes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace CalneLia.Tests
{
    public class UpdaterTests : IDisposable
    {
        private readonly TestServer server = new TestServer();
        /// <summary>
        /// Root is a subfolder of this directory and is not created here; Write or the updater's
        /// run creates it.
        /// </summary>
        private readonly string tmp = Directory.CreateTempSubdirectory().FullName;
        private string Root { get { return Path.Combine(tmp, "root"); } }

        public void Dispose()
        {
            server.Dispose();
            Directory.Delete(tmp, true);
        }

        private static string Entry(string path, string text)
        {
            byte[] b = Encoding.UTF8.GetBytes(text);
            // Size is the UTF-8 byte count, so "abc" gives 3 and "" gives 0; the hash is uppercase
            // hex, as Convert.ToHexString writes it.
            return "{\"path\": \"" + path + "\", \"size\": " + b.Length + ", \"sha256\": \"" + Convert.ToHexString(SHA256.HashData(b)) + "\"}";
        }

        // serves text under files/path and returns its manifest entry
        private string Publish(string path, string text)
        {
            server.Set("files/" + path, Encoding.UTF8.GetBytes(text));
            return Entry(path, text);
        }

        private static string ManifestText(string baseUrl, string[] entries)
        {
            // Every manifest ends with an "__end__" entry, which parsing keeps as Updater.Marker
            // but which is not counted as a file to fetch.
            return "{\"version\": \"7\", \"base\": \"" + baseUrl + "\", \"client\": \"gra.exe\", \"files\": ["
                + string.Join(", ", entries) + ", {\"path\": \"__end__\"}]}";
        }

        // serves a manifest of the entries and returns an Updater pointed at it and at Root
        private Updater Client(params string[] entries)
        {
            // The base ends in files/, so entry paths resolve to the same URLs Publish serves.
            server.Set("manifest.json", Encoding.UTF8.GetBytes(ManifestText(server.BaseUrl + "files/", entries)));
            Updater u = new Updater();
            u.ManifestUrl = server.BaseUrl + "manifest.json";
            u.Root = Root;
            return u;
        }

        private static void Write(string dir, string path, string text)
        {
            string full = Path.Combine(dir, path);
            // Creates nested folders such as "dane gry" before writing.
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllText(full, text);
        }

        private string Read(string path)
        {
            return File.ReadAllText(Path.Combine(Root, path));
        }

        [Fact]
        public void ParseManifest_ReadsEveryField()
        {
            Manifest m = Json.ParseManifest(ManifestText("http://127.0.0.1/f/", new string[] { Entry("a.txt", "abc"), Entry("d/b.txt", "") }));
            Assert.Equal("7", m.Version);
            Assert.Equal("http://127.0.0.1/f/", m.BaseUrl);
            Assert.Equal("gra.exe", m.Client);
            // The marker entry appears in Files, last, like any other entry.
            Assert.Equal(new string[] { "a.txt", "d/b.txt", Updater.Marker }, m.Files.Select(delegate(ManifestEntry e) { return e.Path; }));
            Assert.Equal(3, m.Files[0].Size);
            // The digest is expected to come through as written, uppercase.
            Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", m.Files[0].Sha256);
            Assert.Equal(0, m.Files[1].Size);
        }

        [Fact]
        public void ParseManifest_MissingKeysGiveDefaults_AndEntriesWithoutPathAreDropped()
        {
            // The first entry has no path and is dropped; the second gets size 0 and an empty
            // hash.
            Manifest m = Json.ParseManifest("{\"files\": [{\"size\": 5}, {\"path\": \"a.txt\"}]}");
            Assert.Equal("?", m.Version);
            Assert.Equal("", m.BaseUrl);
            Assert.Equal("otclient.exe", m.Client);
            ManifestEntry e = Assert.Single(m.Files);
            Assert.Equal("a.txt", e.Path);
            Assert.Equal(0, e.Size);
            Assert.Equal("", e.Sha256);
        }

        [Fact]
        public void Pending_ListsMissingDifferingAndOutsideFiles_ForceComparesTheHashAlone()
        {
            Write(Root, "ok.txt", "abc");
            Write(Root, "longer.txt", "abcd");
            Write(Root, "changed.txt", "abX");
            Write(Root, "sized.txt", "abc");
            // Only the size is changed to 9, so the hash still matches the 3 bytes on disk.
            string sized = Entry("sized.txt", "abc").Replace("\"size\": 3", "\"size\": 9");
            Manifest m = Json.ParseManifest(ManifestText("http://127.0.0.1/", new string[] {
                Entry("ok.txt", "abc"), Entry("missing.txt", "abc"), Entry("longer.txt", "abc"),
                Entry("changed.txt", "abc"), sized, Entry("../x", "abc") }));
            Updater u = new Updater();
            u.Root = Root;
            Func<bool, string[]> pending = delegate(bool force) { return u.Pending(m, force).Select(delegate(ManifestEntry e) { return e.Path; }).ToArray(); };
            // ok.txt matches. longer.txt is 4 bytes against 3, changed.txt has the right size but
            // the wrong hash, sized.txt has the wrong size, and "../x" lies outside Root. The
            // order follows the manifest, and the marker is never listed.
            Assert.Equal(new string[] { "missing.txt", "longer.txt", "changed.txt", "sized.txt", "../x" }, pending(false));
            // With force only the hash counts, so sized.txt drops out even though its size
            // disagrees.
            Assert.Equal(new string[] { "missing.txt", "longer.txt", "changed.txt", "../x" }, pending(true));
        }

        [Fact]
        public void Run_FetchesWhatIsPendingAndReportsProgress()
        {
            Write(Root, "c.txt", "current");
            Updater u = Client(Publish("a.txt", "first file"), Publish("dane gry/b.txt", "second"), Publish("c.txt", "current"));
            List<string> status = new List<string>();
            List<string> progress = new List<string>();
            List<string> bytes = new List<string>();
            u.Status = delegate(string s) { lock (status) status.Add(s); };
            u.Progress = delegate(int d, int t) { lock (progress) progress.Add(d + "/" + t); };
            u.Bytes = delegate(long b, long t) { lock (bytes) bytes.Add(b + "/" + t); };
            u.Run(false);

            Assert.Equal("first file", Read("a.txt"));
            Assert.Equal("second", Read("dane gry/b.txt"));
            Assert.Empty(Directory.GetFiles(Root, "*.part", SearchOption.AllDirectories));
            // c.txt already matches, so it is never requested.
            Assert.Equal(0, server.Requests("files/c.txt"));
            // The file count includes the skipped c.txt (3 files, marker excluded).
            Assert.Equal("3/3", progress.Last());
            // The byte count covers only downloads: "first file" is 10 bytes and "second" is 6,
            // giving 16, with c.txt's 7 left out.
            Assert.Equal("16/16", bytes.Last());
            Assert.StartsWith("Aktualizacja zakonczona", status.Last());

            u.Run(false);
            // A second run finds nothing pending.
            Assert.StartsWith("Wszystkie pliki aktualne", status.Last());
        }

        [Fact]
        public void Repair_FetchesChangedFilesOnly()
        {
            Write(Root, "a.txt", "intact");
            Write(Root, "b.txt", "brokeN");
            // "brokeN" and "broken" have the same 6 bytes of length, so only the hash check in
            // repair mode finds b.txt.
            Client(Publish("a.txt", "intact"), Publish("b.txt", "broken")).Run(true);
            Assert.Equal("broken", Read("b.txt"));
            Assert.Equal(0, server.Requests("files/a.txt"));
        }

        [Fact]
        public void MigrateFrom_MovesFilesOfTheRightSizeOnly()
        {
            string old = Path.Combine(tmp, "old");
            Write(old, "a.txt", "same");
            Write(old, "b.txt", "other size");
            Updater u = Client(Publish("a.txt", "same"), Publish("b.txt", "new"));
            u.MigrateFrom = old;
            // a.txt in the old folder has the listed size of 4 and is moved; b.txt is 10 bytes
            // against 3, so it stays and the new copy is downloaded.
            u.Run(false);

            Assert.False(File.Exists(Path.Combine(old, "a.txt")));
            Assert.Equal("same", Read("a.txt"));
            Assert.Equal(0, server.Requests("files/a.txt"));
            Assert.Equal("other size", File.ReadAllText(Path.Combine(old, "b.txt")));
            Assert.Equal("new", Read("b.txt"));
            // MigrateFrom is cleared after a run, so the next run does not migrate again.
            Assert.Null(u.MigrateFrom);
        }

        [Fact]
        public void Run_WithoutBaseInTheManifest_Throws()
        {
            Updater u = Client();
            // The manifest is replaced after Client, so it has no "base" key.
            server.Set("manifest.json", Encoding.UTF8.GetBytes("{\"version\": \"1\", \"files\": []}"));
            Exception e = Assert.Throws<Exception>(delegate() { u.Run(false); });
            Assert.Equal("Manifest nie zawiera adresu plikow.", e.Message);
        }

        [Fact]
        public void Run_WithNoServer_ThrowsAfterItsAttempts()
        {
            Updater u = new Updater();
            // No server listens on this port, so every connection attempt is refused.
            u.ManifestUrl = "http://127.0.0.1:" + TestServer.FreePort() + "/manifest.json";
            u.Root = Root;
            Exception e = Assert.Throws<Exception>(delegate() { u.Run(false); });
            Assert.StartsWith("Nie moge polaczyc sie z serwerem", e.Message);
        }

        [Fact]
        public void Run_NamesEveryFailedFile_AndStillFetchesTheGoodOne()
        {
            // bad.txt is served with bytes that do not match its entry, gone.txt is not served,
            // and ../x.txt points outside Root.
            server.Set("files/bad.txt", Encoding.UTF8.GetBytes("other bytes"));
            Updater u = Client(Publish("good.txt", "good"), Entry("bad.txt", "bytes"), Entry("gone.txt", "gone"), Entry("../x.txt", "outside"));
            Exception e = Assert.Throws<Exception>(delegate() { u.Run(false); });
            // The total of 4 counts the good file too but not the marker.
            Assert.StartsWith("Nie udalo sie pobrac 3 z 4 plikow:", e.Message);
            Assert.Contains("bad.txt (zly checksum", e.Message);
            Assert.Contains("gone.txt (", e.Message);
            Assert.Contains("../x.txt (Nieprawidlowa sciezka pliku", e.Message);
            // The path check must stop a write to tmp/x.txt, one level above Root.
            Assert.False(File.Exists(Path.Combine(tmp, "x.txt")));
            Assert.Equal("good", Read("good.txt"));
        }

        [Fact]
        public void Main_UpdatesTheRootFolder_AndRefusesUnknownOptions()
        {
            Updater u = Client(Publish("a.txt", "from main"));
            Assert.Equal(0, Program.Main(new string[] { "--url", u.ManifestUrl, "--root", u.Root }));
            Assert.Equal("from main", Read("a.txt"));
            // An unknown option returns 2 before any update is attempted.
            Assert.Equal(2, Program.Main(new string[] { "--bogus" }));
        }
    }
}
