using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UltrasonicJoin_Logger;
using NaudioPlayer;

namespace UltrasonicJoin_Tx
{
    /// <summary>
    /// Transmitter loop. It reads the PIN from the registry, renders it into a WAV beacon and keeps
    /// that file looping on a speaker until Play_b goes false.
    /// </summary>
    public class Program_Tx
    {

        /// <summary>
        /// The loop thread reads this and Stop_Loop writes it from another thread, so both sides go
        /// through thisLock.
        /// </summary>
        public static bool Play_b
        {
            get { lock (thisLock) { return play_b; } }
            set { lock (thisLock) { play_b = value; } }
        }

        private static void Main(string[] args)
        {
            Play_Loop(args);
        }
        public static void Stop_Loop()
        {
            Play_b = false;
        }
        /// <summary>
        /// Blocks the calling thread until Play_b is cleared. The plugin runs it on a thread of its
        /// own.
        /// </summary>
        public static void Play_Loop(string[] args)
        {
            Play_b = true;

            string recordPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "UltrasonicJoin");
            bool logEnabled = false;
            UltrasonicJoin_Logger.UltrasonicJoinLog.CheckLogKeys(ref logEnabled, ref recordPath);

            string PINString = "------";
            eSampleRate sample_rate = eSampleRate.eSampleRate96000;
            ePayLoadSize payloadsize = ePayLoadSize.ePayLoadSize20;
            // Padded to 13 digits, so 42 becomes "0000000000042".
            string OldNumber = new Random().Next(0, int.MaxValue).ToString().PadLeft(13, '0');
            eComMode encoding_mode = eComMode.Mode0;
            bool USE_PLAYBACK_DEVICE_SPECIFIED_IN_REGISTRY = false;
            bool USE_FILE_DEPENDANT_FUNCTIONS = true;
            // The beacon WAV sits in the folder resolved by CheckLogKeys and is rewritten on every
            // PIN change.
            string filename = recordPath + @"\" + "UltrasonicJoinHub.wav";
            string StrRegisteredPinCode = (string)UltrasonicJoin_Logger.UltrasonicJoinLog.RegGetValue(UltrasonicJoin_Logger.UltrasonicJoinLog.UniteRegKey, "CurrentPin", PINString);
            string volumeString = (string)UltrasonicJoin_Logger.UltrasonicJoinLog.RegGetValue_LocalMachine(UltrasonicJoin_Logger.UltrasonicJoinLog.WPCRegKey, "Volume", "" + (WPC_WavFile_Amplitude));
            // "Volume" is the beacon amplitude passed to CreateBeacon. An empty result (missing
            // key or value) falls back to 30.
            WPC_WavFile_Amplitude = float.Parse(volumeString.Length > 0 ? volumeString : "30");

            // "PCVolume" is a speaker level in percent. When it is empty, the speaker level is
            // left as it is.
            string VolumeStrInRegistry = (string)UltrasonicJoin_Logger.UltrasonicJoinLog.RegGetValue_LocalMachine(UltrasonicJoin_Logger.UltrasonicJoinLog.WPCRegKey, "PCVolume", "");
            for (int i_arr = 0; (i_arr) < (VolumeStrInRegistry.Length); i_arr++)
            {
                if ((VolumeStrInRegistry.Substring(i_arr, 1) != "0")
                    && (VolumeStrInRegistry.Substring(i_arr, 1) != "1")
                    && (VolumeStrInRegistry.Substring(i_arr, 1) != "2")
                    && (VolumeStrInRegistry.Substring(i_arr, 1) != "3")
                    && (VolumeStrInRegistry.Substring(i_arr, 1) != "4")
                    && (VolumeStrInRegistry.Substring(i_arr, 1) != "5")
                    && (VolumeStrInRegistry.Substring(i_arr, 1) != "6")
                    && (VolumeStrInRegistry.Substring(i_arr, 1) != "7")
                    && (VolumeStrInRegistry.Substring(i_arr, 1) != "8")
                    && (VolumeStrInRegistry.Substring(i_arr, 1) != "9")) 
                {
                    VolumeStrInRegistry = VolumeStrInRegistry.Replace(VolumeStrInRegistry.Substring(i_arr, 1), "");
                    // Steps back, so the character that moved into i_arr is checked too.
                    i_arr -= 1;
                }
            }
            UltrasonicJoin_Logger.UltrasonicJoinLog.Debug("\n" + "-- UltrasonicJoin HUB --" + "\n" + "Ultrasound Proximity Beacon Publisher" + "\n" + "\n" + " Beacon information includes:" + "\n" +
                                                          " -Unite PIN [Provided by Unite HUB]" + "\n" +
                                                          " -Conference Room Phone Number [Ex: +1-555-010-0100 or +972-5-5550100]" + "\n");

            // The stored PIN is expected as seven characters, "ddd-ddd". Any other length becomes
            // "000-000", which the rest of the loop treats as no valid PIN.
            StrRegisteredPinCode = (string)UltrasonicJoin_Logger.UltrasonicJoinLog.RegGetValue(UltrasonicJoin_Logger.UltrasonicJoinLog.UniteRegKey, "CurrentPin", PINString);
            if ((StrRegisteredPinCode.Length != 7))
            {
                StrRegisteredPinCode = "000-000";
            }
            // Drops the separator at index 3, so "123-456" becomes "123456".
            StrRegisteredPinCode = StrRegisteredPinCode.Remove(3, 1);
            PINString = StrRegisteredPinCode;
            // The first beacon is written to filename before any playback device is opened.
            Provisioning_Radio_API.ProvisioningRadioAPI.CreateBeacon(sample_rate, WPC_WavFile_Amplitude, payloadsize, PINString, filename, encoding_mode);

            PINString = StrRegisteredPinCode;
            TonePlayer Speaker = new TonePlayer();
            Speaker.filename = filename;

            // Only a name longer than three characters counts as a configured playback device.
            if (((string)UltrasonicJoin_Logger.UltrasonicJoinLog.RegGetValue_LocalMachine(UltrasonicJoin_Logger.UltrasonicJoinLog.WPCRegKey, "PlaybackDevice", "")).Length > 3)
            {
                UltrasonicJoin_Logger.UltrasonicJoinLog.Debug("Searching For Alternative Playback Device");
                USE_PLAYBACK_DEVICE_SPECIFIED_IN_REGISTRY = Speaker.EnableAlternativePlaybackDevice((string)UltrasonicJoin_Logger.UltrasonicJoinLog.RegGetValue_LocalMachine(UltrasonicJoin_Logger.UltrasonicJoinLog.WPCRegKey, "PlaybackDevice", ""));
            }

            UltrasonicJoin_Logger.UltrasonicJoinLog.Debug("Waiting for Playback Device");
            // Polls every 15 ms until at least one active render endpoint exists.
            while (!Speaker.WaitForAudioEndPoint()) //It returns TRUE only if a playback device was found
            {
                Thread.Sleep(15);
            }

            // Unmute and volume go to the matched registry device if there is one, otherwise to
            // the default multimedia endpoint.
            Speaker.UnMuteSpeakers();
            if (!string.IsNullOrEmpty(VolumeStrInRegistry))
            {
                // Percent to scalar, so 35 becomes 0.35, the 0..1 range SetVolume expects.
                Tx_Volume = float.Parse(VolumeStrInRegistry);
                Tx_Volume /= 100;
                Speaker.SetVolume(Tx_Volume);
            }
            // Must run before PlayToggle, which reads the notificationClient created here.
            Speaker.RegisterSpeakerNotifications();
            // "000000" means no valid PIN yet, so nothing plays until one arrives.
            if ((0 != String.Compare(StrRegisteredPinCode, "000000")))
            {
                Speaker.PlayToggle(Stop: false);
            }

            if (USE_FILE_DEPENDANT_FUNCTIONS)
            {
                UltrasonicJoin_Logger.UltrasonicJoinLog.Debug("");
                UltrasonicJoin_Logger.UltrasonicJoinLog.Debug("New Pin Found");
                if ((0 == String.Compare(StrRegisteredPinCode, "000000")))
                {
                    UltrasonicJoin_Logger.UltrasonicJoinLog.Debug("Waiting For Valid Pin");
                }
            }

            string temp_conf = OldNumber;
            // Polls about every millisecond. Each pass re-reads the PIN, rebuilds the beacon on a
            // change and reopens playback after device changes.
            while (Play_b)
            {
                Thread.Sleep(1);
                if (USE_FILE_DEPENDANT_FUNCTIONS)
                {
                    // A missing value is written back as "------". Being six characters long, it
                    // is then treated as "000-000".
                    StrRegisteredPinCode = (string)UltrasonicJoin_Logger.UltrasonicJoinLog.RegGetValue(UltrasonicJoin_Logger.UltrasonicJoinLog.UniteRegKey, "CurrentPin", "------");
                    if ((StrRegisteredPinCode.Length != 7))
                    {
                        StrRegisteredPinCode = "000-000";
                    }
                    StrRegisteredPinCode = StrRegisteredPinCode.Remove(3, 1);
                }

                if ((0 != String.Compare(StrRegisteredPinCode, PINString)) || (0 != String.Compare(temp_conf, OldNumber)))
                {
                    // While the device is off this is skipped. PINString keeps its old value, so
                    // the change is picked up on a pass after playback is restored below.
                    if (!Speaker.notificationClient.TV_OFF_b)
                    {
                        if (Speaker.Playing)
                        {
                            // Fade out and wait for the fade plus the output latency before
                            // stopping. Stopping releases the WAV reader before CreateBeacon
                            // rewrites the same file.
                            Speaker.fader.BeginFadeOut(Fading_Duration);
                            Thread.Sleep(Speaker.waveOut.DesiredLatency + Fading_Duration);
                            Speaker.PlayToggle(Stop: true);
                            if ((0 == String.Compare(StrRegisteredPinCode, "000000")))
                            {
                                UltrasonicJoin_Logger.UltrasonicJoinLog.Debug("Pin Paused");
                            }
                        }
                        // With a zero PIN playback stays stopped and PINString is not updated, so
                        // this branch keeps matching until a real PIN arrives.
                        if ((0 != String.Compare(StrRegisteredPinCode, "000000")))
                        {
                            if ((0 != String.Compare(temp_conf, OldNumber)))
                            {
                                OldNumber = temp_conf;
                                UltrasonicJoin_Logger.UltrasonicJoinLog.Debug("PhoneNumber: " + OldNumber);
                            }
                            Provisioning_Radio_API.ProvisioningRadioAPI.CreateBeacon(sample_rate, WPC_WavFile_Amplitude, payloadsize, StrRegisteredPinCode, filename, encoding_mode);
                            UltrasonicJoin_Logger.UltrasonicJoinLog.Debug("New Pin Found");
                            PINString = StrRegisteredPinCode;

                            // Re-matches the registry device. A failed match returns false, and
                            // later passes use the default endpoint.
                            if (USE_PLAYBACK_DEVICE_SPECIFIED_IN_REGISTRY)
                            {
                                USE_PLAYBACK_DEVICE_SPECIFIED_IN_REGISTRY = Speaker.EnableAlternativePlaybackDevice((string)UltrasonicJoin_Logger.UltrasonicJoinLog.RegGetValue_LocalMachine(UltrasonicJoin_Logger.UltrasonicJoinLog.WPCRegKey, "PlaybackDevice", ""));
                            }
                            Speaker.PlayToggle(Stop: false);
                        }
                    }
                }

                // Set by the notification client when the default device changes or the tracked
                // device goes away. Notifications and playback are torn down, then re-registered
                // against whatever endpoint is current.
                if (Speaker.notificationClient.TV_OFF_b)
                {
                    Speaker.UnRegisterSpeakerNotifications();
                    Speaker.PlayToggle(Stop: true);
                    if (USE_PLAYBACK_DEVICE_SPECIFIED_IN_REGISTRY)
                    {
                        UltrasonicJoin_Logger.UltrasonicJoinLog.Debug("Resuming After Alternative Playback Device Connects...");
                        // Blocks, polling every 15 ms, until a device matching the registry name
                        // is present again.
                        while (!Speaker.EnableAlternativePlaybackDevice((string)UltrasonicJoin_Logger.UltrasonicJoinLog.RegGetValue_LocalMachine(UltrasonicJoin_Logger.UltrasonicJoinLog.WPCRegKey, "PlaybackDevice", "")))
                        {
                            System.Threading.Thread.Sleep(15);
                        }
                    }
                    else
                    {
                        UltrasonicJoin_Logger.UltrasonicJoinLog.Debug("Waiting for Playback Device");
                        while (!Speaker.WaitForAudioEndPoint()) //It returns TRUE only if a playback device was found
                        {
                            System.Threading.Thread.Sleep(15);
                        }
                    }
                    Speaker.RegisterSpeakerNotifications();
                    if ((0 != String.Compare(StrRegisteredPinCode, "000000")))
                    {
                        Speaker.PlayToggle(Stop: false);
                    }
                }
            }
            // Shutdown follows the same order as a PIN change: fade, wait, then release the device
            // and the file.
            Speaker.UnRegisterSpeakerNotifications();
            if (Speaker.Playing)
            {
                Speaker.fader.BeginFadeOut(Fading_Duration);
                Thread.Sleep(Speaker.waveOut.DesiredLatency + Fading_Duration);
            }
            Speaker.PlayToggle(Stop: true);
            return;
        }

        public static float Tx_Volume = 50;
        public static float Tx_Volume_t = 0.35f;

        public static float CurrVolume = 0;
        /// <summary>
        /// Beacon amplitude passed to CreateBeacon, replaced from "Volume" at start.
        /// </summary>
        public static float WPC_WavFile_Amplitude = 30;

        /// <summary>
        /// Milliseconds, used both for the fade and for the wait after it.
        /// </summary>
        private static int Fading_Duration = 50;

        private static bool play_b = true;

        private static object thisLock = new object();
    }
}
