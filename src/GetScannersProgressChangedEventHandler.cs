namespace NGScannerCommunication
{
    /// <summary>
    /// Represents the method that will handle the progress event raised while scanners are being found.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">A GetScannersProgressChangedEventArgs that contains event data.</param>
    public delegate void GetScannersProgressChangedEventHandler(object sender, GetScannersProgressChangedEventArgs e);
}
