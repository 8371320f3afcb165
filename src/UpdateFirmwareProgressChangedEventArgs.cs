/*
 * Reports firmware update progress for one scanner. Beyond the base percentage and user state, it
 * carries the elapsed time and the estimated time still remaining as TimeSpan values. All values
 * are set in the constructor and read through getters.
 */
using System;
using System.ComponentModel;

namespace NGScannerCommunication
{
    public class UpdateFirmwareProgressChangedEventArgs : System.ComponentModel.ProgressChangedEventArgs
    {
        private NGSolutionGlobals.RSMScanner scanner;
        private TimeSpan timeSpent;
        private TimeSpan timeRemaining;

        /// <summary>
        /// The order differs from the other event args: percentage and user state come second and
        /// third, and the two durations come last.
        /// </summary>
        public UpdateFirmwareProgressChangedEventArgs(NGSolutionGlobals.RSMScanner scanner, int progressPercentage, Object userState,
            TimeSpan timeSpent, TimeSpan timeRemaining)
            : base(progressPercentage, userState)
        {
            this.scanner = scanner;
            this.timeSpent = timeSpent;
            this.timeRemaining = timeRemaining;
        }

        public NGSolutionGlobals.RSMScanner Scanner
        {
            get
            {
                return this.scanner;
            }
        }

        public TimeSpan TimeSpent
        {
            get
            {
                return this.timeSpent;
            }
        }

        public TimeSpan TimeRemaining
        {
            get
            {
                return this.timeRemaining;
            }
        }

        public override string ToString()
        {
            // TimeSpan values print in their default form, such as 00:01:30. The scanner's Model
            // and SerialNumber are read directly, so the scanner must be non-null.
            String msg = String.Format("UpdateFirmwareProgressChangedEventArgs Progress = {0}, TimeSpent = {1}, TimeLeft = {2}, Scanner = {3},{4}, UserState = {5}",
                this.ProgressPercentage, this.timeSpent, this.timeRemaining, this.scanner.Model, this.scanner.SerialNumber, this.UserState);
            return msg;
        }

    }
}
