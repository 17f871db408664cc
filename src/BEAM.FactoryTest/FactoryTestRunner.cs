/*
 * Drives a factory test over a serial port and reports its progress as events. RunTest stores the
 * port, the port number and the test in fields, hooks the port's data event and starts a thread
 * that sends the test index followed by a carriage return. Incoming text is passed on as progress
 * unless the filter drops it. StopTest reports the stop, unhooks the handler and sends a bare
 * carriage return.
 */
using BEAM.DFU.Helpers;
using BEAM.FactoryTest.Models;
using System;
using System.Threading;

namespace BEAM.FactoryTest
{
    public class FactoryTestRunner
    {
        private Thread _thread;
        private TestModel _testInProgress;
        private SerialPort _serialPort;
        private int _portNumber;

        public event TestProgressEventHandler OnTestProgress;

        public void RunTest(TestModel test, SerialPort serialPort, int portNumber)
        {
            // A run that was not stopped is detached first, so each message is delivered once.
            if (_serialPort != null)
            {
                _serialPort.OnDataReceived -= _serialPort_OnDataReceived;
            }
            _serialPort = serialPort;
            _portNumber = portNumber;
            _serialPort.OnDataReceived += _serialPort_OnDataReceived;
            _testInProgress = test;
            _thread = new Thread(() => DoTestRun(test));
            _thread.Name = "Thread " + test.Name;
            _thread.Start();
        }

        private void _serialPort_OnDataReceived(object sender, DataReceivedArgs e)
        {
            string data = e.Data;
            bool isNumber = Int32.TryParse(data, out _);

            // Text that contains CRLF or ">", or that parses as a whole Int32 such as "42", is
            // dropped; text such as "Step 1 OK" is passed on with Failed set to false.
            if (!data.Contains("\r\n") && !data.Contains(">") && !isNumber)
            {
                if (OnTestProgress != null) OnTestProgress(this, new TestProgressEventArgs(_testInProgress, data, false));
            }
        }

        public void StopTest()
        {
            if (OnTestProgress != null)
            {
                OnTestProgress(this, new TestProgressEventArgs(_testInProgress, "\r\rTest stopped", false));
            }

            if (_serialPort != null)
            {
                _serialPort.OnDataReceived -= _serialPort_OnDataReceived;
                // The handler is removed before this write, so any reply to the carriage return is
                // not passed on as progress.
                SendData("\r");
            }
        }

        /// <summary>
        /// Runs the given test, which a later RunTest does not change; the port comes from RunTest.
        /// </summary>
        public void DoTestRun(TestModel test)
        {
            if (OnTestProgress != null)
            {
                OnTestProgress(this, new TestProgressEventArgs(test, "\nTest started", false));
            }
            SendData(test.Index.ToString() + "\r");
        }

        private void SendData(String input)
        {
            _serialPort.DataResponseInterval(100);
            if (!_serialPort.IsSerialPortOpen())
            {
                _serialPort.OpenSerialPort(_portNumber);
            }
            else if (_serialPort.portNumber != _portNumber)
            {
                // A port that is already open on a different number is closed and reopened on the
                // number stored by RunTest.
                _serialPort.CloseSerialPort();
                _serialPort.OpenSerialPort(_portNumber);
            }

            _serialPort.WriteToSerialPort(input, false);
        }
    }
}
