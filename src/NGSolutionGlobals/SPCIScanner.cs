namespace NGSolutionGlobals
{
    /// <summary>
    /// A serial scanner opened on a port. SPCIControl finds its connection by this object's
    /// reference, so two objects for the same port are different scanners.
    /// </summary>
    public class SPCIScanner
    {
        public SPCIScanner(int portNumber, string firmware)
        {
            PortNumber = portNumber;
            Firmware = firmware;
        }

        public int PortNumber { get; private set; }

        public string Firmware { get; private set; }
    }
}
