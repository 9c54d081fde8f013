/*
 * Hosts the process-wide runtime for an application: it picks a working directory from an ini
 * config, holds a lock file so only one instance runs there, writes formatted trace lines to a log
 * file, an event log and screen subscribers, and keeps a rolling buffer of recent lines for
 * notification files. Initialize runs InitStage1 (directories) and then InitStage2 (lock file,
 * logs, exception hooks, trace settings), and callers must let it finish before relying on the
 * logs. WriteTraceMsg, NotifyWarning and HandleException all end in _WriteTraceMsg, while
 * exceptions go through BeginErrorExit, which chooses a recovery and then calls BeginExit.
 * BeginExit starts the RunStopApplication shutdown thread and a RunAbortApplication watchdog, and
 * ExitMain waits for both and ends the process. All state is static and is shared across threads
 * under several separate locks.
 */
using System;
using System.Windows.Forms;
using System.Reflection;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Collections;
using System.Globalization;
using System.Text;
using System.IO;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using Microsoft.Win32.SafeHandles;

namespace GARDAREN
{
	public partial class AppController
	{
		/// <summary>
		/// Internal message levels. Verbose, Info and Warning are converted from the public
		/// TraceMsgType, while NotifyWarning and Error are produced only within this class, by
		/// _NotifyWarning and the error path.
		/// </summary>
		private enum _TraceMsgType { Verbose, Info, Warning, NotifyWarning, Error };

		/// <summary>
		/// When true, the stop sequence runs RunExitApplication, which calls Application.Exit so
		/// the message loop returns. When false, RunExitApplication is started only for a service
		/// that is being stopped without ExitMain.
		/// </summary>
		public static bool MessageLoopUsed = true;
		/// <summary>
		/// Read in InitStage2. WinForms UI-thread exceptions are sent to OnThreadException only for
		/// Windows-type apps.
		/// </summary>
		public static bool CatchAppFormThreadException = true;
        /// <summary>
        /// Limit in bytes. It is checked against the trace log after each write and against the
        /// notify files after each Notify call, and going past it starts a log rotation through
        /// BeginArchiveLogs.
        /// </summary>
        public static long MaxLogSize = 10 * 1024 * 1024;
		/// <summary>
		/// Capacity of the rolling notify buffer. When it is full the oldest line is dropped before
		/// a new one is added, and Notify treats a full buffer as a sign that earlier lines were
		/// lost.
		/// </summary>
		public static int MaxNotifyLogLineCount = 2000;
		/// <summary>
		/// Seconds. A gap longer than this between two consecutive buffered lines marks the place
		/// where Notify starts copying lines into the notify log.
		/// </summary>
		public static int MaxIdleFilterTime = 60;
		/// <summary>
		/// Number of lines from before that gap that are still copied, to give context from before
		/// the pause.
		/// </summary>
		public static int MaxLineCountBeforeIdleFilter = 20;
		/// <summary>
		/// Milliseconds for the whole graceful part of RunStopApplication, counted from one start
		/// time. Execute7za uses this value minus 2000 ms, counted from beginExitTime, as the
		/// deadline for an archive that is still running.
		/// </summary>
		public static int ImportandThreadsFinishedTimeout = 26000; // Service Control Manager must get message during 30 sec
		/// <summary>
		/// Milliseconds that aborted threads get to leave the registries. One budget is shared by
		/// the important set and the unimportant set.
		/// </summary>
		public static int ThreadAbortTimeout = 2000;
		/// <summary>
		/// Delay of the RunAbortApplication watchdog, which the first BeginExit starts. If ExitMain
		/// has not aborted the watchdog by the end of this delay, the process is killed.
		/// </summary>
		public static int TotalExitTimeout = 29000;
		/// <summary>
		/// Looked up in the install folder and read only when the custom file below is absent.
		/// </summary>
		public static string ConfigFileName = "Product.dat";
		/// <summary>
		/// Preferred over ConfigFileName when it exists in the install folder.
		/// </summary>
		public static string CustomConfigFileName = "Product_custom.dat";
		/// <summary>
		/// Milliseconds that each FinalizingChecker round waits for the test object's finalizer to
		/// run.
		/// </summary>
		public static int FinalizingTimeoutMs = 45000;
		/// <summary>
		/// Pad widths of the thread column and the caller column in trace lines. PadRight does not
		/// cut longer names, so long names shift the later columns.
		/// </summary>
		public static int MaxThreadNameLen = 25;
		public static int MaxClassOrObjectNameLen = 25;

		/// <summary>
		/// Process exit codes for failures in initialization, shutdown and error handling. They are
		/// passed to Environment.Exit or stored in Environment.ExitCode.
		/// </summary>
		public class ExitCode
		{
			public const int AnotherInstanceStarted = 5502;
			public const int CannotRunInWrkFolder = 5503;
			public const int InitializationFailed = 5504;
			public const int AppDisabled = 5505;
			public const int StopApplicationFailed = 5506;
			public const int BeginErrorExitFailed = 5507;
			public const int BadWrkDirPath = 5508;
		}

		/// <summary>
		/// Subfolders of the working directory. ToBeSend receives the queued notify files and the
		/// job file, and Archive holds logs waiting to be compressed together with the resulting
		/// archives.
		/// </summary>
		public class DirectoryName
		{
			public const string ToBeSend = "ToBeSend";
			public const string Archive = "Archive";
		}

		/// <summary>
		/// Suffixes appended to appName. The files are opened by relative name, so they live in the
		/// current directory, which InitStage1 sets to the working directory.
		/// </summary>
		public class FileExtension
		{
			public const string TraceLog = ".log";
			public const string NotifyLog = ".notify.log";
			public const string NotifyMsg = ".notify.msg.log";
			/// <summary>
			/// Job file. If it exists when InitStage2 runs, or when a SendNow notification happens,
			/// the notify files are queued into ToBeSend.
			/// </summary>
			public const string NotifyServerCommand = ".job";
			/// <summary>
			/// Marker file. While it exists, InitStage2 refuses to start, and BeginErrorExit
			/// creates it for the DisableStartApplication recovery.
			/// </summary>
			public const string AppDisabled = ".Disabled.tmp";
			/// <summary>
			/// Lock file. It is held open for the whole run and deleted by ExitMain, so a file left
			/// behind shows that the last run did not stop cleanly.
			/// </summary>
			public const string AppIsRunning = ".NotStopped.tmp";
			public const string Archive = ".7z";
			public const string TraceIni = ".trace.ini";
		}

		/// <summary>
		/// Opens the trace log in append mode, so each restart adds to the same file until a
		/// rotation moves it away.
		/// </summary>
		private class TraceLogWriter : StreamWriter
		{
			public TraceLogWriter(string filename) : base(filename, true) { }
		}

		/// <summary>
		/// Carries the exit code that HandleInitException passes to Environment.Exit. Any other
		/// exception during initialization exits with InitializationFailed.
		/// </summary>
		private class InitException : ApplicationException
		{
			public readonly int ExitCode;

			public InitException(string message, int exitCode) : base(message)
			{
				this.ExitCode = exitCode;
			}
		}

		/// <summary>
		/// Wraps the AppDomain unhandled-exception arguments so they can travel through
		/// HandleException. The wrapped object does not have to be an Exception.
		/// </summary>
		public class UnhandledException : Exception
		{
			private object exceptionObject;
			private bool clrIsTerminating;

			public UnhandledException(UnhandledExceptionEventArgs e)
			{
				exceptionObject = e.ExceptionObject;
				clrIsTerminating = e.IsTerminating;
			}

			private string GetMsg()
			{
				return "UnhandledException" + (clrIsTerminating ? " (CLR is terminating!)" : "") + ": ";
			}

			public override string ToString()
			{
				return GetMsg() + exceptionObject;
			}

			public override string Message
			{
				get
				{
					// An object that is not an Exception has no Message, so the full ToString text
					// is used instead.
					if (!(exceptionObject is Exception)) { return ToString(); }
					return GetMsg() + ((Exception)exceptionObject).Message;
				}
			}
		}
		
		/// <summary>
		/// Set by the host before Initialize. When true, errors are shown in a message box for
		/// Windows apps or on stderr for console apps. When false, initialization errors go to a
		/// file and later errors are shown nowhere.
		/// </summary>
		public static bool Interactive;

		/// <summary>
		/// When true, InitStage2 opens the trace log. When it stays false, traceLog stays null and
		/// _WriteTraceMsg skips the file step.
		/// </summary>
		public static bool WriteTraceLog;
		/// <summary>
		/// The rolling buffer is created in InitStage2 only if this flag is already true at that
		/// point. _WriteTraceMsg uses the buffer whenever the flag is true, and Notify returns at
		/// once when it is false.
		/// </summary>
		public static bool WriteNotifyLog;
		/// <summary>
		/// This flag and the next one switch logging on in InitStage2 when appName.trace.ini exists
		/// in the working directory. IgnoreTraceIniMissing suppresses the warning issued when trace
		/// logging is on but that file is absent.
		/// </summary>
		public static bool WriteTraceLogIfTraceIniExists;
		public static bool WriteNotifyLogIfTraceIniExists;
		public static bool IgnoreTraceIniMissing;
		/// <summary>
		/// Gates ForceSendNow. When true, the notify files are also left out of archiving and
		/// size-based rotation, so that they stay for the send path.
		/// </summary>
		public static bool SendNotifyLog;
		/// <summary>
		/// Recovery permissions, checked in BeginErrorExit. The flags that follow ensure that each
		/// recovery happens at most once per process.
		/// </summary>
		public static bool RestartApplicationAllowed;
		public static bool RestartComputerAllowed;
		public static bool DisableStartApplicationAllowed;
		/// <summary>
		/// When false, a failed finalizer check throws. RecoverFinalizing allows the checker to
		/// abort the finalizer thread once before it gives up.
		/// </summary>
		public static bool ContinueOnFinalizingFailed;
		public static bool RecoverFinalizing;

		/// <summary>
		/// When another instance holds the lock file with the same command line, the user is
		/// offered a switch to that instance's window and this process exits instead of failing.
		/// </summary>
		public static bool SwitchToRunningInstance;
		/// <summary>
		/// Checked in PlatformSpecificCheckings. Requiring counter access is valid only together
		/// with requiring the NT platform.
		/// </summary>
		public static bool MandatoryWin32NTPlatform;
		public static bool MandatoryPerformanceCounterAccess;
		/// <summary>
		/// Can be overridden from the [General] section of the trace ini file. While it is false,
		/// BeginArchiveLogs returns without doing anything.
		/// </summary>
		public static bool AutoArchiveLogs;
		/// <summary>
		/// Optional event log. It receives Error, Warning and NotifyWarning lines, and Verbose and
		/// Info lines are not written to it.
		/// </summary>
		public static EventLog TraceEventLog;
		/// <summary>
		/// Set after the trace log starts over during a rotation. This class only sets it, and it
		/// does not read or clear it.
		/// </summary>
		public static bool NeedToLogProgramInformation;

        // Trace messages
        public const string DateTimeFormat = "dd.MM.yyyy HH:mm:ss.fff";
		public const string DateTimeFormatShort = "dd.MM.yyyy HH:mm:ss";
		/// <summary>
		/// Width of the message type column. It equals the length of "NotifyWarning", the longest
		/// type name.
		/// </summary>
		private const int MaxMsgTypeLength = 13;
		/// <summary>
		/// Serializes notifications. Writing the triggering line, flushing, writing the notify
		/// files and moving the job file all happen under this lock.
		/// </summary>
		private static object notifyMethodLock = new object();
		/// <summary>
		/// Guards the building of a line and the buffer swap, so buffered lines keep their order
		/// and each buffer is handed out only once.
		/// </summary>
		private static object writeMsgMethodLock = new object();
		/// <summary>
		/// Guards traceLog, which BeginArchiveLogs closes and replaces during a rotation.
		/// </summary>
		private static object traceLogLock = new object();
		private static SortedList writeToFile = new SortedList();
		private static SortedList writeToScreen = new SortedList();
		private const string TimeFormat = "HH:mm:ss";
		/// <summary>
		/// exitHandlers runs on its own important thread at the start of shutdown.
		/// finalExitHandlers runs on the stop thread after all registered threads have been
		/// aborted.
		/// </summary>
		private static SimpleMethod exitHandlers;
		private static SimpleMethod finalExitHandlers;
		private static ProcessMessageMethod writeToScreenProcedure;
		/// <summary>
		/// The last formatted line. InitStage2 reads it right after each info line is written,
		/// keeping the formatted form so it can be repeated in new logs.
		/// </summary>
		private static string lastTraceMsg;
		private static ArrayList notifyLog;
		/// <summary>
		/// Separator between runs. It is written into an existing trace log at startup, and into
		/// the notify log once per process.
		/// </summary>
		private const string AppStartedMsg = "<Program started>";
		private static bool appStartedMsgWritten;

		// Threads handling
		private static Thread mainThread;
		/// <summary>
		/// Name and writer of the lock file. The file holds the command line on its first line and
		/// the process id on its second.
		/// </summary>
		private static string appIsRunningFileName;
		private static StreamWriter appIsRunning;

		// Exit handling
		private static bool exiting;
		/// <summary>
		/// Set by ExitMain. It stops the shutdown path from asking the service manager to stop a
		/// service whose main thread is already leaving.
		/// </summary>
		private static bool exitMain;
		/// <summary>
		/// Set by the first BeginErrorExit. The flags below it make each recovery happen at most
		/// once.
		/// </summary>
		private static bool errorExit;
		/// <summary>
		/// Set when the first error arrives after an exit has already begun. From then on, no
		/// restart of the computer or the application is chosen.
		/// </summary>
		private static bool userForcedExit;
		private static bool computerRestarted;
		private static bool appRestarted;
		private static bool appDisabled;

		// Thread waiting handles
		private static ManualResetEvent waitExiting = new ManualResetEvent(false);
		/// <summary>
		/// Set when RunStopApplication ends, whether it succeeded or not. ExitMain waits on it.
		/// </summary>
		private static ManualResetEvent waitAppStopped = new ManualResetEvent(false);
		/// <summary>
		/// Set by ExitMain, so that RunStopApplication can stop waiting for the main thread.
		/// </summary>
		private static ManualResetEvent waitExitMain = new ManualResetEvent(false);
		/// <summary>
		/// The empty events start signalled because no threads are registered yet. Each one is
		/// Reset whenever a thread is added and Set when a removal leaves its list empty.
		/// </summary>
		private static ManualResetEvent importantThreadsEmpty = new ManualResetEvent(true);
		private static ManualResetEvent unimportantThreadsEmpty = new ManualResetEvent(true);

		/// <summary>
		/// Registries of threads. Each list serves as its own lock. Important threads are waited
		/// for at shutdown, and both sets are aborted afterwards.
		/// </summary>
		private static ArrayList importantThreads = new ArrayList();
		private static ArrayList unimportantThreads = new ArrayList();

		// Other variables
		private static string userDirectory = Application.StartupPath;
		/// <summary>
		/// Both directories start as the install folder. InitStage1 changes them when a config file
		/// exists.
		/// </summary>
		private static string workingDirectory = Application.StartupPath;
		/// <summary>
		/// Set by ForceSendNow and cleared by PrepareForNotify once the files have moved, so an
		/// extra watcher event moves nothing.
		/// </summary>
		private static bool pendingNotify;
		/// <summary>
		/// True from the start of a rotation until RunArchiveLogs finishes. While it is true, a
		/// second rotation cannot begin.
		/// </summary>
		private static bool archiveLogsInProgress;
		/// <summary>
		/// Guards that make each initialization stage run only once. initialized decides whether an
		/// initialization error goes through HandleException or only through the basic report.
		/// </summary>
		private static bool initStage1 = false;
		private static bool initStage2 = false;
		private static bool initialized = false;
		private static string productName;
		private static string appName;
		private static string appVersion;
		private static AppType appType;
		private static string applicationInfo;
		private static string environmentInfo;
		private static string commandLine;
		
		private static TraceLogWriter traceLog;
		private static FileSystemWatcher fileWatcher;
		private static Thread abortThread;
		private static System.Diagnostics.Process currentProcess;

		/// <summary>
		/// Current directory from before InitStage1 changed it. ExitMain restores it.
		/// </summary>
		private static string savedDirectory;

		/// <summary>
		/// True when WorkingDir is "." or lies under %UserAppData%. In the other cases instances
		/// share one working folder, and the lock file lets only one of them run.
		/// </summary>
		private static bool multipleInstancesAllowed;
		/// <summary>
		/// Set when performance counters are unavailable. SystemUpTime then throws, and
		/// WriteSystemState skips the counters.
		/// </summary>
		private static bool perfomanceCountersDisabled;

		/// <summary>
		/// All members are static, and the private constructor prevents instances.
		/// </summary>
		private AppController() { }

		/// <summary>
		/// Subscribers receive the short screen form of every line that passes the [ToScreen]
		/// filter.
		/// </summary>
		public static event ProcessMessageMethod WriteToScreenProcedure { [MethodImpl(MethodImplOptions.Synchronized)] add { writeToScreenProcedure += value; } [MethodImpl(MethodImplOptions.Synchronized)] remove { writeToScreenProcedure -= value; } }

		public static string UserDirectory { get { return userDirectory; } }
		/// <summary>
		/// InstallDirectory is always the executable's folder. UserDirectory becomes the startup
		/// current directory once a config file is found.
		/// </summary>
		public static string InstallDirectory { get { return Application.StartupPath; } }
		public static string WorkingDirectory { get { return workingDirectory; } }
		public static bool MultipleInstancesAllowed { get { return multipleInstancesAllowed; } }

		public static string GetInstalledFilePath(string fileName)
		{
			return Path.Combine(Application.StartupPath, fileName);
		}

		public static string GetUserFilePath(string fileNameOrPath)
		{
			return Path.Combine(userDirectory, fileNameOrPath);
		}

		/// <summary>
		/// Created on first use and reused afterwards. Figures such as memory sizes are cached, so
		/// WriteSystemState calls Refresh before reading them.
		/// </summary>
		public static System.Diagnostics.Process CurrentProcess
		{ 
			get 
			{
				if (currentProcess == null)
				{
					currentProcess = System.Diagnostics.Process.GetCurrentProcess();
				}
				return currentProcess;
			}
		}

		public static string AppName { get { return appName; } }
		public static string AppVersion { get { return appVersion; } }
		public static AppType AppType { get { return appType; } }

		/// <summary>
		/// Initialize runs both stages. The other two pair up for hosts that need to work between
		/// stage 1 (directories) and stage 2, and both calls pass the same names.
		/// </summary>
		public static void Initialize(string appName, string appVersion, AppType appType) { Initialize(appName, appVersion, appType, true, true); }
		public static void InitializeDirectories(string appName, string appVersion, AppType appType) { Initialize(appName, appVersion, appType, true, false); }
		public static void InitializeRest(string appName, string appVersion, AppType appType) { Initialize(appName, appVersion, appType, false, true); }

		/// <summary>
		/// Every failure, including a null appName, is sent to HandleInitException, which ends the
		/// process with an exit code.
		/// </summary>
		private static void Initialize(string appName, string appVersion, AppType appType, bool stage1, bool stage2)
		{
			try
			{
				if (appName == null) { throw new ApplicationException("appName cannot be null"); }

				AppController.appName = appName;
				AppController.appType = appType;
				AppController.appVersion = appVersion;

				if (stage1) { InitStage1(); }
				if (stage2) { InitStage2(); }

				WriteTraceMsg(TraceMsgType.Verbose, typeof(AppController), "Initialize.end");
			}
			catch (Exception e) { HandleInitException(e); }
		}

		/// <summary>
		/// Looks for the custom config and then the default config in the install folder. With
		/// neither present, both directories stay at the install folder. Afterwards the working
		/// directory becomes the current directory, which every relative file name in this class
		/// depends on.
		/// </summary>
		private static void InitStage1()
		{
			if (initStage1) { throw new ApplicationException("AppController init stage1 already performed"); }
			
			string configFilePath = GetInstalledFilePath(CustomConfigFileName);
			if (!File.Exists(configFilePath)) configFilePath = GetInstalledFilePath(ConfigFileName);

			if (File.Exists(configFilePath))
			{
				// With a config present, user files resolve against the directory the process was
				// started from.
				userDirectory = System.Environment.CurrentDirectory;
				IniFile iniFile = new IniFile(configFilePath, true);
				iniFile.Section = "General";
				productName = iniFile.ReadString("ProductName");
				if (productName == "") productName = null;
				string workingDirValue = iniFile.ReadString("WorkingDir");
				if (workingDirValue == "") workingDirValue = null;

				// "." means the startup directory, which can be redirected by entries
				// WorkingDirRedirect1, 2 and so on, each written "from,to". The scan stops at the
				// first missing key or the first match. For example, with StartupPath C:\App and
				// the current directory C:\App\data, the entry "data,D:\work" makes D:\work the
				// working directory. Trailing backslashes are trimmed, and the comparison ignores
				// case.
				if (workingDirValue == ".")
				{
					workingDirectory = System.Environment.CurrentDirectory;
					multipleInstancesAllowed = true;
					int i = 1;
					while (true)
					{
						string entry_i = iniFile.ReadString("WorkingDirRedirect" + i);
						if (entry_i == "") break;
						// An entry without a comma has no parts[1], and the resulting exception
						// ends initialization through HandleInitException.
						string[] parts = entry_i.Split(',');
						string keyDir = parts[0].Trim().TrimEnd('\\');
						string val = parts[1].Trim().TrimEnd('\\');
						if (!Path.IsPathRooted(keyDir)) keyDir = Path.Combine(Application.StartupPath, keyDir);
						if (workingDirectory.ToLower() == keyDir.ToLower())
						{
							if (!Path.IsPathRooted(val)) val = Path.Combine(Application.StartupPath, val);
							workingDirectory = val;
							break;
						}
						i++;
					}
				}
				else if (workingDirValue != null)
				{
					if (workingDirValue.StartsWith("%CommonAppData%"))
					{
						string commonAppData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
						// The placeholder is replaced with a GARDAREN subfolder of the common
						// application data folder. Data there is shared by all users, so only one
						// instance is allowed.
						workingDirectory = workingDirValue.Replace("%CommonAppData%", Path.Combine(commonAppData, "GARDAREN"));
					}
					else if (workingDirValue.StartsWith("%UserAppData%"))
					{
						string userAppData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
						workingDirectory = workingDirValue.Replace("%UserAppData%", Path.Combine(userAppData, "GARDAREN"));
						// Each user has a separate folder, so instances for different users do not
						// share a lock file.
						multipleInstancesAllowed = true;
					}
					else if (Path.IsPathRooted(workingDirValue))
					{
						workingDirectory = workingDirValue;
					}
					else
					{
						workingDirectory = Path.Combine(Application.StartupPath, workingDirValue);
					}

					// Only paths taken from a WorkingDir value other than "." are checked for
					// existence here.
					if (!Directory.Exists(workingDirectory))
						throw new InitException("Working directory does not exist", ExitCode.BadWrkDirPath);
				}
			}

			// Saved for ExitMain. From this point on, names such as appName + ".log" refer to the
			// working directory.
			savedDirectory = System.Environment.CurrentDirectory;
			System.Environment.CurrentDirectory = workingDirectory;

			initStage1 = true;
		}

		/// <summary>
		/// Refuses to run when the app is disabled, takes the instance lock, builds the info
		/// strings, enables logs and exception hooks, reads the trace ini file, checks the
		/// platform, and finally runs a blocking finalizer check.
		/// </summary>
		private static void InitStage2()
		{
			if (initStage2) { throw new ApplicationException("AppController init stage2 already performed"); }

			if (File.Exists(appName + FileExtension.AppDisabled))
				throw new InitException("Application is disabled", ExitCode.AppDisabled);

			// Whether a lock file is left from a run that never reached ExitMain's delete. A
			// warning is written once logging is up.
			appIsRunningFileName = appName + FileExtension.AppIsRunning;
			bool wasRunning = File.Exists(appIsRunningFileName);
			try
			{
				// FileMode.Create truncates the file, and FileShare.Read lets other processes read
				// it while blocking a second writer, so a second instance fails here.
				appIsRunning = new StreamWriter(new FileStream(appIsRunningFileName, FileMode.Create, FileAccess.ReadWrite, FileShare.Read));
			}
			catch (Exception e)
			{
				// The sharing violation is recognised by its Win32 error code, 32
				// (ERROR_SHARING_VIOLATION), which does not depend on the system's language.
				if (e is IOException && (e.HResult & 0xFFFF) == 32)
				{
					string errMsg = "Another instance of " + appName + " is already running in working folder.";
					// The running instance's lock file is opened with FileShare.ReadWrite so it
					// can be read while that instance keeps it open.
					if (SwitchToRunningInstance)
					{
						System.Diagnostics.Process prevInstance;
						try
						{
							// Reads the running instance's command line and then its process id,
							// in the order they are written below.
							using (StreamReader reader = new StreamReader(new FileStream(appIsRunningFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
							{
								// Only an identical command line counts as the same instance. A
								// different one exits with its own message.
								if (reader.ReadLine() != Environment.CommandLine) { throw new InitException("Another instance of " + appName + " but with different command line is already running in working folder.", ExitCode.CannotRunInWrkFolder); }
								prevInstance = System.Diagnostics.Process.GetProcessById(Convert.ToInt32(reader.ReadLine()));
							}
						}
						catch (InitException) { throw; }
						catch { throw new InitException(errMsg, ExitCode.CannotRunInWrkFolder); }
						if (MessageBox.Show("Another instance of " + appName + " is already running in working folder.\nPress " + "OK to switch to this instance or Cancel to exit.", appName, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK)
						{
							SetForegroundWindow(prevInstance.MainWindowHandle);
						}
						// This process exits here, without HandleInitException, whether or not the
						// user chose to switch.
						Environment.Exit(ExitCode.CannotRunInWrkFolder);
					}
					else { throw new InitException(errMsg, ExitCode.CannotRunInWrkFolder); }
				}
				else { throw new InitException(e.Message, ExitCode.CannotRunInWrkFolder); }
			}
			// Written in the order the reader above expects, and flushed so another instance can
			// read the file while this one still holds it.
			appIsRunning.WriteLine(Environment.CommandLine);
			appIsRunning.WriteLine(CurrentProcess.Id);
			appIsRunning.Flush();

			// AppInfo
			applicationInfo = string.Format("Application: Name={0}, Version={1}", appName, appVersion);
			if (productName != null) applicationInfo += ", Product=" + productName;
			{
				// The calling assembly is searched for a type named SvnRevision with a static
				// Value field. When that type is found and its value is not null, the value is
				// appended.
				Type svnRevType = Assembly.GetCallingAssembly().GetType("SvnRevision");
				if (svnRevType != null)
				{
					string svnRevValue = (string)svnRevType.GetField("Value").GetValue(null);
					if (svnRevValue != null)
					{
						applicationInfo += ", SvnRev=" + svnRevValue;
					}
				}
			}

			// RAM comes from TotalPhysicalMemory, in MB.
			environmentInfo = string.Format("Environment: Computer={0}, OS={1}, CLR={2}, RAM={3} MB", SystemInformation.ComputerName, Environment.OSVersion, Environment.Version, TotalPhysicalMemory);

			// With these flags set, the presence of the trace ini file alone switches logging on.
			if (WriteTraceLogIfTraceIniExists && File.Exists(appName + FileExtension.TraceIni))
			{
				WriteTraceLog = true;
			}
			if (WriteNotifyLogIfTraceIniExists && File.Exists(appName + FileExtension.TraceIni))
			{
				WriteNotifyLog = true;
			}

			// The thread that runs initialization becomes the main thread. ExitMain warns when it
			// is called from another thread, and this thread must be STA, which is checked below.
			Thread.CurrentThread.Name = "Main";
			mainThread = Thread.CurrentThread;

			// Unhandled exceptions on any thread enter the error path and can lead to a restart
			// and an exit.
			AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(OnUnhandledException);
			// Not registered for Console or Service apps, which have no WinForms message loop.
			if (appType == AppType.Windows && CatchAppFormThreadException) { Application.ThreadException += new ThreadExceptionEventHandler(OnThreadException); }

			// Capacity is preallocated at the maximum line count.
			if (WriteNotifyLog) { notifyLog = new ArrayList(MaxNotifyLogLineCount); }
			if (WriteTraceLog)
			{
				// The started marker separates runs only when appending to an earlier log.
				bool logFileExists = File.Exists(appName + FileExtension.TraceLog);
				traceLog = new TraceLogWriter(appName + FileExtension.TraceLog);
				traceLog.AutoFlush = true;
				// With finalization suppressed, no finalizer closes the log file handle, including
				// during the GC.Collect and WaitForPendingFinalizers at shutdown, after which
				// trace lines are still written.
				GC.SuppressFinalize(traceLog);
				GC.SuppressFinalize(traceLog.BaseStream);
				if (logFileExists) traceLog.WriteLine(AppStartedMsg);

				string filePath = AppName + FileExtension.TraceIni;
				if (File.Exists(filePath))
				{
					IniFile iniFile = new IniFile(filePath, true);
					// [General] may set AutoArchiveLogs. The other sections hold per-class lines
					// of the form key=OFF, INFO or VERBOSE, and the value is compared in upper
					// case. Duplicate keys keep the first value, and unknown sections or modes
					// only produce SendLater warnings.
					foreach (string section in iniFile.GetSectionNames())
					{
						if (section == "General")
						{
							if (iniFile.ReadString(section, "AutoArchiveLogs").Length > 0) AutoArchiveLogs = iniFile.ReadBoolean(section, "AutoArchiveLogs");
						}
						else
						{
							foreach (string traceIniString in iniFile.GetKeysAndValues(section))
							{
								// Lines starting with # are comments and are skipped.
								if (traceIniString.TrimStart().StartsWith("#")) continue; // Comment
								// A line without '=' makes IndexOf return -1, so Substring throws
								// and initialization ends.
								string key = traceIniString.Substring(0, traceIniString.IndexOf("="));
								string value = traceIniString.Remove(0, traceIniString.IndexOf("=") + 1).ToUpper();
								if (value == "OFF" || value == "INFO" || value == "VERBOSE")
								{
									switch (section)
									{
										case "ToFile":
											if (writeToFile.ContainsKey(key)) NotifyWarning(NotifyType.SendLater, typeof(AppController), "Parameter already exist in trace ini-file: " + key);
											else writeToFile.Add(key, value);
											break;
										case "ToScreen":
											if (writeToScreen.ContainsKey(key)) NotifyWarning(NotifyType.SendLater, typeof(AppController), "Parameter already exist in trace ini-file: " + key);
											else writeToScreen.Add(key, value);
											break;
										default:
											NotifyWarning(NotifyType.SendLater, typeof(AppController), "Unknown trace ini-file section: " + section);
											break;
									}
								}
								else
								{
									NotifyWarning(NotifyType.SendLater, typeof(AppController), "Unknown trace mode for sectionName=" + section + " " + traceIniString);
								}
							}
						}
					}
				}
				else if (!IgnoreTraceIniMissing)
				{
					NotifyWarning(NotifyType.SendLater, typeof(AppController), filePath + " not found");
				}
			}

			// Set before the info lines are written, so any error from here on also goes through
			// HandleException.
			initialized = true;
			// Each info string is replaced by its formatted trace line. Notify and log rotation
			// later write these lines at the top of new files.
			WriteTraceMsg(TraceMsgType.Verbose, typeof(AppController), applicationInfo);
			applicationInfo = lastTraceMsg;
			WriteTraceMsg(TraceMsgType.Verbose, typeof(AppController), environmentInfo);
			environmentInfo = lastTraceMsg;
			WriteTraceMsg(TraceMsgType.Verbose, typeof(AppController), "Command line: " + Environment.CommandLine);
			commandLine = lastTraceMsg;

			PlatformSpecificCheckings();
			if (wasRunning) { WriteTraceMsg(TraceMsgType.Warning, typeof(AppController), "Program was not stopped correctly last time"); }
            // Checked after logging is active. A failure here is therefore also logged through
            // HandleException before the process exits.
            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA) { throw new ApplicationException("Main thread apartment state must be STA"); }
			// A job file left over from an earlier run is pushed again now, under the notify lock.
			lock (notifyMethodLock) { if (File.Exists(appName + FileExtension.NotifyServerCommand)) ForceSendNow(); }

			// Blocks until a finalizer check completes on this thread. With
			// ContinueOnFinalizingFailed false, a failure throws and ends initialization.
			CheckFinalizing();

			initStage2 = true;
		}

		/// <summary>
		/// Also called after each log rotation, so the new log records the available RAM again. On
		/// a non-NT platform the counters are disabled without being tested.
		/// </summary>
		private static void PlatformSpecificCheckings()
		{
			// A configuration that demands counters but not NT is rejected before the platform is
			// checked.
			if (!MandatoryWin32NTPlatform && MandatoryPerformanceCounterAccess) { throw new ApplicationException("MandatoryPerformanceCounterAccess requires MandatoryWin32NTPlatform"); }
			if (MandatoryWin32NTPlatform && Environment.OSVersion.Platform != PlatformID.Win32NT)
			{
				throw new InitException("Windows NT or higher is required", ExitCode.InitializationFailed);
			}
			if (Environment.OSVersion.Platform != PlatformID.Win32NT)
			{
				perfomanceCountersDisabled = true;
				return;
			}

			// Counters are probed only on major version 6 or later. Earlier NT versions keep them
			// enabled without a test.
			if (Environment.OSVersion.Version.Major >= 6)
			{
				try
				{
					using (PerformanceCounter pc = new PerformanceCounter("Memory", "Available KBytes"))
					{
						WriteTraceMsg(TraceMsgType.Verbose, typeof(AppController), string.Format("RAM available={0} KB", pc.NextValue()));
					}
				}
				catch (Win32Exception e)
				{
					// Only access denied (native error 5) is handled. Any other Win32 error
					// propagates and ends initialization.
					if (e.NativeErrorCode != 5) { throw; }
					perfomanceCountersDisabled = true;
					if (MandatoryPerformanceCounterAccess)
					{
						throw new InitException("Access to perfomance counters is denied. You must add current user to \"Perfomance Monitor Users\" group", ExitCode.InitializationFailed);
					}
					else { WriteTraceMsg(TraceMsgType.Verbose, typeof(AppController), "Access to perfomance counters is denied (because current user is not in \"Perfomance Monitor Users\" group)"); }
				}
				catch (FormatException e)
				{
					// A FormatException from the counter also disables counters, but it is not
					// fatal.
					perfomanceCountersDisabled = true;
					WriteTraceMsg(TraceMsgType.Verbose, typeof(AppController), e.ToString());
				}
			}
		}

		/// <summary>
		/// Before initialized is set there is no log, so the error is shown to the user or written
		/// to appName.error.log in the roaming application data folder, and write errors are
		/// ignored. In every case the process then exits.
		/// </summary>
		private static void HandleInitException(Exception e)
		{
			if (initialized) { HandleException(typeof(AppController), e); }
			else
			{
				if (Interactive)
				{
					switch (appType)
					{
						case AppType.Windows: MessageBox.Show(e.Message, appName, MessageBoxButtons.OK, MessageBoxIcon.Error); break;
						case AppType.Console: Console.Error.WriteLine("\nERROR: " + e.Message); break;
					}
				}
				else
				{
					try
					{
						using (StreamWriter w = new StreamWriter(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), appName + ".error.log")))
						{
							w.WriteLine(e.ToString());
						}
					}
					catch { }
				}
			}

			// Also reached after HandleException has begun an error exit, so that Environment.Exit
			// ends the process at once.
			if (e is InitException) { Environment.Exit(((InitException)e).ExitCode); }
			else { Environment.Exit(ExitCode.InitializationFailed); }
		}

		// RAM
		[StructLayout(LayoutKind.Sequential)]
		struct MEMORYSTATUS
		{
			public UInt32 dwLength;
			public UInt32 dwMemoryLoad;
			// SIZE_T fields: pointer-sized, so 64 bits wide in a 64-bit process.
			public UIntPtr dwTotalPhys;
			public UIntPtr dwAvailPhys;
			public UIntPtr dwTotalPageFile;
			public UIntPtr dwAvailPageFile;
			public UIntPtr dwTotalVirtual;
			public UIntPtr dwAvailVirtual;
		}

		[DllImport("KERNEL32.DLL", SetLastError = true)]
		static extern void GlobalMemoryStatus(ref MEMORYSTATUS lpBuffer);

		/// <summary>
		/// Fills the struct through GlobalMemoryStatus and converts the physical total from bytes
		/// to MB.
		/// </summary>
		public static int TotalPhysicalMemory
		{
			get
			{
				MEMORYSTATUS ms = new MEMORYSTATUS();
				GlobalMemoryStatus(ref ms);
				// The value is converted to MB. A 32-bit process is told at most 4 GB, so there
				// larger machines show a capped value.
				return (int)(ms.dwTotalPhys.ToUInt64() / 1024U / 1024U);
			}
		}

		// Threads
		public static int ThreadCount { get { return importantThreads.Count + unimportantThreads.Count; } }

		/// <summary>
		/// The text is written to the log now, and it is also appended to the info string that gets
		/// repeated into rotated logs and notify excerpts.
		/// </summary>
		public static void AddToEnvironmentInfo(string text)
		{
			WriteTraceMsg(TraceMsgType.Verbose, typeof(AppController), "Environment: " + text);
			environmentInfo += ", " + text;
		}

		public static void AddToApplicationInfo(string text)
		{
			WriteTraceMsg(TraceMsgType.Verbose, typeof(AppController), "Application: " + text);
			applicationInfo += ", " + text;
		}

		// Catchers
		private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			// Thread aborts from shutdown are not treated as errors.
			if (e.ExceptionObject is ThreadAbortException) { return; }
			HandleException(typeof(AppController), new UnhandledException(e));
		}

		/// <summary>
		/// The class name comes from the method that threw, with "Unknown" as the fallback.
		/// </summary>
		public static void OnThreadException(object sender, ThreadExceptionEventArgs t)
		{
			string className = "Unknown";
			Exception e = t.Exception;
			if (e.TargetSite != null && e.TargetSite.DeclaringType != null) { className = e.TargetSite.DeclaringType.Name; }
			_HandleException(null, className, e);
		}

		/// <summary>
		/// Tests another process's lock by trying to open its lock file exclusively, relative to
		/// the current directory. An IOException means the file is held, and a missing file means
		/// the app is not running.
		/// </summary>
		public static bool AppIsRunningInWorkingDirectory(string appName)
		{
			string filePath = appName + FileExtension.AppIsRunning;
			if (!File.Exists(filePath)) return false;
			FileStream stream;
			try
			{
				stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.None);
			}
			catch (IOException) { return true; }
			stream.Close();
			return false;
		}

		/// <summary>
		/// Matches case-insensitively on a process-name prefix and a module path ending in
		/// \appName.exe, so appName "Tool" matches a "tool" process running C:\x\tool.exe.
		/// Processes that throw on access are skipped.
		/// </summary>
		public static bool AppIsRunning(string appName)
		{
			if (appType == AppType.Service) { throw new ApplicationException("Process class functions does not work in Service"); }
			appName = appName.ToLower();
			string exeName = appName + ".exe";
			foreach (System.Diagnostics.Process process in System.Diagnostics.Process.GetProcesses())
			{
				try
				{
					// The prefix test alone could match other names, and the module path check
					// narrows the match to the exact executable name.
					if (appName.StartsWith(process.ProcessName.ToLower()) && process.MainModule.FileName.ToLower().EndsWith("\\" + exeName)) { return true; }
				}
				catch { }
			}
			return false;
		}

		/// <summary>
		/// Sends one SendNowWithLog warning listing every thread still registered in the given set.
		/// </summary>
		private static void NotifyThreadStatus(string msg, ArrayList threadCollection)
		{
			string threadInfo = "";
			// Under the list's lock, as a thread that finishes now removes itself from the list.
			lock (threadCollection)
			{
				msg += " Count=" + threadCollection.Count + ": ";
				foreach (Thread thread in threadCollection)
				{
					threadInfo += " " + GetThreadInfo(thread);
				}
			}
			NotifyWarning(NotifyType.SendNowWithLog, typeof(AppController), msg + threadInfo);
		}

		/// <summary>
		/// The hash code identifies a thread when it has no name.
		/// </summary>
		private static string GetThreadInfo(Thread thread)
		{
			string name = thread.Name;
			if (name == null) name = "Unknown";
			return string.Format("Name={0} HashCode={1} State={2}", name, thread.GetHashCode(), thread.ThreadState);
		}

		/// <summary>
		/// For threads started by the thread pool elsewhere. Such threads must call
		/// RemoveCurrentThread themselves, or shutdown waits for them until the timeout.
		/// </summary>
		public static void AddThreadPoolStartedThread(Thread thread, bool isImportant)
		{
			if (isImportant) { AddThreadPoolStartedThread(thread, importantThreads, importantThreadsEmpty); }
			else { AddThreadPoolStartedThread(thread, unimportantThreads, unimportantThreadsEmpty); }
		}

		private static void AddThreadPoolStartedThread(Thread thread, ArrayList threadCollection, ManualResetEvent threadCollectionEmpty)
		{
			// A thread that is not a pool thread, or not a background thread, only gets a warning
			// and is still added.
			if (!thread.IsThreadPoolThread) { NotifyWarning(NotifyType.SendNowWithLog, typeof(AppController), "AddThreadPoolStartedThread: Thread is not ThreadPool thread: " + GetThreadInfo(thread)); }
			if ((thread.ThreadState & System.Threading.ThreadState.Background) == 0) { NotifyWarning(NotifyType.SendNowWithLog, typeof(AppController), "AddThreadPoolStartedThread: Thread is not Background: " + GetThreadInfo(thread)); }
			WriteTraceMsg(TraceMsgType.Verbose, typeof(AppController), "ThreadPool thread added: Name={0} HashCode={1}", thread.Name, thread.GetHashCode());
			lock (threadCollection)
			{
				// Reset before the add, inside the lock, so a waiter cannot see the set as empty
				// once the thread counts as registered.
				threadCollectionEmpty.Reset();
				threadCollection.Add(thread);
			}
		}

		/// <summary>
		/// The thread is registered before Start, so it can remove itself even if it finishes at
		/// once. Only RemoveCurrentThread removes it, and the thread body has to call it.
		/// </summary>
		public static Thread CreateAndStartThread(ThreadStart threadStart, string name, bool isImportant)
		{
			Thread thread = new Thread(threadStart);
			thread.Name = name;
			if (isImportant) { AddThread(thread, importantThreads, importantThreadsEmpty); }
			else { AddThread(thread, unimportantThreads, unimportantThreadsEmpty); }
			thread.Start();
			return thread;
		}

		public static Thread CreateAndStartThread(ParameterizedThreadStart threadStart, object threadParameter, string name, bool isImportant)
		{
			Thread thread = new Thread(threadStart);
			thread.Name = name;
			if (isImportant) { AddThread(thread, importantThreads, importantThreadsEmpty); }
			else { AddThread(thread, unimportantThreads, unimportantThreadsEmpty); }
			thread.Start(threadParameter);
			return thread;
		}

		/// <summary>
		/// Searches the important list first and then the unimportant one. A thread found in
		/// neither list gets a warning.
		/// </summary>
		public static void RemoveCurrentThread()
		{
			Thread thread = Thread.CurrentThread;
			bool found = RemoveThread(thread, importantThreads, importantThreadsEmpty);
			if (!found) { found = RemoveThread(thread, unimportantThreads, unimportantThreadsEmpty); }
			if (!found) { NotifyWarning(NotifyType.SendNowWithLog, typeof(AppController), "RemoveThread: thread not found: " + GetThreadInfo(thread)); }
		}

		private static void AddThread(Thread thread, ArrayList threadCollection, ManualResetEvent threadCollectionEmpty)
		{
			WriteTraceMsg(TraceMsgType.Verbose, typeof(AppController), "Thread added: Name={0} HashCode={1} ApartmentState={2}", thread.Name, thread.GetHashCode(), thread.GetApartmentState());
			lock (threadCollection)
			{
				threadCollectionEmpty.Reset();
				threadCollection.Add(thread);
			}
		}

		/// <summary>
		/// Returns whether the thread was registered in this list.
		/// </summary>
		private static bool RemoveThread(Thread thread, ArrayList threadCollection, ManualResetEvent threadCollectionEmpty)
		{
			bool found;
			lock (threadCollection)
			{
				int index = threadCollection.IndexOf(thread);
				found = index != -1;
				if (found)
				{
					threadCollection.RemoveAt(index);
					// Wakes the shutdown waits once the last thread of the set has left.
					if (threadCollection.Count == 0) threadCollectionEmpty.Set();
				}
			}

			if (found)
			{
				WriteTraceMsg(TraceMsgType.Verbose, typeof(AppController), "Thread removed: Name={0} HashCode={1} ApartmentState={2}", thread.Name, thread.GetHashCode(), thread.GetApartmentState());
			}
			return found;
		}

		/// <summary>
		/// Aborts every registered thread that has not stopped. The thread bodies in this class
		/// remove themselves in finally blocks, which sets the empty events.
		/// </summary>
		private static void AbortThreads(ArrayList threadCollection)
		{
			lock (threadCollection)
			{
				foreach (Thread thread in threadCollection)
				{
					if ((thread.ThreadState & System.Threading.ThreadState.Stopped) != 0) { NotifyWarning(NotifyType.SendNowWithLog, typeof(AppController), "AbortThreads: Thread already stopped: " + GetThreadInfo(thread)); }
					else { thread.Abort(); }
				}
			}
		}

		// Exiting
		public static bool Exiting { get { return exiting; } }
		/// <summary>
		/// Set at the start of shutdown. Worker threads can wait on it, or call Sleep, to notice
		/// the exit.
		/// </summary>
		public static WaitHandle WaitExiting { get { return waitExiting; } }
		public static event SimpleMethod ExitHandlers { [MethodImpl(MethodImplOptions.Synchronized)] add { exitHandlers += value; } [MethodImpl(MethodImplOptions.Synchronized)] remove { exitHandlers -= value; } }
		public static event SimpleMethod FinalExitHandlers { [MethodImpl(MethodImplOptions.Synchronized)] add { finalExitHandlers += value; } [MethodImpl(MethodImplOptions.Synchronized)] remove { finalExitHandlers -= value; } }

		/// <summary>
		/// The first call records the exit code and starts the watchdog and the stop thread. Later
		/// calls can only replace a zero exit code with a nonzero one. For example, BeginExit(0)
		/// followed by BeginExit(3) ends with 3, while BeginExit(3) followed by BeginExit(0) keeps
		/// 3.
		/// </summary>
		public static void BeginExit(int exitCode)
		{
			WriteTraceMsg(TraceMsgType.Verbose, typeof(AppController), "BeginExit: exitCode=" + exitCode);
			bool thisCallCausesExit = false;
			lock (typeof(AppController))
			{
				if (exiting)
				{
					if (Environment.ExitCode == 0 && exitCode != 0)
					{
						Environment.ExitCode = exitCode;
					}
				}
				else
				{
					exiting = true;
					thisCallCausesExit = true;
					Environment.ExitCode = exitCode;
				}
			}
			if (thisCallCausesExit)
			{
				WriteTraceMsg(TraceMsgType.Verbose, typeof(AppController), "Starting exiting");
				// Start time for the deadline in Execute7za.
				beginExitTime = System.DateTime.Now;
				// The watchdog starts before the stop thread. ExitMain and BeginErrorExit abort
				// it.
				abortThread = new Thread(new ThreadStart(RunAbortApplication));
				abortThread.Start();
				new Thread(new ThreadStart(RunStopApplication)).Start();
			}
		}

		/// <summary>
		/// Called by the main thread when its work is done. It waits for the stop sequence, removes
		/// the lock file, and ends the process with Environment.ExitCode, so it never returns.
		/// </summary>
		public static void ExitMain()
		{
			try
			{
				WriteTraceMsg(TraceMsgType.Verbose, typeof(AppController), "ExitMain.Begin");
				exitMain = true;
				// Lets RunStopApplication stop waiting for the main thread.
				waitExitMain.Set();
				if (mainThread != Thread.CurrentThread) { NotifyWarning(NotifyType.SendNowWithLog, typeof(AppController), "ExitMain is not invoked from main thread"); }
				// If nothing has started an exit, a normal one with code 0 begins here.
				if (!Exiting) { BeginExit(0); }

				waitAppStopped.WaitOne();
				// BeginExit sets exiting before it creates the watchdog, so when another thread
				// began the exit, abortThread may not be assigned yet.
				while (abortThread == null) { Thread.Sleep(10); }
				abortThread.Abort();
				abortThread.Join();

				// Deleting the lock file marks a clean stop. A run that skips this step leaves the
				// file behind, and the next InitStage2 reports it.
				if (appIsRunning != null)
				{
					appIsRunning.Close();
					appIsRunning = null;
					File.Delete(appIsRunningFileName);
					WriteTraceMsg(TraceMsgType.Verbose, typeof(AppController), "Temporary file deleted: " + appIsRunningFileName);
				}
			}
			finally
			{
				try { WriteTraceMsg(TraceMsgType.Verbose, typeof(AppController), "ExitMain.End"); }
				catch { }
				// The original current directory is restored even when an earlier step threw.
				Environment.CurrentDirectory = savedDirectory;
				Environment.Exit(Environment.ExitCode);
			}
		}

		/// <summary>
		/// Kills the process without any stop sequence. The watchdog and AppExitType.Abort use it.
		/// </summary>
		public static void Abort()
		{
			try { WriteTraceMsg(TraceMsgType.Verbose, typeof(AppController), "Aborting..."); }
			finally { CurrentProcess.Kill(); }
		}

		/// <summary>
		/// Replaces Thread.Sleep in worker threads. It returns after the delay, or throws
		/// AppExitException once shutdown has begun, and _HandleException logs that exception only
		/// as Verbose.
		/// </summary>
		public static void Sleep(int milliseconds)
		{
			if (waitExiting.WaitOne(milliseconds, false)) throw new AppExitException();
		}

		public static TimeSpan SystemUpTime
		{
			get
			{
				if (perfomanceCountersDisabled) { throw new ApplicationException("Perfomance counters are disabled"); }
				using (PerformanceCounter pc = new PerformanceCounter("System", "System Up Time"))
				{
					// A PerformanceCounter can return 0 on its first NextValue call, so only the
					// second value is used.
					pc.NextValue();
					return TimeSpan.FromSeconds(pc.NextValue());
				}
			}
		}

		/// <summary>
		/// Throws when counters are disabled, through SystemUpTime.
		/// </summary>
		public static bool ComputerRestartRecommended { get { return SystemUpTime > TimeSpan.FromDays(45); } }

		/// <summary>
		/// Does not block. The check runs on an unimportant thread unless a check is already
		/// running, in which case nothing new starts.
		/// </summary>
		public static void BeginCheckFinalizing()
		{
			FinalizingChecker.BeginCheck(FinalizingTimeoutMs);
		}

		/// <summary>
		/// Blocks. It waits for any running check to finish and then runs a check on the calling
		/// thread.
		/// </summary>
		public static void CheckFinalizing()
		{
			FinalizingChecker.Check(FinalizingTimeoutMs);
		}

		/// <summary>
		/// Runs on its own thread, started by RunStopApplication. It ends the message loop. For a
		/// service whose main thread is not leaving, it waits until the service is steadily Running
		/// or Paused and then asks the service manager to stop it.
		/// </summary>
		private static void RunExitApplication()
		{
			try
			{
				Thread.CurrentThread.Name = "RunExitApplication";
				WriteTraceMsg(TraceMsgType.Verbose, typeof(AppController), "RunExitApplication.Begin");
				// Guards against being started outside the two cases RunStopApplication uses.
				if (!MessageLoopUsed && (appType != AppType.Service || exitMain))
				{
					NotifyWarning(NotifyType.SendNowWithLog, typeof(AppController), "RunExitApplication does not used correctrly");
					return;
				}
				if (MessageLoopUsed) { System.Windows.Forms.Application.Exit(); }
				if (appType == AppType.Service && !exitMain)
				{
					ServiceController sc = new ServiceController(appName);
					ServiceControllerStatus status = sc.Status;
					WriteTraceMsg(TraceMsgType.Verbose, typeof(AppController), "ServiceStatus=" + status);

					ServiceControllerStatus desiredStatus;
					switch (status)
					{
						case ServiceControllerStatus.StartPending:
						case ServiceControllerStatus.Running:
						case ServiceControllerStatus.ContinuePending: desiredStatus = ServiceControllerStatus.Running; break;

						case ServiceControllerStatus.PausePending:
						case ServiceControllerStatus.Paused: desiredStatus = ServiceControllerStatus.Paused; break;

						// A service that is stopped or stopping is not asked to stop again.
						default: //ServiceControllerStatus.Stopped:
							NotifyWarning(NotifyType.SendLaterWithLog, typeof(AppController), "Strange ServiceController.Status=" + status);
							return;
					}

					WriteTraceMsg(TraceMsgType.Verbose, typeof(AppController), "WaitForStatus desiredStatus=" + desiredStatus);
					// Stopping from a pending state could fail, so the wait for a settled state
					// comes first.
					sc.WaitForStatus(desiredStatus);
					WriteTraceMsg(TraceMsgType.Verbose, typeof(AppController), "Stopping service");
					sc.Stop();
				}
			}
			catch (Exception e) { HandleException(typeof(AppController), e); }
			finally { WriteTraceMsg(TraceMsgType.Verbose, typeof(AppController), "RunExitApplication.End"); }
		}

		/// <summary>
		/// Milliseconds left in a shared budget, never below 0. With a timeout of 26000 and 10500
		/// ms elapsed it returns 15500. After 30000 ms it returns 0, so the next wait only polls.
		/// </summary>
		private static int TimeLeft(DateTime beginWait, int timeout)
		{
			int timeLeft = timeout - Convert.ToInt32((DateTime.Now - beginWait).TotalMilliseconds);
			if (timeLeft < 0) timeLeft = 0;
			return timeLeft;
		}

		private static DateTime beginExitTime;

		/// <summary>
		/// Signals the exit, runs the exit handlers, waits for important threads, stops the message
		/// loop or service, waits for the main thread, aborts what remains, then runs the final
		/// handlers and finalizers. The first wait gets the full timeout, and the later graceful
		/// waits share what is left of the same budget.
		/// </summary>
		private static void RunStopApplication()
		{
			try
			{
				Thread.CurrentThread.Name = "RunStopApplication";
				WriteTraceMsg(TraceMsgType.Verbose, typeof(AppController), "StopApplication.Begin");

				// Workers blocked in Sleep or waiting on WaitExiting wake up here.
				waitExiting.Set();

				DateTime beginWait = System.DateTime.Now;
				// The exit handlers run on a registered important thread, so the wait below also
				// covers them.
				if (exitHandlers != null) { CreateAndStartThread(new ThreadStart(RunExitHandlers), "RunExitHandlers", true); }
				else
				{
					WriteTraceMsg(TraceMsgType.Verbose, typeof(AppController), "ExitHandlers is empty");
				}
				if (!importantThreadsEmpty.WaitOne(ImportandThreadsFinishedTimeout, false))
				{
					NotifyThreadStatus("Important threads didn't finished correctly (before main thread finished): ", importantThreads);
				}
				// Started on a separate thread with a deadline, because Application.Exit or the
				// service manager can hang.
				if (MessageLoopUsed || (appType == AppType.Service && !exitMain))
				{
					Thread exitApplicationThread = new Thread(new ThreadStart(RunExitApplication));
					exitApplicationThread.Start();
					if (!exitApplicationThread.Join(TimeLeft(beginWait, ImportandThreadsFinishedTimeout))) 
					{ 
						WriteTraceMsg(TraceMsgType.Warning, typeof(AppController), "RunExitApplication does not finished correctly"); 
						exitApplicationThread.Abort(); 
					}
				}
				// The main thread signals by calling ExitMain.
				if (!waitExitMain.WaitOne(TimeLeft(beginWait, ImportandThreadsFinishedTimeout), false)) 
				{ 
					WriteTraceMsg(TraceMsgType.Warning, typeof(AppController), "Main thread didn't finished correctly"); 
				}
				if (!importantThreadsEmpty.WaitOne(TimeLeft(beginWait, ImportandThreadsFinishedTimeout), false)) 
				{
					NotifyThreadStatus("Important threads didn't finished correctly (after main thread finished): ", importantThreads);
				}
				// Anything still registered after the graceful waits is aborted. The abort waits
				// use a separate, smaller budget.
				AbortThreads(importantThreads);
				AbortThreads(unimportantThreads);
				beginWait = System.DateTime.Now;
				if (!importantThreadsEmpty.WaitOne(ThreadAbortTimeout, false)) 
				{
					NotifyThreadStatus("Important threads didn't aborted correctly: ", importantThreads);
				}
				if (!unimportantThreadsEmpty.WaitOne(TimeLeft(beginWait, ThreadAbortTimeout), false)) 
				{ 
					NotifyThreadStatus("Unimportant threads didn't aborted correctly: ", unimportantThreads); 
				}

				// Called once on this thread, after all registered threads have been aborted.
				if (finalExitHandlers != null)
				{
					WriteTraceMsg(TraceMsgType.Verbose, typeof(AppController), "FinalExitHandlers.Begin");
					finalExitHandlers.Invoke();
					WriteTraceMsg(TraceMsgType.Verbose, typeof(AppController), "FinalExitHandlers.End");
				}
				else { WriteTraceMsg(TraceMsgType.Verbose, typeof(AppController), "FinalExitHandlers is empty"); }
				WriteTraceMsg(TraceMsgType.Verbose, typeof(AppController), "Waiting finalizers");
				// Pending finalizers run before the exit. Any AppFatalException left unprocessed
				// is counted afterwards.
				GC.Collect();
				GC.WaitForPendingFinalizers();
				if (AppFatalException.TotalUnprocessed != 0) NotifyWarning(NotifyType.SendLaterWithLog, typeof(AppController), "Some AppFatalException was not processed: " + AppFatalException.TotalUnprocessed);

				WriteTraceMsg(TraceMsgType.Verbose, typeof(AppController), "StopApplication.End");
			}
			catch (Exception e)
			{
				try { WriteTraceMsg(TraceMsgType.Warning, typeof(AppController), e.ToString()); }
				catch { }
				// A failure is recorded only in the exit code. waitAppStopped is set in finally,
				// so ExitMain does not block forever.
				Environment.ExitCode = ExitCode.StopApplicationFailed;
			}
			finally { waitAppStopped.Set(); }
		}

		/// <summary>
		/// Watchdog. It sleeps for the total exit timeout and then kills the process. Aborting it
		/// during the sleep cancels the kill.
		/// </summary>
		private static void RunAbortApplication()
		{
			Thread.CurrentThread.Name = "RunAbortApplication";
			Thread.Sleep(TotalExitTimeout);
			WriteTraceMsg(TraceMsgType.Verbose, typeof(AppController), "Application stop timeout, so aborting");
			Abort();
		}

		/// <summary>
		/// Runs the exit handlers on an important thread. An exception enters the error path, and
		/// the thread removes itself in finally so the important-threads wait can end.
		/// </summary>
		private static void RunExitHandlers()
		{
			try
			{
				WriteTraceMsg(TraceMsgType.Verbose, typeof(AppController), "Begin");
				exitHandlers();
			}
			catch (Exception e) { HandleException(typeof(AppController), e); }
			finally
			{
				RemoveCurrentThread();
				WriteTraceMsg(TraceMsgType.Verbose, typeof(AppController), "End");
			}
		}

		// Messages
		private static AppController._TraceMsgType ConvertTraceMsgType(TraceMsgType type)
		{
			switch (type)
			{
				case TraceMsgType.Verbose: return AppController._TraceMsgType.Verbose;
				case TraceMsgType.Info: return AppController._TraceMsgType.Info;
				case TraceMsgType.Warning: return AppController._TraceMsgType.Warning;
				default: throw new ApplicationException();
			}
		}

		private static string GetMsgTypeName(_TraceMsgType msgType)
		{
			switch (msgType)
			{
				case AppController._TraceMsgType.Verbose: return "Verbose";
				case AppController._TraceMsgType.Info: return "Info";
				case AppController._TraceMsgType.Warning: return "Warning";
				case AppController._TraceMsgType.NotifyWarning: return "NotifyWarning";
				case AppController._TraceMsgType.Error: return "Error";
				default: throw new ApplicationException();
			}
		}

		public static string GetTraceName(object callerObject)
		{
			string traceName = callerObject is ITraceble ? (callerObject as ITraceble).TraceName : "@" + callerObject.GetHashCode().ToString();
			return callerObject.GetType().Name + ".[" + traceName + "]";
		}

		/// <summary>
		/// Arguments are applied only when some are given, so a message containing braces is passed
		/// unchanged when there are none.
		/// </summary>
		public static void WriteTraceMsg(TraceMsgType type, object callerObject, string msg, params object[] args)
		{
			if (args != null && args.Length > 0) { msg = string.Format(msg, args); }
			_WriteTraceMsg(ConvertTraceMsgType(type), GetTraceName(callerObject), callerObject.GetType().Name, msg);
		}

		public static void WriteTraceMsg(TraceMsgType type, Type callerClass, string msg, params object[] args)
		{
			if (args != null && args.Length > 0) { msg = string.Format(msg, args); }
			_WriteTraceMsg(ConvertTraceMsgType(type), null, callerClass.Name, msg);
		}

		public static void NotifyWarning(NotifyType type, object callerObject, string msg, params object[] args)
		{
			if (args != null && args.Length > 0) { msg = string.Format(msg, args); }
			_NotifyWarning(type, GetTraceName(callerObject), callerObject.GetType().Name, msg);
		}

		public static void NotifyWarning(NotifyType type, Type callerClass, string msg, params object[] args)
		{
			if (args != null && args.Length > 0) { msg = string.Format(msg, args); }
			_NotifyWarning(type, null, callerClass.Name, msg);
		}

		public static void HandleException(object callerObject, Exception e)
		{
			_HandleException(GetTraceName(callerObject), callerObject.GetType().Name, e);
		}

		public static void HandleException(Type callerClass, Exception e)
		{
			_HandleException(null, callerClass.Name, e);
		}

		private static bool NeedWrite(SortedList writeTo, _TraceMsgType msgType, string className)
		{
			string mode = (string)writeTo[className];
			if (mode == null) { mode = (string)writeTo["@Default"]; }
			switch (mode)
			{
				case null:
				case "OFF": if (msgType == AppController._TraceMsgType.Info || msgType == AppController._TraceMsgType.Verbose) return false; break;
				case "INFO": if (msgType == AppController._TraceMsgType.Verbose) return false; break;
				case "VERBOSE": break;
				default: break;
			}
			return true;
		}

		// Returns collection of last notifyLog lines or null if notifyLog is not undependentlyLogged (either is sent by notify or is still not empty)
		private static ArrayList _WriteTraceMsg(_TraceMsgType msgType, string objectName, string className, string msg)
		{
			// Every public trace, warning and error call ends here.
			if (msg == null) { throw new ApplicationException("Msg missed"); }
			if (className == null) { throw new ApplicationException("className cannot be null"); }

			// Thread name followed by its hash code, for example "Main.(@1)".
			string threadName = Thread.CurrentThread.Name + ".(@" + Thread.CurrentThread.GetHashCode() + ")";
			if (threadName == null) threadName = "Unknown";
			string caller = (objectName == null ? "Class" : "Object");
			string callerName = (objectName == null ? className : objectName);

			ArrayList currentNotifyLog = null;

			string str;
			lock (writeMsgMethodLock)
			{
				// The timestamp comes first, in DateTimeFormat, because Notify parses the first
				// DateTimeFormat.Length characters of each buffered line.
				str = String.Format("{0} Thread={1} {2} MsgType={3} Msg: {4}", DateTime.Now.ToString(DateTimeFormat), threadName.PadRight(MaxThreadNameLen, ' '), (caller + "=" + callerName).PadRight(MaxClassOrObjectNameLen + 7, ' '), GetMsgTypeName(msgType).PadRight(MaxMsgTypeLength, ' '), msg);
				lastTraceMsg = str;
				if (WriteNotifyLog)
				{
					// Rolling buffer. On Error or NotifyWarning, the whole buffer including this
					// line goes to the caller and an empty buffer replaces it, so each line
					// reaches the notify log at most once.
					if (notifyLog.Count >= MaxNotifyLogLineCount) { notifyLog.RemoveAt(0); }
					notifyLog.Add(str);
					if (msgType == _TraceMsgType.Error || msgType == _TraceMsgType.NotifyWarning)
					{
						currentNotifyLog = notifyLog;
						notifyLog = new ArrayList(MaxNotifyLogLineCount);
					}
				}
			}

			// The file step is filtered per class by [ToFile], after the buffer step, which is not
			// filtered.
			if (NeedWrite(writeToFile, msgType, className))
			{
				lock (traceLogLock)
				{
					if (traceLog != null)
					{
						traceLog.WriteLine(str);
						// Rotation replaces traceLog under this same lock. When a rotation starts,
						// the info lines and a new RAM line open the fresh file.
						if (traceLog.BaseStream.Length > MaxLogSize)
						{
							BeginArchiveLogs();
							if (archiveLogsInProgress)
							{
								traceLog.WriteLine(applicationInfo);
								traceLog.WriteLine(environmentInfo);
								PlatformSpecificCheckings();
								NeedToLogProgramInformation = true;
							}
						}
					}
				}
			}

			// Only errors and warnings reach the event log, and write errors there are ignored.
			if (TraceEventLog != null)
			{
				string eventMsg = null;
				EventLogEntryType eventType = EventLogEntryType.Information;
				switch (msgType)
				{
					case _TraceMsgType.Error: { eventMsg = className + ": " + msg; eventType = EventLogEntryType.Error; break; }
					case _TraceMsgType.Warning:
					case _TraceMsgType.NotifyWarning: { eventMsg = GetMsgTypeName(msgType) + ": " + className + ": " + msg; eventType = EventLogEntryType.Warning; break; }
				}
				if (eventMsg != null)
				{
					lock (TraceEventLog)
					{
						try { TraceEventLog.WriteEntry(eventMsg, eventType); }
						catch { }
					}
				}
			}

			// One read of the field: a handler may unsubscribe on another thread meanwhile.
			ProcessMessageMethod screenProcedure = writeToScreenProcedure;
			if (screenProcedure != null)
			{
				if (NeedWrite(writeToScreen, msgType, className))
				{
					// The screen line is shorter: time only, with "!!!" and the type name only for
					// warnings and errors.
					string screenMsg = System.DateTime.Now.ToString(TimeFormat);
					if (msgType == AppController._TraceMsgType.Verbose || msgType == AppController._TraceMsgType.Info) { }
					else { screenMsg += " !!! " + GetMsgTypeName(msgType).PadRight(MaxMsgTypeLength, ' '); }
					screenMsg += (caller + "=" + callerName).PadRight(MaxClassOrObjectNameLen + 8, ' ') + " Msg: " + msg;
					screenProcedure(screenMsg);
				}
			}

			return currentNotifyLog;
		}

		/// <summary>
		/// Held across the trace line, the flush and the notify files, so one notification's pieces
		/// do not interleave with another's.
		/// </summary>
		private static void _NotifyWarning(NotifyType type, string objectName, string className, string msg)
		{
			ArrayList currentNotifyLog;
			lock (notifyMethodLock)
			{
				currentNotifyLog = _WriteTraceMsg(AppController._TraceMsgType.NotifyWarning, objectName, className, msg);
				// The trace log is pushed to disk before the notification goes out.
				FlushTraceLog();
				Notify(type, GetMsgTypeName(AppController._TraceMsgType.NotifyWarning), className, msg, currentNotifyLog);
			}
		}

		/// <summary>
		/// AppExitException is logged as Verbose, and thread aborts (also when wrapped by a sort's
		/// InvalidOperationException) as Warning. AppFatalException supplies its own exit type,
		/// code and recovery and is marked processed. OutOfMemoryException asks for a computer
		/// restart, and every other exception asks for an application restart, both with exit code
		/// 1.
		/// </summary>
		private static void _HandleException(string objectName, string className, Exception e)
		{
			if (e is AppExitException) { _WriteTraceMsg(_TraceMsgType.Verbose, objectName, className, "AppExitException catched"); }
			else if (e is ThreadAbortException || (e is InvalidOperationException && e.Message == "Specified IComparer threw an exception." && e.InnerException is ThreadAbortException)) { _WriteTraceMsg(_TraceMsgType.Warning, objectName, className, e.Message); }
			else if (e is AppFatalException)
			{
				AppFatalException data = (AppFatalException)e;
				data.Processed = true;
				BeginErrorExit(data.AppExitType, data.ExitCode, data.AppRecoveryAction, objectName, className, data);
			}
			else if (e is OutOfMemoryException) { BeginErrorExit(AppExitType.Normal, 1, AppRecoveryAction.RestartComputer, objectName, className, e); }
			else { BeginErrorExit(AppExitType.Normal, 1, AppRecoveryAction.RestartApplication, objectName, className, e); }
		}

		/// <summary>
		/// Passes the message to the message box thread.
		/// </summary>
		private static string errorMsg;

		private static void RunErrorMessageBox()
		{
			MessageBox.Show(errorMsg, appName, MessageBoxButtons.OK, MessageBoxIcon.Error);
		}

		/// <summary>
		/// Logs the system state and the error, notifies at once, chooses each recovery at most
		/// once, tells the user about the first error, and performs the chosen recoveries. The
		/// finally block still starts an exit or kills the process even when these steps fail.
		/// </summary>
		private static void BeginErrorExit(AppExitType exitType, int exitCode, AppRecoveryAction recoveryAction, string objectName, string className, Exception e)
		{
			try
			{
				WriteSystemState(false);
				// Each SqlError is logged separately, as Verbose.
				if (e is SqlException)
				{
					foreach (SqlError err in ((SqlException)e).Errors) { _WriteTraceMsg(AppController._TraceMsgType.Verbose, null, typeof(AppController).Name, "SqlError: Class=" + err.Class + ", Number=" + err.Number + ", Message=" + err.Message); }
				}

				ArrayList currentNotifyLog;
				lock (notifyMethodLock)
				{
					currentNotifyLog = _WriteTraceMsg(_TraceMsgType.Error, objectName, className, e.ToString());
					WriteTraceMsg(TraceMsgType.Info, typeof(AppController), "AppErrorExitType=" + exitType + " AppErrorRecoveryAction=" + recoveryAction);
					FlushTraceLog();
					Notify(NotifyType.SendNowWithLog, GetMsgTypeName(_TraceMsgType.Error), className, GetErrorMessage(e), currentNotifyLog);
				}

				bool firstError = false;
				bool makeComputerRestart = false;
				bool makeAppDisable = false;
				bool makeAppRestart = false;
				// Recovery choices are made under the class lock, so two threads failing together
				// cannot both choose the same recovery.
				lock (typeof(AppController))
				{
					if (!errorExit)
					{
						firstError = true;
						errorExit = true;
						// An error that arrives after an exit has begun blocks both restarts,
						// while disabling the app is still allowed.
						if (exiting) userForcedExit = true;
					}
					switch (recoveryAction)
					{
						case AppRecoveryAction.RestartComputer: if (!userForcedExit && !computerRestarted && RestartComputerAllowed) { computerRestarted = true; makeComputerRestart = true; } break;
						// An application restart is not chosen once a computer restart has been.
						case AppRecoveryAction.RestartApplication: if (!userForcedExit && !appRestarted && !computerRestarted && RestartApplicationAllowed) { appRestarted = true; makeAppRestart = true; } break;
						case AppRecoveryAction.DisableStartApplication: if (!appDisabled && DisableStartApplicationAllowed) { appDisabled = true; makeAppDisable = true; } break;
						// An unknown recovery action is caught below. The exit code becomes
						// BeginErrorExitFailed and the exit still begins.
						default: throw new ApplicationException();
					}
				}

				// Only the first error is shown, and services show nothing.
				if (Interactive)
				{
					if (firstError)
					{
						errorMsg = GetErrorMessage(e);
						if (makeAppDisable) errorMsg += "\nApplication disabled to start";
						if (makeComputerRestart) errorMsg += "\nComputer will be restarted";
						if (makeAppRestart) errorMsg += "\nApplication will be restarted";

						switch (appType)
						{
							case AppType.Service: break;
							case AppType.Windows:
								{
									Thread messageBoxThread = new Thread(new ThreadStart(RunErrorMessageBox));
									// Outside an exit the box is shown directly. During an exit
									// the watchdog is stopped while the box is open and a new
									// full-length watchdog starts afterwards, so the kill does not
									// happen while the user reads.
									if (!exiting) { messageBoxThread.Start(); messageBoxThread.Join(); }
									else
									{
										while (abortThread == null) { Thread.Sleep(10); }
										abortThread.Abort();
										abortThread.Join();
										abortThread = null;
										messageBoxThread.Start();
										messageBoxThread.Join();
										abortThread = new Thread(new ThreadStart(RunAbortApplication));
										abortThread.Start();
									}
									break;
								}
							case AppType.Console: Console.Error.WriteLine("\nERROR: " + errorMsg); break;
						}
					}
				}

				if (makeComputerRestart) { RestartComputer(); WriteTraceMsg(TraceMsgType.Verbose, typeof(AppController), "forceComputerRestart completed"); }
				// An empty marker file, which makes the next InitStage2 refuse to start.
				if (makeAppDisable) { new StreamWriter(appName + FileExtension.AppDisabled).Close(); WriteTraceMsg(TraceMsgType.Verbose, typeof(AppController), "forceAppDisable completed"); }
				if (makeAppRestart) { AppRestart(); WriteTraceMsg(TraceMsgType.Verbose, typeof(AppController), "forceAppRestart completed"); }
			}
			catch (Exception er)
			{
				try { WriteTraceMsg(TraceMsgType.Warning, typeof(AppController), er.ToString()); }
				catch { }
				Environment.ExitCode = ExitCode.BeginErrorExitFailed;
			}
			finally
			{
				// Normal starts the graceful stop with the given code, and Abort kills the process
				// at once.
				switch (exitType)
				{
					case AppExitType.Normal: BeginExit(exitCode); break;
					case AppExitType.Abort: Abort(); break;
				}
			}
		}

		private static string GetErrorMessage(Exception e)
		{
			// Skips reflection wrappers and exceptions with an empty message. A
			// TargetInvocationException wrapping an IOException "Disk full" gives "Disk full".
			while ((e is TargetInvocationException || e.Message == "") && e.InnerException != null) { e = e.InnerException; }
			return e.Message;
		}

		/// <summary>
		/// Does nothing unless WriteNotifyLog is set. It appends a summary line to the notify
		/// message file, copies part of the buffer to the notify log for the WithLog types, rotates
		/// oversized files, and starts a send for the SendNow types.
		/// </summary>
		private static void Notify(NotifyType type, string msgType, string className, string msg, ArrayList currentNotifyLog)
		{
			if (!WriteNotifyLog) return;

			bool sendNow, writeToNotifyLog;
			switch (type)
			{
				// The four types combine two choices: whether to send now, and whether to copy the
				// buffered lines.
				case NotifyType.SendLater: sendNow = false; writeToNotifyLog = false; break;
				case NotifyType.SendLaterWithLog: sendNow = false; writeToNotifyLog = true; break;
				case NotifyType.SendNow: sendNow = true; writeToNotifyLog = false; break;
				case NotifyType.SendNowWithLog: writeToNotifyLog = true; sendNow = true; break;
				default: throw new ApplicationException("Unknown type=" + type);
			}

			StreamWriter msgWriter = new StreamWriter(appName + FileExtension.NotifyMsg, true);
			msgWriter.WriteLine(System.DateTime.Now.ToString(DateTimeFormatShort) + " " + msgType + ": " + className + ": " + msg);
			long length1 = msgWriter.BaseStream.Length;
			msgWriter.Close();

			long length2 = 0;
			if (writeToNotifyLog)
			{
				StreamWriter logWriter = new StreamWriter(appName + FileExtension.NotifyLog, true);
				logWriter.AutoFlush = false;
				int j = 0;
				for (int i = currentNotifyLog.Count - 2; i >= 0; i--)
				{
					string str1 = ((string)currentNotifyLog[i]).Substring(0, (DateTimeFormat).Length);
					DateTime time1 = DateTime.ParseExact(str1, DateTimeFormat, DateTimeFormatInfo.CurrentInfo);

					string str2 = ((string)currentNotifyLog[i + 1]).Substring(0, (DateTimeFormat).Length);
					DateTime time2 = DateTime.ParseExact(str2, DateTimeFormat, DateTimeFormatInfo.CurrentInfo);
					if ((time2 - time1).TotalSeconds > MaxIdleFilterTime)
					{
						j = i + 1;
						break;
					}
				}

				// Without a gap, j stays 0 and the whole buffer is written without a header. A
				// full buffer forces j to 1, so the header still shows that lines are missing.
				j -= MaxLineCountBeforeIdleFilter;
				if (j < 0) { j = 0; }
				if (currentNotifyLog.Count >= MaxNotifyLogLineCount && j == 0) j = 1;
				if (!appStartedMsgWritten) { appStartedMsgWritten = true; logWriter.WriteLine(AppStartedMsg); }
				// The header is written only when the excerpt does not start at the beginning of
				// the buffer, so the reader still sees which app and environment it came from.
				if (j > 0)
				{
					logWriter.WriteLine(applicationInfo);
					logWriter.WriteLine(environmentInfo);
					logWriter.WriteLine(commandLine);
					logWriter.WriteLine("...");
				}
				for (int i = j; i < currentNotifyLog.Count; i++) { logWriter.WriteLine(currentNotifyLog[i]); }
				length2 = logWriter.BaseStream.Length;
				logWriter.Close();
			}

			// Rotation is triggered here only when notify files are not being sent. When they are
			// sent, the send path takes them away.
			if (length1 > MaxLogSize || length2 > MaxLogSize)
			{
				if (!SendNotifyLog)
				{
					lock (traceLogLock)
					{
						BeginArchiveLogs();
						if (archiveLogsInProgress && traceLog != null)
						{
							traceLog.WriteLine(applicationInfo);
							traceLog.WriteLine(environmentInfo);
							PlatformSpecificCheckings();
							NeedToLogProgramInformation = true;
						}
					}
				}
			}

			if (sendNow) ForceSendNow();
		}

		/// <summary>
		/// The job file in the working directory marks a pending send. If ToBeSend still holds an
		/// earlier job file, a watcher waits for it to be deleted or renamed, and otherwise the
		/// files are prepared now.
		/// </summary>
		private static void ForceSendNow()
		{
			if (!SendNotifyLog) return;
			pendingNotify = true;
			if (!File.Exists(appName + FileExtension.NotifyServerCommand)) { File.CreateText(appName + FileExtension.NotifyServerCommand).Close(); }
			if (File.Exists(DirectoryName.ToBeSend + Path.DirectorySeparatorChar + appName + FileExtension.NotifyServerCommand))
			{
				if (fileWatcher == null)
				{
					WriteTraceMsg(TraceMsgType.Verbose, typeof(AppController), "Creating fileWatcher");
					fileWatcher = new FileSystemWatcher();
					fileWatcher.Path = Environment.CurrentDirectory + Path.DirectorySeparatorChar + DirectoryName.ToBeSend;
					fileWatcher.Filter = appName + FileExtension.NotifyServerCommand;
					fileWatcher.Deleted += new FileSystemEventHandler(NotifyServerCommandFileDeleted);
					fileWatcher.Renamed += new RenamedEventHandler(NotifyServerCommandFileRenamed);
					fileWatcher.EnableRaisingEvents = true;
					// Checked again after events are on, which covers a job file removed before
					// the watcher started.
					if (!File.Exists(DirectoryName.ToBeSend + Path.DirectorySeparatorChar + appName + FileExtension.NotifyServerCommand)) PrepareForNotify();
				}
			}
			else PrepareForNotify();
		}

		/// <summary>
		/// Moves the message file, the log file and then the job file into ToBeSend, recording the
		/// moved names in the job file's [SendInfo] section. When a file of the same name already
		/// waits there, the file is left in place, a warning is logged and no name is recorded.
		/// </summary>
		private static void PrepareForNotify()
		{
			if (fileWatcher != null)
			{
				fileWatcher.Dispose();
				fileWatcher = null;
			}
			if (pendingNotify)
			{
				pendingNotify = false;
				string jobFileName = appName + FileExtension.NotifyServerCommand;
				IniFile iniFile = new IniFile(jobFileName, false);
				iniFile.Section = "SendInfo";
				if (!Directory.Exists(DirectoryName.ToBeSend)) { Directory.CreateDirectory(DirectoryName.ToBeSend); }

				string fileName = appName + FileExtension.NotifyMsg;
				string toBeSendPath = DirectoryName.ToBeSend + Path.DirectorySeparatorChar + fileName;
				if (File.Exists(fileName))
				{
					if (File.Exists(toBeSendPath)) WriteTraceMsg(TraceMsgType.Warning, typeof(AppController), "Cannot prepare for notify - file exists: " + toBeSendPath);
					else
					{
						File.Move(fileName, toBeSendPath);
						iniFile.Write("MsgBodyFile", fileName);
					}
				}
				else { iniFile.Write("MsgBodyFile", ""); }

				fileName = appName + FileExtension.NotifyLog;
				toBeSendPath = DirectoryName.ToBeSend + Path.DirectorySeparatorChar + fileName;
				if (File.Exists(fileName))
				{
					if (File.Exists(toBeSendPath)) WriteTraceMsg(TraceMsgType.Warning, typeof(AppController), "Cannot prepare for notify - file exists: " + toBeSendPath);
					else
					{
						File.Move(fileName, toBeSendPath);
						iniFile.Write("AttachedFiles", fileName);
					}
				}
				else { iniFile.Write("AttachedFiles", ""); }

				// The job file moves last, after the data files and its own entries.
				File.Move(jobFileName, DirectoryName.ToBeSend + Path.DirectorySeparatorChar + jobFileName);
			}
		}

		/// <summary>
		/// Watcher events arrive on another thread and take the notify lock like the other notify
		/// paths.
		/// </summary>
		private static void NotifyServerCommandFileDeleted(object sender, FileSystemEventArgs ea)
		{
			try
			{
				WriteTraceMsg(TraceMsgType.Verbose, typeof(AppController), "NotifyServerCommandFileDeleted event is raised");
				lock (notifyMethodLock) { PrepareForNotify(); }
			}
			catch (Exception e) { HandleException(typeof(AppController), e); }
		}

		private static void NotifyServerCommandFileRenamed(object sender, RenamedEventArgs ea)
		{
			try
			{
				WriteTraceMsg(TraceMsgType.Verbose, typeof(AppController), "NotifyServerCommandFileRenamed event is raised");
				lock (notifyMethodLock) { PrepareForNotify(); }
			}
			catch (Exception e) { HandleException(typeof(AppController), e); }
		}

		public static string ToHex(byte[] buf)
		{
			return ToHex(buf, 0, buf.Length);
		}

		/// <summary>
		/// Uppercase two-digit values separated by single spaces: {0x0A, 0xFF} becomes "0A FF", and
		/// a count of 0 gives "".
		/// </summary>
		public static string ToHex(byte[] buf, int position, int count)
		{
			if (buf == null)
				throw new ArgumentNullException();
			if (position < 0 || count < 0 || position + count > buf.Length)
				throw new ArgumentException();

			string res = "";
			if (count > 0)
			{
				res = buf[position].ToString("X").PadLeft(2, '0');
				for (int i = position + 1; i < position + count; i++)
					res += " " + buf[i].ToString("X").PadLeft(2, '0');
			}
			return res;
		}

		/// <summary>
		/// Reverses ToHex by splitting on single spaces, so "0A FF" becomes {10, 255}.
		/// </summary>
		public static byte[] HexToBytes(string hexMsg)
		{
			string[] strMsg = hexMsg.Split(' ');
			byte[] msg = new byte[strMsg.Length];
			for (int i = 0; i < strMsg.Length; i++) { msg[i] = Convert.ToByte(strMsg[i], 16); }
			return msg;
		}

		/// <summary>
		/// Returns 0 when no trace log is open.
		/// </summary>
		public static long GetTraceLogSize()
		{
			long size;
			lock (traceLogLock)
			{
				if (traceLog != null) { size = traceLog.BaseStream.Length; }
				else { size = 0; }
			}
			return size;
		}

		// File operations
		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool FlushFileBuffers(SafeHandle hFile);

		/// <summary>
		/// The handle is taken under the lock and flushed outside it. AutoFlush has already handed
		/// the data to the OS, and FlushFileBuffers asks the OS to write it to disk.
		/// </summary>
		public static void FlushTraceLog()
		{
			SafeHandle fileHandle = null;
			lock (traceLogLock)
			{
				if (traceLog != null) { fileHandle = ((FileStream)traceLog.BaseStream).SafeFileHandle; }
			}
			if (fileHandle != null) { FlushFileBuffers(fileHandle); }
		}

		/// <summary>
		/// Hands the restart to AppRestart.exe in the install folder, passing this process id,
		/// "Console" and the ExitWin.exe arguments. This method does not exit the process itself.
		/// </summary>
		public static void RestartComputer()
		{
			WriteTraceMsg(TraceMsgType.Verbose, typeof(AppController), "Restarting computer");
			System.Diagnostics.ProcessStartInfo si = new System.Diagnostics.ProcessStartInfo(GetInstalledFilePath("AppRestart.exe"));
			si.UseShellExecute = false;
			si.CreateNoWindow = true;
			si.Arguments = string.Format("{0} {1} ExitWin.exe 18", CurrentProcess.Id, AppType.Console);
			System.Diagnostics.Process.Start(si);
		}

		public static void AppRestart() { AppRestart(null); }
		/// <summary>
		/// Launches AppRestart.exe with the process id, the app type and a rebuilt command line,
		/// then begins a normal exit with code 0. For pid 42, a Windows app "tool" and arguments -x
		/// and "a b", it passes 42 Windows tool -x "a b".
		/// </summary>
		public static void AppRestart(string addToCmdLine)
		{
			WriteTraceMsg(TraceMsgType.Info, typeof(AppController), "Restarting application");
			StringBuilder args = new StringBuilder();
			foreach (string arg in Environment.GetCommandLineArgs())
			{
				// The first element, the program path, is replaced by appName, and arguments
				// containing spaces are quoted.
				if (args.Length == 0) { args.Append(appName); }
				else if (arg.IndexOf(' ') == -1) { args.Append(" "); args.Append(arg); }
				else { args.Append(" \""); args.Append(arg); args.Append("\""); }
			}

			StringBuilder sb = new StringBuilder();
			sb.Append(CurrentProcess.Id.ToString());
			sb.Append(" ");
			sb.Append(appType.ToString());
			sb.Append(" ");
			sb.Append(args.ToString());
			if (addToCmdLine != null) { sb.Append(" "); sb.Append(addToCmdLine); }
			System.Diagnostics.Process.Start(GetInstalledFilePath("AppRestart.exe"), sb.ToString());
			BeginExit(0);
		}

		/// <summary>
		/// Skipped when rotation is off, already running, or the app is exiting. Both callers hold
		/// traceLogLock. Current files move into Archive only when no files of the same names still
		/// wait there, and either way a thread starts compressing whatever is in Archive.
		/// </summary>
		private static void BeginArchiveLogs()
		{
			if (!AutoArchiveLogs || archiveLogsInProgress || exiting) return;
			if (!Directory.Exists(DirectoryName.Archive)) Directory.CreateDirectory(DirectoryName.Archive);
			// Files still waiting in Archive from an earlier rotation must not be overwritten by
			// the move.
			if (!File.Exists(DirectoryName.Archive + Path.DirectorySeparatorChar + appName + FileExtension.TraceLog) && !File.Exists(DirectoryName.Archive + Path.DirectorySeparatorChar + appName + FileExtension.NotifyMsg) && !File.Exists(DirectoryName.Archive + Path.DirectorySeparatorChar + appName + FileExtension.NotifyLog))
			{
				if (traceLog != null)
				{
					traceLog.WriteLine("<End of current log>");
					traceLog.Close();
					File.Move(appName + FileExtension.TraceLog, DirectoryName.Archive + Path.DirectorySeparatorChar + appName + FileExtension.TraceLog);
					traceLog = new TraceLogWriter(appName + FileExtension.TraceLog);
					traceLog.AutoFlush = true;
				}
				if (!SendNotifyLog)
				{
					if (File.Exists(appName + FileExtension.NotifyMsg)) File.Move(appName + FileExtension.NotifyMsg, DirectoryName.Archive + Path.DirectorySeparatorChar + appName + FileExtension.NotifyMsg);
					if (File.Exists(appName + FileExtension.NotifyLog)) File.Move(appName + FileExtension.NotifyLog, DirectoryName.Archive + Path.DirectorySeparatorChar + appName + FileExtension.NotifyLog);
				}
			}

			// Set before the thread starts, so a write from that thread cannot start another
			// rotation.
			archiveLogsInProgress = true;
			CreateAndStartThread(new ThreadStart(RunArchiveLogs), "RunArchiveLogs", true);
		}

		/// <summary>
		/// Compresses whichever of the three files are in Archive into the first free appName_N.7z
		/// and then deletes them. If appName_1.7z and appName_2.7z exist, the archive is
		/// appName_3.7z.
		/// </summary>
		private static void RunArchiveLogs()
		{
			try
			{
				WriteTraceMsg(TraceMsgType.Verbose, typeof(AppController), "RunArchiveLogs.Begin");

				string traceLogFileName = appName + FileExtension.TraceLog;
				string notifyLogFileName = appName + FileExtension.NotifyLog;
				string notifyMsgFileName = appName + FileExtension.NotifyMsg;
				string traceLogFileNameAbs = DirectoryName.Archive + Path.DirectorySeparatorChar + traceLogFileName;
				string notifyLogFileNameAbs = DirectoryName.Archive + Path.DirectorySeparatorChar + notifyLogFileName;
				string notifyMsgFileNameAbs = DirectoryName.Archive + Path.DirectorySeparatorChar + notifyMsgFileName;
				string arguments = "";
				if (File.Exists(traceLogFileNameAbs)) arguments += traceLogFileName + " ";
				if (File.Exists(notifyLogFileNameAbs)) arguments += notifyLogFileName + " ";
				if (File.Exists(notifyMsgFileNameAbs)) arguments += notifyMsgFileName + " ";
				string archFileName;
				int i = 1;
				do { archFileName = AppName + "_" + i++ + FileExtension.Archive; }
				while (File.Exists(DirectoryName.Archive + Path.DirectorySeparatorChar + archFileName));
				// Runs in Archive, so the file names in the arguments are relative to that folder.
				Execute7za(DirectoryName.Archive, string.Format("a -y {0} {1}", archFileName, arguments), true);
				File.Delete(traceLogFileNameAbs);
				File.Delete(notifyLogFileNameAbs);
				File.Delete(notifyMsgFileNameAbs);
				archiveLogsInProgress = false;
			}
			catch (Exception e)
			{
				HandleException(typeof(AppController), e);
			}
			finally
			{
				RemoveCurrentThread();
				WriteTraceMsg(TraceMsgType.Verbose, typeof(AppController), "RunArchiveLogs.End");
			}
		}

		/// <summary>
		/// Runs 7za.exe from the install folder at lowered priority and polls for its end. During
		/// shutdown it raises the priority and kills 7za if it is not done 2 s before the
		/// important-thread deadline. It returns the exit code, or -1 when the process was not
		/// started or was killed.
		/// </summary>
		public static int Execute7za(string wrkDir, string arguments, bool throwExceptionIfFailed)
		{
			if (arguments == null) { throw new ArgumentNullException("arguments"); }
			ProcessStartInfo si = new ProcessStartInfo(GetInstalledFilePath("7za.exe"));
			if (wrkDir != null) { si.WorkingDirectory = wrkDir; }
			si.Arguments = arguments;
			si.UseShellExecute = false;
			si.CreateNoWindow = true;
			si.RedirectStandardError = true;
			si.RedirectStandardOutput = true;
			WriteTraceMsg(TraceMsgType.Verbose, typeof(AppController), "Invoking 7za. Arguments: " + si.Arguments);
			System.Diagnostics.Process process = System.Diagnostics.Process.Start(si);
			if (process == null)
			{
				if (throwExceptionIfFailed) { throw new ApplicationException("Can't start 7za.exe"); }
				else { WriteTraceMsg(TraceMsgType.Warning, typeof(AppController), "Can't start 7za.exe"); return -1; }
			}

			// Both outputs are read from the start, so a large output cannot fill the pipe and
			// block 7-Zip before it exits.
			Task<string> outputReader = process.StandardOutput.ReadToEndAsync();
			Task<string> errorReader = process.StandardError.ReadToEndAsync();
			// Setting the priority fails if the process has already exited, and that case is
			// ignored.
			try { process.PriorityClass = ProcessPriorityClass.BelowNormal; }
			catch (InvalidOperationException) { /* nothing */ }
			while (!process.HasExited)
			{
				process.WaitForExit(100);
				// Once an exit has begun, the remaining time is measured from beginExitTime, not
				// from the start of this call.
				if (exiting)
				{
					try
					{
						process.PriorityClass = ProcessPriorityClass.AboveNormal;
						while (!process.HasExited && (System.DateTime.Now - beginExitTime).TotalMilliseconds < ImportandThreadsFinishedTimeout - 2000) { process.WaitForExit(100); }
						if (!process.HasExited)
						{
							WriteTraceMsg(TraceMsgType.Warning, typeof(AppController), "7za aborted due to exit");
							process.Kill();
							return -1;
						}
					}
					catch (InvalidOperationException) { /* nothing */ }
				}
			}

			// The outputs are logged only for a nonzero exit code. A failure then throws or only
			// warns, depending on throwExceptionIfFailed.
			if (process.ExitCode == 0) { WriteTraceMsg(TraceMsgType.Verbose, typeof(AppController), "7za completed. ExitCode=" + process.ExitCode); }
			else
			{
				string output = outputReader.Result;
				if (output.Length > 0) { WriteTraceMsg(TraceMsgType.Warning, typeof(AppController), "7za standard output:\n" + output); }
				string error = errorReader.Result;
				if (error.Length > 0) { WriteTraceMsg(TraceMsgType.Warning, typeof(AppController), "7za error output:\n" + error); }
				if (throwExceptionIfFailed) { throw new ApplicationException("7za.exe failed. ExitCode=" + process.ExitCode); }
				else { WriteTraceMsg(TraceMsgType.Warning, typeof(ApplicationException), "7za failed. ExitCode=" + process.ExitCode); }
			}
			return process.ExitCode;
		}

		/// <summary>
		/// Logs the managed heap, the working set, optionally the private memory, and counter
		/// values, on NT only. Any failure is logged as a warning and swallowed.
		/// </summary>
		public static void WriteSystemState(bool detailed)
		{
			try
			{
				if (Environment.OSVersion.Platform == PlatformID.Win32NT)
				{
					string sPrivateMemory = null;
					if (detailed)
					{
						CurrentProcess.Refresh();
						sPrivateMemory = ", PrivateMemory=" + CurrentProcess.PrivateMemorySize64 / 1024 + " KB";
					}

					_WriteTraceMsg(_TraceMsgType.Verbose, null, typeof(AppController).Name, "Data=" + System.GC.GetTotalMemory(false) / 1024 + " KB, WorkingSet=" + System.Environment.WorkingSet / 1024 + " KB" + sPrivateMemory);
					if (!perfomanceCountersDisabled)
					{
						PerformanceCounter pcRequestedMemory = new PerformanceCounter("Memory", "Committed Bytes");
						PerformanceCounter pcAvailableMemory = new PerformanceCounter("Memory", "Available KBytes");
						// Committed Bytes is divided by 1024 to give KB.
						_WriteTraceMsg(_TraceMsgType.Verbose, null, typeof(AppController).Name, string.Format("RAM requested={0} KB, RAM available={1} KB, System up time={2}", pcRequestedMemory.NextValue() / 1024, pcAvailableMemory.NextValue(), SystemUpTime));
						pcRequestedMemory.Dispose();
						pcAvailableMemory.Dispose();
					}
				}
			}
			catch (Exception e)
			{
				_WriteTraceMsg(_TraceMsgType.Warning, null, typeof(AppController).Name, "WriteSystemState failed:" + e.ToString());
			}
		}
    }
}
