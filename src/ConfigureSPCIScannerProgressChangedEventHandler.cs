namespace NGScannerCommunication
{
    /// <summary>
    /// Represents the method that will handle the progress event raised while a serial scanner is being configured.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">A ConfigureSPCIScannerProgressChangedEventArgs that contains event data.</param>
    public delegate void ConfigureSPCIScannerProgressChangedEventHandler(object sender, ConfigureSPCIScannerProgressChangedEventArgs e);
}
