/*
 * Lists call outcomes as an enum whose members take implicit integer values, numbered from zero in
 * declaration order.
 */
namespace NGScannerCommunication
{
    /// <summary>
    /// The result of a call on a scanner or host, synchronous or reported by an event.
    /// </summary>
    public enum RSMStatus
    {
        /// <summary>
        /// Default is 0, so an RSMStatus field or array element that was never assigned reads as
        /// Default, not Succeeded.
        /// </summary>
        Default,
        /// <summary>
        /// Succeeded is 1; inserting a member above any entry renumbers every entry after it.
        /// </summary>
        Succeeded,
        Cancelled,
        ConfigurationBlockedDuringFirmwareUpdate,
        ConnectionFailure,
        CoreScannerGenericError,
        DiscoveryFailed,
        FileChecksumError,
        FileNotFound,
        FirmwareAlreadyResident,
        FirmwareDownloadAlreadyUnderway,
        FirmwareUnknown,
        FirmwareUpdateFailure,
        HostNotRegistered,
        InvalidIPAddressRange,
        MethodNotSupported,
        NoScannersFound,
        OperationTimedOut,
        ParameterValidationFailure,
        PropertyNotSupported,
        RSMDriverCorrupted,
        RegistrationFailed,
        ScannerNotFound,
        ScannerSearchError,
        ScnrDisconnDuringFWUpdate,
        UnknownErrorOccurred,
        WMIGenericFailure,
        XMLReaderExceptionOccurred
    }
}
