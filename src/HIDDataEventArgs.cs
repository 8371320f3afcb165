/*
 * Carries the hex string that HIDKBListener builds from captured keystrokes to its HidData
 * subscribers.
 */
using System;

namespace NGScannerCommunication
{
    public class HIDDataEventArgs : EventArgs
    {
        public HIDDataEventArgs(string barcodeData)
        {
            BarcodeData = barcodeData;
        }

        public string BarcodeData
        {
            get;
            private set;
        }
    }
}
