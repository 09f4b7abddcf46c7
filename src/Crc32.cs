/*
 * Computes standard reflected CRC-32 over the first count bytes of a buffer, using a 256-entry
 * table the constructor builds once.
 */
namespace NDIRSensorUpgradeHost
{
    internal sealed class Crc32
    {
        private readonly uint[] table = new uint[256];

        public Crc32()
        {
            for (uint i = 0; i < table.Length; i++)
            {
                uint value = i;
                for (int j = 0; j < 8; j++)
                {
                    // Shifts right eight times, XORing in the polynomial whenever the dropped bit
                    // was 1.
                    value = (value & 1) != 0 ? 0xEDB88320 ^ (value >> 1) : value >> 1;
                }

                table[i] = value;
            }
        }

        public byte[] ComputeBytes(byte[] buffer, int count)
        {
            uint crc = 0xFFFFFFFF;
            for (int i = 0; i < count; i++)
            {
                crc = table[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
            }

            crc = crc ^ 0xFFFFFFFF;
            // Most significant byte first: input "123456789" yields CB F4 39 26.
            return new byte[]
            {
                (byte)((crc >> 24) & 0xFF),
                (byte)((crc >> 16) & 0xFF),
                (byte)((crc >> 8) & 0xFF),
                (byte)(crc & 0xFF)
            };
        }
    }
}
