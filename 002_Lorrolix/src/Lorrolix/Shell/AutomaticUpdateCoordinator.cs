/*
 * Runs an update from check through download to restart, publishing each step as a State and
 * Message pair and raising Changed after each one. A single-permit semaphore lets only one check
 * or restart run at a time, and a second CheckAsync or RestartAsync call returns at once instead
 * of waiting. Automatic checks register their linked token source so that a preference change can
 * cancel them. RestartAsync does nothing unless a check has reached Ready.
 */
namespace Lorrolix.Shell;
internal sealed class AutomaticUpdateCoordinator
{private IAutomaticUpdateBackend _backend;
 /// <summary>
 /// One permit, shared by checks, restarts and preference saves that also request a check.
 /// </summary>
 private readonly SemaphoreSlim _gate=new(1,1);
 /// <summary>
 /// Guards pendingAutomaticCheck, which holds the token source of the running automatic check, or
 /// null.
 /// </summary>
 private readonly object automaticCheckGate=new();
 private CancellationTokenSource? pendingAutomaticCheck;
 public AutomaticUpdateCoordinator(IAutomaticUpdateBackend backend){_backend=backend;State=_backend.Configured?AutomaticUpdateState.Off:AutomaticUpdateState.Unconfigured;Message=_backend.Configured?"Ready to check for updates.":"Automatic updates are not configured for this development build. No online check or download has been performed.";}
 internal AutomaticUpdateState State{get;private set;}
 internal string Message{get;private set;}
 internal event Action? Changed;
 /// <summary>
 /// Every state change goes through here, so subscribers see State and Message already updated.
 /// </summary>
 private void Set(AutomaticUpdateState s,string m){State=s;Message=m;Changed?.Invoke();}
 internal async Task ChangePreferencesAsync(Action persist,bool checkForUpdates,bool automaticEnabled)
 {
  // Turning automatic updates off, or asking for a check now, cancels any running automatic check
  // first.
  if(!automaticEnabled||checkForUpdates)lock(automaticCheckGate)pendingAutomaticCheck?.Cancel();
  // Waiting on the gate lets a cancelled check finish and release it before persist runs, so the
  // settings are never saved mid-check.
  if(checkForUpdates)
  {await _gate.WaitAsync();try{persist();}finally{_gate.Release();}}
  else persist();
  Changed?.Invoke();
  // The gate is released by now, so this check can take it unless another operation got there
  // first.
  if(checkForUpdates)await CheckAsync().ConfigureAwait(false);
 }
 internal async Task CheckAsync(CancellationToken cancellation=default,bool automatic=false)
 {
  // A zero timeout returns false at once when the gate is held, so overlapping calls are dropped,
  // not queued. The linked source lets either the caller's token or a preference change stop this
  // run.
  if(!await _gate.WaitAsync(0).ConfigureAwait(false))return;using var operation=CancellationTokenSource.CreateLinkedTokenSource(cancellation);
  if(automatic)lock(automaticCheckGate)pendingAutomaticCheck=operation;
  cancellation=operation.Token;
  try{cancellation.ThrowIfCancellationRequested();
   if(!_backend.Configured){Set(AutomaticUpdateState.Unconfigured,"Automatic updates are not configured. No online check or download has been performed.");return;}
   Set(AutomaticUpdateState.Checking,"Checking the selected update channel…");
   if(!await _backend.CheckAsync(cancellation).ConfigureAwait(false))
   {Set(AutomaticUpdateState.Current,"No newer release is published on this channel.");return;}
   Set(AutomaticUpdateState.Downloading,"Downloading and verifying the update in the background. Keep browsing.");
   await _backend.DownloadAsync(cancellation).ConfigureAwait(false);
   Set(AutomaticUpdateState.Ready,"Verified update ready. Save your work, then choose Restart to update.");
  }
  catch(OperationCanceledException){Set(AutomaticUpdateState.Cancelled,"Update cancelled. Your installed browser is unchanged. You can retry.");}
  catch(Exception e){Set(AutomaticUpdateState.Failed,"Update failed safely. Your installed browser is unchanged. "+e.Message);}  finally{
   // Clears the slot only if it still holds this run's source, so another registration is left in
   // place.
   lock(automaticCheckGate)if(ReferenceEquals(pendingAutomaticCheck,operation))pendingAutomaticCheck=null;
   _gate.Release();}
 }
 internal async Task RestartAsync(CancellationToken cancellation=default)
 {
  // Returning here still releases the gate in finally.
  if(!await _gate.WaitAsync(0).ConfigureAwait(false))return;try{cancellation.ThrowIfCancellationRequested();if(State!=AutomaticUpdateState.Ready)return;
   await _backend.PrepareRestartAsync(cancellation).ConfigureAwait(false);
   _backend.Restart();Set(AutomaticUpdateState.Restarting,"Update helper started. Close Lorrolix when your work is saved; it will update and reopen this profile.");
  }catch(OperationCanceledException){Set(AutomaticUpdateState.Cancelled,"Restart cancelled. Lorrolix remains open.");}
  catch(Exception e){Set(AutomaticUpdateState.Failed,"Could not prepare the update. Lorrolix remains open. "+e.Message);}finally{_gate.Release();}
 }
}
