using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using NGCommRSM;
using NGSolutionGlobals;
using Xunit;

namespace NGScannerCommunication.Tests
{
    public class HIDKBListenerTests
    {
        private const int Shift = 1;

        // The User32 stand-in's test hook, and its key poll, used here to see a key left unread.
        [DllImport("libUser32.so")]
        private static extern void PressKey(int vk, int shift);

        [DllImport("libUser32.so")]
        private static extern short GetAsyncKeyState(int vk);

        [Fact]
        public void RegisteredListenerSendsKeyBurstsAsHexUntilUnregistered()
        {
            HIDKBListener listener = HIDKBListener.Instance();
            var received = new List<string>();
            // The lock guards the list in case the handler runs on a thread other than the test's,
            // and the assertion below takes the same lock.
            HIDKBListener.hidDataEventExternalHandler onData = (s, e) =>
            {
                lock (received)
                {
                    received.Add(e.BarcodeData);
                }
            };
            listener.HidData += onData;
            short unread;
            try
            {
                Assert.True(listener.Register());
                // Shifted A, plain B and plain 1 form the first burst, and the 400 ms pause ends
                // it. It comes out as "0x41 0x62 0x31 ", the character codes of 'A', 'b' and '1`,
                // each followed by a space.
                PressKey((int)HIDKeys.A, Shift);
                PressKey((int)HIDKeys.B, 0);
                PressKey((int)HIDKeys.D1, 0);
                Thread.Sleep(400);
                // The second burst is '.' and shifted 'Z', which give 0x2e and 0x5a.
                PressKey((int)HIDKeys.OemPeriod, 0);
                PressKey((int)HIDKeys.Z, Shift);
                Thread.Sleep(400);

                // After Unregister and a short settle, C is pressed. No event may carry it, and it
                // should stay unread.
                listener.Unregister();
                Thread.Sleep(100);
                PressKey((int)HIDKeys.C, 0);
                Thread.Sleep(400);
            }
            finally
            {
                listener.Unregister();
                listener.HidData -= onData;
                // This is read before the loop below clears the queue. The test expects 1 here,
                // for a key that no listener polled after Unregister.
                unread = GetAsyncKeyState((int)HIDKeys.C);
                // Leave no key queued for a later listener (RSMControl's handler cannot run here).
                for (int pass = 0; pass < 8; pass++)
                {
                    foreach (int vk in Enum.GetValues(typeof(HIDKeys)))
                    {
                        GetAsyncKeyState(vk);
                    }
                }
            }

            // The first burst is held back one polling pass only (its keys stay after "continue"),
            // so each burst arrives as its own event.
            lock (received)
            {
                Assert.Equal(new[] { "0x41 0x62 0x31 ", "0x2e 0x5a " }, received);
            }
            Assert.Equal(1, unread);
        }

        [Fact]
        public void SelectedScannerSwitchedToHidIsReportedAloneAndCapturesTheKeyboard()
        {
            RSMControl control = RSMControl.Instance(new TestProvider());
            // A GUID suffix keeps the serial unique, so the Single lookup below finds only this
            // scanner even when other tests attach scanners to the same manager instance.
            string serial = "HIDSEL" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Scanner attached = new Scanner(IPAddress.Loopback, serial, "DS4608") { ScannerType = "SNAPI" };
            RsmCommunicationManager.Instance().AttachScanner(attached, "<attrib_list></attrib_list>");
            RSMScanner scanner = control.GetLocalScanners().Single(s => s.SerialNumber == serial);

            try
            {
                // The scanner is selected before the switch, and the test expects the switch to
                // HID to register the keyboard listener for the selected scanner.
                control.DataViewSelectedScanner = scanner;
                // It comes back as a keyboard: reported alone, then in the (empty) combined event.
                List<RSMScanner[]> found = RSMControlDeviceTests.Found(control, () => Assert.Equal(RSMStatus.Succeeded,
                    control.SwitchHostMode(scanner, GlobalEnumerations.ScannerCommunicationMode.DATA_USB_HID)), 2);
                // Of the two collected events, only one is non-empty, and it holds exactly this
                // scanner object.
                Assert.Same(scanner, found.Single(f => f.Length > 0).Single());
                Assert.Equal(GlobalEnumerations.ScannerCommunicationMode.DATA_USB_HID, scanner.ScannerType);
                Assert.True(HIDKBListener.Instance().Registered);
            }
            finally
            {
                // Clearing the selection and detaching here keep this scanner out of later tests
                // and leave the listener unregistered, which the last assertion checks.
                control.DataViewSelectedScanner = null;
                RsmCommunicationManager.Instance().DetachScanner(attached);
            }

            Assert.False(HIDKBListener.Instance().Registered);
        }
    }
}
