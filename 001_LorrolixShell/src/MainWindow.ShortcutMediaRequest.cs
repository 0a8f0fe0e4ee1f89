/*
 * Bundles what one page request arriving through a CefSharp ChromiumWebBrowser carries, so
 * handlers can pass a single object around: the window, tab and browser it came from, its type,
 * its payload both as JSON text and as a keyed dictionary, and three callbacks.
 */
using System.Threading.Channels;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using CefSharp;
using CefSharp.Wpf.HwndHost;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using FormsClipboard = System.Windows.Forms.Clipboard;
using WpfPrintDialog = System.Windows.Controls.PrintDialog;
using QRCoder;

namespace Lorrolix.Shell;

public partial class MainWindow
{
    private sealed partial class ShortcutMediaRequest
    {
        public MainWindow owner;

        public BrowserTab tab;

        public ChromiumWebBrowser browser;

        public String documentId;

        public String type;

        public String json;

        public String requestId;

        public System.Collections.Generic.IDictionary<String, Object> message;

        public System.Action ghk;

        public System.Action ghl;

        public System.Action ghm;
    }
}
