/*
 * Command-line switches read by the CommandLine parser in Main: the image path (-f) and port name
 * (-c) are required, and -l chooses F or L.
 */
using CommandLine;
using CommandLine.Text;

namespace PelleVel
{
    class Options
    {
        [Option('f', "file", Required = true, HelpText = "File For Firmware Update")]
        public string FirmwareFilename {get; set; }

        [Option('l', "location", Required = false, HelpText = "Location to perform update. F for firmware (default), L for lookup table.")]
        public string location { get; set; }

        [Option('c', "commport", Required = true, HelpText = "Comm Port to use for update (eg. COM7)")]
        public string CommPortNumber { get; set; }
    }
}
