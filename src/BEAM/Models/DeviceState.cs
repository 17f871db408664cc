namespace BEAM.Models
{
    /// <summary>
    /// How a device is attached: on its virtual COM port, or in DFU mode for a firmware update.
    /// </summary>
    public enum DeviceState
    {
        COM,
        DFU,
    }
}
