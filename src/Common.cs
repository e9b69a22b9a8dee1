using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Talnoren.WinDACPUtility.ServiceManagers;

namespace Talnoren.WinDACPUtility
{
    /// <summary>
    /// Pairing state shared by the window and the service managers; the PIN and pairing code are
    /// picked once a run.
    /// </summary>
    public static class Common
    {
        static Random _random = new Random();

        public static readonly int PIN = _random.Next(10000);
        public static readonly ulong PairingCode = NewPairingCode();
        public static readonly string PairingCodeString = PairingCode.ToString("X16");
        public const string DeviceName = "WinDACPUtility";

        /// <summary>
        /// The port the HTTP listener got; the broadcasts publish it.
        /// </summary>
        public static int Port { get; set; }

        public static string PairedLibraryName { get; set; }
        public static string ComputerHostName { get; set; }
        public static string ComputerIPAddress { get; set; }
        public static int ComputerPort { get; set; }

        /// <summary>
        /// The port only needs showing when it is not the default DACP port.
        /// </summary>
        public static bool ShowPortNumber
        {
            get { return ComputerPort != 3689; }
        }

        public static event EventHandler<PairingUpdateEventArgs> PairingUpdate;

        public static void SendEventUpdate(PairingUpdateType type)
        {
            EventHandler<PairingUpdateEventArgs> handler = PairingUpdate;
            if (handler != null)
                handler(null, new PairingUpdateEventArgs(type));
        }

        static ulong NewPairingCode()
        {
            byte[] bytes = new byte[8];
            _random.NextBytes(bytes);
            return BitConverter.ToUInt64(bytes, 0);
        }

        /// <summary>
        /// The library sends the hex MD5 of the pairing code string followed by each PIN digit as a
        /// UTF-16LE character.
        /// </summary>
        public static bool IsValidPIN(string pairingCode)
        {
            if (string.IsNullOrEmpty(pairingCode))
                return false;
            List<byte> data = new List<byte>(Encoding.ASCII.GetBytes(PairingCodeString));
            data.AddRange(Encoding.Unicode.GetBytes(PIN.ToString("0000")));
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(data.ToArray());
                string expected = BitConverter.ToString(hash).Replace("-", "");
                return string.Equals(pairingCode, expected, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// One DMAP item: the four-letter tag, the value's length as a big-endian number, then the
        /// value.
        /// </summary>
        public static byte[] GetFormattedBytes(string tag, byte[] value)
        {
            List<byte> item = new List<byte>(Encoding.ASCII.GetBytes(tag));
            item.AddRange(GetBigEndianBytes((ulong)value.Length, 4));
            item.AddRange(value);
            return item.ToArray();
        }

        public static byte[] GetFormattedBytes(string tag, string value)
        {
            return GetFormattedBytes(tag, Encoding.UTF8.GetBytes(value));
        }

        public static byte[] GetFormattedBytes(string tag, ulong value)
        {
            return GetFormattedBytes(tag, GetBigEndianBytes(value, 8));
        }

        static byte[] GetBigEndianBytes(ulong value, int count)
        {
            byte[] bytes = new byte[count];
            for (int i = count - 1; i >= 0; i--)
            {
                bytes[i] = (byte)value;
                value >>= 8;
            }
            return bytes;
        }
    }
}
