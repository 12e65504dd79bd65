using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using PelleVel;
using Xunit;

namespace Tests
{
    /// <summary>PelleVel.exe run under mono against the device stand-in, as the README starts it.</summary>
    public class PelleVelTests
    {
        /// <summary>
        /// PelleVel.exe is expected next to the test assembly.
        /// </summary>
        static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PelleVel.exe");

        static Tuple<int, string> RunPelleVel(string arguments, string tempDir)
        {
            // The exe path is quoted so that a base directory with spaces stays one argument.
            // Item1 is the exit code, Item2 the output.
            return Stubs.Run("mono", "\"" + Exe + "\" " + arguments, tempDir);
        }

        [Fact]
        public void BinFirmwareIsSentWhole()
        {
            string dir = Stubs.NewTempDir();
            // The length 1025 is odd and the seed is fixed, so any byte dropped or padded at the
            // end makes the image differ.
            byte[] firmware = new byte[1025];
            new Random(7).NextBytes(firmware);
            File.WriteAllBytes(Path.Combine(dir, "fw.bin"), firmware);

            using (var device = new Device(dir))
            {
                var result = RunPelleVel("-f \"" + Path.Combine(dir, "fw.bin") + "\" -c " + device.Port, dir);

                Assert.Equal(0, result.Item1);
                Assert.Contains("ValsaNo detected. Updating Firmware. Please wait...", result.Item2);
                Assert.Contains("Update Succeeded.", result.Item2);
                Assert.Equal(firmware, File.ReadAllBytes(device.Image));
            }
        }

        [Fact]
        public void IntelHexIsConvertedToTheFlashImage()
        {
            string dir = Stubs.NewTempDir();
            // One 14-byte data record at address 0xD000, then the end-of-file record. The test
            // finds those bytes at image offset 0, so the image begins at that address.
            File.WriteAllText(Path.Combine(dir, "fw.hex"), ":0ED0000068656C6C6F206669726D7761726591\n:00000001FF\n");

            using (var device = new Device(dir))
            {
                var result = RunPelleVel("-f \"" + Path.Combine(dir, "fw.hex") + "\" -c " + device.Port, dir);

                Assert.Contains("Intel hex file detected. Converting Firmware...", result.Item2);
                Assert.Contains("Conversion Succeded", result.Item2);
                Assert.Contains("Update Succeeded.", result.Item2);
                byte[] image = File.ReadAllBytes(device.Image);
                // 159744 = 156 × 1024. Bytes no record fills are 0xFF, except the last two, which
                // the conversion sets.
                Assert.Equal(159744, image.Length);
                Assert.Equal("hello firmware", Encoding.ASCII.GetString(image, 0, 14));
                Assert.All(image.Skip(14).Take(image.Length - 16), b => Assert.Equal(0xFF, b));
                Assert.NotEqual(new byte[] { 0xFF, 0xFF }, image.Skip(image.Length - 2).ToArray());
                // The conversion leaves no valsanoOut.bin in the working directory.
                Assert.False(File.Exists(Path.Combine(dir, "valsanoOut.bin")));
            }
        }

        [Fact]
        public void LookupTableIsLaidOutAsTheImage()
        {
            string dir = Stubs.NewTempDir();
            File.WriteAllText(Path.Combine(dir, "table.csv"), "Name,Lut1\nignored\nDesc,Tempé\n1.5,2.25\n1,2\n3,4\n5,6\n\n7,8\n");

            using (var device = new Device(dir))
            {
                var result = RunPelleVel("-f \"" + Path.Combine(dir, "table.csv") + "\" -l L -c " + device.Port, dir);

                Assert.Contains("Lookup table specified. Converting file...", result.Item2);
                Assert.Contains("Update Succeeded.", result.Item2);
                // The device must receive "rst" first, then the -l location.
                Assert.Equal(new[] { "rst", "L" }, device.StopAndReadCommands().Split('\n').Take(2));
                byte[] image = File.ReadAllBytes(device.Image);
                // 45056 = 44 × 1024, filled with 0xFF outside the laid-out parts.
                Assert.Equal(45056, image.Length);

                var expected = Enumerable.Repeat((byte)0xFF, 45056).ToArray();
                Encoding.ASCII.GetBytes("Lut1\0").CopyTo(expected, 0);
                // The é is written as the single byte 0xE9.
                new byte[] { (byte)'T', (byte)'e', (byte)'m', (byte)'p', 0xE9, 0 }.CopyTo(expected, 16);
                // As 16-bit little-endian values, the 2 and 3 match the table's column and row
                // counts.
                new byte[] { 2, 0, 3, 0, 2, 0, 1 }.CopyTo(expected, 32);
                float[] floats = { 1.5f, 2.25f };
                floats.SelectMany(BitConverter.GetBytes).ToArray().CopyTo(expected, 1024);
                float[] columns = { 1, 3, 5, 2, 4, 6 };
                // The table is stored column by column as 32-bit floats: 1, 3, 5, then 2, 4, 6.
                columns.SelectMany(BitConverter.GetBytes).ToArray().CopyTo(expected, 2048);
                Assert.Equal(expected, image);
            }
        }

        [Theory]
        [InlineData("-c /dev/null", "Required option 'f, file' is missing.")]
        [InlineData("-f fw.bin", "Required option 'c, commport' is missing.")]
        public void MissingOptionPrintsUsageAndExitsWithOne(string arguments, string error)
        {
            var result = RunPelleVel(arguments, Stubs.NewTempDir());

            // A missing option exits with 1 and prints the usage, which includes the -f help text.
            Assert.Equal(1, result.Item1);
            Assert.Contains(error, result.Item2);
            Assert.Contains("File For Firmware Update", result.Item2);
        }

        [Fact]
        public void MistakesAreReported()
        {
            string dir = Stubs.NewTempDir();
            string firmware = Path.Combine(dir, "fw.bin");
            File.WriteAllBytes(firmware, new byte[16]);

            using (var device = new Device(dir))
            {
                // An invalid -l location prints an error and sends nothing. Its exit code is not
                // checked.
                var location = RunPelleVel("-f \"" + firmware + "\" -l X -c " + device.Port, dir);
                Assert.Contains("Error: Invalid -l switch.", location.Item2);
                Assert.DoesNotContain("Update Succeeded.", location.Item2);

                var port = RunPelleVel("-f \"" + firmware + "\" -c /dev/no-such-port", dir);
                Assert.Equal(1, port.Item1);
                Assert.Contains("Invalid Comm Port", port.Item2);

                var file = RunPelleVel("-f \"" + Path.Combine(dir, "none.bin") + "\" -c " + device.Port, dir);
                Assert.Equal(1, file.Item1);
                Assert.Contains("Firmware File Not Found", file.Item2);
                // A missing firmware file must leave the device image unwritten.
                Assert.False(File.Exists(device.Image));
            }
        }

        [Fact]
        public void SilentPortGivesUpAfterAboutThreeAndAHalfSeconds()
        {
            string dir = Stubs.NewTempDir();
            File.WriteAllBytes(Path.Combine(dir, "fw.bin"), new byte[16]);

            using (var pty = new Pty())
            {
                var watch = Stopwatch.StartNew();
                var result = RunPelleVel("-f \"" + Path.Combine(dir, "fw.bin") + "\" -c " + pty.Port, dir);

                Assert.Contains("No Response Detected. Is the device on?", result.Item2);
                // The run must wait at least 3.5 s before giving up. The 10 s limit leaves room
                // for mono to start.
                Assert.InRange(watch.Elapsed.TotalSeconds, 3.5, 10);
            }
        }

        /// <summary>ReceiveResponse on a pty pair, this process's SerialPort on one end, the
        /// test's bytes written into the other.</summary>
        [Theory]
        [InlineData(new byte[] { 0x55, 0x1B, 0x0C, 0x00, 0x1B }, "RESP_OK")]
        [InlineData(new byte[] { 0x0C, 0x80, 0x00, 0x0C, 0x00, 0x1B }, "RESP_OK")]
        [InlineData(new byte[] { 0x0C, 0x81, 0x1B }, "RESP_ERROR")]
        [InlineData(new byte[0], "RESP_TIMEOUT")]
        public void ReceiveResponseRules(byte[] reply, string expected)
        {
            using (var pty = new Pty())
            using (var port = new SerialPort(pty.Port, 115200) { ReadTimeout = 300 })
            {
                port.Open();
                pty.Write(reply);

                var resp = new ValsanoFWUpdateProtocol(port, false).ReceiveResponse();

                Assert.Equal(expected, resp.ToString());
            }
        }
    }
}
