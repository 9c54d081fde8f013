/*
 * Shared declarations: an interface exposing a trace name, enums for application kind, exit,
 * notification, trace message and recovery action, and two delegate signatures.
 */
using System;

namespace GARDAREN
{
    public interface ITraceble
    {
        string TraceName { get; }
    }

    public enum AppType { Console, Windows, Service }
    public enum AppExitType { Normal, Abort }
    public enum NotifyType { SendLater, SendNow, SendLaterWithLog, SendNowWithLog }
    public enum TraceMsgType { Verbose, Info, Warning }

    public enum AppRecoveryAction { RestartApplication, RestartComputer, DisableStartApplication }

    #region Delegates
    public delegate void SimpleMethod();
    public delegate void ProcessMessageMethod(string msg);
    #endregion
}
