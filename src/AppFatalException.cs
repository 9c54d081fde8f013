/*
 * Counts fatal exceptions across all threads that have not yet been marked as handled, and logs
 * each one as a warning when it is created. Each constructor increments a shared static counter,
 * and setting Processed to true decrements it once, so TotalUnprocessed tells how many created
 * instances are still unhandled.
 */
using System;
using System.Threading;
using System.Security;
using System.Security.Cryptography;

namespace GARDAREN
{
	/// <summary>
	/// Class to report a serious problem in the system. Thrown as an exception to the
	/// thread that caused it.
	/// </summary>

	public class AppFatalException : ApplicationException
	{
		/// <summary>
		/// Shared by all instances and changed only through Interlocked, so increments and
		/// decrements from concurrent threads are not lost.
		/// </summary>
		private static int totalUnprocessed = 0;

		public AppExitType AppExitType;
		public AppRecoveryAction AppRecoveryAction;
		public int ExitCode = 1;
		private bool processed = false;

		public AppFatalException(object callerObject, string msg) : base(msg)
		{
			Interlocked.Increment(ref totalUnprocessed);
			AppController.WriteTraceMsg(TraceMsgType.Warning,callerObject,"AppFatalException created: " + msg);
		}

		public AppFatalException(Type callerClass, string msg) : base(msg)
		{
			Interlocked.Increment(ref totalUnprocessed);
			AppController.WriteTraceMsg(TraceMsgType.Warning,callerClass,"AppFatalException created: " + msg);
		}

		public AppFatalException(object callerObject,string msg, System.Exception inner) : base(msg,inner)
		{
			Interlocked.Increment(ref totalUnprocessed);
			AppController.WriteTraceMsg(TraceMsgType.Warning,callerObject,"AppFatalException created: " + msg);
		}

		public AppFatalException(Type callerClass, string msg, System.Exception inner) : base(msg,inner)
		{
			Interlocked.Increment(ref totalUnprocessed);
			AppController.WriteTraceMsg(TraceMsgType.Warning,callerClass,"AppFatalException created: " + msg);
		}

		public bool Processed
		{
			get {return processed;}
			// Processed can only go from false to true; assigning false throws.
			set {if (!value)
				 {
					 throw new ApplicationException();
				 }
				 // Guards the decrement so that setting true a second time leaves the count
				 // unchanged.
				 if (!processed)
				 {
					 processed = true;
					 Interlocked.Decrement(ref totalUnprocessed);
				 }
			}
		}

		public static int TotalUnprocessed
		{get {return totalUnprocessed;}}

	}

}
