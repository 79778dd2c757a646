using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Pelex.Core;

// The stand-ins are whole processes, and Pelex waits a bounded time for a helper's last output
// lines; test classes running side by side on a small machine can make that output late.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Pelex.Tests
{
    /// <summary>
    /// A data folder with the stand-in engine laid where Engine.Folder finds a downloaded one, the
    /// sample phones file beside it, and the Adb that MainForm would build over it.
    /// </summary>
    sealed class StandIns : IDisposable
    {
        public const string Galaxy = "R5CT10ABCDE", Unauthorized = "ZY2243XYZ", Redmi = "9A8B7C6D";
        public const string PixelConnect = "192.168.0.33:37199", PixelPairing = "192.168.0.33:41235", PixelCode = "482913";

        public readonly string DataFolder = Path.Combine(Path.GetTempPath(), "pelex-test-" + Guid.NewGuid().ToString("N"));
        public readonly Engine Engine;
        public readonly Adb Adb;
        readonly string phones;

        public StandIns()
        {
            string folder = Path.Combine(DataFolder, "engine", "scrcpy-win64-v5.0.1");
            LayEngine(folder);
            phones = Path.Combine(folder, "phones.txt");
            Engine = new Engine(Path.Combine(DataFolder, "app"), DataFolder);
            Adb = new Adb(Engine.AdbPath);
        }

        /// <summary>The stand-in engine built beside the tests, with the sample phones file.</summary>
        public static void LayEngine(string folder)
        {
            Directory.CreateDirectory(folder);
            foreach (var file in new[] { "adb.exe", "scrcpy.exe", "phones.txt" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(folder, file));
            File.WriteAllText(Path.Combine(folder, "scrcpy-server"), "");
        }

        public string Phones { get { return File.ReadAllText(phones); } }

        /// <summary>
        /// Edits the line of the phone with this text in it, as a tester would, through a new file
        /// renamed over the old one, so a running stand-in never reads it half written.
        /// </summary>
        public void EditPhone(string phone, Func<string, string> edit)
        {
            var lines = File.ReadAllLines(phones).Select(l => !l.StartsWith("#") && l.Contains(phone) ? edit(l) : l).ToArray();
            File.WriteAllLines(phones + ".tmp", lines);
            File.Replace(phones + ".tmp", phones, null);
        }

        public MirrorSession Session(string serial, ConnectionMode mode, Action<MirrorRequest> change = null)
        {
            var request = new MirrorRequest
            {
                Serial = serial,
                DeviceName = "Celular",
                Mode = mode,
                Quality = QualityProfile.DefaultFor(mode),
                Extras = new ExtraOptions(),
                RecordFolder = Path.Combine(DataFolder, "Videos"),
            };
            if (change != null) change(request);
            return new MirrorSession(Engine.ScrcpyPath, Adb, request);
        }

        public static void WaitFor(Func<bool> done, int seconds = 20)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.Elapsed.TotalSeconds > seconds) throw new TimeoutException("A condição não chegou a tempo.");
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            Adb.Shutdown();
            try { Directory.Delete(DataFolder, true); } catch (IOException) { }
        }
    }
}
