using System;
using System.Collections;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace _2000118_ValsaNoPC
{
    static class Program
    {
        const double SILENCE_SECONDS = 2.0;

        /// <summary>
        /// ValsaNoPC command destination: finds the sensor, sends it the command, keeps its replies
        /// until it has sent nothing for 2 s, and converts them into the destination CSV and one
        /// FIT file per session, with the wait dialog shown meanwhile.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                MessageBox.Show("Usage: ValsaNoPC <command> <destination>", "ValsaNoPC");
                Environment.Exit(1);
            }

            CCommClass comm = new CCommClass();
            string strPortName = "";
            ArrayList alPorts = new ArrayList();
            if (!comm.bFindFtdPort(ref strPortName, ref alPorts))
            {
                MessageBox.Show("No sensor found.", "ValsaNoPC");
                Environment.Exit(1);
            }
            comm.createPort(strPortName);

            FormDlgDataSaveWait dlgWait = new FormDlgDataSaveWait();
            dlgWait.UpdateString(args[1]);
            dlgWait.Show();
            Application.DoEvents();

            string strTempFile = Path.GetTempFileName();
            using (StreamWriter writer = new StreamWriter(strTempFile))
            {
                comm.sendData(args[0] + "\r");
                DateTime dtLastReply = DateTime.Now;
                while ((DateTime.Now - dtLastReply).TotalSeconds < SILENCE_SECONDS)
                {
                    // Mono's SerialPort never raises DataReceived, so the handler is called here.
                    if (Type.GetType("Mono.Runtime") != null)
                    {
                        comm._comPort_DataReceived(null, null);
                    }
                    if (comm.bDataReady)
                    {
                        writer.Write(comm.strRxBuffer);
                        dtLastReply = DateTime.Now;
                    }
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
            }
            comm.Close();

            if (new CFitFileWrite().BuildFitFile(strTempFile, args[1]))
            {
                MessageBox.Show("A FIT file could not be written.", "ValsaNoPC");
            }
            File.Delete(strTempFile);
            dlgWait.Close();
        }
    }
}
