/*
 * Holds the state of one asynchronous scanner operation, identified by the user state object it
 * was created with. Progress event arguments are queued in order through the list methods, each
 * under a lock on the list, so one thread can add while another removes the oldest. The other
 * fields are plain properties with no locking of their own; SyncObject gives callers a shared lock
 * for them. RSMAsyncCallDataCollection stores these objects by UserState.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Threading;
using NGSolutionGlobals;

namespace NGScannerCommunication
{
    internal class RSMAsyncCallData
    {
        private object userState;
        /// <summary>
        /// Both notifiers are null until a caller assigns them, and this class never signals them
        /// itself.
        /// </summary>
        private AutoResetEvent progressEventNotifier;
        private AutoResetEvent completedEventNotifier;
        private AsyncCompletedEventArgs complEventArg;
        private bool cancelled;

        private Exception error;

        /// <summary>
        /// Internal, so other code can reach the list directly. Such code must lock on the list
        /// itself, as the methods here do, to stay consistent with them.
        /// </summary>
        internal List<object> progEventArgList = new List<object>();
        private RSMStatus status = RSMStatus.Default;

        private object syncObject = new object();

        private List<RSMScanner> scanners;

        private string filepath;

        private bool completed;

        private bool isPersist = true;

        /// <summary>
        /// UserState is set only here. It is the key RSMAsyncCallDataCollection stores the object
        /// under, so it always stays equal to that key.
        /// </summary>
        internal RSMAsyncCallData(object userState)
        {
            this.userState = userState;
        }

        internal void AddProgEventArg(object eventArg)
        {
            lock (progEventArgList)
            {
                progEventArgList.Add(eventArg);
            }
        }

        internal void ClearProgEventArgs()
        {
            lock (progEventArgList)
            {
                progEventArgList.Clear();
            }
        }

        /// <summary>
        /// Removes from the front, so arguments come out in the order they were added. On an empty
        /// list it returns false and sets progEvArg to null.
        /// </summary>
        internal bool RemoveFirstProgEventArg(out object progEvArg)
        {
            bool returnValue = false;
            progEvArg = null;
            lock (progEventArgList)
            {
                if (progEventArgList.Count > 0)
                {
                    progEvArg = progEventArgList[0];
                    returnValue = true;
                    progEventArgList.RemoveAt(0);
                }
            }
            return returnValue;
        }

        /// <summary>
        /// The answer can be out of date as soon as the lock is released, so a caller that then
        /// removes should still check the return value of RemoveFirstProgEventArg.
        /// </summary>
        internal bool IsProgEventArgListEmpty()
        {
            bool returnValue = false;
            lock (progEventArgList)
            {
                if (0 == progEventArgList.Count)
                {
                    returnValue = true;
                }
            }
            return returnValue;
        }

        internal bool Completed
        {
            get
            {
                return completed;
            }
            set
            {
                completed = value;
            }
        }
        internal object SyncObject
        {
            get
            {
                return syncObject;
            }
        }

        internal RSMStatus Status
        {
            get
            {
                return status;
            }
            set
            {
                status = value;
            }
        }

        internal Exception Error
        {
            get
            {
                return error;
            }
            set
            {
                error = value;
            }
        }

        internal AutoResetEvent ProgressEventNotifier
        {
            get
            {
                return progressEventNotifier;
            }
            set
            {
                progressEventNotifier = value;
            }
        }

        internal AutoResetEvent CompletedEventNotifier
        {
            get
            {
                return completedEventNotifier;
            }
            set
            {
                completedEventNotifier = value;
            }
        }

        internal object UserState
        {
            get
            {
                return userState;
            }
        }

        internal AsyncCompletedEventArgs CompletedEventArg
        {
            get
            {
                return complEventArg;
            }
            set
            {
                complEventArg = value;
            }
        }

        internal bool Cancelled
        {
            get
            {
                return cancelled;
            }
            set
            {
                cancelled = value;
            }
        }

        internal bool IsPersist
        {
            get
            {
                return isPersist;
            }
            set
            {
                isPersist = value;
            }
        }

        public string Filepath
        {
            get
            {
                return filepath;
            }
            set
            {
                filepath = value;
            }
        }

        public List<RSMScanner> Scanners
        {
            get
            {
                return scanners;
            }
            set
            {
                scanners = value;
            }
        }

    }
}
