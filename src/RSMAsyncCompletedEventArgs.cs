/*
 * Closes an RSM asynchronous operation. AsyncCompletedEventArgs carries the error, cancellation
 * flag and user state, and this class adds the final RSMStatus.
 */
using System;
using System.ComponentModel;

namespace NGScannerCommunication
{
    public class RSMAsyncCompletedEventArgs : AsyncCompletedEventArgs
    {

        private RSMStatus status;

        public RSMAsyncCompletedEventArgs(RSMStatus status, Exception error, bool cancelled, Object userState) : base(error, cancelled, userState)
        {
            this.status = status;
        }
        public RSMStatus Status
        {
            get
            {
                return status;
            }
            
        }

        public override string ToString()
        {
            // Only status and user state appear in the text; Error and Cancelled are not included.
            String msg = String.Format("RSMAsyncCompletedEventArgs  Status = {0} UserState = {1}",this.status, this.UserState);
            return msg;
        }

    }
}
