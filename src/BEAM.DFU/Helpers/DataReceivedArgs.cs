using System;

namespace BEAM.DFU.Helpers
{
    /// <summary>
    /// Carries one packet read from the port as text.
    /// </summary>
    public class DataReceivedArgs : EventArgs
    {
        public string Data;

        public DataReceivedArgs(string data)
        {
            Data = data;
        }
    }
}
