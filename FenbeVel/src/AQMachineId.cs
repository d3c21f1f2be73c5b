using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace FenbeVel
{
    /// <summary>Nhận dạng máy gửi lên máy chủ license.</summary>
    public static class AQMachineId
    {
        private static string _fingerprint;

        /// <summary>SHA-256 (hex) của MachineGuid của Windows; không có thì của tên máy.</summary>
        public static string Fingerprint => _fingerprint ??= Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes("FenbeVel|" + (ReadMachineGuid() ?? Environment.MachineName))));

        public static string MachineName => Environment.MachineName;

        public static string OsDescription => RuntimeInformation.OSDescription;

        private static string ReadMachineGuid()
        {
            try
            {
                return Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
