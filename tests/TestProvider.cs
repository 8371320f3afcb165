/*
 * Supplies scanner plug-ins, models, network preferences and state recording from public fields,
 * and assembly-wide disables parallel test runs. Each plug-in lookup logs a name built from its
 * arguments and returns a plug-in carrying BatchSize. Each state set is logged as a serial-number
 * and state pair.
 */
using System.Collections.Generic;
using NGSolutionGlobals;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NGScannerCommunication.Tests
{
    /// <summary>
    /// The caller's data, as a configuration program would hand it to RSMControl: plug-ins carry
    /// the names they were looked up by, and every state the library sets is recorded.
    /// </summary>
    public class TestProvider : IScannerDataProvider
    {
        /// <summary>
        /// Copied into every plug-in handed out, so it must be set before the lookups run; it stays
        /// zero if never set.
        /// </summary>
        public int BatchSize;
        public bool UseSettings = true;
        public string IpStart = "127.0.0.1";
        public string IpEnd = "127.0.0.1";
        public readonly List<string> PlugIns = new List<string>();
        public readonly List<KeyValuePair<string, GlobalEnumerations.RSMScannerStates>> States =
            new List<KeyValuePair<string, GlobalEnumerations.RSMScannerStates>>();

        private ScannerPlugIn PlugIn(string name)
        {
            // The lock keeps concurrent lookups from corrupting the list, so tests can read every
            // recorded name afterwards.
            lock (PlugIns)
            {
                PlugIns.Add(name);
            }
            return new ScannerPlugIn { RSMAttributeBatchSize = BatchSize };
        }

        public ScannerPlugIn GetScannerPluginVersion(string model, string firmware, string combinedVersion = null)
        {
            // Records "model/firmware", so model "A" with firmware "1" logs "A/1"; combinedVersion
            // is ignored.
            return PlugIn(model + "/" + firmware);
        }

        public ScannerPlugIn GetLatestScannerPluginVersion(string model)
        {
            return PlugIn("latest " + model);
        }

        public ScannerPlugIn GetCombinedScannerPluginVersion(string childModel, string childFirmware, string combinedVersion,
            string parentModel, string parentFirmware, int bluetoothState)
        {
            // Only the two models are recorded, as "child+parent"; firmware, combinedVersion and
            // bluetoothState never appear in the name.
            return PlugIn(childModel + "+" + parentModel);
        }

        public ScannerPlugIn GetLatestCombinedScannerPluginVersion(string model, string pairedModel)
        {
            return PlugIn("latest " + model + "+" + pairedModel);
        }

        public ScannerModel GetScannerModel(string model)
        {
            return new ScannerModel { Model = model };
        }

        public void GetNetworkPreferences(out bool useSettings, out string ipStart, out string ipEnd)
        {
            useSettings = UseSettings;
            ipStart = IpStart;
            ipEnd = IpEnd;
        }

        /// <summary>
        /// The timeout is ignored; pairs are appended in call order and repeats are kept.
        /// </summary>
        public void SetRSMScannerStateSync(RSMScanner scanner, GlobalEnumerations.RSMScannerStates state, int timeout)
        {
            lock (States)
            {
                States.Add(new KeyValuePair<string, GlobalEnumerations.RSMScannerStates>(scanner.SerialNumber, state));
            }
        }
    }
}
