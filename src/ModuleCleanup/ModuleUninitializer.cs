/*
 * Keeps a process-wide stack of cleanup handlers that run when the application domain unloads or
 * the process exits. The single static instance subscribes its own handler to both events in its
 * private constructor. Callers register handlers through AddHandler, which pushes them while
 * holding a shared lock. On unload, the handler enumerates the stack under the same lock, so
 * handlers run in reverse order of registration.
 */
using System;
using System.Collections;
using System.Runtime.ConstrainedExecution;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Security;
using System.Security.Permissions;
using System.Threading;

namespace ModuleCleanup
{
    sealed class ModuleUninitializer : Stack
    {
        /// <summary>
        /// Static lock shared by AddHandler and SingletonDomainUnload, so a registration can't
        /// overlap the enumeration during unload.
        /// </summary>
        private static object sm_SyncRoot = new object();

        internal static ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();

        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            bool tookLock = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(sm_SyncRoot, ref tookLock);
                // Prepares the handler ahead of time so it can be called inside the constrained
                // region of the unload path.
                RuntimeHelpers.PrepareDelegate(handler);
                Push(handler);
            }
            finally
            {
                if (tookLock)
                {
                    Monitor.Exit(sm_SyncRoot);
                }
            }
        }

        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            // Subscribing one handler to both events means the stack is run whenever either event
            // is raised.
            EventHandler eventHandler = SingletonDomainUnload;
            AppDomain.CurrentDomain.DomainUnload += eventHandler;
            AppDomain.CurrentDomain.ProcessExit += eventHandler;
        }

        [PrePrepareMethod]
        [SecurityCritical]
        void SingletonDomainUnload(object source, EventArgs arguments)
        {
            bool tookLock = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(sm_SyncRoot, ref tookLock);
                // Enumerating a Stack yields the most recently pushed handler first; if a handler
                // throws, the rest are skipped and the finally still releases the lock.
                foreach (EventHandler handler in this)
                {
                    handler(source, arguments);
                }
            }
            finally
            {
                if (tookLock)
                {
                    Monitor.Exit(sm_SyncRoot);
                }
            }
        }
    }
}

namespace ModuleCleanup
{
    [Serializable]
    class OpenMPWithMultipleAppdomainsException : Exception
    {
        protected OpenMPWithMultipleAppdomainsException(SerializationInfo info, StreamingContext context) : base(info, context) { }
        public OpenMPWithMultipleAppdomainsException() : base() { }
    }
}
