// Stand-in for the missing NGCommRSM layer (remote scanner management): the event arguments and
// delegates with which the simulated driver service reports progress and hot-plug changes.
using System;
using System.ComponentModel;
using System.IO;

namespace NGCommRSM
{
    public delegate void RegisterHostsProgressChangedEventHandler(object sender, RegisterHostsProgressChangedEventArgs e);
    public delegate void DiscoverScannersProgressChangedEventHandler(object sender, DiscoverScannersProgressChangedEventArgs e);
    public delegate void RsmProgressChangedEventHandler(object sender, RsmProgressChangedEventArgs e);
    public delegate void UpdateFirmwareProgressChangedEventHandler(object sender, UpdateFirmwareProgressChangedEventArgs e);
    public delegate void ScannerDiscoveryEventHandler(object sender, DiscoveryArgs e);
    public delegate void BarcodeDataEventHandler(object sender, BarcodeDataArgs e);
    public delegate void ScannerNotificationEventHandler(object sender, ScannerNotificationEventArgs e);

    public class RegisterHostsProgressChangedEventArgs : ProgressChangedEventArgs
    {
        public RegisterHostsProgressChangedEventArgs(string hostIpAddress, Exception error, int progressPercentage, object userState)
            : base(progressPercentage, userState)
        {
            HostIpAddress = hostIpAddress;
            Error = error;
        }

        public string HostIpAddress { get; }
        public Exception Error { get; }
    }

    public class DiscoverScannersProgressChangedEventArgs : ProgressChangedEventArgs
    {
        public DiscoverScannersProgressChangedEventArgs(string hostIpAddress, IScanner[] results, Exception error,
            int progressPercentage, object userState)
            : base(progressPercentage, userState)
        {
            HostIpAddress = hostIpAddress;
            Results = results ?? new IScanner[0];
            Error = error;
        }

        public string HostIpAddress { get; }
        public IScanner[] Results { get; }
        public Exception Error { get; }
    }

    public class RsmProgressChangedEventArgs : ProgressChangedEventArgs
    {
        public RsmProgressChangedEventArgs(IScannerResponse response, Exception error, int progressPercentage, object userState)
            : base(progressPercentage, userState)
        {
            Response = response;
            Error = error;
        }

        public IScannerResponse Response { get; }
        public Exception Error { get; }
    }

    public class UpdateFirmwareProgressChangedEventArgs : ProgressChangedEventArgs
    {
        public UpdateFirmwareProgressChangedEventArgs(IFirmwareUpdateResponse response, Exception error, int progressPercentage,
            object userState)
            : base(progressPercentage, userState)
        {
            Response = response;
            Error = error;
        }

        public IFirmwareUpdateResponse Response { get; }
        public Exception Error { get; }
    }

    public class DiscoveryArgs : EventArgs
    {
        public DiscoveryArgs(IScanner[] scanners)
        {
            Scanners = scanners ?? new IScanner[0];
        }

        public IScanner[] Scanners { get; }
    }

    /// <summary>Decoded data or an image from a scanner (declared; the stand-in never raises it).</summary>
    public class BarcodeDataArgs : EventArgs
    {
        public BarcodeDataArgs(IScanner scanner, int dataType, string dataLabel, string rawData, bool isImage,
            int imageFormat, Stream imageStream)
        {
            Scanner = scanner;
            DataType = dataType;
            DataLabel = dataLabel;
            RawData = rawData;
            IsImage = isImage;
            ImageFormat = imageFormat;
            ImageStream = imageStream;
        }

        public IScanner Scanner { get; }
        public int DataType { get; }
        public string DataLabel { get; }
        public string RawData { get; }
        public bool IsImage { get; }
        public int ImageFormat { get; }
        public Stream ImageStream { get; }
    }

    /// <summary>A device notification (declared; the stand-in never raises it).</summary>
    public class ScannerNotificationEventArgs : EventArgs
    {
        public enum EventType
        {
            SE_POWERMGMT
        }

        public ScannerNotificationEventArgs(int scannerId, EventType notificationEventType)
        {
            ScannerID = scannerId;
            NotificationEventType = notificationEventType;
        }

        public int ScannerID { get; }
        public EventType NotificationEventType { get; }
    }
}
