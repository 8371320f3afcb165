/*
 * Event payload that reports a set of scanners together with an IsFound flag; ToString gives a
 * one-line log form of it.
 */
using System;
using System.Text;

using NGSolutionGlobals;

namespace NGScannerCommunication
{
    public class RSMScannerDiscoveryArgs: EventArgs
    {
        private RSMScanner[] scanners;
        private bool isFound;

        public RSMScannerDiscoveryArgs(RSMScanner[] scanners, bool isFound)
        {
            this.scanners = scanners;
            this.isFound = isFound;
        }

        /// <summary>
        /// Wraps a single scanner in a one-element array, so Scanners has the same shape for both
        /// constructors.
        /// </summary>
        public RSMScannerDiscoveryArgs(RSMScanner scanner, bool isFound)
        {
            this.scanners = new RSMScanner[1];
            this.scanners[0] = scanner;
            this.isFound = isFound;
        }

        public RSMScanner[] Scanners
        {
            get
            {
                return scanners;
            }
        }

        public bool IsFound
        {
            get
            {
                return isFound;
            }
        }

        /// <summary>
        /// Produces "RSMScannerDiscoveryArgs IsFound = True" followed directly by one "[model,
        /// serial]" group per scanner, with no separators. A null array adds nothing.
        /// </summary>
        public override string ToString()
        {
            string logString = string.Format("{0} IsFound = {1}", "RSMScannerDiscoveryArgs", isFound);
            StringBuilder temp = new StringBuilder(logString);
            if (scanners != null)
            {
                foreach (RSMScanner scanner in scanners)
                {
                    logString = string.Format("[{0}, {1}]", scanner.Model, scanner.SerialNumber);
                    temp.Append(logString);
                }
            }
            return temp.ToString();
        }

    }
}
