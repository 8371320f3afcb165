/*
 * Reports a list of RSM scanners with a progress percentage and user state. The list reference is
 * stored as given and returned by Scanners. ToString turns it into bracketed Model/SerialNumber
 * pairs.
 */
using NGSolutionGlobals;
using System;
using System.Collections.Generic;
using System.Text;

namespace NGScannerCommunication
{
    public class GetScannersProgressChangedEventArgs : System.ComponentModel.ProgressChangedEventArgs
    {
        private List<NGSolutionGlobals.RSMScanner> scanners;

        public GetScannersProgressChangedEventArgs(List<NGSolutionGlobals.RSMScanner> scanners, int progressPercentage, object userState)
            : base(progressPercentage, userState)
        {
            this.scanners = scanners;
        }

        public List<NGSolutionGlobals.RSMScanner> Scanners
        {
            get
            {
                return this.scanners;
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // When the list is null the loop is skipped, so the scanners part of the message is
            // empty.
            if (this.scanners != null)
            {
                foreach (RSMScanner rsmScanner in this.scanners)
                {
                    String s = String.Format("[{0}, {1}]", rsmScanner.Model, rsmScanner.SerialNumber);
                    sb.Append(s);
                }
            }
            // The placeholder {1} is the joined pairs and {0} is UserState. For example, one
            // scanner gives "scanners = [M, S]".
            String msg = String.Format("GetScannersProgressChangedEventArgs  scanners = {1},  userState = {0}", UserState, sb.ToString());
            return msg;
        }
    }
}
