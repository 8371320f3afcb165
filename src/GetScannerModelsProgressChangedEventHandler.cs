namespace NGScannerCommunication
{
    /// <summary>
    /// Represents the method that will handle the progress event raised while scanner models are being found.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">A GetScannerModelsProgressChangedEventArgs that contains event data.</param>
    public delegate void GetScannerModelsProgressChangedEventHandler(object sender, GetScannerModelsProgressChangedEventArgs e);
}
