/*
 * These tests check two things. BarcodeDataTypes.GetDataType must map known symbology codes to
 * names and give an empty string for a code it lacks. A level value under the assembly's Debug
 * registry key must switch the debug log on. The second test writes that level, opens COM port 97
 * through SPCIControl in a fresh AppDomain and looks for the failed open in the log file. It reads
 * the log file's path from the logger's private static field.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using NGSolutionGlobals;
using Xunit;

namespace NGScannerCommunication.Tests
{
    public class LoggerAndDataTypeTests
    {
        private const string DebugKey = @"SOFTWARE\Debug\NGScannerCommunication.dll";

        [Fact]
        public void GetDataTypeNamesKnownCodesAndGivesEmptyForGaps()
        {
            Assert.Equal("Code 128", BarcodeDataTypes.GetDataType(3));
            Assert.Equal("HID Data", BarcodeDataTypes.GetDataType(-1));
            Assert.Equal(string.Empty, BarcodeDataTypes.GetDataType(42));
        }

        [Fact]
        public void RegistryLevelSwitchesTheDebugLogOn()
        {
            string logPath = (string)typeof(RSMControl).Assembly.GetType("NGScannerCommunication.Logger")
                .GetField("DEFAULT_LOG_FILEPATH", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // The level may be stored as a string or as a DWORD.
            foreach (object level in new object[] { "3", 3 })
            {
                // The old log is deleted first, so the assertion can only match text written in
                // this pass.
                if (File.Exists(logPath))
                {
                    File.Delete(logPath);
                }
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(DebugKey))
                {
                    key.SetValue("level", level);
                }
                AppDomain domain = AppDomain.CreateDomain("logger", null, AppDomain.CurrentDomain.SetupInformation);
                try
                {
                    domain.DoCallBack(OpenEmptyPort);
                }
                finally
                {
                    // The finally block removes the level value even if the callback throws, so
                    // later code does not run with debug logging switched on.
                    AppDomain.Unload(domain);
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(DebugKey, true))
                    {
                        key.DeleteValue("level");
                    }
                }

                // FileShare.ReadWrite lets the log be read even while a writer still holds it
                // open.
                using (StreamReader reader = new StreamReader(new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    Assert.Contains("GetScanner COM Port = 97, Status = FailedToOpenDevice", reader.ReadToEnd());
                }
            }
        }

        /// <summary>
        /// Runs in its own AppDomain, so the logger reads the registry afresh.
        /// </summary>
        private static void OpenEmptyPort()
        {
            SPCIScanner scanner;
            SPCIControl.Instance().GetScanner(97, out scanner);
        }
    }
}
