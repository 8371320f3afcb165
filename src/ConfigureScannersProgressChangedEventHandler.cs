namespace NGScannerCommunication
{
    /// <summary>
    /// Represents the method that will handle the progress event raised while a scanner is being configured.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">A ConfigureScannersProgressChangedEventArgs that contains event data.</param>
    public delegate void ConfigureScannersProgressChangedEventHandler(object sender, ConfigureScannersProgressChangedEventArgs e);
}
