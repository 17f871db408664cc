/*
 * Wraps a native virtual COM port library behind one lazily created instance, turning its polling
 * calls into an event. OpenSerialPort closes any port the library reports as already open, opens
 * the requested one, and starts a timer that polls every 100 ms. Each tick reads up to 1024 bytes
 * and raises OnDataReceived only for replies whose length fits the current mode. Each write sets
 * that mode, so the mode of the most recent write decides which replies reach subscribers.
 */
using System.Text;
using System.Runtime.InteropServices;
using System.Timers;
using System.Threading;

namespace BEAM.DFU.Helpers
{
    public class SerialPort
    {
        #region Singleton Instance
        /// <summary>
        /// Created on the first read of Instance; the private constructor leaves that getter as the
        /// only place an instance is made.
        /// </summary>
        private static SerialPort instance;

        public static SerialPort Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new SerialPort();
                }
                return instance;
            }
        }
        #endregion
        //Import the DLL for the SerialPort application
        [DllImport("VirtualCOMwin32_rev_1_7.dll", EntryPoint = "IsBeamScanned", CallingConvention = CallingConvention.Cdecl)]
        static extern int IsBeamScanned();

        [DllImport("VirtualCOMwin32_rev_1_7.dll", EntryPoint = "OpenPort", CallingConvention = CallingConvention.Cdecl)]
        static extern int OpenPort(int comPort);

        [DllImport("VirtualCOMwin32_rev_1_7.dll", EntryPoint = "ClosePort", CallingConvention = CallingConvention.Cdecl)]
        static extern int ClosePort(int comPort);

        [DllImport("VirtualCOMwin32_rev_1_7.dll", EntryPoint = "WritePort", CallingConvention = CallingConvention.Cdecl)]
        static extern void WritePort([MarshalAs(UnmanagedType.LPArray)] byte[] pOutBuffer, int numBytes);

        [DllImport("VirtualCOMwin32_rev_1_7.dll", EntryPoint = "IsDataReceived", CallingConvention = CallingConvention.Cdecl)]
        static extern int IsDataReceived();

        [DllImport("VirtualCOMwin32_rev_1_7.dll", EntryPoint = "ReadPort", CallingConvention = CallingConvention.Cdecl)]
        static extern void ReadPort([MarshalAs(UnmanagedType.LPArray)] byte[] pInBuffer, ref uint numBytes);

        [DllImport("VirtualCOMwin32_rev_1_7.dll", EntryPoint = "IsPortOpen", CallingConvention = CallingConvention.Cdecl)]
        static extern int IsPortOpen();

        [DllImport("VirtualCOMwin32_rev_1_7.dll", EntryPoint = "GetOpenedPort", CallingConvention = CallingConvention.Cdecl)]
        static extern int GetOpenedPort();

        //Add the delegate 
        public delegate void DataReceivedHandler(object sender, DataReceivedArgs e);
        /// <summary>
        /// Set by every write; in image mode only 3-character replies are forwarded, otherwise only
        /// replies longer than 10 characters.
        /// </summary>
        bool isImageTransfer = false;

        private SerialPort()
        {
            
        }

        public event DataReceivedHandler OnDataReceived;
        byte[] dataToSend;
        /// <summary>
        /// Created once and reused across reopens, so the Elapsed handler is attached only once.
        /// </summary>
        System.Timers.Timer portDataReceived;
        /// <summary>
        /// Port number that CloseSerialPort hands to the native close call.
        /// </summary>
        public int portNumber;

        /// <summary>
        /// Opens the communication port
        /// </summary>
        /// <param name="portNumberInput"></param>
        public void OpenSerialPort(int portNumberInput)
        {
            // A result of 0 is treated as no open port; otherwise that port is recorded first so
            // CloseSerialPort closes it rather than the new one.
            int currentOpenPort = GetOpenedPort();
            if (currentOpenPort != 0)
            {
                portNumber = currentOpenPort;
                CloseSerialPort();
            }
            OpenPort(portNumberInput);
            if (portDataReceived == null)
            {
                portDataReceived = new System.Timers.Timer();
                portDataReceived.Elapsed += new ElapsedEventHandler(PortDataReceived_Elapsed);
            }
            // Every open resets the interval to 100 ms, discarding any earlier
            // DataResponseInterval value.
            portDataReceived.Interval = 100;
            portDataReceived.Enabled = true;
            portDataReceived.AutoReset = true;
            portDataReceived.Start();
            portNumber = portNumberInput;
        }

        /// <summary>
        /// Changes the interval timer for data response
        /// </summary>
        /// <param name="milliseconds"></param>
        public void DataResponseInterval(int milliseconds)
        {
            // Has no effect until OpenSerialPort has created the timer.
            if (portDataReceived != null && portDataReceived.Interval != milliseconds)
            {
                portDataReceived.Interval = milliseconds;
            }
        }


        /// <summary>
        /// Checks if the port is open
        /// </summary>
        /// 
        public bool IsSerialPortOpen()
        {
            // Only a native result of 1 counts as open; any other value returns false.
            if (IsPortOpen() == 1)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes to the serial port
        /// </summary>
        /// <param name="data"></param>
        public void WriteToSerialPort(string data, bool imageTransfer)
        {
            isImageTransfer = imageTransfer;
            // ASCII encoding turns characters above 127 into '?' bytes.
            byte[] dataBytes = Encoding.ASCII.GetBytes(data);
            WritePort(dataBytes, dataBytes.Length);
            dataToSend = dataBytes;
        }

        /// <summary>
        /// Writes to serial port
        /// </summary>
        /// <param name="data"></param>
        public void WriteToSerialPort(byte[] data, bool imageTransfer)
        {
            isImageTransfer = imageTransfer;
            WritePort(data, data.Length);
            dataToSend = data;
        }


        /// <summary>
        /// Elapsed event handler for the timer that tells if serial port is active
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PortDataReceived_Elapsed(object sender, ElapsedEventArgs e)
        {
            // System.Timers.Timer raises this on a thread pool thread, so OnDataReceived
            // subscribers run off the UI thread.
            if (IsDataReceived() == 1)
            {
                int buffLength = 1024;
                byte[] dataToReceive = new byte[buffLength];

                //clear the buffer
                for (int i = 0; i < buffLength; i++)
                {
                    dataToReceive[i] = 0;
                }
                uint receiveLength = 0;
                // The native call fills the buffer and reports how many bytes it wrote in
                // receiveLength.
                ReadPort(dataToReceive, ref receiveLength);

                // Decoded with Encoding.Default, so the length checks below count decoded
                // characters, not raw bytes.
                string data = Encoding.Default.GetString(dataToReceive, 0, (int)receiveLength);
                // Example: outside image mode a 10-character reply is dropped and an 11-character
                // one is forwarded; in image mode a 3-byte reply is forwarded.
                if (!isImageTransfer && !string.IsNullOrEmpty(data) && data.Length > 10)
                {
                    ReceiveData(data); 
                }
                else if(isImageTransfer && data.Length == 3)
                {
                    ReceiveData(data);
                }
            }
        }

        private void ReceiveData(string data)
        {
            // The null-conditional call skips raising the event when nothing is subscribed.
            OnDataReceived?.Invoke(this, new DataReceivedArgs(data));
        }

        /// <summary>
        /// Closes the port 
        /// </summary>
        public bool CloseSerialPort()
        {
            // Only a native result of 1 counts as closed; the polling timer is stopped just in
            // that case and keeps ticking if the close fails.
            if (ClosePort(portNumber) == 1)
            {
                if (portDataReceived != null)
                {
                    portDataReceived.Stop();
                }
                return true;
            }
            return false;
        }
    }
}
