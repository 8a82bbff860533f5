/*
 * Holds shared enums and a static logging and registry helper used across the program. Debug and
 * Debug_Client each re-read the log settings from the current user's registry through
 * CheckLogKeys. They then echo the text to the console and append it, with a timestamp, to the hub
 * or client log file. The registry helpers read and write values under the current user or local
 * machine hive, and RegGetValue seeds missing values with its default.
 */
using System;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;
using System.Security.Principal;
using NAudio.CoreAudioApi;
using System.Threading.Tasks;
using NaudioPlayer;
using UltrasonicJoin_Tx;
using System.Security;

enum WindowsOSVersion { Windows7 = 1, Windows8 = 2, Windows10 = 3 }
enum eComMode { Mode0, Mode1, Mode2, Mode3 };
/// <summary>
/// Each value equals the payload size in bytes, so 0x14 is 20. Values are passed unchanged to the
/// native CreateBeacon call.
/// </summary>
enum ePayLoadSize { ePayLoadSizeUnknown = 0, ePayLoadSize8 = 0x08, ePayLoadSize16 = 0x10, 
    ePayLoadSize20 = 0x14, ePayLoadSize24 = 0x18, ePayLoadSize27 = 0x1B, ePayLoadSize32 = 0x20,
    ePayLoadSize37 = 37, ePayLoadSize64 = 64, ePayLoadSizeMax = 0x40};
/// <summary>
/// Values are the rates in hertz and are passed unchanged to CreateBeacon.
/// </summary>
enum eSampleRate { eSampleRate44100 = 44100, eSampleRate48000 = 48000, eSampleRate96000 = 96000 };

namespace UltrasonicJoin_Logger
{
    static class UltrasonicJoinLog
    {
        /// <summary>
        /// Rewritten from the registry on every Debug call, so a change to LogEnable takes effect
        /// without a restart.
        /// </summary>
        public static bool Log = true;
        public static string m_RecordPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "UltrasonicJoin");
        public static string UniteRegKey = @"Software\Intel\Unite";
        public static string WPCRegKey = @"Software\Intel\WPC";

        static string filename_hub;
        static string filename_client;

        /// <summary>
        /// Repeats str to exactly length characters. Example: "ab" with 5 doubles to "abab", stops
        /// because 8 &gt; 5, then adds "a" to give "ababa". A length not greater than str.Length
        /// just truncates.
        /// </summary>
        public static string ExpandString(string str, int length)
        {
            if (length <= str.Length) return str.Substring(0, length);
            while (str.Length * 2 <= length) str += str;
            if (str.Length < length) str += str.Substring(0, length - str.Length);
            return str;
        }

        /// <summary>
        /// Moves a file: it copies asynchronously, then deletes the source. CreateNew makes it
        /// throw when the destination already exists, before anything is copied.
        /// </summary>
        public static async Task CopyFileAsync(string sourceFile, string destinationFile)
        {
            using (var sourceStream = new FileStream(sourceFile, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.Asynchronous | FileOptions.SequentialScan))
            using (var destinationStream = new FileStream(destinationFile, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                await sourceStream.CopyToAsync(destinationStream);
                // The source handle must be closed before File.Delete, or the still-open handle
                // would block the deletion.
                sourceStream.Close();
                File.Delete(sourceFile);
                return;
            }
        }

        /// <summary>
        /// Opens the key read-only. A missing key or a missing value gives an empty string, and
        /// callers test the result's length.
        /// </summary>
        public static object RegGetValue_LocalMachine(string _Key, string _subval, object _defaultReturn)
        {
            object Value_t = null;
            using (RegistryKey rklm = Registry.LocalMachine.OpenSubKey(_Key, false))
            {
                if (rklm == null)
                {
                    return string.Empty;
                }
                Value_t = rklm.GetValue(_subval);
                if (Value_t == null)
                {
                    return string.Empty;
                }
            }
            return Value_t;
        }
        public static bool RegSetValue_LocalMachine(string _Key, string _subval, object _value)
        {
            // CreateSubKey creates any missing part of the path before the value is written.
            using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(_Key, Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                // Save the value
                key.SetValue(_subval, _value);
                return true;
            }
        }


        /// <summary>
        /// CreateSubKey makes sure the key exists. When the value is missing, _defaultReturn is
        /// written there and returned, so the first read seeds the registry. Example: a missing
        /// CurrentPin with default "------" stores that string and returns it.
        /// </summary>
        public static object RegGetValue(string _Key, string _subval, object _defaultReturn)
        {
            object Value_t = null;
            using (RegistryKey rkcu = Registry.CurrentUser.CreateSubKey(_Key))
            {
                Value_t = rkcu.GetValue(_subval);
                if (Value_t == null)
                {
                    RegSetValue(_Key, _subval, _defaultReturn);
                }
            }
            if (Value_t == null)
            {
                return _defaultReturn;
            }
            return Value_t;
        }
        public static bool RegSetValue(string _Key, string _subval, object _value)
        {
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(_Key, Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                // Save the value
                key.SetValue(_subval, _value);
                return true;
            }
        }

        /// <summary>
        /// Resets the path and flag to their defaults first. The LogPath and LogEnable values under
        /// the WPC key then override them.
        /// </summary>
        public static void CheckLogKeys(ref bool _Log, ref string _Path)
        {

            _Path = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "UltrasonicJoin");
            _Log = true;
            using (Registry.CurrentUser.CreateSubKey(WPCRegKey))
            {
            }
            RegistryKey WPCRegistry = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(WPCRegKey, true);
            if ((WPCRegistry.GetValue("LogPath") != null))
            {
                try
                {
                    // The folder name is appended to LogPath. If creating the folder throws, the
                    // default path set above stays in place.
                    string m_RecordPath_t = System.IO.Path.Combine((string)WPCRegistry.GetValue("LogPath"), "UltrasonicJoin");
                    if (Directory.Exists(m_RecordPath_t) == false)
                    {
                        Directory.CreateDirectory(m_RecordPath_t);
                    }
                    _Path = m_RecordPath_t;
                }
                catch (Exception)
                {
                }
            }
            else
            {
                // Seeds LogPath with the application data folder, so the next call resolves to the
                // same folder as the default.
                WPCRegistry.SetValue("LogPath", System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData));
            }
            if ((WPCRegistry.GetValue("LogEnable") != null))
            {
                // LogEnable must be a DWORD. Zero turns logging off and any other value turns it
                // on.
                _Log = ((int)WPCRegistry.GetValue("LogEnable") == 0 ? false : true);
            }
            WPCRegistry.Close();
            return;
        }

        public static void Debug(string TextToAdd)
        {
            // Passing the static fields by ref lets every call refresh them from the registry.
            CheckLogKeys(ref Log, ref m_RecordPath);
            if (Log == true)
            {
                Console.WriteLine(TextToAdd);
                TextToAdd = TextToAdd.Insert(0, "[" + DateTime.Now.ToString() + "]: ");
                // The folder is created here because File.AppendText does not create missing
                // directories.
                if (System.IO.Directory.Exists(m_RecordPath) == false)
                {
                    System.IO.Directory.CreateDirectory(m_RecordPath);
                }
                filename_hub = m_RecordPath + @"/UltrasonicJoin_Hub.log";
                using (StreamWriter outputFile = File.AppendText(filename_hub))
                {
                    outputFile.WriteLine(TextToAdd);
                }
            }
        }

        public static void Debug_Client(string TextToAdd)
        {
            CheckLogKeys(ref Log, ref m_RecordPath);
            if (Log == true)
            {
                Console.WriteLine(TextToAdd);
                TextToAdd = TextToAdd.Insert(0, "[" + DateTime.Now.ToString() + "]: ");
                if (System.IO.Directory.Exists(m_RecordPath) == false)
                {
                    System.IO.Directory.CreateDirectory(m_RecordPath);
                }
                filename_client = m_RecordPath + @"/UltrasonicJoin_Client.log";
                using (StreamWriter outputFile = File.AppendText(filename_client))
                {
                    outputFile.WriteLine(TextToAdd);
                }
            }
        }
    }
}
