using System;
using System.IO;
using System.Linq;
using Pelex.Core;
using Xunit;

namespace Pelex.Tests
{
    /// <summary>MirrorSession over the scrcpy stand-in, with a real Adb over the adb stand-in.</summary>
    public class SessionTests : IDisposable
    {
        readonly StandIns standIns = new StandIns();

        public void Dispose() { standIns.Dispose(); }

        [Fact]
        public void UsbPhoneMirrorsRecordsAndStops()
        {
            var session = standIns.Session(StandIns.Galaxy, ConnectionMode.Usb, r => r.Extras.Record = true);
            session.Start();
            StandIns.WaitFor(() => session.State == SessionState.Running && session.Fps != null);

            Assert.Equal("Espelhando em H.264", session.Message);
            Assert.Equal("FLAC, sem perdas", session.AudioDescription);
            Assert.Equal(60, session.Fps);
            Assert.Single(Directory.GetFiles(Path.Combine(standIns.DataFolder, "Videos"), "Pelex *.mkv"));

            session.Stop();
            StandIns.WaitFor(() => session.State == SessionState.Stopped);
            Assert.Equal("Encerrado", session.Message);
        }

        [Fact]
        public void RefusedAudioCodecMovesToTheNext()
        {
            standIns.EditPhone(StandIns.Galaxy, l => l + " audio=raw,opus");
            var session = standIns.Session(StandIns.Galaxy, ConnectionMode.Usb);
            session.Start();
            // The refusal comes after the device line, so the first launch may already be running.
            StandIns.WaitFor(() => session.State == SessionState.Running && session.AudioDescription != "FLAC, sem perdas");

            Assert.Equal("PCM, sem perdas", session.AudioDescription);
            session.Stop();
        }

        [Fact]
        public void StopDuringTheCodecRetryEndsTheSession()
        {
            standIns.EditPhone(StandIns.Galaxy, l => l + " audio=raw,opus");
            var session = standIns.Session(StandIns.Galaxy, ConnectionMode.Usb);
            // "Encerrar" pressed while the row says the sound is being adjusted, before the next launch.
            session.Changed += s => { if (s.Message == "Ajustando o som para este celular...") s.Stop(); };
            session.Start();
            StandIns.WaitFor(() => session.State == SessionState.Stopped);

            Assert.False(session.IsActive);
        }

        [Fact]
        public void RefusedVideoTuningRetriesWithoutIt()
        {
            // H.265 asked of a phone whose encoder only does H.264.
            standIns.EditPhone(StandIns.Galaxy, l => l.Replace(" hevc=1920x1080@120", ""));
            var session = standIns.Session(StandIns.Galaxy, ConnectionMode.Usb, r => r.H265 = true);
            session.Start();
            StandIns.WaitFor(() => session.State == SessionState.Running && session.Message != "Espelhando em H.265");

            Assert.Equal("Espelhando em H.264", session.Message);
            session.Stop();
        }

        [Fact]
        public void UnauthorizedPhoneFailsWithAPortugueseHint()
        {
            var session = standIns.Session(StandIns.Unauthorized, ConnectionMode.Usb);
            session.Start();
            StandIns.WaitFor(() => session.State == SessionState.Failed);

            Assert.Equal("Desbloqueie o celular e aceite o aviso \"Permitir depuração USB\".", session.Message);
        }

        [Fact]
        public void OldAndroidMirrorsWithoutSound()
        {
            var session = standIns.Session(StandIns.Redmi, ConnectionMode.Usb);
            session.Start();
            StandIns.WaitFor(() => session.State == SessionState.Running && session.HasAudioProblem);

            Assert.Equal("Sem som", session.AudioDescription);
            Assert.StartsWith("Sem som: este celular tem Android 10", session.Message);
            session.Stop();
        }

        MirrorSession NetworkSession()
        {
            standIns.EditPhone("Pixel_7", l => l.Replace("paired=no", "paired=yes connected=" + StandIns.PixelConnect));
            var session = standIns.Session(StandIns.PixelConnect, ConnectionMode.Wifi, r => r.H265 = true);
            session.ReconnectDelayMs = 100;
            session.Start();
            StandIns.WaitFor(() => session.State == SessionState.Running);
            Assert.Equal("Espelhando em H.265", session.Message);
            return session;
        }

        [Fact]
        public void NetworkDropReconnectsWhenThePhoneComesBack()
        {
            var session = NetworkSession();
            standIns.EditPhone("Pixel_7", l => l + " drop=yes");
            StandIns.WaitFor(() => session.State == SessionState.Reconnecting);
            Assert.StartsWith("A rede caiu. Reconectando (", session.Message);

            standIns.EditPhone("Pixel_7", l => l.Replace(" drop=yes", ""));
            StandIns.WaitFor(() => session.State == SessionState.Running, 40);
            Assert.Equal("Espelhando em H.265", session.Message);
            session.Stop();
        }

        [Fact]
        public void NetworkDropGivesUpAfterFiveTries()
        {
            var session = NetworkSession();
            var messages = new System.Collections.Concurrent.ConcurrentQueue<string>();
            // The messages are collected from Changed, because the fifth try's text is replaced
            // once the session fails.
            session.Changed += s => messages.Enqueue(s.Message);
            standIns.EditPhone("Pixel_7", l => l + " drop=yes");
            StandIns.WaitFor(() => session.State == SessionState.Failed, 60);

            Assert.Contains("A rede caiu. Reconectando (5 de 5)...", messages);
            Assert.Equal("A conexão caiu e o celular não voltou. Confira a rede e espelhe de novo.", session.Message);
        }
    }
}
