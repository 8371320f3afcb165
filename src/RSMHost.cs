/*
 * Describes one remote host by IP address, with a registration flag and the last response status
 * seen from it, which starts as NO_STATUS. The address is fixed at construction, and
 * RSMHostCollection uses it as the key.
 */
using System;
using System.Net;

using NGCommRSM;

namespace NGScannerCommunication
{
    internal class RSMHost
    {
        private IPAddress ipAddress;
        private Boolean isRegistered;

        private ResponseStatusValues responseStatus = ResponseStatusValues.NO_STATUS;

        internal RSMHost( IPAddress ipAddress, Boolean isRegistered)
        {
            this.ipAddress = ipAddress;
            this.isRegistered = isRegistered;
        }

        /// <summary>
        /// A host created from its address alone starts unregistered.
        /// </summary>
        internal RSMHost(IPAddress ipAddress)
            : this(ipAddress, false)
        {
        }

        internal IPAddress IPAddress
        {
            get
            {
                return ipAddress;
            }
        }

        internal Boolean IsRegistered
        {
            get
            {
                return isRegistered;
            }
            set
            {
                isRegistered = value;
            }
        }

        internal ResponseStatusValues ResponseStatus
        {
            get
            {
                return responseStatus;
            }
            set
            {
                responseStatus = value;
            }
        }
    }
}
