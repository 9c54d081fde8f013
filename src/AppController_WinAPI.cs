/*
 * Declares the Win32 call that brings a running instance's window forward, and a checker that
 * confirms the GC finalizer thread still runs. BeginCheck and Check first claim the ready gate
 * under its lock, then run the private Check, which creates an unreferenced instance, forces a
 * collection and waits on finalized. The finalizer records which thread ran it and that thread's
 * apartment state for the checker to report. A timed-out round can abort the finalizer thread
 * once, when allowed, and retry; otherwise the failure is notified once, traced as a warning, or
 * thrown.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Data.SqlClient;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace GARDAREN
{
    public partial class AppController
    {
        /// <summary>
        /// Used by InitStage2 to bring a running instance's main window forward.
        /// </summary>
        [DllImport("user32")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Checks that the finalizer thread works: it creates a garbage instance, collects, and
        /// waits for the finalizer to signal finalized. Only one check runs at a time; ready is the
        /// gate.
        /// </summary>
        private class FinalizingChecker
        {
            private static ManualResetEvent ready = new ManualResetEvent(true);
            private static ManualResetEvent finalized = new ManualResetEvent(false);
            /// <summary>
            /// Timeout of the current check, stored while the gate is held.
            /// </summary>
            private static int maxWaitTimeMs;
            /// <summary>
            /// Becomes false at the first reported failure. Later failures are then only traced as
            /// warnings, not notified again.
            /// </summary>
            private static bool finalizingOk = true;
            /// <summary>
            /// Set by the finalizer on its first run and whenever a different thread runs it.
            /// Checks read it and recovery aborts it.
            /// </summary>
            private static Thread finalizerThread = null;
            private static ApartmentState lastFinalizerThreadApartmentState;
            /// <summary>
            /// Flags set on the finalizer thread and consumed by the next successful round, which
            /// reports them from a normal thread.
            /// </summary>
            private static bool forceWriteFinalizerThreadInfo = false;
            private static bool finalizerThreadChanged = false;

            public static void BeginCheck(int maxTimeMs)
            {
                WriteTraceMsg(TraceMsgType.Verbose, typeof(FinalizingChecker), "BeginCheck finalizing");
                // The lock together with a zero-timeout test claims the gate in one step. While a
                // check is running, BeginCheck returns without starting another.
                lock (ready)
                {
                    if (ready.WaitOne(0, false))
                    {
                        ready.Reset();
                        maxWaitTimeMs = maxTimeMs;
                        CreateAndStartThread(new ThreadStart(FinalizingChecker.Run), "FinalizingChecker.Run", false);
                    }
                }
            }

            public static void Check(int maxTimeMs)
            {
                WriteTraceMsg(TraceMsgType.Verbose, typeof(FinalizingChecker), "Check finalizing");
                while (true)
                {
                    // Waits outside the lock and then claims the gate under it. Another caller may
                    // win in between, which is why the wait repeats.
                    ready.WaitOne();

                    lock (ready)
                    {
                        if (ready.WaitOne(0, false))
                        {
                            ready.Reset();
                            maxWaitTimeMs = maxTimeMs;
                            Check();
                            return;
                        }
                    }
                }
            }

            /// <summary>
            /// Runs on a registered unimportant thread. An exception enters the error path, and the
            /// thread removes itself in finally.
            /// </summary>
            private static void Run()
            {
                try
                {
                    Check();
                }
                catch (Exception e)
                {
                    HandleException(typeof(FinalizingChecker), e);
                }
                finally
                {
                    RemoveCurrentThread();
                }
            }

            /// <summary>
            /// Runs two rounds, and a success does not end the loop early. When the second round
            /// times out and recovery is tried, i-- adds one more round. For example, round 0 times
            /// out and recovery runs, then round 1 succeeds and reports "Finalizing recovered". The
            /// gate is released in finally even when the check throws.
            /// </summary>
            private static void Check()
            {
                try
                {
                    bool recoveryTried = false;
                    for (int i = 0; i < 2; i++)
                    {
                        // The object is not referenced afterwards, and its constructor resets
                        // finalized before the collection.
                        new FinalizingChecker();
                        GC.Collect();
                        if (!finalized.WaitOne(maxWaitTimeMs, false))
                        {
                            if (ContinueOnFinalizingFailed)
                            {
                                // Recovery needs a known finalizer thread, so a failure before any
                                // finalizer has ever run goes straight to the failure branch.
                                if (RecoverFinalizing && !recoveryTried && finalizerThread != null)
                                {
                                    WriteTraceMsg(TraceMsgType.Warning, typeof(FinalizingChecker), "Finalizing does not work but try to recover");
                                    finalizerThread.Interrupt();
                                    finalizerThread.Abort();
                                    recoveryTried = true;
                                    if (i == 1) { i--; }
                                }
                                else
                                {
                                    if (finalizingOk)
                                    {
                                        finalizingOk = false;
                                        WriteFinalizerThreadInfo();
                                        NotifyWarning(NotifyType.SendNowWithLog, typeof(FinalizingChecker), "Finalizing does not work");
                                        // The first failure is notified with the buffered log, and
                                        // the remaining rounds are skipped.
                                        break;
                                    }
                                    else
                                    {
                                        WriteTraceMsg(TraceMsgType.Warning, typeof(FinalizingChecker), "Finalizing does not work");
                                    }
                                }
                            }
                            else
                            {
                                throw new ApplicationException("Finalizing does not work");
                            }
                        }
                        else
                        {
                            if (finalizerThreadChanged)
                            {
                                finalizerThreadChanged = false;
                                WriteTraceMsg(TraceMsgType.Warning, typeof(FinalizingChecker), "Finalizer thread changed");
                            }
                            if (forceWriteFinalizerThreadInfo)
                            {
                                forceWriteFinalizerThreadInfo = false;
                                WriteFinalizerThreadInfo();
                            }
                            // finalizerThread is non-null here because the finalizer that
                            // signalled finalized set it.
                            if (lastFinalizerThreadApartmentState != finalizerThread.GetApartmentState())
                            {
                                // Only a change of apartment state is traced, so a steady state
                                // adds no lines on each check.
                                lastFinalizerThreadApartmentState = finalizerThread.GetApartmentState();
                                WriteTraceMsg(TraceMsgType.Verbose, typeof(FinalizingChecker), "Finalizer thread ApartmentState changed to " + finalizerThread.GetApartmentState());
                            }
                            if (recoveryTried)
                            {
                                NotifyWarning(NotifyType.SendLaterWithLog, typeof(FinalizingChecker), "Finalizing recovered");
                            }
                            else
                            {
                                WriteTraceMsg(TraceMsgType.Verbose, typeof(FinalizingChecker), "Finalizing is OK");
                            }
                        }
                    }
                }
                finally
                {
                    ready.Set();
                }
            }

            private static void WriteFinalizerThreadInfo()
            {
                // Unknown until a finalizer has run, which may not have happened when the first
                // check times out.
                if (finalizerThread == null) return;
                WriteTraceMsg(TraceMsgType.Verbose, typeof(FinalizingChecker), "Finalizer thread: Priority={0}, IsBackground={1}, ThreadState={2}, IsAlive={3}, ApartmentState={4}", finalizerThread.Priority, finalizerThread.IsBackground, finalizerThread.ThreadState, finalizerThread.IsAlive, finalizerThread.GetApartmentState()); 
            }

            /// <summary>
            /// Resets the event so a signal left by an earlier instance is not mistaken for this
            /// one.
            /// </summary>
            private FinalizingChecker()
            {
                finalized.Reset();
            }

            /// <summary>
            /// Runs on the finalizer thread. It records that thread on the first run or after a
            /// change, marks its details for logging by the checker, and then signals finalized.
            /// </summary>
            ~FinalizingChecker()
            {
                if (finalizerThread != null && finalizerThread != Thread.CurrentThread)
                {
                    finalizerThreadChanged = true;
                }
                if (finalizerThread == null || finalizerThreadChanged)
                {
                    finalizerThread = Thread.CurrentThread; 
                    lastFinalizerThreadApartmentState = finalizerThread.GetApartmentState();
                    forceWriteFinalizerThreadInfo = true;
                }
                finalized.Set();
            }
        }
    }
}
