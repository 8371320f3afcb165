namespace NGScannerCommunication
{
    /// <summary>
    /// Represents the method that will handle the event raised when an asynchronous RSMControl call completes.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">An RSMAsyncCompletedEventArgs that contains event data.</param>
    public delegate void RSMAsyncCompletedEventHandler(object sender, RSMAsyncCompletedEventArgs e);
}
