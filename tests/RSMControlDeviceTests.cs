/*
 * Tests the device-level jobs of RSMControl: beeper and LED codes, reboots, refreshes, host mode
 * switches, protocol resets, auto-switching, soft trigger, topology, discovery events and cleanup.
 * Each test attaches Scanner objects to the RsmCommunicationManager singleton with Plug. It then
 * finds the matching RSMScanner through GetLocalScanners (Local), acts on it through RSMControl
 * and detaches its devices in a finally block, so later tests never see them. Calls that make
 * scanners re-enumerate are wrapped in Found, which subscribes to ScannersFound before the call
 * and then waits for the expected number of events. Event handlers, the selected scanner and
 * auto-switching all live on the shared control, so each test undoes the ones it sets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;
using NGCommRSM;
using NGSolutionGlobals;
using Xunit;
using Mode = NGSolutionGlobals.GlobalEnumerations.ScannerCommunicationMode;

namespace NGScannerCommunication.Tests
{
    /// <summary>
    /// RSMControl jobs 10-19 on scanners plugged into the NGCommRSM stand-in.
    /// </summary>
    public class RSMControlDeviceTests
    {
        /// <summary>
        /// Empty attribute list, passed to AttachScanner when a test needs no attribute values on
        /// the device.
        /// </summary>
        private const string NoAttributes = "<attrib_list></attrib_list>";
        /// <summary>
        /// One manager serves every test. Attach and Detach on it are what RSMControl sees as
        /// scanners plugging in and out.
        /// </summary>
        private static readonly RsmCommunicationManager Rsm = RsmCommunicationManager.Instance();
        /// <summary>
        /// A loopback address other than the local host's. The host-only calls answer
        /// WMIGenericFailure for it, and the cleanup test registers it as a remote host.
        /// </summary>
        private static readonly IPAddress Remote = IPAddress.Parse("127.0.0.87");

        /// <summary>
        /// xUnit builds a new instance of the class for each test, so each test gets an empty
        /// provider whose PlugIns list records only its own plug-in requests.
        /// </summary>
        private readonly TestProvider provider = new TestProvider();
        private readonly RSMControl control;

        public RSMControlDeviceTests()
        {
            // The control is obtained through Instance and handed this test's provider. The
            // listing and plug-in requests below are therefore recorded in this provider.
            control = RSMControl.Instance(provider);
        }

        [Fact]
        public void ControlBeeperLEDSendsOneCodeOrAListWithTheDelayBetweenCodes()
        {
            Scanner device = Plug("DS3578", "SNAPI");
            try
            {
                RSMScanner scanner = Local(device);
                // LED codes are looked up by the scanner's model, so the model must be present in
                // each LEDCodeMap table.
                int greenOn = LEDCodeMap.GreenLEDOn[scanner.Model], greenOff = LEDCodeMap.GreenLEDOff[scanner.Model];
                int redOn = LEDCodeMap.RedLEDOn[scanner.Model];
                TimeSpan delay = TimeSpan.FromMilliseconds(100);

                Assert.Equal(RSMStatus.Succeeded, control.ControlBeeperLED(scanner, greenOn));
                // The cast makes this call go through the BeeperLEDCode overload rather than the
                // int one.
                Assert.Equal(RSMStatus.Succeeded, control.ControlBeeperLED(scanner, (BeeperLEDCode)greenOff));
                Stopwatch watch = Stopwatch.StartNew();
                // Three codes leave two 100 ms gaps, so at least 200 ms must pass. The lower bound
                // of 195 allows for timer granularity, and 5000 only catches a hang.
                Assert.Equal(RSMStatus.Succeeded, control.ControlBeeperLED(scanner, new List<int> { redOn, greenOn, greenOff }, delay));
                Assert.InRange(watch.ElapsedMilliseconds, 195, 5000);
                watch.Restart();
                Assert.Equal(RSMStatus.Succeeded, control.ControlBeeperLED(scanner,
                    new List<BeeperLEDCode> { (BeeperLEDCode)redOn, (BeeperLEDCode)greenOff }, delay));
                // Two codes leave one gap, so about 100 ms must pass (lower bound 95).
                Assert.InRange(watch.ElapsedMilliseconds, 95, 5000);
            }
            finally
            {
                Rsm.DetachScanner(device);
            }
        }

        [Fact]
        public void RebootDeviceAndRebootAllScannersDropValuesThatWereNotStored()
        {
            // Both devices start with attribute 1 stored as 5. That is the value a reboot must
            // bring back.
            Scanner first = Plug("DS9308", "SNAPI", attributes: Attributes(1, "5"));
            Scanner second = Plug("DS9308", "SNAPI", attributes: Attributes(1, "5"));
            try
            {
                RSMScanner one = Local(first), two = Local(second);
                // Passing false writes only the current value and leaves the stored 5 in place, so
                // the 7 and the 8 below are lost on reboot.
                Assert.Equal(RSMStatus.Succeeded, control.SetAttributes(one, Attributes(1, "7"), false));
                Assert.Equal(RSMStatus.Succeeded, control.SetAttributes(two, Attributes(1, "8"), false));
                Assert.Equal("7", Value(one, 1));

                // Rebooting one scanner restores only its own stored value, which is why the
                // second scanner still answers 8 afterwards.
                Assert.Equal(RSMStatus.Succeeded, control.RebootDevice(one));
                Assert.Equal("5", Value(one, 1));
                Assert.Equal("8", Value(two, 1));

                // RebootAllScanners reaches the second scanner too, and its unstored 8 falls back
                // to 5.
                Assert.Equal(RSMStatus.Succeeded, control.RebootAllScanners());
                Assert.Equal("5", Value(two, 1));
            }
            finally
            {
                Unplug(first, second);
            }
        }

        [Fact]
        public void RefreshScannerTakesTheDevicesDetailsAndRefreshScannerPluginAsksTheProvider()
        {
            Scanner cradle = Plug("CR0078-PC", "SNAPI", "CRFW01");
            Scanner cordless = Plug("DS3578", "SNAPI", "DSFW02");
            try
            {
                RSMScanner scanner = Local(cordless);
                // The stale values let the asserts show that RefreshScanner overwrote them with
                // the device's own details.
                scanner.Firmware = scanner.ConfigName = scanner.DateofEProgramming = "stale";
                // Both changes are made to the device after the listing, so RefreshScanner must
                // read them from the device rather than from the RSMScanner.
                cordless.IsPortDisabled = true;
                cordless.ParentScannerID = cradle.Id;
                // Clears the recorded plug-in requests so that only those made by the refresh are
                // compared.
                ClearPlugIns();

                Assert.Equal(RSMStatus.Succeeded, control.RefreshScanner(ref scanner));
                Assert.Equal("DSFW02", scanner.Firmware);
                Assert.Equal("CFG", scanner.ConfigName);
                Assert.Equal("80-11-17", scanner.DateofEProgramming);
                Assert.True(scanner.IsPortDisabled);
                // In its cradle: the pair's details and combined plug-ins come along.
                Assert.Equal(2, scanner.BluetoothState);
                Assert.Equal("CR0078-PC", scanner.SecondaryModel);
                Assert.Equal("CRFW01", scanner.SecondaryFirmware);
                // In the cradle, both the current and the latest plug-in are requested under the
                // pair's combined name, cordless model first.
                Assert.Equal(new[] { "DS3578+CR0078-PC", "latest DS3578+CR0078-PC" }, provider.PlugIns);

                ClearPlugIns();
                // Nulling both plug-ins lets the NotNull checks below show that
                // RefreshScannerPlugin filled them in again.
                scanner.PlugIn = scanner.LatestPlugIn = null;
                control.RefreshScannerPlugin(ref scanner);
                // RefreshScannerPlugin asks by the scanner's own model and firmware and for the
                // latest by model alone. It does this even though the device still has its cradle
                // as parent.
                Assert.Equal(new[] { "DS3578/DSFW02", "latest DS3578" }, provider.PlugIns);
                Assert.NotNull(scanner.PlugIn);
                Assert.NotNull(scanner.LatestPlugIn);
            }
            finally
            {
                Unplug(cordless, cradle);
            }
        }

        [Fact]
        public void SwitchHostModeMovesTheScannerThroughHidSnapiImageAndOpos()
        {
            // The device comes up in the mode string that RSMControl lists as DATA_USB_OPOS, as
            // the first call shows.
            Scanner device = Plug("DS8178", "USBIBMHID");
            try
            {
                RSMScanner scanner = Local(device);
                // Already OPOS: nothing is done.
                Assert.Equal(RSMStatus.Default, control.SwitchHostMode(scanner, Mode.DATA_USB_OPOS));

                // Switch waits for the ScannersFound report of the re-enumerated scanner. Both
                // that report and the caller's RSMScanner must show HID.
                Assert.Equal(Mode.DATA_USB_HID, Switch(scanner, Mode.DATA_USB_HID).ScannerType);
                Assert.Equal("USBHIDKB", device.ScannerType);
                Assert.Equal(Mode.DATA_USB_HID, scanner.ScannerType);

                // Straight from HID to image: the scanner comes back in SNAPI and is put into image mode.
                Assert.Equal(Mode.IMAGE_USB_SNAPI, Switch(scanner, Mode.IMAGE_USB_SNAPI).ScannerType);
                Assert.Equal("SNAPI", device.ScannerType);
                Assert.True(device.ImageMode);

                // Moving from image to data inside SNAPI clears the device's image flag and
                // updates the caller's RSMScanner in place.
                Assert.Equal(RSMStatus.Succeeded, control.SwitchHostMode(scanner, Mode.DATA_USB_SNAPI));
                Assert.False(device.ImageMode);
                Assert.Equal(Mode.DATA_USB_SNAPI, scanner.ScannerType);

                // Already SNAPI: only the image sub-mode changes, with no re-enumeration.
                Assert.Equal(RSMStatus.Succeeded, control.SwitchHostMode(scanner, Mode.IMAGE_USB_SNAPI));
                Assert.True(device.ImageMode);
                Assert.Equal(Mode.IMAGE_USB_SNAPI, scanner.ScannerType);

                // Going back to OPOS re-enumerates the scanner in its starting mode string and
                // also clears the image flag that SNAPI left set.
                Assert.Equal(Mode.DATA_USB_OPOS, Switch(scanner, Mode.DATA_USB_OPOS).ScannerType);
                Assert.Equal("USBIBMHID", device.ScannerType);
                Assert.False(device.ImageMode);
            }
            finally
            {
                Rsm.DetachScanner(device);
            }
        }

        [Fact]
        public void ResetScannerProtocolReturnsScannersToSnapiUnlessOposServesANonImagingDevice()
        {
            // POS device class under OPOS. This is the one case where ResetScannerProtocol leaves
            // the scanner where it is and returns false.
            Scanner pos = Plug("DS9208", "USBIBMHID", deviceClass: "Scanner");
            Scanner hid = Plug("DS9208", "USBHIDKB");
            // Same mode and device class as the first device but a different model, and this one
            // is still returned to SNAPI.
            Scanner mp6 = Plug("MP6000", "USBIBMHID", deviceClass: "Scanner");
            // An imaging device class under OPOS is reset to SNAPI.
            Scanner imager = Plug("DS9208", "USBIBMHID", deviceClass: "ImageScanner");
            try
            {
                // False together with an unchanged mode string means no reset was made.
                Assert.False(control.ResetScannerProtocol(Local(pos)));
                Assert.Equal("USBIBMHID", pos.ScannerType);

                // Wrapped in Found because a reset re-enumerates the scanner, and the call returns
                // true.
                Found(control, () => Assert.True(control.ResetScannerProtocol(Local(hid))));
                Assert.Equal("SNAPI", hid.ScannerType);

                // ResetAllScannerProtocols resets both scanners, so two ScannersFound events are
                // awaited, one for each.
                Found(control, () => control.ResetAllScannerProtocols(new List<RSMScanner> { Local(mp6), Local(imager) }), 2);
                Assert.Equal("SNAPI", mp6.ScannerType);
                Assert.Equal("SNAPI", imager.ScannerType);
            }
            finally
            {
                Unplug(pos, hid, mp6, imager);
            }
        }

        [Fact]
        public void ScannerSwitchedToImageModeComesBackInImageModeUntilItsProtocolIsReset()
        {
            Scanner device = Plug("DS9208", "SNAPI");
            var found = new List<RSMScanner>();
            // Only reports naming this device are kept, since the shared control raises
            // ScannersFound for every scanner attached.
            RSMScannerDiscoveryEventHandler onFound = (s, e) => found.AddRange(e.Scanners.Where(x => x.Id == device.Id));
            control.ScannersFound += onFound;
            try
            {
                RSMScanner scanner = Local(device);
                Assert.Equal(RSMStatus.Succeeded, control.SwitchHostMode(scanner, Mode.IMAGE_USB_SNAPI));
                // RSMControl remembers the switch to image mode, so the scanner is reported as
                // IMAGE_USB_SNAPI again after it plugs back in.
                Replug(device, "SNAPI");
                Assert.Equal(Mode.IMAGE_USB_SNAPI, found.Single().ScannerType);

                // The scanner is already in SNAPI, so the call returns false. It still drops image
                // mode on the device and in the caller's RSMScanner.
                Assert.False(control.ResetScannerProtocol(scanner));
                Assert.False(device.ImageMode);
                Assert.Equal(Mode.DATA_USB_SNAPI, scanner.ScannerType);
                found.Clear();
                Replug(device, "SNAPI");
                // After the reset, the remembered image mode is gone and the scanner comes back as
                // data.
                Assert.Equal(Mode.DATA_USB_SNAPI, found.Single().ScannerType);
            }
            finally
            {
                control.ScannersFound -= onFound;
                Rsm.DetachScanner(device);
            }
        }

        [Fact]
        public void SelectedScannerWithoutSerialComingUpInSnapiIsFlaggedAndResetSendsItToOpos()
        {
            // An empty serial number, which is why this test finds the scanner by Id instead of
            // using Local.
            Scanner device = new Scanner(IPAddress.Loopback, string.Empty, "DS9208") { ScannerType = "USBIBMHID" };
            Rsm.AttachScanner(device, NoAttributes);
            try
            {
                RSMScanner scanner = control.GetLocalScanners().Single(s => s.Id == device.Id);
                // The selection must be made before the switch, because that is what makes the
                // scanner be reported by itself when it comes back.
                control.DataViewSelectedScanner = scanner;
                // Two reports arrive. The first holds the very RSMScanner object the test
                // selected, and the second is empty. Meanwhile the scanner is marked with the
                // status "noserial".
                List<RSMScanner[]> found = Found(control, () => Assert.Equal(RSMStatus.Succeeded, control.SwitchHostMode(scanner, Mode.DATA_USB_SNAPI)), 2);
                Assert.Same(scanner, found[0].Single());
                Assert.Empty(found[1]);
                Assert.Equal("noserial", scanner.Status);

                // Resetting this scanner's protocol sends it back to its starting OPOS mode string
                // instead of SNAPI.
                Found(control, () => Assert.True(control.ResetScannerProtocol(scanner)));
                Assert.Equal("USBIBMHID", device.ScannerType);
            }
            finally
            {
                // The selection lives on the shared control, so it is cleared before the device is
                // detached.
                control.DataViewSelectedScanner = null;
                Rsm.DetachScanner(device);
            }
        }

        [Fact]
        public void AutoSwitchingBringsScannersPluggedIntoTheHostUpInSnapi()
        {
            var devices = new List<Scanner>();
            try
            {
                // With no address, auto-switching applies to the local host: a scanner plugged in
                // afterwards in HID keyboard mode is listed as SNAPI.
                Assert.Equal(RSMStatus.Succeeded, control.SetHostAutoSwitching(true));
                devices.Add(Plug("DS9208", "USBHIDKB"));
                Assert.Equal(Mode.DATA_USB_SNAPI, Local(devices[0]).ScannerType);

                // Switching it off through SetCoreScannerAutoSwitching also stops the switching
                // enabled by SetHostAutoSwitching, so the next HID scanner stays in HID.
                Assert.Equal(RSMStatus.Succeeded, control.SetCoreScannerAutoSwitching(false));
                devices.Add(Plug("DS9208", "USBHIDKB"));
                Assert.Equal(Mode.DATA_USB_HID, Local(devices[1]).ScannerType);

                // Naming the loopback address explicitly turns auto-switching back on, and this
                // time it also applies to a scanner in OPOS mode.
                Assert.Equal(RSMStatus.Succeeded, control.SetHostAutoSwitching(true, IPAddress.Loopback));
                devices.Add(Plug("DS9208", "USBIBMHID"));
                Assert.Equal(Mode.DATA_USB_SNAPI, Local(devices[2]).ScannerType);

                // Auto-switching cannot be set for a host other than the local one.
                Assert.Equal(RSMStatus.WMIGenericFailure, control.SetHostAutoSwitching(true, Remote));
            }
            finally
            {
                // Auto-switching is turned off before unplugging, so scanners in later tests come
                // up in the mode they were attached in.
                control.SetCoreScannerAutoSwitching(false);
                Unplug(devices.ToArray());
            }
        }

        [Fact]
        public void AutoSwitchingLeavesTheSelectedScannerInHidWhileItIsSelected()
        {
            Scanner device = Plug("DS9208", "SNAPI"), other = Plug("DS9208", "SNAPI");
            var found = new List<RSMScanner[]>();
            var lost = new List<RSMScanner[]>();
            RSMScannerDiscoveryEventHandler onFound = (s, e) => found.Add(e.Scanners);
            RSMScannerDiscoveryEventHandler onLost = (s, e) => lost.Add(e.Scanners);
            control.ScannersFound += onFound;
            control.ScannersLost += onLost;
            try
            {
                RSMScanner scanner = Local(device);
                // The scanner is selected before auto-switching is turned on. This puts it on the
                // exception list that keeps it in HID.
                control.DataViewSelectedScanner = scanner;
                Assert.Equal(RSMStatus.Succeeded, control.SetCoreScannerAutoSwitching(true));
                // Reports raised while auto-switching was being enabled are discarded, so the
                // first report kept is the replug's.
                found.Clear();
                Replug(device, "USBHIDKB");

                // Left in HID, reported alone as the selected scanner, and the keyboard is captured.
                Assert.Equal("USBHIDKB", device.ScannerType);
                Assert.Same(scanner, found[0].Single());
                // While the selected scanner stays in HID, the keyboard listener is registered to
                // capture its input.
                Assert.True(HIDKBListener.Instance().Registered);

                lost.Clear();
                // Unplugging reports the same selected object as lost and releases the keyboard
                // listener.
                Rsm.DetachScanner(device);
                Assert.Same(scanner, lost[0].Single());
                Assert.False(HIDKBListener.Instance().Registered);

                // Another selection takes this one out of the exception list.
                control.DataViewSelectedScanner = Local(other);
                Replug(device, "USBHIDKB");
                // No longer selected, the scanner is switched to SNAPI as soon as it plugs back
                // in.
                Assert.Equal("SNAPI", device.ScannerType);
            }
            finally
            {
                control.ScannersFound -= onFound;
                control.ScannersLost -= onLost;
                control.SetCoreScannerAutoSwitching(false);
                control.DataViewSelectedScanner = null;
                Unplug(device, other);
            }
        }

        [Fact]
        public void SoftTriggerTriggersAnAttachedScanner()
        {
            Scanner device = Plug("DS9208", "SNAPI");
            try
            {
                // SoftTrigger answers a bool rather than an RSMStatus.
                Assert.True(control.SoftTrigger(Local(device)));
            }
            finally
            {
                Rsm.DetachScanner(device);
            }
        }

        [Fact]
        public void GetRSMDriverProviderVersionAnswersForTheLocalHostOnly()
        {
            string version;
            Assert.Equal(RSMStatus.Succeeded, control.GetRSMDriverProviderVersion(IPAddress.Loopback, out version));
            // For the local host, the version reported is the version of the assembly holding
            // RsmCommunicationManager.
            Assert.Equal(typeof(RsmCommunicationManager).Assembly.GetName().Version.ToString(), version);

            // A non-local host gives WMIGenericFailure, and the version comes back as an empty
            // string rather than null.
            Assert.Equal(RSMStatus.WMIGenericFailure, control.GetRSMDriverProviderVersion(Remote, out version));
            Assert.Equal(string.Empty, version);
        }

        [Fact]
        public void UpdateTopologyReportsTheCordlessScannerAndItsCradleAsAPair()
        {
            Scanner cradle = Plug("CR0078-PC", "SNAPI", "CRFW01");
            Scanner cordless = Plug("DS3578", "SNAPI", "DSFW02");
            try
            {
                RSMScanner child = Local(cordless), parent = Local(cradle);
                // The parent link is set after both scanners were listed, so UpdateTopology must
                // read it from the device.
                cordless.ParentScannerID = cradle.Id;

                Assert.Equal(RSMStatus.Succeeded, control.UpdateTopology(ref child));
                // The cordless scanner is given BluetoothState 2 and its cradle's model and
                // firmware as secondary details. The cradle below gets 1 and the cordless
                // scanner's details.
                Assert.Equal(2, child.BluetoothState);
                Assert.Equal(cradle.Id, child.ParentScannerID);
                Assert.Equal("CR0078-PC", child.SecondaryModel);
                Assert.Equal("CRFW01", child.SecondaryFirmware);

                Assert.Equal(RSMStatus.Succeeded, control.UpdateTopology(ref parent));
                Assert.Equal(1, parent.BluetoothState);
                Assert.Equal("DS3578", parent.SecondaryModel);
                Assert.Equal("DSFW02", parent.SecondaryFirmware);
            }
            finally
            {
                Unplug(cordless, cradle);
            }
        }

        [Fact]
        public void PluggingAScannerInAndOutRaisesScannersFoundAndScannersLostOnTheCallingThread()
        {
            // Device creates the scanner without attaching it, so the handlers are in place before
            // the found event can be raised.
            Scanner device = Device("DS9208", "SNAPI", "FW9");
            var caught = new List<RSMScannerDiscoveryArgs>();
            var threads = new List<int>();
            // AutoResetEvent lets one WaitOne through for each Set, so each wait below matches one
            // event.
            var signal = new AutoResetEvent(false);
            RSMScannerDiscoveryEventHandler onEvent = (s, e) =>
            {
                // Only events naming this device's serial are recorded, since the shared control
                // raises them for every scanner attached.
                if (e.Scanners.Any(x => x.SerialNumber == device.SerialNumber))
                {
                    caught.Add(e);
                    threads.Add(Thread.CurrentThread.ManagedThreadId);
                    signal.Set();
                }
            };
            control.ScannersFound += onEvent;
            control.ScannersLost += onEvent;
            try
            {
                Rsm.AttachScanner(device, NoAttributes);
                Assert.True(signal.WaitOne(5000));
                Assert.True(caught[0].IsFound);
                RSMScanner scanner = caught[0].Scanners.Single();
                Assert.Equal(device.Id, scanner.Id);
                Assert.Equal("FW9", scanner.Firmware);
                Assert.Equal(Mode.DATA_USB_SNAPI, scanner.ScannerType);
                // Listing the new scanner made the control request its plug-in by model and
                // firmware.
                Assert.Contains("DS9208/FW9", provider.PlugIns);

                Rsm.DetachScanner(device);
                Assert.True(signal.WaitOne(5000));
                Assert.False(caught[1].IsFound);
                Assert.Equal(device.Id, caught[1].Scanners.Single().Id);
                // Both events were raised on the thread that called AttachScanner and
                // DetachScanner, which is the test's own thread.
                Assert.Equal(new[] { Thread.CurrentThread.ManagedThreadId, Thread.CurrentThread.ManagedThreadId }, threads);
            }
            finally
            {
                control.ScannersFound -= onEvent;
                control.ScannersLost -= onEvent;
                // Detaching again here makes sure the device is gone even if an assertion fails
                // before the first detach.
                Rsm.DetachScanner(device);
            }
        }

        [Fact]
        public void CallsOnAnUnpluggedScannerReportItAndLeaveTheCallersScanner()
        {
            Scanner device = Plug("DS3578", "SNAPI", "DSFW02");
            // The RSMScanner is taken while the device is attached. Every call below then targets
            // a scanner that has since been unplugged.
            RSMScanner scanner = Local(device);
            Rsm.DetachScanner(device);

            Assert.Equal(RSMStatus.ScannerNotFound, control.ControlBeeperLED(scanner, LEDCodeMap.GreenLEDOn[scanner.Model]));
            Assert.Equal(RSMStatus.ScannerNotFound, control.RebootDevice(scanner));
            Assert.False(control.SoftTrigger(scanner));
            // SwitchHostMode answers UnknownErrorOccurred rather than ScannerNotFound, and the
            // caller's scanner type is unchanged.
            Assert.Equal(RSMStatus.UnknownErrorOccurred, control.SwitchHostMode(scanner, Mode.DATA_USB_HID));
            Assert.Equal(Mode.DATA_USB_SNAPI, scanner.ScannerType);

            // UpdateTopology takes its argument by ref, so a separate variable holds the scanner
            // it could replace.
            RSMScanner target = scanner;
            Assert.Equal(RSMStatus.UnknownErrorOccurred, control.UpdateTopology(ref target));
            // After the failed call, the RSMScanner keeps its id, serial, firmware and a
            // BluetoothState of 0.
            Assert.Equal(new object[] { device.Id, device.SerialNumber, "DSFW02", 0 },
                new object[] { target.Id, target.SerialNumber, target.Firmware, target.BluetoothState });

            Assert.Equal(RSMStatus.ScannerNotFound, control.RefreshScanner(ref scanner));
        }

        [Fact]
        public void CleanupUnregistersTheHostsAndEndsTheInstance()
        {
            // A separate AppDomain has its own static fields, so Cleanup there ends only that
            // domain's control and manager instances.
            AppDomain domain = AppDomain.CreateDomain("cleanup", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // DoCallBack runs the static method in the new domain, and its result comes back
                // as a string through SetData and GetData.
                domain.DoCallBack(CleanUpAndCallAgain);
                // The expected string shows five things. The listing finished, the remote version
                // call succeeded before cleanup, cleanup took under 2 s, the manager failed for
                // the remote host afterwards, and calling Instance again threw.
                Assert.Equal("Succeeded, cleaned up: WMIGenericFailure, NullReferenceException", domain.GetData("result"));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        /// <summary>
        /// Runs in its own AppDomain: registers a remote host through a network listing, cleans up,
        /// then asks the host's driver and calls through the instance again.
        /// </summary>
        private static void CleanUpAndCallAgain()
        {
            // The network range covers only the remote address, so the listing visits just that
            // host.
            var remote = new TestProvider { IpStart = Remote.ToString(), IpEnd = Remote.ToString() };
            RSMControl control = RSMControl.Instance(remote);
            // The scanner on the remote address is what the listing finds on that host.
            RsmCommunicationManager.Instance().AttachScanner(new Scanner(Remote, "CLEAN1", "DS9208"), NoAttributes);
            var listed = new ManualResetEventSlim();
            control.GetNetworkScannersCompleted += (s, e) => listed.Set();
            control.GetNetworkScannersAsync("cleanup");
            // The prefix "not listed, " is added only if the listing did not complete within 5 s.
            string version, result = listed.Wait(5000) ? string.Empty : "not listed, ";
            // The remote version call succeeds only while the listing has left the host
            // registered.
            result += control.GetRSMDriverProviderVersion(Remote, out version) + ", cleaned up: ";

            Stopwatch watch = Stopwatch.StartNew();
            control.Cleanup();
            // A cleanup taking 2 s or more adds "waited out, ". The manager is then asked for the
            // remote version directly, to show the host was unregistered.
            result += (watch.ElapsedMilliseconds < 2000 ? string.Empty : "waited out, ") + RsmCommunicationManager.Instance().GetRSMDriverProviderVersion(Remote, out version);
            try
            {
                // Asking Instance again after Cleanup is expected to throw. The exception's type
                // name goes into the result.
                RSMControl.Instance(remote).GetRSMDriverProviderVersion(IPAddress.Loopback, out version);
                result += ", no exception";
            }
            catch (Exception ex)
            {
                result += ", " + ex.GetType().Name;
            }
            AppDomain.CurrentDomain.SetData("result", result);
        }

        private static Scanner Device(string model, string mode, string firmware = "")
        {
            // The serial is "DEV" plus ten hex digits of a new Guid, so every device is unique.
            // Manufacture, configuration and programming details are fixed strings.
            return new Scanner(IPAddress.Loopback, "DEV" + Guid.NewGuid().ToString("N").Substring(0, 10), model, firmware,
                "05MAR19", "CFG", "17NOV80", false) { ScannerType = mode };
        }

        private static Scanner Plug(string model, string mode, string firmware = "", string attributes = NoAttributes,
            string deviceClass = null)
        {
            Scanner device = Device(model, mode, firmware);
            if (deviceClass != null)
            {
                // A device class replaces the whole Properties dictionary with one that holds only
                // the DeviceClass entry.
                device.Properties = new Dictionary<string, string> { { "DeviceClass", deviceClass } };
            }
            // The attribute XML becomes the device's initial attribute values.
            Rsm.AttachScanner(device, attributes);
            return device;
        }

        /// <summary>Plugs the device (back) in, coming up in mode.</summary>
        private static void Replug(Scanner device, string mode)
        {
            // The mode is changed only while the device is detached, so the new attach is seen as
            // a scanner coming up in that mode.
            Rsm.DetachScanner(device);
            device.ScannerType = mode;
            Rsm.AttachScanner(device, NoAttributes);
        }

        /// <summary>
        /// Runs a call that re-enumerates scanners and waits (5 s at most for each) for that many
        /// ScannersFound events, which it answers.
        /// </summary>
        internal static List<RSMScanner[]> Found(RSMControl control, Action call, int events = 1)
        {
            var found = new List<RSMScanner[]>();
            // The semaphore counts every release, so events raised during the call, before the
            // wait loop starts, are not lost.
            var signal = new SemaphoreSlim(0);
            RSMScannerDiscoveryEventHandler onFound = (s, e) =>
            {
                found.Add(e.Scanners);
                signal.Release();
            };
            // The handler is subscribed before the call, because a re-enumeration may report the
            // scanner before the call returns.
            control.ScannersFound += onFound;
            try
            {
                call();
                for (int i = 0; i < events; i++)
                {
                    // Each event gets up to 5 s of its own. The test fails if fewer events than
                    // expected arrive.
                    Assert.True(signal.Wait(5000));
                }
            }
            finally
            {
                // The handler is always removed, even after a failed wait, so it never collects
                // events for a later call.
                control.ScannersFound -= onFound;
            }
            return found;
        }

        /// <summary>Switches the host mode and answers the scanner that ScannersFound reports when it comes back.</summary>
        private RSMScanner Switch(RSMScanner scanner, Mode mode)
        {
            // The first report must hold exactly one scanner, and that scanner is what Switch
            // returns.
            return Found(control, () => Assert.Equal(RSMStatus.Succeeded, control.SwitchHostMode(scanner, mode)))[0].Single();
        }

        private static void Unplug(params Scanner[] devices)
        {
            foreach (Scanner device in devices)
            {
                Rsm.DetachScanner(device);
            }
        }

        private RSMScanner Local(Scanner device)
        {
            // Matching by serial number requires exactly one listed scanner with that serial, so a
            // device with an empty serial needs another lookup.
            return control.GetLocalScanners().Single(s => s.SerialNumber == device.SerialNumber);
        }

        private void ClearPlugIns()
        {
            // The list is cleared under a lock on itself, the same lock the tests read it under.
            lock (provider.PlugIns)
            {
                provider.PlugIns.Clear();
            }
        }

        private string Value(RSMScanner scanner, int id)
        {
            string values;
            Assert.Equal(RSMStatus.Succeeded, control.GetScannerAttributes(scanner, id.ToString(), out values));
            // Only the first attribute element of the answer is read, so this is meant for a
            // single id.
            return XElement.Parse(values).Element("attribute").Element("value").Value;
        }

        private static string Attributes(int id, string value)
        {
            // Builds a list holding one attribute of datatype B with the given id and value.
            return "<attrib_list><attribute><id>" + id + "</id><datatype>B</datatype><value>" + value + "</value></attribute></attrib_list>";
        }
    }
}
