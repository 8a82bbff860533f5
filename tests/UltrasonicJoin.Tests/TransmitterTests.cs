using System;
using System.IO;
using System.Linq;
using System.Threading;
using NAudio.CoreAudioApi;
using UltrasonicJoin_Logger;
using Xunit;

namespace UltrasonicJoin.Tests
{
    public class TransmitterTests : HubTest
    {
        [Fact]
        public void StartWritesTheBeaconAndLoopsItOnTheDefaultEndpoint()
        {
            Devices("Active|Speakers");
            Start();
            WaitFor(() => Played("Speakers") > 100000);
            Assert.True(new FileInfo(Beacon).Length > 0);
            Assert.Equal(1, Logged("New Pin Found"));
        }

        [Fact]
        public void NewPinRebuildsTheBeaconAndAShortPinPausesUntilADifferentOneArrives()
        {
            Devices("Active|Speakers");
            Start();
            WaitFor(() => Played("Speakers") > 0);
            // Saved to show that a new PIN writes different beacon bytes.
            byte[] first = File.ReadAllBytes(Beacon);

            SetPin("654-321");
            WaitFor(() => Logged("New Pin Found") == 2);
            Assert.NotEqual(first, File.ReadAllBytes(Beacon));
            long restarted = Played("Speakers");
            WaitFor(() => Played("Speakers") > restarted);

            SetPin("12");
            WaitFor(() => Logged("Pin Paused") == 1);
            long paused = Played("Speakers");
            Thread.Sleep(500);
            Assert.Equal(paused, Played("Speakers"));

            SetPin("777-888");
            WaitFor(() => Logged("New Pin Found") == 3);
            long resumed = Played("Speakers");
            WaitFor(() => Played("Speakers") > resumed);
        }

        [Fact]
        public void NamedPlaybackDevicePlaysOnThatEndpointAndNotOnTheDefault()
        {
            // Longer than the 31 characters of a WaveOut product name.
            const string Named = "Conference Room Ceiling Array (USB Audio Device)";
            Devices("Active|Realtek Output", "Active|" + Named);
            UltrasonicJoinLog.RegSetValue_LocalMachine(UltrasonicJoinLog.WPCRegKey, "PlaybackDevice", Named);
            Start();
            WaitFor(() => Played(Named) > 100000);
            Assert.Equal(0, Played("Realtek Output"));
        }

        [Fact]
        public void UnpluggingThePlayingEndpointResumesOnTheNextActiveOne()
        {
            Devices("Active|Speakers", "Active|HDMI Output");
            Start();
            WaitFor(() => Played("Speakers") > 0);
            Devices("Unplugged|Speakers", "Active|HDMI Output");
            WaitFor(() => Played("HDMI Output") > 100000);
            long left = Played("Speakers");
            Thread.Sleep(300);
            Assert.Equal(left, Played("Speakers"));
        }

        [Fact]
        public void WithoutAValidPinADeviceChangeStartsNothingUntilAPinArrives()
        {
            SetPin("12");
            Devices("Active|Speakers", "Active|HDMI Output");
            Start();
            WaitFor(() => Logged("Waiting For Valid Pin") == 1);
            // The device change is handled, as the logged Using: HDMI Output line shows, but
            // nothing plays until a valid PIN arrives.
            Devices("Unplugged|Speakers", "Active|HDMI Output");
            WaitFor(() => Logged("Using: HDMI Output") == 1);
            Thread.Sleep(300);
            Assert.Equal(0, Played("HDMI Output"));
            SetPin("123-456");
            WaitFor(() => Played("HDMI Output") > 0);
        }

        [Fact]
        public void PCVolumeSetsTheDefaultEndpointLevelAndUnmutesIt()
        {
            Devices("Active|Room Speakers");
            AudioEndpointVolume volume = new MMDeviceEnumerator().GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia).AudioEndpointVolume;
            volume.Mute = true;
            UltrasonicJoinLog.RegSetValue_LocalMachine(UltrasonicJoinLog.WPCRegKey, "PCVolume", "5 %");
            Start();
            WaitFor(() => Played("Room Speakers") > 0);
            // The registry text 5 % becomes a level of 0.05, compared to 3 decimal places.
            Assert.Equal(0.05f, volume.MasterVolumeLevelScalar, 3);
            Assert.False(volume.Mute);
        }

        [Fact]
        public void StopLoopFadesOutAndReleasesTheDeviceAndTheFiles()
        {
            Devices("Active|Speakers");
            Start();
            WaitFor(() => Played("Speakers") > 100000);
            Stop();
            // FileShare.None opens only a file that nothing holds any more.
            using (var played = new FileStream(Path.Combine(Audio, "Speakers.wav"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            using (var reader = new NAudio.Wave.WaveFileReader(played))
                Assert.True(reader.TotalTime.TotalSeconds > 0.5);
            using (new FileStream(Beacon, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
        }

        [Fact]
        public void PluginPlaysBetweenLoadAndUnLoad()
        {
            var plugin = new UltrasonicJoinPlugin.UltrasonicJoinPlugin();
            Assert.Equal(new Guid("B34C76F1-66D1-4E34-AFF0-D7372FE2F7A3"), plugin.GetPluginInfo().Id);
            Devices("Active|Speakers");
            // Load starts playing without any Start call, and after UnLoad the .wav stops growing.
            plugin.Load();
            WaitFor(() => Played("Speakers") > 100000);
            plugin.UnLoad();
            long played = Played("Speakers");
            Thread.Sleep(300);
            Assert.Equal(played, Played("Speakers"));
        }
    }
}
