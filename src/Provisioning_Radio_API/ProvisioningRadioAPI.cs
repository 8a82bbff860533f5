/*
 * Declares the native export that Program_Tx calls to write the WAV file it then plays. Both
 * strings are marshaled as ANSI.
 */
using System.Runtime.InteropServices;
using UltrasonicJoin_Logger;

namespace Provisioning_Radio_API
{
    class ProvisioningRadioAPI
    {
        [DllImport(@"Intel Unite Ultrasonic Join.dll", CharSet = CharSet.Ansi)]
        public static extern void CreateBeacon(eSampleRate fs, float _Volume, ePayLoadSize packet_Size, [MarshalAs(UnmanagedType.LPStr)] string PIN, [MarshalAs(UnmanagedType.LPStr)] string filename, eComMode ComMode);
    }
}
