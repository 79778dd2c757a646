/*
 * Drives the adb client and the scrcpy engine install for the window. Adb runs each adb command as
 * a process call with a timeout, and each call first makes sure one shared server is up. It parses
 * the text that comes back (device rows, mDNS services, ip route) into small objects, or into a
 * Portuguese error message where null means success. AppSettings loads and saves a JSON file and
 * repairs invalid or missing values so the rest of the program can rely on them. Engine picks the
 * scrcpy archive for the operating system, downloads it through Download, checks its pinned
 * SHA-256 digest and unpacks it, and its Folder property finds whichever install is present.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Pelex.Core {

/// <summary>
/// One row of "adb devices -l"; instances are filled only by ParseDevices.
/// </summary>
public sealed class AdbDevice {
    public string Serial;
    public string State;
    public string Model;

    /// <summary>
    /// Only the "device" state accepts commands; "unauthorized", "offline" and the other parsed
    /// states do not.
    /// </summary>
    public bool IsReady {
        get { return State == "device"; }
    }

    public bool IsNetwork {
        get { return Serial.Contains("._adb-tls-connect.") || System.Text.RegularExpressions.Regex.IsMatch(Serial, ":\\d+$"); }
    }
}

/// <summary>
/// One service line from "adb mdns services"; Address is always "IPv4:port" because ParseMdns drops
/// every other line.
/// </summary>
public sealed class MdnsService {
    public string Name;
    public string Type;
    public string Address;
}

public sealed class Adb {
    /// <summary>
    /// The standard adb server port; a listener on it before start-server means some adb server was
    /// already running.
    /// </summary>
    private const int ServerPort = 5037;

    private readonly string exe;
    private readonly object startLock = new object();
    /// <summary>
    /// Both flags are written under startLock in EnsureServer. serverReady lets later calls return
    /// at once, and startedByUs decides whether Shutdown may kill the server.
    /// </summary>
    private bool serverReady;
    private bool startedByUs;

    public Adb(string exePath) {
        exe = exePath;
    }

    // Many concurrent callers share this client (the device list and every action), and the window
    // can call in from several threads too.
    public void EnsureServer() {
        lock (startLock) {
            if (serverReady) return;

            // Checked before start-server, so a listener found here cannot have been created by
            // this call.
            bool running = false;
            foreach (var endpoint in System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners())
                if (endpoint.Port == ServerPort) running = true;

            // start-server runs whether or not a server was found. A non-zero exit or a run past
            // 20 seconds throws, and serverReady then stays false, so the next call tries again.
            var info = new System.Diagnostics.ProcessStartInfo(exe, "start-server") {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using (var start = System.Diagnostics.Process.Start(info)) {
                if (!start.WaitForExit(20000) || start.ExitCode != 0)
                    throw new InvalidOperationException("O serviço de conexão com o celular (adb) não iniciou.");
            }
            // Only kill a server we started; one already running may still service other adb users.
            startedByUs = !running;
            serverReady = true;
        }
    }

    // Stop a server we started, so the adb process does not outlive the window.
    // A short client timeout means an already-stopped server costs little at close.
    public void Shutdown() {
        if (serverReady && startedByUs) ProcessRunner.Run(exe, new string[] { "kill-server" }, 4000);
        // Cleared even when nothing was killed, so a later Run goes through EnsureServer again.
        serverReady = false;
    }

    public void Prioritize() {
        // The server runs under the name of the executable that started it. Match that name, and the
        // real image file, so neither a copy running from another folder nor a decoy renamed to
        // "adb.exe" is boosted.
        string name = System.IO.Path.GetFileNameWithoutExtension(exe);
        string image = System.IO.Path.GetFullPath(exe);
        // GetProcessesByName returns every process with that name; each one is disposed after the
        // check.
        foreach (var process in System.Diagnostics.Process.GetProcessesByName(name)) {
            using (process) {
                // MainModule throws InvalidOperationException for a process that has exited and
                // Win32Exception when access is denied; either case just skips that process.
                try {
                    if (String.Equals(process.MainModule.FileName, image, StringComparison.OrdinalIgnoreCase))
                        ProcessRunner.Prioritize(process);
                }
                catch (InvalidOperationException) {
                }
                catch (System.ComponentModel.Win32Exception) {
                }
            }
        }
    }

    // Every use of the adb client talks to the server. The call is bounded by a timeout:
    // a hang in the server must not hang the window.
    private ProcessResult Run(int timeoutMs, params string[] args) {
        // Starting the server lazily here means no caller has to call EnsureServer first.
        EnsureServer();
        return ProcessRunner.Run(exe, args, timeoutMs);
    }

    public List<AdbDevice> Devices() {
        // The -l flag adds the property fields that ParseDevices reads the model from.
        return ParseDevices(Run(8000, "devices", "-l").Output);
    }

    public static List<AdbDevice> ParseDevices(string output) {
        var list = new List<AdbDevice>();
        // Splitting on '\n' and then trimming also strips the '\r' of Windows line endings.
        foreach (var line in output.Split('\n')) {
            string clean = line.Trim();
            if (clean.Length == 0) continue;
            if (clean[0] == '*') continue; // "* daemon" status lines
            if (clean.StartsWith("List of devices")) continue;

            // -l rows carry the properties after the state, separated by spaces, e.g.:
            // RZ8N804SE6R    device product:star model:SM_S911B device:star
            var match = System.Text.RegularExpressions.Regex.Match(clean,
                @"^(.+?)\s+(device|unauthorized|offline|authorizing|connecting|recovery|sideload|bootloader|no permissions)\b(.*)$");
            if (!match.Success) continue;

            // For the example row above, Serial is "RZ8N804SE6R", State is "device" and Model is
            // "SM S911B", since underscores become spaces. The lazy serial group stops at the
            // first whitespace before a known state, so "no permissions" matches as a two-word
            // state. Rows with an unknown state are skipped.
            var device = new AdbDevice();
            device.Serial = match.Groups[1].Value;
            device.State = match.Groups[2].Value;
            var model = System.Text.RegularExpressions.Regex.Match(match.Groups[3].Value, @"\bmodel:(\S+)");
            device.Model = model.Success ? model.Groups[1].Value.Replace('_', ' ') : "";
            list.Add(device);
        }
        return list;
    }

    public List<MdnsService> NetworkServices() {
        return ParseMdns(Run(6000, "mdns", "services").Output);
    }

    // mdns services prints "<name>	<type>	<address:port>"; only lines with an IPv4 address and port are kept.
    public static List<MdnsService> ParseMdns(string output) {
        var found = new List<MdnsService>();
        foreach (string raw in output.Split('\n')) {
            var match = System.Text.RegularExpressions.Regex.Match(raw,
                @"^\s*(.+?)\s+(_adb[\w-]*\._tcp)\.?\s+.*?(\d{1,3}(?:\.\d{1,3}){3}:\d+)");
            if (!match.Success) continue;
            found.Add(new MdnsService {
                Name = match.Groups[1].Value,
                Type = match.Groups[2].Value,
                Address = match.Groups[3].Value
            });
        }
        return found;
    }

    // Returns an error message, or null on success.
    public string Connect(string address) {
        // An entry already listed as online means the endpoint is up. Asking again would just
        // report "already connected" and drop the live session.
        var existing = Devices().Find(d => d.Serial == address);
        if (existing != null && existing.IsReady) return null;

        // A listed entry that is offline or unauthorized is dropped first, so the connect below
        // starts fresh.
        if (existing != null) Run(5000, "disconnect", address);

        var result = Run(15000, "connect", address);
        // A timeout gets its own message about reachability, and the output is not examined.
        if (result.TimedOut) return "O celular não respondeu em " + address + ". Confira o IP e se os dois estão na mesma rede ou VPN.";
        string text = result.Output.ToLowerInvariant();

        // The order matters. An authentication failure is reported first. The success test also
        // rejects text containing "failed" or "cannot", so a mixed message falls through to the
        // later branches. "10061" is the Windows socket error for a refused connection.
        if (text.Contains("failed to authenticate"))
            return "Aceite o aviso de depuração na tela do celular e tente de novo.";
        if (text.Contains("connected to") && !text.Contains("failed") && !text.Contains("cannot"))
            return WaitUntilReady(address, 6000);
        if (text.Contains("refused") || text.Contains("10061"))
            return "O celular recusou a conexão em " + address + ". A depuração por rede está ligada e a porta está certa?";
        return "Não foi possível conectar em " + address + ". Confira o IP, a porta e se os dois estão na mesma rede ou VPN.";
    }

    // "connected to" only means the socket opened; adb may still be authenticating.
    private string WaitUntilReady(string serial, int timeoutMs) {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        string state = "";
        // Polls every 400 ms, so a 6000 ms limit allows about 15 checks. state keeps the last
        // state seen, so a phone left "unauthorized" gets the authorization hint instead of the
        // unlock hint.
        while (sw.ElapsedMilliseconds < timeoutMs) {
            var devices = Devices();
            var found = devices.Find(d => d.Serial == serial);
            if (found != null && found.IsReady) return null;
            state = found == null ? "" : found.State;
            System.Threading.Thread.Sleep(400);
        }
        return state == "unauthorized"
            ? "Aceite o aviso de depuração na tela do celular e tente de novo."
            : "O celular conectou, mas não ficou pronto. Desbloqueie a tela e tente de novo.";
    }

    // A network endpoint is connected again by its address; a USB device is given a moment to
    // finish its handshake. Returns whether it is ready.
    public bool Reconnect(string serial) {
        // A serial ending in ":port" is reconnected by address. Anything else, including an mDNS
        // TLS serial, is only waited on for up to 4 seconds.
        if (System.Text.RegularExpressions.Regex.IsMatch(serial, ":\\d+$")) return Connect(serial) == null;
        return WaitUntilReady(serial, 4000) == null;
    }

    // Android 11 wireless debugging. Returns an error message, or null on success.
    public string Pair(string address, string code) {
        // Success is judged only by the "Successfully paired" text, so any other output, including
        // a timeout, returns the same hint.
        var result = Run(20000, "pair", address, code);
        string text = result.Output;
        if (text.IndexOf("Successfully paired", StringComparison.OrdinalIgnoreCase) >= 0) return null;
        return "O pareamento falhou. O código e a porta mudam toda vez que a tela de pareamento é aberta: confira os dois e tente de novo.";
    }

    // Switches an already USB-connected device to wireless and returns its LAN address.
    public string EnableWifiFromUsb(string serial, out string address) {
        address = null;
        // The Wi-Fi address is read first, so a phone with no Wi-Fi route fails before its adb
        // daemon is switched to TCP.
        string ip = ParseWifiIp(Run(8000, "-s", serial, "shell", "ip", "route").Output);
        if (ip == null) return "O celular não está em nenhuma rede Wi-Fi. Conecte-o à mesma rede do PC e tente de novo.";

        // 5555 is the conventional adb TCP port; DisableNetwork recognizes serials on this port
        // when it switches them back.
        var result = Run(10000, "-s", serial, "tcpip", HostAddress.DefaultPort.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (result.ExitCode != 0) return "O celular não aceitou ligar o modo Wi-Fi: " + result.Output.Trim();

        address = ip + ":" + HostAddress.DefaultPort;
        string last = null;
        // Makes up to five connect attempts one second apart. If none succeeds, the error message
        // from the last attempt is returned, for example the refused message when the listener
        // never appears.
        for (int i = 0; i < 5; i++) {
            System.Threading.Thread.Sleep(1000); // the listener takes a moment to appear
            last = Connect(address);
            if (last == null) return null;
        }
        return last;
    }

    // Picks the Wi-Fi interface (wlan0 is the conventional one) out of "ip route". Returns the
    // wlan0 `src` address, else that of the first Wi-Fi-like interface, or null when the phone is
    // not on a network.
    public static string ParseWifiIp(string routes) {
        string fallback = null;
        foreach (var line in routes.Split('\n')) {
            var match = System.Text.RegularExpressions.Regex.Match(line, @"\bdev\s+(\S+).*\bsrc\s+(\d{1,3}(?:\.\d{1,3}){3})");
            if (!match.Success) continue;
            string device = match.Groups[1].Value;
            string ip = match.Groups[2].Value;
            if (device == "wlan0") return ip;
            if (fallback == null && System.Text.RegularExpressions.Regex.IsMatch(device, "^(wlan|swlan|ap|wifi)")) fallback = ip;
        }
        return fallback;
    }

    public void DisableNetwork(string serial) {
        // Only a serial on port 5555 is told to return to USB mode; other network serials are only
        // disconnected.
        if (serial.EndsWith(":" + HostAddress.DefaultPort)) Run(8000, "-s", serial, "usb");
        Run(5000, "disconnect", serial);
    }

    // Asks the phone itself for its media codecs, display modes and peak refresh rate.
    public PhoneLimits Limits(string serial) {
        // A single shell call runs three commands on the phone, and PhoneLimits.Parse reads their
        // combined output.
        return PhoneLimits.Parse(Run(8000, "-s", serial, "shell", PhoneLimits.Command).Output);
    }

    // The phone's Android SDK level. Returns 0 if it can't be read.
    public int SdkVersion(string serial) {
        string raw = Run(8000, "-s", serial, "shell", "getprop", "ro.build.version.sdk").Output.Trim();
        int sdk;
        // NumberStyles.None accepts only plain digits, so empty output or an error text gives 0.
        return int.TryParse(raw, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out sdk)
            ? sdk : 0;
    }
}

/// <summary>
/// Public get/set properties and a parameterless constructor let JavaScriptSerializer round-trip
/// this object; the constructor's defaults cover anything absent from the file.
/// </summary>
public sealed class AppSettings {
    public ConnectionMode Mode { get; set; }
    public QualityProfile Usb { get; set; }
    public QualityProfile Wifi { get; set; }
    public QualityProfile Ip { get; set; }
    public ExtraOptions Extras { get; set; }
    public bool ShowFps { get; set; }
    public bool H265 { get; set; }
    public List<string> RecentAddresses { get; set; }

    // Version the user chose not to update to yet, kept so every launch does not repeat the alert.
    public string PostponedUpdate { get; set; }

    private const int MaxRecent = 8;

    public AppSettings() {
        Usb = QualityProfile.DefaultFor(ConnectionMode.Usb);
        Wifi = QualityProfile.DefaultFor(ConnectionMode.Wifi);
        Ip = QualityProfile.DefaultFor(ConnectionMode.Ip);
        Extras = new ExtraOptions();
        RecentAddresses = new List<string>();
    }

    /// <summary>
    /// Any mode other than Wifi or Usb falls through to the Ip profile.
    /// </summary>
    public QualityProfile ProfileFor(ConnectionMode mode) {
        switch (mode) {
            case ConnectionMode.Wifi: return Wifi;
            case ConnectionMode.Usb: return Usb;
            default: return Ip;
        }
    }

    /// <summary>
    /// Moves an address to the front without duplicates: with [A, B, C], Remember("B") gives [B, A,
    /// C]. A ninth distinct address drops the oldest one.
    /// </summary>
    public void Remember(string address) {
        RecentAddresses.RemoveAll(a => a == address);
        RecentAddresses.Insert(0, address);
        if (RecentAddresses.Count > MaxRecent) RecentAddresses.RemoveRange(MaxRecent, RecentAddresses.Count - MaxRecent);
    }

    public static string DataFolder {
        get {
            // PELEX_HOME overrides the data folder without rebuilding.
            string overridden = Environment.GetEnvironmentVariable("PELEX_HOME");
            if (!String.IsNullOrEmpty(overridden)) return overridden;
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(folder, "Pelex");
        }
    }

    public static AppSettings Load(string folder) {
        // A missing, unreadable or malformed file lands in the catches below and yields fresh
        // defaults instead of an error.
        try {
            string path = Path.Combine(folder, "settings.json");
            string json = File.ReadAllText(path, System.Text.Encoding.UTF8);
            var loaded = new JavaScriptSerializer().Deserialize<AppSettings>(json);
            if (loaded != null) return loaded.Repaired();
        }
        catch (IOException) {
        }
        catch (UnauthorizedAccessException) {
        }
        catch (ArgumentException) {
        }
        catch (InvalidOperationException) {
        }
        return new AppSettings();
    }

    // A settings file is hand-editable and can be truncated; a missing mode or profile would crash
    // the window deep inside, so defaults take their place.
    private AppSettings Repaired() {
        // An out-of-range number in the file still deserializes into the enum, so IsDefined is
        // needed to catch it.
        if (!Enum.IsDefined(typeof(ConnectionMode), Mode)) Mode = ConnectionMode.Usb;
        Usb = Repair(Usb, ConnectionMode.Usb);
        Wifi = Repair(Wifi, ConnectionMode.Wifi);
        Ip = Repair(Ip, ConnectionMode.Ip);
        if (Extras == null) Extras = new ExtraOptions();
        if (RecentAddresses == null) RecentAddresses = new List<string>();
        return this;
    }

    private static QualityProfile Repair(QualityProfile p, ConnectionMode mode) {
        // A profile with any undefined enum value is replaced whole. One with only a bad frame
        // rate keeps its other choices and takes the mode's default rate.
        bool enumsValid = p != null && Enum.IsDefined(typeof(AudioQuality), p.Audio) &&
            Enum.IsDefined(typeof(LatencyMode), p.Latency) && Enum.IsDefined(typeof(VideoQuality), p.Video);
        if (!enumsValid) return QualityProfile.DefaultFor(mode);
        if (Array.IndexOf(QualityProfile.FpsOptions, p.Fps) < 0) p.Fps = QualityProfile.DefaultFor(mode).Fps;
        return p;
    }

    public void Save(string folder) {
        // Creates the folder on the first save; the serializer writes the same properties that
        // Load reads back.
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, "settings.json");
        File.WriteAllText(path, new JavaScriptSerializer().Serialize(this), System.Text.Encoding.UTF8);
    }
}

// Quotes one argument the way CommandLineToArgvW expects, so scrcpy parses manual options intact.
public static class CommandLine {
    /// <summary>
    /// Joins the arguments with single spaces, quoting each one only when needed.
    /// </summary>
    public static string Join(IEnumerable<string> args) {
        var sb = new System.Text.StringBuilder();
        foreach (var arg in args) {
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(Quote(arg));
        }
        return sb.ToString();
    }

    public static string Quote(string arg) {
        // An argument with no space, tab or quote passes as it is. An empty argument still becomes
        // a pair of quotes, so it is not lost.
        if (arg.Length > 0 && arg.IndexOfAny(new char[] { ' ', '\t', '"' }) < 0) return arg;
        var sb = new System.Text.StringBuilder("\"");
        int backslashes = 0;
        // Backslashes are counted and written only once the next character is known. Before a
        // quote they are doubled plus one, which escapes the quote; otherwise they stay literal.
        // So say "hi" becomes "say \"hi\"", and a b\ becomes "a b\\" because trailing backslashes
        // are doubled before the closing quote.
        foreach (char c in arg) {
            if (c == '\\') {
                backslashes++;
                continue;
            }
            if (c == '"') sb.Append('\\', backslashes * 2 + 1);
            else sb.Append('\\', backslashes);
            sb.Append(c);
            backslashes = 0;
        }
        sb.Append('\\', backslashes * 2);
        sb.Append('"');
        return sb.ToString();
    }
}

static class Download {
    // Downloads straight to disk and reports whole-percent progress from the client's progress event.
    public static Task FileAsync(string url, string path, Action<int> onProgress, System.Threading.CancellationToken cancel) {
        return RunAsync(async client => {
            // The handler is attached before the download starts, so no progress event is missed;
            // ProgressPercentage is already a whole number from 0 to 100.
            client.DownloadProgressChanged += (s, e) => onProgress(e.ProgressPercentage);
            await client.DownloadFileTaskAsync(new Uri(url), path);
            // The bool exists only so the file download fits RunAsync's generic signature.
            return true;
        }, cancel);
    }

    public static Task<string> TextAsync(string url, System.Threading.CancellationToken cancel) {
        return RunAsync(client => client.DownloadStringTaskAsync(new Uri(url)), cancel);
    }

    private static async Task<T> RunAsync<T>(Func<System.Net.WebClient, Task<T>> work, System.Threading.CancellationToken cancel) {
            // github.com only answers on modern protocols; this setting applies to the whole process.
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
            using (System.Net.WebClient client = new System.Net.WebClient()) {
                client.Encoding = System.Text.Encoding.UTF8;
                // The registration cancels the client when the token fires, and disposing it ends
                // that link once the work completes.
                using (cancel.Register(client.CancelAsync)) {
                    try {
                        return await work(client);
                    }
                    catch (System.Net.WebException) {
                        // CancelAsync makes the pending task fault; surface the caller's intent.
                        cancel.ThrowIfCancellationRequested();
                        throw;
                    }
                }
            }
        }

    /// <summary>
    /// Compares lowercase hex without dashes, so expected must be written the same way. A mismatch
    /// throws, and InstallAsync's finally block deletes the file.
    /// </summary>
    public static void CheckSha256(string path, string expected) {
        string actual;
        using (var sha = System.Security.Cryptography.SHA256.Create())
        using (var stream = File.OpenRead(path))
            actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        if (actual != expected)
            throw new InvalidDataException("O arquivo baixado não confere com o original e foi descartado por segurança.");
    }
}

public sealed class Engine {
    /// <summary>
    /// The version sets both the release URL and the folder names expected inside the archives.
    /// </summary>
    public const string Version = "5.0.1";
    private const string BaseUrl = "https://github.com/Genymobile/scrcpy/releases/download/v" + Version + "/";

    // Each build of the engine pins the digest of the archive it was tested with.
    private sealed class Package {
        public string Folder;
        public string Sha256;
    }

    /// <summary>
    /// Each digest belongs to the archive named by its Folder; changing Version without changing
    /// these makes every install fail the check.
    /// </summary>
    private static readonly Package Win64 = new Package {
        Folder = "scrcpy-win64-v" + Version,
        Sha256 = "b12a2c4ee8be317422451fc7dcf8ee20a71b5ea7ef9ad73ddd825a25316227a5"
    };
    private static readonly Package Win32 = new Package {
        Folder = "scrcpy-win32-v" + Version,
        Sha256 = "0cb65ebf1bce892fa4d1502d699af0c7a1a7f24d7febcb9ef72894e3f23fc2ad"
    };

    /// <summary>
    /// Chosen by the operating system's bitness, not the process's, so a 32-bit process on 64-bit
    /// Windows still gets the 64-bit engine.
    /// </summary>
    private static Package Current {
        get { return Environment.Is64BitOperatingSystem ? Win64 : Win32; }
    }

    public static string DownloadUrl {
        // PELEX_ENGINE overrides the folder the archive is downloaded from, without rebuilding.
        get { return (Environment.GetEnvironmentVariable("PELEX_ENGINE") ?? BaseUrl) + Current.Folder + ".zip"; }
    }

    private readonly string appFolder;
    private readonly string dataFolder;

    public Engine(string appFolder, string dataFolder) {
        this.appFolder = appFolder;
        this.dataFolder = dataFolder;
    }

    public string Folder {
        get {
            // Searched fresh on each access, in this order: an engine folder beside the app, a
            // versioned folder inside it, then the downloaded copy in the data folder. A candidate
            // counts only if scrcpy.exe, adb.exe and scrcpy-server are all present.
            string[] candidates = new string[] {
                Path.Combine(appFolder, "engine"),
                Path.Combine(appFolder, "engine", Current.Folder),
                Path.Combine(dataFolder, "engine", Current.Folder)
            };
            foreach (var candidate in candidates)
                if (File.Exists(Path.Combine(candidate, "scrcpy.exe")) &&
                    File.Exists(Path.Combine(candidate, "adb.exe")) &&
                    File.Exists(Path.Combine(candidate, "scrcpy-server")))
                    return candidate;
            return null;
        }
    }

    public bool IsInstalled {
        get { return Folder != null; }
    }

    /// <summary>
    /// Only meaningful when IsInstalled is true; with no folder found, Path.Combine receives null
    /// and throws ArgumentNullException.
    /// </summary>
    public string ScrcpyPath {
        get { return Path.Combine(Folder, "scrcpy.exe"); }
    }

    public string AdbPath {
        get { return Path.Combine(Folder, "adb.exe"); }
    }

    public async Task InstallAsync(Action<int> onProgress) {
        string target = Path.Combine(dataFolder, "engine");
        Directory.CreateDirectory(target);
        // A random name keeps the temporary archive apart from leftovers and installed folders.
        // The finally block deletes it whether the install succeeds or throws.
        string zip = Path.Combine(target, Path.GetRandomFileName() + ".zip");
        try {
            await Download.FileAsync(DownloadUrl, zip, onProgress, System.Threading.CancellationToken.None);
            // The hash check and extraction run on a pool thread, so the awaiting caller's thread
            // stays free.
            await Task.Run(() => InstallFromZip(zip, Current.Sha256, target, Current.Folder));
        }
        finally {
            if (File.Exists(zip)) File.Delete(zip);
        }
        // A final lookup through Folder confirms the three required files actually arrived.
        if (!IsInstalled) throw new InvalidDataException("O pacote baixado está incompleto.");
    }

    // Verifies the archive, extracts it to a staging folder and moves the expected folder into place.
    public static void InstallFromZip(string zip, string sha256, string target, string folderName) {
        // The digest is checked before anything is extracted, so an archive that does not match
        // never touches the engine folder.
        Download.CheckSha256(zip, sha256);
        // Extracting into a random staging folder means a previous install is replaced only once a
        // full extraction exists. Only the expected subfolder is moved out; everything else in the
        // archive is deleted with the staging folder.
        string staging = Path.Combine(target, Path.GetRandomFileName());
        try {
            System.IO.Compression.ZipFile.ExtractToDirectory(zip, staging);
            string extracted = Path.Combine(staging, folderName);
            string destination = Path.Combine(target, folderName);
            if (!Directory.Exists(extracted)) throw new InvalidDataException("O pacote baixado está incompleto.");
            // Directory.Move fails when the destination exists, so the old copy is deleted first.
            if (Directory.Exists(destination)) Directory.Delete(destination, true);
            Directory.Move(extracted, destination);
        }
        finally {
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }
    }
}
}
