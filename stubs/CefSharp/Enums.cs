// Stands in for CefSharp's enums: only the names the shell uses, with values of the stand-in's own.
namespace CefSharp
{
    /// <summary>
    /// In this stub Back is 1 and UserFirst is 1000, whereas CefSharp numbers Back 100 and
    /// UserFirst 26500.
    /// </summary>
    public enum CefMenuCommand
    {
        Back = 1, Forward, Reload, ReloadNoCache, StopLoad, Undo, Redo, Cut, Copy, Paste, Delete, SelectAll, Find, Print, ViewSource,
        UserFirst = 1000
    }

    [Flags]
    public enum CefEventFlags { None = 0, ShiftDown = 1, ControlDown = 2, AltDown = 4, CommandDown = 8 }

    public enum CefErrorCode { Aborted }

    public enum CefTerminationStatus { }

    public enum WindowOpenDisposition { NewForegroundTab, NewBackgroundTab, NewPopup, NewWindow }

    /// <summary>The low byte holds the source; the qualifiers are bits above it.</summary>
    [Flags]
    public enum TransitionType
    {
        /// <summary>
        /// In this stub FormSubmit is 2 and Reload is 3, whereas CEF gives them 7 and 8 and places
        /// its qualifier bits much higher.
        /// </summary>
        LinkClicked = 0, Explicit = 1, FormSubmit = 2, Reload = 3, SourceMask = 0xFF,
        ForwardBack = 0x100, ClientRedirect = 0x200, ServerRedirect = 0x400
    }

    public enum ResourceType
    {
        MainFrame, SubFrame, Stylesheet, Script, Image, FontResource, Object, PluginResource, Media, Worker, SharedWorker,
        Favicon, Xhr, Ping, ServiceWorker, CspReport
    }

    public enum CefReturnValue { Cancel, Continue }

    public enum KeyType { RawKeyDown, Char }

    public enum FilterStatus { NeedMoreData, Done }

    [Flags]
    public enum PermissionRequestType { Geolocation = 1, Notifications = 2, CameraStream = 4, MicStream = 8 }

    public enum PermissionRequestResult { Accept, Deny }

    [Flags]
    public enum MediaAccessPermissionType { None = 0, DeviceAudioCapture = 1, DeviceVideoCapture = 2 }

    public enum LogSeverity { Warning }

    public enum MenuItemType { Separator, SubMenu }

    public enum PaintElementType { View }
}

namespace CefSharp.Enums
{
    public enum ResultCode { NormalExitProcessNotified }
    public enum ContentSettingTypes { Geolocation, Notifications, MediaStreamMic, MediaStreamCamera }
    public enum ContentSettingValues { Default }
}
