namespace NGScannerCommunication
{
    /// <summary>
    /// The result of a call on a serial (SPCI) scanner.
    /// </summary>
    public enum SPCIStatus
    {
        GenericFailure,
        Success,
        FailedToOpenDevice,
        FailedToInitializeSPCI,
        FailedToGetFirmwareVersion,
        FailedToCloseDevice,
        SPCIScannerObjectNotValid,
        FailedToGetConfiguration,
        FailedToReadConfigFile,
        ConfigFilepathNotSpecified,
        FailedToConfigureScanner
    }
}
