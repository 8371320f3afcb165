namespace NGScannerCommunication
{
    /// <summary>
    /// Represents the method that will handle the event raised when a serial scanner's asynchronous configuration completes.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">An SPCIAsyncCompletedEventArgs that contains event data.</param>
    public delegate void SPCIAsyncCompletedEventHandler(object sender, SPCIAsyncCompletedEventArgs e);
}
