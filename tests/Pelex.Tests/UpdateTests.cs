using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Pelex.Core;
using Xunit;

namespace Pelex.Tests
{
    /// <summary>The update check and install, and the engine install, against a site on 127.0.0.1.</summary>
    public class UpdateTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "pelex-update-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Keyed by the request's absolute path, such as "/versoes.json". Each test fills it before
        /// making the calls that download.
        /// </summary>
        readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        readonly HttpListener server = new HttpListener();
        readonly string site;

        public UpdateTests()
        {
            Directory.CreateDirectory(folder);
            // Binding to port 0 lets the system choose a free port. The listener is stopped at
            // once so HttpListener can take that port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            site = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            server.Prefixes.Add(site);
            server.Start();
            // A background loop that answers one request at a time until the listener is closed.
            Task.Run(() =>
            {
                while (server.IsListening)
                {
                    HttpListenerContext context;
                    // GetContext throws once Dispose closes the server, and returning here ends
                    // the loop.
                    try { context = server.GetContext(); } catch (Exception) { return; }
                    byte[] body;
                    // An unknown path gets a 404 with an empty body, because TryGetValue leaves
                    // body null.
                    context.Response.StatusCode = files.TryGetValue(context.Request.Url.AbsolutePath, out body) ? 200 : 404;
                    if (body != null) context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
        }

        public void Dispose()
        {
            server.Close();
            Directory.Delete(folder, true);
        }

        static string Sha256(byte[] data)
        {
            // Produces lowercase hex without dashes, 64 characters long, which is the digest form
            // used in the release lists below.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>A package holding the Pelex.exe built beside the tests, whose file version is 1.0.0.</summary>
        static byte[] Package()
        {
            using (var memory = new MemoryStream())
            {
                // The archive must be disposed before ToArray, because disposing it writes the
                // zip's central directory.
                using (var archive = new ZipArchive(memory, ZipArchiveMode.Create))
                    archive.CreateEntryFromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Pelex.exe"), "Pelex.exe");
                return memory.ToArray();
            }
        }

        [Fact]
        public void ParseKeepsValidNewerReleasesNewestFirst()
        {
            string sha = new string('a', 64);
            var found = Updater.Parse("[{\"versao\": \"1.2\", \"data\": \"2026-11-02\", \"novidades\": [\"Nova\", \" \"], \"sha256\": \"" + sha + "\"}," +
                "{\"versao\": \"1.10.0\", \"sha256\": \"" + sha + "\"}, {\"versao\": \"1.0.0.0\", \"sha256\": \"" + sha + "\"}," +
                "{\"versao\": \"2\", \"sha256\": \"" + sha + "\"}, {\"versao\": \"3.0\", \"sha256\": \"" + sha.ToUpperInvariant() + "\"}, null]",
                new Version(1, 0));

            // Only 1.10.0 and 1.2 survive. They are ordered as versions, so 1.10 ranks above 1.2
            // even though the text "1.2" would sort first.
            Assert.Equal(new[] { "1.10.0", "1.2" }, found.Select(r => r.Name));
            // The whitespace-only news item is dropped from 1.2's list.
            Assert.Equal(new[] { "Nova" }, found[1].News);
            Assert.Equal("", found[0].Date);
        }

        [Fact]
        public async Task UpdateIsFoundCheckedAndSwappedIn()
        {
            var package = Package();
            string good = Sha256(package);
            // The same bytes are served for all three versions, so only the listed digest and the
            // version inside the package tell them apart.
            files["/versoes/Pelex-1.0.0.zip"] = files["/versoes/Pelex-1.0.1.zip"] = files["/versoes/Pelex-1.1.0.zip"] = package;
            // The entry for 1.0.1 lists a digest that does not match the package.
            files["/versoes.json"] = System.Text.Encoding.UTF8.GetBytes("[{\"versao\": \"1.0.0\", \"sha256\": \"" + good + "\"}," +
                "{\"versao\": \"1.0.1\", \"sha256\": \"" + new string('0', 64) + "\"}, {\"versao\": \"1.1.0\", \"sha256\": \"" + good + "\"}]");
            string app = Path.Combine(folder, "Pelex.exe");
            File.WriteAllText(app, "versão antiga");
            var updater = new Updater(site, app, new Version(0, 9));

            var releases = await updater.FindAsync();
            Assert.Equal(new[] { "1.1.0", "1.0.1", "1.0.0" }, releases.Select(r => r.Name));

            // The entry for 1.1.0 has the right checksum, but the Pelex.exe inside reports 1.0.0,
            // so the install is refused.
            var wrongVersion = await Assert.ThrowsAsync<InvalidDataException>(() => updater.InstallAsync(releases[0], p => { }, CancellationToken.None));
            Assert.Equal("O pacote baixado não é da versão 1.1.0.", wrongVersion.Message);
            var wrongChecksum = await Assert.ThrowsAsync<InvalidDataException>(() => updater.InstallAsync(releases[1], p => { }, CancellationToken.None));
            Assert.Equal("O arquivo baixado não confere com o original e foi descartado por segurança.", wrongChecksum.Message);
            // Neither refused install touched the installed file.
            Assert.Equal("versão antiga", File.ReadAllText(app));

            await updater.InstallAsync(releases[2], p => { }, CancellationToken.None);
            Assert.Equal(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Pelex.exe")), File.ReadAllBytes(app));
            // The old executable is kept beside the new one with the .antigo suffix, and no other
            // files are left in the folder.
            Assert.Equal("versão antiga", File.ReadAllText(app + ".antigo"));
            Assert.Equal(new[] { "Pelex.exe", "Pelex.exe.antigo" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n));
            // CleanUp removes that backup.
            updater.CleanUp();
            Assert.False(File.Exists(app + ".antigo"));
        }

        /// <summary>The stand-in engine in the folder the real archive has.</summary>
        byte[] EngineArchive()
        {
            string engine = Path.Combine(folder, "archive", "scrcpy-win64-v5.0.1");
            StandIns.LayEngine(engine);
            string zip = Path.Combine(folder, "scrcpy-win64-v5.0.1.zip");
            // The zip is built from the parent folder without including that parent. The zip's top
            // entry is then the scrcpy-win64-v5.0.1 folder, the layout the real archive has.
            ZipFile.CreateFromDirectory(Path.GetDirectoryName(engine), zip, CompressionLevel.Fastest, false);
            return File.ReadAllBytes(zip);
        }

        [Fact]
        public void EngineArchiveIsUnpackedWithItsDigest()
        {
            var archive = EngineArchive();
            string zip = Path.Combine(folder, "scrcpy-win64-v5.0.1.zip");
            string data = Path.Combine(folder, "data"), target = Path.Combine(data, "engine");
            Directory.CreateDirectory(target);

            // Passes the exact digest of the zip, the target folder, and the folder name expected
            // inside the archive.
            Engine.InstallFromZip(zip, Sha256(archive), target, "scrcpy-win64-v5.0.1");
            var engine = new Engine(Path.Combine(folder, "app"), data);
            Assert.Equal(Path.Combine(target, "scrcpy-win64-v5.0.1"), engine.Folder);
            // After unpacking, only the engine folder is left in the target, with no leftover
            // files.
            Assert.Single(Directory.GetFileSystemEntries(target));
        }

        [Fact]
        public async Task EngineDownloadIsRefusedByThePinnedDigest()
        {
            files["/scrcpy-win64-v5.0.1.zip"] = EngineArchive();
            string before = Environment.GetEnvironmentVariable("PELEX_ENGINE");
            // Points the engine download at the local site, and the old value is restored in the
            // finally block.
            Environment.SetEnvironmentVariable("PELEX_ENGINE", site);
            try
            {
                string data = Path.Combine(folder, "data");
                var engine = new Engine(Path.Combine(folder, "app"), data);
                // Progress is reported from the download's own threads, and may arrive after it ends.
                var progress = new System.Collections.Concurrent.ConcurrentQueue<int>();
                // The served archive's digest differs from the one Engine checks against, so the
                // install throws after the download.
                var refused = await Assert.ThrowsAsync<InvalidDataException>(() => engine.InstallAsync(progress.Enqueue));

                Assert.Equal("O arquivo baixado não confere com o original e foi descartado por segurança.", refused.Message);
                // Waits up to five seconds for a report of 100, which shows the whole file was
                // downloaded before it was rejected.
                StandIns.WaitFor(() => progress.Contains(100), 5);
                Assert.False(engine.IsInstalled);
                // The rejected download leaves the engine folder empty.
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(data, "engine")));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PELEX_ENGINE", before);
            }
        }
    }
}
