/*
 * Checks for and installs newer versions of the running executable. FindAsync downloads the
 * version list with a time limit, and Parse keeps well-formed entries newer than the current
 * version, newest first. InstallAsync downloads the chosen package to a temporary file and
 * verifies its checksum; Replace then extracts the executable beside the running one, confirms its
 * file version and swaps the files by moving the running program aside. StartInstalled launches
 * the new file with UpdatedArgument, and CleanUp deletes the moved-aside file. Every version
 * comparison goes through Normalize, so missing components count as zero.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Pelex.Core {
    /// <summary>One published version of the program, as listed in versoes.json.</summary>
    public sealed class Release {
        /// <summary>
        /// Version is normalised for comparison; Name keeps the listed text and builds the package
        /// path and messages.
        /// </summary>
        public Version Version;
        public string Name, Date;
        public string[] News;
        public string Sha256;
    }

    public sealed class Updater {
        /// <summary>
        /// Paths are appended by plain concatenation, so a base address needs its trailing slash.
        /// </summary>
        public const string Site = "https://updates.example/pelex/";

        /// <summary>The one argument this program gives itself when it restarts after replacing its own file.</summary>
        public const string UpdatedArgument = "--atualizado";

        /// <summary>A site that never answers would otherwise keep the search going forever.</summary>
        static readonly TimeSpan SearchTimeout = TimeSpan.FromSeconds(20);

        readonly string site, appPath;
        readonly Version current;

        public Updater(string site, string appPath, Version current) {
            this.site = site;
            this.appPath = appPath;
            // Normalised once so every comparison uses the same form.
            this.current = Normalize(current);
        }

        /// <summary>Where the running program is moved aside so the new one can take its place.</summary>
        string OldPath {
            // A fixed name beside the program, so each update replaces whatever an earlier one
            // left.
            get { return appPath + ".antigo"; }
        }

        public string CurrentName {
            get { return current.Build > 0 ? current.ToString(3) : current.ToString(2); }
        }

        public async Task<List<Release>> FindAsync() {
            // The token cancels the download after the timeout and is disposed once the await
            // finishes.
            using (var cancel = new CancellationTokenSource(SearchTimeout)) {
                return Parse(await Download.TextAsync(site + "versoes.json", cancel.Token), current);
            }
        }

        /// <summary>
        /// Property names match the JSON keys exactly, since JavaScriptSerializer maps by name.
        /// </summary>
        sealed class Entry {
            public string versao { get; set; }
            public string data { get; set; }
            public string[] novidades { get; set; }
            public string sha256 { get; set; }
        }

        /// <summary>Every release newer than the one given, newest first.</summary>
        public static List<Release> Parse(string json, Version current) {
            // A JSON null yields an empty list; malformed JSON throws.
            List<Entry> entries = new JavaScriptSerializer().Deserialize<List<Entry>>(json) ?? new List<Entry>();
            // Version.Parse cannot fail here because IsValid already matched the text; blank news
            // lines are dropped.
            return entries.Where(IsValid)
                .Select(e => new Release {
                    Version = Normalize(Version.Parse(e.versao)),
                    Name = e.versao,
                    Date = e.data ?? "",
                    News = (e.novidades ?? new string[0]).Where(n => !string.IsNullOrWhiteSpace(n)).ToArray(),
                    Sha256 = e.sha256,
                })
                .Where(r => r.Version > Normalize(current))
                .OrderByDescending(r => r.Version)
                .ToList();
        }

        /// <summary>Skips entries whose version or checksum is malformed.</summary>
        static bool IsValid(Entry e) {
            // Versions need two to four numeric parts of at most four digits each, so they always
            // parse and fit; checksums must be exactly 64 lowercase hex digits, and \z rejects a
            // trailing newline.
            return e != null
                && Regex.IsMatch(e.versao ?? "", @"^[0-9]{1,4}(\.[0-9]{1,4}){1,3}\z")
                && Regex.IsMatch(e.sha256 ?? "", @"^[0-9a-f]{64}\z");
        }

        /// <summary>"2026.7.24" means the same as "2026.7.24.0", and an elided trailing zero must not make it lose.</summary>
        static Version Normalize(Version v) {
            // A two-part version has Build and Revision of -1; lifting them to 0 makes 1.4 equal
            // 1.4.0.0.
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        }

        /// <summary>
        /// Downloads the package, checks its checksum and that it is the version expected,
        /// then swaps it in.
        /// </summary>
        public async Task InstallAsync(Release release, Action<int> onProgress, CancellationToken cancel) {
            // Refused before anything is downloaded.
            if (IsInsideZip(appPath)) {
                throw new InvalidOperationException(
                    "O Pelex foi aberto de dentro do arquivo .zip. Extraia o .zip para uma pasta, abra o Pelex de lá e atualize.");
            }

            // A random name keeps runs apart; the finally block deletes it on success, failure or
            // cancellation.
            string zip = Path.Combine(Path.GetTempPath(), "pelex-" + Path.GetRandomFileName() + ".zip");
            try {
                await Download.FileAsync(site + "versoes/Pelex-" + release.Name + ".zip", zip, onProgress, cancel);
                // Replace runs only if CheckSha256 returns without throwing; the file work runs
                // off the caller's thread.
                await Task.Run(() => {
                    // The download must match the published checksum before anything is replaced.
                    Download.CheckSha256(zip, release.Sha256);
                    Replace(zip, release);
                });
            } finally {
                if (File.Exists(zip)) {
                    File.Delete(zip);
                }
            }
        }

        public static bool IsInsideZip(string path) {
            // True only when the path lies under the temp folder and its directory name contains
            // ".zip" anywhere, ignoring case.
            return path.StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase)
                && Path.GetDirectoryName(path).IndexOf(".zip", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        void Replace(string zip, Release release) {
            // Staged beside the program so the later moves stay in one folder.
            string staged = appPath + ".novo";
            try {
                try {
                    using (ZipArchive archive = ZipFile.OpenRead(zip)) {
                        // Only a root entry named exactly Pelex.exe is used.
                        ZipArchiveEntry entry = archive.GetEntry("Pelex.exe");
                        if (entry == null) {
                            throw new InvalidDataException("O pacote baixado está incompleto.");
                        }
                        // Overwriting replaces a staged file left by an earlier failed attempt.
                        entry.ExtractToFile(staged, true);
                    }

                    Version stagedVersion;
                    // A missing or unparsable file version fails the check just like a different
                    // version does.
                    if (!Version.TryParse(FileVersionInfo.GetVersionInfo(staged).FileVersion, out stagedVersion)
                        || Normalize(stagedVersion) != release.Version) {
                        throw new InvalidDataException("O pacote baixado não é da versão " + release.Name + ".");
                    }

                    File.Delete(OldPath); // last time's leftover, or a lock that may now be gone
                    // Moving the running file aside frees its name for the new one.
                    File.Move(appPath, OldPath);
                    try {
                        File.Move(staged, appPath);
                    } catch {
                        File.Move(OldPath, appPath); // never leave the folder without a program
                        throw;
                    }
                } catch (UnauthorizedAccessException e) {
                    throw FolderProblem(e);
                } catch (IOException e) {
                    throw FolderProblem(e);
                }
            } finally {
                // Runs in every case; after a successful swap the staged file no longer exists and
                // this is a no-op.
                try { File.Delete(staged); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        static Exception FolderProblem(Exception cause) {
            return new InvalidOperationException("O Windows não deixou trocar o programa nesta pasta. Mova o Pelex para uma pasta sua, como Documentos, ou baixe a versão nova pelo site.", cause);
        }

        public void StartInstalled() {
            // The process handle is released at once while the new program keeps running.
            Process.Start(new ProcessStartInfo(appPath, UpdatedArgument) { UseShellExecute = false }).Dispose();
        }

        /// <summary>
        /// Removes the previous program, waiting for the file to be released first. If it stays
        /// locked, the next launch will try again, so the outcome never matters enough to report.
        /// </summary>
        public void CleanUp() {
            // Up to 20 tries 500 ms apart, about ten seconds, stopping as soon as the file is
            // gone; any other exception propagates.
            for (int attempt = 0; attempt < 20 && File.Exists(OldPath); attempt++) {
                try {
                    File.Delete(OldPath);
                } catch (IOException) {
                    Thread.Sleep(500);
                } catch (UnauthorizedAccessException) {
                    Thread.Sleep(500);
                }
            }
        }
    }
}
