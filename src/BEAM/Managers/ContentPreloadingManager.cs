using BEAM.DFU.Helpers;
using BEAM.FactoryTest.Models;
using BEAM.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using System.Threading;
using static BEAM.Managers.DataTransferConstants;

namespace BEAM.Managers
{
    /// <summary>
    /// Sends an image set to the device: every frame is "D", a command byte and its payload, and
    /// the device answers each one with "D", the same command and a status byte, 0 for accepted.
    /// </summary>
    public class ContentPreloadingManager
    {
        private SerialPort _serialPort;
        private int _portNumber;
        private string _answer;
        private readonly AutoResetEvent _answerReceived = new AutoResetEvent(false);

        /// <summary>
        /// Test.Index carries the percentage of all image bytes sent.
        /// </summary>
        public event TestProgressEventHandler OnTransferProgress;

        public void TransferImage(List<LoadedImageModel> images, SerialPort serialPort, int portNumber, byte contentType, ulong slideShowID, int interval)
        {
            _serialPort = serialPort;
            _portNumber = portNumber;
            Thread thread = new Thread(() => DoTransfer(images, contentType, slideShowID, interval));
            thread.Name = "Thread image transfer";
            thread.Start();
        }

        private void DoTransfer(List<LoadedImageModel> images, byte contentType, ulong slideShowID, int interval)
        {
            int percentage = 0;
            try
            {
                List<byte[]> files = new List<byte[]>();
                foreach (var image in images)
                {
                    try
                    {
                        files.Add(File.ReadAllBytes(image.Path));
                    }
                    catch (Exception ex)
                    {
                        throw new IOException($"image {image.Name} can't be read: {ex.Message}");
                    }
                }
                long total = files.Sum(a => (long)a.Length);
                long sent = 0;

                OpenPort();
                _serialPort.OnDataReceived += _serialPort_OnDataReceived;
                SendFrame(DTCTransferRequestCommand, new byte[0], "transfer request");
                SendFrame(StartTransferCommand, new byte[] { contentType, (byte)images.Count }
                    .Concat(BitConverter.GetBytes(slideShowID)).Concat(BitConverter.GetBytes((ushort)interval)).ToArray(), "start of transfer");
                ReportProgress(percentage, "Transfer started", false);

                for (int i = 0; i < images.Count; i++)
                {
                    byte[] file = files[i];
                    for (int offset = 0; offset < file.Length; offset += SegmentDataSize)
                    {
                        byte[] segment = new byte[Math.Min(SegmentDataSize, file.Length - offset)];
                        Array.Copy(file, offset, segment, 0, segment.Length);
                        SendFrame(StartSegmentCommand, new byte[] { (byte)segment.Length }.Concat(segment).Concat(new byte[] { endSegmentCommand }).ToArray(),
                            $"segment of image {images[i].Name}");
                        sent += segment.Length;
                        int sentPercentage = (int)(sent * 100 / total);
                        if (sentPercentage != percentage)
                        {
                            percentage = sentPercentage;
                            ReportProgress(percentage, $"Sending {images[i].Name}", false);
                        }
                    }
                    SendFrame(VerifyRegionCommand, BitConverter.GetBytes(images[i].ID).Concat(BitConverter.GetBytes(file.Length))
                        .Concat(BitConverter.GetBytes(Crc32.HashToUInt32(file))).ToArray(), $"check of image {images[i].Name}");
                }
                SendFrame(EndTransferCommand, new byte[0], "end of transfer");
                ReportProgress(100, "Completed successful", false);
            }
            catch (Exception ex)
            {
                ReportProgress(percentage, "Transfer failed: " + ex.Message, true);
            }
            finally
            {
                // The manager's port getter gives null when the port could not be opened.
                if (_serialPort != null)
                {
                    _serialPort.OnDataReceived -= _serialPort_OnDataReceived;
                }
            }
        }

        /// <summary>
        /// Writes one frame and waits up to 5 s for the device to accept it.
        /// </summary>
        private void SendFrame(byte command, byte[] payload, string step)
        {
            _answerReceived.Reset();
            _serialPort.WriteToSerialPort(new byte[] { D, command }.Concat(payload).ToArray(), true);
            if (!_answerReceived.WaitOne(5000))
            {
                throw new TimeoutException($"no answer to the {step}");
            }
            if (_answer[0] != D || _answer[1] != command || _answer[2] != 0)
            {
                throw new IOException($"the device refused the {step}");
            }
        }

        private void _serialPort_OnDataReceived(object sender, DataReceivedArgs e)
        {
            _answer = e.Data;
            _answerReceived.Set();
        }

        private void OpenPort()
        {
            if (!_serialPort.IsSerialPortOpen())
            {
                _serialPort.OpenSerialPort(_portNumber);
            }
            else if (_serialPort.portNumber != _portNumber)
            {
                _serialPort.CloseSerialPort();
                _serialPort.OpenSerialPort(_portNumber);
            }
            // Opening sets a 100 ms poll; answers come one a frame, so they are polled faster.
            _serialPort.DataResponseInterval(10);
        }

        private void ReportProgress(int percentage, string message, bool failed)
        {
            OnTransferProgress?.Invoke(this, new TestProgressEventArgs(new TestModel { Index = percentage, Name = "Image transfer" }, message, failed));
        }
    }
}
