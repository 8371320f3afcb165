/*
 * Keeps the in-flight asynchronous calls, mapping each call's user state to its RSMAsyncCallData
 * so that later callbacks can find it. Every operation runs under the one static lock that also
 * guards creation of the shared instance.
 */
using System;
using System.Collections.Generic;

namespace NGScannerCommunication
{
    internal class RSMAsyncCallDataCollection
    {
        private static object syncObject = new object();
        private static RSMAsyncCallDataCollection instance;
        internal static RSMAsyncCallDataCollection Instance()
        {
            lock (syncObject)
            {

                if (instance == null)
                {
                    instance = new RSMAsyncCallDataCollection();
                }
            }
            return instance;
        }

        private Dictionary<object, RSMAsyncCallData> collection;

        /// <summary>
        /// The constructor is internal, so other instances can be created. They keep separate
        /// dictionaries but share the same static lock.
        /// </summary>
        internal RSMAsyncCallDataCollection()
        {
            collection = new Dictionary<object, RSMAsyncCallData>();
        }

        /// <summary>
        /// Returns false instead of throwing when the user state is null or already present, since
        /// Dictionary.Add throws for both. In the duplicate case the existing entry is left in
        /// place.
        /// </summary>
        internal bool AddValue(RSMAsyncCallData value)
        {
            lock (syncObject)
            {
                try
                {
                    collection.Add(value.UserState, value);
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A null user state makes TryGetValue throw; this is caught and reported as false, with
        /// value set to null.
        /// </summary>
        internal bool GetValue(object userState, out RSMAsyncCallData value)
        {
            bool returnValue;
            lock (syncObject)
            {
                value = null;
                try
                {
                    returnValue = collection.TryGetValue(userState, out value);
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return returnValue;
        }

        internal bool RemoveValue(object userState)
        {
            bool returnValue;
            lock (syncObject)
            {
                try
                {
                    returnValue = collection.Remove(userState);
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return returnValue;
        }
    }
}
