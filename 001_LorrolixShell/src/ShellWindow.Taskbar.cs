using Microsoft.Win32;
using System.Windows;

namespace Lorrolix.Shell;

/// <summary>
/// A destination the taskbar should offer.
/// </summary>
internal sealed record TaskbarDestination(string Id, string Url, string Title);
