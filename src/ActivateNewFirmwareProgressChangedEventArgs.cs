/*
 * Carries one progress report for firmware activation. The base ProgressChangedEventArgs keeps the
 * percentage and the caller's user state, and this class adds the scanner concerned and its
 * RSMStatus. All four values are set once in the constructor and are only read afterwards.
 */
using System;
using System.ComponentModel;

namespace NGScannerCommunication
{
    public class ActivateNewFirmwareProgressChangedEventArgs : System.ComponentModel.ProgressChangedEventArgs
    {
        private NGSolutionGlobals.RSMScanner scanner;
        private RSMStatus status;

        public ActivateNewFirmwareProgressChangedEventArgs(NGSolutionGlobals.RSMScanner scanner, RSMStatus status, int progressPercentage, Object userState)
            : base(progressPercentage, userState)
        {
            this.scanner = scanner;
            this.status = status;
        }

        public NGSolutionGlobals.RSMScanner Scanner
        {
            get
            {
                return this.scanner;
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
            // Builds one log line from status, model, serial number, percentage and user state.
            // The scanner's Model and SerialNumber are read without a check, so the scanner must
            // be non-null when this runs.
            String msg = String.Format("ActivateNewFirmwareProgressChangedEventArgs Status = {0}, Scanner = {1}, {2}, Progress = {3}, UserState = {4}",
                this.status, this.scanner.Model, this.scanner.SerialNumber, this.ProgressPercentage, this.UserState);
            return msg;
        }
    }
}
