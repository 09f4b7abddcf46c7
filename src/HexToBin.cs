/*
 * Converts an Intel HEX file into a flat byte array starting at a given offset. A first pass finds
 * the highest address any data record reaches and sizes an image filled with 0xFF. A second pass
 * writes each data record's bytes into that image, and the part from startAddress onward is
 * returned. Both passes stop at the end-of-file record and apply extended segment address records.
 */
using System;
using System.Globalization;
using System.IO;

namespace NDIRSensorUpgradeHost
{
    internal static class HexToBin
    {
        public static byte[] ToBinByte(string hexPath, int startAddress)
        {
            int maxAddress = 0;
            int addressHigh = 0;
            string[] lines = File.ReadAllLines(hexPath);
            foreach (string rawLine in lines)
            {
                string line = rawLine.Trim();
                if (line.Length == 0)
                {
                    continue;
                }

                if (!line.StartsWith(":", StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("不是标准的 HEX 文件。");
                }

                string recordType = line.Substring(7, 2);
                // Matches an end-of-file record (zero length, address 0000, type 01), so later
                // lines are ignored.
                if (line.Substring(1, 8) == "00000001")
                {
                    break;
                }

                if (recordType == "02")
                {
                    // For an extended segment address record, the four hex digits times 16 become
                    // the base, so 1000 gives 0x10000 for the data records that follow.
                    addressHigh = int.Parse(line.Substring(9, 4), NumberStyles.HexNumber) * 16;
                    continue;
                }

                if (recordType != "00")
                {
                    continue;
                }

                int address = int.Parse(line.Substring(3, 4), NumberStyles.HexNumber);
                int length = int.Parse(line.Substring(1, 2), NumberStyles.HexNumber);
                // One past the record's last byte: length 0x10 at 0x0100 with base 0 gives 272.
                int total = address + length + addressHigh;
                if (total > maxAddress)
                {
                    maxAddress = total;
                }
            }

            // Throws when the data ends at or before the offset, since nothing would remain to
            // return.
            if (maxAddress <= startAddress)
            {
                throw new InvalidOperationException("HEX 数据长度小于偏移地址。");
            }

            byte[] image = new byte[maxAddress];
            // Bytes that no record covers keep 0xFF.
            for (int i = 0; i < image.Length; i++)
            {
                image[i] = 0xFF;
            }

            addressHigh = 0;
            foreach (string rawLine in lines)
            {
                string line = rawLine.Trim();
                if (line.Length == 0)
                {
                    continue;
                }

                if (line.Substring(1, 8) == "00000001")
                {
                    break;
                }

                string recordType = line.Substring(7, 2);
                if (recordType == "02")
                {
                    addressHigh = int.Parse(line.Substring(9, 4), NumberStyles.HexNumber) * 16;
                    continue;
                }

                if (recordType != "00")
                {
                    continue;
                }

                int address = int.Parse(line.Substring(3, 4), NumberStyles.HexNumber) + addressHigh;
                int length = int.Parse(line.Substring(1, 2), NumberStyles.HexNumber);
                int dataStart = 9;
                for (int i = 0; i < length; i++)
                {
                    // Each byte is one hex pair from column 9 on, and later records overwrite
                    // earlier ones at the same address.
                    image[address + i] = (byte)int.Parse(line.Substring(dataStart + i * 2, 2), NumberStyles.HexNumber);
                }
            }

            byte[] binary = new byte[maxAddress - startAddress];
            Buffer.BlockCopy(image, startAddress, binary, 0, binary.Length);
            return binary;
        }
    }
}
