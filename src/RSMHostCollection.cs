/*
 * Shared, lock-guarded table of known hosts keyed by IP address, reached through Instance().
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace NGScannerCommunication
{
    internal class RSMHostCollection
    {
        private static RSMHostCollection instance = null;
        private static object syncObject = new object();

        private Dictionary<IPAddress, RSMHost> collection;

        internal static RSMHostCollection Instance()
        {
            lock (syncObject)
            {
                if (instance == null)
                {
                    instance = new RSMHostCollection();
                }
            }
            return instance;
        }

        private RSMHostCollection()
        {
            collection = new Dictionary<IPAddress, RSMHost>();
        }

        /// <summary>
        /// Uses the indexer, so adding a host whose address is already present replaces the old
        /// entry instead of failing. This differs from RSMAsyncCallDataCollection.AddValue.
        /// </summary>
        internal void Add(RSMHost host)
        {
            lock (syncObject)
            {
                collection[host.IPAddress] = host;
            }
        }

        /// <summary>
        /// Removing an unknown address does nothing.
        /// </summary>
        internal void Remove(IPAddress ipAddress)
        {
            lock (syncObject)
            {
                collection.Remove(ipAddress);
            }
        }

        /// <summary>
        /// Returns false, with host set to null, when the address is unknown. IPAddress compares by
        /// value, so an equal address parsed separately still finds the entry.
        /// </summary>
        internal Boolean Get(IPAddress ipAddress, out RSMHost host)
        {
            Boolean returnValue = false;
            lock (syncObject)
            {
                returnValue = collection.TryGetValue(ipAddress, out host);
            }
            return returnValue;
        }
    }
}
