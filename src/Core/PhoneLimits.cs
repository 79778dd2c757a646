/*
 * Turns one text dump from a phone into the limits of its hardware H.264 and H.265 encoders and of
 * its main screen, then estimates the frame rate mirroring can reach. Parse strips carriage
 * returns, takes the first usable encoder per format from FindEncoder and lets ReadScreen fill the
 * screen size and refresh rate; it yields an object only when a main display size was found.
 * EncoderFps divides an encoder's blocks-per-second budget by the blocks in the scaled frame.
 * Advice compares that estimate with the requested rate, capped by the screen, and walks down to
 * lighter qualities to name one that reaches it.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Pelex.Core {
    /// <summary>
    /// What this particular phone can encode and display, written down by Android itself.
    /// </summary>
    /// <remarks>
    /// The numbers come from <c>dumpsys media.player</c> and <c>dumpsys display</c>.
    /// What the parser does not find, it does not report.
    /// </remarks>
    public sealed class PhoneLimits {
        /// <summary>Everything this class parses, in one command so that a connected phone answers once.</summary>
        public const string Command =
            "dumpsys media.player; dumpsys display | grep DisplayInfo; echo peak_refresh_rate=$(settings get system peak_refresh_rate)";

        /// <summary>The limits of one hardware encoder.</summary>
        sealed class Encoder {
            /// <summary>
            /// Block sizes default to 16 when the dump states none; MaxSide is the larger dimension
            /// of the top of the size range; MaxFps is int.MaxValue without a frame-rate range, so
            /// it never caps.
            /// </summary>
            public int BlockWidth, BlockHeight, MaxSide, MaxFps;
            /// <summary>
            /// The largest throughput over all performance points, or else the top of the
            /// blocks-per-second range; an encoder left at zero is never returned.
            /// </summary>
            public double BlocksPerSecond;

            /// <summary>
            /// Partial blocks count as whole ones: 1080 x 2400 with 16 x 16 blocks gives 68 * 150 =
            /// 10200.
            /// </summary>
            public double Blocks(double width, double height) {
                return Math.Ceiling(width / BlockWidth) * Math.Ceiling(height / BlockHeight);
            }
        }

        /// <summary>
        /// Null when no hardware encoder of that format states a throughput.
        /// </summary>
        Encoder h264;

        Encoder h265;

        /// <summary>
        /// Taken from display 0's real size regardless of orientation; longSide stays 0 when no
        /// such line exists, which makes Parse return null.
        /// </summary>
        int longSide, shortSide;

        /// <summary>The refresh rate of the display that mirroring ends up on.</summary>
        public int ScreenHz { get; private set; }

        /// <summary>True when only the older format can be encoded.</summary>
        public bool LacksH265 {
            // False when neither format was found.
            get { return h264 != null && h265 == null; }
        }

        /// <summary>Returns null when the dump said nothing recognisable.</summary>
        public static PhoneLimits Parse(string dump) {
            // The patterns rely on bare newlines for ^, $ and \n, so CRLF output would otherwise
            // not match.
            dump = dump.Replace("\r", "");
            var limits = new PhoneLimits { h264 = FindEncoder(dump, "video/avc"), h265 = FindEncoder(dump, "video/hevc") };
            limits.ReadScreen(dump);
            // The returned object may still have both encoders null.
            return limits.longSide > 0 ? limits : null;
        }

        /// <summary>The first hardware encoder for one format that states how many blocks a second it manages.</summary>
        static Encoder FindEncoder(string dump, string type) {
            // A section runs from its header up to the next line starting with non-whitespace or
            // the end of text; Multiline anchors ^ at line starts and Singleline lets .*? cross
            // lines.
            foreach (Match section in Regex.Matches(dump, "^Media type '" + type + "':\\n(.*?)(?=^\\S|\\z)",
                RegexOptions.Multiline | RegexOptions.Singleline)) {
                // Each block starts at a two-space-indented Encoder entry and ends before the next
                // encoder or decoder entry, so decoder listings are never captured.
                foreach (Match block in Regex.Matches(section.Groups[1].Value, "^  Encoder \"(.*?)(?=^  (?:En|De)coder \"|\\z)",
                    RegexOptions.Multiline | RegexOptions.Singleline)) {
                    string listing = block.Groups[1].Value;
                    // Software encoders are skipped.
                    if (!listing.Contains("hw-accelerated: 1")) {
                        continue;
                    }
                    // Only the upper bound of the size range is kept: "64x64-4096x2176" gives
                    // MaxSide 4096.
                    Match size = Regex.Match(listing, "\\bsize-range = \"\\d+x\\d+-(\\d+)x(\\d+)\"");
                    Match blockSize = Regex.Match(listing, "\\bblock-size = \"(\\d+)x(\\d+)\"");
                    Match fps = Regex.Match(listing, "\\bframe-rate-range = \"\\d+-(\\d+)\"");
                    // Without a size range the encoder is skipped whatever else it lists.
                    if (!size.Success) {
                        continue;
                    }

                    var encoder = new Encoder {
                        BlockWidth = blockSize.Success ? Number(blockSize, 1) : 16,
                        BlockHeight = blockSize.Success ? Number(blockSize, 2) : 16,
                        MaxSide = Math.Max(Number(size, 1), Number(size, 2)),
                        MaxFps = fps.Success ? Number(fps, 1) : int.MaxValue,
                    };
                    // Each point's blocks at this encoder's block size times its top fps:
                    // 1920x1080 up to 60 with 16 x 16 blocks gives 120 * 68 * 60 = 489600; the
                    // largest point wins, 0 when there are none.
                    encoder.BlocksPerSecond = Regex.Matches(listing, "\\bperformance-point-(\\d+)x(\\d+)-range = \"\\d+-(\\d+)\"")
                        .Cast<Match>()
                        .Select(p => encoder.Blocks(Number(p, 1), Number(p, 2)) * Number(p, 3))
                        .DefaultIfEmpty(0).Max();
                    Match rate = Regex.Match(listing, "\\bblocks-per-second-range = \"\\d+-(\\d+)\"");
                    // The range is used only when no performance point was listed.
                    if (encoder.BlocksPerSecond == 0 && rate.Success) {
                        encoder.BlocksPerSecond = Number(rate, 1);
                    }
                    // Otherwise the search moves on to the next encoder and section.
                    if (encoder.BlocksPerSecond > 0) {
                        return encoder;
                    }
                }
            }
            return null;
        }

        void ReadScreen(string dump) {
            string[] lines = dump.Split('\n');
            // Only the first DisplayInfo line for display 0 that carries a real size is used;
            // other displays are ignored.
            string front = lines.FirstOrDefault(l => Regex.IsMatch(l, "DisplayInfo\\{.*\\bdisplayId 0\\b.*\\breal \\d+ x \\d+"));
            if (front == null) {
                return;
            }
            Match real = Regex.Match(front, "\\breal (\\d+) x (\\d+)");
            longSide = Math.Max(Number(real, 1), Number(real, 2));
            shortSide = Math.Min(Number(real, 1), Number(real, 2));

            // Conservative: when the two readings disagree, mirroring runs at the slower one.
            double mode = Regex.Matches(front, "\\bfps=(\\d+(?:\\.\\d+)?)").Cast<Match>()
                .Select(m => Decimal(m.Groups[1].Value)).DefaultIfEmpty(0).Max();
            // The setting echoed by Command, alone on its line; a non-numeric answer does not
            // match and leaves chosen at 0.
            Match pinned = Regex.Match(dump,
                "^peak_refresh_rate=(\\d+(?:\\.\\d+)?)$", RegexOptions.Multiline);
            double chosen = pinned.Success ? Decimal(pinned.Groups[1].Value) : 0;
            // With modes of 60 and 120 Hz, a pinned 60 gives 60, while 0, 20 or 144 give 120; with
            // no fps in the line, mode is 0 and ScreenHz becomes 0.
            ScreenHz = (int) Math.Round(chosen >= 30 && chosen < mode ? chosen : mode);
        }

        /// <summary>
        /// An empty group or a "0" both come back as 1.
        /// </summary>
        static int Number(Match match, int group) {
            int value;
            // Hex and exponents do not count, and a nonsense zero would divide by it later.
            return int.TryParse(match.Groups[group].Value, NumberStyles.None, CultureInfo.InvariantCulture, out value) && value > 0
                ? value : 1;
        }

        /// <summary>
        /// The callers' patterns capture only digits with an optional fraction, so the invariant
        /// culture parses them regardless of the machine's decimal separator.
        /// </summary>
        static double Decimal(string text) {
            return double.Parse(text, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The frame rate this phone's encoder produces for these settings, assuming it
        /// is asked for everything it can give. Zero when the dump said nothing about it.
        /// </summary>
        public int EncoderFps(ConnectionMode mode, VideoQuality quality, bool useH265) {
            // Falls back to H.264 when H.265 is asked for but absent; when H.265 is not asked for,
            // a missing H.264 gives 0 even if H.265 exists.
            Encoder encoder = useH265 && h265 != null ? h265 : h264;
            if (encoder == null) {
                return 0;
            }
            int wanted = MirrorArguments.Video(mode, quality, 60).MaxSize; // 0 when there is no resize at all
            // Clamped to the screen and the encoder, the short side keeps the screen's ratio:
            // wanted 1600 on 2400 x 1080 gives 1600 x 720, 100 * 45 = 4500 blocks, and 489600 /
            // 4500 rounds to 109 fps before the MaxFps cap.
            double side = Math.Min(Math.Min(wanted > 0 ? wanted : longSide, longSide), encoder.MaxSide);
            return (int) Math.Round(Math.Min(encoder.MaxFps, encoder.BlocksPerSecond / encoder.Blocks(side, side * shortSide / longSide)));
        }

        /// <summary>
        /// Told when the phone, not the wire or the library, keeps the frame rate low,
        /// and names the largest quality that would not.
        /// </summary>
        public string Advice(ConnectionMode mode, QualityProfile quality, bool useH265) {
            // The request is capped by the screen's refresh rate only when that rate is known.
            int asked = ScreenHz > 0 ? Math.Min(quality.Fps, ScreenHz) : quality.Fps;
            int measured = EncoderFps(mode, quality.Video, useH265);
            // A zero estimate means nothing was measured, so no encoder advice is given.
            if (measured > 0 && measured < asked) {
                string message = "Em " + QualityProfile.VideoNames[(int) quality.Video] + ", este celular garante cerca de " + measured + " fps.";
                // Tries each lower VideoQuality value in descending order and names the first
                // whose estimate reaches the capped request.
                for (int lighter = (int) quality.Video - 1; lighter >= 0; lighter--) {
                    if (EncoderFps(mode, (VideoQuality) lighter, useH265) >= asked) {
                        return message + " Para " + asked + ", use " + QualityProfile.VideoNames[lighter] + ".";
                    }
                }
                // No lower value reaches it, so only the measured rate is reported.
                return message;
            }
            // The limit is the display's refresh rate, and no quality changes it.
            return asked < quality.Fps ? "A tela deste celular está em " + ScreenHz + " Hz, então o máximo é " + ScreenHz + " fps." : null;
        }
    }
}
