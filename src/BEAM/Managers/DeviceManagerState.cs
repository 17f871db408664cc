namespace BEAM.Managers
{
    /// <summary>
    /// The step of DeviceManager's console exchange that the next reply belongs to.
    /// </summary>
    public enum DeviceManagerState
    {
        Idle,
        GetMenu,
        GetMAC,
        SetMAC,
        EnterPSN,
        GetPSN,
        SetPSN,
        EnterDSN,
        GetDSN,
        SetDSN,
        EnterSoftwareVersion,
        GetSoftwareVersion,
        EnterBrightness,
        GetBrightness,
        SetBrightness,
        DeleteContent,
        InputResult,
        Response,
        ClearDevice,
    }
}
