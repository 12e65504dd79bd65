/*
 * Wraps one serial port for a device that sends text lines ending in a carriage return. createPort
 * builds and configures the SerialPort and attaches the receive handler. The handler appends
 * incoming bytes to a shared StringBuilder under a lock and raises a ready flag at each '\r';
 * reading strRxBuffer drains that text and clears the flag under the same lock. bFindFtdPort walks
 * the FTDI entries in the registry and finds usable ports by opening each one. sendData opens the
 * port when needed and writes one character at a time; createPort (directly or through a
 * constructor) must run before sendData or strPortName.
 */
using System;
using System.Windows;
using System.Collections;
using System.Linq;
using Microsoft.Win32;
using System.IO.Ports;
using System.Threading;
using System.Text;

namespace _2000118_ValsaNoPC
{
    class CCommClass
    {
        const string REGISTRY_SUBKEY_FTDIBUS = "SYSTEM\\CurrentControlSet\\Enum\\FTDIBUS";
        const string REGISTRY_SUBKEY_PARAMS = "\\0000\\Device Parameters";
        const string REGISTRY_VALUE_PORTNAME = "PortName";
        const int BAUD_RATE_VALSANO = 115200;

        protected SerialPort _comPort;
        protected StringBuilder _strRxBuffer = new StringBuilder();  // Received data with no checking 

        protected bool _bIsConnected;
        protected bool _bDataReady;                  // Enough data for valid message to process;
        /// <summary>
        /// Set by the receive handler when a '\r' arrives, and cleared only when strRxBuffer is
        /// read.
        /// </summary>
        public bool bDataReady  // READ ONLY OUTSIDE OF CLASS
        {
            get
            {
                return _bDataReady;
            }
        }

        public bool bIsConnected  // READ ONLY OUTSIDE OF CLASS
        {
            get
            {
                // If no port has been created yet, _comPort is null and the catch turns that into
                // false.
                try
                {
                    return _comPort.IsOpen;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// The text can hold several messages, a partial message, and the '\r' and '\n' characters;
        /// it is "" when nothing arrived since the last read.
        /// </summary>
        public string strRxBuffer    // RW - once read, buffer is cleared
        {
            get
            {
                string strRxData = "";
                // The receive handler takes the same lock, so no byte arrives between the copy and
                // the clear.
                lock (_strRxBuffer)
                {
                    try
                    {
                        strRxData = _strRxBuffer.ToString();
                    }
                    catch
                    {
                        strRxData = "";
                    }
                    _bDataReady = false;
                    _strRxBuffer.Length = 0;
                    _strRxBuffer.Clear();
                }
                return strRxData;
            }
        }
        /// <summary>
        /// Needs createPort to have run first.
        /// </summary>
        public string strPortName
        {
            get
            {
                return _comPort.PortName;
            }
        }

        // Constructors  ---------------------------------------------------------------
        public CCommClass() // Default (no literal values)
        {
        }

        public CCommClass(string strComPort, int iBaudRate )
        {
            createPort(strComPort, iBaudRate);
        }

        public CCommClass(string strComPort)
        {
            createPort(strComPort, BAUD_RATE_VALSANO);
        }
        // -----------------------------------------------------------------------------
        public void Close()
        {
            // The catch also covers a null _comPort, so createPort can call this before any port
            // exists.
            try
            {
                _comPort.Close();
            }
            catch
            {
            }

        }

        public void createPort(string strComPort)
        {
            createPort(strComPort, BAUD_RATE_VALSANO);
        }
        /// <summary>
        /// Each call closes the current port and replaces _comPort with a new, unopened 8N1 port
        /// with no handshaking; reads time out after 250 ms and writes after 50 ms.
        /// </summary>
        public void createPort(string strComPort, int iBaudRate)
        {
            Close();
            _comPort = new SerialPort();

            _comPort.BaudRate = iBaudRate;
            _comPort.Parity = Parity.None;
            _comPort.DataBits = 8;
            _comPort.StopBits = StopBits.One;
            _comPort.Handshake = Handshake.None;
            _comPort.PortName = strComPort;
            _comPort.ReadBufferSize = 16384;
            _comPort.ReadTimeout = 250;
            _comPort.WriteTimeout = 50;
            // SerialPort raises DataReceived on a secondary thread, which is why the handler and
            // the strRxBuffer getter share a lock.
            _comPort.DataReceived += new SerialDataReceivedEventHandler(_comPort_DataReceived);
        }
        /// <summary>
        /// Adds each FTDI port that could be opened to alPorts without clearing it first.
        /// </summary>
        public void EnumeratePorts(ref ArrayList alPorts)
        {
            string strFtdiPortName = "";
            bFindFtdPort(ref strFtdiPortName, ref alPorts);
        }
        private bool bFindFtdPort(ref string strPortName)
        {
            bool bExists = false;

            ArrayList alFtdiPorts = new ArrayList();

            bExists = bFindFtdPort(ref strPortName, ref alFtdiPorts);

            return bExists;
        }
        /// <summary>
        /// Returns true if at least one port opened. strPortName ends as the last port that opened,
        /// or "" if none did, and every such port is appended to alFtdiPorts. It returns false at
        /// once if the FTDIBUS key does not exist.
        /// </summary>
        public bool bFindFtdPort(ref string strPortName, ref ArrayList alFtdiPorts)
        {
            string strReadPortName = "";
            bool bPortFound = false;
            ArrayList alSubKeys = new ArrayList();

            RegistryKey ThisKey = Registry.LocalMachine;

            strPortName = "";
            ThisKey = ThisKey.OpenSubKey(REGISTRY_SUBKEY_FTDIBUS);
            if (ThisKey == null)
            {
                bPortFound = false;
            }
            else
            {
                foreach (string strKeyName in ThisKey.GetSubKeyNames())
                {
                    alSubKeys.Add(strKeyName);
                    // Only the 0000 instance under each device key is read for its PortName.
                    RegistryKey ParamsKey = ThisKey.OpenSubKey(strKeyName + REGISTRY_SUBKEY_PARAMS);
                    if (ParamsKey != null)
                    {
                        strReadPortName = (string)ParamsKey.GetValue(REGISTRY_VALUE_PORTNAME);
                        // Each probe replaces _comPort, so after the loop it refers to the last
                        // port probed, closed.
                        createPort(strReadPortName, BAUD_RATE_VALSANO);
                        try
                        {
                            _comPort.Open();
                        }
                        catch (Exception)
                        {
                        }
                        if (_comPort.IsOpen)
                        {
                            alFtdiPorts.Add(strReadPortName);
                            strPortName = strReadPortName;
                            // The port is closed again so that a later Open can succeed.
                            _comPort.Close();
                            bPortFound = true;
                        }
                        ParamsKey.Close();
                    }
                }
                ThisKey.Close();
            }

            return bPortFound;
        }
        /// <summary>
        /// Opens the port on first use; Open throws if the port cannot be opened. Each character
        /// goes out alone, followed by a sleep of at least 1 ms.
        /// </summary>
        public void sendData(string cmd)
        {
            int i = 0;
            char[] output = cmd.ToCharArray();

            if (!_comPort.IsOpen)
            {
                _comPort.Open();
            }

            if (_comPort.IsOpen)
            {
                for (i = 0; i < cmd.Length; i++)
                {
                    _comPort.Write(output, i, 1);
                    Thread.Sleep(1);
                }

            }
        }

        public virtual void _comPort_DataReceived (object sender, SerialDataReceivedEventArgs e)
        {
            int iNumBytes = 0;

            // Reads only the count available when the event fired; bytes arriving later raise
            // another event.
            iNumBytes = _comPort.BytesToRead;
            for (int i = 0; i < iNumBytes; i++)
            {
                char c = (char)_comPort.ReadByte();

                lock (_strRxBuffer)
                {
                    if (c == '\r')  // end of message
                    {
                        _bDataReady = true;
                    }
                    // Characters 0 to 9 are dropped, while '\n' (10) and '\r' (13) are kept. For
                    // example, the bytes "62,\r\n" append "62,\r\n" and set the ready flag.
                    if (c >= '\n')  // skip control characters below '\n'
                    {
                        _strRxBuffer.Append(c);
                    }
                }
            }
        }
    }
}
