/*
 * Reports the scanner models found so far on one host, given by its IP address string, along with
 * progress and user state. The list reference is kept as passed, so the event exposes the caller's
 * list itself. ToString flattens the list into bracketed Family/Model pairs for logging.
 */
using NGSolutionGlobals;
using System;
using System.Collections.Generic;
using System.Text;

namespace NGScannerCommunication
{
    public class GetScannerModelsProgressChangedEventArgs : System.ComponentModel.ProgressChangedEventArgs
    {
        private List<NGSolutionGlobals.ScannerModel> scannerModels;
        private string hostIPAddress;

        public GetScannerModelsProgressChangedEventArgs(List<NGSolutionGlobals.ScannerModel> scannerModels, string hostIPAddress, int progressPercentage, object userState)
            : base(progressPercentage, userState)
        {
            this.scannerModels = scannerModels;
            this.hostIPAddress = hostIPAddress;
        }

        /// <summary>
        /// the scanner models found for this host so far.
        /// </summary>
        public List<NGSolutionGlobals.ScannerModel> ScannerModels
        {
            get
            {
                return this.scannerModels;
            }
        }

        /// <summary>
        /// the host that the scanner models were found for.
        /// </summary>
        public string HostIPAddress
        {
            get
            {
                return this.hostIPAddress;
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // A null list is skipped, so the models part of the text stays empty instead of
            // failing.
            if (this.scannerModels != null)
            {
                foreach (ScannerModel rsmScanner in this.scannerModels)
                {
                    // Pairs are appended with no separator; for example, two models give "[F1,
                    // M1][F2, M2]".
                    String s = String.Format("[{0}, {1}]", rsmScanner.Family, rsmScanner.Model);
                    sb.Append(s);
                }
            }
            // The placeholders are out of order: {2} takes the model text, {1} the host and {0}
            // the user state, matching the argument list.
            String msg = String.Format("GetScannerModelsProgressChangedEventArgs  models = {2}, host={1}, userState = {0}", UserState, this.hostIPAddress, sb.ToString());
            return msg;
        }
    }

}
