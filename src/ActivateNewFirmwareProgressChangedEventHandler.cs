namespace NGScannerCommunication
{
	/// <summary>
	/// Represents the method that will handle the progress event raised while new firmware is being activated.
	/// </summary>
	/// <param name="sender">The source of the event.</param>
	/// <param name="e">An ActivateNewFirmwareProgressChangedEventArgs that contains event data.</param>
	public delegate void ActivateNewFirmwareProgressChangedEventHandler(object sender, ActivateNewFirmwareProgressChangedEventArgs e);
}
