/*
 * Plugs a simulated scanner into the RSM communication manager and a simulated serial device into
 * the SPCI transport, then works with both through their control singletons. It lists the scanners
 * on this host, reads attributes 1 and 140 of the first one, configures it asynchronously from
 * config.xml and reads the same attributes again. Last, it reads the configuration of the serial
 * scanner on port 1 and releases it. Both devices are attached before any control is created, so
 * they are already present when the first query runs.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using NGCommRSM;
using NGScannerCommunication;
using NGSolutionGlobals;
using SPCITrans;

namespace Example
{
    /// <summary>
    /// Lists the scanner on this host, reads and configures its attributes, and reads a serial
    /// scanner's configuration, on the simulated scanners of the NGCommRSM and SPCITrans stand-ins.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// The plainest caller's data: one plug-in for every scanner, searching this host only.
        /// </summary>
        private class Provider : IScannerDataProvider
        {
            /// <summary>
            /// Every plug-in lookup returns a new, empty ScannerPlugIn, whatever model or firmware
            /// is asked for.
            /// </summary>
            public ScannerPlugIn GetScannerPluginVersion(string model, string firmware, string combinedVersion = null) { return new ScannerPlugIn(); }
            public ScannerPlugIn GetLatestScannerPluginVersion(string model) { return new ScannerPlugIn(); }
            public ScannerPlugIn GetCombinedScannerPluginVersion(string childModel, string childFirmware, string combinedVersion,
                string parentModel, string parentFirmware, int bluetoothState) { return new ScannerPlugIn(); }
            public ScannerPlugIn GetLatestCombinedScannerPluginVersion(string model, string pairedModel) { return new ScannerPlugIn(); }
            /// <summary>
            /// Only Model is set on the returned ScannerModel.
            /// </summary>
            public ScannerModel GetScannerModel(string model) { return new ScannerModel { Model = model }; }
            /// <summary>
            /// The start and end of the range are the same loopback address, so the range holds one
            /// host.
            /// </summary>
            public void GetNetworkPreferences(out bool useSettings, out string ipStart, out string ipEnd)
            {
                useSettings = true;
                ipStart = ipEnd = "127.0.0.1";
            }
            /// <summary>
            /// The state change is accepted and ignored.
            /// </summary>
            public void SetRSMScannerStateSync(RSMScanner scanner, GlobalEnumerations.RSMScannerStates state, int timeout) { }
        }

        public static void Main()
        {
            // The attribute list becomes the scanner's factory values, and the manager copies them
            // into its stored and current values. Reads therefore give True for id 1 and 3 for id
            // 140 until something writes them. AttachScanner throws if the list does not parse.
            RsmCommunicationManager.Instance().AttachScanner(
                new Scanner(IPAddress.Loopback, "EX0001", "DS3578-SR", "PAAAAS00-001-R00", "05MAR19", "Example", "12JUN19", false) { ScannerType = "SNAPI" },
                "<attrib_list><attribute><id>1</id><datatype>F</datatype><value>True</value></attribute>" +
                "<attribute><id>140</id><datatype>B</datatype><value>3</value></attribute></attrib_list>");
            SpciTrans.Instance().AttachDevice(1, "SPCI-EX-01", new List<ParamSendValue>
            {
                new ParamSendValue(8, SettingType.SETTING_TYPE_BYTE, new byte[] { 1 }),
                new ParamSendValue(300, SettingType.SETTING_TYPE_WORD, new byte[] { 0x2C, 0x01 })
            });

            RSMControl control = RSMControl.Instance(new Provider());
            List<RSMScanner> scanners = control.GetLocalScanners();
            foreach (RSMScanner s in scanners)
            {
                Console.WriteLine("Scanner: {0} {1} firmware {2} ({3})", s.Model, s.SerialNumber, s.Firmware, s.ScannerType);
            }
            // Indexing throws if the list came back empty.
            RSMScanner scanner = scanners[0];

            string values;
            Console.WriteLine("Read attributes 1, 140: {0}", control.GetScannerAttributes(scanner, "1,140", out values));
            Console.WriteLine(values);

            // The completed handler sets this event, and the main thread blocks on it so that the
            // second read runs after the configuration has finished.
            ManualResetEvent done = new ManualResetEvent(false);
            // Both handlers are attached before the asynchronous call starts, so no event it
            // raises is missed.
            control.ConfigureScannersProgressChanged += (o, e) => Console.WriteLine("Configuring: {0} % {1}", e.ProgressPercentage, e.Status);
            control.ConfigureScannersCompleted += (o, e) => { Console.WriteLine("Configured from config.xml: {0}", e.Status); done.Set(); };
            control.ConfigureScannersAsync("example", scanner, AppDomain.CurrentDomain.BaseDirectory + "config.xml");
            done.WaitOne();

            // This is the same query as the first read, so its output can be compared with the
            // values printed before the configuration.
            Console.WriteLine("Read attributes 1, 140: {0}", control.GetScannerAttributes(scanner, "1,140", out values));
            Console.WriteLine(values);

            SPCIScanner serial;
            Console.WriteLine("Serial scanner on port 1: {0}", SPCIControl.Instance().GetScanner(1, out serial));
            string configuration;
            // The serial scanner is taken from the out value of GetScanner on port 1.
            Console.WriteLine("Serial configuration: {0}", SPCIControl.Instance().GetConfiguration(serial, true, out configuration));
            Console.WriteLine(configuration);
            // Releases the scanner that GetScanner handed out.
            SPCIControl.Instance().ReleaseScanner(serial);
        }
    }
}
