using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace NDIRSensorUpgradeHost.Tests
{
    public class FirmwareFileTests
    {
        [Fact]
        public void Crc32GivesTheCheckValueMostSignificantByteFirst()
        {
            // The expected bytes are the CRC-32 check value of "123456789", most significant byte
            // first. The upgrade frames put their CRC in this byte order, so reversing it breaks
            // every frame.
            byte[] data = Encoding.ASCII.GetBytes("123456789");

            Assert.Equal(new byte[] { 0xCB, 0xF4, 0x39, 0x26 }, new Crc32().ComputeBytes(data, data.Length));
        }

        [Fact]
        public void HexToBinKeepsBytesFromTheOffsetAndFillsGaps()
        {
            // The first record spans 0x1FFE to 0x2001, so only CC DD lie at or past the offset.
            // The type 02 record sets segment 0x0100, a base of 0x1000, which puts 11 22 at 0x2004
            // and leaves 0x2002 and 0x2003 to be filled with FF. The record after the end-of-file
            // record is ignored.
            string path = WriteHex(
                HexRecord(0x1FFE, 0x00, 0xAA, 0xBB, 0xCC, 0xDD),
                HexRecord(0x0000, 0x02, 0x01, 0x00),
                HexRecord(0x1004, 0x00, 0x11, 0x22),
                ":00000001FF",
                HexRecord(0x3000, 0x00, 0x99));

            Assert.Equal(new byte[] { 0xCC, 0xDD, 0xFF, 0xFF, 0x11, 0x22 }, HexToBin.ToBinByte(path, 0x2000));
        }

        [Fact]
        public void HexToBinRefusesLinesWithoutColonAndDataNotPastTheOffset()
        {
            // A line without a colon is refused even after a good record.
            string notHex = WriteHex(HexRecord(0x2000, 0x00, 0x01), "0000000000");
            // This record ends at 0x1FFF, so nothing reaches the 0x2000 offset.
            string belowOffset = WriteHex(HexRecord(0x1FFC, 0x00, 1, 2, 3, 4), ":00000001FF");

            Assert.Throws<InvalidOperationException>(() => HexToBin.ToBinByte(notHex, 0x2000));
            Assert.Throws<InvalidOperationException>(() => HexToBin.ToBinByte(belowOffset, 0x2000));
        }

        /// <summary>
        /// One Intel HEX record: length, address, type, data and the two's-complement checksum.
        /// </summary>
        internal static string HexRecord(int address, int type, params byte[] data)
        {
            // The casts keep only the low 16 bits of the address.
            byte[] record = new byte[] { (byte)data.Length, (byte)(address >> 8), (byte)address, (byte)type }.Concat(data).ToArray();
            // The checksum makes the record's bytes sum to zero; for 00 00 00 01 the sum is 1,
            // giving FF as in ":00000001FF".
            byte checksum = (byte)(-record.Sum(b => b));
            return ":" + BitConverter.ToString(record.Concat(new[] { checksum }).ToArray()).Replace("-", "");
        }

        internal static string WriteHex(params string[] lines)
        {
            string path = Path.Combine(Path.GetTempPath(), "ndir-iap-" + Guid.NewGuid().ToString("N") + ".hex");
            File.WriteAllLines(path, lines);
            return path;
        }
    }
}
