/*
 * Part of the adb and scrcpy stand-ins (see adb/Adb.cs and scrcpy/Scrcpy.cs): the small text file
 * of phones, phones.txt beside the stand-in, that both answer from. Each phone is one line of
 * key=value fields; comments and the order of lines are kept when the adb stand-in writes back what
 * it changes (connections, tcpip mode, pairing, the server).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Pelex.Stubs
{
    internal sealed class Phone
    {
        readonly Dictionary<string, string> fields = new Dictionary<string, string>();
        readonly List<string> order = new List<string>();

        public Phone(string line)
        {
            foreach (var token in line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = token.IndexOf('=');
                if (equals > 0) this[token.Substring(0, equals)] = token.Substring(equals + 1);
            }
        }

        /// <summary>An absent field reads as "".</summary>
        public string this[string key]
        {
            get { string value; return fields.TryGetValue(key, out value) ? value : ""; }
            set
            {
                if (!fields.ContainsKey(key)) order.Add(key);
                fields[key] = value;
            }
        }

        public bool Is(string key) { return this[key] == "yes"; }

        public int Number(string key, int fallback)
        {
            int value;
            return int.TryParse(this[key], out value) ? value : fallback;
        }

        public string Model { get { return this["model"].Length > 0 ? this["model"] : "Android"; } }

        public bool OnCable { get { return Is("usb") && this["serial"].Length > 0; } }

        /// <summary>The addresses adb is connected to this phone by.</summary>
        public List<string> Connections
        {
            get { return this["connected"].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList(); }
            set { this["connected"] = string.Join(",", value); }
        }

        /// <summary>Wireless debugging is on when the phone has an mDNS name and a connect port.</summary>
        public bool WirelessDebugging { get { return this["mdns"].Length > 0 && this["connect"].Length > 0; } }

        /// <summary>A hardware encoder written as WxH@fps, for instance 1920x1080@60; null when absent.</summary>
        public int[] Encoder(string key)
        {
            var parts = this[key].Split('x', '@');
            int width, height, fps;
            if (parts.Length != 3 || !int.TryParse(parts[0], out width) || !int.TryParse(parts[1], out height)
                || !int.TryParse(parts[2], out fps)) return null;
            return new[] { width, height, fps };
        }

        /// <summary>The screen's real size as width and height, 1080 x 2400 when not given.</summary>
        public int[] Screen
        {
            get
            {
                var parts = this["screen"].Split('x');
                int width, height;
                return parts.Length == 2 && int.TryParse(parts[0], out width) && int.TryParse(parts[1], out height)
                    ? new[] { width, height } : new[] { 1080, 2400 };
            }
        }

        public override string ToString()
        {
            return string.Join(" ", order.Select(key => key + "=" + fields[key]));
        }
    }

    internal sealed class PhoneFile
    {
        public static readonly string Path = System.IO.Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "phones.txt");

        readonly List<string> lines;
        readonly Dictionary<int, Phone> phones = new Dictionary<int, Phone>();

        PhoneFile(List<string> lines)
        {
            this.lines = lines;
            for (int i = 0; i < lines.Count; i++)
            {
                string text = lines[i].Trim();
                if (text.Length > 0 && !text.StartsWith("#") && text.Contains("=")) phones[i] = new Phone(text);
            }
        }

        public static PhoneFile Read()
        {
            // A tester may be saving the file at this moment; a short wait covers that.
            for (int attempt = 0; ; attempt++)
            {
                try { return new PhoneFile(File.ReadAllLines(Path).ToList()); }
                catch (IOException) when (attempt < 10 && File.Exists(Path)) { Thread.Sleep(50); }
            }
        }

        /// <summary>The phones in file order; the "server" line is not a phone.</summary>
        public IEnumerable<Phone> Phones
        {
            get { return phones.OrderBy(p => p.Key).Select(p => p.Value).Where(p => p["server"].Length == 0); }
        }

        /// <summary>The phone a serial names: its cable serial while on the cable, or an address adb is connected to.</summary>
        public Phone BySerial(string serial)
        {
            return Phones.FirstOrDefault(p => (p.OnCable && p["serial"] == serial) || p.Connections.Contains(serial));
        }

        public Phone ByIp(string ip)
        {
            return Phones.FirstOrDefault(p => p["ip"].Length > 0 && p["ip"] == ip);
        }

        /// <summary>The adb server's line, added at the end when missing.</summary>
        public Phone Server
        {
            get
            {
                var line = phones.FirstOrDefault(p => p.Value["server"].Length > 0);
                if (line.Value != null) return line.Value;
                var server = new Phone("server=stopped");
                lines.Add("");
                phones[lines.Count - 1] = server;
                return server;
            }
        }

        /// <summary>Writes a whole new file and renames it over the old one, so a reader never sees half of it.</summary>
        public void Save()
        {
            foreach (var phone in phones) lines[phone.Key] = phone.Value.ToString();
            string temporary = Path + "." + System.Diagnostics.Process.GetCurrentProcess().Id + ".tmp";
            File.WriteAllLines(temporary, lines);
            File.Replace(temporary, Path, null);
        }
    }
}
