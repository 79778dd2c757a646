/*
 * Stand-in for adb, the Android debug bridge client, which these machines lack (there are no phones
 * either). Built to adb.exe and laid in the engine folder, where Pelex finds it. It answers only the
 * commands Pelex sends, every answer computed from phones.txt beside it, and writes back what adb
 * changes: connections, tcpip mode, pairing and whether its server runs. It opens no socket: an
 * address that no phone in the file has fails at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Pelex.Stubs
{
    /// <summary>
    /// Imitates the adb client for only the commands Pelex sends: each run reads phones.txt through
    /// PhoneFile, answers from the fields of the matching phone and saves any change before
    /// printing. Unlike adb, it starts no daemon and opens no network connection. Start-server and
    /// kill-server only rewrite the server line. Connect and pair succeed or fail purely by the
    /// fields of the phone whose ip matches the address.
    /// </summary>
    internal static class Adb
    {
        static int Main(string[] args)
        {
            var file = PhoneFile.Read();
            var list = args.ToList();
            if (list.Count >= 3 && list[0] == "-s") return OnPhone(file, list[1], list.Skip(2).ToList());
            switch (list.Count == 0 ? "" : list[0])
            {
                case "start-server":
                case "kill-server":
                    bool start = list[0] == "start-server";
                    if (start && file.Server["server"] != "running")
                        Console.WriteLine("* daemon not running; starting now at tcp:5037\n* daemon started successfully");
                    // Real adb start-server launches a daemon listening on tcp:5037; here only the
                    // server field changes and nothing keeps running after the process exits.
                    file.Server["server"] = start ? "running" : "stopped";
                    file.Save();
                    return 0;
                case "devices":
                    Console.Write(Devices(file));
                    return 0;
                case "mdns":
                    if (list.Count < 2 || list[1] != "services") break;
                    Console.Write(Services(file));
                    return 0;
                case "connect":
                    if (list.Count < 2) break;
                    return Connect(file, list[1]);
                case "disconnect":
                    if (list.Count < 2) break;
                    return Disconnect(file, list[1]);
                case "pair":
                    if (list.Count < 3) break;
                    return Pair(file, list[1], list[2]);
            }
            return Fail("adb: unknown command " + string.Join(" ", args));
        }

        static int Fail(string message)
        {
            Console.Error.WriteLine(message);
            return 1;
        }

        static string Devices(PhoneFile file)
        {
            var text = new StringBuilder("List of devices attached\n");
            int transport = 0;
            foreach (var phone in file.Phones)
            {
                if (phone.OnCable) text.Append(Row(phone, phone["serial"], phone["state"], "usb:1-" + (transport + 1) + " ", ++transport));
                foreach (var address in phone.Connections)
                    text.Append(Row(phone, address, phone.Is("drop") ? "offline" : "device", "", ++transport));
            }
            return text.Append('\n').ToString();
        }

        static string Row(Phone phone, string serial, string state, string usb, int transport)
        {
            string row = serial.PadRight(22) + " " + state;
            // Only a phone that accepts commands tells its product, model and device names.
            string product = phone.Model.ToLowerInvariant();
            string names = state == "device" ? "product:" + product + " model:" + phone.Model + " device:" + product + " " : "";
            return row + " " + usb + names + "transport_id:" + transport + "\n";
        }

        static string Services(PhoneFile file)
        {
            var text = new StringBuilder("List of discovered mdns services\n");
            foreach (var phone in file.Phones.Where(p => p.WirelessDebugging && !p.Is("drop") && p["ip"].Length > 0))
            {
                text.Append(phone["mdns"] + "\t_adb-tls-connect._tcp\t" + phone["ip"] + ":" + phone["connect"] + "\n");
                if (phone["pair"].Length > 0)
                    text.Append(phone["mdns"] + "\t_adb-tls-pairing._tcp\t" + phone["ip"] + ":" + phone["pair"] + "\n");
            }
            return text.ToString();
        }

        /// <summary>Splits "host:port"; Pelex always gives the port.</summary>
        static string[] Split(string address)
        {
            int colon = address.LastIndexOf(':');
            return new[] { address.Substring(0, colon), address.Substring(colon + 1) };
        }

        static int Connect(PhoneFile file, string address)
        {
            var parts = Split(address);
            var phone = file.ByIp(parts[0]);
            if (phone == null || phone.Is("drop")) return Fail("failed to connect to '" + address + "': No route to host");

            bool wireless = phone.WirelessDebugging && parts[1] == phone["connect"];
            if (!wireless && parts[1] != phone["tcpip"]) return Fail("failed to connect to '" + address + "': Connection refused");
            // Wireless debugging asks for a pairing first; tcpip mode was allowed over the cable.
            if (wireless && !phone.Is("paired")) return Fail("failed to authenticate to " + address);

            var connections = phone.Connections;
            connections.Add(address);
            phone.Connections = connections;
            file.Save();
            Console.WriteLine("connected to " + address);
            return 0;
        }

        static int Disconnect(PhoneFile file, string address)
        {
            var phone = file.Phones.FirstOrDefault(p => p.Connections.Contains(address));
            if (phone == null) return Fail("error: no such device '" + address + "'");
            phone.Connections = phone.Connections.Where(c => c != address).ToList();
            file.Save();
            Console.WriteLine("disconnected " + address);
            return 0;
        }

        static int Pair(PhoneFile file, string address, string code)
        {
            var parts = Split(address);
            var phone = file.ByIp(parts[0]);
            if (phone == null || phone.Is("drop") || !phone.WirelessDebugging || phone["pair"] != parts[1])
                return Fail("Failed: Unable to start pairing client.");
            if (phone["code"] != code) return Fail("Failed: Wrong password or connection was interrupted.");
            phone["paired"] = "yes";
            file.Save();
            Console.WriteLine("Successfully paired to " + address + " [guid=" + phone["mdns"] + "]");
            return 0;
        }

        static int OnPhone(PhoneFile file, string serial, List<string> command)
        {
            var phone = file.BySerial(serial);
            if (phone == null) return Fail("adb: device '" + serial + "' not found");
            string state = phone.OnCable && phone["serial"] == serial ? phone["state"] : phone.Is("drop") ? "offline" : "device";
            if (state != "device") return Fail("adb: device " + state);

            switch (command[0])
            {
                case "shell":
                    return Shell(phone, string.Join(" ", command.Skip(1)));
                case "tcpip":
                    if (command.Count < 2) break;
                    phone["tcpip"] = command[1];
                    file.Save();
                    Console.WriteLine("restarting in TCP mode port: " + command[1]);
                    return 0;
                case "usb":
                    // The connections through the tcpip port end with it.
                    phone.Connections = phone.Connections.Where(c => Split(c)[1] != phone["tcpip"]).ToList();
                    phone["tcpip"] = "";
                    file.Save();
                    Console.WriteLine("restarting in USB mode");
                    return 0;
            }
            return Fail("adb: unknown command " + string.Join(" ", command));
        }

        /// <summary>Runs the few phone commands Pelex sends, separated by ";", with "| grep" and "$(...)".</summary>
        static int Shell(Phone phone, string line)
        {
            foreach (var command in line.Split(';').Select(c => c.Trim()).Where(c => c.Length > 0))
            {
                string output = Run(phone, command);
                if (output == null)
                {
                    Console.Error.WriteLine("/system/bin/sh: " + command + ": inaccessible or not found");
                    return 127;
                }
                Console.Write(output);
            }
            return 0;
        }

        static string Run(Phone phone, string command)
        {
            // Only "| grep" followed by text is understood, and a line is kept when it contains
            // that text literally, whereas grep reads its pattern as a regular expression.
            int pipe = command.IndexOf("| grep ");
            if (pipe >= 0)
            {
                string all = Run(phone, command.Substring(0, pipe).Trim());
                string wanted = command.Substring(pipe + 7).Trim();
                return all == null ? null : string.Concat(all.Split('\n').Where(l => l.Contains(wanted)).Select(l => l + "\n"));
            }
            if (command.StartsWith("echo "))
                return Regex.Replace(command.Substring(5), @"\$\(([^)]*)\)", m => (Run(phone, m.Groups[1].Value) ?? "").Trim()) + "\n";

            switch (command)
            {
                case "getprop ro.build.version.sdk":
                    return phone["sdk"] + "\n";
                case "settings get system peak_refresh_rate":
                    return (phone["peak"].Length > 0 ? phone["peak"] + ".0" : "null") + "\n";
                case "ip route":
                    string ip = phone["ip"];
                    if (ip.Length == 0 || phone.Is("drop")) return "";
                    return ip.Substring(0, ip.LastIndexOf('.')) + ".0/24 dev wlan0 proto kernel scope link src " + ip + "\n";
                case "dumpsys media.player":
                    return Codecs(phone);
                case "dumpsys display":
                    return Display(phone);
            }
            // A command not listed gives null, which Shell reports with exit code 127, whereas a
            // phone's shell would run it.
            return null;
        }

        /// <summary>The phone's hardware video encoders, in the listing of the media service.</summary>
        static string Codecs(Phone phone)
        {
            var text = new StringBuilder("Media Codec list:\n");
            foreach (var type in new[] { "avc", "hevc" })
            {
                var encoder = phone.Encoder(type);
                if (encoder == null) continue;
                string size = encoder[0] + "x" + encoder[1];
                text.Append("Media type 'video/" + type + "':\n")
                    .Append("  Decoder \"c2.stub." + type + ".decoder\" supports\n    hw-accelerated: 1\n")
                    .Append("  Encoder \"c2.stub." + type + ".encoder\" supports\n")
                    .Append("    details: AMessage(what = 0x00000000) = {\n")
                    .Append("      string block-size = \"16x16\"\n")
                    .Append("      string size-range = \"64x64-" + size + "\"\n")
                    .Append("      string performance-point-" + size + "-range = \"" + encoder[2] + "-" + encoder[2] + "\"\n")
                    .Append("    }\n    hw-accelerated: 1\n");
            }
            return text.ToString();
        }

        /// <summary>Display 0 with its real size and its modes: 60 Hz and the screen's top rate.</summary>
        static string Display(Phone phone)
        {
            var screen = phone.Screen;
            var rates = new[] { 60, phone.Number("hz", 60) }.Distinct().OrderBy(r => r);
            string modes = string.Join(", ", rates.Select((r, i) =>
                "{id=" + (i + 1) + ", width=" + screen[0] + ", height=" + screen[1] + ", fps=" + r + ".0}"));
            return "  Display 0:\n" +
                "    mBaseDisplayInfo=DisplayInfo{\"Built-in Screen\", displayId 0, type INTERNAL, real " +
                screen[0] + " x " + screen[1] + ", modes [" + modes + "]}\n";
        }
    }
}
