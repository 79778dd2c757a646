/*
 * Checks that AppSettings survives a save and load through the folder named by PELEX_HOME, and
 * that Load repairs hand-broken or truncated settings.json files instead of failing. Each test
 * gets its own temporary folder, which Dispose removes.
 */
using System;
using System.IO;
using Pelex.Core;
using Xunit;

namespace Pelex.Tests
{
    public class SettingsTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets a unique folder. Nothing
        /// creates it here; Save or LoadFile does.
        /// </summary>
        readonly string home = Path.Combine(Path.GetTempPath(), "pelex-settings-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // The check is needed because a test that fails early may never have created the
            // folder.
            if (Directory.Exists(home)) Directory.Delete(home, true);
        }

        [Fact]
        public void SettingsSurviveSaveAndLoadThroughDataFolder()
        {
            // PELEX_HOME is process-wide, so its old value is kept and restored in the finally
            // block. This stops later tests from inheriting the temporary folder.
            string before = Environment.GetEnvironmentVariable("PELEX_HOME");
            Environment.SetEnvironmentVariable("PELEX_HOME", home);
            try
            {
                // Confirms DataFolder follows the variable, so the Load and Save below touch only
                // the temporary folder.
                Assert.Equal(home, AppSettings.DataFolder);
                var settings = AppSettings.Load(AppSettings.DataFolder);
                settings.Mode = ConnectionMode.Wifi;
                settings.Wifi.Video = VideoQuality.Max;
                settings.Wifi.Fps = 90;
                settings.H265 = true;
                settings.Extras.Record = true;
                settings.PostponedUpdate = "1.2.0";
                settings.Remember("192.168.0.15:5555");
                settings.Save(AppSettings.DataFolder);

                // A fresh Load reads the values back from disk rather than reusing the edited
                // object.
                var loaded = AppSettings.Load(AppSettings.DataFolder);
                Assert.Equal(ConnectionMode.Wifi, loaded.Mode);
                Assert.Equal(VideoQuality.Max, loaded.Wifi.Video);
                Assert.Equal(90, loaded.Wifi.Fps);
                Assert.True(loaded.H265);
                Assert.True(loaded.Extras.Record);
                Assert.Equal("1.2.0", loaded.PostponedUpdate);
                Assert.Equal(new[] { "192.168.0.15:5555" }, loaded.RecentAddresses);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PELEX_HOME", before);
            }
        }

        [Fact]
        public void HandBrokenValuesAreRepaired()
        {
            // Mode 7 and Usb.Audio 9 are undefined enum values, Wifi.Fps is 45, and three sections
            // are null.
            var loaded = LoadFile("{\"Mode\":7,\"Usb\":{\"Audio\":9,\"Latency\":1,\"Video\":2,\"Fps\":60}," +
                "\"Wifi\":{\"Audio\":1,\"Latency\":1,\"Video\":3,\"Fps\":45},\"Ip\":null,\"Extras\":null,\"RecentAddresses\":null}");

            // The undefined mode falls back to Usb.
            Assert.Equal(ConnectionMode.Usb, loaded.Mode);
            // An undefined enum replaces the whole profile.
            Assert.Equal(QualityProfile.DefaultFor(ConnectionMode.Usb).Audio, loaded.Usb.Audio);
            // A bad frame rate alone keeps the profile's other choices.
            Assert.Equal(VideoQuality.Max, loaded.Wifi.Video);
            // The Wifi profile keeps its video choice, and only the rejected 45 fps reverts to the
            // default rate.
            Assert.Equal(QualityProfile.DefaultFor(ConnectionMode.Wifi).Fps, loaded.Wifi.Fps);
            // Sections written as null come back as objects, so callers need no null checks.
            Assert.NotNull(loaded.Ip);
            Assert.NotNull(loaded.Extras);
            Assert.NotNull(loaded.RecentAddresses);
        }

        [Fact]
        public void TruncatedFileLoadsDefaults()
        {
            // The JSON stops in the middle of a key, so nothing can be parsed, yet Load still
            // returns defaults without throwing.
            var loaded = LoadFile("{\"Mode\":1,\"Usb\":{\"Audio\":3,\"Lat");

            Assert.Equal(ConnectionMode.Usb, loaded.Mode);
            Assert.Equal(QualityProfile.DefaultFor(ConnectionMode.Usb).Audio, loaded.Usb.Audio);
            Assert.NotNull(loaded.Extras);
        }

        /// <summary>
        /// Writes the text as settings.json in the test folder and loads from there directly,
        /// without going through PELEX_HOME.
        /// </summary>
        AppSettings LoadFile(string json)
        {
            Directory.CreateDirectory(home);
            File.WriteAllText(Path.Combine(home, "settings.json"), json);
            return AppSettings.Load(home);
        }
    }
}
