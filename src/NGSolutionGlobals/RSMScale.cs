using System;

namespace NGSolutionGlobals
{
    /// <summary>
    /// A scale built into a scanner, known from the scanner's scale properties.
    /// </summary>
    public class RSMScale
    {
        public RSMScale(string serialNumber, string model, RSMScanner scanner, int id)
        {
            SerialNumber = serialNumber;
            Model = model;
            Scanner = scanner;
            Id = id;
        }

        public string SerialNumber { get; private set; }

        public string Model { get; private set; }

        public RSMScanner Scanner { get; private set; }

        public int Id { get; private set; }

        public string Firmware { get; set; }

        public DateTime DateManufactureEx { get; set; }
    }
}
