/*
 * Reports configuration text read from one scanner, together with its RSMStatus and the progress
 * percentage. The base class holds the percentage and user state, and the three added values are
 * fixed at construction.
 */
using System;
using System.ComponentModel;

namespace NGScannerCommunication
{
    public class GetScannerConfigurationsProgressChangedEventArgs : System.ComponentModel.ProgressChangedEventArgs
    {
        private NGSolutionGlobals.RSMScanner scanner;
        private string configuration;
        private RSMStatus status;

        /// <summary>
        /// The order is scanner, status, configuration, then percentage and user state; status
        /// comes before configuration here.
        /// </summary>
        public GetScannerConfigurationsProgressChangedEventArgs(NGSolutionGlobals.RSMScanner scanner, RSMStatus status, string configuration, int percentage, Object userState)
            : base(percentage, userState)
        {
            this.scanner = scanner;
            this.status = status;
            this.configuration = configuration;
        }

        public NGSolutionGlobals.RSMScanner Scanner
        {
            get
            {
                return this.scanner;
            }
        }

        public string Configuration
        {
            get
            {
                return this.configuration;
            }
        }

        public RSMStatus Status
        {
            get
            {
                return this.status;
            }
        }

        public override string ToString()
        {
            // Configuration is placed last in the output. String.Format renders a null
            // configuration as an empty string, but a null scanner cannot be formatted because
            // Model is read directly.
            String msg = String.Format("GetScannerConfigurationsProgressChangedEventArgs Status = {0}, Scanner = {1},{2}, Progress = {3}, UserState = {4} Configuration = {5}",
                this.status, this.scanner.Model, this.scanner.SerialNumber, this.ProgressPercentage, this.UserState, this.configuration);
            return msg;
        }
    }
}
