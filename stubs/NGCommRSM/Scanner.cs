// Stand-in for the missing NGCommRSM layer (remote scanner management): the scanner model, the
// status values, the request and response objects that RSMControl exchanges with the simulated
// scanner driver service kept in memory by RsmCommunicationManager.
using System.Collections.Generic;
using System.Net;

namespace NGCommRSM
{
    public enum ResponseStatusValues
    {
        NO_STATUS = -1,
        Success = 0,
        ScannerNotFound,
        FileNotFound,
        FileChecksumMismatch,
        FirmwareResident,
        FirmwareUpdateAlreadyInProgress,
        FirmwareUnknown,
        FirmwareUpdateFailed,
        WMIGenericFailure,
        IncompatibleTriggerMode,
        InvalidClassInQueryString,
        RSMDriverCorrupted,
        WMIAPIError1,
        WMIAPIError2,
        WMIAPIError3,
        MethodNotSupported,
        PropertyNotSupported,
        TransferBreakError,
        HostNotRegistered,
        ConnectionFailed,
        InvalidIPAddressRange
    }

    public enum FirmwareUpdateStateValues
    {
        Downloading,
        CommitComplete
    }

    public interface IScanner
    {
        int Id { get; set; }
        string SerialNumber { get; }
        string Key { get; }
        string Model { get; }
        IPAddress HostIpAddress { get; }
        string ScannerType { get; set; }
        string Firmware { get; }
        string ManufactureDate { get; }
        string ConfigName { get; }
        int ParentScannerID { get; set; }
        string DateOfFirstElectronicProgramming { get; }
        Dictionary<string, string> Properties { get; set; }
        int BluetoothState { get; set; }
        List<Dictionary<string, string>> ChildScanners { get; }
        Dictionary<string, string> ParentScanner { get; }
        bool IsRSM2 { get; }
        bool IsPortDisabled { get; }
    }

    /// <summary>
    /// A scanner as the driver service reports it. A null host means 127.0.0.1; null strings
    /// become empty; the mode starts as "SNAPI".
    /// </summary>
    public class Scanner : IScanner
    {
        private Dictionary<string, string> properties = new Dictionary<string, string>();

        public Scanner(IPAddress hostIpAddress, string serialNumber, string model)
            : this(hostIpAddress, serialNumber, model, string.Empty, string.Empty, string.Empty, string.Empty, false)
        {
        }

        public Scanner(IPAddress hostIpAddress, string serialNumber, string model, string firmware, string manufactureDate,
            string configName, string dateOfFirstElectronicProgramming, bool isRSM2)
        {
            HostIpAddress = hostIpAddress ?? IPAddress.Loopback;
            SerialNumber = serialNumber ?? string.Empty;
            Model = model ?? string.Empty;
            Firmware = firmware ?? string.Empty;
            ManufactureDate = manufactureDate ?? string.Empty;
            ConfigName = configName ?? string.Empty;
            DateOfFirstElectronicProgramming = dateOfFirstElectronicProgramming ?? string.Empty;
            IsRSM2 = isRSM2;
            ScannerType = "SNAPI";
            ChildScanners = new List<Dictionary<string, string>>();
            ParentScanner = new Dictionary<string, string>();
        }

        public int Id { get; set; }
        public string SerialNumber { get; }
        public string Key => SerialNumber;
        public string Model { get; }
        public IPAddress HostIpAddress { get; }
        public string ScannerType { get; set; }
        public string Firmware { get; internal set; }
        public string ManufactureDate { get; }
        public string ConfigName { get; }
        public int ParentScannerID { get; set; }
        public string DateOfFirstElectronicProgramming { get; }
        public int BluetoothState { get; set; }
        public List<Dictionary<string, string>> ChildScanners { get; internal set; }
        public Dictionary<string, string> ParentScanner { get; internal set; }
        public bool IsRSM2 { get; }
        public bool IsPortDisabled { get; set; }

        /// <summary>True while a SNAPI scanner is in its image sub-mode.</summary>
        public bool ImageMode { get; internal set; }

        public Dictionary<string, string> Properties
        {
            get { return properties; }
            set { properties = value ?? new Dictionary<string, string>(); }
        }
    }

    public interface IScannerResponse
    {
        IScanner Scanner { get; }
        ResponseStatusValues Status { get; }
        string Response { get; }
    }

    public interface IFirmwareUpdateResponse : IScannerResponse
    {
        FirmwareUpdateStateValues State { get; }
    }

    public class ScannerResponse : IScannerResponse
    {
        public ScannerResponse(IScanner scanner, ResponseStatusValues status, string response)
        {
            Scanner = scanner;
            Status = status;
            Response = response ?? string.Empty;
        }

        public IScanner Scanner { get; }
        public ResponseStatusValues Status { get; }
        public string Response { get; }
    }

    public class FirmwareUpdateResponse : ScannerResponse, IFirmwareUpdateResponse
    {
        public FirmwareUpdateResponse(IScanner scanner, ResponseStatusValues status, FirmwareUpdateStateValues state)
            : base(scanner, status, string.Empty)
        {
            State = state;
        }

        public FirmwareUpdateStateValues State { get; }
    }

    /// <summary>A read request: attribute ids separated by commas or spaces, bare or in an attrib_list.</summary>
    public class ScannerQuery
    {
        public ScannerQuery(IScanner scanner)
        {
            Scanner = scanner;
            Query = string.Empty;
        }

        public IScanner Scanner { get; }
        public string Query { get; private set; }

        public void SetQuery(string query)
        {
            Query = query ?? string.Empty;
        }
    }

    /// <summary>
    /// A write request: an attrib_list of values, sent BatchSize at a time (0: all at once) with
    /// BatchDelay ms between batches; exception ids go alone, exclusion ids are not sent.
    /// </summary>
    public class ScannerAttributeValues
    {
        public ScannerAttributeValues(IScanner scanner, string values)
            : this(scanner, values, 0, 0, null, null)
        {
        }

        public ScannerAttributeValues(IScanner scanner, string values, int batchSize, int batchDelay,
            List<int> exceptionList, List<int> exclusionList)
        {
            Scanner = scanner;
            Values = values ?? string.Empty;
            BatchSize = batchSize;
            BatchDelay = batchDelay;
            ExceptionList = exceptionList ?? new List<int>();
            ExclusionList = exclusionList ?? new List<int>();
        }

        public IScanner Scanner { get; }
        public string Values { get; }
        public int BatchSize { get; }
        public int BatchDelay { get; }
        public List<int> ExceptionList { get; }
        public List<int> ExclusionList { get; }
    }
}
