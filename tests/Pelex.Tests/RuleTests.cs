using System;
using System.Linq;
using Pelex.Core;
using Xunit;

namespace Pelex.Tests
{
    /// <summary>The rules the jobs rest on: typed addresses and the scrcpy command line.</summary>
    public class RuleTests
    {
        [Theory]
        [InlineData("", "Digite o IP do celular.")]
        [InlineData("[fe80::1", "Falta fechar o colchete do endereço IPv6.")]
        [InlineData("[fe80::1]6000", "Use o formato [IPv6]:porta.")]
        [InlineData("192.168.0.15:0", "A porta deve ser um número de 1 a 65535.")]
        [InlineData("8.8.9", "Endereço inválido. Exemplo: 192.168.0.15:5555")]
        [InlineData("celular_da_sala", "Endereço inválido. Exemplo: 192.168.0.15:5555")]
        public void TypedAddressErrors(string text, string message)
        {
            HostAddress address;
            string error;
            // On failure the address is null and the error carries the text shown to the user.
            Assert.False(HostAddress.TryParse(text, out address, out error));
            Assert.Null(address);
            Assert.Equal(message, error);
        }

        [Theory]
        [InlineData(" [fe80::1]:6000 ", "[fe80::1]:6000", false)]
        [InlineData("fd12::1", "[fd12::1]:5555", false)]
        [InlineData("2001:db8::5", "[2001:db8::5]:5555", true)]
        [InlineData("100.101.102.103:5555", "100.101.102.103:5555", false)]
        [InlineData("172.32.0.1", "172.32.0.1:5555", true)]
        [InlineData("169.254.1.1", "169.254.1.1:5555", false)]
        [InlineData("celular.local:7000", "celular.local:7000", false)]
        public void TypedAddressesAndPublicOnes(string text, string parsed, bool isPublic)
        {
            HostAddress address;
            string error;
            Assert.True(HostAddress.TryParse(text, out address, out error));
            Assert.Equal(parsed, address.ToString());
            Assert.Equal(isPublic, address.IsPublicInternet);
        }

        /// <summary>
        /// Serial, name and record folder are fixed; only the mode, its default quality and the
        /// extras vary.
        /// </summary>
        static MirrorRequest Request(ConnectionMode mode, ExtraOptions extras)
        {
            return new MirrorRequest
            {
                Serial = "X", DeviceName = "Meu celular", Mode = mode, Quality = QualityProfile.DefaultFor(mode),
                Extras = extras, RecordFolder = "/videos",
            };
        }

        [Fact]
        public void ExtrasBecomeScrcpyArguments()
        {
            // A fixed moment makes the recording name predictable: "Pelex" plus date and time in
            // the record folder, .mkv with video and .mka for sound only.
            var now = new DateTime(2026, 7, 24, 9, 5, 3);
            var all = MirrorArguments.Build(Request(ConnectionMode.Usb, new ExtraOptions
            {
                KeepPhoneAudio = true, TurnScreenOff = true, AlwaysOnTop = true, Fullscreen = true, Record = true,
            }), "raw", now);
            // The first five arguments are not checked. With raw no audio bit rate follows the
            // codec, and the USB buffer is 60 against 100 over Wi-Fi.
            Assert.Equal(new[] { "--audio-codec=raw", "--audio-buffer=60", "--audio-source=playback", "--audio-dup" },
                all.Skip(5).Take(4));
            Assert.Contains("--fullscreen", all);
            Assert.Equal(new[] { "--stay-awake", "--turn-screen-off", "--always-on-top", "--record=/videos/Pelex 2026-07-24 09-05-03.mkv" },
                all.Skip(all.Count - 4));

            // Sound only: no video, no control, no fullscreen, and the recording is audio.
            var sound = MirrorArguments.Build(Request(ConnectionMode.Wifi, new ExtraOptions
            {
                AudioOnly = true, TurnScreenOff = true, Fullscreen = true, Record = true,
            }), "opus", now);
            Assert.Equal(new[] { "--audio-codec=opus", "--audio-bit-rate=320K", "--audio-buffer=100", "--no-video", "--no-control",
                "--record=/videos/Pelex 2026-07-24 09-05-03.mka" }, sound.Skip(5));
        }
    }
}
