/*
 * Checks the pairing hash and the pair reply bytes against expectations built independently of
 * Common. PairingHash builds the MD5 input byte by byte and prints lowercase hex. The DMAP test
 * spells out every tag, length and value of the /pair reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Talnoren.WinDACPUtility.Tests
{
    public class CommonTests
    {
        static string PairingHash(int pin)
        {
            List<byte> data = new List<byte>(Encoding.ASCII.GetBytes(Common.PairingCodeString));
            // Each digit becomes its ASCII byte and a zero byte, e.g. PIN 42 gives "0042" and 30
            // 00 30 00 34 00 32 00, the same as UTF-16LE.
            foreach (char digit in pin.ToString("0000"))
                data.AddRange(new byte[] { (byte)digit, 0 });
            byte[] hash = MD5.Create().ComputeHash(data.ToArray());
            return string.Concat(hash.Select(b => b.ToString("x2")));
        }

        [Fact]
        public void IsValidPIN_AcceptsOnlyTheHashOfThisRunsPIN()
        {
            Assert.True(Common.IsValidPIN(PairingHash(Common.PIN)));
            Assert.True(Common.IsValidPIN(PairingHash(Common.PIN).ToUpperInvariant()));
            // The modulo keeps the PIN in 0–9999 and makes it differ from the real one, e.g. 9999
            // wraps to 0.
            Assert.False(Common.IsValidPIN(PairingHash((Common.PIN + 1) % 10000)));
            Assert.False(Common.IsValidPIN(""));
            Assert.False(Common.IsValidPIN(null));
        }

        [Fact]
        public void PairReply_IsACmpaContainerOfBigEndianItems()
        {
            // Built the way HTTPManager answers /pair.
            List<byte> dataBytes = new List<byte>();
            dataBytes.AddRange(Common.GetFormattedBytes("cmpg", Common.PairingCode));
            dataBytes.AddRange(Common.GetFormattedBytes("cmnm", Common.DeviceName));
            dataBytes.AddRange(Common.GetFormattedBytes("cmty", "iPhone"));
            byte[] reply = Common.GetFormattedBytes("cmpa", dataBytes.ToArray());

            // BitConverter gives machine byte order; reversing it yields big-endian on a
            // little-endian machine.
            byte[] code = BitConverter.GetBytes(Common.PairingCode).Reverse().ToArray();
            // Outer length 52 is three 8-byte item headers plus 8, 14 and 6 value bytes: 24 + 28.
            byte[] expected = Encoding.ASCII.GetBytes("cmpa").Concat(new byte[] { 0, 0, 0, 52 })
                .Concat(Encoding.ASCII.GetBytes("cmpg")).Concat(new byte[] { 0, 0, 0, 8 }).Concat(code)
                .Concat(Encoding.ASCII.GetBytes("cmnm")).Concat(new byte[] { 0, 0, 0, 14 }).Concat(Encoding.ASCII.GetBytes("WinDACPUtility"))
                .Concat(Encoding.ASCII.GetBytes("cmty")).Concat(new byte[] { 0, 0, 0, 6 }).Concat(Encoding.ASCII.GetBytes("iPhone"))
                .ToArray();
            Assert.Equal(expected, reply);
        }
    }
}
