namespace NGScannerCommunication
{
    /// <summary>
    /// Windows virtual-key codes a scanner in keyboard (HID) mode types. HIDKBListener polls these
    /// keys, in ascending order, to collect the scanned data.
    /// </summary>
    public enum HIDKeys : int
    {
        Tab = 0x09,
        Return = 0x0D,
        Space = 0x20,
        D0 = 0x30,
        D1 = 0x31,
        D2 = 0x32,
        D3 = 0x33,
        D4 = 0x34,
        D5 = 0x35,
        D6 = 0x36,
        D7 = 0x37,
        D8 = 0x38,
        D9 = 0x39,
        A = 0x41,
        B = 0x42,
        C = 0x43,
        D = 0x44,
        E = 0x45,
        F = 0x46,
        G = 0x47,
        H = 0x48,
        I = 0x49,
        J = 0x4A,
        K = 0x4B,
        L = 0x4C,
        M = 0x4D,
        N = 0x4E,
        O = 0x4F,
        P = 0x50,
        Q = 0x51,
        R = 0x52,
        S = 0x53,
        T = 0x54,
        U = 0x55,
        V = 0x56,
        W = 0x57,
        X = 0x58,
        Y = 0x59,
        Z = 0x5A,
        OemMinus = 0xBD,
        OemPeriod = 0xBE,
        OemQuestion = 0xBF
    }
}
