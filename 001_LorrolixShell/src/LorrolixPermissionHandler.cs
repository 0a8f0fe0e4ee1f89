/*
 * Decides CefSharp media-access and permission-prompt requests. Each request's flags become
 * SitePermission values, which are checked against a SitePermissionStore, and the prompt delegate
 * is asked when the stored decisions are not all Allow. Resolve gives each request a 60-second
 * cancellation source, tracked in pending, and starts an async completion. That completion runs
 * DecideAsync, invokes the continuation on the CEF UI thread, and then disposes the callback and
 * drops the tracking entries. The navigation version captured at request time must still match at
 * every check, so navigating mid-request yields a denial.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CefSharp;
using CefSharp.Handler;

namespace Lorrolix.Shell
{
	internal sealed class LorrolixPermissionHandler : PermissionHandler, IDisposable
	{
		private SitePermissionStore permissionStore;
		private string scope;
		private BrowserPurpose browserPurpose;
		private Func<string, string, SitePermission[], CancellationToken, Task<PermissionPromptAnswer>> promptAsync;
		private Func<long> currentNavigation;
		/// <summary>
		/// Keyed by the serial id from Resolve; each entry is removed in CompleteAsync's finally
		/// block.
		/// </summary>
		private readonly ConcurrentDictionary<long, CancellationTokenSource> pending;
		private long serial;
		/// <summary>
		/// Nonzero once Dispose runs; it is read both before and after each await.
		/// </summary>
		private int retired;
		/// <summary>
		/// Filled only for OnShowPermissionPrompt, keyed by CEF's prompt id, so a dismissal can
		/// find and cancel the matching request.
		/// </summary>
		private readonly ConcurrentDictionary<ulong, PendingPrompt> prompts;

		public LorrolixPermissionHandler(SitePermissionStore store,string privateScope,BrowserPurpose purpose,
			Func<string,string,SitePermission[],CancellationToken,Task<PermissionPromptAnswer>> prompt,
			Func<long> navigationVersion)
		{
			permissionStore = store;
			scope = privateScope;
			browserPurpose = purpose;
			promptAsync = prompt;
			currentNavigation = navigationVersion;
			pending=new();
			prompts=new();
		}

		internal void CancelPending()
		{
			// A source can be disposed by a completing request between enumeration and Cancel,
			// hence the swallowed ObjectDisposedException.
			foreach(CancellationTokenSource source in pending.Values)
			{
				try{source.Cancel();}
				catch(ObjectDisposedException){}
			}
		}

		public void Dispose()
		{
			Interlocked.Exchange(ref retired,1);
			CancelPending();
		}

		private async Task<bool> DecideAsync(string top,string requester,SitePermission[] permissions,long version,CancellationToken token)
		{
			// An empty array, which the callers produce for unsupported flags, denies without
			// touching the store.
			if(browserPurpose==BrowserPurpose.Watch || Volatile.Read(ref retired)!=0 || currentNavigation()!=version || permissions.Length==0)
			{
				return false;
			}
			// Captured before the awaited reads, so a store change during the lookup or the prompt
			// voids an Allow.
			long revision=permissionStore.Revision;
			PermissionDecision[] before=await Task.Run(()=>
				permissions.Select(p=>permissionStore.Get(top,requester,p,scope)).ToArray(),token);
			// One Block denies the whole set, e.g. [Allow, Block] gives false.
			if(before.Contains(PermissionDecision.Block))
			{
				return false;
			}
			if(before.All(d=>d==PermissionDecision.Allow))
			{
				return permissionStore.Revision==revision && !token.IsCancellationRequested && currentNavigation()==version && Volatile.Read(ref retired)==0;
			}
			// At least one permission is neither Allow nor Block here, so the whole set goes to
			// the prompt.
			PermissionPromptAnswer answer=await promptAsync(top,requester,permissions,token);
			// NeverAllow stores Block for every requested permission. CancellationToken.None keeps
			// a token cancelled meanwhile from stopping Task.Run before the write.
			if(answer==PermissionPromptAnswer.NeverAllow)
			{
				await Task.Run(()=>
				{
					foreach(SitePermission p in permissions)
					{
						permissionStore.Set(top,requester,p,PermissionDecision.Block,scope);
					}
				},CancellationToken.None);
				return false;
			}
			// AllowOnce grants without writing to the store; any other answer denies.
			return answer==PermissionPromptAnswer.AllowOnce && permissionStore.Revision==revision
				&& !token.IsCancellationRequested && currentNavigation()==version && Volatile.Read(ref retired)==0;
		}

		private void Resolve(string topAddress,string requestingAddress,SitePermission[] permissions,
			Action<bool> continuation,IDisposable callbackOwner,ulong? promptId=null)
		{
			// A null origin skips DecideAsync, leaving allow false.
			string top=SitePermissionStore.Origin(topAddress),requester=SitePermissionStore.Origin(requestingAddress);
			long version=currentNavigation(),id=Interlocked.Increment(ref serial);
			// After 60 seconds the token cancels, which turns the outcome into a denial.
			CancellationTokenSource token=new(TimeSpan.FromSeconds(60));
			pending[id]=token;
			if(promptId.HasValue) prompts[promptId.Value]=new PendingPrompt(token);
			// Discarded deliberately; CompleteAsync logs its own failures rather than throwing.
			_=CompleteAsync();

			async Task CompleteAsync()
			{
				try
				{
					bool allow=false;
					try{ if(top!=null && requester!=null)
						allow=await DecideAsync(top,requester,permissions,version,token.Token);}
					catch(Exception e){CrashLog.Write("Permission request denied",null,e.GetType().Name);}
					// Cancellation and navigation are re-checked here as the last gate before
					// answering CEF.
					try{ await Cef.UIThreadTaskFactory.StartNew(()=>
						continuation(allow && !token.IsCancellationRequested && currentNavigation()==version));}
					catch(Exception e){CrashLog.Write("Permission continuation unavailable",null,e.GetType().Name);}
				}
				finally
				{
					// Runs even when the decision or the continuation threw, so the CEF callback
					// is always released.
					try{callbackOwner.Dispose();}
					catch(Exception e){CrashLog.Write("Permission callback cleanup",null,e.GetType().Name);}
					if(promptId.HasValue) prompts.TryRemove(promptId.Value,out _);
					pending.TryRemove(id,out _);
					token.Dispose();
				}
			}
		}

		private sealed class PendingPrompt
		{
			internal readonly CancellationTokenSource Token;
			internal int Dismissed;
			public PendingPrompt(CancellationTokenSource token){Token=token;}
		}

		protected override bool OnRequestMediaAccessPermission(IWebBrowser view,IBrowser browser,IFrame frame,
			string origin,MediaAccessPermissionType requested,IMediaAccessCallback callback)
		{
			MediaAccessPermissionType supported=MediaAccessPermissionType.DeviceAudioCapture|MediaAccessPermissionType.DeviceVideoCapture;
			List<SitePermission> caps=new();
			if((requested&MediaAccessPermissionType.DeviceAudioCapture)!=0) caps.Add(SitePermission.Microphone);
			if((requested&MediaAccessPermissionType.DeviceVideoCapture)!=0) caps.Add(SitePermission.Camera);
			using IFrame target=browser.MainFrame;
			string top=target.Url;
			// Any flag outside audio and video capture empties the list, forcing a denial.
			Resolve(top,origin,(requested&~supported)!=0?Array.Empty<SitePermission>():caps.ToArray(),
				allow=>{ if(!browser.IsDisposed) callback.Continue(allow?requested:MediaAccessPermissionType.None); },callback);
			return true;
		}

		protected override bool OnShowPermissionPrompt(IWebBrowser view,IBrowser browser,ulong id,string origin,
			PermissionRequestType requested,IPermissionPromptCallback callback)
		{
			PermissionRequestType supported=PermissionRequestType.Geolocation|PermissionRequestType.Notifications
				|PermissionRequestType.CameraStream|PermissionRequestType.MicStream;
			List<SitePermission> caps=new();
			if((requested&PermissionRequestType.Geolocation)!=0) caps.Add(SitePermission.Location);
			if((requested&PermissionRequestType.Notifications)!=0) caps.Add(SitePermission.Notifications);
			if((requested&PermissionRequestType.CameraStream)!=0) caps.Add(SitePermission.Camera);
			if((requested&PermissionRequestType.MicStream)!=0) caps.Add(SitePermission.Microphone);
			using IFrame frame=browser.MainFrame;
			Resolve(frame.Url,origin,(requested&~supported)!=0?Array.Empty<SitePermission>():caps.ToArray(),
				allow=>{
					// Skips Continue when CEF already dismissed the prompt or its entry is gone.
					if(!browser.IsDisposed && prompts.TryGetValue(id,out PendingPrompt p) && Volatile.Read(ref p.Dismissed)==0)
					{
						callback.Continue(allow?PermissionRequestResult.Accept:PermissionRequestResult.Deny);
					}
				},callback,id);
			return true;
		}

		protected override void OnDismissPermissionPrompt(IWebBrowser view,IBrowser browser,
			ulong id,PermissionRequestResult result)
		{
			if(prompts.TryGetValue(id,out PendingPrompt p))
			{
				// Dismissed is set before Cancel, so a continuation racing the cancellation still
				// sees it.
				Interlocked.Exchange(ref p.Dismissed,1);
				try{p.Token.Cancel();}
				catch(ObjectDisposedException){}
			}
		}
	}
}
