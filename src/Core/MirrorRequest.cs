/*
 * Holds the user's quality and option choices and turns them into scrcpy command-line arguments.
 * QualityProfile and ExtraOptions are plain settings that MirrorRequest groups together.
 * MirrorArguments.Build reads the request with a chosen audio codec and a timestamp and emits one
 * argument per list entry, using the table methods for bit rates, buffers and video limits.
 * AudioCodecs supplies the ordered fallback list the session walks, and CanTune tells whether a
 * plainer retry without video tuning can help.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Pelex.Core
{
    /// <summary>
    /// As escolhas de qualidade para um tipo de conexão. É <c>class</c>: o formulário a copia
    /// com <see cref="Clone"/> antes de editar.
    /// </summary>
    public sealed class QualityProfile
    {
        public AudioQuality Audio { get; set; }
        public LatencyMode Latency { get; set; }
        public VideoQuality Video { get; set; }

        /// <summary>Nomes dos níveis de vídeo, para exibir.</summary>
        public static readonly string[] VideoNames = { "Leve", "Equilibrada", "Alta", "Máxima" };

        /// <summary>Taxas de quadros que o formulário oferece.</summary>
        public static readonly int[] FpsOptions = { 30, 60, 90, 120 };

        public int Fps { get; set; }

        public QualityProfile Clone()
        {
            // MemberwiseClone makes a shallow copy of the four property values, so setting a
            // property on the copy leaves the original untouched.
            return (QualityProfile)MemberwiseClone();
        }

        public static QualityProfile DefaultFor(ConnectionMode mode)
        {
            // Any mode other than Usb and Wifi, such as Ip, falls to the last profile with 30 fps.
            switch (mode)
            {
                case ConnectionMode.Usb:
                    return new QualityProfile { Audio = AudioQuality.Lossless, Latency = LatencyMode.Balanced, Video = VideoQuality.High, Fps = 60 };
                case ConnectionMode.Wifi:
                    return new QualityProfile { Audio = AudioQuality.VeryHigh, Latency = LatencyMode.Balanced, Video = VideoQuality.Balanced, Fps = 60 };
                default:
                    return new QualityProfile { Audio = AudioQuality.High, Latency = LatencyMode.Balanced, Video = VideoQuality.Balanced, Fps = 30 };
            }
        }
    }

    /// <summary>
    /// Opções adicionais do espelhamento escolhidas pelo usuário.
    /// </summary>
    public sealed class ExtraOptions
    {
        public bool KeepPhoneAudio { get; set; }    // --audio-dup
        public bool TurnScreenOff { get; set; }     // --turn-screen-off
        public bool ViewOnly { get; set; }          // --no-control
        public bool AudioOnly { get; set; }         // --no-video
        /// <summary>
        /// AlwaysOnTop, Fullscreen and Record also map to flags in Build. Fullscreen is dropped
        /// when AudioOnly is set.
        /// </summary>
        public bool AlwaysOnTop { get; set; }
        public bool Fullscreen { get; set; }
        public bool Record { get; set; }
    }

    /// <summary>
    /// Tudo o que o usuário escolheu para uma sessão. A tradução para os argumentos do
    /// scrcpy fica em <see cref="MirrorArguments"/>.
    /// </summary>
    public sealed class MirrorRequest
    {
        /// <summary>
        /// Build dereferences Quality and Extras, and RecordFolder when Record is on, so these must
        /// be set before building.
        /// </summary>
        public string Serial;
        public string DeviceName;
        public ConnectionMode Mode;
        public QualityProfile Quality;
        public ExtraOptions Extras;

        /// <summary>Pasta onde a gravação desta sessão é salva.</summary>
        public string RecordFolder;

        /// <summary>Pedir vídeo em H.265 ao celular.</summary>
        public bool H265;
    }

    /// <summary>
    /// Monta a linha de comando do scrcpy a partir do pedido do usuário.
    /// Separado do processo de propósito: assim dá para testar sem Windows.
    /// </summary>
    public static class MirrorArguments
    {
        /// <summary>
        /// Os argumentos do scrcpy para o pedido.
        /// <paramref name="tuned"/> fica falso na repetição de respaldo: lá nenhum ajuste de
        /// vídeo é pedido, para a primeira falha não se repetir.
        /// </summary>
        public static List<string> Build(MirrorRequest request, string audioCodec, DateTime now, bool tuned = true)
        {
            ExtraOptions x = request.Extras;
            // Control is off in view-only and audio-only modes. TurnScreenOff is then ignored,
            // because it is only emitted together with --stay-awake.
            bool control = !x.ViewOnly && !x.AudioOnly;

            var args = new List<string>();
            // Each entry is one whole argument, so spaces in the device name stay inside a single
            // entry.
            args.Add("--serial=" + request.Serial);
            args.Add("--window-title=" + request.DeviceName + " - Pelex");
            args.Add("--pause-on-exit=false");
            args.Add("--no-terminal-title");
            args.Add("--disable-screensaver");

            // A taxa do áudio só vale para opus e AAC; com FLAC e PCM ela não é informada.
            args.Add("--audio-codec=" + audioCodec);
            // With opus and the High level this adds --audio-bit-rate=192K.
            if (audioCodec == "opus" || audioCodec == "aac")
            {
                args.Add("--audio-bit-rate=" + AudioBitRateKbps(request.Quality.Audio) + "K");
            }

            // A latência escolhida vira o tamanho do buffer do áudio.
            int audioBuffer = AudioBufferMs(request.Mode, request.Quality.Latency);
            // The audio buffer is always sent, even for audio-only sessions.
            args.Add("--audio-buffer=" + audioBuffer);

            // Som também no celular: captura da reprodução, duplicada.
            if (x.KeepPhoneAudio)
            {
                args.Add("--audio-source=playback");
                args.Add("--audio-dup");
            }

            if (x.AudioOnly)
            {
                args.Add("--no-video");
            }
            else
            {
                // Example: USB, High, 120 fps gives size 1920 and 32000 kbps, so --max-size=1920
                // and --video-bit-rate=32000K.
                VideoLimits limits = Video(request.Mode, request.Quality.Video, request.Quality.Fps);
                // Size 0 comes from the top level outside Ip mode, and the flag is then left out.
                if (limits.MaxSize > 0)
                {
                    args.Add("--max-size=" + limits.MaxSize);
                }
                args.Add("--max-fps=" + request.Quality.Fps);
                args.Add("--print-fps");          // gera as linhas "NN fps" que a sessão lê
                args.Add("--video-bit-rate=" + limits.BitRateKbps + "K");

                // tuned is false on the fallback attempt. That drops both H.265 and the codec
                // options while keeping the rest of the command line identical.
                if (tuned && request.H265)
                {
                    args.Add("--video-codec=h265");
                }
                if (tuned && AnnouncesRate(request))
                {
                    // At 120 fps this gives
                    // --video-codec-options=frame-rate=120,operating-rate=120.
                    args.Add("--video-codec-options=frame-rate=" + request.Quality.Fps + ",operating-rate=" + request.Quality.Fps);
                }
                int videoBuffer = VideoBufferMs(request.Mode, request.Quality.Latency);
                // A zero video buffer is never sent.
                if (videoBuffer > 0)
                {
                    args.Add("--video-buffer=" + videoBuffer);
                }
                if (x.Fullscreen)
                {
                    args.Add("--fullscreen");
                }
            }

            if (!control)
            {
                args.Add("--no-control");
            }
            else
            {
                // com controle, mantém o celular acordado
                args.Add("--stay-awake");
                if (x.TurnScreenOff)
                {
                    args.Add("--turn-screen-off");
                }
            }

            if (x.AlwaysOnTop)
            {
                args.Add("--always-on-top");
            }

            if (x.Record)
            {
                // Hyphens replace colons in the time because Windows file names cannot hold
                // colons. InvariantCulture keeps digits and separators fixed whatever the PC's
                // locale. Audio-only recordings get .mka, the others .mkv.
                string file = "Pelex " + now.ToString("yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture)
                              + (x.AudioOnly ? ".mka" : ".mkv");
                args.Add("--record=" + Path.Combine(request.RecordFolder, file));
            }

            return args;
        }

        /// <summary>
        /// Os codecs de som na ordem em que vale a pena tentar. Com a qualidade sem perdas o
        /// FLAC vem primeiro; pela conexão por IP o PCM fica de fora.
        /// </summary>
        public static string[] AudioCodecs(ConnectionMode mode, AudioQuality quality)
        {
            // Lossless: Ip gets flac, opus, aac, and other modes get flac, raw (PCM), opus.
            // Otherwise Ip gets opus, aac, and the others add raw last. The session only moves
            // forward through this list and never wraps.
            if (quality == AudioQuality.Lossless)
            {
                return mode == ConnectionMode.Ip
                    ? new[] { "flac", "opus", "aac" }
                    : new[] { "flac", "raw", "opus" };
            }
            return mode == ConnectionMode.Ip
                ? new[] { "opus", "aac" }
                : new[] { "opus", "aac", "raw" };
        }

        // Taxa do som em kbps, usada com opus e AAC.
        public static int AudioBitRateKbps(AudioQuality quality)
        {
            // Any level other than High and Economy, Lossless included, gets 320 kbps. Build only
            // sends a rate for opus and aac.
            switch (quality)
            {
                case AudioQuality.High: return 192;
                case AudioQuality.Economy: return 96;
                default: return 320;
            }
        }

        // Buffer do áudio, em ms, por modo de conexão (linhas) e latência (colunas).
        public static int AudioBufferMs(ConnectionMode mode, LatencyMode latency)
        {
            int[,] table =
            {
                { 40, 60, 200 },     // USB
                { 60, 100, 250 },
                { 120, 200, 400 },
            };
            // The casts index rows by ConnectionMode and columns by LatencyMode, so both enums
            // must hold values 0 to 2 in table order; any other value throws
            // IndexOutOfRangeException. Example: mode 0 (USB) with latency value 2 gives 200 ms.
            return table[(int)mode, (int)latency];
        }

        private static int VideoBufferMs(ConnectionMode mode, LatencyMode latency)
        {
            if (latency == LatencyMode.Smooth) return AudioBufferMs(mode, latency);  // Suave alinha os buffers de vídeo e som
            // Balanced adds a 50 ms video buffer except on USB. Every other case returns 0, which
            // Build leaves out.
            return latency == LatencyMode.Balanced && mode != ConnectionMode.Usb ? 50 : 0;
        }

        // Resolução máxima e taxa de vídeo por modo e nível. Fora da conexão por IP, acima
        // de 60 fps a taxa cresce com o fps.
        public static VideoLimits Video(ConnectionMode mode, VideoQuality quality, int fps)
        {
            bool byIp = mode == ConnectionMode.Ip;
            // Ip uses fixed rates whatever the fps. Elsewhere the factor is 1 up to 60 fps. Above
            // that, USB scales linearly (90 fps gives 1.5, 120 gives 2.0), while other modes use
            // 1.25 up to 90 fps and 1.5 beyond.
            double rate = byIp || fps <= 60 ? 1.0
                        : mode == ConnectionMode.Usb ? fps / 60.0
                        : fps <= 90 ? 1.25 : 1.5;
            switch (quality)
            {
                case VideoQuality.Light: return byIp ? Limits(960, 1500) : Limits(1024, 3000 * rate);
                // Example: Wifi, Balanced, 90 fps gives 8000 × 1.25 = 10000 kbps with size 1600.
                case VideoQuality.Balanced: return byIp ? Limits(1280, 3000) : Limits(1600, 8000 * rate);
                case VideoQuality.High: return byIp ? Limits(1600, 6000) : Limits(1920, 16000 * rate);
                // The default branch covers the top level and any other value. Outside Ip it
                // returns size 0, so no --max-size is sent, and 24000 kbps times the factor.
                default: return byIp ? Limits(1920, 10000) : Limits(0, 24000 * rate);
            }
        }

        /// <summary>Anunciar o fps ao codificador só na USB e acima de 60 fps.</summary>
        private static bool AnnouncesRate(MirrorRequest request)
        {
            return request.Mode == ConnectionMode.Usb && request.Quality.Fps > 60;
        }

        /// <summary><c>true</c> quando o pedido usa algum ajuste de vídeo que o celular pode recusar.</summary>
        public static bool CanTune(MirrorRequest request)
        {
            // Audio-only sessions emit no video flags, so they never count as tunable, even with
            // H.265 set.
            return !request.Extras.AudioOnly && (AnnouncesRate(request) || request.H265);
        }

        // int cast de double: trunca para zero.
        private static VideoLimits Limits(int size, double kbps)
        {
            // Truncation shows only with fractional products: a USB fps of 100 gives 8000 × 100/60
            // = 13333.3, sent as 13333.
            return new VideoLimits { MaxSize = size, BitRateKbps = (int)kbps };
        }

        // Estimativa da banda em Mbit/s (som + vídeo). audioOnly não tem vídeo.
        public static double EstimatedMbps(ConnectionMode mode, QualityProfile quality, bool audioOnly)
        {
            // Lossless sound is counted as a flat 1000 kbps. Example: the USB default (Lossless,
            // High, 60 fps) gives (1000 + 16000) / 1000 = 17 Mbit/s.
            double audio = quality.Audio == AudioQuality.Lossless ? 1000 : AudioBitRateKbps(quality.Audio);
            double video = audioOnly ? 0 : Video(mode, quality.Video, quality.Fps).BitRateKbps;
            return (audio + video) / 1000.0;
        }
    }
}
