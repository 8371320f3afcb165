namespace NGScannerCommunication
{
    /// <summary>
    /// Represents the method that will handle the event raised when a scanner sends barcode or image data.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">An RSMScannerBarcodeDataArgs that contains event data.</param>
    public delegate void RSMScannerBarcodeEventHandler(object sender, RSMScannerBarcodeDataArgs e);
}
