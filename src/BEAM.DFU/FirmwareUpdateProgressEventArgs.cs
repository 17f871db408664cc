using System;

namespace BEAM.DFU
{
    /// <summary>
    /// Progress of one device's firmware update. Index is the device's place in the window's list
    /// of updates.
    /// </summary>
    public class FirmwareUpdateProgressEventArgs : EventArgs
    {
        public int Index;
        public string Message;
        public double Percentage;
        public bool Failed;

        public FirmwareUpdateProgressEventArgs(int index, string message, double percentage, bool failed)
        {
            Index = index;
            Message = message;
            Percentage = percentage;
            Failed = failed;
        }
    }
}
