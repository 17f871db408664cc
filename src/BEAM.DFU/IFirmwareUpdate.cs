using System;
using System.Collections.Generic;

namespace BEAM.DFU
{
    public interface IFirmwareUpdate
    {
        event EventHandler<FirmwareUpdateProgressEventArgs> OnFirmwareUpdateProgress;

        bool ParseDFU_File(string path, ref ushort vendorId, ref ushort productId, ref ushort productVersionId);

        void UpdateFirmware(string dfuFilePath, bool massErase, int index);

        List<string> SearchDFUDevices();
    }
}
