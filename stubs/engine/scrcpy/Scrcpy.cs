/*
 * Stand-in for scrcpy, the screen mirroring engine, which these machines lack along with the phones
 * it mirrors. Built to scrcpy.exe and laid in the engine folder beside the adb stand-in. It reads
 * the arguments Pelex gives it and the phone from phones.txt, and prints the log lines real
 * mirroring would: the device, refusals of codecs the phone lacks, audio limits of older Android
 * versions and the frame rate once a second. It shows no window; --record writes its file, and it
 * runs until it is killed or its phone leaves (exit code 2).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Pelex.Stubs
{
    internal static class Scrcpy
    {
        static int Main(string[] args)
        {
            // "--name=value" and "--flag" arguments; a flag reads as "".
            var options = new Dictionary<string, string>();
            foreach (var arg in args.Where(a => a.StartsWith("--")))
            {
                int equals = arg.IndexOf('=');
                options[equals < 0 ? arg.Substring(2) : arg.Substring(2, equals - 2)] = equals < 0 ? "" : arg.Substring(equals + 1);
            }
            Func<string, string> option = name => options.ContainsKey(name) ? options[name] : null;

            string serial = option("serial");
            var file = PhoneFile.Read();
            var phone = file.BySerial(serial);
            if (phone == null) return Fail("Could not find ADB device " + serial + ":");
            bool network = phone.Connections.Contains(serial);
            string state = network ? (phone.Is("drop") ? "offline" : "device") : phone["state"];
            if (state == "unauthorized") return Fail("Device is unauthorized:\nERROR:     -->   (usb)  " + serial + "    unauthorized");
            if (state != "device") return Fail("Device could not be connected (state=" + state + ")");

            int sdk = phone.Number("sdk", 0);
            Say("INFO: Device: [" + phone["maker"] + "] " + phone.Model.Replace('_', ' ') + " (Android " + Android(sdk) + ")");

            bool video = option("no-video") == null;
            if (video && option("video-codec") == "h265" && phone.Encoder("hevc") == null)
                return Fail("Could not create default video encoder for h265");

            string codec = option("audio-codec");
            var accepted = phone["audio"].Length > 0 ? phone["audio"].Split(',') : new[] { "opus", "aac", "flac", "raw" };
            if (sdk < 30) Say("WARN: Audio disabled: it is not supported before Android 11");
            else if (option("audio-dup") != null && sdk < 33) Say("WARN: Audio disabled: --audio-dup is not supported before Android 13");
            else if (!accepted.Contains(codec)) Say("ERROR: Could not create default audio encoder for " + codec);

            StreamWriter recording = null;
            string record = option("record");
            if (record != null)
            {
                try { recording = new StreamWriter(record); }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return Fail("Could not open file for writing: " + record); }
                Say("INFO: Recording started to " + Path.GetExtension(record).TrimStart('.') + " file: " + record);
            }

            // Pelex gives --max-fps with every video stream.
            int fps = video ? Math.Min(int.Parse(option("max-fps")), phone.Number("hz", 60)) : 0;
            for (int second = 1; ; second++)
            {
                Thread.Sleep(1000);
                if (video && option("print-fps") != null) Say("INFO: " + fps + " fps");
                if (recording != null) { recording.WriteLine("second " + second + ": " + (video ? fps + " frames and sound" : "sound")); recording.Flush(); }

                // The phone leaves when it is unplugged, disconnected, or its network drops.
                phone = PhoneFile.Read().BySerial(serial);
                if (phone == null || (network && phone.Is("drop")))
                {
                    if (recording != null) recording.Dispose();
                    Say("WARN: Device disconnected");
                    return 2;
                }
            }
        }

        static void Say(string line)
        {
            Console.WriteLine(line);
            Console.Out.Flush();
        }

        static int Fail(string message)
        {
            Console.Error.WriteLine("ERROR: " + message);
            return 1;
        }

        static string Android(int sdk)
        {
            if (sdk >= 33) return (sdk - 20).ToString();
            if (sdk >= 31) return "12";
            return sdk >= 28 ? (sdk - 19).ToString() : "8 or older";
        }
    }
}
