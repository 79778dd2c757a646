using System;
using System.Linq;
using Pelex.Core;
using Xunit;

namespace Pelex.Tests
{
    /// <summary>The device jobs, through Adb over the adb stand-in as MainForm calls it.</summary>
    public class DeviceTests : IDisposable
    {
        readonly StandIns standIns = new StandIns();

        public void Dispose() { standIns.Dispose(); }

        Adb Adb { get { return standIns.Adb; } }

        [Fact]
        public void UsbListShowsReadyAndUnauthorizedPhones()
        {
            Assert.True(standIns.Engine.IsInstalled);
            var devices = Adb.Devices();

            var galaxy = devices.Single(d => d.Serial == StandIns.Galaxy);
            Assert.True(galaxy.IsReady);
            Assert.False(galaxy.IsNetwork);
            Assert.Equal("Galaxy S23", galaxy.Model);
            var locked = devices.Single(d => d.Serial == StandIns.Unauthorized);
            Assert.Equal("unauthorized", locked.State);
            Assert.False(locked.IsReady);
            Assert.DoesNotContain(devices, d => d.IsNetwork);
        }

        [Fact]
        public void WifiListHasServicesThenTheConnectedPhone()
        {
            var services = Adb.NetworkServices();
            Assert.Contains(services, s => s.Type == "_adb-tls-connect._tcp" && s.Address == StandIns.PixelConnect);
            Assert.Contains(services, s => s.Type == "_adb-tls-pairing._tcp" && s.Address == StandIns.PixelPairing);

            // A phone discovered but never paired asks for the authorization first (job 8).
            Assert.Equal("Aceite o aviso de depuração na tela do celular e tente de novo.", Adb.Connect(StandIns.PixelConnect));
            Assert.Null(Adb.Pair(StandIns.PixelPairing, StandIns.PixelCode));
            Assert.Null(Adb.Connect(StandIns.PixelConnect));

            var pixel = Adb.Devices().Single(d => d.Serial == StandIns.PixelConnect);
            Assert.True(pixel.IsNetwork && pixel.IsReady);
            Assert.Equal("Pixel 7", pixel.Model);
        }

        [Fact]
        public void PairingRefusesAWrongCode()
        {
            Assert.StartsWith("O pareamento falhou.", Adb.Pair(StandIns.PixelPairing, "000000"));
        }

        [Fact]
        public void AdviceComesFromThePhonesOwnLimits()
        {
            var profile = QualityProfile.DefaultFor(ConnectionMode.Usb);
            profile.Fps = 120;
            // Among the fixtures, the Redmi's line gives no hevc encoder and a 60 Hz screen, so
            // the 120 fps asked for is capped at 60.
            var redmi = Adb.Limits(StandIns.Redmi);
            Assert.True(redmi.LacksH265);
            Assert.Equal("A tela deste celular está em 60 Hz, então o máximo é 60 fps.", redmi.Advice(ConnectionMode.Usb, profile, false));

            // An encoder too slow for the chosen quality names the lighter one that keeps the rate.
            standIns.EditPhone(StandIns.Galaxy, l => l.Replace("hz=120", "hz=60").Replace("avc=1920x1080@120", "avc=1920x1080@30"));
            // The edit leaves the Galaxy's hevc encoder, so LacksH265 stays false; only the H.264
            // rate drops to 30.
            var galaxy = Adb.Limits(StandIns.Galaxy);
            Assert.False(galaxy.LacksH265);
            Assert.Equal("Em Alta, este celular garante cerca de 36 fps. Para 60, use Leve.",
                galaxy.Advice(ConnectionMode.Usb, profile, false));
        }

        [Fact]
        public void CableSwitchesThePhoneToWifiThenDisconnectSendsItBack()
        {
            string address;
            Assert.Null(Adb.EnableWifiFromUsb(StandIns.Galaxy, out address));
            Assert.Equal("192.168.0.21:5555", address);
            Assert.Contains(Adb.Devices(), d => d.Serial == address && d.IsReady && d.IsNetwork);
            // The sdk field answers getprop over the network address just as it does over the
            // cable.
            Assert.Equal(34, Adb.SdkVersion(address));

            Adb.DisableNetwork(address);
            Assert.DoesNotContain(Adb.Devices(), d => d.Serial == address);
            Assert.StartsWith("O celular recusou a conexão", Adb.Connect(address));
        }

        [Fact]
        public void CableSwitchNeedsAWifiNetwork()
        {
            standIns.EditPhone(StandIns.Galaxy, l => l.Replace(" ip=192.168.0.21", ""));
            string address;
            Assert.Equal("O celular não está em nenhuma rede Wi-Fi. Conecte-o à mesma rede do PC e tente de novo.",
                Adb.EnableWifiFromUsb(StandIns.Galaxy, out address));
            Assert.Null(address);
        }

        [Fact]
        public void ConnectByIpTellsRefusedFromUnreachable()
        {
            HostAddress typed;
            string error;
            Assert.True(HostAddress.TryParse("192.168.0.21", out typed, out error));
            Assert.Equal("O celular recusou a conexão em 192.168.0.21:5555. A depuração por rede está ligada e a porta está certa?",
                Adb.Connect(typed.ToString()));
            Assert.Equal("Não foi possível conectar em 192.0.2.10:5555. Confira o IP, a porta e se os dois estão na mesma rede ou VPN.",
                Adb.Connect("192.0.2.10:5555"));
        }

        [Fact]
        public void ClosingKillsTheServerPelexStarted()
        {
            Adb.Devices();
            Assert.Contains("server=running", standIns.Phones);
            Adb.Shutdown();
            Assert.Contains("server=stopped", standIns.Phones);
        }
    }
}
