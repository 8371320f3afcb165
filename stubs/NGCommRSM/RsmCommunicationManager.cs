// Stand-in for the missing NGCommRSM layer (remote scanner management). It simulates the scanner
// driver service on the local host and on remote hosts: scanners attached in memory with current,
// stored and factory attribute values, host registration and discovery, firmware download and
// activation, host modes, auto switching and topology. No network is used; every ...Async call
// works on a background thread and raises its progress events, then its completed event.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;
using Values = System.Collections.Generic.SortedDictionary<int, NGCommRSM.Attr>;
using ValueList = System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, NGCommRSM.Attr>>;

namespace NGCommRSM
{
    /// <summary>One attribute value of a simulated scanner, with its data type.</summary>
    internal class Attr
    {
        public readonly string Type;
        public readonly string Value;

        public Attr(string type, string value)
        {
            Type = type;
            Value = value;
        }
    }

    public class RsmCommunicationManager
    {
        private const string LOCALHOST = "127.0.0.1";
        private const string MODE_HIDKB = "USBHIDKB";
        private const string MODE_IBMHID = "USBIBMHID";
        private const string MODE_SNAPI = "SNAPI";
        private const string NO_HOST_MESSAGE = "There was no host registered for the given IP address";
        private const string CONNECT_MESSAGE = "Failed to connect\r\n\r\nPossible Reasons:\r\n- Host Name or IP Address may be incorrect\r\n- Currently logged-on user credentials may not be sufficient\r\n- Firewall group policies of remote host may not be configured";
        private const string RANGE_MESSAGE = "Invalid IP Address range";
        private const string NOT_FOUND_MESSAGE = "Scanner not found";
        private const string FIRMWARE_MESSAGE = "Firmware update failed";
        private const string PARAMETER_MESSAGE = "Invalid Parameter";
        private const int FIRMWARE_STEPS = 10;
        private const int FIRMWARE_STEP_PAUSE = 30;
        private const int REENUMERATION_PAUSE = 300;

        private static readonly object instanceLock = new object();
        private static RsmCommunicationManager instance;

        private readonly object stateLock = new object();
        private readonly List<Device> devices = new List<Device>();
        private readonly HashSet<string> registeredHosts = new HashSet<string>();
        private readonly HashSet<string> autoSwitchHosts = new HashSet<string>();
        private readonly List<Job> jobs = new List<Job>();
        private int nextId = 1;

        private class Device
        {
            public Scanner Scanner;
            public Values Current;
            public Values Stored;
            public Values Factory;
            public string PendingFirmware;
            public Job Update;
        }

        private class Job
        {
            public object UserState;
            public volatile bool Cancelled;
        }

        private RsmCommunicationManager()
        {
            DirectCoreScannerAccess = true;
            AutoSwitchExceptionScannerIDList = new List<int>();
        }

#pragma warning disable 67 // declared for the callers; the stand-in has no data or notifications to report
        public event BarcodeDataEventHandler BarcodeDataEvent;
        public event ScannerNotificationEventHandler ScannerNotificationEventOccured;
#pragma warning restore 67
        public event ScannerDiscoveryEventHandler ScannerFound;
        public event ScannerDiscoveryEventHandler ScannerLost;
        public event RegisterHostsProgressChangedEventHandler RegisterHostsProgressChanged;
        public event AsyncCompletedEventHandler RegisterHostsCompleted;
        public event AsyncCompletedEventHandler UnregisterHostsCompleted;
        public event DiscoverScannersProgressChangedEventHandler DiscoverScannersProgressChanged;
        public event AsyncCompletedEventHandler DiscoverScannersCompleted;
        public event RsmProgressChangedEventHandler GetConfigurationsProgressChanged;
        public event AsyncCompletedEventHandler GetConfigurationsCompleted;
        public event RsmProgressChangedEventHandler SetAttributesProgressChanged;
        public event AsyncCompletedEventHandler SetAttributesCompleted;
        public event RsmProgressChangedEventHandler StoreAttributesProgressChanged;
        public event AsyncCompletedEventHandler StoreAttributesCompleted;
        public event UpdateFirmwareProgressChangedEventHandler UpdateFirmwareProgressChanged;
        public event AsyncCompletedEventHandler UpdateFirmwareCompleted;
        public event RsmProgressChangedEventHandler ActivateNewFirmwareProgressChanged;
        public event AsyncCompletedEventHandler ActivateNewFirmwareCompleted;

        public bool DirectCoreScannerAccess { get; set; }

        /// <summary>Ids that auto switching leaves in the mode they come up in.</summary>
        public List<int> AutoSwitchExceptionScannerIDList { get; }

        public static RsmCommunicationManager Instance()
        {
            lock (instanceLock)
            {
                return instance ?? (instance = new RsmCommunicationManager());
            }
        }

        public static bool IsCoreScannerAvailable() => true;

        /// <summary>For an IPv4 address a.b.c.d gives a.b.c.1 to a.b.c.254.</summary>
        public static bool FindIpAddressRange(string ip, out IPAddress start, out IPAddress end)
        {
            IPAddress address;
            start = end = null;

            if (ip == null || !IPAddress.TryParse(ip, out address) || address.AddressFamily != AddressFamily.InterNetwork)
            {
                return false;
            }

            byte[] bytes = address.GetAddressBytes();
            start = new IPAddress(new byte[] { bytes[0], bytes[1], bytes[2], 1 });
            end = new IPAddress(new byte[] { bytes[0], bytes[1], bytes[2], 254 });
            return true;
        }

        /// <summary>
        /// Tests and example only: plugs a scanner in. attributes is an attrib_list of the device's
        /// factory values. An Id of 0 gets the next free Id. Raises ScannerFound on the calling thread.
        /// </summary>
        public void AttachScanner(Scanner scanner, string attributes)
        {
            ValueList values = string.IsNullOrEmpty(attributes) ? new ValueList() : Parse(attributes);

            if (scanner == null || values == null)
            {
                throw new ArgumentException("A scanner and an <attrib_list> of <attribute><id/><datatype/><value/></attribute> are needed");
            }

            lock (stateLock)
            {
                if (devices.Any(d => d.Scanner == scanner || (scanner.Id != 0 && d.Scanner.Id == scanner.Id) ||
                    (scanner.SerialNumber != string.Empty && d.Scanner.SerialNumber == scanner.SerialNumber &&
                    d.Scanner.HostIpAddress.Equals(scanner.HostIpAddress))))
                {
                    throw new InvalidOperationException("A scanner with this Id, or this serial number on this host, is already attached");
                }

                scanner.Id = scanner.Id == 0 ? nextId : scanner.Id;
                nextId = Math.Max(nextId, scanner.Id + 1);
                Values factory = new Values();
                values.ForEach(v => factory[v.Key] = v.Value);
                devices.Add(new Device { Scanner = scanner, Factory = factory, Stored = new Values(factory), Current = new Values(factory) });
                ApplyAutoSwitching(scanner);
                UpdateTopologyLocked();
            }

            RaiseDiscovery(ScannerFound, scanner);
        }

        /// <summary>Tests and example only: unplugs a scanner, raising ScannerLost on the calling thread.</summary>
        public bool DetachScanner(Scanner scanner)
        {
            Device device;

            lock (stateLock)
            {
                if ((device = Find(scanner)) == null)
                {
                    return false;
                }

                devices.Remove(device);
                UpdateTopologyLocked();
            }

            RaiseDiscovery(ScannerLost, device.Scanner);
            return true;
        }

        public void RegisterHostsAsync(IPAddress hostIpAddress, object userState) => RegisterHostsAsync(hostIpAddress, hostIpAddress, userState);

        /// <summary>
        /// One progress event per address: existing hosts register, others get the connect error.
        /// The completion carries an error only when no address registered.
        /// </summary>
        public void RegisterHostsAsync(IPAddress startIpAddress, IPAddress endIpAddress, object userState)
        {
            Start(userState, job =>
            {
                List<string> addresses = Addresses(startIpAddress, endIpAddress);
                Exception lastError = Error(RANGE_MESSAGE, ResponseStatusValues.InvalidIPAddressRange);
                bool anyRegistered = false;

                for (int i = 0; addresses != null && i < addresses.Count; i++)
                {
                    CheckCancelled(job);
                    Exception error = null;

                    lock (stateLock)
                    {
                        if (addresses[i] == LOCALHOST || devices.Any(d => d.Scanner.HostIpAddress.ToString() == addresses[i]))
                        {
                            registeredHosts.Add(addresses[i]);
                            anyRegistered = true;
                        }
                        else
                        {
                            error = lastError = Error(CONNECT_MESSAGE, ResponseStatusValues.ConnectionFailed);
                        }
                    }

                    RegisterHostsProgressChanged?.Invoke(this, new RegisterHostsProgressChangedEventArgs(addresses[i], error, Percent(i, addresses.Count), userState));
                }

                return anyRegistered ? null : lastError;
            }, () => RegisterHostsCompleted);
        }

        public void UnregisterHostsAsync(object userState)
        {
            Start(userState, job =>
            {
                lock (stateLock)
                {
                    registeredHosts.Clear();
                }

                return null;
            }, () => UnregisterHostsCompleted);
        }

        public void DiscoverScannersAsync(IPAddress hostIpAddress, object userState)
            => DiscoverScannersAsync(hostIpAddress, hostIpAddress, userState);

        /// <summary>
        /// One progress event per registered host in the range, with its scanners; when none is
        /// registered, one event (for the start address) and the completion with the no-host error.
        /// </summary>
        public void DiscoverScannersAsync(IPAddress startIpAddress, IPAddress endIpAddress, object userState)
        {
            Start(userState, job =>
            {
                List<string> addresses = Addresses(startIpAddress, endIpAddress);
                List<string> hosts;

                if (addresses == null)
                {
                    return Error(RANGE_MESSAGE, ResponseStatusValues.InvalidIPAddressRange);
                }

                lock (stateLock)
                {
                    hosts = addresses.Where(a => registeredHosts.Contains(a)).ToList();
                }

                if (hosts.Count == 0)
                {
                    Exception error = Error(NO_HOST_MESSAGE, ResponseStatusValues.HostNotRegistered);
                    DiscoverScannersProgressChanged?.Invoke(this, new DiscoverScannersProgressChangedEventArgs(addresses[0], null, error, 100, userState));
                    return error;
                }

                for (int i = 0; i < hosts.Count; i++)
                {
                    CheckCancelled(job);
                    IScanner[] found;

                    lock (stateLock)
                    {
                        found = OnHost(hosts[i]);
                    }

                    DiscoverScannersProgressChanged?.Invoke(this, new DiscoverScannersProgressChangedEventArgs(hosts[i], found, null, Percent(i, hosts.Count), userState));
                }

                return null;
            }, () => DiscoverScannersCompleted);
        }

        /// <summary>The scanners attached to 127.0.0.1, by Id.</summary>
        public ResponseStatusValues GetLocalScanners(out List<IScanner> scanners)
        {
            lock (stateLock)
            {
                scanners = OnHost(LOCALHOST).ToList();
            }

            return ResponseStatusValues.Success;
        }

        /// <summary>The stand-in assembly's version, for 127.0.0.1 and registered hosts.</summary>
        public ResponseStatusValues GetRSMDriverProviderVersion(IPAddress hostIpAddress, out string version)
        {
            lock (stateLock)
            {
                bool known = IsKnownHost(hostIpAddress);
                version = known ? typeof(RsmCommunicationManager).Assembly.GetName().Version.ToString() : string.Empty;
                return known ? ResponseStatusValues.Success : ResponseStatusValues.WMIGenericFailure;
            }
        }

        public ResponseStatusValues SetLocalHostAutoSwitching(bool enable) => SetAutoSwitching(enable, new[] { LOCALHOST });

        /// <summary>Sets the flag of 127.0.0.1 and of every registered host.</summary>
        public ResponseStatusValues SetHostAutoSwitching(bool enable)
        {
            lock (stateLock)
            {
                return SetAutoSwitching(enable, registeredHosts.Concat(new[] { LOCALHOST }).ToList());
            }
        }

        public ResponseStatusValues SetHostAutoSwitching(bool enable, IPAddress hostIpAddress)
        {
            lock (stateLock)
            {
                return IsKnownHost(hostIpAddress) ? SetAutoSwitching(enable, new[] { hostIpAddress.ToString() }) : ResponseStatusValues.WMIGenericFailure;
            }
        }

        /// <summary>
        /// Accepts a switch to "USBHIDKB", "USBIBMHID" or "SNAPI" and returns; like a USB
        /// re-enumeration, a background thread then, after a short pause, raises ScannerLost,
        /// changes the mode and raises ScannerFound (same Id), unless the scanner was detached
        /// meanwhile. Auto switching applies as it comes up.
        /// </summary>
        public bool SwitchHostMode(IScanner scanner, string mode)
        {
            Device device;

            lock (stateLock)
            {
                device = Find(scanner);

                if (device == null || (mode != MODE_HIDKB && mode != MODE_IBMHID && mode != MODE_SNAPI) || device.Scanner.ScannerType == mode)
                {
                    return device != null && device.Scanner.ScannerType == mode;
                }
            }

            Thread thread = new Thread(() =>
            {
                Thread.Sleep(REENUMERATION_PAUSE);

                lock (stateLock)
                {
                    if (!devices.Contains(device))
                    {
                        return;
                    }
                }

                RaiseDiscovery(ScannerLost, device.Scanner);

                lock (stateLock)
                {
                    if (!devices.Contains(device))
                    {
                        return;
                    }

                    device.Scanner.ScannerType = mode;
                    device.Scanner.ImageMode = false;
                    ApplyAutoSwitching(device.Scanner);
                }

                RaiseDiscovery(ScannerFound, device.Scanner);
            });
            thread.IsBackground = true;
            thread.Start();
            return true;
        }

        /// <summary>Puts a SNAPI scanner into its image sub-mode; false for another mode or an unknown Id.</summary>
        public bool SwitchToImageMode(int scannerId) => SetImageMode(scannerId, true);

        public bool SwitchToBarcodeMode(int scannerId) => SetImageMode(scannerId, false);

        /// <summary>Answers an attrib_list of the current values of the ids asked for, in that order.</summary>
        public IScannerResponse GetAttributes(ScannerQuery query)
        {
            return Answer(query.Scanner, device =>
            {
                string text = query.Query.Replace("<attrib_list>", " ").Replace("</attrib_list>", " ");
                ValueList values = new ValueList();

                foreach (string token in text.Split(new[] { ',', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int id;

                    if (!int.TryParse(token, out id) || !device.Current.ContainsKey(id))
                    {
                        return Reply(device, ResponseStatusValues.PropertyNotSupported);
                    }

                    values.Add(new KeyValuePair<int, Attr>(id, device.Current[id]));
                }

                return Reply(device, ResponseStatusValues.Success, Format(values));
            });
        }

        /// <summary>Answers "&lt;attrib_list&gt;id,id,...&lt;/attrib_list&gt;", ascending.</summary>
        public IScannerResponse GetAllAttributes(ScannerQuery query)
        {
            return Answer(query.Scanner, device =>
                Reply(device, ResponseStatusValues.Success, "<attrib_list>" + string.Join(",", device.Current.Keys) + "</attrib_list>"));
        }

        /// <summary>Writes current values, and stored ones too when persistent; all or nothing.</summary>
        public IScannerResponse SetAttributes(ScannerAttributeValues values, bool persistent)
        {
            return Answer(values.Scanner, device =>
            {
                ValueList parsed = Parse(values.Values);
                bool written = parsed != null && Write(device, parsed.Where(v => !values.ExclusionList.Contains(v.Key)), persistent);
                return Reply(device, written ? ResponseStatusValues.Success : ResponseStatusValues.PropertyNotSupported);
            });
        }

        public void SetAttributesAsync(ScannerAttributeValues values, object userState)
            => WriteAsync(values, false, userState, () => SetAttributesProgressChanged, () => SetAttributesCompleted);

        public void StoreAttributesAsync(ScannerAttributeValues values, object userState)
            => WriteAsync(values, true, userState, () => StoreAttributesProgressChanged, () => StoreAttributesCompleted);

        /// <summary>One progress event per scanner with all its current values.</summary>
        public void GetConfigurationsAsync(IScanner[] scanners, object userState)
        {
            EachScannerAsync(scanners, userState, device => Reply(device, ResponseStatusValues.Success, Format(device.Current)),
                () => GetConfigurationsProgressChanged, () => GetConfigurationsCompleted);
        }

        /// <summary>Resets current and stored values to the factory values.</summary>
        public IScannerResponse SetScannerDefaults(IScanner scanner, int defaultsType)
        {
            return Answer(scanner, device =>
            {
                device.Current = new Values(device.Factory);
                device.Stored = new Values(device.Factory);
                return Reply(device, ResponseStatusValues.Success);
            });
        }

        /// <summary>Resets current values to the stored values.</summary>
        public IScannerResponse RebootDevice(IScanner scanner)
        {
            return Answer(scanner, device =>
            {
                device.Current = new Values(device.Stored);
                return Reply(device, ResponseStatusValues.Success);
            });
        }

        public bool RebootAllScanners()
        {
            lock (stateLock)
            {
                devices.ForEach(d => d.Current = new Values(d.Stored));
            }

            return true;
        }

        /// <summary>
        /// Reads the file in ten steps (Downloading, the last CommitComplete), then holds the file
        /// name without extension as the scanner's pending firmware.
        /// </summary>
        public void UpdateFirmwareAsync(IScanner scanner, object userState, string firmwareFilePath, bool updateViaSnapi)
        {
            Start(userState, job =>
            {
                Device device;
                ResponseStatusValues status = ResponseStatusValues.Success;

                lock (stateLock)
                {
                    device = Find(scanner);

                    if (device == null)
                    {
                        status = ResponseStatusValues.ScannerNotFound;
                    }
                    else if (string.IsNullOrEmpty(firmwareFilePath) || !File.Exists(firmwareFilePath))
                    {
                        status = ResponseStatusValues.FileNotFound;
                    }
                    else if (device.Update != null)
                    {
                        status = ResponseStatusValues.FirmwareUpdateAlreadyInProgress;
                    }
                    else
                    {
                        device.Update = job;
                    }
                }

                if (status != ResponseStatusValues.Success)
                {
                    return FirmwareFailure(scanner, status, 0, userState);
                }

                try
                {
                    using (FileStream file = File.OpenRead(firmwareFilePath))
                    {
                        for (int step = 1; step <= FIRMWARE_STEPS; step++)
                        {
                            CheckCancelled(job);

                            lock (stateLock)
                            {
                                if (!devices.Contains(device))
                                {
                                    return FirmwareFailure(device.Scanner, ResponseStatusValues.TransferBreakError, (step - 1) * 10, userState);
                                }
                            }

                            Skip(file, file.Length * step / FIRMWARE_STEPS - file.Length * (step - 1) / FIRMWARE_STEPS);
                            Thread.Sleep(FIRMWARE_STEP_PAUSE);
                            CheckCancelled(job);

                            if (step == FIRMWARE_STEPS)
                            {
                                lock (stateLock)
                                {
                                    device.PendingFirmware = FileNameWithoutExtension(firmwareFilePath);
                                }
                            }

                            FirmwareUpdateStateValues state = step == FIRMWARE_STEPS ? FirmwareUpdateStateValues.CommitComplete : FirmwareUpdateStateValues.Downloading;
                            UpdateFirmwareProgressChanged?.Invoke(this, new UpdateFirmwareProgressChangedEventArgs(
                                new FirmwareUpdateResponse(device.Scanner, ResponseStatusValues.Success, state), null, step * 10, userState));
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    return FirmwareFailure(device.Scanner, ResponseStatusValues.FirmwareUpdateFailed, 0, userState);
                }
                finally
                {
                    lock (stateLock)
                    {
                        device.Update = device.Update == job ? null : device.Update;
                    }
                }

                return null;
            }, () => UpdateFirmwareCompleted);
        }

        /// <summary>Stops the scanner's running update, which then completes cancelled; false if none runs.</summary>
        public bool AbortFirmwareUpdate(IScanner scanner)
        {
            lock (stateLock)
            {
                Device device = Find(scanner);

                if (device == null || device.Update == null)
                {
                    return false;
                }

                device.Update.Cancelled = true;
                return true;
            }
        }

        /// <summary>Pending firmware becomes current; FirmwareUnknown when none is pending.</summary>
        public IScannerResponse ActivateNewFirmware(IScanner scanner) => Answer(scanner, Activate);

        /// <summary>One progress event per scanner, in the given order.</summary>
        public void ActivateNewFirmwareAsync(IScanner[] scanners, object userState)
            => EachScannerAsync(scanners, userState, Activate, () => ActivateNewFirmwareProgressChanged, () => ActivateNewFirmwareCompleted);

        public IScannerResponse ControlBeeperLED(IScanner scanner, int code) => ControlBeeperLED(scanner, new List<int> { code }, TimeSpan.Zero);

        /// <summary>Sounds the codes in turn, waiting delay between them.</summary>
        public IScannerResponse ControlBeeperLED(IScanner scanner, List<int> codes, TimeSpan delay)
        {
            IScannerResponse response = Answer(scanner, device => Reply(device, ResponseStatusValues.Success));

            for (int i = 1; response.Status == ResponseStatusValues.Success && codes != null && i < codes.Count; i++)
            {
                Thread.Sleep(delay > TimeSpan.Zero ? delay : TimeSpan.Zero);
            }

            return response;
        }

        public bool SoftTrigger(IScanner scanner)
            => Answer(scanner, device => Reply(device, ResponseStatusValues.Success)).Status == ResponseStatusValues.Success;

        /// <summary>Replaces the reference with the attached scanner.</summary>
        public ResponseStatusValues RefreshScanner(ref IScanner scanner)
        {
            IScannerResponse response = Answer(scanner, device => Reply(device, ResponseStatusValues.Success));
            scanner = response.Scanner;
            return response.Status;
        }

        /// <summary>Replaces each entry with the attached scanner; throws "Scanner not found" for an unknown one.</summary>
        public void PopulateTopologyEx(ref List<IScanner> scanners)
        {
            List<IScanner> result = new List<IScanner>();

            foreach (IScanner scanner in scanners)
            {
                IScannerResponse response = Answer(scanner, device => Reply(device, ResponseStatusValues.Success));

                if (response.Status != ResponseStatusValues.Success)
                {
                    throw Error(NOT_FOUND_MESSAGE, response.Status);
                }

                result.Add(response.Scanner);
            }

            scanners = result;
        }

        public void CancelAsync(object userState)
        {
            lock (stateLock)
            {
                jobs.Where(j => Equals(j.UserState, userState)).ToList().ForEach(j => j.Cancelled = true);
            }
        }

        /// <summary>
        /// Runs work on a background thread, then raises the completed event: Cancelled when the
        /// work stopped at a cancelled step, else with the error the work returned (or threw).
        /// </summary>
        private void Start(object userState, Func<Job, Exception> work, Func<AsyncCompletedEventHandler> completed)
        {
            Job job = new Job { UserState = userState };

            lock (stateLock)
            {
                jobs.Add(job);
            }

            Thread thread = new Thread(() =>
            {
                Exception error = null;
                bool cancelled = false;

                try
                {
                    error = work(job);
                }
                catch (OperationCanceledException)
                {
                    cancelled = true;
                }
                catch (Exception ex)
                {
                    error = ex;
                }

                lock (stateLock)
                {
                    jobs.Remove(job);
                }

                try
                {
                    completed()?.Invoke(this, new AsyncCompletedEventArgs(error, cancelled, userState));
                }
                catch (Exception)
                {
                    // A failing subscriber must not end the process from this worker thread.
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        private static void CheckCancelled(Job job)
        {
            if (job.Cancelled)
            {
                throw new OperationCanceledException();
            }
        }

        private static Exception Error(string message, ResponseStatusValues status)
        {
            Exception error = new Exception(message);
            error.Data["Error status code"] = status;
            return error;
        }

        private static int Percent(int index, int count) => (index + 1) * 100 / count;

        private void RaiseDiscovery(ScannerDiscoveryEventHandler handler, Scanner scanner)
            => handler?.Invoke(this, new DiscoveryArgs(new IScanner[] { scanner }));

        /// <summary>By Id when it is not 0, else by host address and serial number. Call under the lock.</summary>
        private Device Find(IScanner scanner)
        {
            return scanner == null ? null : devices.FirstOrDefault(d => scanner.Id != 0 ? d.Scanner.Id == scanner.Id :
                d.Scanner.SerialNumber == scanner.SerialNumber && d.Scanner.HostIpAddress.Equals(scanner.HostIpAddress ?? IPAddress.Loopback));
        }

        /// <summary>Runs action on the attached scanner (topology refreshed) under the lock; ScannerNotFound otherwise.</summary>
        private IScannerResponse Answer(IScanner scanner, Func<Device, IScannerResponse> action)
        {
            lock (stateLock)
            {
                UpdateTopologyLocked();
                Device device = Find(scanner);
                return device == null ? new ScannerResponse(scanner, ResponseStatusValues.ScannerNotFound, null) : action(device);
            }
        }

        private static IScannerResponse Reply(Device device, ResponseStatusValues status, string response = null)
        {
            return new ScannerResponse(device.Scanner, status, response);
        }

        private IScanner[] OnHost(string host)
            => devices.Where(d => d.Scanner.HostIpAddress.ToString() == host).OrderBy(d => d.Scanner.Id).Select(d => (IScanner)d.Scanner).ToArray();

        private bool IsKnownHost(IPAddress host) => host != null && (host.ToString() == LOCALHOST || registeredHosts.Contains(host.ToString()));

        private ResponseStatusValues SetAutoSwitching(bool enable, IEnumerable<string> hosts)
        {
            lock (stateLock)
            {
                foreach (string host in hosts)
                {
                    if (enable)
                    {
                        autoSwitchHosts.Add(host);
                    }
                    else
                    {
                        autoSwitchHosts.Remove(host);
                    }
                }
            }

            return ResponseStatusValues.Success;
        }

        /// <summary>A scanner coming up on an auto-switching host in another mode comes up as SNAPI.</summary>
        private void ApplyAutoSwitching(Scanner scanner)
        {
            if (autoSwitchHosts.Contains(scanner.HostIpAddress.ToString()) && !AutoSwitchExceptionScannerIDList.Contains(scanner.Id))
            {
                scanner.ScannerType = MODE_SNAPI;
            }
        }

        private bool SetImageMode(int scannerId, bool image)
        {
            lock (stateLock)
            {
                Device device = devices.FirstOrDefault(d => d.Scanner.Id == scannerId);

                if (device == null || (image && device.Scanner.ScannerType != MODE_SNAPI))
                {
                    return false;
                }

                device.Scanner.ImageMode = image;
                return true;
            }
        }

        /// <summary>
        /// A scanner whose ParentScannerID names an attached scanner gets BluetoothState 2 and
        /// ParentScanner; the parent gets 1 and one ChildScanners entry per child; others 0.
        /// </summary>
        private void UpdateTopologyLocked()
        {
            foreach (Scanner scanner in devices.Select(d => d.Scanner))
            {
                Scanner parent = devices.Select(d => d.Scanner).FirstOrDefault(p => p != scanner && p.Id != 0 && p.Id == scanner.ParentScannerID);
                scanner.ChildScanners = devices.Select(d => d.Scanner)
                    .Where(c => c != scanner && scanner.Id != 0 && c.ParentScannerID == scanner.Id).Select(Entry).ToList();
                scanner.ParentScanner = parent == null ? new Dictionary<string, string>() : Entry(parent);
                scanner.BluetoothState = parent != null ? 2 : (scanner.ChildScanners.Count > 0 ? 1 : 0);
            }
        }

        private static Dictionary<string, string> Entry(Scanner scanner)
            => new Dictionary<string, string> { { "modelnumber", scanner.Model }, { "firmware", scanner.Firmware } };

        /// <summary>Pending firmware becomes current. Call under the lock.</summary>
        private IScannerResponse Activate(Device device)
        {
            if (device.PendingFirmware == null)
            {
                return Reply(device, ResponseStatusValues.FirmwareUnknown);
            }

            device.Scanner.Firmware = device.PendingFirmware;
            device.PendingFirmware = null;
            UpdateTopologyLocked();
            return Reply(device, ResponseStatusValues.Success);
        }

        /// <summary>
        /// One progress event per scanner with answer(device). The completion carries the last
        /// error only when no scanner succeeded.
        /// </summary>
        private void EachScannerAsync(IScanner[] scanners, object userState, Func<Device, IScannerResponse> answer,
            Func<RsmProgressChangedEventHandler> progress, Func<AsyncCompletedEventHandler> completed)
        {
            IScanner[] targets = scanners ?? new IScanner[0];

            Start(userState, job =>
            {
                Exception lastError = null;
                bool anySucceeded = targets.Length == 0;

                for (int i = 0; i < targets.Length; i++)
                {
                    CheckCancelled(job);
                    IScannerResponse response = Answer(targets[i], answer);
                    Exception error = null;

                    if (response.Status == ResponseStatusValues.Success)
                    {
                        anySucceeded = true;
                    }
                    else
                    {
                        error = lastError = Error(response.Status == ResponseStatusValues.ScannerNotFound ? NOT_FOUND_MESSAGE : FIRMWARE_MESSAGE, response.Status);
                    }

                    progress()?.Invoke(this, new RsmProgressChangedEventArgs(response, error, Percent(i, targets.Length), userState));
                }

                return anySucceeded ? null : lastError;
            }, completed);
        }

        /// <summary>
        /// Sends the values batch by batch, one progress event per batch. A batch with an id the
        /// scanner does not hold (or a list that does not parse) is not written and stops the work.
        /// </summary>
        private void WriteAsync(ScannerAttributeValues values, bool persistent, object userState,
            Func<RsmProgressChangedEventHandler> progress, Func<AsyncCompletedEventHandler> completed)
        {
            Start(userState, job =>
            {
                ValueList parsed = Parse(values.Values);
                List<ValueList> batches = parsed == null ? new List<ValueList> { null } : Batches(parsed, values);

                for (int i = 0; i < batches.Count; i++)
                {
                    Thread.Sleep(i > 0 ? Math.Max(values.BatchDelay, 0) : 0);
                    CheckCancelled(job);
                    IScannerResponse response = Answer(values.Scanner, device =>
                        batches[i] != null && Write(device, batches[i], persistent) ? Reply(device, ResponseStatusValues.Success, Format(batches[i]))
                            : Reply(device, ResponseStatusValues.PropertyNotSupported));
                    Exception error = response.Status == ResponseStatusValues.Success ? null :
                        Error(response.Status == ResponseStatusValues.ScannerNotFound ? NOT_FOUND_MESSAGE : PARAMETER_MESSAGE, response.Status);
                    progress()?.Invoke(this, new RsmProgressChangedEventArgs(response, error, Percent(i, batches.Count), userState));

                    if (error != null)
                    {
                        return error;
                    }
                }

                return null;
            }, completed);
        }

        /// <summary>Leaves out excluded ids, sends each exception id alone and the rest BatchSize at a time.</summary>
        private static List<ValueList> Batches(ValueList parsed, ScannerAttributeValues values)
        {
            List<ValueList> batches = new List<ValueList>();
            ValueList batch = new ValueList();

            foreach (KeyValuePair<int, Attr> value in parsed.Where(v => !values.ExclusionList.Contains(v.Key)))
            {
                if (values.ExceptionList.Contains(value.Key))
                {
                    batches.Add(new ValueList { value });
                    continue;
                }

                if (batch.Count == 0)
                {
                    batches.Add(batch);
                }

                batch.Add(value);
                batch = values.BatchSize > 0 && batch.Count >= values.BatchSize ? new ValueList() : batch;
            }

            return batches;
        }

        /// <summary>Writes the values (keeping each id's data type) if the scanner holds every id. Call under the lock.</summary>
        private static bool Write(Device device, IEnumerable<KeyValuePair<int, Attr>> values, bool persistent)
        {
            ValueList list = values.ToList();

            if (list.Any(v => !device.Current.ContainsKey(v.Key)))
            {
                return false;
            }

            foreach (KeyValuePair<int, Attr> value in list)
            {
                device.Current[value.Key] = new Attr(device.Current[value.Key].Type, value.Value.Value);

                if (persistent)
                {
                    device.Stored[value.Key] = device.Current[value.Key];
                }
            }

            return true;
        }

        /// <summary>Reads an attrib_list of attribute elements; null when it does not parse.</summary>
        private static ValueList Parse(string xml)
        {
            ValueList values = new ValueList();

            try
            {
                XmlDocument document = new XmlDocument();
                document.LoadXml(xml);

                if (document.DocumentElement.Name != "attrib_list")
                {
                    return null;
                }

                foreach (XmlNode node in document.DocumentElement.SelectNodes("attribute"))
                {
                    int id;

                    if (node["id"] == null || node["value"] == null || !int.TryParse(node["id"].InnerText.Trim(), out id))
                    {
                        return null;
                    }

                    string type = node["datatype"] == null ? string.Empty : node["datatype"].InnerText.Trim();
                    values.Add(new KeyValuePair<int, Attr>(id, new Attr(type, node["value"].InnerText.Trim())));
                }
            }
            catch (XmlException)
            {
                return null;
            }

            return values;
        }

        private static string Format(IEnumerable<KeyValuePair<int, Attr>> values)
        {
            StringBuilder text = new StringBuilder("<attrib_list>");

            foreach (KeyValuePair<int, Attr> value in values)
            {
                text.AppendFormat("<attribute><id>{0}</id><datatype>{1}</datatype><value>{2}</value></attribute>",
                    value.Key, SecurityElement.Escape(value.Value.Type), SecurityElement.Escape(value.Value.Value));
            }

            return text.Append("</attrib_list>").ToString();
        }

        /// <summary>The addresses from start to end (one address, or an ascending IPv4 range); null when invalid.</summary>
        private static List<string> Addresses(IPAddress start, IPAddress end)
        {
            if (start == null || end == null || start.Equals(end))
            {
                return start == null || end == null ? null : new List<string> { start.ToString() };
            }

            if (start.AddressFamily != AddressFamily.InterNetwork || end.AddressFamily != AddressFamily.InterNetwork)
            {
                return null;
            }

            Func<IPAddress, long> number = a => a.GetAddressBytes().Aggregate(0L, (n, b) => (n << 8) | b);
            List<string> addresses = new List<string>();

            for (long n = number(start); n <= number(end); n++)
            {
                addresses.Add(new IPAddress(new[] { (byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n }).ToString());
            }

            return addresses.Count == 0 ? null : addresses;
        }

        private Exception FirmwareFailure(IScanner scanner, ResponseStatusValues status, int percentage, object userState)
        {
            Exception error = Error(status == ResponseStatusValues.ScannerNotFound ? NOT_FOUND_MESSAGE : FIRMWARE_MESSAGE, status);
            UpdateFirmwareProgressChanged?.Invoke(this, new UpdateFirmwareProgressChangedEventArgs(
                new FirmwareUpdateResponse(scanner, status, FirmwareUpdateStateValues.Downloading), error, percentage, userState));
            return error;
        }

        private static void Skip(Stream stream, long count)
        {
            byte[] buffer = new byte[65536];

            for (int read; count > 0; count -= read)
            {
                if ((read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, count))) <= 0)
                {
                    throw new IOException("The firmware file ended early");
                }
            }
        }

        private static string FileNameWithoutExtension(string path)
        {
            string name = path.Substring(Math.Max(path.LastIndexOf('/'), path.LastIndexOf('\\')) + 1);
            return name.LastIndexOf('.') > 0 ? name.Substring(0, name.LastIndexOf('.')) : name;
        }
    }
}
