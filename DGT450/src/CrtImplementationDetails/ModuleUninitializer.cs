/*
 * Runs registered cleanup handlers when the application domain unloads or the process exits. A
 * single static instance, created by the static constructor, subscribes its own callback to both
 * events. AddHandler pushes handlers onto the instance's stack under a shared lock, and the
 * callback runs every stored handler under that same lock.
 */
using System;
using System.Security;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Threading;

namespace CrtImplementationDetails
{
    internal class ModuleUninitializer : System.Collections.Stack
    {
        [SecuritySafeCritical()]
        internal void AddHandler(EventHandler handler)
        {
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                // lockTaken is passed by reference so the finally block releases the monitor only
                // if Enter actually acquired it, even when Enter itself throws.
                Monitor.Enter(@lock, ref lockTaken);
                // Prepares the delegate ahead of time so it can run inside the constrained region
                // at unload without further preparation.
                RuntimeHelpers.PrepareDelegate(handler);
                Push(handler);
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(@lock);
            }
        }

        [SecurityCritical()]
        static ModuleUninitializer()
        {
            // The lock is created before the singleton so it exists before any AddHandler call can
            // use it.
            @lock = new object();
            _ModuleUninitializer = new ModuleUninitializer();
        }

        // Called when a new instance of the class is created.
        [SecuritySafeCritical()]
        private ModuleUninitializer()
        {
            EventHandler handler = new EventHandler(SingletonDomainUnload);
            AppDomain.CurrentDomain.DomainUnload += handler;
            // The same handler is attached to both events, so the stored handlers run on whichever
            // of them is raised.
            AppDomain.CurrentDomain.ProcessExit += handler;
        }

        // Called when the event is raised.
        [SecurityCritical()]
        [PrePrepareMethod]
        private void SingletonDomainUnload(Object source, EventArgs arguments)
        {
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                Monitor.Enter(@lock, ref lockTaken);
                // Stack enumeration starts at the top, so the most recently added handler runs
                // first and the first one added runs last.
                foreach (EventHandler handler in this)
                {
                    handler(source, arguments);
                }
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(@lock);
            }
        }

        // Fields
        private static object @lock;

        internal static ModuleUninitializer _ModuleUninitializer;
    }
}
