/*
 * Wraps a shared scanner communication manager behind one process-wide RSMControl object, turning
 * its low-level scanners, status codes and events into RSMScanner objects, RSMStatus values and
 * public events. Each ...Async starter stores an RSMAsyncCallData entry under the caller's
 * userState in a shared collection and starts a thread that runs a private static worker. The
 * RSMComm... handlers find that entry by the event's UserState, queue the progress args and signal
 * its notifiers. The worker drains the queue, raises the public progress events, waits for the
 * completion signal, raises the Completed event and removes the entry. Synchronous wrappers build
 * a comm-layer Scanner from host, serial and model, call the manager and map the response status.
 * Shared static state (auto-image scanner ID, firmware-download marks, manually switched scanners,
 * registered hosts) ties these paths together, and everything reaches the singleton created by
 * Instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Media.Imaging;
using System.Xml;
using NGCommRSM;
using NGSolutionGlobals;
using SPCITrans;

namespace NGScannerCommunication
{
	public class RSMControl
	{
		#region Variable Declarations

		private enum ParameterScannerbility
		{
			On,
			Off
		}

		/// <summary>
		/// Parsed once from LOCALHOST; RegisterHost, DiscoverScanners and the non-direct local
		/// discovery paths all use this address for the machine's own host.
		/// </summary>
		private readonly IPAddress localhost = IPAddress.Parse(LOCALHOST);

		/// <summary>
		/// Progress percentage at which every worker loop treats an operation as finished, even if
		/// its completion event has not yet been recorded.
		/// </summary>
		private const int COMPLETED_PERCENTAGE = 100;

		/// <summary>
		/// Milliseconds (60 s) that ConfigureScanners waits for each progress signal, and again for
		/// the completion signal, before giving up with OperationTimedOut.
		/// </summary>
		private const int CONFIG_WAIT_TIME = 60000;
		private const string DISABLE_PARAMETER_SCANNING = "<attrib_list><attribute><id>236</id><datatype>F</datatype><value>False</value></attribute></attrib_list>";
		/// <summary>
		/// Sent non-persistently by DisablePrivilegeMode, and only when
		/// ExitPrivilegeModeAfterProgramming is set.
		/// </summary>
		private const string DISABLE_PRIVILEDGE_MODE = "<attrib_list><attribute><id>20010</id><datatype>B</datatype><value>0</value></attribute></attrib_list>";
		/// <summary>
		/// Used when the configuration file's batch delay text is present but does not parse as an
		/// integer.
		/// </summary>
		private const int DEFAULT_ATTR_BATCH_DELAY = 0;
		/// <summary>
		/// Fallback when neither the scanner plug-in nor the configuration file supplies a usable
		/// batch size.
		/// </summary>
		private const int DEFAULT_ATTR_BATCH_SIZE = 5;
		private const string ENABLE_PARAMETER_SCANNING = "<attrib_list><attribute><id>236</id><datatype>F</datatype><value>True</value></attribute></attrib_list>";
		/// <summary>
		/// Sent non-persistently by EnablePrivilegeMode before attribute reads and configuration
		/// writes, and only when EnterPrivilegeModeWhenProgramming is set.
		/// </summary>
		private const string ENABLE_PRIVILEDGE_MODE = "<attrib_list><attribute><id>20010</id><datatype>B</datatype><value>1</value></attribute><attribute><id>20010</id><datatype>B</datatype><value>2</value></attribute></attrib_list>";

		/// <summary>
		/// Milliseconds (300 s) that UpdateFirmware waits for the completion signal after its
		/// progress loop; on timeout it reports FirmwareUpdateFailure and asks the manager to abort
		/// the download.
		/// </summary>
		private const int FWUP_COMP_EVENT_WAIT_TIME = 300000;
		/// <summary>
		/// Milliseconds (120 s) that UpdateFirmware waits between progress signals; a longer gap
		/// ends the progress loop early, and the completion wait then decides the outcome.
		/// </summary>
		private const int FWUP_PROG_WAIT_TIME = 120000;
		/// <summary>
		/// Compared with the text of the scanner's host address in UpdateFirmware; any other text
		/// sends the firmware file through a remote copy first and deletes that copy afterwards.
		/// </summary>
		private const string LOCALHOST = "127.0.0.1";
		/// <summary>
		/// Operation labels written in the last column of the scanner CSV log; operationNon is also
		/// the fallback when LogAllScanners gets a null or blank label.
		/// </summary>
		private const string operationAssetInfo = "asset info";
		private const string operationCombination = "comb";
		private const string operationConfig = "config";
		private const string operationFirmware = "firmware";
		private const string operationNon = "non";
		/// <summary>
		/// Folder name used both for the share path written to and for the path the remote host
		/// itself sees, under its C drive.
		/// </summary>
		private const string REMOTE_FIRMWARE_DIR = "symbscnrfw";
		/// <summary>
		/// Host-mode strings sent to the comm manager and matched against IScanner.ScannerType;
		/// CreateRSMScanner and CreateCommRSMScanner translate between these and
		/// ScannerCommunicationMode.
		/// </summary>
		private const string SCANNER_HIDKB = "USBHIDKB";
		private const string SCANNER_IBMOPOS = "USBIBMHID";
		private const string SCANNER_SNAPI = "SNAPI";
		/// <summary>
		/// XML element names ReadConfigurationData looks for in a configuration file; the attribute
		/// list is read as XML, the other four as element text.
		/// </summary>
		private const string TAG_NAME_ATTRIBUTE_LIST = "attrib_list";
		private const string TAG_NAME_ATTR_BATCH_DELAY = "rsm-attribute-batch-delay";
		private const string TAG_NAME_ATTR_BATCH_SIZE = "rsm-attribute-batch-size";
		private const string TAG_NAME_ATTR_EXCEPTION_LIST = "rsm-attribute-exception-list";
		private const string TAG_NAME_ATTR_EXCLUTION_LIST = "rsm-attribute-exclusion-list";
		/// <summary>
		/// Milliseconds Cleanup waits for the unregister-hosts completion before dropping the
		/// manager reference; it does not wait longer if unregistering is slow.
		/// </summary>
		private const int UNREGISTER_WAIT_TIME = 3000;

		private const string LOGING_REGISTRY_KEY = @"HKEY_LOCAL_MACHINE\SOFTWARE\Debug\NGScannerCommunication.dll";
		/// <summary>
		/// Maps ScannerCommunicationMode names to host-mode strings. Both USB SNAPI modes map to
		/// the same string, because this class handles image versus barcode mode through separate
		/// SwitchToImageMode and SwitchToBarcodeMode calls.
		/// </summary>
		private readonly static Dictionary<string, string> modeSynapseMap =
			new Dictionary<string, string>()
			{
				{GlobalEnumerations.ScannerCommunicationMode.DATA_USB_HID.ToString(), SCANNER_HIDKB}, 
				{GlobalEnumerations.ScannerCommunicationMode.DATA_USB_OPOS.ToString(), SCANNER_IBMOPOS},
				{GlobalEnumerations.ScannerCommunicationMode.DATA_USB_SNAPI.ToString(), SCANNER_SNAPI},
				{GlobalEnumerations.ScannerCommunicationMode.IMAGE_USB_SNAPI.ToString(), SCANNER_SNAPI}
			};

		/// <summary>
		/// ID of the single scanner kept in image mode automatically, or 0 for none. SwitchHostMode
		/// sets it, and the barcode, notification and found handlers re-request image mode for this
		/// ID.
		/// </summary>
		private static int autoImageScannerID = 0;

		/// <summary>
		/// The one instance created by Instance. Static workers and handlers reach public events
		/// and settings through this field, so they fail if Instance was never called.
		/// </summary>
		private static RSMControl instance;

		/// <summary>
		/// Replaced on every Instance call; supplies plug-in versions, scanner models, network
		/// preferences and scanner state updates to the workers.
		/// </summary>
		private static IScannerDataProvider scannerDataProvider;

		/// <summary>
		/// Keys looked up in IScanner.Properties by CreateRSMScanner to build the RSMScale attached
		/// to a scanner.
		/// </summary>
		private static string SCALE_MODEL_NUMBER = "ScaleModelNumber";

		private static string SCALE_SERIAL_NUMBER = "ScaleSerialNumber";

		private static string SCALE_FIRMWARE = "ScaleFirmware";

		private static string SCALE_DATE_OF_MANUFACTURER = "ScaleDateOfManufacture";

		/// <summary>
		/// Shared table of in-flight async operations keyed by userState. A worker owns its entry
		/// from AddValue until RemoveValue, and the event handlers only touch entries they can find
		/// here.
		/// </summary>
		private static RSMAsyncCallDataCollection callDataCollection = RSMAsyncCallDataCollection.Instance();

		/// <summary>
		/// Properties key for a combined firmware version, passed to the provider's plug-in
		/// lookups.
		/// </summary>
		private static string COMB_FW_VERSION = "CombinedFirmwareVersion";

		/// <summary>
		/// ScnrId keys of scanners whose firmware download is running. UpdateFirmware adds and
		/// removes them, ConfigureScanners refuses those scanners, and found, lost and barcode
		/// events drop a scanner's key when it reports in.
		/// </summary>
		private static List<string> fwupScnrList = new List<string>();

		/// <summary>
		/// Hosts registered so far; RegisterHost and RegisterHosts add to it, and IsRegistered
		/// consults it so that a host is not registered twice.
		/// </summary>
		private static RSMHostCollection hosts = RSMHostCollection.Instance();
		/// <summary>
		/// Keyboard-wedge listener, registered while a manually selected scanner is found in HID
		/// keyboard mode; its data is routed through KBData_HidData.
		/// </summary>
		private static HIDKBListener KBData = HIDKBListener.Instance();
		private static Logger logger = Logger.Instance();
		/// <summary>
		/// Folder and CSV file under the common application data folder, to which LogAllScanners
		/// appends one line per scanner.
		/// </summary>
		private static string LOG_DIR = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\123Scan2\Logs";
		private static string LOG_OF_SCANNERS_PATH = LOG_DIR + @"\Log of attached scanners.csv";
		/// <summary>
		/// Scanners chosen through DataViewSelectedScanner, keyed by Id. Handlers put these stored
		/// objects in place of freshly built ones when a scanner reports in HID keyboard mode or
		/// with an empty serial.
		/// </summary>
		private static  Dictionary<int, RSMScanner> manuallySwitchedScanners = new Dictionary<int, RSMScanner>();
		/// <summary>
		/// Shared comm-layer manager; Cleanup sets it to null, after which any method that reaches
		/// it throws.
		/// </summary>
		private static RsmCommunicationManager rsmCommMgr = RsmCommunicationManager.Instance();

		/// <summary>
		/// Guards only singleton creation and the provider replacement in Instance; other shared
		/// state is not locked by it.
		/// </summary>
		private static object syncLock = new object();

		/// <summary>
		/// Delegates are kept as fields so that the same objects can be added to the manager's
		/// events and later removed. Several operations share methodCompletedEventDelegate because
		/// its handler routes by UserState.
		/// </summary>
		private NGCommRSM.RsmProgressChangedEventHandler activateNewFirmwareProgressEventDelegate;

		private NGCommRSM.BarcodeDataEventHandler barcodeDataEventDelegate;
		private bool directCoreScannerAccess;
		private NGCommRSM.DiscoverScannersProgressChangedEventHandler discoveryProgressEventDelegate;
		/// <summary>
		/// Privilege-mode flags read by EnablePrivilegeMode and DisablePrivilegeMode through the
		/// singleton; entering defaults to on and exiting defaults to off.
		/// </summary>
		private bool enterPrivilegeModeWhenProgramming = true;
		private bool exitPrivilegeModeAfterProgramming = false;
		private NGCommRSM.RsmProgressChangedEventHandler getConfigurationsProgressEventDelegate;

		/// <summary>
		/// CSV writer opened lazily by LogAllScanners and kept open for the life of the object; the
		/// finalizer closes it.
		/// </summary>
		private StreamWriter logWriter;
		private AsyncCompletedEventHandler methodCompletedEventDelegate;
		private bool parameterScanningBlockedWhenProgramming = false;
		private NGCommRSM.RegisterHostsProgressChangedEventHandler registerHostsProgressEventDelegate;
		private NGCommRSM.ScannerDiscoveryEventHandler scannerFoundEventDelegate;
		private NGCommRSM.ScannerDiscoveryEventHandler scannerLostEventDelegate;
		private NGCommRSM.RsmProgressChangedEventHandler storeConfigurationProgressEventDelegate;
		private NGCommRSM.UpdateFirmwareProgressChangedEventHandler updateFirmwareProgressEventDelegate;
		private NGCommRSM.ScannerNotificationEventHandler scannerNotificationEventDelegate;

		/// <summary>
		/// Scanner currently selected in the data view; its setter keeps the manual list and the
		/// manager's auto-switch exception list in step.
		/// </summary>
		private NGSolutionGlobals.RSMScanner dataViewSelectedScanner;

		/// <summary>
		/// Public events are raised on worker threads or inside manager callbacks, without
		/// switching to the subscriber's thread, so UI subscribers must marshal the calls
		/// themselves.
		/// </summary>
		public event ActivateNewFirmwareProgressChangedEventHandler ActivateNewFirmwareProgressChanged;
		public event RSMAsyncCompletedEventHandler ActivateNewFirmwareCompleted;
		public event RSMAsyncCompletedEventHandler ConfigureScannersCompleted;
		public event ConfigureScannersProgressChangedEventHandler ConfigureScannersProgressChanged;
		public event RSMAsyncCompletedEventHandler GetLocalScannerModelsCompleted;
		public event GetScannerModelsProgressChangedEventHandler GetLocalScannerModelsProgressChanged;
		public event RSMAsyncCompletedEventHandler GetLocalScannersCompleted;
		public event GetScannersProgressChangedEventHandler GetLocalScannersProgressChanged;
		public event RSMAsyncCompletedEventHandler GetNetworkScannerModelsCompleted;
		public event GetScannerModelsProgressChangedEventHandler GetNetworkScannerModelsProgressChanged;
		public event RSMAsyncCompletedEventHandler GetNetworkScannersCompleted;
		public event GetScannersProgressChangedEventHandler GetNetworkScannersProgressChanged;
		public event RSMAsyncCompletedEventHandler GetScannerConfigurationsCompleted;
		public event GetScannerConfigurationsProgressChangedEventHandler GetScannerConfigurationsProgressChanged;
		public event RSMScannerBarcodeEventHandler ScannersBarcodeDataEvent;
		public event RSMScannerDiscoveryEventHandler ScannersFound;
		public event RSMScannerDiscoveryEventHandler ScannersLost;
		public event RSMAsyncCompletedEventHandler UpdateFirmwareCompleted;
		public event UpdateFirmwareProgressChangedEventHandler UpdateFirmwareProgressChanged;

		#endregion

		/// <summary>
		/// Private, so Instance is the only way to obtain the object. Creates the handler delegates
		/// once and permanently subscribes the discovery, barcode, firmware-update and notification
		/// events; other operations subscribe their events only for the length of a call. Direct
		/// access is enabled in the local field here and is not pushed to the manager until the
		/// property is set.
		/// </summary>
		private RSMControl()
		{
			registerHostsProgressEventDelegate = new RegisterHostsProgressChangedEventHandler(RSMCommRegisterHostsProgressChanged);
			methodCompletedEventDelegate = new AsyncCompletedEventHandler(RSMCommMethodCompleted);
			scannerFoundEventDelegate = new ScannerDiscoveryEventHandler(RSMCommScannerFoundEventOccurred);
			scannerLostEventDelegate = new ScannerDiscoveryEventHandler(RSMCommScannerLostEventOccurred);
			discoveryProgressEventDelegate = new DiscoverScannersProgressChangedEventHandler(RSMCommDiscoverScannersProgressChanged);
			getConfigurationsProgressEventDelegate = new RsmProgressChangedEventHandler(RSMCommGetConfigurationsProgressChanged);
			storeConfigurationProgressEventDelegate = new RsmProgressChangedEventHandler(RSMCommStoreAttributesProgressChanged);
			updateFirmwareProgressEventDelegate = new NGCommRSM.UpdateFirmwareProgressChangedEventHandler(RSMCommUpdateFirmwareProgressChanged);
			activateNewFirmwareProgressEventDelegate = new RsmProgressChangedEventHandler(RSMCommActivateNewFirmwareProgressChanged);
			barcodeDataEventDelegate = new BarcodeDataEventHandler(RSMCommBarcodeDataEvent);
			scannerNotificationEventDelegate = new ScannerNotificationEventHandler(RSMCommScannerNotificationChanged);
			directCoreScannerAccess = true;

			rsmCommMgr.ScannerFound += scannerFoundEventDelegate;
			rsmCommMgr.ScannerLost += scannerLostEventDelegate;
			rsmCommMgr.BarcodeDataEvent += barcodeDataEventDelegate;
			rsmCommMgr.UpdateFirmwareProgressChanged += updateFirmwareProgressEventDelegate;
			rsmCommMgr.UpdateFirmwareCompleted += methodCompletedEventDelegate;
			rsmCommMgr.DiscoverScannersProgressChanged += discoveryProgressEventDelegate;
			rsmCommMgr.DiscoverScannersCompleted += methodCompletedEventDelegate;
			rsmCommMgr.ScannerNotificationEventOccured += scannerNotificationEventDelegate;
		}


        /// <summary>
        /// Releases the CSV writer; any failure while closing is swallowed, because a finalizer
        /// must not throw.
        /// </summary>
        ~RSMControl()
        {
            if (logWriter != null)
            {
                try
                {
                    logWriter.Flush();
                    logWriter.Close();
                    logWriter.Dispose();
                }
                catch { }
            }
        }

		public bool DirectCoreScannerAccess 
		{
			get { return directCoreScannerAccess; }
			// Keeps the local flag and the manager's flag in step; IsDirectCoreScannerAccess also
			// needs the manager to report availability before the direct path is taken.
			set { directCoreScannerAccess = value; rsmCommMgr.DirectCoreScannerAccess = value; }
		}

		public bool EnterPrivilegeModeWhenProgramming 
		{
			get { return enterPrivilegeModeWhenProgramming; }
			set { enterPrivilegeModeWhenProgramming = value; }
		}

		public bool ExitPrivilegeModeAfterProgramming 
		{
			get { return exitPrivilegeModeAfterProgramming; }
			set { exitPrivilegeModeAfterProgramming = value; }
		}

		public bool ParameterScanningBlockedWhenProgramming 
		{
			get { return parameterScanningBlockedWhenProgramming; }
			set { parameterScanningBlockedWhenProgramming = value; }
		}

		public RSMScanner DataViewSelectedScanner 
		{ 
			get { return dataViewSelectedScanner; } 
			// The previous selection is first removed from both lists. Then null empties both
			// lists completely, while a new scanner is added to each without duplicates. Selecting
			// A and then B leaves only B; selecting null also unregisters the HID keyboard
			// listener.
			set
			{
				if (dataViewSelectedScanner != null)
				{
					if (manuallySwitchedScanners.ContainsKey(dataViewSelectedScanner.Id))
					{
						manuallySwitchedScanners.Remove(dataViewSelectedScanner.Id);
					}

					if (rsmCommMgr.AutoSwitchExceptionScannerIDList.Contains(dataViewSelectedScanner.Id))
					{
						rsmCommMgr.AutoSwitchExceptionScannerIDList.Remove(dataViewSelectedScanner.Id);
					}
				}

				if (value == null)
				{
					rsmCommMgr.AutoSwitchExceptionScannerIDList.Clear();
					manuallySwitchedScanners.Clear();
					
					if (KBData.Registered)
					{
						KBData.Unregister();
						// Removing a newly built delegate works because delegates to the same
						// static method compare equal.
						KBData.HidData -= new HIDKBListener.hidDataEventExternalHandler(KBData_HidData);
					}
				}
				else
				{
					if (!manuallySwitchedScanners.ContainsKey(value.Id))
					{
						manuallySwitchedScanners.Add(value.Id, value);
					}

					if (!rsmCommMgr.AutoSwitchExceptionScannerIDList.Contains(value.Id))
					{
						rsmCommMgr.AutoSwitchExceptionScannerIDList.Add(value.Id);
					}
				}

				dataViewSelectedScanner = value;
			}
		}

		/// <summary>
		/// Lazy creation under syncLock, so only one object is ever built. The provider is
		/// overwritten on every call, so the last caller's provider serves all workers and handlers
		/// from then on.
		/// </summary>
		public static RSMControl Instance(IScannerDataProvider scannerDataProvider)
		{
			lock (syncLock)
			{
				if (instance == null)
				{
					instance = new RSMControl();
				}

				RSMControl.scannerDataProvider = scannerDataProvider;
			}

			return instance;
		}

		public RSMStatus ActivateNewFirmware(RSMScanner scanner)
		{
			// Runs on the caller's thread. Only host, serial and model go into the comm-layer
			// scanner, and the response status is mapped through FindRSMStatus.
			Scanner commSystemScanner = new Scanner(scanner.HostIPAddress, scanner.SerialNumber, scanner.Model);

			IScannerResponse response = rsmCommMgr.ActivateNewFirmware(commSystemScanner);
			RSMStatus status = FindRSMStatus(response.Status);
			return status;
		}

		/// <summary>
		/// Starts the batch activation worker on a background thread; the call data carries
		/// userState and the scanner list. If the collection refuses the entry, no thread starts
		/// and no event is ever raised for this userState.
		/// </summary>
		public void ActivateNewFirmwareAsync(object userState, List<RSMScanner> scanners)
		{
			logger.Log("ActivateNewFirmwareAsync ", scanners);
			Thread thread = new Thread(new ParameterizedThreadStart(ActivateNewFirmware));
			thread.IsBackground = true;

			RSMAsyncCallData callData = new RSMAsyncCallData(userState);
			LogAllScanners(scanners, operationFirmware);
			callData.Scanners = scanners;
			if (callDataCollection.AddValue(callData))
			{
				thread.Start(callData);
			}
		}

		public void CancelAsync(object userState)
		{
			// Forwards the cancel. The running worker learns of it through its completion event's
			// Cancelled flag and reports RSMStatus.Cancelled.
			rsmCommMgr.CancelAsync(userState);
		}

		/// <summary>
		/// Unregisters all hosts under a fresh GUID userState, waits at most UNREGISTER_WAIT_TIME,
		/// then drops the shared manager. It must be the last call on the class, and it also clears
		/// the auto-image scanner ID.
		/// </summary>
		public void Cleanup()
		{
			object userState = Guid.NewGuid();

			autoImageScannerID = 0;

			RSMAsyncCallData callData = new RSMAsyncCallData(userState);
			// The notifiers must exist before the async call, because RSMCommMethodCompleted
			// ignores entries whose ProgressEventNotifier is still null.
			callData.ProgressEventNotifier = new AutoResetEvent(false);
			callData.CompletedEventNotifier = new AutoResetEvent(false);
			callDataCollection.AddValue(callData);
			rsmCommMgr.UnregisterHostsCompleted += methodCompletedEventDelegate;
			rsmCommMgr.UnregisterHostsAsync(userState);
			callData.CompletedEventNotifier.WaitOne(UNREGISTER_WAIT_TIME);
			rsmCommMgr = null;
		}

		/// <summary>
		/// Convenience overload that persists the configuration, which means the worker stores the
		/// values rather than only setting them.
		/// </summary>
		public void ConfigureScannersAsync(object userState, RSMScanner scanner, string configFilepath)
		{
			ConfigureScannersAsync(userState, scanner, configFilepath, true);
		}

		/// <summary>
		/// Wraps the scanner in a one-item list because the worker reads Scanners[0]. IsPersist
		/// chooses StoreAttributesAsync or SetAttributesAsync, and the file is parsed later on the
		/// worker thread.
		/// </summary>
		public void ConfigureScannersAsync(object userState, RSMScanner scanner, string configFilepath, bool isPersist)
		{
			logger.Log("ConfigureScannersAsync: configFilePath = " + configFilepath + ", Scanner S/N: " + scanner.SerialNumber);
			Thread thread = new Thread(new ParameterizedThreadStart(ConfigureScanners));
			thread.IsBackground = true;

			RSMAsyncCallData callData = new RSMAsyncCallData(userState);
			List<RSMScanner> scanners = new List<RSMScanner>();
			scanners.Add(scanner);
			LogAllScanners(scanners, operationConfig);
			callData.Scanners = scanners;
			callData.IsPersist = isPersist;
			callData.Filepath = configFilepath;

			if (callDataCollection.AddValue(callData))
			{
				thread.Start(callData);
			}

		}

		/// <summary>
		/// The enum code is cast to int for the manager; the int overloads below accept any code,
		/// including values outside BeeperLEDCode.
		/// </summary>
		public RSMStatus ControlBeeperLED(RSMScanner scanner, BeeperLEDCode code)
		{
			Scanner commSystemScanner = new Scanner(scanner.HostIPAddress, scanner.SerialNumber, scanner.Model);

			IScannerResponse response = rsmCommMgr.ControlBeeperLED(commSystemScanner, (int)code);
			RSMStatus status = FindRSMStatus(response.Status);
			return status;
		}

		/// <summary>
		/// Converts each enum code to int in order, and passes the list and the delay unchanged to
		/// the manager.
		/// </summary>
		public RSMStatus ControlBeeperLED(RSMScanner scanner, List<BeeperLEDCode> codeList, TimeSpan delay)
		{
			Scanner commSystemScanner = new Scanner(scanner.HostIPAddress, scanner.SerialNumber, scanner.Model);
			List<int> codeIntList = new List<int>();
			foreach (BeeperLEDCode code in codeList)
			{
				codeIntList.Add((int)code);
			}

			IScannerResponse response = rsmCommMgr.ControlBeeperLED(commSystemScanner, codeIntList, delay);
			RSMStatus status = FindRSMStatus(response.Status);
			return status;
		}

		public RSMStatus ControlBeeperLED(RSMScanner scanner, int code)
		{
			Scanner commSystemScanner = new Scanner(scanner.HostIPAddress, scanner.SerialNumber, scanner.Model);

			IScannerResponse response = rsmCommMgr.ControlBeeperLED(commSystemScanner, code);
			RSMStatus status = FindRSMStatus(response.Status);
			return status;
		}

		public RSMStatus ControlBeeperLED(RSMScanner scanner, List<int> codeList, TimeSpan delay)
		{
			Scanner commSystemScanner = new Scanner(scanner.HostIPAddress, scanner.SerialNumber, scanner.Model);

			IScannerResponse response = rsmCommMgr.ControlBeeperLED(commSystemScanner, codeList, delay);
			RSMStatus status = FindRSMStatus(response.Status);
			return status;
		}

		/// <summary>
		/// Obsolete with error set, so any caller fails to compile; the private overload of the
		/// same name is still used by the async model worker.
		/// </summary>
		[Obsolete("Deprecated", true)]
		public List<ScannerModel> GetLocalScannerModels()
		{
			List<ScannerModel> scannerModels;
			object userState = Guid.NewGuid();
			this.GetLocalScannerModels(out scannerModels, userState);
			logger.Log("GetLocalScannerModels", scannerModels);
			return scannerModels; 
		}

		[Obsolete("Deprecated", true)]
		public RSMStatus GetLocalScannerModels(out List<ScannerModel> scannerModels)
		{
			object userState = Guid.NewGuid();
			this.GetLocalScannerModels(out scannerModels, userState);
			RSMStatus status = RSMStatus.Default;
			RSMAsyncCallData callData;
			if (callDataCollection.GetValue(userState, out callData))
			{
				status = callData.Status;
			}
			logger.Log("GetLocalScannerModels", scannerModels);
			return status;
		}

		[Obsolete("Deprecated", true)]
		public void GetLocalScannerModelsAsync(object userState)
		{
			logger.Log("GetLocalScannerModelsAsync");
			Thread thread = new Thread(new ParameterizedThreadStart(GetLocalScannerModels));
			thread.IsBackground = true;
			thread.Start(userState);
		}

		/// <summary>
		/// Synchronous local discovery under a fresh GUID userState; the result is also logged to
		/// the CSV as asset info. A failure yields an empty list, never null.
		/// </summary>
		public List<RSMScanner> GetLocalScanners()
		{
			List<RSMScanner> scanners;
			object userState = Guid.NewGuid();
			this.GetLocalScanners(out scanners, userState);
			logger.Log("GetLocalScanners", scanners);
			LogAllScanners(scanners, operationAssetInfo);
			return scanners;
		}

		/// <summary>
		/// Same as the overload above, but returns the status; scanners is an empty list on
		/// failure.
		/// </summary>
		public RSMStatus GetLocalScanners(out List<RSMScanner> scanners)
		{
			RSMStatus status = RSMStatus.Default;
			object userState = Guid.NewGuid();
			status = this.GetLocalScanners(out scanners, userState);
			logger.Log("GetLocalScanners", scanners);
			LogAllScanners(scanners, operationAssetInfo);
			return status;
		}

		/// <summary>
		/// Runs the static GetLocalScanners worker on a background thread; results arrive only
		/// through GetLocalScannersProgressChanged and GetLocalScannersCompleted.
		/// </summary>
		public void GetLocalScannersAsync(object userState)
		{
			logger.Log("GetLocalScannersAsync");
			Thread thread = new Thread(new ParameterizedThreadStart(GetLocalScanners));
			thread.IsBackground = true;
			thread.Start(userState);
		}

		[Obsolete("Deprecated", true)]
		public void GetNetworkScannerModelsAsync(object userState)
		{
			logger.Log("GetNetworkScannerModelsAsync");
			Thread thread = new Thread(new ParameterizedThreadStart(GetNetworkScannerModels));
			thread.IsBackground = true;
			thread.Start(userState);
		}

		/// <summary>
		/// Covers the address range taken from the provider's network preferences; see the
		/// GetNetworkScanners worker for the sequence.
		/// </summary>
		public void GetNetworkScannersAsync(object userState)
		{
			logger.Log("GetNetworkScannersAsync");
			Thread thread = new Thread(new ParameterizedThreadStart(GetNetworkScanners));
			thread.IsBackground = true;
			thread.Start(userState);
		}

		/// <summary>
		/// Passthrough; the version string comes straight from the manager and the status is
		/// mapped.
		/// </summary>
		public RSMStatus GetRSMDriverProviderVersion(IPAddress hostIpAddress, out string version)
		{
			var status = rsmCommMgr.GetRSMDriverProviderVersion(hostIpAddress, out version);

			return FindRSMStatus(status);
		}

		/// <summary>
		/// Privilege mode is requested before the query when enabled. On any non-success response
		/// attribValues is an empty string rather than null, so callers should test the returned
		/// status.
		/// </summary>
		public RSMStatus GetScannerAttributes(RSMScanner scanner, string attribList, out string attribValues)
		{
			Scanner commSystemScanner = new Scanner(scanner.HostIPAddress, scanner.SerialNumber, scanner.Model);
			EnablePrivilegeMode(commSystemScanner);
			ScannerQuery query = new ScannerQuery(commSystemScanner);
			query.SetQuery(attribList);
			IScannerResponse response = rsmCommMgr.GetAttributes(query);

			if (response.Status == ResponseStatusValues.Success)
			{
				attribValues = response.Response;
			}
			else
			{
				attribValues = string.Empty;
			}

			RSMStatus status = FindRSMStatus(response.Status);
			return status;
		}

		/// <summary>
		/// Same as GetScannerAttributes, but the query carries no attribute list, so the manager is
		/// asked for every attribute.
		/// </summary>
		public RSMStatus GetAllScannerAttributes(RSMScanner scanner, out string attribList)
		{
			Scanner commSystemScanner = new Scanner(scanner.HostIPAddress, scanner.SerialNumber, scanner.Model);
			EnablePrivilegeMode(commSystemScanner);
			ScannerQuery query = new ScannerQuery(commSystemScanner);
			IScannerResponse response = rsmCommMgr.GetAllAttributes(query);

			if (response.Status == ResponseStatusValues.Success)
			{
				attribList = response.Response;
			}
			else
			{
				attribList = string.Empty;
			}

			RSMStatus status = FindRSMStatus(response.Status);
			return status;
		}

		/// <summary>
		/// Obsolete as a warning only. Each scanner's configuration arrives in its own
		/// GetScannerConfigurationsProgressChanged event.
		/// </summary>
		[Obsolete("Deprecated", false)]
		public void GetScannerConfigurationsAsync(object userState, List<RSMScanner> scanners)
		{
			logger.Log("GetScannerConfigurationsAsync", scanners);
			Thread thread = new Thread(new ParameterizedThreadStart(GetScannerConfigurations));
			LogAllScanners(scanners, operationAssetInfo);
			RSMAsyncCallData callData = new RSMAsyncCallData(userState);
			callData.Scanners = scanners;

			if (callDataCollection.AddValue(callData))
			{
				thread.Start(callData);
			}
		}

		/// <summary>
		/// The manager reports only success or failure, so every failure maps to
		/// UnknownErrorOccurred.
		/// </summary>
		public RSMStatus RebootAllScanners()
		{
			bool ok = rsmCommMgr.RebootAllScanners();
			
			if (ok)
			{
				return RSMStatus.Succeeded;
			}
			else
			{
				return RSMStatus.UnknownErrorOccurred;
			}
		}

		public RSMStatus RebootDevice(RSMScanner scanner)
		{
			Scanner commSystemScanner = new Scanner(scanner.HostIPAddress, scanner.SerialNumber, scanner.Model);

			IScannerResponse response = rsmCommMgr.RebootDevice(commSystemScanner);
			RSMStatus status = FindRSMStatus(response.Status);
			return status;
		}

		/// <summary>
		/// Queries the scanner again and copies selected fields back into the caller's object
		/// whatever status comes back. Firmware, config name, port state and e-programming date
		/// always update; the Bluetooth, plug-in, secondary-device, properties and status fields
		/// update only when the refreshed BluetoothState is above 0.
		/// </summary>
		public RSMStatus RefreshScanner(ref RSMScanner scanner)
		{
			IScanner commSystemScanner = new Scanner(scanner.HostIPAddress, scanner.SerialNumber, scanner.Model);
			ResponseStatusValues status = rsmCommMgr.RefreshScanner(ref commSystemScanner);
			RSMScanner updatedScanner = CreateRSMScanner(commSystemScanner);
			scanner.Firmware = updatedScanner.Firmware;
			scanner.ConfigName = updatedScanner.ConfigName;

			if(updatedScanner.BluetoothState > 0)
			{
				scanner.BluetoothState = updatedScanner.BluetoothState;
				scanner.LatestPlugIn = updatedScanner.LatestPlugIn;
				scanner.PlugIn = updatedScanner.PlugIn;
				scanner.Properties = updatedScanner.Properties;
				scanner.SecondaryFirmware = updatedScanner.SecondaryFirmware;
				scanner.SecondaryModel = updatedScanner.SecondaryModel;
                scanner.Status = updatedScanner.Status;

			}
			scanner.IsPortDisabled = commSystemScanner.IsPortDisabled;
			// The raw date is parsed and reformatted as YY-MM-DD; an unreadable date becomes
			// DateTime.MinValue, which formats as "01-01-01".
			DateTime eProgDate = ConvertToDateTime(commSystemScanner.DateOfFirstElectronicProgramming);
			scanner.DateofEProgramming = ToFormattedDateString(eProgDate, "YY-MM-DD", "");			

			return FindRSMStatus(status);
		}

		/// <summary>
		/// Calls ResetScannerProtocol for each scanner in order and ignores the results; each
		/// switch may pause for 500 ms.
		/// </summary>
		public void ResetAllScannerProtocols(List<RSMScanner> scanners)
		{
			foreach (RSMScanner scanner in scanners)
			{
				ResetScannerProtocol(scanner);
			}
		}

		/// <summary>
		/// Returns a scanner to a default protocol and drops it from the manual and exception
		/// lists. Traces: HID goes to SNAPI and returns true; OPOS without a DeviceClass property
		/// goes to SNAPI, true; OPOS whose DeviceClass contains IMAGE or whose model has the tested
		/// prefix goes to SNAPI, true; other OPOS with DeviceClass stays as it is, false; SNAPI
		/// with status "noserial" goes to OPOS, true; other SNAPI is put back in barcode mode,
		/// false.
		/// </summary>
		public bool ResetScannerProtocol(RSMScanner scanner)
		{
			bool isSafe = false;

			if (manuallySwitchedScanners.ContainsKey(scanner.Id))
			{
				manuallySwitchedScanners.Remove(scanner.Id);
			}

			if (rsmCommMgr.AutoSwitchExceptionScannerIDList.Contains(scanner.Id))
			{
				rsmCommMgr.AutoSwitchExceptionScannerIDList.Remove(scanner.Id);
			}

			if (autoImageScannerID == scanner.Id)
			{
				autoImageScannerID = 0;
			}

			// An image-mode scanner is first dropped to barcode mode and marked DATA_USB_SNAPI,
			// with a 500 ms pause, so the checks below treat it as a data SNAPI scanner.
			if (scanner.ScannerType == GlobalEnumerations.ScannerCommunicationMode.IMAGE_USB_SNAPI)
			{
				rsmCommMgr.SwitchToBarcodeMode(scanner.Id);
				scanner.ScannerType = GlobalEnumerations.ScannerCommunicationMode.DATA_USB_SNAPI;
				autoImageScannerID = 0;

				Thread.Sleep(500);
			}

			if (scanner.ScannerType == GlobalEnumerations.ScannerCommunicationMode.DATA_USB_SNAPI ||
				scanner.ScannerType == GlobalEnumerations.ScannerCommunicationMode.IMAGE_USB_SNAPI)
			{
				// "noserial" is set by the found handler on manually selected scanners that report
				// an empty serial; those scanners are moved to OPOS instead.
				if (scanner.Status == "noserial")
				{
					SwitchHostMode(scanner, GlobalEnumerations.ScannerCommunicationMode.DATA_USB_OPOS);
					return true;
				}

				isSafe = false;
			}
			else
			{
				isSafe = true;
			}

			if (scanner.ScannerType == GlobalEnumerations.ScannerCommunicationMode.DATA_USB_OPOS)
			{
				if (scanner.Properties.ContainsKey("DeviceClass"))
				{
					if (scanner.Model.ToUpper().StartsWith("MP6"))
					{
						SwitchHostMode(scanner, GlobalEnumerations.ScannerCommunicationMode.DATA_USB_SNAPI);
						return isSafe;
					}
					else if(!scanner.Properties["DeviceClass"].ToUpper().Contains("IMAGE"))
					{
						return false;
					}
				}
			}


			SwitchHostMode(scanner, GlobalEnumerations.ScannerCommunicationMode.DATA_USB_SNAPI);

			return isSafe;
		}

        /// <summary>
        /// Persistent chooses stored versus temporary values in the manager. Unlike the read
        /// methods, this one does not request privilege mode first.
        /// </summary>
        public RSMStatus SetAttributes(RSMScanner scanner, string attribList, bool persistent)
        {
            Scanner commSystemScanner = new Scanner(scanner.HostIPAddress, scanner.SerialNumber, scanner.Model);
            ScannerAttributeValues attribValues = new ScannerAttributeValues(commSystemScanner, attribList);
            IScannerResponse response = rsmCommMgr.SetAttributes(attribValues, persistent);
            RSMStatus status = FindRSMStatus(response.Status);
            return status;
        }

        /// <summary>
        /// The defaults type enum is cast to int for the manager.
        /// </summary>
        public RSMStatus SetScannerDefaults(RSMScanner scanner, GlobalEnumerations.SetDefaultsTypes DefaultType)
        {
            Scanner commSystemScanner = new Scanner(scanner.HostIPAddress, scanner.SerialNumber, scanner.Model);
            IScannerResponse response = rsmCommMgr.SetScannerDefaults(commSystemScanner, (int)DefaultType);
            RSMStatus status = FindRSMStatus(response.Status);
            return status;
        }


		/// <summary>
		/// Sets auto-switching on the local host only; the two SetHostAutoSwitching overloads below
		/// leave the host choice to the manager or take one address.
		/// </summary>
		public RSMStatus SetCoreScannerAutoSwitching(bool enable)
		{
			ResponseStatusValues status = rsmCommMgr.SetLocalHostAutoSwitching(enable);
			return FindRSMStatus(status);
		}

		public RSMStatus SetHostAutoSwitching(bool enable)
		{
			ResponseStatusValues status = rsmCommMgr.SetHostAutoSwitching(enable);
			return FindRSMStatus(status);
		}

		public RSMStatus SetHostAutoSwitching(bool enable, IPAddress hostIpAddress)
		{
			ResponseStatusValues status = rsmCommMgr.SetHostAutoSwitching(enable, hostIpAddress);
			return FindRSMStatus(status);
		}

		/// <summary>
		/// Unlike most wrappers here, this copies the scanner Id into the comm-layer scanner; the
		/// manager's bool is returned as it comes.
		/// </summary>
		public bool SoftTrigger(RSMScanner scanner)
		{
			Scanner commSystemScanner = new Scanner(scanner.HostIPAddress, scanner.SerialNumber, scanner.Model);
			commSystemScanner.Id = scanner.Id;
			return rsmCommMgr.SoftTrigger(commSystemScanner);
		}

		/// <summary>
		/// Changes host mode only when the requested mode differs, and an unrecognised mode falls
		/// back to the OPOS string. For equal modes, a SNAPI scanner asked for DATA_USB_SNAPI is
		/// put back in barcode mode and reports Succeeded; any other equal pair does nothing and
		/// returns Default.
		/// </summary>
		public RSMStatus SwitchHostMode(RSMScanner scanner, GlobalEnumerations.ScannerCommunicationMode mode)
		{
			RSMStatus status = RSMStatus.Default;

			if (scanner.ScannerType != mode)
			{
				Scanner commSystemScanner = new Scanner(scanner.HostIPAddress, scanner.SerialNumber, scanner.Model);
				commSystemScanner.Id = scanner.Id;
				string rsmMode = SCANNER_IBMOPOS;

				switch (mode)
				{
					case GlobalEnumerations.ScannerCommunicationMode.DATA_USB_HID:
						{
							rsmMode = SCANNER_HIDKB;
							break;
						}
					case GlobalEnumerations.ScannerCommunicationMode.DATA_USB_OPOS:
						{
							rsmMode = SCANNER_IBMOPOS;
							break;
						}
					case GlobalEnumerations.ScannerCommunicationMode.DATA_USB_SNAPI:
					case GlobalEnumerations.ScannerCommunicationMode.IMAGE_USB_SNAPI:
						{
							rsmMode = SCANNER_SNAPI;
							break;
						}
				}

				// A scanner held in image mode is first put back in barcode mode, with a 500 ms
				// pause, so the host-mode change starts from barcode mode.
				if (autoImageScannerID == scanner.Id)
				{
					rsmCommMgr.SwitchToBarcodeMode(commSystemScanner.Id);
					autoImageScannerID = 0;
					Thread.Sleep(500);
				}

				status = switchHostMode(commSystemScanner, rsmMode);

				// Only on success does the caller's scanner get the new type, and
				// autoImageScannerID follow the target mode. Moving from DATA_USB_SNAPI to
				// IMAGE_USB_SNAPI sends barcode mode and then image mode, because both use the
				// same host-mode string.
				if (status == RSMStatus.Succeeded)
				{
					RSMScanner updatedScanner = scanner.Clone();
					updatedScanner.ScannerType = mode;

					if (mode == GlobalEnumerations.ScannerCommunicationMode.IMAGE_USB_SNAPI)
					{
						autoImageScannerID = scanner.Id;

						// scanner.ScannerType still holds the old type here; it is overwritten
						// just below.
						if (scanner.ScannerType == GlobalEnumerations.ScannerCommunicationMode.DATA_USB_SNAPI)
						{
							rsmCommMgr.SwitchToBarcodeMode(scanner.Id);
							rsmCommMgr.SwitchToImageMode(scanner.Id);
						}
					}
					else
					{
						autoImageScannerID = 0;
					}

					scanner.ScannerType = mode;
				}
			}
			else if (scanner.ScannerType == GlobalEnumerations.ScannerCommunicationMode.IMAGE_USB_SNAPI || 
				scanner.ScannerType == GlobalEnumerations.ScannerCommunicationMode.DATA_USB_SNAPI)
			{
				if (mode == GlobalEnumerations.ScannerCommunicationMode.DATA_USB_SNAPI)
				{
					Scanner commSystemScanner = new Scanner(scanner.HostIPAddress, scanner.SerialNumber, scanner.Model);
					commSystemScanner.Id = scanner.Id;
					rsmCommMgr.SwitchToBarcodeMode(commSystemScanner.Id);
					autoImageScannerID = 0;
					status = RSMStatus.Succeeded;

					Thread.Sleep(500);
				}
			}

			return status;
		}

		/// <summary>
		/// Download only, without activation: the worker is UpdateFirmwareWithoutActivation. One
		/// scanner per call; a copy to a remote host is made later by the worker.
		/// </summary>
		public void UpdateScannerFirmwareAsync(object userState, RSMScanner scanner, string firmwareFilepath)
		{
			if (scanner.ScannerType == GlobalEnumerations.ScannerCommunicationMode.IMAGE_USB_SNAPI ||
				scanner.ScannerType == GlobalEnumerations.ScannerCommunicationMode.DATA_USB_SNAPI)
			{
				if (!IsFeatureSafe(GlobalEnumerations.ScannerFeatures.UPDATE_VIA_SNAPI, scanner)
					&&!IsFeatureSafe(GlobalEnumerations.ScannerFeatures.SNAPI_MODE, scanner))
				{
					SwitchHostMode(scanner, GlobalEnumerations.ScannerCommunicationMode.DATA_USB_OPOS);
				}
			}

			logger.Log(String.Format("DownloadScannerFirmwareAsync  scanner:({0}, {1}), filepath: {2}, UserState: {3}",
				scanner.Model, scanner.SerialNumber, firmwareFilepath, userState));
			Thread thread = new Thread(new ParameterizedThreadStart(UpdateFirmwareWithoutActivation));
			thread.IsBackground = true;

			RSMAsyncCallData callData = new RSMAsyncCallData(userState);
			List<RSMScanner> scanners = new List<RSMScanner>();
			scanners.Add(scanner);
			LogAllScanners(scanners, operationFirmware);
			callData.Scanners = scanners;
			callData.Filepath = firmwareFilepath;

			if (callDataCollection.AddValue(callData))
			{
				thread.Start(callData);
			}
		}

		/// <summary>
		/// Looks up the current and latest plug-in versions from the provider by model and
		/// firmware, so Instance must have supplied a provider.
		/// </summary>
		public void RefreshScannerPlugin(ref RSMScanner scanner)
		{
			scanner.PlugIn = scannerDataProvider.GetScannerPluginVersion(scanner.Model, scanner.Firmware);
			scanner.LatestPlugIn = scannerDataProvider.GetLatestScannerPluginVersion(scanner.Model);
		}

		/// <summary>
		/// Worker for ActivateNewFirmwareAsync. Builds comm-layer scanners with full details and a
		/// lookup keyed by host plus serial for mapping responses back; scanners whose model
		/// contains the string tested in the filter are placed after all the others in the request.
		/// It then subscribes, creates notifiers, starts the batch, drains progress and waits for
		/// completion with no time limit.
		/// </summary>
		private static void ActivateNewFirmware(object paramObj)
		{
			RSMStatus rsmStatus = RSMStatus.Succeeded;
			Exception error;
			
			RSMAsyncCallData callData = (RSMAsyncCallData)paramObj;

			List<RSMScanner> scanners = callData.Scanners;
			List<IScanner> commSystemScanners = new List<IScanner>();
			Dictionary<string, RSMScanner> scannerLut = new Dictionary<string, RSMScanner>();
			Scanner commSystemScanner;

			foreach (RSMScanner scanner in scanners)
			{
				if (!scanner.Model.Contains("LS4278"))
				{
					commSystemScanner = new Scanner(scanner.HostIPAddress, scanner.SerialNumber, scanner.Model,
						scanner.Firmware, scanner.DateOfManufacture, scanner.ConfigName, scanner.DateofEProgramming,
						scanner.IsRSM2);
					commSystemScanners.Add(commSystemScanner);
					// Keyed by host and serial number, so the same serial on two hosts stays apart.
					scannerLut[scanner.HostIPAddress + scanner.SerialNumber] = scanner;
				}
			}
			IEnumerable<RSMScanner> scannersLimitedActivation = scanners.Where(s => s.Model.Contains("LS4278"));
			foreach (RSMScanner scanner in scannersLimitedActivation)
			{
				commSystemScanner = new Scanner(scanner.HostIPAddress, scanner.SerialNumber, scanner.Model,
						scanner.Firmware, scanner.DateOfManufacture, scanner.ConfigName, scanner.DateofEProgramming,
						scanner.IsRSM2);
				commSystemScanners.Add(commSystemScanner);
				scannerLut[scanner.HostIPAddress + scanner.SerialNumber] = scanner;
			}


			// Subscription and notifier creation must come before ActivateNewFirmwareAsync; a
			// progress event that arrived earlier would find no notifier to set.
			rsmCommMgr.ActivateNewFirmwareProgressChanged += instance.activateNewFirmwareProgressEventDelegate;
			rsmCommMgr.ActivateNewFirmwareCompleted += instance.methodCompletedEventDelegate;

			callData.ProgressEventNotifier = new AutoResetEvent(false);
			callData.CompletedEventNotifier = new AutoResetEvent(false);

			rsmCommMgr.ActivateNewFirmwareAsync(commSystemScanners.ToArray(), callData.UserState);

			int progress = 0;
			IScannerResponse response;
			RSMScanner scnr;

			// All scanners in the batch share one progress stream. A response for an unknown
			// host and serial is reported with details rebuilt from the response.
			while (!callData.Completed)
			{
				// An empty queue with a recorded completion ends the loop; otherwise the thread
				// blocks until a handler signals. RSMCommMethodCompleted also sets the progress
				// notifier, so this wait wakes on completion too.
				if (callData.IsProgEventArgListEmpty())
				{
					if (callData.CompletedEventArg != null)
					{
						break;
					}
					else
					{
						callData.ProgressEventNotifier.WaitOne();
						continue;
					}
				}

				// Only one progress event will be present at any given call.
				RsmProgressChangedEventArgs args = null;
				object eventArg;

				// Dequeues under the same lock the handlers use when enqueueing; a completion with
				// nothing left in the queue marks the call done.
				lock (callData.SyncObject)
				{
					if (callData.RemoveFirstProgEventArg(out eventArg))
					{
						if (eventArg is RsmProgressChangedEventArgs)
						{
							args = (RsmProgressChangedEventArgs)eventArg;
						}
					}
					else if (callData.CompletedEventArg != null)
					{
						callData.Completed = true;
					}
				}

				if (args != null)
				{
					// The status follows the latest progress event only; an error in an earlier
					// event is overwritten by a later clean one.
					progress = args.ProgressPercentage;

					if (args.Error == null)
					{
						rsmStatus = RSMStatus.Succeeded;
					}
					else
					{
						rsmStatus = FindRSMStatusFromError(args.Error);
					}

					response = args.Response;

					if (!scannerLut.TryGetValue(response.Scanner.HostIpAddress + response.Scanner.SerialNumber, out scnr))
					{
						scnr = CreateRSMScanner(response.Scanner);
					}

					ActivateNewFirmwareProgressChangedEventArgs fupArgs =
						new ActivateNewFirmwareProgressChangedEventArgs(scnr, rsmStatus, progress, callData.UserState);

					logger.Log(fupArgs);
					if (instance.ActivateNewFirmwareProgressChanged != null)
					{
						instance.ActivateNewFirmwareProgressChanged(instance, fupArgs);
					}

					// Reaching 100% ends the loop even before completion arrives; the wait below
					// still blocks until it does.
					if (progress == COMPLETED_PERCENTAGE)
					{
						callData.Completed = true;
					}
				}
			}

			// The completion args are read only after this wait, so CompletedEventArg is set by
			// then. Unsubscribing here keeps the shared delegates from firing for later
			// operations.
			callData.CompletedEventNotifier.WaitOne();

			rsmCommMgr.ActivateNewFirmwareProgressChanged -= instance.activateNewFirmwareProgressEventDelegate;
			rsmCommMgr.ActivateNewFirmwareCompleted -= instance.methodCompletedEventDelegate;

			error = callData.CompletedEventArg.Error;
			bool cancelled = callData.CompletedEventArg.Cancelled;

			// Cancelled is applied first, so a mapped error overrides it.
			if (cancelled)
			{
				rsmStatus = RSMStatus.Cancelled;
			}

			if (error != null)
			{
				rsmStatus = FindRSMStatusFromError(error);
			}

			RSMAsyncCompletedEventArgs completedArgs =
				new RSMAsyncCompletedEventArgs(rsmStatus, error, cancelled, callData.UserState);

			logger.Log(completedArgs);
			if (instance.ActivateNewFirmwareCompleted != null)
			{
				instance.ActivateNewFirmwareCompleted(instance, completedArgs);
			}

			// Clearing the queue and removing the entry frees the userState for reuse.
			callData.ClearProgEventArgs();
			callDataCollection.RemoveValue(callData.UserState);
		}

		/// <summary>
		/// Worker for ConfigureScannersAsync; only Scanners[0] is configured. Steps: mark
		/// APPL_UPDATE, refuse during a firmware download, parse the file, choose batch size, delay
		/// and ID lists, enable privilege mode, start store or set, drain progress with 60 s waits,
		/// then set Ready or ConfigFault and raise the completion.
		/// </summary>
		private static void ConfigureScanners(object paramObj)
		{
			RSMAsyncCallData callData = (RSMAsyncCallData)paramObj;
			RSMStatus rsmStatus = RSMStatus.Succeeded;
			bool cancelled = false;
			Exception error = null;
			string attribValues;
			int attrBatchSize = 0;
			int attrBatchDelay = 0;

			string attrBatchValue;
			string batchDelay;
			string exceptions;
			string exclusions;
			RSMScanner scanner = callData.Scanners[0];
			// The scanner is marked as updating before any check. A firmware clash leaves that
			// state to the running update; a bad file ends in ConfigFault.
			scannerDataProvider.SetRSMScannerStateSync(scanner, GlobalEnumerations.RSMScannerStates.APPL_UPDATE, 500);

            // A running download with the same host, model and serial key blocks configuration;
            // only the completion event is raised, with ConfigurationBlockedDuringFirmwareUpdate,
            // and no progress events.
            string strScnrId = ScnrId(scanner);
            if (fwupScnrList.Contains(strScnrId))
            {
                rsmStatus = RSMStatus.ConfigurationBlockedDuringFirmwareUpdate;
                error = new Exception("Scanner cannot be configured while firmware is being updated in the scanner");

                RSMAsyncCompletedEventArgs cancelledArgs =
                    new RSMAsyncCompletedEventArgs(rsmStatus, error, false, callData.UserState);

                if (instance.ConfigureScannersCompleted != null)
                {
                    instance.ConfigureScannersCompleted(instance, cancelledArgs);
                }

                logger.Log(string.Format("Scanner [model : {0} serial: {1}] cannot be configured while firmware is being updated in the scanner", scanner.Model, scanner.SerialNumber));
                callDataCollection.RemoveValue(callData.UserState);

                return;
            }
		
			// A parse failure raises no progress events, and the userState is freed for reuse.
			if (!ReadConfigurationData(callData, out attribValues, out attrBatchValue, out batchDelay, out exceptions, out exclusions))
			{
				scannerDataProvider.SetRSMScannerStateSync(scanner, GlobalEnumerations.RSMScannerStates.ConfigFault, 500);
				callDataCollection.RemoveValue(callData.UserState);
				return;
			}
			else
			{
				logger.Log(5, string.Format("ReadConfigurationData, batchSize: {0}, batchDelay: {1}, exceptionAttrs: {2}, exclusionAttrs: {3}",
					attrBatchValue, batchDelay, exceptions, exclusions));
			}

			// A nonzero plug-in batch size wins over the file. With a plug-in value of 0, the file
			// text "10" gives 10, while empty text or "ten" gives DEFAULT_ATTR_BATCH_SIZE, which
			// is 5.
			attrBatchSize = scanner.PlugIn.RSMAttributeBatchSize;

			if (attrBatchSize == 0)
			{
				if (string.IsNullOrEmpty(attrBatchValue))
				{
					attrBatchSize = DEFAULT_ATTR_BATCH_SIZE;
				}
				else if (!int.TryParse(attrBatchValue, out attrBatchSize))
				{
					attrBatchSize = DEFAULT_ATTR_BATCH_SIZE;
				}
			}

			// An empty delay keeps 0, and a non-numeric one also ends as DEFAULT_ATTR_BATCH_DELAY,
			// which is 0.
			if (!string.IsNullOrEmpty(batchDelay) && !int.TryParse(batchDelay, out attrBatchDelay))
			{
				attrBatchDelay = DEFAULT_ATTR_BATCH_DELAY;
			}

			// Null lists mean the setting was absent; a present but unparsable string gives an
			// empty list instead.
			List<int> exceptionList = null;
			List<int> exclusionList = null;

			if (!string.IsNullOrEmpty(exceptions))
			{
				exceptionList = CreateAttributeList(exceptions);
			}

			if (!string.IsNullOrEmpty(exclusions))
			{
				exclusionList = CreateAttributeList(exclusions);
			}

			Scanner commSystemScanner = new Scanner(scanner.HostIPAddress, scanner.SerialNumber, scanner.Model,
				scanner.Firmware, scanner.DateOfManufacture, scanner.ConfigName, scanner.DateofEProgramming,
				scanner.IsRSM2);
			ScannerAttributeValues attribs = new ScannerAttributeValues(commSystemScanner, attribValues, attrBatchSize,
				attrBatchDelay, exceptionList, exclusionList);

			// Both the store and the set events are wired to the same handlers, since only one of
			// the two calls runs; all four are removed after the completion wait.
			rsmCommMgr.StoreAttributesProgressChanged += instance.storeConfigurationProgressEventDelegate;
			rsmCommMgr.StoreAttributesCompleted += instance.methodCompletedEventDelegate;
			rsmCommMgr.SetAttributesProgressChanged += instance.storeConfigurationProgressEventDelegate;
			rsmCommMgr.SetAttributesCompleted += instance.methodCompletedEventDelegate;

			callData.ProgressEventNotifier = new AutoResetEvent(false);
			callData.CompletedEventNotifier = new AutoResetEvent(false);

			// Privilege mode is sent synchronously, before the async write starts.
			EnablePrivilegeMode(commSystemScanner);

			if (callData.IsPersist)
			{
				rsmCommMgr.StoreAttributesAsync(attribs, callData.UserState);
			}
			else
			{
				rsmCommMgr.SetAttributesAsync(attribs, callData.UserState);
			}

			int progress = 0;
			while (!callData.Completed)
			{
				if (callData.IsProgEventArgListEmpty())
				{
					if (callData.CompletedEventArg != null)
					{
						break;
					}
					else
					{
						// 60 s without a progress signal ends the loop with a log entry; the
						// completion wait below then decides between a real result and
						// OperationTimedOut.
						if (!callData.ProgressEventNotifier.WaitOne(CONFIG_WAIT_TIME, false))
						{
							logger.Log("Timeout occurred during configuration of scanner model " + scanner.Model + ", serial " + scanner.SerialNumber);
							break;
						}

						continue;
					}
				}

				// Only one progress event will be present at any given call.
				RsmProgressChangedEventArgs args = null;
				object eventArg;

				lock (callData.SyncObject)
				{
					if (callData.RemoveFirstProgEventArg(out eventArg))
					{
						if (eventArg is RsmProgressChangedEventArgs)
						{
							args = (RsmProgressChangedEventArgs)eventArg;
						}
					}
					else if (callData.CompletedEventArg != null)
					{
						callData.Completed = true;
					}
				}

				if (args != null)
				{
					progress = args.ProgressPercentage;

					if (args.Error == null)
					{
						rsmStatus = RSMStatus.Succeeded;
					}
					else
					{
						rsmStatus = FindRSMStatusFromError(args.Error);
					}

					ConfigureScannersProgressChangedEventArgs progArgs =
						new ConfigureScannersProgressChangedEventArgs(scanner, rsmStatus, progress, callData.UserState);

					logger.Log(progArgs);
					if (instance.ConfigureScannersProgressChanged != null)
					{
						instance.ConfigureScannersProgressChanged(instance, progArgs);
					}

					if (progress == COMPLETED_PERCENTAGE)
					{
						callData.Completed = true;
					}
				}
			}

			// If completion does not arrive within 60 s, the status becomes OperationTimedOut with
			// no error object, and the handlers are still removed.
			if (callData.CompletedEventNotifier.WaitOne(CONFIG_WAIT_TIME, false))
			{
				error = callData.CompletedEventArg.Error;
				cancelled = callData.CompletedEventArg.Cancelled;
			}
			else
			{
				rsmStatus = RSMStatus.OperationTimedOut;
				error = null;
				logger.Log("Timeout occurred during configuration of scanner model " + scanner.Model + ", serial " + scanner.SerialNumber);
			}

			rsmCommMgr.StoreAttributesProgressChanged -= instance.storeConfigurationProgressEventDelegate;
			rsmCommMgr.StoreAttributesCompleted -= instance.methodCompletedEventDelegate;
			rsmCommMgr.SetAttributesProgressChanged -= instance.storeConfigurationProgressEventDelegate;
			rsmCommMgr.SetAttributesCompleted -= instance.methodCompletedEventDelegate;

			// Cancelled is set before the error is mapped, so a mapped error wins over it.
			if (cancelled)
				rsmStatus = RSMStatus.Cancelled;

			if (error != null)
				rsmStatus = FindRSMStatusFromError(error);

			// The scanner state is always set back: Ready on success, and ConfigFault otherwise,
			// timeouts included.
			if (rsmStatus == RSMStatus.Succeeded)
			{
				scannerDataProvider.SetRSMScannerStateSync(scanner, GlobalEnumerations.RSMScannerStates.Ready, 500);
			}
			else
			{
				scannerDataProvider.SetRSMScannerStateSync(scanner, GlobalEnumerations.RSMScannerStates.ConfigFault, 500);
			}

			RSMAsyncCompletedEventArgs completedArgs =
				new RSMAsyncCompletedEventArgs(rsmStatus, error, cancelled, callData.UserState);

			logger.Log(completedArgs);
			if (instance.ConfigureScannersCompleted != null)
				instance.ConfigureScannersCompleted(instance, completedArgs);

			callData.ClearProgEventArgs();
			callDataCollection.RemoveValue(callData.UserState);
		}

		/// <summary>
		/// Parses a seven-character day, month and year string: a two-digit day, a three-letter
		/// English month in any case, and a two-digit year. Null, empty or placeholder strings
		/// containing "MMM" give DateTime.MinValue, and so does any parse failure, which is logged.
		/// Surrounding spaces are trimmed first, and characters after the seventh are ignored.
		/// </summary>
		private static DateTime ConvertToDateTime(string dateString)
		{
			DateTime convertedTime;

			if (string.IsNullOrEmpty(dateString) || dateString.Contains("MMM"))
			{
				convertedTime = DateTime.MinValue;
				return convertedTime;
			}

			string dd, mmm, yy;
			int day, year, month;

			try
			{
				dateString = dateString.Trim();
				dd = dateString.Substring(0, 2);
				mmm = dateString.Substring(2, 3).ToUpper();
				yy = dateString.Substring(5, 2);

				day = Int16.Parse(dd);
				year = Int16.Parse(yy);

				// Two-digit years from 80 map to the 1900s and years below 80 to the 2000s.
				if (year >= 80)
				{
					year = 1900 + year;
				}

				// Once the first branch has run the year is at least 1980, so this test only
				// catches two-digit values below 80: 85 becomes 1985 and 09 becomes 2009.
				if (year < 80)
				{
					year = 2000 + year;
				}

				switch (mmm)
				{
					case "JAN":
						{
							month = 1;
							break;
						}
					case "FEB":
						{
							month = 2;
							break;
						}
					case "MAR":
						{
							month = 3;
							break;
						}
					case "APR":
						{
							month = 4;
							break;
						}
					case "MAY":
						{
							month = 5;
							break;
						}
					case "JUN":
						{
							month = 6;
							break;
						}
					case "JUL":
						{
							month = 7;
							break;
						}
					case "AUG":
						{
							month = 8;
							break;
						}
					case "SEP":
						{
							month = 9;
							break;
						}
					case "OCT":
						{
							month = 10;
							break;
						}
					case "NOV":
						{
							month = 11;
							break;
						}
					case "DEC":
						{
							month = 12;
							break;
						}
					// An unknown month abbreviation throws into the catch, giving
					// DateTime.MinValue.
					default:
						{
							throw new Exception();
						}
				}

				// An impossible date, such as day 31 with month 4, also throws here and gives
				// DateTime.MinValue.
				convertedTime = new DateTime(year, month, day);
			}
			catch
			{
				logger.Log("Exception occurred converting " + dateString + " to DateTime object");
				convertedTime = DateTime.MinValue;
			}

			return convertedTime;
		}

		/// <summary>
		/// Converts every discovered scanner through CreateRSMScanner, keeping their order. An
		/// empty array gives false and an empty list; the out list is never null.
		/// </summary>
		private static bool ConvertToRSMScanners(IScanner[] discoveredScanners, out List<RSMScanner> scanners)
		{
			bool scannersFound = true;
			int scannerCount = discoveredScanners.Length;

			if (scannerCount > 0)
			{
				scanners = new List<RSMScanner>(scannerCount);
				RSMScanner scanner;

				foreach (IScanner discoveredScanner in discoveredScanners)
				{
					scanner = CreateRSMScanner(discoveredScanner);
					scanners.Add(scanner);
				}
			}
			else
			{
				scanners = new List<RSMScanner>();
				scannersFound = false;
			}

			return scannersFound;
		}

		/// <summary>
		/// One ScannerModel per distinct model string, each fetched once from the provider; returns
		/// false when the array is empty.
		/// </summary>
		private static bool ConvertToScannerModels(IScanner[] discoveredScanners, out List<ScannerModel> scannerModels)
		{
			bool scannersFound = true;
			Dictionary<string, ScannerModel> scannerModelLookup = new Dictionary<string, ScannerModel>();
			ScannerModel model;

			foreach (IScanner scanner in discoveredScanners)
			{
				if (!scannerModelLookup.ContainsKey(scanner.Model))
				{
					model = scannerDataProvider.GetScannerModel(scanner.Model);
					scannerModelLookup.Add(scanner.Model, model);
				}
			}

			scannerModels = new List<ScannerModel>(scannerModelLookup.Count);

			foreach (ScannerModel curModel in scannerModelLookup.Values)
			{
				scannerModels.Add(curModel);
			}

			if (scannerModels.Count == 0)
			{
				scannersFound = false;
			}

			return scannersFound;
		}

		//Used to convert a string of comma separated attributes to a list of ints
		private static List<int> CreateAttributeList(string strCommaSeperatedAttributes)
		{
			List<int> retVal = new List<int>();
			if (!string.IsNullOrEmpty(strCommaSeperatedAttributes))
			{
				// Splits on commas and spaces. Empty tokens from ", " and non-numeric tokens are
				// dropped, so "12, 34,x" gives [12, 34].
				string[] attrIDs = strCommaSeperatedAttributes.Split(',', ' ');
				int iAttrID;
				foreach (string strAttrID in attrIDs)
				{
					if (Int32.TryParse(strAttrID, out iAttrID))
					{
						retVal.Add(iAttrID);
					}
				}
			}

			return retVal;
		}

		/// <summary>
		/// Builds an RSMScanner from a comm-layer scanner. Unknown host-mode strings become
		/// DATA_USB_OPOS, and IMAGE_USB_SNAPI is never produced here; callers set it. Plug-in
		/// versions are filled only when a provider exists, chosen by BluetoothState: 1 takes the
		/// first child as the secondary device, 2 takes the parent, and anything else uses the
		/// scanner alone. A scale is attached when both the scale serial and model properties
		/// exist.
		/// </summary>
		private static RSMScanner CreateRSMScanner(IScanner scnr)
		{
			RSMScanner scanner = new RSMScanner(scnr.SerialNumber, scnr.Model, scnr.HostIpAddress);
			scanner.Id = scnr.Id;

			switch (scnr.ScannerType)
			{
				case SCANNER_HIDKB:
					scanner.ScannerType = GlobalEnumerations.ScannerCommunicationMode.DATA_USB_HID;
					break;
				case SCANNER_IBMOPOS:
					scanner.ScannerType = GlobalEnumerations.ScannerCommunicationMode.DATA_USB_OPOS;
					break;
				case SCANNER_SNAPI:
					scanner.ScannerType = GlobalEnumerations.ScannerCommunicationMode.DATA_USB_SNAPI;
					break;
				default:
					scanner.ScannerType = GlobalEnumerations.ScannerCommunicationMode.DATA_USB_OPOS;
					break;
			}

			scanner.Firmware = scnr.Firmware;
			scanner.DateOfManufacture = scnr.ManufactureDate;
			scanner.ConfigName = scnr.ConfigName;
			scanner.ParentScannerID = scnr.ParentScannerID;
			
			DateTime eProgDate = ConvertToDateTime(scnr.DateOfFirstElectronicProgramming);
			scanner.DateofEProgramming = ToFormattedDateString(eProgDate, "YY-MM-DD", "");

			if (scannerDataProvider != null)
			{
				string combVersion = string.Empty;
                // combVersion becomes null when the key is absent, and that null is passed on to
                // the provider.
                scnr.Properties.TryGetValue(COMB_FW_VERSION, out combVersion);
				
				if (scnr.BluetoothState == 1 && scnr.ChildScanners.Count > 0 && scnr.ChildScanners[0].ContainsKey("modelnumber") && scnr.ChildScanners[0].ContainsKey("firmware"))
				{				
					scanner.SecondaryFirmware = scnr.ChildScanners[0]["firmware"];
					scanner.SecondaryModel = scnr.ChildScanners[0]["modelnumber"];
					scanner.PlugIn = scannerDataProvider.GetCombinedScannerPluginVersion(scnr.ChildScanners[0]["modelnumber"], scnr.ChildScanners[0]["firmware"], combVersion, scnr.Model, scnr.Firmware, scnr.BluetoothState);
					scanner.LatestPlugIn = scannerDataProvider.GetLatestCombinedScannerPluginVersion(scnr.Model, scnr.ChildScanners[0]["modelnumber"]);
				}
				else if (scnr.BluetoothState == 2 && scnr.ParentScanner.ContainsKey("modelnumber") && scnr.ParentScanner.ContainsKey("firmware"))
				{
					scanner.SecondaryModel = scnr.ParentScanner["modelnumber"];
					scanner.SecondaryFirmware = scnr.ParentScanner["firmware"];
					scanner.PlugIn = scannerDataProvider.GetCombinedScannerPluginVersion(scnr.Model, scnr.Firmware, combVersion, scnr.ParentScanner["modelnumber"], scnr.ParentScanner["firmware"], scnr.BluetoothState);
					scanner.LatestPlugIn = scannerDataProvider.GetLatestCombinedScannerPluginVersion(scnr.Model, scnr.ParentScanner["modelnumber"]);
				}
				else
				{
					scanner.PlugIn = scannerDataProvider.GetScannerPluginVersion(scnr.Model, scnr.Firmware, combVersion);
					scanner.LatestPlugIn = scannerDataProvider.GetLatestScannerPluginVersion(scnr.Model);
				}
			}

			if (scnr.Properties.ContainsKey(SCALE_SERIAL_NUMBER) && scnr.Properties.ContainsKey(SCALE_MODEL_NUMBER))
			{
				// A missing scale firmware or manufacture date falls back to "", and that date
				// then converts to DateTime.MinValue.
				RSMScale scale = new RSMScale(scnr.Properties[SCALE_SERIAL_NUMBER], scnr.Properties[SCALE_MODEL_NUMBER], scanner, scnr.Id);

				string retVal = "";
				if (!scnr.Properties.TryGetValue(SCALE_FIRMWARE, out retVal))
				{
					retVal = "";
				}

				scale.Firmware = retVal;
				if (!scnr.Properties.TryGetValue(SCALE_DATE_OF_MANUFACTURER, out retVal))
				{
					retVal = "";
				}

				scale.DateManufactureEx = ConvertToDateTime(retVal);
				scanner.Scale = scale;
			}

			scanner.DateOfManufactureEx = ConvertToDateTime(scnr.ManufactureDate);
			scanner.IsRSM2 = scnr.IsRSM2;
			scanner.Properties = scnr.Properties;
			scanner.BluetoothState = scnr.BluetoothState;
			return scanner;
		}

		/// <summary>
		/// Reverse of CreateRSMScanner's type mapping: both SNAPI modes map to the same string and
		/// unknown values map to OPOS. The e-programming date is passed as an empty string.
		/// </summary>
		private static Scanner CreateCommRSMScanner(RSMScanner rsmScnr)
		{
			Scanner scanner = new Scanner(rsmScnr.HostIPAddress, rsmScnr.SerialNumber, rsmScnr.Model, rsmScnr.Firmware,
				rsmScnr.DateOfManufacture, rsmScnr.ConfigName, String.Empty, rsmScnr.IsRSM2);
			scanner.Id = rsmScnr.Id;

			switch (rsmScnr.ScannerType)
			{
				case GlobalEnumerations.ScannerCommunicationMode.DATA_USB_HID:
					scanner.ScannerType = SCANNER_HIDKB;
					break;
				case GlobalEnumerations.ScannerCommunicationMode.DATA_USB_OPOS:
					scanner.ScannerType = SCANNER_IBMOPOS;
					break;
				case GlobalEnumerations.ScannerCommunicationMode.DATA_USB_SNAPI:
					scanner.ScannerType = SCANNER_SNAPI;
					break;
				case GlobalEnumerations.ScannerCommunicationMode.IMAGE_USB_SNAPI:
					scanner.ScannerType = SCANNER_SNAPI;
					break;
				default:
					scanner.ScannerType = SCANNER_IBMOPOS;
					break;
			}

			scanner.Properties = rsmScnr.Properties;
			scanner.BluetoothState = rsmScnr.BluetoothState;

			return scanner;
		}

		/// <summary>
		/// Sent only when the exit flag is set; the manager's response is ignored.
		/// </summary>
		private static void DisablePrivilegeMode(IScanner scnr)
		{
			if (instance.ExitPrivilegeModeAfterProgramming)
			{
				ScannerAttributeValues attribVals = new ScannerAttributeValues(scnr, DISABLE_PRIVILEDGE_MODE);
				rsmCommMgr.SetAttributes(attribVals, false);
			}
		}

		/// <summary>
		/// Sent only when the enter flag is set, and never persisted. The response is ignored, so a
		/// failure here does not stop the read or write that follows.
		/// </summary>
		private static void EnablePrivilegeMode(IScanner scnr)
		{
			if (instance.EnterPrivilegeModeWhenProgramming)
			{
				ScannerAttributeValues attribVals = new ScannerAttributeValues(scnr, ENABLE_PRIVILEDGE_MODE);
				rsmCommMgr.SetAttributes(attribVals, false);
			}
		}

		private static string ExtractFamily(string model)
		{
			string modelNumber;
			int indexOfSecondDash = model.IndexOf('-');
			if (indexOfSecondDash != -1)
			{
				modelNumber = model.Substring(0, indexOfSecondDash);
			}
			else
			{
				modelNumber = model.Substring(0, 6);
			}

			return modelNumber;
		}

		/// <summary>
		/// Maps manager response codes to RSMStatus; codes without a case map to Default, which
		/// FindRSMStatusFromError treats as no better information. Several codes share a result:
		/// for example, InvalidClassInQueryString maps to WMIGenericFailure.
		/// </summary>
		private static RSMStatus FindRSMStatus(ResponseStatusValues statusNum)
		{
			RSMStatus retVal;
			switch (statusNum)
			{
				case ResponseStatusValues.Success:
					{
						retVal = RSMStatus.Succeeded;
						break;
					}
				case ResponseStatusValues.ScannerNotFound:
					{
						retVal = RSMStatus.ScannerNotFound;
						break;
					}
				case ResponseStatusValues.FileChecksumMismatch:
					{
						retVal = RSMStatus.FileChecksumError;
						break;
					}
				case ResponseStatusValues.FileNotFound:
					{
						retVal = RSMStatus.FileNotFound;
						break;
					}
				case ResponseStatusValues.FirmwareResident:
					{
						retVal = RSMStatus.FirmwareAlreadyResident;
						break;
					}
				case ResponseStatusValues.FirmwareUpdateAlreadyInProgress:
					{
						retVal = RSMStatus.FirmwareDownloadAlreadyUnderway;
						break;
					}
				case ResponseStatusValues.FirmwareUnknown:
					{
						retVal = RSMStatus.FirmwareUnknown;
						break;
					}
				case ResponseStatusValues.FirmwareUpdateFailed:
					{
						retVal = RSMStatus.FirmwareUpdateFailure;
						break;
					}
				case ResponseStatusValues.WMIGenericFailure:
					{
						retVal = RSMStatus.WMIGenericFailure;
						break;
					}
				case ResponseStatusValues.IncompatibleTriggerMode:
					{
						retVal = RSMStatus.ParameterValidationFailure;
						break;
					}
				case ResponseStatusValues.InvalidClassInQueryString:
					{
						retVal = RSMStatus.WMIGenericFailure;
						break;
					}
				case ResponseStatusValues.RSMDriverCorrupted:
					{
						retVal = RSMStatus.RSMDriverCorrupted;
						break;
					}
				case ResponseStatusValues.WMIAPIError1:
				case ResponseStatusValues.WMIAPIError2:
				case ResponseStatusValues.WMIAPIError3:
					{
						retVal = RSMStatus.CoreScannerGenericError;
						break;
					}
				case ResponseStatusValues.MethodNotSupported:
					{
						retVal = RSMStatus.MethodNotSupported;
						break;
					}
				case ResponseStatusValues.PropertyNotSupported:
					{
						retVal = RSMStatus.PropertyNotSupported;
						break;
					}
				case ResponseStatusValues.TransferBreakError:
					{
						retVal = RSMStatus.ScnrDisconnDuringFWUpdate;
						break;
					}
				default:
					{
						retVal = RSMStatus.Default;
						break;
					}
			}

			return retVal;
		}

		/// <summary>
		/// First matches the exception message exactly, case and line breaks included, falling back
		/// to UnknownErrorOccurred. A boxed ResponseStatusValues stored under "Error status code"
		/// in Exception.Data then wins if it maps to anything but Default: the message "Scanner not
		/// found" with the code FileNotFound gives FileNotFound.
		/// </summary>
		private static RSMStatus FindRSMStatusFromError(Exception error)
		{
			RSMStatus status = RSMStatus.Default;

			switch (error.Message)
			{
				case "There was no host registered for the given IP address":
					{
						status = RSMStatus.HostNotRegistered;
						break;
					}
				case "Method was cancelled by caller":
					{
						status = RSMStatus.Cancelled;
						break;
					}
				case "Failed to connect\r\n\r\nPossible Reasons:\r\n- Host Name or IP Address may be incorrect\r\n- Currently logged-on user credentials may not be sufficient\r\n- Firewall group policies of remote host may not be configured":
					{
						status = RSMStatus.ConnectionFailure;
						break;
					}
				case "Firmware update failed":
					{
						status = RSMStatus.FirmwareUpdateFailure;
						break;
					}
				case "Invalid IP Address range":
					{
						status = RSMStatus.InvalidIPAddressRange;
						break;
					}
				case "Scanner not found":
					{
						status = RSMStatus.ScannerNotFound;
						break;
					}
				case "Error occurred when searching for scanners":
					{
						status = RSMStatus.ScannerSearchError;
						break;
					}
				case "Invalid Parameter":
					{
						status = RSMStatus.ParameterValidationFailure;
						break;
					}
				default:
					{
						status = RSMStatus.UnknownErrorOccurred;
						break;
					}
			}

			if (error.Data.Contains("Error status code"))
			{
				ResponseStatusValues statusCode = (ResponseStatusValues)error.Data["Error status code"];
				RSMStatus tempStatus = FindRSMStatus(statusCode);

				if (tempStatus != RSMStatus.Default)
				{
					status = tempStatus;
				}
			}

			return status;
		}

		private static int getFirmwareRevisionAsInt(string firmwareName)
		{
			if (firmwareName.Length == 8)
			{
				if (firmwareName[7] > '0' && firmwareName[7] <= '9')
				{
					return (firmwareName[6] - 'A') * 10 + firmwareName[7] - '0';
				}
				else
				{
					return (firmwareName[6] - 'A') * 10 + 10;
				}
			}

			int firmwareNum;
			if (firmwareName.Length == 18 && int.TryParse(firmwareName.Substring(9, 3), out firmwareNum))
			{
				if (firmwareName[13] == 'R')
				{
					return firmwareNum * 10;
				}

				int alphaNum;
				int.TryParse(firmwareName.Substring(14, 2), out alphaNum);
				return firmwareNum * 10 - 10 + alphaNum;
			}

			return -1;
		}

		/// <summary>
		/// Worker for the obsolete async model listing. On success it raises one progress event at
		/// 100% for the local address, then a completion built from the call data that RegisterHost
		/// and DiscoverScanners left under userState.
		/// </summary>
		private static void GetLocalScannerModels(object userState)
		{
			List<ScannerModel> scannerModels;

			if (instance.GetLocalScannerModels(out scannerModels, userState))
			{
				// At this time we can only support a single host as local
				GetScannerModelsProgressChangedEventArgs progArgs =
					new GetScannerModelsProgressChangedEventArgs(scannerModels, LOCALHOST, COMPLETED_PERCENTAGE, userState);

				logger.Log(progArgs);
				if (instance.GetLocalScannerModelsProgressChanged != null)
					instance.GetLocalScannerModelsProgressChanged(instance, progArgs);
			}

			// Raise Completed
			RSMAsyncCallData callData = null;
			RSMStatus status = RSMStatus.Default;
			Exception error = null;
			bool cancelled = false;

			if (callDataCollection.GetValue(userState, out callData))
			{
				status = callData.Status;
				error = callData.Error;
				cancelled = callData.Cancelled;
			}

			RSMAsyncCompletedEventArgs args = new RSMAsyncCompletedEventArgs(status, error, cancelled, userState);
			logger.Log(args);
			if (instance.GetLocalScannerModelsCompleted != null)
				instance.GetLocalScannerModelsCompleted(instance, args);

			if (callData != null)
			{
				callDataCollection.RemoveValue(userState);
			}

		}

		/// <summary>
		/// Worker for GetLocalScannersAsync; raises one progress event at 100% on success, then
		/// always a completion.
		/// </summary>
		private static void GetLocalScanners(object userState)
		{
			List<RSMScanner> scanners;
			RSMStatus status = RSMStatus.Default;
			status = instance.GetLocalScanners(out scanners, userState);

			if (status == RSMStatus.Succeeded)
			{
				// At this time we can ony participate on a single host
				GetScannersProgressChangedEventArgs progArgs =
					new GetScannersProgressChangedEventArgs(scanners, COMPLETED_PERCENTAGE, userState);

				logger.Log(progArgs);
				if (instance.GetLocalScannersProgressChanged != null)
					instance.GetLocalScannersProgressChanged(instance, progArgs);

				instance.LogAllScanners(scanners, operationAssetInfo);
			}


			// Raise Completed
			RSMAsyncCallData callData = null;
			Exception error = null;
			bool cancelled = false;

			// The direct path creates no call data, so there the completion uses the returned
			// status with no error. Otherwise status, error and cancel flag come from the entry
			// filled during registration and discovery, which is then removed.
			if (!instance.IsDirectCoreScannerAccess() && callDataCollection.GetValue(userState, out callData))
			{
				status = callData.Status;
				error = callData.Error;
				cancelled = callData.Cancelled;
			}

			RSMAsyncCompletedEventArgs args = new RSMAsyncCompletedEventArgs(status, error, cancelled, userState);
			logger.Log(args);
			if (instance.GetLocalScannersCompleted != null)
				instance.GetLocalScannersCompleted(instance, args);

			if (callData != null)
			{
				callDataCollection.RemoveValue(userState);
			}
		}

		/// <summary>
		/// Worker for the obsolete network model listing; it follows the same flow as
		/// GetNetworkScanners but reports models per host.
		/// </summary>
		private static void GetNetworkScannerModels(object userState)
		{
			RSMStatus status = RSMStatus.Succeeded;
			Exception error = null;
			bool useSettings = false;
			string ipStart = null;
			string ipEnd = null;
			IPAddress startIPAddress = null;
			IPAddress endIPAddress = null;
			RSMAsyncCompletedEventArgs args = null;

			// With useSettings both addresses are parsed as given; otherwise FindIpAddressRange
			// works out the range from ipStart alone. Either failure raises only the completion,
			// with InvalidIPAddressRange.
			scannerDataProvider.GetNetworkPreferences(out useSettings, out ipStart, out ipEnd);

			if (useSettings)
			{
				if (!IPAddress.TryParse(ipStart, out startIPAddress) || !IPAddress.TryParse(ipEnd, out endIPAddress))
				{
					status = RSMStatus.InvalidIPAddressRange;
				}
			}
			else if (!RsmCommunicationManager.FindIpAddressRange(ipStart, out startIPAddress, out endIPAddress))
			{
				status = RSMStatus.InvalidIPAddressRange;
			}

			if (status != RSMStatus.Succeeded)
			{
				error = new Exception("Invalid IP Address range");
				args = new RSMAsyncCompletedEventArgs(status, error, false, userState);
				logger.Log(args);
				if (instance.GetNetworkScannerModelsCompleted != null)
					instance.GetNetworkScannerModelsCompleted(instance, args);

				return;
			}

			// RegisterHosts leaves the call data under userState with Completed set and its
			// completion args cleared; the code below reuses that entry for discovery.
			status = RegisterHosts(startIPAddress, endIPAddress, userState);

			if (status != RSMStatus.Succeeded)
			{
				error = new Exception(status.ToString());
				args = new RSMAsyncCompletedEventArgs(status, error, false, userState);
				logger.Log(args);
				if (instance.GetNetworkScannerModelsCompleted != null)
					instance.GetNetworkScannerModelsCompleted(instance, args);
				return;
			}

			RSMAsyncCallData hostCallData;

			if (!callDataCollection.GetValue(userState, out hostCallData))
			{
				hostCallData = new RSMAsyncCallData(userState);
				callDataCollection.AddValue(hostCallData);
			}

			if (hostCallData.ProgressEventNotifier == null)
			{
				hostCallData.ProgressEventNotifier = new AutoResetEvent(false);
			}

			if (hostCallData.CompletedEventNotifier == null)
			{
				hostCallData.CompletedEventNotifier = new AutoResetEvent(false);
			}

			// Reset drops a signal left over from registration, since the completion handler also
			// sets the progress notifier.
			hostCallData.ProgressEventNotifier.Reset();
			hostCallData.CompletedEventNotifier.Reset();

			rsmCommMgr.DiscoverScannersAsync(startIPAddress, endIPAddress, userState);

			int progress = 0;
			hostCallData.Completed = false;

			while (!hostCallData.Completed)
			{
				if (hostCallData.IsProgEventArgListEmpty())
				{
					if (hostCallData.CompletedEventArg != null)
					{
						break;
					}
					else
					{
						hostCallData.ProgressEventNotifier.WaitOne();
						continue;
					}
				}

				// Only one progress event will be present at any given call.
				DiscoverScannersProgressChangedEventArgs hostArgs = null;
				object eventArg;

				lock (hostCallData.SyncObject)
				{
					if (hostCallData.RemoveFirstProgEventArg(out eventArg))
					{
						if (eventArg is DiscoverScannersProgressChangedEventArgs)
						{
							hostArgs = (DiscoverScannersProgressChangedEventArgs)eventArg;
						}
					}
					else if (hostCallData.CompletedEventArg != null)
					{
						hostCallData.Completed = true;
					}
				}

				if (hostArgs != null)
				{
					progress = hostArgs.ProgressPercentage;

					if (hostArgs.Error == null)
					{
						status = RSMStatus.Succeeded;
					}
					else
					{
						status = FindRSMStatusFromError(hostArgs.Error);
					}

					IScanner[] discoveredScanners = hostArgs.Results;
					List<ScannerModel> scnrModels;

					if (ConvertToScannerModels(discoveredScanners, out scnrModels))
					{
						GetScannerModelsProgressChangedEventArgs progArgs =
							new GetScannerModelsProgressChangedEventArgs(scnrModels, hostArgs.HostIpAddress, progress, userState);

						logger.Log(progArgs);
						if (instance.GetNetworkScannerModelsProgressChanged != null)
							instance.GetNetworkScannerModelsProgressChanged(instance, progArgs);
					}

					// The job is complete when we reach 100%
					if (progress == COMPLETED_PERCENTAGE)
					{
						hostCallData.Completed = true;
					}
				}
			}

			hostCallData.CompletedEventNotifier.WaitOne();
			// Progress statuses are discarded here; the result depends only on the completion
			// event's Cancelled and Error.
			status = RSMStatus.Succeeded;

			error = hostCallData.CompletedEventArg.Error;
			bool cancelled = hostCallData.CompletedEventArg.Cancelled;

			if (cancelled)
			{
				status = RSMStatus.Cancelled;
			}

			if (error != null)
			{
				status = FindRSMStatusFromError(error);
			}

			args = new RSMAsyncCompletedEventArgs(status, error, cancelled, userState);
			logger.Log(args);
			if (instance.GetNetworkScannerModelsCompleted != null)
				instance.GetNetworkScannerModelsCompleted(instance, args);

			hostCallData.ClearProgEventArgs();
			callDataCollection.RemoveValue(hostCallData.UserState);

		}

		/// <summary>
		/// Worker for GetNetworkScannersAsync. It resolves the address range, registers hosts
		/// across it, then discovers scanners across it under the same userState. It raises a
		/// progress event for each host report that holds scanners and logs each batch to the CSV.
		/// </summary>
		private static void GetNetworkScanners(object userState)
		{
			RSMStatus status = RSMStatus.Succeeded;
			Exception error = null;
			bool useSettings = false;
			string ipStart = null;
			string ipEnd = null;
			IPAddress startIPAddress = null;
			IPAddress endIPAddress = null;
			RSMAsyncCompletedEventArgs args = null;

			scannerDataProvider.GetNetworkPreferences(out useSettings, out ipStart, out ipEnd);

			if (useSettings)
			{
				if (!IPAddress.TryParse(ipStart, out startIPAddress) || !IPAddress.TryParse(ipEnd, out endIPAddress))
				{
					status = RSMStatus.InvalidIPAddressRange;
				}
			}
			else if (!RsmCommunicationManager.FindIpAddressRange(ipStart, out startIPAddress, out endIPAddress))
			{
				status = RSMStatus.InvalidIPAddressRange;
			}

			if (status != RSMStatus.Succeeded)
			{
				error = new Exception("Invalid IP Address range");
				args = new RSMAsyncCompletedEventArgs(status, error, false, userState);
				logger.Log(args);
				if (instance.GetNetworkScannersCompleted != null)
					instance.GetNetworkScannersCompleted(instance, args);

				return;
			}

			status = RegisterHosts(startIPAddress, endIPAddress, userState);

			if (status != RSMStatus.Succeeded)
			{
				error = new Exception(status.ToString());
				args = new RSMAsyncCompletedEventArgs(status, error, false, userState);
				logger.Log(args);
				if (instance.GetNetworkScannersCompleted != null)
					instance.GetNetworkScannersCompleted(instance, args);

				return;
			}

			RSMAsyncCallData hostCallData;

			if (!callDataCollection.GetValue(userState, out hostCallData))
			{
				hostCallData = new RSMAsyncCallData(userState);
				callDataCollection.AddValue(hostCallData);
			}

			if (hostCallData.ProgressEventNotifier == null)
			{
				hostCallData.ProgressEventNotifier = new AutoResetEvent(false);
			}

			if (hostCallData.CompletedEventNotifier == null)
			{
				hostCallData.CompletedEventNotifier = new AutoResetEvent(false);
			}

			hostCallData.ProgressEventNotifier.Reset();
			hostCallData.CompletedEventNotifier.Reset();
			rsmCommMgr.DiscoverScannersAsync(startIPAddress, endIPAddress, userState);

			int progress = 0;
			// RegisterHosts ended with Completed true on this shared entry; without this reset the
			// loop would not run at all.
			hostCallData.Completed = false;

			while (!hostCallData.Completed)
			{
				if (hostCallData.IsProgEventArgListEmpty())
				{
					if (hostCallData.CompletedEventArg != null)
					{
						break;
					}
					else
					{
						hostCallData.ProgressEventNotifier.WaitOne();
						continue;
					}
				}
				// Only one progress event will be present at any given call.
				DiscoverScannersProgressChangedEventArgs hostArgs = null;
				object eventArg;

				lock (hostCallData.SyncObject)
				{
					if (hostCallData.RemoveFirstProgEventArg(out eventArg))
					{
						if (eventArg is DiscoverScannersProgressChangedEventArgs)
						{
							hostArgs = (DiscoverScannersProgressChangedEventArgs)eventArg;
						}
					}
					else if (hostCallData.CompletedEventArg != null)
					{
						hostCallData.Completed = true;
					}
				}

				if (hostArgs != null)
				{
					progress = hostArgs.ProgressPercentage;

					if (hostArgs.Error == null)
					{
						status = RSMStatus.Succeeded;
					}
					else
					{
						status = FindRSMStatusFromError(hostArgs.Error);
					}

					IScanner[] discoveredScanners = hostArgs.Results;
					List<RSMScanner> foundScanners;

					// Reports with no scanners raise no event, though a 100% report still ends the
					// loop.
					if (ConvertToRSMScanners(discoveredScanners, out foundScanners))
					{
						GetScannersProgressChangedEventArgs progArgs =
							new GetScannersProgressChangedEventArgs(foundScanners, progress, userState);

						if (instance.GetNetworkScannersProgressChanged != null)
							instance.GetNetworkScannersProgressChanged(instance, progArgs);

						instance.LogAllScanners(foundScanners, operationAssetInfo);
					}

					// The job is complete when we reach 100%
					if (progress == COMPLETED_PERCENTAGE)
					{
						hostCallData.Completed = true;
					}
				}
			}

			hostCallData.CompletedEventNotifier.WaitOne();
			status = RSMStatus.Succeeded;

			error = hostCallData.CompletedEventArg.Error;
			bool cancelled = hostCallData.CompletedEventArg.Cancelled;

			if (cancelled)
			{
				status = RSMStatus.Cancelled;
			}

			if (error != null)
			{
				status = FindRSMStatusFromError(error);
			}

			args = new RSMAsyncCompletedEventArgs(status, error, cancelled, userState);
			logger.Log(args);
			if (instance.GetNetworkScannersCompleted != null)
				instance.GetNetworkScannersCompleted(instance, args);

			hostCallData.ClearProgEventArgs();
			callDataCollection.RemoveValue(hostCallData.UserState);
		}

		/// <summary>
		/// Worker for GetScannerConfigurationsAsync. It enables privilege mode for each scanner
		/// while building the request and maps each response scanner back through a lookup keyed by
		/// serial number. Each progress event carries the raw configuration text.
		/// </summary>
		private static void GetScannerConfigurations(object paramObj)
		{
			RSMAsyncCallData callData = (RSMAsyncCallData)paramObj;
			List<RSMScanner> scanners = callData.Scanners;
			List<IScanner> commSystemScanners = new List<IScanner>();
			Dictionary<string, RSMScanner> scannerLut = new Dictionary<string, RSMScanner>();
			Scanner commSystemScanner;

			foreach (RSMScanner scanner in scanners)
			{
				commSystemScanner = new Scanner(scanner.HostIPAddress, scanner.SerialNumber, scanner.Model,
					scanner.Firmware, scanner.DateOfManufacture, scanner.ConfigName, scanner.DateofEProgramming,
					scanner.IsRSM2);
				commSystemScanners.Add(commSystemScanner);

				scannerLut.Add(scanner.SerialNumber, scanner);

				EnablePrivilegeMode(commSystemScanner);
			}

			rsmCommMgr.GetConfigurationsProgressChanged += instance.getConfigurationsProgressEventDelegate;
			rsmCommMgr.GetConfigurationsCompleted += instance.methodCompletedEventDelegate;

			callData.ProgressEventNotifier = new AutoResetEvent(false);
			callData.CompletedEventNotifier = new AutoResetEvent(false);

			rsmCommMgr.GetConfigurationsAsync(commSystemScanners.ToArray(), callData.UserState);

			int progress = 0;
			RSMScanner scnr;
			RSMStatus status;

			while (!callData.Completed)
			{
				if (callData.IsProgEventArgListEmpty())
				{
					if (callData.CompletedEventArg != null)
					{
						break;
					}
					else
					{
						callData.ProgressEventNotifier.WaitOne();
						continue;
					}
				}

				// Only one progress event will be present at any given call.
				RsmProgressChangedEventArgs configArgs = null;
				object eventArg;

				lock (callData.SyncObject)
				{
					if (callData.RemoveFirstProgEventArg(out eventArg))
					{
						if (eventArg is RsmProgressChangedEventArgs)
						{
							configArgs = (RsmProgressChangedEventArgs)eventArg;
						}
					}
					else if (callData.CompletedEventArg != null)
					{
						callData.Completed = true;
					}
				}

				if (configArgs != null)
				{
					progress = configArgs.ProgressPercentage;

					if (configArgs.Error == null)
					{
						status = RSMStatus.Succeeded;
					}
					else
					{
						status = FindRSMStatusFromError(configArgs.Error);
					}

					IScannerResponse response = configArgs.Response;

					// Response scanners not found in the lookup are rebuilt with CreateRSMScanner,
					// and privilege mode is turned off for them when the exit flag is set.
					if (!scannerLut.TryGetValue(response.Scanner.Key, out scnr))
					{
						scnr = CreateRSMScanner(response.Scanner);
						DisablePrivilegeMode(response.Scanner);
					}

					GetScannerConfigurationsProgressChangedEventArgs progArgs =
						new GetScannerConfigurationsProgressChangedEventArgs(scnr, status, response.Response, progress, callData.UserState);

					logger.Log(progArgs);
					if (instance.GetScannerConfigurationsProgressChanged != null)
						instance.GetScannerConfigurationsProgressChanged(instance, progArgs);

					// The job is complete when we reach 100%
					if (progress == COMPLETED_PERCENTAGE)
					{
						callData.Completed = true;
					}
				}
			}

			callData.CompletedEventNotifier.WaitOne();

			rsmCommMgr.GetConfigurationsProgressChanged -= instance.getConfigurationsProgressEventDelegate;
			rsmCommMgr.GetConfigurationsCompleted -= instance.methodCompletedEventDelegate;

			status = RSMStatus.Succeeded;

			Exception error = callData.CompletedEventArg.Error;
			bool cancelled = callData.CompletedEventArg.Cancelled;

			if (cancelled)
			{
				status = RSMStatus.Cancelled;
			}

			if (error != null)
			{
				status = FindRSMStatusFromError(error);
			}

			RSMAsyncCompletedEventArgs args = new RSMAsyncCompletedEventArgs(status, error, cancelled, callData.UserState);
			logger.Log(args);
			if (instance.GetScannerConfigurationsCompleted != null)
				instance.GetScannerConfigurationsCompleted(instance, args);

			callData.ClearProgEventArgs();
			callDataCollection.RemoveValue(callData.UserState);
		}

		/// <summary>
		/// Every feature returns true except SNAPI_MODE on one specific firmware string, so callers
		/// asking about any other feature always get true.
		/// </summary>
		private static bool IsFeatureSafe(GlobalEnumerations.ScannerFeatures feature, RSMScanner scanner)
		{
			bool isSafe = true;

			switch (feature)
			{
				case GlobalEnumerations.ScannerFeatures.INDUSTRIAL_MODE:
					{
						break;
					}
				case GlobalEnumerations.ScannerFeatures.RETAIL_MODE:
					{
						break;
					}
				case GlobalEnumerations.ScannerFeatures.SNAPI_MODE:

					if (scanner.Firmware == "NBRPUAAI")
					{
						isSafe = false;
					}

					break;
			}

			return isSafe;
		}

		/// <summary>
		/// Handles keyboard-wedge data. Empty data is ignored, and each non-empty item is raised
		/// once for every manually switched scanner, with data type -1 and the same text as label
		/// and raw data.
		/// </summary>
		private static void KBData_HidData(object sender, HIDDataEventArgs e)
		{
			if (string.IsNullOrEmpty(e.BarcodeData))
			{
				return;
			}

			if (manuallySwitchedScanners.Count != 0)
			{
				foreach (RSMScanner scnr in manuallySwitchedScanners.Values)
				{
					string data = e.BarcodeData;
					RSMScannerBarcodeDataArgs barcodeArgs = new RSMScannerBarcodeDataArgs(scnr, -1, data, data,
						DateTime.Now, scnr.ScannerType.ToString());

					if (instance.ScannersBarcodeDataEvent != null)
					{
						instance.ScannersBarcodeDataEvent(instance, barcodeArgs);
					}
				}
			}
		}

		private static void Pause(int milliseconds)
		{				
		}

		/// <summary>
		/// Reads the configuration file into strings. All outputs start empty, and when a tag
		/// repeats the last occurrence wins. An open failure reports FileNotFound and a malformed
		/// file reports XMLReaderExceptionOccurred.
		/// </summary>
		private static bool ReadConfigurationData(RSMAsyncCallData callData, out string attribValues, out string attrBatchValue,
			out string batchDelay, out string exceptions, out string exclusions)
		{
			attribValues = String.Empty;
			attrBatchValue = String.Empty;
			batchDelay = String.Empty;
			exceptions = String.Empty;
			exclusions = String.Empty;

			XmlReaderSettings settings = new XmlReaderSettings();
			settings.IgnoreWhitespace = true;
			settings.IgnoreComments = true;
			XmlReader reader;

			// An unreadable file or path raises the ConfigureScannersCompleted event from here.
			// On false the caller must not raise it again.
			try
			{
				reader = XmlReader.Create(callData.Filepath, settings);
			}
			catch (Exception ex)
			{
				logger.Log(ex.Message);
				logger.Log(ex.StackTrace);
				RSMAsyncCompletedEventArgs completedArgs =
					new RSMAsyncCompletedEventArgs(RSMStatus.FileNotFound, ex, false, callData.UserState);

				logger.Log(completedArgs);
				if (instance.ConfigureScannersCompleted != null)
					instance.ConfigureScannersCompleted(instance, completedArgs);

				return false;
			}

			try
			{
				while (reader.Read())
				{
					if (reader.IsStartElement())
					{
						if (reader.Name == TAG_NAME_ATTR_BATCH_SIZE)
						{
							// ReadString returns the element's text content, which is empty for an
							// element with no text.
							attrBatchValue = reader.ReadString();
						}

						if (reader.Name == TAG_NAME_ATTRIBUTE_LIST)
						{
							attribValues = reader.ReadOuterXml();
						}

						if (reader.Name == TAG_NAME_ATTR_BATCH_DELAY)
						{
							batchDelay = reader.ReadString();
						}

						if (reader.Name == TAG_NAME_ATTR_EXCEPTION_LIST)
						{
							exceptions = reader.ReadString();
						}

						if (reader.Name == TAG_NAME_ATTR_EXCLUTION_LIST)
						{
							exclusions = reader.ReadString();
						}
					}
				}
			}
			catch (XmlException ex)
			{
				logger.Log(ex.Message);
				logger.Log(ex.StackTrace);
				RSMAsyncCompletedEventArgs completedArgs =
					new RSMAsyncCompletedEventArgs(RSMStatus.XMLReaderExceptionOccurred, ex, false, callData.UserState);

				logger.Log(completedArgs);
				if (instance.ConfigureScannersCompleted != null)
					instance.ConfigureScannersCompleted(instance, completedArgs);

				return false;
			}
			finally
			{
				reader.Close();
			}

			// The list's opening tag is replaced by a bare "<attrib_list>", dropping any XML
			// attributes on it, so '<attrib_list a="1"><attribute>…' becomes
			// '<attrib_list><attribute>…'. With no list in the file, IndexOf returns -1, Remove(0,
			// 0) does nothing, and the result is just "<attrib_list>".
			int indexOfTag = attribValues.IndexOf(">");
			attribValues = attribValues.Remove(0, indexOfTag + 1);
			attribValues = attribValues.Insert(0, "<attrib_list>");
			logger.Log(5, attribValues);
			return true;
		}

		/// <summary>
		/// Registers every host in the range under userState and adds each successful one to the
		/// hosts collection. Returns Succeeded if at least one report had no error and a parseable
		/// address, RegistrationFailed if none did, and Cancelled if the completion was cancelled.
		/// Waits for completion with no timeout.
		/// </summary>
		private static RSMStatus RegisterHosts(IPAddress startIPAddress, IPAddress endIPAddress, object userState)
		{
			RSMStatus retVal = RSMStatus.RegistrationFailed;
			rsmCommMgr.RegisterHostsProgressChanged += instance.registerHostsProgressEventDelegate;
			rsmCommMgr.RegisterHostsCompleted += instance.methodCompletedEventDelegate;

			RSMAsyncCallData hostCallData = null;
			RegisterHostsProgressChangedEventArgs eventArgs = null;
			IPAddress hostAddress = null;
			object eventArg;

			if (!callDataCollection.GetValue(userState, out hostCallData))
			{
				hostCallData = new RSMAsyncCallData(userState);
				callDataCollection.AddValue(hostCallData);
			}

			if (hostCallData.ProgressEventNotifier == null)
			{
				hostCallData.ProgressEventNotifier = new AutoResetEvent(false);
			}

			if (hostCallData.CompletedEventNotifier == null)
			{
				hostCallData.CompletedEventNotifier = new AutoResetEvent(false);
			}

			rsmCommMgr.RegisterHostsAsync(startIPAddress, endIPAddress, userState);

			// When the queue is empty the thread waits and then falls through to try a dequeue; a
			// completion with nothing queued sets Completed.
			while (!hostCallData.Completed)
			{
				if (hostCallData.IsProgEventArgListEmpty())
				{
					if (hostCallData.CompletedEventArg != null)
					{
						break;
					}

					hostCallData.ProgressEventNotifier.WaitOne();
				}

				eventArgs = null;

				lock (hostCallData.SyncObject)
				{
					if (hostCallData.RemoveFirstProgEventArg(out eventArg))
					{
						if (eventArg is RegisterHostsProgressChangedEventArgs)
						{
							eventArgs = (RegisterHostsProgressChangedEventArgs)eventArg;
						}
					}
					else if (hostCallData.CompletedEventArg != null)
					{
						hostCallData.Completed = true;
					}
				}

				if (eventArgs != null && eventArgs.Error == null)
				{
					hostAddress = null;

					if (IPAddress.TryParse(eventArgs.HostIpAddress, out hostAddress))
					{
						hosts.Add(new RSMHost(hostAddress, true));
						retVal = RSMStatus.Succeeded;

						if (eventArgs.ProgressPercentage == COMPLETED_PERCENTAGE)
						{
							hostCallData.Completed = true;
						}
					}
				}
			}

			hostCallData.CompletedEventNotifier.WaitOne();

			rsmCommMgr.RegisterHostsProgressChanged -= instance.registerHostsProgressEventDelegate;
			rsmCommMgr.RegisterHostsCompleted -= instance.methodCompletedEventDelegate;

			if (hostCallData.CompletedEventArg.Cancelled)
			{
				retVal = RSMStatus.Cancelled;
			}

			hostCallData.ClearProgEventArgs();
			// Clearing the completion args keeps the discovery loop that follows from mistaking
			// this completion for its own.
			hostCallData.CompletedEventArg = null;

			return retVal;
		}

		/// <summary>
		/// Queue-and-signal handler: finds the call data by UserState, queues the args and wakes
		/// the worker, under the same lock the worker dequeues with. Events for unknown userStates
		/// are dropped.
		/// </summary>
		private static void RSMCommActivateNewFirmwareProgressChanged(object sender, RsmProgressChangedEventArgs e)
		{
			RSMAsyncCallData callData;

			if (callDataCollection.GetValue(e.UserState, out callData))
			{
				lock (callData.SyncObject)
				{
					callData.AddProgEventArg(e);
					callData.ProgressEventNotifier.Set();
				}
			}
		}

		/// <summary>
		/// Turns a comm-layer data event into ScannersBarcodeDataEvent. A scanner reported with an
		/// empty serial is replaced by the matching manually selected scanner, and any data at all
		/// clears the scanner's firmware-download mark.
		/// </summary>
		private static void RSMCommBarcodeDataEvent(object sender, BarcodeDataArgs e)
		{
			if (e.Scanner != null)
			{
				RSMScanner scnr = CreateRSMScanner(e.Scanner);
				if (scnr.SerialNumber == "" && manuallySwitchedScanners.ContainsKey(scnr.Id))
				{
					scnr = manuallySwitchedScanners[scnr.Id];
				}

				if (scnr != null)
				{
					string strScnrId = ScnrId(scnr);
					if (fwupScnrList.Contains(strScnrId))
					{
						fwupScnrList.Remove(strScnrId);
					}
				}

				// The stream is rewound because it may sit at its end. OnLoad makes the bitmap
				// read all pixels during EndInit, so the bitmap no longer depends on the stream
				// afterwards. Unknown format codes are labelled TIFF.
				if (e.IsImage)
				{
					e.ImageStream.Seek(0, SeekOrigin.Begin);
					BitmapImage bitmap = new BitmapImage();
					bitmap.BeginInit();
					bitmap.CacheOption = BitmapCacheOption.OnLoad;
					bitmap.StreamSource = e.ImageStream;
					bitmap.EndInit();

					GlobalEnumerations.ImageTypes imageType = GlobalEnumerations.ImageTypes.TIFF;

					switch (e.ImageFormat)
					{
						case (int)GlobalEnumerations.ImageTypes.BMP:
							{
								imageType = GlobalEnumerations.ImageTypes.BMP;
								break;
							}
						case (int)GlobalEnumerations.ImageTypes.TIFF:
							{
								imageType = GlobalEnumerations.ImageTypes.TIFF;
								break;
							}
						case (int)GlobalEnumerations.ImageTypes.JPEG:
							{
								imageType = GlobalEnumerations.ImageTypes.JPEG;
								break;
							}
					}

					RSMScannerBarcodeDataArgs barcodeArgs = new RSMScannerBarcodeDataArgs(scnr, bitmap, e.ImageFormat, DateTime.Now,
						scnr.ScannerType.ToString(), e.ImageStream, imageType);

					bitmap = null;

					if (instance.ScannersBarcodeDataEvent != null)
					{
						instance.ScannersBarcodeDataEvent(instance, barcodeArgs);
					}

					// After delivery the auto-image scanner is asked again for image mode, in the
					// image and barcode branches alike.
					if (autoImageScannerID == e.Scanner.Id)
					{
						rsmCommMgr.SwitchToImageMode(e.Scanner.Id);
					}
				}
				else
				{
					RSMScannerBarcodeDataArgs barcodeArgs = new RSMScannerBarcodeDataArgs(scnr, e.DataType, e.DataLabel,
						e.RawData, DateTime.Now, scnr.ScannerType.ToString());

					logger.Log(barcodeArgs);
					if (instance.ScannersBarcodeDataEvent != null)
					{
						instance.ScannersBarcodeDataEvent(instance, barcodeArgs);
					}

					if (autoImageScannerID == e.Scanner.Id)
					{
						rsmCommMgr.SwitchToImageMode(e.Scanner.Id);
					}
				}
			}
		}

		private static void RSMCommGetConfigurationsProgressChanged(object sender, RsmProgressChangedEventArgs e)
		{
			RSMAsyncCallData callData;

			if (callDataCollection.GetValue(e.UserState, out callData))
			{
				lock (callData.SyncObject)
				{
					callData.AddProgEventArg(e);
					callData.ProgressEventNotifier.Set();
				}
			}
		}

		/// <summary>
		/// Stores the completion args and sets both notifiers, so a worker blocked on either one
		/// wakes. Entries whose progress notifier does not yet exist are left untouched, which is
		/// why workers create their notifiers before starting an async call.
		/// </summary>
		private static void RSMCommMethodCompleted(object sender, AsyncCompletedEventArgs e)
		{
			RSMAsyncCallData callData;

			if (callDataCollection.GetValue(e.UserState, out callData))
			{
				lock (callData.SyncObject)
				{
					if (callData.ProgressEventNotifier != null)
					{
						callData.CompletedEventArg = e;
						callData.ProgressEventNotifier.Set();
						callData.CompletedEventNotifier.Set();
					}
				}
			}
		}

		/// <summary>
		/// Same queue-and-signal pattern as the other progress handlers, but without taking the
		/// call data's lock.
		/// </summary>
		private static void RSMCommRegisterHostsProgressChanged(object sender, RegisterHostsProgressChangedEventArgs e)
		{
			RSMAsyncCallData callData;

			if (callDataCollection.GetValue(e.UserState, out callData))
			{
				callData.AddProgEventArg(e);
				callData.ProgressEventNotifier.Set();
			}
		}

		/// <summary>
		/// Handles newly found scanners: clears their download marks and updates the types of
		/// manual entries. Manual scanners in HID keyboard mode, and manual scanners with an empty
		/// serial, are reported one by one using the stored object and marked processed. The rest
		/// go out together in one ScannersFound event, whose array may be empty.
		/// </summary>
		private static void RSMCommScannerFoundEventOccurred(object sender, DiscoveryArgs e)
		{
			IScanner[] discoveredScanners = e.Scanners;
			List<RSMScanner> foundScanners;

			if (discoveredScanners.Length > 0 && ConvertToRSMScanners(discoveredScanners, out foundScanners))
			{
				if (foundScanners != null && foundScanners.Count > 0)
				{
					foreach (RSMScanner scnr in foundScanners)
					{
						string strScnrId = ScnrId(scnr);
						if (fwupScnrList.Contains(strScnrId))
						{
							fwupScnrList.Remove(strScnrId);
						}

						if (manuallySwitchedScanners.ContainsKey(scnr.Id))
						{
							manuallySwitchedScanners[scnr.Id].ScannerType = scnr.ScannerType;
						}

						switch (scnr.ScannerType)
						{
							case GlobalEnumerations.ScannerCommunicationMode.DATA_USB_HID:
								{
									// Registers the keyboard listener for a manually selected
									// scanner that came back in HID keyboard mode.
									if (manuallySwitchedScanners.ContainsKey(scnr.Id))
									{
										RSMScannerDiscoveryArgs args = new RSMScannerDiscoveryArgs(manuallySwitchedScanners[scnr.Id], true);
										logger.Log(args);
										if (instance.ScannersFound != null)
											instance.ScannersFound(instance, args);

										KBData.Register();
										KBData.HidData += new HIDKBListener.hidDataEventExternalHandler(KBData_HidData);
										scnr.Activity = "processed";
									}

									break;
								}
							case GlobalEnumerations.ScannerCommunicationMode.DATA_USB_SNAPI:
							case GlobalEnumerations.ScannerCommunicationMode.IMAGE_USB_SNAPI:
								{
									if (!IsFeatureSafe(GlobalEnumerations.ScannerFeatures.RETAIL_MODE, scnr))
									{
										Scanner commScnr = new Scanner(scnr.HostIPAddress, scnr.SerialNumber, scnr.Model);
										commScnr.Id = scnr.Id;
										rsmCommMgr.SwitchHostMode(commScnr, modeSynapseMap[GlobalEnumerations.ScannerCommunicationMode.DATA_USB_OPOS.ToString()]);
										scnr.Activity = "processed";

										if (autoImageScannerID == scnr.Id)
										{
											autoImageScannerID = 0;
										}
									}

									// The auto-image scanner is reported as IMAGE_USB_SNAPI and
									// put back in image mode.
									if (autoImageScannerID == scnr.Id)
									{
										scnr.ScannerType = GlobalEnumerations.ScannerCommunicationMode.IMAGE_USB_SNAPI;
										rsmCommMgr.SwitchToImageMode(scnr.Id);
									}

									if (scnr.SerialNumber == "" && manuallySwitchedScanners.ContainsKey(scnr.Id))
									{
										if (autoImageScannerID == scnr.Id)
										{
											manuallySwitchedScanners[scnr.Id].ScannerType = GlobalEnumerations.ScannerCommunicationMode.IMAGE_USB_SNAPI;
										}

										// This status makes ResetScannerProtocol switch the
										// scanner to OPOS rather than SNAPI.
										manuallySwitchedScanners[scnr.Id].Status = "noserial";
										
										RSMScannerDiscoveryArgs args = new RSMScannerDiscoveryArgs(manuallySwitchedScanners[scnr.Id], true);
										logger.Log(args);
										if (instance.ScannersFound != null)
											instance.ScannersFound(instance, args);

										scnr.Activity = "processed";
									}

									break;
								}
							default:
								break;
						}
					}

					instance.LogAllScanners(foundScanners, operationAssetInfo);
					// Only scanners not already reported one by one are included.
					RSMScannerDiscoveryArgs discoveryArgs = new RSMScannerDiscoveryArgs(foundScanners.FindAll(delegate(RSMScanner s) { return s.Activity != "processed"; }).ToArray(), true);
					logger.Log(discoveryArgs);
					if (instance.ScannersFound != null)
						instance.ScannersFound(instance, discoveryArgs);
				}
			}
		}

		/// <summary>
		/// Mirror of the found handler. It clears download marks, reports manual HID keyboard
		/// scanners and manual SNAPI scanners with an empty serial one by one, and unregisters the
		/// keyboard listener for the former. Then it raises the rest together and logs the whole
		/// list with the "non" operation label.
		/// </summary>
		private static void RSMCommScannerLostEventOccurred(object sender, DiscoveryArgs e)
		{
			IScanner[] discoveredScanners = e.Scanners;
			List<RSMScanner> lostScanners;

			if (discoveredScanners.Length > 0 && ConvertToRSMScanners(discoveredScanners, out lostScanners))
			{
				if (lostScanners != null && lostScanners.Count > 0)
				{
					foreach (RSMScanner scnr in lostScanners)
					{
                        string strScnrId = ScnrId(scnr);
                        if (fwupScnrList.Contains(strScnrId))
                        {
                            fwupScnrList.Remove(strScnrId);
                        }
						if (scnr.ScannerType == GlobalEnumerations.ScannerCommunicationMode.DATA_USB_HID && manuallySwitchedScanners.ContainsKey(scnr.Id))
						{
							RSMScannerDiscoveryArgs args = new RSMScannerDiscoveryArgs(manuallySwitchedScanners[scnr.Id], false);
							logger.Log(args);
							if (instance.ScannersLost != null)
								instance.ScannersLost(instance, args);
							
							scnr.Activity = "processed";

							KBData.Unregister();
							KBData.HidData -= new HIDKBListener.hidDataEventExternalHandler(KBData_HidData);
						}

						if (scnr.SerialNumber == "" && manuallySwitchedScanners.ContainsKey(scnr.Id))
						{
							if (scnr.ScannerType == GlobalEnumerations.ScannerCommunicationMode.DATA_USB_SNAPI ||
								scnr.ScannerType == GlobalEnumerations.ScannerCommunicationMode.IMAGE_USB_SNAPI)
							{
								RSMScannerDiscoveryArgs args = new RSMScannerDiscoveryArgs(manuallySwitchedScanners[scnr.Id], false);
								logger.Log(args);
								if (instance.ScannersLost != null)
									instance.ScannersLost(instance, args);

								scnr.Activity = "processed";
							}
						}
					}

					// Scanners already reported one by one above are left out of this event.
					RSMScannerDiscoveryArgs discoveryArgs = new RSMScannerDiscoveryArgs(lostScanners.FindAll(delegate(RSMScanner s) { return s.Activity != "processed"; }).ToArray(), false);
					logger.Log(discoveryArgs);
					if (instance.ScannersLost != null)
						instance.ScannersLost(instance, discoveryArgs);

                    instance.LogAllScanners(lostScanners, operationNon);
				}
			}
		}

		/// <summary>
		/// Shared by both the store and the set progress events, since ConfigureScanners wires the
		/// same delegate to each.
		/// </summary>
		private static void RSMCommStoreAttributesProgressChanged(object sender, RsmProgressChangedEventArgs e)
		{
			RSMAsyncCallData callData;

			if (callDataCollection.GetValue(e.UserState, out callData))
			{
				lock (callData.SyncObject)
				{
					callData.AddProgEventArg(e);
					callData.ProgressEventNotifier.Set();
				}
			}
		}

		/// <summary>
		/// Any notification for the auto-image scanner other than power management triggers a new
		/// image-mode request.
		/// </summary>
		private static void RSMCommScannerNotificationChanged(object sender, ScannerNotificationEventArgs e)
		{
			if (autoImageScannerID != 0 && e.ScannerID == autoImageScannerID && (ScannerNotificationEventArgs.EventType)e.NotificationEventType != ScannerNotificationEventArgs.EventType.SE_POWERMGMT)
			{
				rsmCommMgr.SwitchToImageMode(autoImageScannerID);
			}
		}

		/// <summary>
		/// Queues firmware-download progress; UpdateFirmware only acts on these args while its
		/// percentage keeps rising.
		/// </summary>
		private static void RSMCommUpdateFirmwareProgressChanged(object sender, NGCommRSM.UpdateFirmwareProgressChangedEventArgs e)
		{
			RSMAsyncCallData callData;

			if (callDataCollection.GetValue(e.UserState, out callData))
			{
				lock (callData.SyncObject)
				{
					callData.AddProgEventArg(e);
					callData.ProgressEventNotifier.Set();
				}
			}
		}

		/// <summary>
		/// Key for fwupScnrList: host text, model and serial joined with no separator.
		/// </summary>
		private static string ScnrId(RSMScanner scnr)
		{
			return scnr.HostIPAddress + scnr.Model + scnr.SerialNumber;
		}

		private static void SwitchParameterScannerbility(ParameterScannerbility state, IScanner scnr)
		{
			if (instance.ParameterScanningBlockedWhenProgramming)
			{
				string enable;

				if (state == ParameterScannerbility.Off)
				{
					enable = DISABLE_PARAMETER_SCANNING;
				}
				else
				{
					enable = ENABLE_PARAMETER_SCANNING;
				}

				ScannerAttributeValues attribVals = new ScannerAttributeValues(scnr, enable);
				rsmCommMgr.SetAttributes(attribVals, false);
			}
		}

		/// <summary>
		/// Builds date text by hand: yy is the year with its first two digits removed, and month,
		/// day, hour and minute are zero-padded. Only the "YY/MM/DD" and "YY-MM-DD" formats are
		/// known, and others give ""; "HHMM" appends a space and hhmm. DateTime.MinValue has year
		/// 1, which pads to "01", so it formats as "01-01-01".
		/// </summary>
		private static string ToFormattedDateString(DateTime dateTime, string dateFormat, string timeFormat)
		{
			string formattedString = string.Empty;

			string yy;
			if (dateTime.Equals(DateTime.MinValue))
			{
				yy = dateTime.Year.ToString().PadLeft(2, '0');
			}
			else
			{
				yy = dateTime.Year.ToString().Remove(0, 2);
			}
			string mm = dateTime.Month.ToString().PadLeft(2, '0');
			string dd = dateTime.Day.ToString().PadLeft(2, '0');
			string hh = dateTime.Hour.ToString().PadLeft(2, '0');
			string mminute = dateTime.Minute.ToString().PadLeft(2, '0');

			if (dateFormat.Equals("YY/MM/DD"))
			{
				formattedString = String.Format("{0}/{1}/{2}", yy, mm, dd);
			}

			if (dateFormat.Equals("YY-MM-DD"))
			{
				formattedString = String.Format("{0}-{1}-{2}", yy, mm, dd);
			}

			if (timeFormat.Equals("HHMM"))
			{
				formattedString = String.Format("{0} {1}{2}", formattedString, hh, mminute);
			}

			return formattedString;
		}

		/// <summary>
		/// Worker for the firmware download. It marks APPL_UPDATE, copies the file to a remote host
		/// when needed, refuses a scanner already downloading, starts the update, drains progress
		/// with 120 s gaps and waits up to 300 s for completion. It then optionally activates,
		/// raises UpdateFirmwareCompleted and deletes the remote copy.
		/// </summary>
		private static void UpdateFirmware(object paramObj, bool activate)
		{
			RSMAsyncCallData callData = (RSMAsyncCallData)paramObj;
			string firmwarePath = callData.Filepath;
			RSMScanner scanner = callData.Scanners[0];
			Scanner commSystemScanner = new Scanner(scanner.HostIPAddress, scanner.SerialNumber, scanner.Model,
				scanner.Firmware, scanner.DateOfManufacture, scanner.ConfigName, scanner.DateofEProgramming,
				scanner.IsRSM2);
			string destPath = String.Empty;

			scannerDataProvider.SetRSMScannerStateSync(scanner, GlobalEnumerations.RSMScannerStates.APPL_UPDATE, 500);
			DateTime timeStamp = DateTime.Now;

			if (scanner.HostIPAddress.ToString() != LOCALHOST)
			{
				try
				{
					// The file is written through the host's C-drive administrative share; the
					// path handed to the manager is the same file as seen on that host, under c:\
					// and REMOTE_FIRMWARE_DIR.
					string dirPath = String.Format( @"\\{0}\c$\{1}", scanner.HostIPAddress, REMOTE_FIRMWARE_DIR );
					Directory.CreateDirectory(dirPath);
					int index = firmwarePath.LastIndexOf("\\");
					string filename = firmwarePath.Substring(index + 1);
					destPath = dirPath + "\\" + filename;

					File.Copy(firmwarePath, destPath, true);
					firmwarePath = @"c:\"+ REMOTE_FIRMWARE_DIR +"\\" + filename;
				}
				catch (System.Exception e)
				{
					// A failed copy ends the operation with FirmwareUpdateFailure before the
					// download mark is ever set.
					logger.Log(e.Message);
					logger.Log(e.StackTrace);
					RSMAsyncCompletedEventArgs completedArgs =
						new RSMAsyncCompletedEventArgs(RSMStatus.FirmwareUpdateFailure, new Exception("Failed to copy firmware file to remote host", e), false, callData.UserState);

					logger.Log(completedArgs);
					if (instance.UpdateFirmwareCompleted != null)
						instance.UpdateFirmwareCompleted(instance, completedArgs);

					callDataCollection.RemoveValue(callData.UserState);

					return;					
				}
			}

            // A duplicate download for the same key ends at once with
            // FirmwareDownloadAlreadyUnderway. The mark added below is cleared at the end, and
            // also by found, lost or barcode events for the scanner.
            string strScnrId = ScnrId(scanner);
            if(fwupScnrList.Contains(strScnrId))
            {
                RSMAsyncCompletedEventArgs completedArgs =
                    new RSMAsyncCompletedEventArgs(RSMStatus.FirmwareDownloadAlreadyUnderway, new Exception("Firmware download already in progress"), false, callData.UserState);

                logger.Log(completedArgs);
                if (instance.UpdateFirmwareCompleted != null)
                    instance.UpdateFirmwareCompleted(instance, completedArgs);

                callDataCollection.RemoveValue(callData.UserState);

                return;
            }
            fwupScnrList.Add(strScnrId);

			callData.ProgressEventNotifier = new AutoResetEvent(false);
			callData.CompletedEventNotifier = new AutoResetEvent(false);

			// The last argument comes from IsFeatureSafe for UPDATE_VIA_SNAPI, which is true for
			// every scanner.
			rsmCommMgr.UpdateFirmwareAsync(commSystemScanner, callData.UserState, firmwarePath, IsFeatureSafe(GlobalEnumerations.ScannerFeatures.UPDATE_VIA_SNAPI, scanner));

			int progress = 0;
			ResponseStatusValues responseStatus = (ResponseStatusValues)(-1);
			bool isProgUpdated = false;

			while (!callData.Completed)
			{
				if (callData.IsProgEventArgListEmpty())
				{
					if (callData.CompletedEventArg != null)
					{
						break;
					}
					else
					{
						if (!callData.ProgressEventNotifier.WaitOne(FWUP_PROG_WAIT_TIME, false))
						{
							logger.Log("Timeout occurred during firmware update to scanner model " + scanner.Model + ", serial " + scanner.SerialNumber);
							break;
						}

						continue;
					}
				}

				// Only one progress event will be present at any given call.
				NGCommRSM.UpdateFirmwareProgressChangedEventArgs args = null;
				object eventArg;

				lock (callData.SyncObject)
				{
					if (callData.RemoveFirstProgEventArg(out eventArg))
					{
						if (eventArg is NGCommRSM.UpdateFirmwareProgressChangedEventArgs)
						{
							args = (NGCommRSM.UpdateFirmwareProgressChangedEventArgs)eventArg;
						}
					}
					else if (callData.CompletedEventArg != null)
					{
						callData.Completed = true;
					}
				}


				// Only rising percentages are handled, so repeated or out-of-order reports are
				// skipped. A commit-complete report with success marks the update as committed,
				// and any non-success status is remembered.
				if (args != null && args.ProgressPercentage > progress)
				{
					IFirmwareUpdateResponse response = args.Response;
					progress = args.ProgressPercentage;

					if (response.State == FirmwareUpdateStateValues.CommitComplete &&
						response.Status == ResponseStatusValues.Success)
					{
						isProgUpdated = true;
					}

					if (response.Status != ResponseStatusValues.Success)
					{
						responseStatus = response.Status;
					}

					if (progress > 0)
					{
						// The remaining time scales the elapsed time by the remaining percentage:
						// 30 s at 25% gives 30 / 25 × 75 = 90 s.
						TimeSpan timeTaken = DateTime.Now.Subtract(timeStamp);
						TimeSpan timeRemaining = TimeSpan.FromSeconds((timeTaken.TotalSeconds / progress) * (COMPLETED_PERCENTAGE - progress));
						UpdateFirmwareProgressChangedEventArgs progArgs =
							new UpdateFirmwareProgressChangedEventArgs(scanner, progress, callData.UserState, timeTaken, timeRemaining);

						logger.Log(progArgs);
						if (instance.UpdateFirmwareProgressChanged != null)
							instance.UpdateFirmwareProgressChanged(instance, progArgs);


						if (progress == COMPLETED_PERCENTAGE)
						{
							callData.Completed = true;
						}
					}
				}
			}

			RSMStatus status;
			Exception error;
			bool cancelled;

			// On completion timeout the status is FirmwareUpdateFailure and the manager is asked
			// to abort the download.
			if (callData.CompletedEventNotifier.WaitOne(FWUP_COMP_EVENT_WAIT_TIME, false))
			{
				status = RSMStatus.Succeeded;
				error = callData.CompletedEventArg.Error;
				cancelled = callData.CompletedEventArg.Cancelled;
			}
			else
			{
				status = RSMStatus.FirmwareUpdateFailure;
				error = null;
				cancelled = false;
				logger.Log("Timeout occurred during firmware update to scanner model " + scanner.Model + ",  serial " + scanner.SerialNumber);
				instance.AbortFirmwareUpdate(scanner);
			}

			if (cancelled)
			{
				status = RSMStatus.Cancelled;
			}
			if (error != null)
			{
				status = FindRSMStatusFromError(error);
			}

			// A successful completion without a committed report takes its status from the last
			// non-success response; if none was seen, -1 maps to Default.
			if (status == RSMStatus.Succeeded && !isProgUpdated)
			{
				status = FindRSMStatus(responseStatus);
			}

			RSMAsyncCompletedEventArgs updateFileComplete =
				new RSMAsyncCompletedEventArgs(status, error, cancelled, callData.UserState);

			// The completion args are cleared so that the activation wait below sees only the new
			// completion; the notifiers remain, so the completion handler still accepts it.
			callData.ClearProgEventArgs();
			callData.CompletedEventArg = null;
			
			// Activation runs only after a successful download when activate is true, and it waits
			// with no timeout. Its outcome does not change the reported status, which was fixed
			// before activation.
			if (status == RSMStatus.Succeeded)
			{
				if (activate)
				{
					rsmCommMgr.ActivateNewFirmwareCompleted += instance.methodCompletedEventDelegate;
					IScanner[] scanners = new IScanner[] {commSystemScanner};
					rsmCommMgr.ActivateNewFirmwareAsync(scanners, callData.UserState);
					callData.CompletedEventNotifier.WaitOne();
					rsmCommMgr.ActivateNewFirmwareCompleted -= instance.methodCompletedEventDelegate;
				}
			}

			logger.Log(updateFileComplete);

            // The download mark is removed before UpdateFirmwareCompleted is raised, so a
            // subscriber may start a configuration straight away.
            fwupScnrList.Remove(strScnrId);

			if (instance.UpdateFirmwareCompleted != null)
				instance.UpdateFirmwareCompleted(instance, updateFileComplete);


			// remove file 
			if (scanner.HostIPAddress.ToString() != LOCALHOST) 
			{
				try
				{
					File.Delete(destPath); // had issues with the file being in use shortly after the fw update completed
				}
				catch (Exception ex)
				{
					logger.Log(ex.Message);
					logger.Log(ex.StackTrace);
				}
			}

			callDataCollection.RemoveValue(callData.UserState);
		}

		/// <summary>
		/// Thread entry for a download followed by activation.
		/// </summary>
		private static void UpdateFirmware(object paramObj)
		{
			UpdateFirmware(paramObj, true);
		}

		/// <summary>
		/// Thread entry for a download only, used by UpdateScannerFirmwareAsync.
		/// </summary>
		private static void UpdateFirmwareWithoutActivation(object paramObj)
		{
			UpdateFirmware(paramObj, false);
		}

		/// <summary>
		/// Asks the manager to abort the download; false maps to UnknownErrorOccurred.
		/// </summary>
		private RSMStatus AbortFirmwareUpdate(RSMScanner scanner)
		{
			Scanner commSystemScanner = new Scanner(scanner.HostIPAddress, scanner.SerialNumber, scanner.Model);
			if (rsmCommMgr.AbortFirmwareUpdate(commSystemScanner))
			{
				return RSMStatus.Succeeded;
			}
			else
			{
				return RSMStatus.UnknownErrorOccurred;
			}
		}

		/// <summary>
		/// Discovers scanners on one host under userState and records the outcome in the call data
		/// for the caller to read. Only the first report is used: results give Succeeded or
		/// NoScannersFound, an error gives DiscoveryFailed and stores the host's status code, and
		/// no report gives UnknownErrorOccurred. A cancellation turns any non-success status into
		/// Cancelled.
		/// </summary>
		private bool DiscoverScanners(IPAddress hostAddress, out IScanner[] discoveredScanners, object userState)
		{
			bool scannersFound = false;
			discoveredScanners = null;
			RSMAsyncCallData hostCallData;

			if (!callDataCollection.GetValue(userState, out hostCallData))
			{
				hostCallData = new RSMAsyncCallData(userState);
				callDataCollection.AddValue(hostCallData);
			}

			if (hostCallData.ProgressEventNotifier == null)
			{
				hostCallData.ProgressEventNotifier = new AutoResetEvent(false);
			}

			if (hostCallData.CompletedEventNotifier == null)
			{
				hostCallData.CompletedEventNotifier = new AutoResetEvent(false);
			}

			hostCallData.ProgressEventNotifier.Reset();
			hostCallData.CompletedEventNotifier.Reset();

			rsmCommMgr.DiscoverScannersAsync(hostAddress, userState);
			// The completion handler also sets this notifier, so a discovery that completes
			// without a report still wakes here and finds an empty queue.
			hostCallData.ProgressEventNotifier.WaitOne();
			DiscoverScannersProgressChangedEventArgs eventArgs = null;

			object eventArg;
			if (hostCallData.RemoveFirstProgEventArg(out eventArg))
			{
				if (eventArg is DiscoverScannersProgressChangedEventArgs)
				{
					eventArgs = (DiscoverScannersProgressChangedEventArgs)eventArg;
				}
			}

			if (eventArgs != null)
			{
				if (eventArgs.Error == null)
				{
					if (eventArgs.Results.Length > 0)
					{
						discoveredScanners = eventArgs.Results;
						scannersFound = true;
						hostCallData.Status = RSMStatus.Succeeded;
					}
					else
					{
						hostCallData.Status = RSMStatus.NoScannersFound;
					}
				}
				else
				{
					RSMHost host;

					if (hosts.Get(hostAddress, out host))
					{
						if (eventArgs.Error.Data.Contains("Error status code"))
						{
							ResponseStatusValues statusCode = (ResponseStatusValues)eventArgs.Error.Data["Error status code"];
							// A stored WMIGenericFailure or InvalidClassInQueryString makes
							// IsRegistered clear the host's flag, so the next RegisterHost
							// registers it again.
							host.ResponseStatus = statusCode;
						}
					}

					hostCallData.Error = eventArgs.Error;
					hostCallData.Status = RSMStatus.DiscoveryFailed;

				}
			}
			else
			{
				hostCallData.Status = RSMStatus.UnknownErrorOccurred;
			}

			hostCallData.CompletedEventNotifier.WaitOne();

			if (hostCallData.CompletedEventArg.Cancelled)
			{
				if (hostCallData.Status != RSMStatus.Succeeded)
				{
					hostCallData.Status = RSMStatus.Cancelled;
				}

				if (hostCallData.CompletedEventArg.Error != null)
				{
					hostCallData.Error = hostCallData.CompletedEventArg.Error;
				}
			}

			hostCallData.ClearProgEventArgs();

			return scannersFound;
		}

		/// <summary>
		/// Registers localhost if needed, discovers and converts to models; returns true only when
		/// discovery found scanners.
		/// </summary>
		private bool GetLocalScannerModels(out List<ScannerModel> scannerModels, object userState)
		{
			bool scannersFound = false;
			scannerModels = new List<ScannerModel>();
			IScanner[] discoveredScanners;

			if (RegisterHost(localhost, userState))
			{
				if (DiscoverScanners(localhost, out discoveredScanners, userState))
				{

					ConvertToScannerModels(discoveredScanners, out scannerModels);
					scannersFound = true;
				}
			}

			return scannersFound;
		}

		/// <summary>
		/// The direct path reads local scanners straight from the manager and creates no call data.
		/// Otherwise it registers localhost, discovers and converts; a failed discovery returns the
		/// status DiscoverScanners stored, and a failed registration gives RegistrationFailed.
		/// </summary>
		private RSMStatus GetLocalScanners(out List<RSMScanner> scanners, object userState)
		{
			scanners = new List<RSMScanner>();
			RSMStatus status = RSMStatus.Default;

			if (IsDirectCoreScannerAccess())
			{
				List<IScanner> commScanners;
                ResponseStatusValues rssvStatus = rsmCommMgr.GetLocalScanners(out commScanners);
				
				if (rssvStatus == ResponseStatusValues.Success)
				{
					ConvertToRSMScanners(commScanners.ToArray(), out scanners);
					status = RSMStatus.Succeeded;
				}
				else
				{
					status = RSMStatus.DiscoveryFailed;
				}
			}
			else if (RegisterHost(localhost, userState))
			{
				IScanner[] discoveredScanners;

				if (DiscoverScanners(localhost, out discoveredScanners, userState))
				{
					if (ConvertToRSMScanners(discoveredScanners, out scanners))
					{
						return RSMStatus.Succeeded;
					}
				}
				else
				{
					RSMAsyncCallData hostCallData;

					if (callDataCollection.GetValue(userState, out hostCallData))
					{
						return hostCallData.Status;
					}
				}
			}
			else
			{
				status = RSMStatus.RegistrationFailed;
			}

			return status;
		}

		/// <summary>
		/// Current local time as "YY-MM-DD HHMM", used in the CSV log.
		/// </summary>
		private string GetTimeStamp()
		{
			return ToFormattedDateString(DateTime.Now, "YY-MM-DD", "HHMM");
		}

		/// <summary>
		/// Direct access needs both the flag and the manager reporting the service available; if
		/// either is missing, discovery goes through host registration.
		/// </summary>
		private bool IsDirectCoreScannerAccess()
		{
			if (directCoreScannerAccess && RsmCommunicationManager.IsCoreScannerAvailable())
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// A known host whose last status was WMIGenericFailure or InvalidClassInQueryString is
		/// marked unregistered, so that it gets registered again.
		/// </summary>
		private bool IsRegistered(IPAddress hostAddress)
		{
			bool retVal = false;
			RSMHost host;

			if (hosts.Get(hostAddress, out host) && host != null)
			{
				if (host.ResponseStatus == ResponseStatusValues.WMIGenericFailure ||
					host.ResponseStatus == ResponseStatusValues.InvalidClassInQueryString)
				{
					host.IsRegistered = false;
				}

				retVal = host.IsRegistered;
			}

			return retVal;
		}

        /// <summary>
        /// Appends one CSV line per scanner: model, serial, manufacture date, firmware, config
        /// name, e-programming date, time stamp, a key made of serial plus time stamp, and
        /// operation. The folder and file are created on first use, and the header is written only
        /// when the file is empty. Every exception is logged and swallowed, so CSV logging never
        /// breaks a scanner operation.
        /// </summary>
        private void LogAllScanners(List<RSMScanner> scnrlist, string operation)
        {
            try
            {
                if (logWriter == null)
                {
                    string path = LOG_OF_SCANNERS_PATH;
                    FileInfo fileInfo = new FileInfo(path);

                    if (!fileInfo.Exists)
                    {
                        DirectoryInfo dirInfo = new DirectoryInfo(LOG_DIR);

                        if (!dirInfo.Exists)
                        {
                            dirInfo.Create();
                        }
                        fileInfo.Create().Dispose();
                        fileInfo.Refresh();
                    }

                    logWriter = fileInfo.AppendText();
                    logWriter.AutoFlush = true;
                    if (fileInfo.Length == 0)
                    {
                        logWriter.WriteLine("Model Number,Serial Number,Date of Manufacture,Firmware Revision,Configuration Name,Date of 1st Electronic Programming,Date time Stamp,Unique database key,Operation Performed");
                    }
                }

                if (logWriter != null && scnrlist != null)
                {
                    if (operation == null || operation.Trim() == String.Empty)
                    {
                        operation = operationNon;
                    }

                    string str;
                    foreach (RSMScanner scnr in scnrlist)
                    {
                        str = String.Format("{0},{1},{2},{3},{4},{5},{6},{7},{8}", scnr.Model, scnr.SerialNumber,
                            ToFormattedDateString(scnr.DateOfManufactureEx, "YY-MM-DD", string.Empty), scnr.Firmware,
                            scnr.ConfigName, scnr.DateofEProgramming, GetTimeStamp(), scnr.SerialNumber + GetTimeStamp(), operation);
                        logWriter.WriteLine(str);
                        logWriter.Flush();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Log(ex.ToString());
            }

        }

		/// <summary>
		/// Each host must be registered before attempting any other commands.
		/// </summary>
		/// <param name="hostAddress"></param>
		/// <returns>True if the specified host is registered, otherwise False.</returns>
		private bool RegisterHost(IPAddress hostAddress, object userState)
		{
			// Hosts already known as registered return at once, without any manager call.
			if (IsRegistered(hostAddress))
			{
				return true;
			}

			bool hostIsRegistered = false;
			rsmCommMgr.RegisterHostsProgressChanged += registerHostsProgressEventDelegate;
			rsmCommMgr.RegisterHostsCompleted += methodCompletedEventDelegate;

			AutoResetEvent progressEventNotifier = new AutoResetEvent(false);
			AutoResetEvent completedEventNotifier = new AutoResetEvent(false);
			RSMAsyncCallData callData = null;

			if (!callDataCollection.GetValue(userState, out callData))
			{
				callData = new RSMAsyncCallData(userState);
				callDataCollection.AddValue(callData);
			}

			// Fresh notifiers replace any on the shared entry, so old signals are not picked up.
			callData.ProgressEventNotifier = progressEventNotifier;
			callData.CompletedEventNotifier = completedEventNotifier;

			rsmCommMgr.RegisterHostsAsync(hostAddress, userState);
			// Only the first report is examined; it counts only if it has no error and its address
			// text equals this host's.
			progressEventNotifier.WaitOne();
			RegisterHostsProgressChangedEventArgs eventArgs;
			object eventArg;


			lock (callData.SyncObject)
			{
				eventArgs = null;

				if (callData.RemoveFirstProgEventArg(out eventArg))
				{
					if (eventArg is RegisterHostsProgressChangedEventArgs)
					{
						eventArgs = (RegisterHostsProgressChangedEventArgs)eventArg;
					}
				}
				
				if (eventArgs != null && eventArgs.Error == null && eventArgs.HostIpAddress == hostAddress.ToString())
				{
					hostIsRegistered = true;
					hosts.Add(new RSMHost(hostAddress, true));

					if (eventArgs.ProgressPercentage == COMPLETED_PERCENTAGE)
					{
						callData.Completed = true;
					}
				}
			}

			// Waits for completion with no timeout, then stores the cancel flag, error and status
			// on the call data for GetLocalScanners to read back.
			completedEventNotifier.WaitOne();
			callData.Cancelled = callData.CompletedEventArg.Cancelled;
			callData.Error = callData.CompletedEventArg.Error;
			callData.Status = (hostIsRegistered) ? RSMStatus.Succeeded : RSMStatus.RegistrationFailed;
			callData.ClearProgEventArgs();

			rsmCommMgr.RegisterHostsProgressChanged -= registerHostsProgressEventDelegate;
			rsmCommMgr.RegisterHostsCompleted -= methodCompletedEventDelegate;

			return hostIsRegistered;
		}

		/// <summary>
		/// Instance handler wired permanently in the constructor; queues discovery reports for
		/// whichever call data matches the UserState.
		/// </summary>
		private void RSMCommDiscoverScannersProgressChanged(object sender, DiscoverScannersProgressChangedEventArgs e)
		{
			RSMAsyncCallData callData;

			if (callDataCollection.GetValue(e.UserState, out callData))
			{
				lock (callData.SyncObject)
				{
					callData.AddProgEventArg(e);
					callData.ProgressEventNotifier.Set();
				}
			}
		}

		/// <summary>
		/// The manager returns only a bool, so a failure maps to UnknownErrorOccurred.
		/// </summary>
		private RSMStatus switchHostMode(Scanner scanner, string rsmMode)
		{
			if (rsmCommMgr.SwitchHostMode(scanner, rsmMode))
			{
				return RSMStatus.Succeeded;
			}
			else
			{
				return RSMStatus.UnknownErrorOccurred;
			}
		}

		private void autoImageSwitcher()
		{
			while (true)
			{
				if (autoImageScannerID != 0)
				{
					rsmCommMgr.SwitchToImageMode(autoImageScannerID);
				}

				System.Threading.Thread.Sleep(5000);
			}
		}

		/// <summary>
		/// Refreshes the topology of one scanner: it converts to a comm-layer scanner, lets the
		/// manager fill it in, and rebuilds the RSMScanner. Any exception restores the clone made
		/// first and returns UnknownErrorOccurred, so the caller's reference is not left
		/// half-updated.
		/// </summary>
		public RSMStatus UpdateTopology(ref RSMScanner TargetScanner)
		{
			RSMScanner originalTarget = TargetScanner.Clone();
			try
			{
				Scanner commScanner = CreateCommRSMScanner(TargetScanner);
				List<IScanner> commScannerList = new List<IScanner>();

				commScannerList.Add(commScanner);

				rsmCommMgr.PopulateTopologyEx(ref commScannerList);
				TargetScanner = CreateRSMScanner(commScannerList[0]);
				return RSMStatus.Succeeded;
			}
			catch (Exception)
			{
				TargetScanner = originalTarget;
				return RSMStatus.UnknownErrorOccurred;
			}
		}
	}
}
