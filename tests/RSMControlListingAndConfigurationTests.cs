/*
 * Tests the listing, attribute, configuration and firmware jobs of RSMControl, synchronous and
 * asynchronous. Each test instance gets a random eight-character tag that ends every serial it
 * attaches. Its scanners, recorded states, plug-in requests and asset log rows can thus be told
 * apart from other tests'. The constructor subscribes one progress handler and one completion
 * handler to every async job. OnProgress collects all progress arguments, and OnCompleted stores
 * completion arguments by userState and wakes waiters. Completed blocks until a given userState
 * has finished, and Progress<T> picks that run's progress of one type. NewState gives every async
 * call a fresh userState, so runs never mix.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using NGCommRSM;
using NGSolutionGlobals;
using Xunit;
using State = NGSolutionGlobals.GlobalEnumerations.RSMScannerStates;

namespace NGScannerCommunication.Tests
{
    // RSMControl jobs 1-9. Each test plugs in its own scanners (serials end in its tag); Dispose unplugs them.
    public class RSMControlListingAndConfigurationTests : IDisposable
    {
        /// <summary>
        /// Six byte attributes, ids 1 to 6, each valued 10 more than its id (1=11 up to 6=16).
        /// Every scanner is attached with them, and they are what a reboot falls back to.
        /// </summary>
        private static readonly string Factory = List("1 11", "2 12", "3 13", "4 14", "5 15", "6 16");
        private static readonly RsmCommunicationManager Rsm = RsmCommunicationManager.Instance();
        /// <summary>
        /// A new provider per test. Its BatchSize, IP range and UseSettings are changed by some
        /// tests without affecting others.
        /// </summary>
        private readonly TestProvider provider = new TestProvider();
        private readonly RSMControl control;
        private readonly string tag = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
        /// <summary>
        /// Attach inserts at the front, so Dispose detaches in reverse order of attaching. A
        /// cordless scanner is thus removed before its cradle.
        /// </summary>
        private readonly List<Scanner> attached = new List<Scanner>();
        private readonly List<string> files = new List<string>();
        private readonly List<ProgressChangedEventArgs> progress = new List<ProgressChangedEventArgs>();
        /// <summary>
        /// Keyed by userState, with a null userState stored under the empty string. Each run's
        /// arguments can therefore be found only while states stay distinct.
        /// </summary>
        private readonly Dictionary<object, RSMAsyncCompletedEventArgs> completed = new Dictionary<object, RSMAsyncCompletedEventArgs>();
        /// <summary>
        /// The thread each completion was raised on, kept so Configure can wait for that run's
        /// thread to end.
        /// </summary>
        private readonly Dictionary<object, Thread> workers = new Dictionary<object, Thread>();
        /// <summary>
        /// Counter behind NewState, incremented with Interlocked so concurrent callers still get
        /// distinct values.
        /// </summary>
        private int calls;

        public RSMControlListingAndConfigurationTests()
        {
            // Handlers go on before any call, so no progress or completion of this test's runs is
            // missed.
            control = RSMControl.Instance(provider);
            control.GetLocalScannersProgressChanged += OnProgress;
            control.GetNetworkScannersProgressChanged += OnProgress;
            control.ConfigureScannersProgressChanged += OnProgress;
            control.GetScannerConfigurationsProgressChanged += OnProgress;
            control.UpdateFirmwareProgressChanged += OnProgress;
            control.ActivateNewFirmwareProgressChanged += OnProgress;
            control.GetLocalScannersCompleted += OnCompleted;
            control.GetNetworkScannersCompleted += OnCompleted;
            control.ConfigureScannersCompleted += OnCompleted;
            control.GetScannerConfigurationsCompleted += OnCompleted;
            control.UpdateFirmwareCompleted += OnCompleted;
            control.ActivateNewFirmwareCompleted += OnCompleted;
        }

        /// <summary>
        /// The control is shared, so every handler is removed here. Otherwise later tests' events
        /// would keep filling this instance's lists.
        /// </summary>
        public void Dispose()
        {
            control.GetLocalScannersProgressChanged -= OnProgress;
            control.GetNetworkScannersProgressChanged -= OnProgress;
            control.ConfigureScannersProgressChanged -= OnProgress;
            control.GetScannerConfigurationsProgressChanged -= OnProgress;
            control.UpdateFirmwareProgressChanged -= OnProgress;
            control.ActivateNewFirmwareProgressChanged -= OnProgress;
            control.GetLocalScannersCompleted -= OnCompleted;
            control.GetNetworkScannersCompleted -= OnCompleted;
            control.ConfigureScannersCompleted -= OnCompleted;
            control.GetScannerConfigurationsCompleted -= OnCompleted;
            control.UpdateFirmwareCompleted -= OnCompleted;
            control.ActivateNewFirmwareCompleted -= OnCompleted;
            attached.ForEach(s => Rsm.DetachScanner(s));
            // Deletes every temp and firmware file the test registered.
            files.ForEach(File.Delete);
        }

        [Fact]
        public void GetLocalScannersListsAnAttachedScannerWithItsDetails()
        {
            // A manufacture string is given so the parsed DateOfManufactureEx can be checked.
            Scanner plugged = Attach("L", made: "05MAR80");
            ClearPlugIns();

            RSMScanner scanner = control.GetLocalScanners().Single(s => s.SerialNumber == plugged.SerialNumber);

            // The firmware is "F" plus the serial, the SNAPI mode string is listed as
            // DATA_USB_SNAPI, and the programming date comes back reformatted as yy-MM-dd.
            Assert.Equal(plugged.Id + " 127.0.0.1 F" + plugged.SerialNumber + " DATA_USB_SNAPI 19-06-12",
                scanner.Id + " " + scanner.HostIPAddress + " " + scanner.Firmware + " " + scanner.ScannerType + " " + scanner.DateofEProgramming);
            Assert.Equal(new DateTime(1980, 3, 5), scanner.DateOfManufactureEx);
            // Listing requested the plug-in by model and firmware, then the latest by model alone.
            Assert.Equal(new[] { "DS2278/" + scanner.Firmware, "latest DS2278" }, PlugIns("DS2278"));
        }

        [Fact]
        public void LocalListingWorksDirectAndThroughHostRegistrationSyncAndAsync()
        {
            Scanner plugged = Attach("B");
            try
            {
                foreach (bool direct in new[] { true, false })
                {
                    // Runs the same checks with direct CoreScanner access and through host
                    // registration.
                    control.DirectCoreScannerAccess = direct;
                    List<RSMScanner> list;
                    Assert.Equal(RSMStatus.Succeeded, control.GetLocalScanners(out list));
                    Assert.Equal(plugged.Id, list.Single(s => s.SerialNumber == plugged.SerialNumber).Id);

                    string state = NewState();
                    control.GetLocalScannersAsync(state);
                    Assert.Equal(RSMStatus.Succeeded, Completed(state).Status);
                    // The async listing reports once, at 100 percent, with the scanners found.
                    GetScannersProgressChangedEventArgs listed = Progress<GetScannersProgressChangedEventArgs>(state).Single();
                    Assert.Equal(100, listed.ProgressPercentage);
                    Assert.Contains(listed.Scanners, s => s.SerialNumber == plugged.SerialNumber);
                }
            }
            finally
            {
                // Direct access is restored, since the setting stays on the shared control.
                control.DirectCoreScannerAccess = true;
            }
        }

        [Fact]
        public void ScalePropertiesBecomeTheScannersScaleOnlyWithSerialAndModel()
        {
            Scanner withScale = Attach("K", "MP7000", properties: new Dictionary<string, string>
            {
                { "ScaleSerialNumber", "SC" + tag }, { "ScaleModelNumber", "SCALE-1" },
                { "ScaleFirmware", "SFW" }, { "ScaleDateOfManufacture", "12JUN19" }
            });
            // A scale serial without a scale model is not enough to make a scale.
            Scanner serialOnly = Attach("J", "MP7000", properties: new Dictionary<string, string> { { "ScaleSerialNumber", "SX" } });

            List<RSMScanner> listed = control.GetLocalScanners();
            RSMScanner scanner = listed.Single(s => s.SerialNumber == withScale.SerialNumber);

            RSMScale scale = scanner.Scale;
            // The scale takes its serial, model and firmware from the properties, and the
            // scanner's own Id.
            Assert.Equal("SC" + tag + " SCALE-1 SFW " + withScale.Id, scale.SerialNumber + " " + scale.Model + " " + scale.Firmware + " " + scale.Id);
            Assert.Equal(new DateTime(2019, 6, 12), scale.DateManufactureEx);
            // The scale points back to the very RSMScanner it belongs to.
            Assert.Same(scanner, scale.Scanner);
            Assert.Null(listed.Single(s => s.SerialNumber == serialOnly.SerialNumber).Scale);
        }

        [Fact]
        public void CradleAndCordlessPairGetTheCombinedPlugIn()
        {
            // The tag in both model names lets PlugIns(tag) pick out only this test's requests.
            Scanner cradle = Attach("P", "CR" + tag);
            // The cordless scanner is linked to the cradle through ParentScannerID at attach time.
            Scanner cordless = Attach("C", "DS" + tag, parent: cradle.Id);
            ClearPlugIns();

            List<RSMScanner> listed = control.GetLocalScanners();
            RSMScanner parent = listed.Single(s => s.SerialNumber == cradle.SerialNumber);
            RSMScanner child = listed.Single(s => s.SerialNumber == cordless.SerialNumber);

            // The cradle gets BluetoothState 1 and the cordless scanner's details, while the
            // cordless scanner gets 2 and the cradle's details.
            Assert.Equal("1 " + cordless.Model + " " + cordless.Firmware, parent.BluetoothState + " " + parent.SecondaryModel + " " + parent.SecondaryFirmware);
            Assert.Equal("2 " + cradle.Model + " " + cradle.Firmware, child.BluetoothState + " " + child.SecondaryModel + " " + child.SecondaryFirmware);
            string pair = cordless.Model + "+" + cradle.Model;
            // Listing the pair makes four requests. The current plug-in is always named cordless
            // model first, while one of the latest requests names the cradle first.
            Assert.Equal(new[] { pair, "latest " + cradle.Model + "+" + cordless.Model, pair, "latest " + pair }, PlugIns(tag));
        }

        [Fact]
        public void ListingConfiguringAndFirmwareCallsAppendRowsToTheAssetLog()
        {
            Scanner plugged = Attach("Z", "DS9308", made: "05MAR80");
            // Rows already in the log for this serial are counted, so only the rows added by this
            // test are checked.
            int before = AssetRows(plugged.SerialNumber).Length;

            RSMScanner scanner = Listed(plugged);
            // A null XML means a missing file, yet the configure attempt still adds a "config"
            // row.
            Configure(scanner, null, true);
            // A missing firmware file still adds a "firmware" row.
            Download(scanner, Missing());

            string[] rows = AssetRows(scanner.SerialNumber).Skip(before).ToArray();
            // The ninth comma-separated field holds the kind of action.
            Assert.Equal(new[] { "asset info", "config", "firmware" }, rows.Select(r => r.Split(',')[8]));
            // Each row starts with the model, serial, reformatted manufacture date, firmware,
            // configuration name and programming date.
            Assert.All(rows, r => Assert.StartsWith("DS9308," + scanner.SerialNumber + ",80-03-05," + scanner.Firmware + ",Cfg,19-06-12,", r));
        }

        [Fact]
        public void GetNetworkScannersAsyncReportsEachHostOfTheRangeThenCompletes()
        {
            Scanner second = Attach("N", host: "127.0.0.2");
            Scanner third = Attach("M", host: "127.0.0.3");
            // The range ends one host past the scanners, so it also holds a host with none.
            provider.IpEnd = "127.0.0.4";

            string state = NewState();
            control.GetNetworkScannersAsync(state);
            Assert.Equal(RSMStatus.Succeeded, Completed(state).Status);
            var hosts = Progress<GetScannersProgressChangedEventArgs>(state);
            var atSecond = hosts.Single(p => p.Scanners.Any(s => s.SerialNumber == second.SerialNumber));
            var atThird = hosts.Single(p => p.Scanners.Any(s => s.SerialNumber == third.SerialNumber));
            Assert.All(atSecond.Scanners, s => Assert.Equal("127.0.0.2", s.HostIPAddress.ToString()));
            Assert.All(atThird.Scanners, s => Assert.Equal("127.0.0.3", s.HostIPAddress.ToString()));
            // Hosts are reported in address order, with a rising percentage.
            Assert.True(hosts.IndexOf(atSecond) < hosts.IndexOf(atThird) && atSecond.ProgressPercentage < atThird.ProgressPercentage);

            // Without settings the range is the address's subnet (FindIpAddressRange).
            provider.UseSettings = false;
            provider.IpStart = "127.0.0.3";
            state = NewState();
            control.GetNetworkScannersAsync(state);
            Assert.Equal(RSMStatus.Succeeded, Completed(state).Status);
            Assert.Equal(2, Progress<GetScannersProgressChangedEventArgs>(state).SelectMany(p => p.Scanners).Count(s => s.SerialNumber.EndsWith(tag)));
        }

        [Fact]
        public void GetNetworkScannersAsyncRefusesAnInvalidRange()
        {
            // 300 is not a valid octet, so the range from the settings is refused.
            provider.IpEnd = "127.0.0.300";
            string settings = NewState();
            control.GetNetworkScannersAsync(settings);
            Assert.Equal(RSMStatus.InvalidIPAddressRange, Completed(settings).Status);

            provider.UseSettings = false;
            // An unparsable start address fails the subnet path the same way.
            provider.IpStart = "no address";
            string subnet = NewState();
            control.GetNetworkScannersAsync(subnet);
            Assert.Equal(RSMStatus.InvalidIPAddressRange, Completed(subnet).Status);
            // A refused range completes without any progress event.
            Assert.Empty(Progress<GetScannersProgressChangedEventArgs>(settings).Concat(Progress<GetScannersProgressChangedEventArgs>(subnet)));
        }

        [Fact]
        public void GetScannerAttributesAndGetAllScannerAttributesReadTheCurrentValues()
        {
            RSMScanner scanner = Listed(Attach("T"));
            string values;

            // The ids may be separated by a comma and a space. Values come back in the requested
            // order.
            Assert.Equal(RSMStatus.Succeeded, control.GetScannerAttributes(scanner, "3, 1", out values));
            Assert.Equal(List("3 13", "1 11"), values);
            Assert.Equal(RSMStatus.Succeeded, control.GetAllScannerAttributes(scanner, out values));
            // GetAllScannerAttributes lists only the ids, with no values.
            Assert.Equal("<attrib_list>1,2,3,4,5,6</attrib_list>", values);
            // A single unsupported id fails the whole read and empties the output.
            Assert.Equal(RSMStatus.PropertyNotSupported, control.GetScannerAttributes(scanner, "1,99", out values));
            Assert.Equal(string.Empty, values);
        }

        [Fact]
        public void SetAttributesWritesCurrentOrStoredValuesAndSetScannerDefaultsRestoresTheFactoryOnes()
        {
            RSMScanner scanner = Listed(Attach("S"));

            // False writes current values only, and true below writes stored ones. Before a
            // reboot, all three read as written.
            Assert.Equal(RSMStatus.Succeeded, control.SetAttributes(scanner, List("1 21", "2 22"), false));
            Assert.Equal(RSMStatus.Succeeded, control.SetAttributes(scanner, List("3 23"), true));
            Assert.Equal("1=21 2=22 3=23", Values(scanner));
            Assert.Equal(RSMStatus.Succeeded, control.RebootDevice(scanner));
            // The reboot brings back the attached values 11 and 12, but the stored 23 stays.
            Assert.Equal("1=11 2=12 3=23", Values(scanner));

            // A list with one unsupported id is refused as a whole, and id 1 keeps its value.
            Assert.Equal(RSMStatus.PropertyNotSupported, control.SetAttributes(scanner, List("1 31", "99 1"), true));
            Assert.Equal("1=11 2=12 3=23", Values(scanner));

            // Defaults take effect after the reboot, and the stored 23 goes back to 13.
            Assert.Equal(RSMStatus.Succeeded, control.SetScannerDefaults(scanner, default(GlobalEnumerations.SetDefaultsTypes)));
            control.RebootDevice(scanner);
            Assert.Equal("1=11 2=12 3=13", Values(scanner));
        }

        [Fact]
        public void ConfigureScannersAsyncKeepsAPersistentConfigurationOverARebootAndLosesATemporaryOne()
        {
            RSMScanner scanner = Listed(Attach("G"));

            // Passing false applies the file's values until the next reboot.
            Assert.Equal(RSMStatus.Succeeded, Configure(scanner, "<c>" + List("1 41") + "</c>", false).Status);
            Assert.Equal("1=41 2=12 3=13", Values(scanner));
            control.RebootDevice(scanner);
            Assert.Equal("1=11 2=12 3=13", Values(scanner));

            Assert.Equal(RSMStatus.Succeeded, Configure(scanner, "<c>" + List("2 42") + "</c>", true).Status);
            control.RebootDevice(scanner);
            Assert.Equal("1=11 2=42 3=13", Values(scanner));
            // The provider recorded APPL_UPDATE then Ready for each of the two runs.
            Assert.Equal(new[] { State.APPL_UPDATE, State.Ready, State.APPL_UPDATE, State.Ready }, States(scanner));
        }

        [Fact]
        public void ConfigureScannersAsyncSendsExceptionsAloneSkipsExclusionsAndPrefersThePlugInBatchSize()
        {
            Scanner plugged = Attach("E");
            RSMScanner scanner = Listed(plugged);
            string file = "<c><rsm-attribute-batch-size>2</rsm-attribute-batch-size><rsm-attribute-batch-delay>100</rsm-attribute-batch-delay>" +
                "<rsm-attribute-exception-list>2,3</rsm-attribute-exception-list><rsm-attribute-exclusion-list>5</rsm-attribute-exclusion-list>" +
                List("1 51", "2 52", "3 53", "4 54", "5 55", "6 56") + "</c>";

            // The plug-in gives 0, so the file's 2 applies: [1 4] [2] [3] [6], 100 ms apart.
            Stopwatch watch = Stopwatch.StartNew();
            object state = Configure(scanner, file, true).UserState;
            watch.Stop();
            // Four batches give 25, 50, 75 and 100 percent.
            Assert.Equal(new[] { 25, 50, 75, 100 }, Progress<ConfigureScannersProgressChangedEventArgs>(state).Select(p => p.ProgressPercentage));
            // Four batches leave three 100 ms delays, so the run lasts at least 300 ms. Attribute
            // 5, on the exclusion list, keeps its value 15.
            Assert.True(watch.ElapsedMilliseconds >= 300, "batch delay not kept: " + watch.ElapsedMilliseconds + " ms");
            Assert.Equal("1=51 2=52 3=53 4=54 5=15 6=56", Values(scanner, "1,2,3,4,5,6"));

            // A plug-in batch size of 4 wins over the file: [1 4 6] [2] [3].
            provider.BatchSize = 4;
            // Three batches give 100*1/3 = 33 and 100*2/3 = 66 in integer division, then 100.
            state = Configure(Listed(plugged), file, true).UserState;
            Assert.Equal(new[] { 33, 66, 100 }, Progress<ConfigureScannersProgressChangedEventArgs>(state).Select(p => p.ProgressPercentage));
        }

        [Fact]
        public void ConfigureScannersAsyncReportsAMissingFileBadXmlAndAnUnsupportedAttribute()
        {
            RSMScanner scanner = Listed(Attach("F"));
            string state = NewState();

            // A failed run ends in ConfigFault, frees its userState and closes the file.
            Assert.Equal(RSMStatus.FileNotFound, Configure(scanner, null, true, state).Status);
            Assert.Equal(RSMStatus.XMLReaderExceptionOccurred, Configure(scanner, "<c><attrib_list><attribute>", true, state).Status);
            Assert.Equal(new[] { State.APPL_UPDATE, State.ConfigFault, State.APPL_UPDATE, State.ConfigFault }, States(scanner));
            // Opening the file with FileShare.None succeeds only if the failed run closed it.
            File.Open(files.Last(), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();

            RSMAsyncCompletedEventArgs unsupported = Configure(scanner, "<c>" + List("1 61", "99 1") + "</c>", true);
            Assert.Equal(RSMStatus.PropertyNotSupported, unsupported.Status);
            // An unsupported attribute gives one progress event with that status, and no value is
            // written.
            Assert.Equal(RSMStatus.PropertyNotSupported, Progress<ConfigureScannersProgressChangedEventArgs>(unsupported.UserState).Single().Status);
            Assert.Equal(State.ConfigFault, States(scanner).Last());
            Assert.Equal("1=11 2=12 3=13", Values(scanner));
        }

        [Fact]
        public void GetScannerConfigurationsAsyncReportsEachScannersCurrentValues()
        {
            RSMScanner scanner = Listed(Attach("R"));
            // Never attached, so it must be reported as not found.
            RSMScanner unplugged = new RSMScanner("U" + tag, "DS2278", IPAddress.Loopback);
            // A current-only value, which the configuration read must still show.
            control.SetAttributes(scanner, List("2 72"), false);

            string state = NewState();
#pragma warning disable 618
            control.GetScannerConfigurationsAsync(state, new List<RSMScanner> { scanner, unplugged });
#pragma warning restore 618
            Assert.Equal(RSMStatus.Succeeded, Completed(state).Status);

            var read = Progress<GetScannerConfigurationsProgressChangedEventArgs>(state);
            // Each scanner is reported in turn, at 50 and then 100 percent, with its own status.
            Assert.Equal(new[] { "Succeeded 50", "ScannerNotFound 100" }, read.Select(p => p.Status + " " + p.ProgressPercentage));
            Assert.Equal(new[] { scanner, unplugged }, read.Select(p => p.Scanner));
            Assert.Equal("1=11 2=72 3=13 4=14 5=15 6=16", Pairs(read[0].Configuration));
        }

        [Fact]
        public void UpdateScannerFirmwareAsyncReportsProgressWithTimeSpentAndRemaining()
        {
            RSMScanner scanner = Listed(Attach("D"));

            RSMAsyncCompletedEventArgs done = Download(scanner, Firmware("D"));

            Assert.Equal(RSMStatus.Succeeded, done.Status);
            var steps = Progress<UpdateFirmwareProgressChangedEventArgs>(done.UserState);
            // Ten steps of 10 percent each.
            Assert.Equal(Enumerable.Range(1, 10).Select(i => i * 10), steps.Select(p => p.ProgressPercentage));
            Assert.All(steps, p => Assert.Same(scanner, p.Scanner));
            // Remaining time equals TimeSpent*(100-p)/p within 2 ms. For example, 50 ms spent at
            // 20 percent gives 200 ms remaining.
            Assert.All(steps, p => Assert.InRange(p.TimeRemaining.TotalSeconds - p.TimeSpent.TotalSeconds * (100 - p.ProgressPercentage) / p.ProgressPercentage, -0.002, 0.002));
            Assert.True(steps.Zip(steps.Skip(1), (a, b) => a.TimeSpent <= b.TimeSpent).All(r => r));
            Assert.InRange(steps.Last().TimeSpent.TotalMilliseconds, 250, 10000);
            Assert.Equal(TimeSpan.Zero, steps.Last().TimeRemaining);
        }

        [Fact]
        public void WhileADownloadRunsASecondDownloadAndConfiguringAreRefused()
        {
            RSMScanner scanner = Listed(Attach("W"));
            string firmware = Firmware("W");
            string first = NewState();
            ManualResetEvent held = new ManualResetEvent(false);
            ManualResetEvent release = new ManualResetEvent(false);
            string refused = NewState();
            // Held at its last step: the stand-in is done, RSMControl still counts it as running.
            UpdateFirmwareProgressChangedEventHandler hold = (s, e) =>
            {
                if (Equals(e.UserState, first) && e.ProgressPercentage == 100)
                {
                    held.Set();
                    release.WaitOne(10000);
                }
            };
            control.UpdateFirmwareProgressChanged += hold;
            try
            {
                control.UpdateScannerFirmwareAsync(first, scanner, firmware);
                Assert.True(held.WaitOne(10000), "the download did not reach 100 %");
                Assert.Equal(RSMStatus.FirmwareDownloadAlreadyUnderway, Download(scanner, firmware).Status);
                // A configuration is refused while the download runs, and it leaves the values
                // unchanged.
                Assert.Equal(RSMStatus.ConfigurationBlockedDuringFirmwareUpdate, Configure(scanner, "<c>" + List("1 81") + "</c>", true, refused).Status);
            }
            finally
            {
                // Releasing in finally means the download thread is never left blocked, even when
                // an assertion fails.
                release.Set();
                control.UpdateFirmwareProgressChanged -= hold;
            }

            Assert.Equal(RSMStatus.Succeeded, Completed(first).Status);
            Assert.Equal(RSMStatus.Succeeded, Download(scanner, firmware).Status);
            Assert.Equal("1=11 2=12 3=13", Values(scanner));
            // Once the download completes, the same configuration is accepted.
            Assert.Equal(RSMStatus.Succeeded, Configure(scanner, "<c>" + List("1 81") + "</c>", true, refused).Status);
        }

        [Fact]
        public void CancelAsyncStopsADownloadAndAMissingFirmwareFileIsNotFound()
        {
            RSMScanner scanner = Listed(Attach("X"));
            string state = NewState();
            // The stand-in's steps do not wait for RSMControl, so the cancel is made on its first step.
            NGCommRSM.UpdateFirmwareProgressChangedEventHandler cancel = (s, e) =>
            {
                if (Equals(e.UserState, state))
                {
                    control.CancelAsync(state);
                }
            };
            Rsm.UpdateFirmwareProgressChanged += cancel;
            try
            {
                control.UpdateScannerFirmwareAsync(state, scanner, Firmware("X"));
                // The run completes with status Cancelled and the Cancelled flag set.
                Assert.Equal(RSMStatus.Cancelled + " True", Completed(state).Status + " " + Completed(state).Cancelled);
            }
            finally
            {
                Rsm.UpdateFirmwareProgressChanged -= cancel;
            }

            Assert.DoesNotContain(Progress<UpdateFirmwareProgressChangedEventArgs>(state), p => p.ProgressPercentage == 100);
            // A cancelled download leaves no firmware to activate.
            Assert.Equal(RSMStatus.FirmwareUnknown, control.ActivateNewFirmware(scanner));
            Assert.Equal(RSMStatus.FileNotFound, Download(scanner, Missing()).Status);
        }

        [Fact]
        public void ActivateNewFirmwareMakesTheDownloadedFirmwareCurrent()
        {
            RSMScanner scanner = Listed(Attach("A"));
            string firmware = Firmware("A");
            Assert.Equal(RSMStatus.Succeeded, Download(scanner, firmware).Status);

            // After activation, the refresh shows the downloaded file's name without extension as
            // the current firmware. A second activation finds nothing new.
            Assert.Equal(RSMStatus.Succeeded, control.ActivateNewFirmware(scanner));
            Assert.Equal(RSMStatus.Succeeded, control.RefreshScanner(ref scanner));
            Assert.Equal(Path.GetFileNameWithoutExtension(firmware), scanner.Firmware);
            Assert.Equal(RSMStatus.FirmwareUnknown, control.ActivateNewFirmware(scanner));
        }

        [Fact]
        public void ActivateNewFirmwareAsyncActivatesLS4278ModelsLast()
        {
            // Only this scanner gets a download, and its model is what puts it last in the
            // activation.
            RSMScanner cordless = Listed(Attach("Q", "LS4278-" + tag));
            RSMScanner other = Listed(Attach("O", "DS8178"));
            // The same serial number on another host is a scanner of its own.
            Scanner remote = Attach("O", "DS8178", "127.0.0.87");
            // An RSMScanner built from the remote device's serial, model and host. It shares its
            // serial with the local scanner.
            RSMScanner twin = new RSMScanner(remote.SerialNumber, remote.Model, remote.HostIpAddress);
            string firmware = Firmware("Q");
            Assert.Equal(RSMStatus.Succeeded, Download(cordless, firmware).Status);

            string state = NewState();
            control.ActivateNewFirmwareAsync(state, new List<RSMScanner> { cordless, other, twin });
            Assert.Equal(RSMStatus.Succeeded, Completed(state).Status);

            var activated = Progress<ActivateNewFirmwareProgressChangedEventArgs>(state);
            // The scanner given first is activated last.
            Assert.Equal(new[] { other, twin, cordless }, activated.Select(p => p.Scanner));
            // Only the downloaded scanner succeeds. Percentages are 100*i/3 in integer division.
            Assert.Equal(new[] { "FirmwareUnknown 33", "FirmwareUnknown 66", "Succeeded 100" }, activated.Select(p => p.Status + " " + p.ProgressPercentage));
            control.RefreshScanner(ref cordless);
            Assert.Equal(Path.GetFileNameWithoutExtension(firmware), cordless.Firmware);
        }

        [Fact]
        public void SynchronousCallsOnAnUnknownScannerGiveScannerNotFound()
        {
            RSMScanner unknown = new RSMScanner("V" + tag, "DS2278", IPAddress.Loopback);
            string values;

            Assert.Equal(RSMStatus.ScannerNotFound, control.GetScannerAttributes(unknown, "1", out values));
            // A failed read sets values to an empty string rather than null.
            Assert.Equal(string.Empty, values);
            Assert.Equal(RSMStatus.ScannerNotFound, control.SetAttributes(unknown, List("1 1"), true));
            Assert.Equal(RSMStatus.ScannerNotFound, control.ActivateNewFirmware(unknown));
        }

        private Scanner Attach(string prefix, string model = "DS2278", string host = "127.0.0.1", string made = "05MAR19",
            int parent = 0, Dictionary<string, string> properties = null)
        {
            // The serial is the prefix plus the tag, and the firmware is "F" plus the serial. Each
            // test's scanners are thus unique and recognisable.
            string serial = prefix + tag;
            Scanner scanner = new Scanner(IPAddress.Parse(host), serial, model, "F" + serial, made, "Cfg", "12JUN19", false)
            {
                ScannerType = "SNAPI", ParentScannerID = parent, Properties = properties
            };
            // Every scanner starts with the Factory attribute values.
            Rsm.AttachScanner(scanner, Factory);
            attached.Insert(0, scanner);
            return scanner;
        }

        private RSMScanner Listed(Scanner scanner)
        {
            return control.GetLocalScanners().Single(s => s.SerialNumber == scanner.SerialNumber);
        }

        private string NewState()
        {
            // The tag plus a counter, unique both within and across test instances.
            return tag + "#" + Interlocked.Increment(ref calls);
        }

        private void OnProgress(object sender, ProgressChangedEventArgs e)
        {
            lock (progress)
            {
                progress.Add(e);
            }
        }

        private void OnCompleted(object sender, RSMAsyncCompletedEventArgs e)
        {
            lock (completed)
            {
                // A null userState is stored under the empty string, because dictionary keys
                // cannot be null.
                completed[e.UserState ?? string.Empty] = e;
                workers[e.UserState ?? string.Empty] = Thread.CurrentThread;
                // Wakes every Completed call waiting on this lock, each of which then checks for
                // its own state.
                Monitor.PulseAll(completed);
            }
        }

        private RSMAsyncCompletedEventArgs Completed(object state)
        {
            // One 10 s deadline covers the whole wait, not each wake-up.
            DateTime end = DateTime.UtcNow.AddSeconds(10);
            lock (completed)
            {
                while (!completed.ContainsKey(state))
                {
                    TimeSpan left = end - DateTime.UtcNow;
                    // Monitor.Wait returns false on timeout. The left > 0 check keeps a negative
                    // timeout from being passed to it.
                    Assert.True(left > TimeSpan.Zero && Monitor.Wait(completed, left), "no completed event for " + state);
                }

                return completed[state];
            }
        }

        private List<T> Progress<T>(object state) where T : ProgressChangedEventArgs
        {
            lock (progress)
            {
                // Copied under the lock, because progress events can arrive on other threads while
                // the test reads.
                return progress.OfType<T>().Where(p => Equals(p.UserState, state)).ToList();
            }
        }

        private void ClearPlugIns()
        {
            lock (provider.PlugIns)
            {
                provider.PlugIns.Clear();
            }
        }

        private string[] PlugIns(string part)
        {
            lock (provider.PlugIns)
            {
                return provider.PlugIns.Where(p => p.Contains(part)).ToArray();
            }
        }

        private State[] States(RSMScanner scanner)
        {
            lock (provider.States)
            {
                // The provider's states are serial/state pairs in recording order. Those of this
                // scanner are kept.
                return provider.States.Where(s => s.Key == scanner.SerialNumber).Select(s => s.Value).ToArray();
            }
        }

        // From the XML in a fresh temp file (null: a missing file); waits until the run's thread has ended.
        private RSMAsyncCompletedEventArgs Configure(RSMScanner scanner, string xml, bool persist, string state = null)
        {
            // Starts as the path of a file that is never created, and a temp file replaces it only
            // when XML is given.
            string path = Missing();
            if (xml != null)
            {
                files.Add(path = Path.GetTempFileName());
                File.WriteAllText(path, xml);
            }

            state = state ?? NewState();
            lock (completed)
            {
                // Drops an earlier completion for a reused state, so the wait below belongs to
                // this run.
                completed.Remove(state);
            }
            control.ConfigureScannersAsync(state, scanner, path, persist);
            RSMAsyncCompletedEventArgs done = Completed(state);
            // Waits up to 10 s for the run's thread to end, so its file is released before the
            // test goes on.
            Assert.True(workers[state].Join(10000));
            return done;
        }

        private RSMAsyncCompletedEventArgs Download(RSMScanner scanner, string path)
        {
            string state = NewState();
            control.UpdateScannerFirmwareAsync(state, scanner, path);
            return Completed(state);
        }

        private string Firmware(string name)
        {
            // The file name without extension is the firmware the scanner reports after
            // activation.
            string path = Path.Combine(Path.GetTempPath(), "FW" + name + tag + ".dat");
            files.Add(path);
            File.WriteAllBytes(path, new byte[4096]);
            return path;
        }

        private string Missing()
        {
            // Never created, so calls given this path report FileNotFound.
            return Path.Combine(Path.GetTempPath(), "missing" + tag);
        }

        private string Values(RSMScanner scanner, string ids = "1,2,3")
        {
            string values;
            Assert.Equal(RSMStatus.Succeeded, control.GetScannerAttributes(scanner, ids, out values));
            return Pairs(values);
        }

        private static string Pairs(string xml)
        {
            // Renders each attribute as id=value, space-separated, in document order.
            return string.Join(" ", XElement.Parse(xml).Elements("attribute").Select(a => a.Element("id").Value + "=" + a.Element("value").Value));
        }

        // An attrib_list of byte attributes from "id value" items.
        private static string List(params string[] items)
        {
            // Each item is split at its space into id and value.
            return "<attrib_list>" + string.Concat(items.Select(i => i.Split(' ')).Select(p =>
                "<attribute><id>" + p[0] + "</id><datatype>B</datatype><value>" + p[1] + "</value></attribute>")) + "</attrib_list>";
        }

        private static string[] AssetRows(string serial)
        {
            // The asset log path is read from a private static field of RSMControl.
            string path = (string)typeof(RSMControl).GetField("LOG_OF_SCANNERS_PATH", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // FileShare.ReadWrite lets the log be read while RSMControl may still have it open for
            // writing.
            using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                // Rows are matched on the serial between commas, so a serial cannot match inside
                // another field.
                return reader.ReadToEnd().Split('\n').Where(l => l.Contains("," + serial + ",")).ToArray();
            }
        }
    }
}
