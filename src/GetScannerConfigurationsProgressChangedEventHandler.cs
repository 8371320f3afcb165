namespace NGScannerCommunication
{
    /// <summary>
    /// Represents the method that will handle the progress event raised while scanner configurations are being read.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">A GetScannerConfigurationsProgressChangedEventArgs that contains event data.</param>
    public delegate void GetScannerConfigurationsProgressChangedEventHandler(object sender, GetScannerConfigurationsProgressChangedEventArgs e);
}
