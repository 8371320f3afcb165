using System.Collections.Generic;

namespace NGSolutionGlobals
{
    /// <summary>
    /// Answers plug-in, model, scanner-state and network-preference questions from the caller's own
    /// data. The caller hands its implementation to RSMControl.Instance.
    /// </summary>
    public interface IScannerDataProvider
    {
        /// <summary>
        /// The plug-in that serves the given model and firmware; combinedVersion is the scanner's
        /// combined firmware version, when it reports one.
        /// </summary>
        ScannerPlugIn GetScannerPluginVersion(string model, string firmware, string combinedVersion = null);

        ScannerPlugIn GetLatestScannerPluginVersion(string model);

        /// <summary>
        /// The plug-in for a paired scanner and cradle: the child's model and firmware first, then
        /// the parent's.
        /// </summary>
        ScannerPlugIn GetCombinedScannerPluginVersion(string childModel, string childFirmware, string combinedVersion,
            string parentModel, string parentFirmware, int bluetoothState);

        ScannerPlugIn GetLatestCombinedScannerPluginVersion(string model, string pairedModel);

        ScannerModel GetScannerModel(string model);

        /// <summary>
        /// When useSettings is false, ipStart holds an address of the network to search.
        /// </summary>
        void GetNetworkPreferences(out bool useSettings, out string ipStart, out string ipEnd);

        /// <summary>
        /// Sets the scanner's state, waiting up to timeout milliseconds.
        /// </summary>
        void SetRSMScannerStateSync(RSMScanner scanner, GlobalEnumerations.RSMScannerStates state, int timeout);
    }
}
