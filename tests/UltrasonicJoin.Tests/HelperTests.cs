/*
 * Exercises the logger's file and registry helpers and the tone player's volume memory,
 * device-notification flags and looping stream, with one xUnit fact per behaviour. The tests take
 * the hub log path, an audio folder and the Devices setup from the HubTest base. Several of them
 * change registry values under the current user and local machine, so each fact resets the state
 * it depends on before calling and asserting.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NaudioPlayer;
using UltrasonicJoin_Logger;
using Xunit;

namespace UltrasonicJoin.Tests
{
    public class HelperTests : HubTest
    {
        [Fact]
        public void DebugAppendsTimedLinesUnderLogPathUntilLogEnableIsZero()
        {
            UltrasonicJoinLog.Debug("x");
            // The pattern needs a bracketed prefix before ": x", and Single needs exactly one
            // line, so the log must have been empty before this call.
            Assert.Matches(@"^\[.+\]: x$", File.ReadAllLines(HubLog).Single());
            // With LogEnable at 0, the later "y" call must add nothing, and the file keeps its
            // single line.
            UltrasonicJoinLog.RegSetValue(UltrasonicJoinLog.WPCRegKey, "LogEnable", 0);
            UltrasonicJoinLog.Debug("y");
            Assert.Single(File.ReadAllLines(HubLog));
        }

        [Fact]
        public void WithoutLogPathTheApplicationDataFolderIsStoredAndDebugAndDebugClientCreateIt()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string folder = Path.Combine(appData, "UltrasonicJoin");
            // Removing both the folder and the LogPath value makes the logger take its fallback
            // path and recreate the folder.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            using (RegistryKey user = Registry.CurrentUser.CreateSubKey(UltrasonicJoinLog.WPCRegKey))
                user.DeleteValue("LogPath");
            UltrasonicJoinLog.Debug_Client("c");
            // The stored LogPath is the ApplicationData root itself, while the client log is
            // written under the UltrasonicJoin subfolder.
            Assert.Equal(appData, UltrasonicJoinLog.RegGetValue(UltrasonicJoinLog.WPCRegKey, "LogPath", null));
            Assert.Matches(@"^\[.+\]: c$", File.ReadAllLines(Path.Combine(folder, "UltrasonicJoin_Client.log")).Single());

            // The folder and value are reset again so the hub logger must also recreate them; hub
            // and client write separate files.
            Directory.Delete(folder, true);
            using (RegistryKey user = Registry.CurrentUser.CreateSubKey(UltrasonicJoinLog.WPCRegKey))
                user.DeleteValue("LogPath");
            UltrasonicJoinLog.Debug("h");
            Assert.Matches(@"^\[.+\]: h$", File.ReadAllLines(Path.Combine(folder, "UltrasonicJoin_Hub.log")).Single());
        }

        [Fact]
        public void RegistryHelpersStoreDefaultsAndGiveBackWhatIsSet()
        {
            const string Key = @"Software\UltrasonicJoin.Tests";
            // Passing false skips the exception if the key does not exist yet.
            Registry.CurrentUser.DeleteSubKeyTree(Key, false);
            Registry.LocalMachine.DeleteSubKeyTree(Key, false);
            Assert.Equal("first", UltrasonicJoinLog.RegGetValue(Key, "name", "first"));
            // The first read stored "first" as the value, so a later default of "second" is
            // ignored.
            Assert.Equal("first", UltrasonicJoinLog.RegGetValue(Key, "name", "second"));
            UltrasonicJoinLog.RegSetValue(Key, "name", "set");
            Assert.Equal("set", UltrasonicJoinLog.RegGetValue(Key, "name", "second"));

            // The local machine getter returns an empty string for a missing value instead of the
            // default, and it stores nothing, as the repeat check after writing "other" shows.
            Assert.Equal(string.Empty, UltrasonicJoinLog.RegGetValue_LocalMachine(Key, "name", "default"));
            UltrasonicJoinLog.RegSetValue_LocalMachine(Key, "other", "machine");
            Assert.Equal(string.Empty, UltrasonicJoinLog.RegGetValue_LocalMachine(Key, "name", "default"));
            Assert.Equal("machine", UltrasonicJoinLog.RegGetValue_LocalMachine(Key, "other", "default"));
        }

        [Fact]
        public async Task ExpandStringRepeatsOrCutsAndCopyFileAsyncMoves()
        {
            // Repeats "abc" until it reaches length 8: "abc" + "abc" + "ab"; a smaller length just
            // cuts the string.
            Assert.Equal("abcabcab", UltrasonicJoinLog.ExpandString("abc", 8));
            Assert.Equal("ab", UltrasonicJoinLog.ExpandString("abc", 2));

            string source = Path.Combine(Audio, "source.bin"), destination = Path.Combine(Audio, "destination.bin");
            File.WriteAllBytes(source, new byte[] { 1, 2, 3 });
            await UltrasonicJoinLog.CopyFileAsync(source, destination);
            // The source no longer exists, so CopyFileAsync moves the file rather than copying it.
            Assert.False(File.Exists(source));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(destination));
            File.WriteAllBytes(source, new byte[] { 4 });
            // The destination already exists, so a second move fails with IOException.
            await Assert.ThrowsAsync<IOException>(() => UltrasonicJoinLog.CopyFileAsync(source, destination));
        }

        [Fact]
        public void SpeakerLevelIsRestoredOnceAndUnknownDevicesAreNotEnabled()
        {
            var speaker = new TonePlayer();
            Assert.Equal(0f, speaker.GetVolume());
            Devices("Active|Desk Speakers");
            // SetVolume_no_mem sets 0.6 without saving it; SetVolume then saves that 0.6 before
            // setting 0.2, and RestoreVolume brings back 0.6.
            speaker.SetVolume_no_mem(0.6f);
            speaker.SetVolume(0.2f);
            Assert.Equal(0.2f, speaker.GetVolume());
            speaker.RestoreVolume();
            Assert.Equal(0.6f, speaker.GetVolume());
            speaker.SetVolume_no_mem(0.9f);
            // The saved level was used up by the first restore, so this call leaves 0.9 in place.
            speaker.RestoreVolume();
            Assert.Equal(0.9f, speaker.GetVolume());
            // A name that is not in the device list is not enabled and returns false.
            Assert.False(speaker.EnableAlternativePlaybackDevice("Projector"));
        }

        [Fact]
        public void NotificationClientFlagsDefaultChangesOnlyInDefaultModeAndFollowsItsDeviceEvenWithNoneActive()
        {
            Devices("Active|Desk Speakers");
            // The last argument picks the mode: false follows the default device, true follows the
            // named device by its id.
            var byDefault = new TonePlayer.NotificationClientImplementation("Desk Speakers", "{01}", false);
            var named = new TonePlayer.NotificationClientImplementation("Desk Speakers", "{01}", true);
            byDefault.OnDefaultDeviceChanged(DataFlow.Render, Role.Console, "{02}");
            named.OnDefaultDeviceChanged(DataFlow.Render, Role.Console, "{02}");
            Assert.True(byDefault.TV_OFF_b);
            Assert.False(named.TV_OFF_b);
            // A state change on the followed id {01} sets the flag when unplugged and clears it
            // when active again.
            named.OnDeviceStateChanged("{01}", DeviceState.Unplugged);
            Assert.True(named.TV_OFF_b);
            named.OnDeviceStateChanged("{01}", DeviceState.Active);
            Assert.False(named.TV_OFF_b);

            // With no endpoint active, registration still succeeds and the device is followed.
            Devices("Unplugged|Desk Speakers");
            var speaker = new TonePlayer();
            speaker.RegisterSpeakerNotifications();
            speaker.UnRegisterSpeakerNotifications();
            // After unregistering, the notification client is still reachable and takes events
            // without throwing.
            speaker.notificationClient.OnDeviceStateChanged("{01}", DeviceState.Active);
            var waiting = new TonePlayer.NotificationClientImplementation("Desk Speakers", "{01}", true);
            waiting.OnDeviceStateChanged("{01}", DeviceState.Unplugged);
            Assert.True(waiting.TV_OFF_b);
        }

        [Fact]
        public void LoopStreamFillsAReadAcrossTheEndFromTheStart()
        {
            var source = new RawSourceWaveStream(new MemoryStream(new byte[] { 1, 2, 3, 4, 5, 6 }), new WaveFormat(8000, 16, 1));
            var loop = new TonePlayer.LoopStream(source);
            var buffer = new byte[4];
            // Six bytes of 16-bit mono; the first read takes bytes 1–4, so the next read gets 5
            // and 6, then wraps to 1 and 2 to fill all four.
            loop.Read(buffer, 0, 4);
            Assert.Equal(4, loop.Read(buffer, 0, 4));
            Assert.Equal(new byte[] { 5, 6, 1, 2 }, buffer);
        }
    }
}
