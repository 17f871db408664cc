namespace System.Windows
{
    /// <summary>
    /// Test-only stand-in for WPF's MessageBox, the one WPF member that DeviceManager uses: the
    /// message goes to the test output instead of a window.
    /// </summary>
    public static class MessageBox
    {
        public static void Show(string messageBoxText)
        {
            Console.WriteLine(messageBoxText);
        }
    }
}
