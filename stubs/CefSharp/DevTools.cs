// Stands in for CefSharp.DevTools: each domain call completes at once with an empty result, and no event is ever raised.
#nullable disable
#pragma warning disable CS0067 // no engine is behind the stand-in, so its DevTools events are never raised
namespace CefSharp.DevTools
{
    public class DevToolsClient : IDisposable
    {
        public Page.PageClient Page { get; } = new();
        public Runtime.RuntimeClient Runtime { get; } = new();
        public Fetch.FetchClient Fetch { get; } = new();
        public Network.NetworkClient Network { get; } = new();
        public Emulation.EmulationClient Emulation { get; } = new();
        public Memory.MemoryClient Memory { get; } = new();
        public WebAudio.WebAudioClient WebAudio { get; } = new();
        public Media.MediaClient Media { get; } = new();
        public Storage.StorageClient Storage { get; } = new();
        public event EventHandler<DevToolsErrorEventArgs> DevToolsEventError;
        public void Dispose() { }
    }

    public class DevToolsErrorEventArgs : EventArgs { }
    public class DevToolsClientException : Exception { }

    /// <summary>The answer to a call that returns no data; Success stays false without an engine.</summary>
    public class DevToolsMethodResponse { public bool Success { get; set; } }

    internal static class Answer
    {
        /// <summary>
        /// Every domain call ends here with a completed task holding a new default object, so no
        /// call waits or fails; in CefSharp the task completes when the browser answers the
        /// command.
        /// </summary>
        internal static Task<T> Empty<T>() where T : new() => Task.FromResult(new T());
    }
}

namespace CefSharp.DevTools.Page
{
    public class PageClient
    {
        public event EventHandler<FrameAttachedEventArgs> FrameAttached;
        public event EventHandler<FrameDetachedEventArgs> FrameDetached;
        public event EventHandler<FrameNavigatedEventArgs> FrameNavigated;
        public Task<DevToolsMethodResponse> EnableAsync() => Answer.Empty<DevToolsMethodResponse>();
        /// <summary>
        /// FrameTree comes back null, while the real call gives the page's tree with at least the
        /// main frame.
        /// </summary>
        public Task<GetFrameTreeResponse> GetFrameTreeAsync() => Answer.Empty<GetFrameTreeResponse>();
        /// <summary>
        /// Identifier comes back null, so a later RemoveScriptToEvaluateOnNewDocumentAsync is
        /// handed null.
        /// </summary>
        public Task<AddScriptToEvaluateOnNewDocumentResponse> AddScriptToEvaluateOnNewDocumentAsync(string source,
            string worldName = null, bool? includeCommandLineAPI = null, bool? runImmediately = null)
            => Answer.Empty<AddScriptToEvaluateOnNewDocumentResponse>();
        public Task<DevToolsMethodResponse> RemoveScriptToEvaluateOnNewDocumentAsync(string identifier) => Answer.Empty<DevToolsMethodResponse>();
        public Task<CreateIsolatedWorldResponse> CreateIsolatedWorldAsync(string frameId, string worldName = null, bool? grantUniversalAccess = null)
            => Answer.Empty<CreateIsolatedWorldResponse>();
        /// <summary>
        /// Both CssVisualViewport and CssContentSize come back null.
        /// </summary>
        public Task<GetLayoutMetricsResponse> GetLayoutMetricsAsync() => Answer.Empty<GetLayoutMetricsResponse>();
        /// <summary>
        /// Data comes back as an empty array rather than image bytes.
        /// </summary>
        public Task<CaptureScreenshotResponse> CaptureScreenshotAsync(CaptureScreenshotFormat? format = null, int? quality = null,
            Viewport clip = null, bool? fromSurface = null, bool? captureBeyondViewport = null, bool? optimizeForSpeed = null)
            => Answer.Empty<CaptureScreenshotResponse>();
        /// <summary>
        /// Comes back with CurrentIndex 0 and no entries, so Entries[CurrentIndex] throws; a real
        /// page history holds at least the current entry.
        /// </summary>
        public Task<GetNavigationHistoryResponse> GetNavigationHistoryAsync() => Answer.Empty<GetNavigationHistoryResponse>();
        public Task<DevToolsMethodResponse> NavigateToHistoryEntryAsync(int entryId) => Answer.Empty<DevToolsMethodResponse>();
        public Task<DevToolsMethodResponse> SetWebLifecycleStateAsync(SetWebLifecycleStateState state) => Answer.Empty<DevToolsMethodResponse>();
    }

    public class Frame
    {
        public string Id { get; set; }
        public string ParentId { get; set; }
        public string LoaderId { get; set; }
        public string Url { get; set; }
    }

    public class FrameTree { public Frame Frame { get; set; } public IList<FrameTree> ChildFrames { get; set; } }
    public class FrameAttachedEventArgs : EventArgs { public string FrameId { get; set; } public string ParentFrameId { get; set; } }
    public class FrameDetachedEventArgs : EventArgs { public string FrameId { get; set; } }
    public class FrameNavigatedEventArgs : EventArgs { public Frame Frame { get; set; } public NavigationType Type { get; set; } }
    public enum NavigationType { Navigation }
    public enum CaptureScreenshotFormat { Jpeg, Png }
    public enum SetWebLifecycleStateState { Frozen, Active }

    public class Viewport
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double Scale { get; set; }
    }

    public class VisualViewport { public double ClientWidth { get; set; } public double ClientHeight { get; set; } }
    public class Rect { public double Width { get; set; } public double Height { get; set; } }
    public class NavigationEntry { public int Id { get; set; } public string Url { get; set; } }
    public class GetFrameTreeResponse { public FrameTree FrameTree { get; set; } }
    public class AddScriptToEvaluateOnNewDocumentResponse { public string Identifier { get; set; } }
    public class CreateIsolatedWorldResponse { public int ExecutionContextId { get; set; } }
    public class GetLayoutMetricsResponse { public VisualViewport CssVisualViewport { get; set; } public Rect CssContentSize { get; set; } }
    public class CaptureScreenshotResponse { public byte[] Data { get; set; } = []; }

    public class GetNavigationHistoryResponse
    {
        public int CurrentIndex { get; set; }
        public IList<NavigationEntry> Entries { get; set; } = new List<NavigationEntry>();
    }
}

namespace CefSharp.DevTools.Runtime
{
    public class RuntimeClient
    {
        public event EventHandler<ExecutionContextCreatedEventArgs> ExecutionContextCreated;
        public event EventHandler<ExecutionContextDestroyedEventArgs> ExecutionContextDestroyed;
        public event EventHandler ExecutionContextsCleared;
        public event EventHandler<BindingCalledEventArgs> BindingCalled;
        public Task<DevToolsMethodResponse> EnableAsync() => Answer.Empty<DevToolsMethodResponse>();
        public Task<DevToolsMethodResponse> AddBindingAsync(string name, int? executionContextId = null, string executionContextName = null)
            => Answer.Empty<DevToolsMethodResponse>();
        public Task<DevToolsMethodResponse> RemoveBindingAsync(string name) => Answer.Empty<DevToolsMethodResponse>();
        /// <summary>
        /// Result comes back null beside the preset ExceptionDetails, whose ExecutionContextId is
        /// null.
        /// </summary>
        public Task<EvaluateResponse> EvaluateAsync(string expression, bool? silent = null, int? contextId = null, bool? returnByValue = null,
            bool? userGesture = null, bool? awaitPromise = null, double? timeout = null, string uniqueContextId = null)
            => Answer.Empty<EvaluateResponse>();
    }

    public class ExecutionContextDescription
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string UniqueId { get; set; }
        public object AuxData { get; set; }
    }

    public class ExecutionContextCreatedEventArgs : EventArgs { public ExecutionContextDescription Context { get; set; } }
    public class ExecutionContextDestroyedEventArgs : EventArgs { public int ExecutionContextId { get; set; } }

    public class BindingCalledEventArgs : EventArgs
    {
        public string Name { get; set; }
        public string Payload { get; set; }
        public int ExecutionContextId { get; set; }
    }

    public class RemoteObject { public object Value { get; set; } }
    public class ExceptionDetails { public int? ExecutionContextId { get; set; } }

    public class EvaluateResponse
    {
        public RemoteObject Result { get; set; }
        /// <summary>Set by default: with no page, every evaluation fails.</summary>
        public ExceptionDetails ExceptionDetails { get; set; } = new();
    }
}

namespace CefSharp.DevTools.Fetch
{
    public class FetchClient
    {
        public event EventHandler<RequestPausedEventArgs> RequestPaused;
        public Task<DevToolsMethodResponse> EnableAsync(IList<RequestPattern> patterns = null, bool? handleAuthRequests = null)
            => Answer.Empty<DevToolsMethodResponse>();
        public Task<DevToolsMethodResponse> DisableAsync() => Answer.Empty<DevToolsMethodResponse>();
        public Task<DevToolsMethodResponse> ContinueRequestAsync(string requestId) => Answer.Empty<DevToolsMethodResponse>();
    }

    public enum RequestStage { Request }

    public class RequestPattern
    {
        public string UrlPattern { get; set; }
        public Network.ResourceType? ResourceType { get; set; }
        public RequestStage? RequestStage { get; set; }
    }

    public class RequestPausedEventArgs : EventArgs
    {
        public string RequestId { get; set; }
        public string FrameId { get; set; }
        public Network.Request Request { get; set; }
    }
}

namespace CefSharp.DevTools.Network
{
    public class NetworkClient
    {
        public Task<DevToolsMethodResponse> ClearBrowserCookiesAsync() => Answer.Empty<DevToolsMethodResponse>();
        public Task<DevToolsMethodResponse> ClearBrowserCacheAsync() => Answer.Empty<DevToolsMethodResponse>();
    }

    public enum ResourceType { Document }
    public class Request { public string Url { get; set; } }
}

namespace CefSharp.DevTools.Emulation
{
    public class EmulationClient
    {
        public Task<DevToolsMethodResponse> SetDeviceMetricsOverrideAsync(int width, int height, double deviceScaleFactor, bool mobile,
            double? scale = null, int? screenWidth = null, int? screenHeight = null, int? positionX = null, int? positionY = null,
            bool? dontSetVisibleSize = null, object screenOrientation = null, Page.Viewport viewport = null, object displayFeature = null,
            object devicePosture = null)
            => Answer.Empty<DevToolsMethodResponse>();
        public Task<DevToolsMethodResponse> ClearDeviceMetricsOverrideAsync() => Answer.Empty<DevToolsMethodResponse>();
    }
}

namespace CefSharp.DevTools.Memory
{
    public enum PressureLevel { Critical }

    public class MemoryClient
    {
        public Task<DevToolsMethodResponse> SimulatePressureNotificationAsync(PressureLevel level) => Answer.Empty<DevToolsMethodResponse>();
    }
}

namespace CefSharp.DevTools.WebAudio
{
    public enum ContextType { Realtime }
    public enum ContextState { Running }

    public class BaseAudioContext
    {
        public string ContextId { get; set; }
        public ContextType ContextType { get; set; }
        public ContextState ContextState { get; set; }
    }

    public class ContextCreatedEventArgs : EventArgs { public BaseAudioContext Context { get; set; } }
    public class ContextChangedEventArgs : EventArgs { public BaseAudioContext Context { get; set; } }
    public class ContextWillBeDestroyedEventArgs : EventArgs { public string ContextId { get; set; } }

    public class WebAudioClient
    {
        public event EventHandler<ContextCreatedEventArgs> ContextCreated;
        public event EventHandler<ContextChangedEventArgs> ContextChanged;
        public event EventHandler<ContextWillBeDestroyedEventArgs> ContextWillBeDestroyed;
        public Task<DevToolsMethodResponse> EnableAsync() => Answer.Empty<DevToolsMethodResponse>();
    }
}

namespace CefSharp.DevTools.Media
{
    public class PlayerEvent { public string Value { get; set; } }
    public class PlayerProperty { public string Name { get; set; } public string Value { get; set; } }
    public class PlayerCreatedEventArgs : EventArgs { }

    public class PlayerEventsAddedEventArgs : EventArgs
    {
        public string PlayerId { get; set; }
        public IList<PlayerEvent> Events { get; set; }
    }

    public class PlayerPropertiesChangedEventArgs : EventArgs
    {
        public string PlayerId { get; set; }
        public IList<PlayerProperty> Properties { get; set; }
    }

    public class MediaClient
    {
        public event EventHandler<PlayerCreatedEventArgs> PlayerCreated;
        public event EventHandler<PlayerEventsAddedEventArgs> PlayerEventsAdded;
        public event EventHandler<PlayerPropertiesChangedEventArgs> PlayerPropertiesChanged;
        public Task<DevToolsMethodResponse> EnableAsync() => Answer.Empty<DevToolsMethodResponse>();
    }
}

namespace CefSharp.DevTools.Storage
{
    public class StorageClient
    {
        public Task<DevToolsMethodResponse> ClearDataForOriginAsync(string origin, string storageTypes) => Answer.Empty<DevToolsMethodResponse>();
    }
}

// Imported by the shell, which takes no type from it.
namespace CefSharp.DevTools.Input
{
    internal static class NamespaceAnchor { }
}
