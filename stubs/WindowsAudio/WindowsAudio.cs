// Stand-in for the Windows audio device layer (WinMM WaveOut and the Core Audio endpoints) that
// NAudio.WinMM and NAudio.Wasapi bind on Windows. None of it exists here, so this one has no sound
// hardware: the render endpoints are the lines "State|Friendly name" of devices.txt in the folder
// named by WINDOWS_AUDIO_DIR (unset: a WindowsAudio folder in the temp folder), and a playing
// WaveOutEvent writes its audio to "<that folder>/<friendly name>.wav".
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;

namespace NAudio.CoreAudioApi.Interfaces
{
    public interface IMMNotificationClient
    {
        void OnDeviceStateChanged(string deviceId, DeviceState newState);
        void OnDeviceAdded(string pwstrDeviceId);
        void OnDeviceRemoved(string deviceId);
        void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId);
        void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key);
    }
}

namespace NAudio.CoreAudioApi
{
    public enum DataFlow { Render, Capture, All }
    public enum Role { Console, Multimedia, Communications }
    [Flags]
    public enum DeviceState { Active = 1, Disabled = 2, NotPresent = 4, Unplugged = 8 }
    public struct PropertyKey { }

    public class AudioEndpointVolume
    {
        public bool Mute { get; set; }
        public float MasterVolumeLevelScalar { get; set; } = 1.0f;
    }

    public class MMDevice
    {
        // Kept per endpoint ID for the life of the process, as Windows keeps them per endpoint.
        static readonly Dictionary<string, AudioEndpointVolume> volumes = new Dictionary<string, AudioEndpointVolume>();

        internal MMDevice(DeviceState state, string friendlyName)
        {
            State = state;
            FriendlyName = friendlyName;
            // Hex digits between braces: stable across reads, and no ID is a substring of another.
            ID = "{" + BitConverter.ToString(Encoding.UTF8.GetBytes(friendlyName)).Replace("-", "") + "}";
        }

        public string FriendlyName { get; }
        public string ID { get; }
        public DeviceState State { get; }

        public AudioEndpointVolume AudioEndpointVolume
        {
            get
            {
                lock (volumes)
                {
                    if (!volumes.TryGetValue(ID, out var volume)) volumes[ID] = volume = new AudioEndpointVolume();
                    return volume;
                }
            }
        }

        internal static string Folder => Environment.GetEnvironmentVariable("WINDOWS_AUDIO_DIR") ?? Path.Combine(Path.GetTempPath(), "WindowsAudio");

        /// <summary>Every endpoint of devices.txt, read afresh.</summary>
        internal static List<MMDevice> ReadAll()
        {
            string file = Path.Combine(Folder, "devices.txt");
            if (!File.Exists(file)) return new List<MMDevice>();
            return File.ReadAllLines(file).Select(line => line.Split(new[] { '|' }, 2)).Where(parts => parts.Length == 2)
                .Select(parts => new MMDevice((DeviceState)Enum.Parse(typeof(DeviceState), parts[0].Trim()), parts[1].Trim())).ToList();
        }

        internal static List<MMDevice> Active() => ReadAll().Where(device => device.State == DeviceState.Active).ToList();

        /// <summary>The first Active endpoint is the default for every role; null when there is none.</summary>
        internal static MMDevice Default(List<MMDevice> all) => all.FirstOrDefault(device => device.State == DeviceState.Active);
    }

    public class MMDeviceCollection : IEnumerable<MMDevice>
    {
        readonly List<MMDevice> devices;
        internal MMDeviceCollection(List<MMDevice> devices) { this.devices = devices; }
        public int Count => devices.Count;
        public MMDevice this[int index] => devices[index];
        public IEnumerator<MMDevice> GetEnumerator() => devices.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MMDeviceEnumerator
    {
        static readonly List<IMMNotificationClient> clients = new List<IMMNotificationClient>();
        static Thread poller;

        /// <summary>
        /// Capture gives an empty collection here, and All gives only the lines of devices.txt, all
        /// of them render endpoints; Windows also lists capture endpoints.
        /// </summary>
        public MMDeviceCollection EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState dwStateMask) =>
            new MMDeviceCollection(dataFlow == DataFlow.Capture ? new List<MMDevice>() : MMDevice.ReadAll().Where(device => (device.State & dwStateMask) != 0).ToList());

        /// <summary>Throws as Windows answers E_NOTFOUND when no endpoint is Active.</summary>
        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role) =>
            MMDevice.Default(MMDevice.ReadAll()) ?? throw new COMException("Element not found.", unchecked((int)0x80070490));

        /// <summary>
        /// In this stub the callbacks come from one background thread that rereads devices.txt
        /// every 100 ms, so a change reaches clients up to about that late. OnDeviceRemoved and
        /// OnPropertyValueChanged are never raised here, unlike Windows, which raises them itself.
        /// </summary>
        public int RegisterEndpointNotificationCallback(IMMNotificationClient client)
        {
            lock (clients)
            {
                clients.Add(client);
                if (poller == null)
                {
                    poller = new Thread(Poll) { IsBackground = true };
                    poller.Start();
                }
            }
            return 0;
        }

        public int UnregisterEndpointNotificationCallback(IMMNotificationClient client)
        {
            lock (clients) clients.Remove(client);
            return 0;
        }

        /// <summary>Polls devices.txt while any client is registered and tells them what changed.</summary>
        static void Poll()
        {
            List<MMDevice> before = MMDevice.ReadAll();
            while (true)
            {
                Thread.Sleep(100);
                IMMNotificationClient[] listeners;
                lock (clients)
                {
                    if (clients.Count == 0) { poller = null; return; }
                    listeners = clients.ToArray();
                }
                List<MMDevice> after = MMDevice.ReadAll();
                var events = new List<Action<IMMNotificationClient>>();
                foreach (MMDevice device in after)
                {
                    MMDevice old = before.FirstOrDefault(b => b.ID == device.ID);
                    if (old == null) events.Add(client => client.OnDeviceAdded(device.ID));
                    if (old?.State != device.State) events.Add(client => client.OnDeviceStateChanged(device.ID, device.State));
                }
                // A removed line counts as NotPresent.
                foreach (MMDevice device in before.Where(b => b.State != DeviceState.NotPresent && !after.Any(a => a.ID == b.ID)))
                    events.Add(client => client.OnDeviceStateChanged(device.ID, DeviceState.NotPresent));
                string defaultId = MMDevice.Default(after)?.ID;
                if (defaultId != MMDevice.Default(before)?.ID)
                    foreach (Role role in Enum.GetValues(typeof(Role)))
                        events.Add(client => client.OnDefaultDeviceChanged(DataFlow.Render, role, defaultId));
                before = after;
                foreach (var raise in events)
                    foreach (var client in listeners)
                    {
                        // COM turns a callback's exception into an HRESULT that nobody reads.
                        try { raise(client); } catch (Exception) { }
                    }
            }
        }
    }
}

namespace NAudio.Wave
{
    using NAudio.CoreAudioApi;

    public struct WaveOutCapabilities
    {
        public string ProductName { get; internal set; }
    }

    public static class WaveOut
    {
        /// <summary>One WaveOut device per Active endpoint.</summary>
        public static int DeviceCount => MMDevice.Active().Count;

        /// <summary>WinMM cuts product names to 31 characters.</summary>
        public static WaveOutCapabilities GetCapabilities(int devNumber)
        {
            string name = MMDevice.Active()[devNumber].FriendlyName;
            return new WaveOutCapabilities { ProductName = name.Length > 31 ? name.Substring(0, 31) : name };
        }
    }

    public class WaveOutEvent : IWavePlayer
    {
        IWaveProvider source;
        Thread pump;
        volatile bool ending;

        /// <summary>-1 is the default endpoint, n the n-th Active one.</summary>
        public int DeviceNumber { get; set; } = -1;
        /// <summary>
        /// DesiredLatency is ignored in this stub, unlike NAudio, which sizes its buffers from it;
        /// the pump here always moves a tenth of a second per pass.
        /// </summary>
        public int DesiredLatency { get; set; } = 300;
        public float Volume { get; set; } = 1.0f;
        public PlaybackState PlaybackState { get; private set; } = PlaybackState.Stopped;
        public WaveFormat OutputWaveFormat => source.WaveFormat;
        public event EventHandler<StoppedEventArgs> PlaybackStopped;

        public void Init(IWaveProvider waveProvider) { source = waveProvider; }

        /// <summary>Recreates the endpoint's .wav and pulls 16-bit audio into it at real-time pace.</summary>
        public void Play()
        {
            if (pump != null) return;
            MMDevice endpoint = DeviceNumber < 0 ? new MMDeviceEnumerator().GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia) : MMDevice.Active()[DeviceNumber];
            var writer = new WaveFileWriter(Path.Combine(MMDevice.Folder, endpoint.FriendlyName + ".wav"), source.WaveFormat);
            AudioEndpointVolume level = endpoint.AudioEndpointVolume;
            ending = false;
            pump = new Thread(() =>
            {
                var buffer = new byte[source.WaveFormat.AverageBytesPerSecond / 10 / source.WaveFormat.BlockAlign * source.WaveFormat.BlockAlign];
                using (writer)
                    while (!ending)
                    {
                        // In this stub a source that returns 0 bytes does not end playback,
                        // whereas NAudio's WaveOutEvent stops and raises PlaybackStopped once the
                        // source runs out.
                        int read = source.Read(buffer, 0, buffer.Length);
                        float scale = level.Mute ? 0 : level.MasterVolumeLevelScalar * Volume;
                        for (int i = 0; i + 1 < read; i += 2)
                            BitConverter.GetBytes((short)(BitConverter.ToInt16(buffer, i) * scale)).CopyTo(buffer, i);
                        writer.Write(buffer, 0, read);
                        writer.Flush();
                        Thread.Sleep(100);
                    }
            }) { IsBackground = true };
            pump.Start();
            PlaybackState = PlaybackState.Playing;
        }

        void End(PlaybackState state)
        {
            if (pump == null) return;
            ending = true;
            pump.Join();
            pump = null;
            PlaybackState = state;
        }

        public void Pause() => End(PlaybackState.Paused);

        public void Stop()
        {
            if (pump == null) return;
            End(PlaybackState.Stopped);
            PlaybackStopped?.Invoke(this, new StoppedEventArgs());
        }

        public void Dispose() => Stop();
    }
}
