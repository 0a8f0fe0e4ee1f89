/*
 * Holds the outcome of a sleep check: a yes/no flag, horizontal and vertical scroll offsets, an
 * activity revision and an optional reason.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.IO.Compression;
using System.IO.Packaging;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using CefSharp;
using CefSharp.Wpf;
using Microsoft.Win32;
using QRCoder;
using Windows.UI.Notifications;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DragEventArgs = System.Windows.DragEventArgs;
using Point = System.Windows.Point;

namespace Lorrolix.Shell;

/// <summary>
/// As a readonly record struct it is immutable and compares by value across all five members;
/// omitted arguments leave ActivityRevision at 0 and Reason null, so the first three values alone
/// build a probe.
/// </summary>
internal readonly record struct TabSleepProbe(
    bool CanSleep,
    double ScrollX,
    double ScrollY,
    long ActivityRevision = 0,
    string? Reason = null);
