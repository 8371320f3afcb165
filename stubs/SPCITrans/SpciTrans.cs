// Stand-in for the missing SPCITrans serial-port transport of the larger program.
// It simulates one scanner per numbered serial port, in memory: each attached device holds a
// firmware version and a current and a stored (flash) set of parameter values. Only the members
// that NGScannerCommunication.SPCIControl calls exist, plus AttachDevice for tests and the example.
using System.Collections.Generic;
using System.Linq;

namespace SPCITrans
{
    public enum DeviceOpenStatus
    {
        DEVICE_OPEN_SUCCESS,
        DEVICE_OPEN_FAILED
    }

    public enum SettingType
    {
        SETTING_TYPE_NONE,
        SETTING_TYPE_BYTE,
        SETTING_TYPE_BYTE_ARRAY,
        SETTING_TYPE_WORD
    }

    /// <summary>
    /// One parameter value. The constructor copies the given bytes.
    /// </summary>
    public class ParamSendValue
    {
        public ParamSendValue(ushort parameterId, SettingType type, byte[] settingValue)
        {
            ParameterId = parameterId;
            Type = type;
            SettingValue = settingValue == null ? null : (byte[])settingValue.Clone();
        }

        public ushort ParameterId { get; private set; }

        public SettingType Type { get; private set; }

        public byte[] SettingValue { get; private set; }

        public int ArrayLength
        {
            get { return SettingValue == null ? 0 : SettingValue.Length; }
        }

        internal ParamSendValue Copy()
        {
            return new ParamSendValue(ParameterId, Type, SettingValue);
        }
    }

    /// <summary>
    /// The handle of one opening of a port; it stops working once that opening is closed.
    /// </summary>
    public class SerialCommContext
    {
        internal SerialCommContext(int portNumber)
        {
            PortNumber = portNumber;
        }

        internal int PortNumber { get; private set; }
    }

    public class SpciTrans
    {
        private class Device
        {
            public string Firmware;
            public Dictionary<ushort, ParamSendValue> Current = new Dictionary<ushort, ParamSendValue>();
            public Dictionary<ushort, ParamSendValue> Stored = new Dictionary<ushort, ParamSendValue>();
            public SerialCommContext OpenContext;
        }

        private static readonly object syncObj = new object();
        private static SpciTrans instance;

        private readonly Dictionary<int, Device> devices = new Dictionary<int, Device>();

        private SpciTrans()
        {
        }

        public static SpciTrans Instance()
        {
            lock (syncObj)
            {
                if (instance == null)
                {
                    instance = new SpciTrans();
                }
                return instance;
            }
        }

        /// <summary>
        /// Plugs a device into the port (replacing any device there, closed); its current and
        /// stored values both start as the given ones. For tests and the example only.
        /// </summary>
        public void AttachDevice(int portNumber, string firmware, IEnumerable<ParamSendValue> parameters)
        {
            Device device = new Device { Firmware = firmware };
            foreach (ParamSendValue value in parameters)
            {
                device.Current[value.ParameterId] = value.Copy();
                device.Stored[value.ParameterId] = value.Copy();
            }

            lock (syncObj)
            {
                devices[portNumber] = device;
            }
        }

        public DeviceOpenStatus OpenDevice(int port, out SerialCommContext ctx)
        {
            ctx = null;
            lock (syncObj)
            {
                Device device;
                if (!devices.TryGetValue(port, out device) || device.OpenContext != null)
                {
                    return DeviceOpenStatus.DEVICE_OPEN_FAILED;
                }

                ctx = new SerialCommContext(port);
                device.OpenContext = ctx;
                return DeviceOpenStatus.DEVICE_OPEN_SUCCESS;
            }
        }

        public bool InitializeSPCI(ref SerialCommContext ctx)
        {
            lock (syncObj)
            {
                return FindOpen(ctx) != null;
            }
        }

        public bool GetFirmwareVersion(SerialCommContext ctx, out string firmware)
        {
            firmware = null;
            lock (syncObj)
            {
                Device device = FindOpen(ctx);
                if (device == null)
                {
                    return false;
                }

                firmware = device.Firmware;
                return true;
            }
        }

        public bool CloseDevice(SerialCommContext ctx)
        {
            lock (syncObj)
            {
                Device device = FindOpen(ctx);
                if (device == null)
                {
                    return false;
                }

                device.OpenContext = null;
                return true;
            }
        }

        public bool GetAllParameters(SerialCommContext ctx, bool stored, out Dictionary<ushort, ParamSendValue> values)
        {
            values = new Dictionary<ushort, ParamSendValue>();
            lock (syncObj)
            {
                Device device = FindOpen(ctx);
                if (device == null)
                {
                    return false;
                }

                values = (stored ? device.Stored : device.Current).ToDictionary(p => p.Key, p => p.Value.Copy());
                return true;
            }
        }

        public bool GetParameter(SerialCommContext ctx, int id, out ParamSendValue value)
        {
            value = null;
            lock (syncObj)
            {
                Device device = FindOpen(ctx);
                ParamSendValue held;
                if (device == null || id < 0 || id > ushort.MaxValue || !device.Current.TryGetValue((ushort)id, out held))
                {
                    return false;
                }

                value = held.Copy();
                return true;
            }
        }

        /// <summary>
        /// Writes the values to current (and stored when persistent), all or none: false when the
        /// port is not open or an id is not held. updated gets the device's values for the ids sent.
        /// </summary>
        public bool SetParameters(SerialCommContext ctx, List<ParamSendValue> values, bool persistent,
            out Dictionary<ushort, ParamSendValue> updated)
        {
            updated = new Dictionary<ushort, ParamSendValue>();
            lock (syncObj)
            {
                Device device = FindOpen(ctx);
                if (device == null || values.Any(v => !device.Current.ContainsKey(v.ParameterId)))
                {
                    return false;
                }

                foreach (ParamSendValue value in values)
                {
                    device.Current[value.ParameterId] = value.Copy();
                    if (persistent)
                    {
                        device.Stored[value.ParameterId] = value.Copy();
                    }
                }

                foreach (ParamSendValue value in values)
                {
                    updated[value.ParameterId] = device.Current[value.ParameterId].Copy();
                }
                return true;
            }
        }

        /// <summary>
        /// The device whose open context is ctx, or null (unknown, closed, or from an earlier opening).
        /// </summary>
        private Device FindOpen(SerialCommContext ctx)
        {
            Device device;
            if (ctx == null || !devices.TryGetValue(ctx.PortNumber, out device) || device.OpenContext != ctx)
            {
                return null;
            }
            return device;
        }
    }
}
