namespace NGScannerCommunication
{
    /// <summary>
    /// Represents the method that will handle the progress event raised while firmware is being downloaded to a scanner.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">An UpdateFirmwareProgressChangedEventArgs that contains event data.</param>
    public delegate void UpdateFirmwareProgressChangedEventHandler(object sender, UpdateFirmwareProgressChangedEventArgs e);
}
