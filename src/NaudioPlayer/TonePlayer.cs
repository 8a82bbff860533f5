using System;
using System.Linq;
using System.Diagnostics;
using NAudio.Wave;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave.SampleProviders;
using System.Collections.Generic;
using UltrasonicJoin_Logger;


namespace NaudioPlayer
{
    /// <summary>
    /// Loops the beacon WAV on either a registry-named render device or the default multimedia
    /// endpoint, and watches endpoint changes through notificationClient.
    /// </summary>
    public class TonePlayer
    {
        public bool Playing = false;
        public bool ChangedVolume = false;
        public float PreviousVolume = 0.0f;
        MMDevice AlternativePlaybackDevice;
        bool UseAlternativePlaybackDevice = false;
        int AlternativePlaybackDeviceNumber = 0;
        string AlternativePlaybackDeviceID = null;
        public string filename = null;

        public WaveFileReader reader = null;
        public LoopStream loop = null;

        public ISampleProvider sampleProvider = null;
        public FadeInOutSampleProvider fader = null;
        public WaveOutEvent waveOut = null;

        public NotificationClientImplementation notificationClient = null;
        public IMMNotificationClient notifyClient = null;

        /// <summary>
        /// Matches by substring in either direction, because WaveOut product names can be shorter
        /// than endpoint friendly names. The first WaveOut match fixes the device number, and the
        /// last matching endpoint supplies the MMDevice and ID, and with none ever matched it
        /// returns false. UseAlternativePlaybackDevice always ends equal to the return value.
        /// </summary>
        public bool EnableAlternativePlaybackDevice(string DeviceName)
        {
            UseAlternativePlaybackDevice = true;
            var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
            MMDeviceCollection devices = enumerator.EnumerateAudioEndPoints(DataFlow.Render, NAudio.CoreAudioApi.DeviceState.Active);
            int waveOutDevices = NAudio.Wave.WaveOut.DeviceCount;
            if (waveOutDevices > 0)
            {
                for (int waveOutDevice = 0; waveOutDevice < waveOutDevices; waveOutDevice++)
                {
                    NAudio.Wave.WaveOutCapabilities deviceInfo = NAudio.Wave.WaveOut.GetCapabilities(waveOutDevice);
                    if (string.Equals(DeviceName, deviceInfo.ProductName) || (deviceInfo.ProductName.Contains(DeviceName)) || DeviceName.Contains(deviceInfo.ProductName))
                    {
                        AlternativePlaybackDeviceNumber = waveOutDevice;
                        for (int deviceIndex = 0; deviceIndex < devices.Count; deviceIndex++)
                        {
                            if (string.Equals(DeviceName, devices[deviceIndex].FriendlyName) || (devices[deviceIndex].FriendlyName.Contains(DeviceName)) || DeviceName.Contains(devices[deviceIndex].FriendlyName))
                            {
                                AlternativePlaybackDevice = devices[deviceIndex];
                                AlternativePlaybackDeviceID = devices[deviceIndex].ID;
                            }
                        }
                        UseAlternativePlaybackDevice = AlternativePlaybackDevice != null;
                        return UseAlternativePlaybackDevice;
                    }
                }
            }
            else
            {
                UseAlternativePlaybackDevice = false;
                return UseAlternativePlaybackDevice;
            }
            UseAlternativePlaybackDevice = false;
            return UseAlternativePlaybackDevice;
        }

        /// <summary>
        /// Acts on the same endpoint that playback uses.
        /// </summary>
        public void UnMuteSpeakers()
        {
            if (!UseAlternativePlaybackDevice)
            {
                var enumerator = new MMDeviceEnumerator();
                MMDeviceCollection devices = enumerator.EnumerateAudioEndPoints(DataFlow.Render, NAudio.CoreAudioApi.DeviceState.Active);
                if (devices.Count > 0)
                {
                    enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia).AudioEndpointVolume.Mute = false;
                }
            }
            else
            {
                AlternativePlaybackDevice.AudioEndpointVolume.Mute = false;
            }
        }

        /// <summary>
        /// percent is a 0..1 scalar, not 0..100. The prior level is kept so RestoreVolume can put
        /// it back.
        /// </summary>
        public void SetVolume(float percent)
        {
            ChangedVolume = true;
            if (!UseAlternativePlaybackDevice)
            {
                var enumerator = new MMDeviceEnumerator();
                var device = enumerator.GetDefaultAudioEndpoint(NAudio.CoreAudioApi.DataFlow.Render, NAudio.CoreAudioApi.Role.Multimedia);
                PreviousVolume = device.AudioEndpointVolume.MasterVolumeLevelScalar;
                device.AudioEndpointVolume.MasterVolumeLevelScalar = percent;
            }
            else
            {
                PreviousVolume = AlternativePlaybackDevice.AudioEndpointVolume.MasterVolumeLevelScalar;
                AlternativePlaybackDevice.AudioEndpointVolume.MasterVolumeLevelScalar = percent;
            }
        }

        /// <summary>
        /// Returns true once any active render endpoint exists; callers poll it.
        /// </summary>
        public bool WaitForAudioEndPoint()
        {
            var enumerator = new MMDeviceEnumerator();
            MMDeviceCollection devices = enumerator.EnumerateAudioEndPoints(DataFlow.Render, NAudio.CoreAudioApi.DeviceState.Active);
            if (devices.Count > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Acts only on the default endpoint and leaves PreviousVolume unchanged.
        /// </summary>
        public void SetVolume_no_mem(float percent)
        {
            var enumerator = new MMDeviceEnumerator();
            var device = enumerator.GetDefaultAudioEndpoint(NAudio.CoreAudioApi.DataFlow.Render, NAudio.CoreAudioApi.Role.Multimedia);
            device.AudioEndpointVolume.MasterVolumeLevelScalar = percent;
        }

        /// <summary>
        /// Returns 0 when no active render endpoint exists.
        /// </summary>
        public float GetVolume()
        {
            var enumerator = new MMDeviceEnumerator();
            MMDeviceCollection devices = enumerator.EnumerateAudioEndPoints(DataFlow.Render, NAudio.CoreAudioApi.DeviceState.Active);
            if (devices.Count > 0)
            {
                return enumerator.GetDefaultAudioEndpoint(NAudio.CoreAudioApi.DataFlow.Render, NAudio.CoreAudioApi.Role.Multimedia).AudioEndpointVolume.MasterVolumeLevelScalar;
            }
            return 0.0f;
        }

        /// <summary>
        /// Acts only after SetVolume, and clears ChangedVolume so a second call does nothing.
        /// </summary>
        public void RestoreVolume()
        {
            if (ChangedVolume)
            {
                if (!UseAlternativePlaybackDevice)
                {
                    var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
                    var devices = enumerator.EnumerateAudioEndPoints(DataFlow.Render, NAudio.CoreAudioApi.DeviceState.Active);
                    if (devices.Count > 0)
                    {
                        enumerator.GetDefaultAudioEndpoint(NAudio.CoreAudioApi.DataFlow.Render, NAudio.CoreAudioApi.Role.Multimedia).AudioEndpointVolume.MasterVolumeLevelScalar = PreviousVolume;
                    }
                    ChangedVolume = false;
                }
                else
                {
                    AlternativePlaybackDevice.AudioEndpointVolume.MasterVolumeLevelScalar = PreviousVolume;
                    ChangedVolume = false;
                }
            }
        }

        public void UpdatePlay()
        {

        }

        /// <summary>
        /// Start builds reader, loop, samples, fader and WaveOutEvent. It needs notificationClient
        /// from RegisterSpeakerNotifications, and it is skipped while TV_OFF_b is set or no WaveOut
        /// device exists. Stop runs whatever TV_OFF_b holds.
        /// </summary>
        public void PlayToggle(bool Stop = false)
        {
            if (!notificationClient.TV_OFF_b)
            {
                int waveOutDevices = NAudio.Wave.WaveOut.DeviceCount;
                if (Stop == false && waveOutDevices > 0)
                {
                    // The file is reopened on each start, so a rewritten beacon is picked up.
                    reader = new WaveFileReader(filename);
                    loop = new LoopStream(reader);
                    sampleProvider = loop.ToSampleProvider();
                    // Starts audible. The fader is there so callers can fade out before stopping.
                    fader = new FadeInOutSampleProvider(sampleProvider, initiallySilent: false);
                    waveOut = new NAudio.Wave.WaveOutEvent();
                    if (UseAlternativePlaybackDevice)
                    {
                        waveOut.DeviceNumber = AlternativePlaybackDeviceNumber;
                    }
                    else
                    {
                        var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
                        var device = enumerator.GetDefaultAudioEndpoint(NAudio.CoreAudioApi.DataFlow.Render, NAudio.CoreAudioApi.Role.Multimedia);
                        // Recorded so the notification client can follow the state of the default
                        // device.
                        AlternativePlaybackDeviceID = device.ID;
                    }
                    // Float samples reach the device as 16-bit PCM.
                    waveOut.Init(fader, convertTo16Bit: true);
                    waveOut.Play();
                    this.Playing = true;
                }
            }

            if (Stop == true)
            {
                if (waveOut != null)
                {
                    // Output is stopped before the streams it reads from are disposed.
                    waveOut.Stop();
                    waveOut.Dispose();
                    waveOut = null;
                }

                if (fader != null)
                {
                    fader = null;
                }

                if (sampleProvider != null)
                {
                    sampleProvider = null;
                }

                if (loop != null)
                {
                    loop.Dispose();
                    loop = null;
                }

                if (reader != null)
                {
                    reader.Dispose();
                    reader = null;
                }
                Playing = false;
            }
        }

        public void RegisterSpeakerNotifications()
        {
            UltrasonicJoin_Logger.UltrasonicJoinLog.Debug("");
            UltrasonicJoin_Logger.UltrasonicJoinLog.Debug(@"///      Endpoints Detected      \\\");
            // Unplugged endpoints are included so the log lists them too.
            var endpoints = deviceEnum.EnumerateAudioEndPoints(NAudio.CoreAudioApi.DataFlow.Render, NAudio.CoreAudioApi.DeviceState.Active | NAudio.CoreAudioApi.DeviceState.Unplugged);

            foreach (var endpoint in endpoints)
            {
                UltrasonicJoin_Logger.UltrasonicJoinLog.Debug(endpoint.FriendlyName + " - " + endpoint.State.ToString());
            }
            UltrasonicJoin_Logger.UltrasonicJoinLog.Debug(@"\\\                            ///");

            // A default endpoint exists only while some render endpoint is active.
            bool defaultExists = WaitForAudioEndPoint();
            var currentDevice = UseAlternativePlaybackDevice ? AlternativePlaybackDevice.FriendlyName : defaultExists ? deviceEnum.GetDefaultAudioEndpoint(NAudio.CoreAudioApi.DataFlow.Render, NAudio.CoreAudioApi.Role.Multimedia).FriendlyName : "";
            UltrasonicJoin_Logger.UltrasonicJoinLog.Debug("Using: " + currentDevice);

            var currentID = UseAlternativePlaybackDevice ? AlternativePlaybackDeviceID : defaultExists ? deviceEnum.GetDefaultAudioEndpoint(NAudio.CoreAudioApi.DataFlow.Render, NAudio.CoreAudioApi.Role.Multimedia).ID : "";

            if (endpoints.Count == 0)
            {
                currentID = "";
            }

            // Device name, ID and mode are fixed at registration, so after a device change
            // registration must run again to track the new one.
            notificationClient = new NotificationClientImplementation((endpoints.Count > 0) ? currentDevice : "", currentID, UseAlternativePlaybackDevice);
            notifyClient = notificationClient;

            // Callbacks only set TV_OFF_b, which the transmitter loop polls.
            deviceEnum.RegisterEndpointNotificationCallback(notifyClient);
        }

        /// <summary>
        /// Pair each call with one Register call before notificationClient is replaced.
        /// </summary>
        public void UnRegisterSpeakerNotifications()
        {
            deviceEnum.UnregisterEndpointNotificationCallback(notifyClient);
        }

        public NAudio.CoreAudioApi.MMDeviceEnumerator deviceEnum = new NAudio.CoreAudioApi.MMDeviceEnumerator();

        /// <summary>
        /// Turns endpoint events into TV_OFF_b. It is set when the default render device changes
        /// (default-device mode only) or the tracked device is disabled, unplugged or not present.
        /// It is cleared when that device becomes active.
        /// </summary>
        public class NotificationClientImplementation : IMMNotificationClient
        {
            public NotificationClientImplementation(string DefaultDevice_Created, string AlternativePlaybackDeviceID_t, bool UseAlternativePlaybackDevice_t)
            {
                var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
                List<MMDevice> activeDevices = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).ToList();
                // With no active endpoint the name says so, and the ID is still kept so that the
                // device's return is seen.
                if (activeDevices.Count > 0)
                {
                    DeviceCreatedName = DefaultDevice_Created;
                    AlternativePlaybackDeviceID = AlternativePlaybackDeviceID_t;
                    bUseAlternativePlaybackDevice = UseAlternativePlaybackDevice_t;
                }
                else
                {
                    DeviceCreatedName = "No Speakers Available";
                    AlternativePlaybackDeviceID = AlternativePlaybackDeviceID_t;
                }
            }
            public string DeviceCreatedName = null;
            public string AlternativePlaybackDeviceID = null;
            public bool TV_OFF_b = false;
            bool bUseAlternativePlaybackDevice = false;
            public void OnDefaultDeviceChanged(DataFlow dataFlow, Role deviceRole, string defaultDeviceId)
            {
                // Only Console-role render changes count, and only in default-device mode. With a
                // registry device, default changes are ignored.
                if ((dataFlow == DataFlow.Render) && (deviceRole == Role.Console) && (!bUseAlternativePlaybackDevice))
                {
                    UltrasonicJoin_Logger.UltrasonicJoinLog.Debug("Default Device Changed.");
                    TV_OFF_b = true;
                }
            }

            public void OnDeviceAdded(string deviceId)
            {
            }

            public void OnDeviceRemoved(string deviceId)
            {
            }

            public void OnDeviceStateChanged(string deviceId, NAudio.CoreAudioApi.DeviceState newState)
            {
                if ((newState == DeviceState.Active) && (AlternativePlaybackDeviceID.Contains(deviceId)))
                {
                    UltrasonicJoin_Logger.UltrasonicJoinLog.Debug("Playback Device found.");
                    TV_OFF_b = false;
                }
                if (((newState == DeviceState.Disabled) || (newState == DeviceState.Unplugged) || (newState == DeviceState.NotPresent)))
                {
                    if (AlternativePlaybackDeviceID.Contains(deviceId))
                    {
                        UltrasonicJoin_Logger.UltrasonicJoinLog.Debug("Playback Device disconnected.");
                        TV_OFF_b = true;
                    }
                }
            }

            /// <summary>
            /// Endpoint notifications need Windows Vista (major version 6) or later.
            /// </summary>
            public NotificationClientImplementation()
            {
                if (System.Environment.OSVersion.Version.Major < 6)
                {
                    throw new System.NotSupportedException("This functionality is only supported on Windows Vista or newer.");
                }
            }

            public void OnPropertyValueChanged(string deviceId, PropertyKey propertyKey)
            {
            }
        }

        /// <summary>
        /// Wraps a WAV stream and rewinds it at the end, so reads are always filled and playback
        /// runs until stopped.
        /// </summary>
        public class LoopStream : NAudio.Wave.WaveStream
        {
            public LoopStream(WaveStream sourceStream_t)
            {
                this.sourceStream = sourceStream_t;
            }
            private readonly WaveStream sourceStream;

            public override WaveFormat WaveFormat
            {
                get { return sourceStream.WaveFormat; }
            }

            public override long Length
            {
                get { return sourceStream.Length; }
            }

            public override long Position
            {
                get { return sourceStream.Position; }
                set { sourceStream.Position = value; }
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int totalBytesRead = 0;

                while (totalBytesRead < count)
                {
                    int bytesRead = sourceStream.Read(buffer, offset + totalBytesRead, count - totalBytesRead);
                    // Checked after every read, so a read that reaches the end is followed by one
                    // from offset 0.
                    if (Position >= Length)
                    {
                        Position = 0;
                    }
                    totalBytesRead += bytesRead;
                }
                return totalBytesRead;
            }

            /// <summary>
            /// Owns the source stream and disposes it.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                sourceStream.Dispose();
                base.Dispose(disposing);
            }
        }

    }
}
