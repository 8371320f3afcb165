using System;
using System.Collections.Generic;
using System.Net;

namespace NGSolutionGlobals
{
    /// <summary>
    /// A scanner on this host or a remote host, as the library reports it to the configuration
    /// program.
    /// </summary>
    public class RSMScanner
    {
        public RSMScanner(string serialNumber, string model, IPAddress hostIPAddress)
        {
            SerialNumber = serialNumber;
            Model = model;
            HostIPAddress = hostIPAddress;
            Properties = new Dictionary<string, string>();
        }

        public int Id { get; set; }

        public string SerialNumber { get; private set; }

        public string Model { get; private set; }

        public IPAddress HostIPAddress { get; private set; }

        public GlobalEnumerations.ScannerCommunicationMode ScannerType { get; set; }

        public string Firmware { get; set; }

        public string SecondaryModel { get; set; }

        public string SecondaryFirmware { get; set; }

        /// <summary>
        /// The manufacture date as the scanner reports it, for example "05MAR19".
        /// </summary>
        public string DateOfManufacture { get; set; }

        public DateTime DateOfManufactureEx { get; set; }

        /// <summary>
        /// The date of first electronic programming, formatted "YY-MM-DD".
        /// </summary>
        public string DateofEProgramming { get; set; }

        public string ConfigName { get; set; }

        public int ParentScannerID { get; set; }

        /// <summary>
        /// 1 for a parent with a paired child, 2 for a child with a parent, 0 otherwise.
        /// </summary>
        public int BluetoothState { get; set; }

        public bool IsRSM2 { get; set; }

        public bool IsPortDisabled { get; set; }

        public Dictionary<string, string> Properties { get; set; }

        public ScannerPlugIn PlugIn { get; set; }

        public ScannerPlugIn LatestPlugIn { get; set; }

        public RSMScale Scale { get; set; }

        public string Status { get; set; }

        public string Activity { get; set; }

        /// <summary>
        /// Copies the scanner; the copy shares its properties, plug-ins and scale.
        /// </summary>
        public RSMScanner Clone()
        {
            return (RSMScanner)MemberwiseClone();
        }
    }
}
