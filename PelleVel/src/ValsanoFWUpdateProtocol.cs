/*
 * Frames commands for the device's update mode and parses its three-byte replies over a SerialPort
 * that Program owns. SendCommand either sends the text reset sequence that enters upload mode, or
 * builds a binary frame bounded by 0x0C and 0x1B around a packet number, length, payload and
 * checksum. ReceiveResponse hunts for a 0x0C, status, 0x1B frame and maps it to OK, error or
 * timeout. The packet number is instance state, so one instance serves the whole upload and data
 * packets must be sent in order.
 */
using System;
using System.Linq;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace PelleVel
{
    class ValsanoFWUpdateProtocol
    {
        /// <summary>
        /// Frame delimiters shared by sent packets and received replies.
        /// </summary>
        const byte startChar = 0x0C;
        const byte endChar = 0x1B;

        public enum Cmd
        {
            CMD_START_APP_UPLOAD = 0x0001,
            CMD_APP_DATA_PACKET = 0x0002,
            CMD_APP_UPLOAD_DONE = 0x0003,
            /// <summary>
            /// CMD_INVALID, like any unlisted value, makes SendCommand send nothing.
            /// </summary>
            CMD_INVALID = 0xFF00,
        };

        public enum Resp
        {
            RESP_OK,
            RESP_TIMEOUT,
            RESP_ERROR,
        };

        /// <summary>
        /// Parser states for ReceiveResponse: hunting for the start byte, taking the status byte,
        /// checking the end byte, then done or timed out.
        /// </summary>
        private enum RespState
        {
            RESP_STARTCHAR,
            RESP_STATUS,
            RESP_ENDCHAR,
            RESP_GOOD,
            RESP_TIMEOUT,
        };

        /// <summary>
        /// Milliseconds to wait between the reset text and the mode letter.
        /// </summary>
        const int resetDelay = 100;

        private SerialPort valsanoSerialPort;

        /// <summary>
        /// Number for the next data frame. It starts at 0, rises by one per data packet, wraps
        /// after 65535, and is reset only by CMD_APP_UPLOAD_DONE.
        /// </summary>
        private ushort index;
        private bool inLUT;

        public MemoryStream getRespData()
        {
            return respData;
        }

        private MemoryStream respData = new MemoryStream();
        public ValsanoFWUpdateProtocol(SerialPort _serialPort, bool _inLUT)
        {
            valsanoSerialPort = _serialPort;
            inLUT = _inLUT;
        }

        /// <summary>
        /// data is used only by CMD_APP_DATA_PACKET and may be null for the other commands. The
        /// call returns once SerialPort.Write has finished, or throws when the write times out.
        /// </summary>
        public void SendCommand(Cmd cmd, MemoryStream data)
        {
            // Stream a command to the serial port
            MemoryStream stream = new MemoryStream();

            switch (cmd)
            {
                case Cmd.CMD_APP_DATA_PACKET:
                    // Frame layout, with multi-byte fields high byte first: 0x0C, packet number
                    // (2), payload length (2), payload, checksum (2), 0x1B. A 1024-byte payload
                    // sent as packet 5 starts 0C 00 05 04 00, and its frame is 1032 bytes.
                    using (var bw = new BinaryWriter(stream))
                    {
                        // Start byte
                        bw.Write(startChar);

                        // Packet number
                        bw.Write((byte)(index >> 8));
                        bw.Write((byte)(index));

                        // Number of data bytes
                        bw.Write((byte)(data.Length >> 8));
                        bw.Write((byte)(data.Length));

                        // Data bytes
                        bw.Write(data.ToArray());

                        // Checksum from CRC16.CRC_CalcBuffer over the payload stream with starting
                        // value 0xFFFF; it is sent high byte first.
                        ushort crc16 = CRC16.CRC_CalcBuffer(data, 0xFFFF);

                        // CRC Bytes
                        bw.Write((byte)(crc16 >> 8));
                        bw.Write((byte)(crc16));

                        // End byte
                        bw.Write(endChar);

                        valsanoSerialPort.Write(stream.ToArray(), 0, (int)stream.Length);
                    }

                    // Counted only after the frame is written, so a write that throws leaves the
                    // number unchanged.
                    index++;
                    break;

                case Cmd.CMD_START_APP_UPLOAD:
                    // Text goes out through the port's string encoding: the reset text, then a
                    // wait of resetDelay, then L for a lookup table or F for firmware.
                    valsanoSerialPort.Write("rst\r");
                    Thread.Sleep(resetDelay);
                    if (inLUT)
                    {
                        valsanoSerialPort.Write("L\r");
                    }
                    else
                    {
                        valsanoSerialPort.Write("F\r");
                    }
                    break;

                case Cmd.CMD_APP_UPLOAD_DONE:
                    // BinaryWriter writes these 16-bit fields low byte first, unlike the data
                    // frame. All three are zero, so the 8-byte frame is 0C 00 00 00 00 00 00 1B
                    // either way.
                    index = 0;
                    using (var bw = new BinaryWriter(stream))
                    {
                        // Start byte
                        bw.Write(startChar);

                        // Packet number
                        bw.Write(index);

                        // Number of data bytes
                        bw.Write((UInt16)0x00);
                        
                        // CRC Byte
                        bw.Write((UInt16)0x00);

                        // End byte
                        bw.Write(endChar);

                        valsanoSerialPort.Write(stream.ToArray(), 0, (int)stream.Length);
                    }

                    break;

                default:
                    break;
            }

            return;
        }

        /// <summary>
        /// Returns after one valid 0x0C, status, 0x1B frame or after the first failed read. Bytes
        /// outside a frame are skipped, so a steady stream of bytes with no valid frame keeps it
        /// reading.
        /// </summary>
        public Resp ReceiveResponse()
        {
            bool running = true;
            byte status = 0;
            RespState state = RespState.RESP_STARTCHAR;

            while (running)
            {
                byte rx = 0;
                try
                {
                    // Any read exception, usually a TimeoutException after ReadTimeout, ends the
                    // loop as a timeout; the switch below then falls to its default case.
                    rx = (byte)valsanoSerialPort.ReadByte();
                }
                catch
                {
                    running = false;
                    state = RespState.RESP_TIMEOUT;
                }

                switch (state)
                {
                    case RespState.RESP_STARTCHAR:
                        if (rx == startChar)
                        {
                            state = RespState.RESP_STATUS;
                        }
                        break;
                    case RespState.RESP_STATUS:
                        status = rx;
                        state = RespState.RESP_ENDCHAR;
                        break;
                    case RespState.RESP_ENDCHAR:
                        if (rx == endChar)
                        {
                            state = RespState.RESP_GOOD;
                            running = false;
                        }
                        else
                        {
                            // The byte that failed the end check is not tested again as a start
                            // byte, so 0C 05 0C 00 1B yields no frame.
                            state = RespState.RESP_STARTCHAR;
                        }
                        break;
                    default:
                        break;
                }
            }

            // A timeout wins over any status already read. Otherwise only bit 7 of the status
            // decides: 0x00-0x7F means OK, and 0x80-0xFF, such as 0x81, means error.
            if (state == RespState.RESP_TIMEOUT)
            {
                return Resp.RESP_TIMEOUT;
            }
            else if ((status & 0x80) == 0x00)
            {
                return Resp.RESP_OK;
            }
            return Resp.RESP_ERROR;
        }
    }
}
