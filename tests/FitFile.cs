using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace Tests
{
    /// <summary>Reads a FIT file from its bytes: checks its header and CRCs and gives its data
    /// messages as global message number and field values.</summary>
    static class FitFile
    {
        /// <summary>
        /// Same CRC-16 as the writer, taken over the first count bytes: 12 for the header CRC, or
        /// the header plus all records for the file CRC.
        /// </summary>
        static ushort Crc(byte[] bytes, int count)
        {
            ushort crc = 0;
            for (int i = 0; i < count; i++)
            {
                crc ^= bytes[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }
            return crc;
        }

        public static List<Tuple<int, Dictionary<int, long>>> Read(string path)
        {
            byte[] b = File.ReadAllBytes(path);
            Assert.Equal(14, b[0]);
            Assert.Equal(".FIT", Encoding.ASCII.GetString(b, 8, 4));
            Assert.Equal(Crc(b, 12), BitConverter.ToUInt16(b, 12));
            // Bytes 4 to 7 hold the records' length. The records run from 14 to end, and the file
            // CRC must be the last two bytes, so the file is exactly end + 2 long.
            int end = 14 + BitConverter.ToInt32(b, 4);
            Assert.Equal(end + 2, b.Length);
            Assert.Equal(Crc(b, end), BitConverter.ToUInt16(b, end));

            var definitions = new Dictionary<int, Tuple<int, List<Tuple<int, int>>>>();
            var messages = new List<Tuple<int, Dictionary<int, long>>>();
            int pos = 14;
            while (pos < end)
            {
                int header = b[pos++];
                // Bit 0x40 marks a definition, and the low four bits give the local type. pos is
                // already past the header, so pos + 2 is the global number and pos + 4 the field
                // count, then three bytes per field: number, size and base type.
                if ((header & 0x40) != 0)
                {
                    var fields = new List<Tuple<int, int>>();
                    for (int i = 0; i < b[pos + 4]; i++)
                    {
                        fields.Add(Tuple.Create((int)b[pos + 5 + 3 * i], (int)b[pos + 6 + 3 * i]));
                    }
                    definitions[header & 0x0F] = Tuple.Create((int)BitConverter.ToUInt16(b, pos + 2), fields);
                    pos += 5 + 3 * fields.Count;
                }
                else
                {
                    // A data message whose local type was never defined throws here.
                    var definition = definitions[header & 0x0F];
                    var values = new Dictionary<int, long>();
                    foreach (var field in definition.Item2)
                    {
                        long value = 0;
                        // Fields are little-endian, so the bytes are taken from last to first. For
                        // example, 0xFE 0x01 gives 0x01FE = 510.
                        for (int i = field.Item2 - 1; i >= 0; i--)
                        {
                            value = (value << 8) | b[pos + i];
                        }
                        values[field.Item1] = value;
                        pos += field.Item2;
                    }
                    messages.Add(Tuple.Create(definition.Item1, values));
                }
            }
            return messages;
        }
    }
}
