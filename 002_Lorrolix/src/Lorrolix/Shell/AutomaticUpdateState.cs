namespace Lorrolix.Shell;

/// <summary>
/// The states of both update coordinators. The shell's rests at Idle, the updater's copy at Off;
/// both mean ready to check.
/// </summary>
internal enum AutomaticUpdateState { Idle, Off, Unconfigured, Checking, Current, Downloading, Ready, Cancelled, Failed, Restarting }
