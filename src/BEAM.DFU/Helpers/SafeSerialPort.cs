using System.IO.Ports;

namespace BEAM.DFU.Helpers
{
    /// <summary>
    /// A System.IO.Ports serial port for the device console, opened by name.
    /// </summary>
    public class SafeSerialPort : System.IO.Ports.SerialPort
    {
        public SafeSerialPort(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
            : base(portName, baudRate, parity, dataBits, stopBits)
        {
        }
    }
}
