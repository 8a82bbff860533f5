using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using UltrasonicJoin_Logger;
using UltrasonicJoin_Tx;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UltrasonicJoin.Tests
{
    /// <summary>
    /// Each test starts from a clean audio folder and log folder and from the transmitter's
    /// settings unset, but for LogPath and a valid CurrentPin.
    /// </summary>
    public abstract class HubTest : IDisposable
    {
        internal static readonly string Audio = Environment.GetEnvironmentVariable("WINDOWS_AUDIO_DIR");
        internal static readonly string Logs = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "logs");
        internal static readonly string Beacon = Path.Combine(Logs, "UltrasonicJoin", "UltrasonicJoinHub.wav");
        internal static readonly string HubLog = Path.Combine(Logs, "UltrasonicJoin", "UltrasonicJoin_Hub.log");
        Thread loop;

        protected HubTest()
        {
            Directory.CreateDirectory(Audio);
            foreach (string file in Directory.GetFiles(Audio)) File.Delete(file);
            if (Directory.Exists(Logs)) Directory.Delete(Logs, true);
            using (RegistryKey machine = Registry.LocalMachine.CreateSubKey(UltrasonicJoinLog.WPCRegKey))
                foreach (string name in new[] { "Volume", "PCVolume", "PlaybackDevice" }) machine.DeleteValue(name, false);
            using (RegistryKey user = Registry.CurrentUser.CreateSubKey(UltrasonicJoinLog.WPCRegKey))
            {
                user.SetValue("LogPath", Logs);
                user.DeleteValue("LogEnable", false);
            }
            SetPin("123-456");
        }

        /// <summary>
        /// Publishes the PIN as the hub does. The trailing separator gives this key a handle of its
        /// own in Mono's registry emulation, which confuses two open keys of one name on two threads.
        /// </summary>
        internal static void SetPin(string pin)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UltrasonicJoinLog.UniteRegKey + @"\"))
                key.SetValue("CurrentPin", pin);
        }

        /// <summary>Replaces devices.txt at once, so the stand-in never reads it half written.</summary>
        internal static void Devices(params string[] lines)
        {
            string file = Path.Combine(Audio, "devices.txt");
            File.WriteAllLines(file + ".new", lines);
            if (File.Exists(file)) File.Replace(file + ".new", file, null);
            else File.Move(file + ".new", file);
        }

        /// <summary>Bytes played so far on an endpoint: the size of its .wav.</summary>
        internal static long Played(string endpoint)
        {
            var file = new FileInfo(Path.Combine(Audio, endpoint + ".wav"));
            return file.Exists ? file.Length : 0;
        }

        internal static int Logged(string line)
        {
            try
            {
                using (var reader = new StreamReader(new FileStream(HubLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    return reader.ReadToEnd().Split('\n').Count(l => l.EndsWith("]: " + line));
            }
            catch (IOException) { return 0; }
        }

        internal static void WaitFor(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.Elapsed.TotalSeconds < 20, "timed out");
                Thread.Sleep(50);
            }
        }

        /// <summary>Runs Play_Loop on a thread of its own, as the plugin does.</summary>
        protected void Start()
        {
            loop = new Thread(() => Program_Tx.Play_Loop(new[] { " " }));
            loop.Start();
        }

        protected void Stop()
        {
            Program_Tx.Stop_Loop();
            Assert.True(loop.Join(10000), "Play_Loop did not return");
            loop = null;
        }

        public void Dispose()
        {
            Program_Tx.Stop_Loop();
            loop?.Join(10000);
        }
    }
}
