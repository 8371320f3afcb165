/*
 * Tests the SPCIControl singleton against devices attached through SpciTrans. They check that
 * scanners open and release, that device values come back as XML, and that new values go to
 * current or stored memory, both synchronously and asynchronously. Each test attaches its own
 * device on its own port through Open and releases its scanner at the end, because all tests share
 * the static Spci instance. Builder helpers produce attrib_list XML and ParamSendValue entries.
 * Values flattens answer XML into "id type value" strings so assertions stay short.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using NGSolutionGlobals;
using SPCITrans;
using Xunit;

namespace NGScannerCommunication.Tests
{
    public class SPCIControlTests
    {
        /// <summary>
        /// One instance shared by every test, which is why each test uses a different port from 301
        /// to 305.
        /// </summary>
        private static readonly SPCIControl Spci = SPCIControl.Instance();
        /// <summary>
        /// The id "x" does not parse as a number, which the configure tests use to make a whole
        /// request fail.
        /// </summary>
        private const string IdNotANumber = "<attribute><id>x</id><datatype>B</datatype><value>1</value></attribute>";

        [Fact]
        public void GetScannerOpensAnAttachedPortAndReleaseScannerClosesIt()
        {
            SPCIScanner none;
            // No device is attached on port 300, so opening fails and the out scanner stays null.
            Assert.Equal(SPCIStatus.FailedToOpenDevice, Spci.GetScanner(300, out none));
            Assert.Null(none);

            SPCIScanner scanner = Open(301, Byte(1, 5));
            Assert.Equal(301, scanner.PortNumber);
            Assert.Equal("FW301", scanner.Firmware);
            Assert.Equal(SPCIStatus.Success, Spci.ReleaseScanner(scanner));

            // Valid content, so the configure call below fails only because the scanner has been
            // released.
            string text = Config(Attribute(1, "B", "6"));
            // Once released, the same object is rejected by every call, including a second
            // release.
            Assert.Equal(SPCIStatus.SPCIScannerObjectNotValid, Spci.ReleaseScanner(scanner));
            Assert.Equal(SPCIStatus.SPCIScannerObjectNotValid, Spci.GetConfiguration(scanner, true, out string configuration));
            Assert.Equal(SPCIStatus.SPCIScannerObjectNotValid, Spci.GetParameter(scanner, 1, out configuration));
            Assert.Equal(SPCIStatus.SPCIScannerObjectNotValid, Spci.ConfigureScanner(scanner, ref text, null, false));

            // Released means closed: the port opens again.
            SPCIScanner again;
            Assert.Equal(SPCIStatus.Success, Spci.GetScanner(301, out again));
            // The value given at attach time survives the close and reopen.
            Assert.Equal("1 B 5", Values(Current(again)));
            Assert.Equal(SPCIStatus.Success, Spci.ReleaseScanner(again));
        }

        [Fact]
        public void GetConfigurationAndGetParameterAnswerTheDeviceValuesAsXml()
        {
            // Attached in the order 4, 1, 3.
            SPCIScanner scanner = Open(302, Array(4, 0x05, 0xAB), Byte(1, 7), Word(3, 300));

            // The answer lists ids in ascending order, not attach order, and prints array bytes as
            // hex with a space after each byte, hence the trailing space.
            Assert.Equal("1 B 7; 3 W 300; 4 A 0x05 0xAB ", Values(Current(scanner)));

            string configuration;
            Assert.Equal(SPCIStatus.Success, Spci.GetParameter(scanner, 3, out configuration));
            // The exact layout uses a newline and tab indentation per nesting level.
            Assert.Equal("<attrib_list>\n\t<attribute>\n\t\t<id>3</id>\n\t\t<datatype>W</datatype>\n\t\t<value>300</value>" +
                "\n\t</attribute>\n</attrib_list>", configuration);
            // Id 2 was never attached, so asking for it fails.
            Assert.Equal(SPCIStatus.FailedToGetConfiguration, Spci.GetParameter(scanner, 2, out configuration));
            Spci.ReleaseScanner(scanner);
        }

        [Fact]
        public void ConfigureScannerWritesCurrentOrFlashAndAnswersTheDeviceValues()
        {
            SPCIScanner scanner = Open(303, Byte(1, 0), Byte(2, 0), Array(4, 0x00), Word(5, 0), Byte(7, 9));
            // Expected results traced below: F "True" comes back as B 1, "0x1F" as 31, S "Ab" as
            // bytes 0x41 0x62, and word "0xFFFF" as the signed short -1. Id 7 has no value
            // element.
            string text = Config(Attribute(1, "F", "True"), Attribute(2, "B", "0x1F"), Attribute(4, "S", "Ab"),
                Attribute(5, "W", "0xFFFF"), "<attribute><id>7</id><datatype>B</datatype></attribute>");

            // The final false writes current values only, leaving stored values untouched, as the
            // next two asserts show.
            Assert.Equal(SPCIStatus.Success, Spci.ConfigureScanner(scanner, ref text, null, false));
            // The ref text is replaced with the device's answer, which covers only the attributes
            // sent, so id 7 is absent and keeps its value 9.
            Assert.Equal("1 B 1; 2 B 31; 4 A 0x41 0x62 ; 5 W -1", Values(text));
            Assert.Equal("1 B 1; 2 B 31; 4 A 0x41 0x62 ; 5 W -1; 7 B 9", Values(Current(scanner)));
            Assert.Equal("1 B 0; 2 B 0; 4 A 0x00 ; 5 W 0; 7 B 9", Values(Stored(scanner)));

            text = Config(Attribute(1, "F", "false"), Attribute(2, "B", "200"));
            // With true, the write goes to stored values, and "false" comes back as 0.
            Assert.Equal(SPCIStatus.Success, Spci.ConfigureScanner(scanner, ref text, null, true));
            Assert.Equal("1 B 0; 2 B 200", Values(text));
            Assert.Equal("1 B 0; 2 B 200; 4 A 0x00 ; 5 W 0; 7 B 9", Values(Stored(scanner)));

            // An id that is not a number fails the whole configuration: nothing is sent.
            text = Config(Attribute(2, "B", "7"), IdNotANumber);
            Assert.Equal(SPCIStatus.FailedToConfigureScanner, Spci.ConfigureScanner(scanner, ref text, null, true));
            // After the failure, stored values match the previous state, so id 2 was not set to 7.
            Assert.Equal("1 B 0; 2 B 200; 4 A 0x00 ; 5 W 0; 7 B 9", Values(Stored(scanner)));
            Spci.ReleaseScanner(scanner);
        }

        [Fact]
        public void ConfigureScannerReadsTheFileOnlyWhenTheStringIsEmpty()
        {
            SPCIScanner scanner = Open(304, Byte(1, 0), Byte(2, 0));
            string path = Path.GetTempFileName();
            // The attrib_list is wrapped inside another element, and the configuration is still
            // found in the file.
            File.WriteAllText(path, "<config><name>x</name>" + Config(Attribute(2, "B", "5")) + "</config>");
            try
            {
                string text = null;
                // A null string makes ConfigureScanner read the file at path, and text then holds
                // the answer.
                Assert.Equal(SPCIStatus.Success, Spci.ConfigureScanner(scanner, ref text, path, true));
                Assert.Equal("2 B 5", Values(text));
                Assert.Equal("1 B 0; 2 B 5", Values(Stored(scanner)));

                text = string.Empty;
                // An empty string also reads the file, and a path that does not exist fails.
                Assert.Equal(SPCIStatus.FailedToReadConfigFile, Spci.ConfigureScanner(scanner, ref text, path + ".missing", true));
                text = string.Empty;
                // An empty string with no path fails before any read.
                Assert.Equal(SPCIStatus.ConfigFilepathNotSpecified, Spci.ConfigureScanner(scanner, ref text, null, true));
            }
            finally
            {
                File.Delete(path);
                Spci.ReleaseScanner(scanner);
            }
        }

        [Fact]
        public void ConfigureScannerAsyncReportsEachWindowThenCompletes()
        {
            SPCIScanner scanner = Open(305, Byte(3, 0), Byte(7, 0), Byte(15, 0), Byte(42, 0));
            var progress = new List<string>();
            SPCIAsyncCompletedEventArgs completed = null;
            var done = new ManualResetEventSlim();
            ConfigureSPCIScannerProgressChangedEventHandler onProgress = (s, e) =>
            {
                // The handlers sit on the shared instance, so events for other scanners are
                // ignored.
                if (e.Scanner == scanner)
                {
                    progress.Add(e.ProgressPercentage + " " + e.Status + " " + e.UserState + ": " + Values(e.Configuration));
                }
            };
            SPCIAsyncCompletedEventHandler onCompleted = (s, e) =>
            {
                // The user state string ties completion events to this call.
                if (Equals(e.UserState, "spci 305"))
                {
                    completed = e;
                    done.Set();
                }
            };
            Spci.ConfigureScannerProgressChanged += onProgress;
            Spci.ConfigureScannerCompleted += onCompleted;
            try
            {
                string text = Config(Attribute(3, "B", "1"), Attribute(7, "B", "2"), Attribute(15, "B", "3"), Attribute(42, "B", "4"));
                // The last argument is 10, and the expected progress below groups ids 3 and 7,
                // then 15, then 42. Each percentage is attributes sent out of four: 2/4 = 50, 3/4
                // = 75, 4/4 = 100.
                Assert.True(Spci.ConfigureScannerAsync("spci 305", scanner, text, null, false, 10));
                // Wait returns false if no completion arrives within 5000 ms, which fails the test
                // instead of hanging it.
                Assert.True(done.Wait(5000));
                Assert.Equal(SPCIStatus.Success, completed.Status);

                // An id that is not a number fails the whole configuration: nothing is sent.
                done.Reset();
                Assert.True(Spci.ConfigureScannerAsync("spci 305", scanner, Config(Attribute(3, "B", "9"), IdNotANumber), null, false, 10));
                Assert.True(done.Wait(5000));
                // The async path reports GenericFailure here, while the synchronous path reported
                // FailedToConfigureScanner. No progress entry or value change follows, as the
                // asserts after the finally show.
                Assert.Equal(SPCIStatus.GenericFailure, completed.Status);
            }
            finally
            {
                // Unsubscribing keeps these handlers from running during other tests on the same
                // instance.
                Spci.ConfigureScannerProgressChanged -= onProgress;
                Spci.ConfigureScannerCompleted -= onCompleted;
            }

            Assert.Equal(new[]
            {
                "50 Success spci 305: 3 B 1; 7 B 2",
                "75 Success spci 305: 15 B 3",
                "100 Success spci 305: 42 B 4"
            }, progress);
            Assert.Equal("3 B 1; 7 B 2; 15 B 3; 42 B 4", Values(Current(scanner)));
            Spci.ReleaseScanner(scanner);
        }

        private static SPCIScanner Open(int port, params ParamSendValue[] values)
        {
            // Registers a device with firmware "FW" plus the port and the given values, then
            // requires the open to succeed.
            SpciTrans.Instance().AttachDevice(port, "FW" + port, values);
            SPCIScanner scanner;
            Assert.Equal(SPCIStatus.Success, Spci.GetScanner(port, out scanner));
            return scanner;
        }

        private static ParamSendValue Byte(ushort id, byte value)
        {
            return new ParamSendValue(id, SettingType.SETTING_TYPE_BYTE, new[] { value });
        }

        private static ParamSendValue Word(ushort id, short value)
        {
            // BitConverter uses the machine's byte order for the two bytes.
            return new ParamSendValue(id, SettingType.SETTING_TYPE_WORD, System.BitConverter.GetBytes(value));
        }

        private static ParamSendValue Array(ushort id, params byte[] value)
        {
            return new ParamSendValue(id, SettingType.SETTING_TYPE_BYTE_ARRAY, value);
        }

        private static string Attribute(int id, string type, string value)
        {
            // Values are inserted without escaping.
            return "<attribute><id>" + id + "</id><datatype>" + type + "</datatype><value>" + value + "</value></attribute>";
        }

        private static string Config(params string[] attributes)
        {
            return "<attrib_list>" + string.Concat(attributes) + "</attrib_list>";
        }

        private static string Current(SPCIScanner scanner)
        {
            string configuration;
            // true reads current values, while Stored passes false to read stored values.
            Assert.Equal(SPCIStatus.Success, Spci.GetConfiguration(scanner, true, out configuration));
            return configuration;
        }

        private static string Stored(SPCIScanner scanner)
        {
            string configuration;
            Assert.Equal(SPCIStatus.Success, Spci.GetConfiguration(scanner, false, out configuration));
            return configuration;
        }

        /// <summary>
        /// "id type value" per attribute, in document order.
        /// </summary>
        private static string Values(string xml)
        {
            // Every attribute must have id, datatype and value children, otherwise Element returns
            // null and reading Value throws.
            return string.Join("; ", XElement.Parse(xml).Elements("attribute").Select(a =>
                a.Element("id").Value + " " + a.Element("datatype").Value + " " + a.Element("value").Value));
        }
    }
}
