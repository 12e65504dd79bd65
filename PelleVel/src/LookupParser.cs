/*
 * Turns a comma-separated lookup-table text file into a fixed-layout binary image that Main then
 * uploads like a firmware file. Parse first reads the whole text into a name, a description, two
 * correction factors and a list of numeric rows, using ParseLine for the number lines. It then
 * writes the image in one counter-driven loop: a 1024-byte header, a 1024-byte block holding the
 * correction factors, the first two values of every row, and 0xFF padding. With at most 5376 rows
 * the image is always 45056 bytes long.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace PelleVel
{
    class LookupParser
    {
        /// <summary>
        /// Size of the header block at the start of the image; bytes 39 to 1023 of it are 0xFF
        /// padding.
        /// </summary>
        private const int headerSize = 1024;
        /// <summary>
        /// Size of the block after the header; its first 8 bytes hold the two correction factors
        /// and the rest is 0xFF.
        /// </summary>
        private const int tempTblSize = 1024;

        /// <summary>
        /// Size of the table region after the two blocks; rows fill its start and 0xFF fills the
        /// rest, so 5376 rows of 8 bytes fill it exactly.
        /// </summary>
        private const int lutSize = 43008;

        public static void Parse(string inputFilename, string tempFilename)
        {
            TextReader tr = File.OpenText(inputFilename);
            BinaryWriter bw = new BinaryWriter(File.Open(tempFilename, FileMode.Create));

            string name = "";
            string desc = "";
            // Fixed values written to the header: mics at bytes 32-33, pwmlevel at 36-37 and
            // double_wide at byte 38, each 16-bit value low byte first.
            ushort mics = 2;
            ushort entries;
            UInt16 pwmlevel = 0x2;
            char double_wide = (char)1;

            float[] correction = new float[2];
            var parsedLine = new List<float[]>();
            bool running = true;

            // Input layout: line 0 gives the name from its second field, line 1 is ignored, line 2
            // gives the description from its second field, line 3 holds the two correction
            // factors, and every later line is a table row. Reading stops at a blank line or at end
            // of file.
            for (int i = 0; running; i++)
            {
                string line = tr.ReadLine();

                if (line != null)
                {
                    switch (i)
                    {
                        case 0:
                            name = line.Split(',')[1];
                            break;

                        case 1:
                            break;

                        case 2:
                            desc = line.Split(',')[1];
                            break;

                        case 3:
                            correction = ParseLine(line);
                            break;

                        default:
                            // Split always yields at least one field, so an empty array comes only
                            // from a blank or whitespace line, and that line ends the table.
                            var lineFloats = String.IsNullOrWhiteSpace(line) ? new float[0] : ParseLine(line);
                            if (lineFloats.Length == 0)
                            {
                                running = false;
                                break;
                            }
                            parsedLine.Add(lineFloats);
                            break;
                    }
                }
                else
                {
                    running = false;
                }
            }
            tr.Close();

            // Cast to ushort for the 16-bit header field; the loops below still use the list's
            // full Count.
            entries = (ushort)parsedLine.Count;
            int entry = 0;

            running = true;
            // Each pass normally writes one byte at offset i. The table branch writes four bytes
            // and advances i by four. In the correction block, the 4-byte floats at j 0 and 4 are
            // balanced by silent passes at j 1-3 and 5-7, so i is back in step with the bytes
            // written once that block ends.
            for (int i = 0; running; i++)
            {
                if (i < 16)
                {
                    // Write name.
                    if (i < name.Length)
                    {
                        // Each char is narrowed to its low byte. Names of 16 or more chars are cut
                        // to 16 bytes with no 0x00 terminator. Shorter ones get 0x00 and then 0xFF
                        // up to byte 15; for example, "ABC" gives 41 42 43 00 followed by twelve
                        // FF bytes.
                        bw.Write((byte)name[i]);
                    }
                    else if (i == name.Length)
                    {
                        bw.Write((byte)0x00);
                    }
                    else
                    {
                        bw.Write((byte)0xFF);
                    }
                }
                else if (i < 32)
                {
                    // Write description.
                    if (i - 16 < desc.Length)
                    {
                        // Same rule as the name, over bytes 16 to 31.
                        bw.Write((byte)desc[i - 16]);
                    }
                    else if (i - 16 == desc.Length)
                    {
                        bw.Write((byte)0x00);
                    }
                    else
                    {
                        bw.Write((byte)0xFF);
                    }
                }
                else if (i < 34)
                {
                    // Write microseconds used for Contrast.
                    if (i - 32 == 0)
                    {
                        // Low byte first, so mics 2 becomes 02 00.
                        bw.Write((byte)mics);
                    }
                    else
                    {
                        bw.Write((byte)(mics >> 8));
                    }
                }
                else if (i < 36)
                {
                    // Write number of entries in the table.
                    if (i - 34 == 0)
                    {
                        // Entry count low byte first; for example, 300 rows give 2C 01.
                        bw.Write((byte)entries);
                    }
                    else
                    {
                        bw.Write((byte)(entries >> 8));
                    }
                }
                else if (i < 38)
                {
                    // Write DAC count.
                    if (i - 36 == 0)
                    {
                        bw.Write((byte)pwmlevel);
                    }
                    else
                    {
                        bw.Write((byte)(pwmlevel >> 8));
                    }
                }
                else if (i < 39)
                {
                    // Write double wide flag.
                    bw.Write((byte)double_wide);
                }
                else if (i < headerSize)
                {
                    // Padded Space
                    bw.Write((byte)0xFF);
                }
                else
                {
                    // Correctional Factor
                    if (i < headerSize + tempTblSize)
                    {
                        int j = i - headerSize;
                        // j is the offset inside the correction block. At j 0 and 4 a 4-byte float
                        // is written in the machine's byte order from BitConverter. j 1-3 and 5-7
                        // write nothing because those bytes are already out, and j 8-1023 write
                        // 0xFF, which keeps the block at 1024 bytes.
                        switch (j)
                        {
                            case 0:
                                var corr_1 = BitConverter.GetBytes(correction[0]);
                                for (int k = 0; k < corr_1.Length; k++)
                                {
                                    bw.Write(corr_1[k]);
                                }
                                break;

                            case 4:
                                var corr_2 = BitConverter.GetBytes(correction[1]);
                                for (int k = 0; k < corr_2.Length; k++)
                                {
                                    bw.Write(corr_2[k]);
                                }
                                break;

                            default:
                                if (j <= 7)
                                {
                                    break;
                                }

                                bw.Write((byte)0xFF);
                                break;
                        }
                    }
                    else if (i < headerSize + tempTblSize + parsedLine.Count * 8)
                    {
                        // Table bytes are column-major: j is 0 for the first Count passes and 1
                        // for the next Count, while entry walks rows 0..Count-1 and wraps. With 3
                        // rows, offsets 0, 4 and 8 hold column 0 of rows 0-2, and offsets 12, 16
                        // and 20 hold column 1. Count is nonzero here, since with no rows this
                        // branch's range is empty.
                        int j = (i - headerSize - tempTblSize) / (parsedLine.Count * 4);

                        var tableData = BitConverter.GetBytes(parsedLine[entry][j]);

                        for (int k = 0; k < tableData.Length; k++)
                        {
                            bw.Write(tableData[k]);
                        }

                        entry++;
                        if (entry >= parsedLine.Count)
                        {
                            entry = 0;
                        }

                        // Together with the loop's own increment, this advances i by the four
                        // bytes just written.
                        i += 3;
                    }
                    else if (i < headerSize + tempTblSize + lutSize)
                    {
                        // Pads the table region up to lutSize; skipped entirely when the rows
                        // already fill or pass it.
                        bw.Write((byte)0xFF);
                    }
                    else
                    {
                        // Reached at offset 2048 plus the larger of the row bytes and lutSize, so
                        // more than 5376 rows make the image longer than 45056 bytes.
                        running = false;
                    }
                }
            }

            bw.Flush();
            bw.Close();
            bw.Dispose();
        }

        /// <summary>
        /// Converts every comma-separated field with Convert.ToSingle, which follows the current
        /// culture's number format. An empty field, as from a trailing comma, or any non-numeric
        /// text throws FormatException.
        /// </summary>
        private static float[] ParseLine(string line)
        {
            string[] lineArray = line.Split(',');
            float[] lineFloats = new float[lineArray.Length];

            for (int i = 0; i < lineArray.Length; i++)
            {
                lineFloats[i] = Convert.ToSingle(lineArray[i]);
            }

            return lineFloats;
        }
    }
}
