using System;
using System.Runtime.InteropServices;

namespace TorreVan.Utils
{
    /// <summary>
    /// Class allowing to register windows message filter in case we communicate with ES while a COM message is sent.
    /// </summary>
    public class WindowsMessageFilter : IOleMessageFilter
    {
        /// <summary>
        /// Values are defined by COM and must not be renumbered.
        /// </summary>
        private enum SERVERCALL : int
        {
            SERVERCALL_ISHANDLED = 0,
            SERVERCALL_REJECTED = 1,
            SERVERCALL_RETRYLATER = 2
        }

        private enum PENDINGMSG : int
        {
            PENDINGMSG_CANCELCALL = 0,
            PENDINGMSG_WAITNOPROCESS = 1,
            PENDINGMSG_WAITDEFPROCESS = 2
        }

        [DllImport("Ole32.dll", EntryPoint = "CoRegisterMessageFilter")]
        private static extern int CoRegisterMessageFilter(
            IOleMessageFilter newFilter, out IOleMessageFilter oldFilter);

        /// <summary>
        /// Static, so one saved filter is shared by the process. Filters are per thread, so
        /// Register and Revoke must be paired on the same thread with no other Register in between.
        /// </summary>
        private static IOleMessageFilter oldFilter;

        /// <summary>
        /// Registers a new COM DLL call system message filter and keeps the previous one.
        /// </summary>
        public static void Register() => CoRegisterMessageFilter(new WindowsMessageFilter(), out oldFilter);

        /// <summary>
        /// Revokes COM DLL call system message filter.
        /// </summary>
        public static void Revoke()
        {
            // Puts back the filter saved by Register. The discarded out value is this filter being
            // removed.
            CoRegisterMessageFilter(oldFilter, out var _); // reset oldFilter
        }

        /// <summary>
        /// Implementing IOleMessageFilter interface
        /// which invokes methods when COM Interface messages arrive.
        /// </summary>
        int IOleMessageFilter.HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo)
        {
            // Every incoming call is accepted.
            return (int)SERVERCALL.SERVERCALL_ISHANDLED;
        }

        /// <summary>
        /// A result from 0 to 99 asks COM to retry at once, and -1 cancels. Only retry-later
        /// rejections are retried, with no limit on attempts.
        /// </summary>
        int IOleMessageFilter.RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType)
        {
            //Thread call was rejected, so try again.

            if (dwRejectType == (int)SERVERCALL.SERVERCALL_RETRYLATER)
            {
                // Retry the thread call immediately if return >=0 & <100.
                return 99;
            }

            // Too busy; cancel call.   
            return -1;
        }

        /// <summary>
        /// Keep waiting for the outgoing call while letting default message processing run.
        /// </summary>
        int IOleMessageFilter.MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType)
        {
            //Return the flag PENDINGMSG_WAITDEFPROCESS.
            return (int)PENDINGMSG.PENDINGMSG_WAITDEFPROCESS;
        }
    }
}
