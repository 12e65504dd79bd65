using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Threading;
using _2000118_ValsaNoPC;
using Xunit;

namespace Tests
{
    public class ValsaNoPCTests
    {
        static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ValsaNoPC.exe");

        /// <summary>
        /// Each line holds month-day, time, three values, a lap number and a session number. The xx
        /// line cannot be read and stays out of the FIT files. Laps change at 10:00:20 and
        /// 10:01:00, and session 2 starts at 11:00:00.
        /// </summary>
        const string Log = "Valsano log\n" +
            "1-05,10:00:00,50,51,12.5,0,1\n" +
            "1-05,10:00:10,52,53,12.6,0,1\n" +
            "1-05,10:00:20,54,55,12.7,1,1\n" +
            "1-05,10:00:50,56,57,12.8,1,1\n" +
            "1-05,10:01:00,58,59,12.9,2,1\n" +
            "1-05,10:01:05,xx,59,12.9,2,1\n" +
            "1-05,11:00:00,60,61,13.0,0,2\n" +
            "1-05,11:00:30,62,63,13.1,0,2\n";

        /// <summary>
        /// In the CSV the day loses its leading zero and 13.0 becomes 13. The unreadable line is
        /// copied unchanged.
        /// </summary>
        static readonly string[] Csv =
        {
            "Valsano log",
            "1-5,10:00:00,50,51,12.5,0,1",
            "1-5,10:00:10,52,53,12.6,0,1",
            "1-5,10:00:20,54,55,12.7,1,1",
            "1-5,10:00:50,56,57,12.8,1,1",
            "1-5,10:01:00,58,59,12.9,2,1",
            "1-05,10:01:05,xx,59,12.9,2,1",
            "1-5,11:00:00,60,61,13,0,2",
            "1-5,11:00:30,62,63,13.1,0,2",
        };

        /// <summary>FIT time of 10:00:00 on January 5th of this year.</summary>
        static readonly long T0 = (long)(new DateTime(DateTime.Now.Year, 1, 5, 10, 0, 0) - new DateTime(1989, 12, 31)).TotalSeconds;

        static string Convert(string dir, string log)
        {
            File.WriteAllText(Path.Combine(dir, "log.txt"), log);
            string destination = Path.Combine(dir, "run.csv");
            // BuildFitFile returns false on success here. It writes run_N.fit per session next to
            // the destination.
            Assert.False(new CFitFileWrite().BuildFitFile(Path.Combine(dir, "log.txt"), destination));
            return destination;
        }

        [Fact]
        public void FindsTheOneSensorPortThatOpens()
        {
            string dir = Stubs.NewTempDir();
            // Mono's registry is kept under the empty temp dir, so the first search finds no port
            // and sets the name to "".
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", dir);
            var comm = new CCommClass();
            string portName = "none";
            var ports = new ArrayList();

            Assert.False(comm.bFindFtdPort(ref portName, ref ports));
            Assert.Equal("", portName);

            using (var device = new Device(dir))
            {
                // A sensor entry whose port cannot be opened must be left out of the list.
                string absent = Path.Combine(dir, "LocalMachine/system/currentcontrolset/enum/ftdibus/absent/0000/device parameters");
                Directory.CreateDirectory(absent);
                File.WriteAllText(Path.Combine(absent, "values.xml"), "<values><value name=\"PortName\" type=\"string\">/dev/no-such-port</value></values>");

                Assert.True(comm.bFindFtdPort(ref portName, ref ports));
                Assert.Equal(new[] { device.Port }, ports.Cast<string>());
                Assert.Equal(device.Port, portName);
            }
        }

        [Fact]
        public void SendsTheCommandAndCollectsTheReply()
        {
            string dir = Stubs.NewTempDir();
            // The reply expected below drops the 0x01 and the tab, and ends in "\r" where the file
            // has "\n".
            File.WriteAllText(Path.Combine(dir, "log.txt"), "ab\u0001\tc\n");

            using (var device = new Device(dir, Path.Combine(dir, "log.txt")))
            {
                var comm = new CCommClass(device.Port);
                comm.sendData("D\r");
                // The handler is called directly with nulls, up to 200 × 10 ms = 2 s, until the
                // reply is complete.
                for (int i = 0; i < 200 && !comm.bDataReady; i++)
                {
                    Thread.Sleep(10);
                    comm._comPort_DataReceived(null, null);
                }
                Assert.True(Stubs.IsOpenHere(device.Port));
                // createPort on the port already held closes the open handle.
                comm.createPort(device.Port);
                Assert.False(Stubs.IsOpenHere(device.Port));
                comm.Close();

                Assert.True(comm.bDataReady);
                Assert.Equal("abc\r", comm.strRxBuffer);
                // Reading bDataReady and strRxBuffer resets them, so a second read gives false and
                // "".
                Assert.False(comm.bDataReady);
                Assert.Equal("", comm.strRxBuffer);
                Assert.Contains("D", device.StopAndReadCommands().Split('\n'));
            }
        }

        [Fact]
        public void ConvertsTheLogToCsvAndOneFitFilePerSession()
        {
            string dir = Stubs.NewTempDir();
            string destination = Convert(dir, Log);

            Assert.Equal(Csv, File.ReadAllLines(destination));

            var first = FitFile.Read(Path.Combine(dir, "run_1.fit"));
            // The first lap is written when the lap number changes at 10:00:20, after the 10:00:10
            // record and before the 10:00:20 one. The session and activity come last.
            Assert.Equal(new[] { 0, 20, 20, 19, 20, 20, 19, 20, 18, 34 }, first.Select(m => m.Item1));
            var record = first[1].Item2;
            // 51 is stored ×10 as 510, and 12.5 ×100 as 1250.
            Assert.Equal(new long[] { T0, 510, 1250 }, new[] { record[253], record[57], record[54] });
            var laps = first.Where(m => m.Item1 == 19).Select(m => m.Item2).ToList();
            // Lap 0 runs from T0 to T0 + 20, which is 20000 ms because elapsed time is in
            // milliseconds.
            Assert.Equal(new long[] { 0, T0 + 20, T0, 20000 }, new[] { laps[0][254], laps[0][253], laps[0][2], laps[0][7] });
            Assert.Equal(new long[] { 1, T0 + 60, T0 + 20, 40000 }, new[] { laps[1][254], laps[1][253], laps[1][2], laps[1][7] });
            var session = first[8].Item2;
            Assert.Equal(new long[] { T0 + 60, T0, 60000 }, new[] { session[253], session[2], session[7] });
            var activity = first[9].Item2;
            Assert.Equal(new long[] { 1, 26, 1 }, new[] { activity[1], activity[3], activity[4] });

            var second = FitFile.Read(Path.Combine(dir, "run_2.fit"));
            Assert.Equal(new[] { 0, 20, 20, 18, 34 }, second.Select(m => m.Item1));
            // Session 2 runs from 11:00:00 to 11:00:30, giving 30000 ms.
            Assert.Equal(30000, second[3].Item2[7]);
        }

        [Fact]
        public void CommaCountDecidesHowALineIsTaken()
        {
            string dir = Stubs.NewTempDir();
            // With five commas a line gets ",0" added and becomes a record. Lines with seven or
            // two commas are copied unchanged and give no record, so there is no session 2.
            string destination = Convert(dir, "1-05,10:00:00,50,51,12.5,0\n1-05,10:00:10,50,51,12.5,0,1,9\n1-05,10:00:20,50\n");

            Assert.Equal(new[] { "1-5,10:00:00,50,51,12.5,0,0", "1-05,10:00:10,50,51,12.5,0,1,9", "1-05,10:00:20,50" }, File.ReadAllLines(destination));
            Assert.Single(FitFile.Read(Path.Combine(dir, "run_1.fit")), m => m.Item1 == 20);
            Assert.False(File.Exists(Path.Combine(dir, "run_2.fit")));
        }

        /// <summary>A lap change a day or more after the previous boundary, or before it, starts
        /// lap and session timing afresh at that record.</summary>
        [Theory]
        [InlineData("1-07,10:00:00", 2 * 86400)]
        [InlineData("1-05,09:00:00", -3600)]
        public void LapRestartsAfterADayGapOrATimeGoingBack(string dateTime, long offset)
        {
            string dir = Stubs.NewTempDir();
            Convert(dir, "1-05,10:00:00,50,51,12.5,0,1\n" + dateTime + ",50,51,12.5,1,1\n");

            var messages = FitFile.Read(Path.Combine(dir, "run_1.fit"));
            var lap = messages.Single(m => m.Item1 == 19).Item2;
            // Restarting means the lap starts and ends at that record, so its elapsed time is 0,
            // and the session starts there too.
            Assert.Equal(new long[] { T0 + offset, T0 + offset, 0 }, new[] { lap[253], lap[2], lap[7] });
            var session = messages.Single(m => m.Item1 == 18).Item2;
            Assert.Equal(new long[] { T0 + offset, 0 }, new[] { session[2], session[7] });
        }

        [Fact]
        public void StartSavesTheSensorsLogAsCsvAndFit()
        {
            string dir = Stubs.NewTempDir();
            File.WriteAllText(Path.Combine(dir, "log.txt"), Log);

            using (var device = new Device(dir, Path.Combine(dir, "log.txt")))
            {
                // xvfb-run -a gives the GUI a display. The arguments are the command D and the CSV
                // destination.
                var result = Stubs.Run("xvfb-run", "-a mono \"" + Exe + "\" D \"" + Path.Combine(dir, "run.csv") + "\"", dir);

                Assert.Equal(0, result.Item1);
                Assert.Equal(Csv, File.ReadAllLines(Path.Combine(dir, "run.csv")));
                Assert.Equal(5, FitFile.Read(Path.Combine(dir, "run_1.fit")).Count(m => m.Item1 == 20));
                Assert.Equal(2, FitFile.Read(Path.Combine(dir, "run_2.fit")).Count(m => m.Item1 == 20));
            }
        }

        /// <summary>With one argument the usage, and with no sensor in the registry its absence, is
        /// shown in a message box; once it is closed the start exits with 1.</summary>
        [Theory]
        [InlineData("D")]
        [InlineData("D run.csv")]
        public void StartWithoutItsArgumentsOrASensorShowsWhyAndExitsWithOne(string arguments)
        {
            string dir = Stubs.NewTempDir();
            // The exe runs in the background while xdotool waits for its window, presses Return to
            // close the message box, and wait then returns the exe's exit code.
            string script = "mono \"" + Exe + "\" " + arguments + " & xdotool search --sync --name ValsaNoPC; sleep 1; xdotool key Return; wait $!";

            var result = Stubs.Run("xvfb-run", "-a sh -c '" + script + "'", dir);

            Assert.Equal(1, result.Item1);
            Assert.False(File.Exists(Path.Combine(dir, "run.csv")));
        }
    }
}
