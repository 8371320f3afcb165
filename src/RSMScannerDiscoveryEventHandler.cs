namespace NGScannerCommunication
{
    /// <summary>
    /// Represents the method that will handle the event raised when scanners are found or lost.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">An RSMScannerDiscoveryArgs that contains event data.</param>
    public delegate void RSMScannerDiscoveryEventHandler(object sender, RSMScannerDiscoveryArgs e);
}
