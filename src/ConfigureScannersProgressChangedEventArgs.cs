/*
 * Packages one progress step of a configuration run. The scanner and its RSMStatus are paired with
 * the percentage and user state held by ProgressChangedEventArgs. Fields are assigned only in the
 * constructor and exposed read-only.
 */
using System;
using System.ComponentModel;

namespace NGScannerCommunication
{
    /// <summary>
    /// Event args for configuring a single scanner.
    /// </summary>
    public class ConfigureScannersProgressChangedEventArgs : System.ComponentModel.ProgressChangedEventArgs
    {
        private NGSolutionGlobals.RSMScanner scanner;
        private RSMStatus status;

        /// <summary>
        /// The scanner and status are stored as given, with no null check, and the other two values
        /// go to the base class.
        /// </summary>
        public ConfigureScannersProgressChangedEventArgs(NGSolutionGlobals.RSMScanner scanner, RSMStatus status, int progressPercentage, Object userState)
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
            // Gives a one-line text for logging; scanner.Model and scanner.SerialNumber are
            // dereferenced directly, so a null scanner cannot be formatted.
            String msg = String.Format("ConfigureScannersProgressChangedEventArgs Status = {0}, Scanner = {1}, {2}, Progress = {3}, UserState = {4}",
                this.status, this.scanner.Model, this.scanner.SerialNumber, this.ProgressPercentage, this.UserState);
            return msg;
        }
    }
}
