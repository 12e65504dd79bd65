using System.IO;

namespace PelleVel
{
    class CRC16
    {
        /// <summary>
        /// CRC-16/CCITT over all the stream's bytes: polynomial 0x1021, most significant bit first,
        /// starting from seed, no final XOR.
        /// </summary>
        public static ushort CRC_CalcBuffer(MemoryStream data, ushort seed)
        {
            ushort crc = seed;

            foreach (byte b in data.ToArray())
            {
                crc ^= (ushort)(b << 8);
                for (int i = 0; i < 8; i++)
                {
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
                }
            }

            return crc;
        }
    }
}
