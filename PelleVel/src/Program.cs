/*
 * Console tool that uploads a firmware image or a lookup table to a device over a serial port.
 * Main reads the switches and opens the port at 115200 baud 8N1. It takes a binary image straight
 * from a .bin file, or converts the input into a temporary file, using LookupParser for tables or
 * srec_cat for Intel hex. It then drives a state loop over ValsanoFWUpdateProtocol: send the start
 * command, retry while no reply arrives, send 1024-byte packets one reply at a time, and read the
 * final reply. Main leaves through Shutdown, which releases the shared static reader, temporary
 * file and port.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Ports;
using System.Diagnostics;
using CommandLine;
using CommandLine.Text;
using System.Runtime.InteropServices;


namespace PelleVel
{
    /// <summary>
    /// States of the upload loop in Main; a *_CMD state sends one command, and a *_RESP state reads
    /// one reply and picks the next state.
    /// </summary>
    enum FWUPState
    {
        FWUP_INIT,

        FWUP_START_CMD,
        FWUP_START_RESP,

        FWUP_SEND_DATA_CMD,
        FWUP_SEND_DATA_RESP,
        FWUP_UPLOAD_DONE_CMD,
        FWUP_UPLOAD_DONE_RESP,

        FWUP_EXIT,
    };

    class Program
    {
        /// <summary>
        /// Static so that Shutdown can release them from any exit point. firmwareFile stays null
        /// until an image is opened, and outputFilename is the path of the converted temporary
        /// image.
        /// </summary>
        private static BinaryReader firmwareFile = null;
        private static SerialPort serialPort;
        private static String outputFilename = "";
        /// <summary>
        /// Win32 call that writes the 8.3 short form of a path into the given buffer; used below on
        /// the temp folder.
        /// </summary>
        [DllImport("kernel32")]
        public static extern int GetShortPathName(
           string lpszLongPath,
           System.Text.StringBuilder lpszShortPath,
           int bufSize);

        [DllImport("kernel32")]
        public static extern int GetLongPathName(
           string lpszShortPath,
           System.Text.StringBuilder lpszLongPath,
           int bufSize);

        static void Main(string[] args)
        {
            string sTemp = "";
            System.Text.StringBuilder shortPath = new System.Text.StringBuilder(255);

            long startTime = 0;

            Options options = new Options();
            FWUPState state = FWUPState.FWUP_INIT;
            bool inLUT = false;
            serialPort = new SerialPort();
            
            // The temporary image has a fixed name in the temp folder, so a leftover from an
            // earlier run is overwritten by conversion or deleted by Shutdown.
            sTemp = System.IO.Path.GetTempPath();
            GetShortPathName(sTemp, shortPath, shortPath.Capacity);
            sTemp = shortPath.ToString();
            outputFilename = System.IO.Path.Combine(sTemp, "valsanoOut.bin");
            serialPort.Parity = Parity.None;
            serialPort.BaudRate = 115200;
            serialPort.DataBits = 8;
            serialPort.StopBits = StopBits.One;
            serialPort.Handshake = Handshake.None;
            // Write timeout in milliseconds; read timeouts are set per state in the loop below.
            serialPort.WriteTimeout = 50000;

            // When parsing fails, the library's default parser has already printed its help text,
            // and Shutdown exits with code 1, so nothing below runs.
            if (CommandLine.Parser.Default.ParseArguments<Options>(args).WithParsed(parsed => options = parsed).Tag != ParserResultType.Parsed)
            {
                Shutdown(1);
            }

            // A missing -l means firmware. An unknown value only sets the exit state, so the port
            // and image are still opened; the loop then goes straight to the key wait and exits
            // with code 0.
            if (options.location == null)
            {
                inLUT = false;
            }
            else if (options.location == "L")
            {
                inLUT = true;
            }
            else if (options.location == "F")
            {
                inLUT = false;
            }
            else
            {
                Console.WriteLine("Error: Invalid -l switch.");
                state = FWUPState.FWUP_EXIT;
            }

            try
            {
                // Any failure naming or opening the port, such as an unknown name or a port
                // already in use, ends the run with code 1.
                serialPort.PortName = options.CommPortNumber;
                serialPort.Open();
            }
            catch
            {
                Console.WriteLine("Invalid Comm Port");
                Shutdown(1);
            }

            try
            {
                // Only a name ending in lowercase .bin is sent as is, whatever -l says; -l then
                // only picks the letter sent with the start command. All other names, including
                // .BIN, go through a converter.
                if (isBinary(options.FirmwareFilename))
                {
                    // Resets attributes such as read-only before the file is opened.
                    File.SetAttributes(options.FirmwareFilename, FileAttributes.Normal);
                    firmwareFile = new BinaryReader(File.Open(options.FirmwareFilename, FileMode.Open));
                }
                else
                {
                    if (inLUT)
                    {
                        Console.WriteLine("Lookup table specified. Converting file...");
                        LookupParser.Parse(options.FirmwareFilename, outputFilename);
                    }
                    else
                    {
                        Console.WriteLine("Intel hex file detected. Converting Firmware...");
                        ConvertHex(options.FirmwareFilename, outputFilename);
                    }
                    // Both converters write to outputFilename. If srec_cat produced no file, this
                    // open throws FileNotFoundException and the run ends through the first catch
                    // below.
                    firmwareFile = new BinaryReader(File.Open(outputFilename, FileMode.Open));
                    Console.WriteLine("Conversion Succeded");
                }
            }
            catch (FileNotFoundException)
            {
                Console.WriteLine("Firmware File Not Found");
                Shutdown(1);
            }
            catch (UnauthorizedAccessException)
            {
                Console.WriteLine("Insufficent Rights to Access Firmware File");
                Shutdown(1);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Can't Open Firmware File: " + ex.Message);
                Shutdown(1);
            }

            
            try
            {
                // Created once so that its packet counter runs across the whole upload.
                ValsanoFWUpdateProtocol valsanoFWUpdateProtocol = new ValsanoFWUpdateProtocol(serialPort, inLUT);

                while (state != FWUPState.FWUP_EXIT)
                {
                    ValsanoFWUpdateProtocol.Resp resp;

                    byte[] fileData;
                    switch (state)
                    {
                        case FWUPState.FWUP_INIT:
                            // startTime is in milliseconds (10000 ticks each) and is set only
                            // here, so all retries below share one overall deadline.
                            state = FWUPState.FWUP_START_CMD;
                            // Start timeout
                            startTime = System.DateTime.Now.Ticks / 10000;
                            break;

                        case FWUPState.FWUP_START_CMD:
                            valsanoFWUpdateProtocol.SendCommand(ValsanoFWUpdateProtocol.Cmd.CMD_START_APP_UPLOAD, null);
                            state = FWUPState.FWUP_START_RESP;
                            break;

                        case FWUPState.FWUP_START_RESP:
                            // Short 500 ms read timeout so that a silent device is retried
                            // quickly.
                            serialPort.ReadTimeout = 500;
                            resp = valsanoFWUpdateProtocol.ReceiveResponse();
                            switch (resp)
                            {
                                case ValsanoFWUpdateProtocol.Resp.RESP_OK:
                                    if (inLUT)
                                    {
                                        Console.WriteLine("ValsaNo detected. Updating Lookup Table. Please wait...");
                                    }
                                    else
                                    {
                                        Console.WriteLine("ValsaNo detected. Updating Firmware. Please wait...");
                                    }
                                    state = FWUPState.FWUP_SEND_DATA_CMD;
                                    break;
                                // Gives up once more than 3500 ms (4 * 1000 - 500) have passed
                                // since INIT. Each retry costs at least the 100 ms reset delay
                                // plus the 500 ms read timeout, so about six attempts fit.
                                case ValsanoFWUpdateProtocol.Resp.RESP_TIMEOUT:
                                    // Has ValsaNo timed out then exit.
                                    if (startTime + 4 * 1000 - 500 < System.DateTime.Now.Ticks / 10000)
                                    {
                                        Console.WriteLine("No Response Detected. Is the device on?");
                                        state = FWUPState.FWUP_EXIT;
                                        break;
                                    }
                                    // Else loop and try again.
                                    state = FWUPState.FWUP_START_CMD;
                                    break;
                                // Any other reply, that is one with an error status, stops the
                                // upload.
                                default:
                                    Console.WriteLine("Response Error: " + resp.ToString());
                                    state = FWUPState.FWUP_EXIT;
                                    break;
                            }
                            break;

                        case FWUPState.FWUP_SEND_DATA_CMD:
                            // Reads up to 1024 bytes, so only the last packet can be shorter. The
                            // 159744-byte image from ConvertHex goes out as 156 full packets, and
                            // a 2500-byte file as 1024, 1024 and 452 bytes. An empty file fails on
                            // the first read.
                            fileData = firmwareFile.ReadBytes(1024);
                            if (fileData.Length > 0)
                            {
                                valsanoFWUpdateProtocol.SendCommand(ValsanoFWUpdateProtocol.Cmd.CMD_APP_DATA_PACKET, new MemoryStream(fileData));
                                // When no byte remains after this packet, the next reply is read
                                // as the final reply. The loop then ends without sending another
                                // packet.
                                if (firmwareFile.BaseStream.Length <= firmwareFile.BaseStream.Position)
                                {
                                    state = FWUPState.FWUP_UPLOAD_DONE_RESP;
                                }
                                else
                                {
                                    state = FWUPState.FWUP_SEND_DATA_RESP;
                                }
                            }
                            else
                            {
                                Console.WriteLine("Error: Invalid file size. ");
                                state = FWUPState.FWUP_EXIT;
                            }

                            break;

                        case FWUPState.FWUP_SEND_DATA_RESP:
                            // Replies to data packets get 5000 ms. A timeout here is not retried
                            // and ends the upload, printing Response Error: RESP_TIMEOUT.
                            serialPort.ReadTimeout = 5000;

                            resp = valsanoFWUpdateProtocol.ReceiveResponse();
                            switch (resp)
                            {
                                case ValsanoFWUpdateProtocol.Resp.RESP_OK:
                                    state = FWUPState.FWUP_SEND_DATA_CMD;
                                    break;

                                default:
                                    Console.WriteLine("Response Error: " + resp.ToString());
                                    state = FWUPState.FWUP_EXIT;
                                    break;
                            }
                            break;

                        case FWUPState.FWUP_UPLOAD_DONE_CMD:
                            valsanoFWUpdateProtocol.SendCommand(ValsanoFWUpdateProtocol.Cmd.CMD_APP_UPLOAD_DONE, null);
                            state = FWUPState.FWUP_UPLOAD_DONE_RESP;

                            break;
                        case FWUPState.FWUP_UPLOAD_DONE_RESP:
                            // No timeout is set here, so the last one stays in force: 5000 ms
                            // after data replies, or 500 ms when the whole image fit in one
                            // packet.
                            resp = valsanoFWUpdateProtocol.ReceiveResponse();
                            switch (resp)
                            {
                                case ValsanoFWUpdateProtocol.Resp.RESP_OK:
                                    state = FWUPState.FWUP_EXIT;
                                    Console.WriteLine("Update Succeeded.");
                                    break;

                                default:
                                    Console.WriteLine("Response Error: " + resp.ToString());
                                    state = FWUPState.FWUP_EXIT;
                                    break;
                            }
                            break;

                        case FWUPState.FWUP_EXIT:
                        default:
                            // Discards keys already pressed, then spins until a new key arrives
                            // before Shutdown(0), so error paths also exit with code 0 after the
                            // key press. With redirected input, Console.KeyAvailable throws and
                            // the catch below exits with -42.
                            while (Console.KeyAvailable)
                            {
                                Console.ReadKey();
                            }
                            do
                            {
                            }
                            while (!Console.KeyAvailable);

                            Shutdown(0);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other exception in the loop, such as a serial write timeout or a removed
                // port, exits with code -42.
                Console.WriteLine("Exception: " + ex.Message);
                Shutdown(-42);
            }

            Shutdown(0);
        }

        /// <summary>
        /// Compares the text after the last dot with "bin", case-sensitively. "fw.bin" gives true,
        /// while "fw.BIN" and "fw.hex" give false, and a name with no dot is compared whole.
        /// </summary>
        private static bool isBinary(String filename)
        {
            String[] split = filename.Split('.');

            if (split[split.Length - 1].Equals("bin"))
            {
                return true;
            }
            return false;
        }

        private static void ConvertHex(String inputFilename, String outputFilename)
        {
            // Crops the firmware to VALSANO's self install program - srec_cat.exe tempinputFilename -Intel -crop 0xD000 0x33FFE -fill 0xFF 0xD000 0x33FFE -crc16-l-e 0x33FFE -CCITT -offset -0xD000 -o tempoutputFilename -Binary
            Process cmd = new Process();
            // Quoting keeps paths with spaces as single arguments. The crop and fill end before
            // 0x33FFE, the two CRC bytes sit at 0x33FFE, and the -0xD000 shift starts the output
            // at 0, so the image is 0x34000 - 0xD000 = 159744 bytes. Standard output is drained
            // before WaitForExit so the child cannot block on a full pipe. The exit code is not
            // read; if srec_cat.exe cannot start, Start throws and Main reports Can't Open
            // Firmware File.
            cmd.StartInfo = new ProcessStartInfo("srec_cat.exe", "\"" + inputFilename + "\"" +
                                                                 " -Intel" +
                                                                 " -crop 0xD000 0x33FFE" +
                                                                 " -fill 0xFF 0xD000 0x33FFE" +
                                                                 " -crc16-l-e 0x33FFE -CCITT" +
                                                                 " -offset -0xD000 -o \"" + outputFilename + "\" -Binary");
            cmd.StartInfo.RedirectStandardOutput = true;
            cmd.StartInfo.UseShellExecute = false;
            cmd.Start();
            cmd.StandardOutput.ReadToEnd();
            cmd.WaitForExit();
        }

        /// <summary>
        /// Can be called at any point after Main sets serialPort and outputFilename, since it
        /// checks each resource before releasing it. The temp file's attributes are reset so that a
        /// read-only copy can still be deleted. Environment.Exit does not return, so code after any
        /// Shutdown call does not run.
        /// </summary>
        private static void Shutdown(int ExitCode)
        {
            if (firmwareFile != null)
            {
                firmwareFile.Dispose();
            }

            if (File.Exists(outputFilename))
            {
                File.SetAttributes(outputFilename, FileAttributes.Normal);
                File.Delete(outputFilename);
            }

            if (serialPort.IsOpen)
            {
                serialPort.Close();
                System.Threading.Thread.Sleep(100);
            }

            Environment.Exit(ExitCode);
        }
    }
}
