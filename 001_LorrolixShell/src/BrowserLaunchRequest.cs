/*
 * Turns command-line arguments or a relaunch switch map into one launch request with an action, an
 * optional profile and a target. The argument overload collects "--lorrolix-" switches, adds a
 * positional address as the URL, and passes the map to the dictionary overload. That overload
 * tries notification, URL, destination and task in turn. Ambiguous input falls back to a plain
 * activation, and ParseRelaunch turns a relaunch that carries only a profile into a new window.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lorrolix.Shell;

/// <summary>
/// IsValidProfile is false when a profile switch was rejected, or was present at all in an
/// ambiguous launch.
/// </summary>
internal sealed record BrowserLaunchRequest(
    BrowserLaunchAction Action,
    string? DestinationId = null,
    string? ProfileId = null,
    bool IsValidProfile = true,
    string? NoticeAction = null,
    string? Url = null)
{
    public static BrowserLaunchRequest Parse(IEnumerable<string> arguments)
    {
        // Copied once because the list is read again for the positional address and the profile
        // check.
        var argumentList = arguments.ToArray();
        var switches = new Dictionary<string, string>(StringComparer.Ordinal);
        var duplicateControl = false;
        foreach (var argument in argumentList)
        {
            if (!argument.StartsWith("--lorrolix-", StringComparison.Ordinal))
            {
                continue;
            }

            var equals = argument.IndexOf('=');
            // Keys drop the leading "--", e.g. "--lorrolix-open=x" gives "lorrolix-open". A switch
            // without '=' or a repeated key marks the launch as ambiguous; the first value stays.
            if (equals < 0 || !switches.TryAdd(argument[2..equals], argument[(equals + 1)..]))
            {
                duplicateControl = true;
            }
        }

        // A positional address is used only when no explicit lorrolix-url switch was given.
        if (!switches.ContainsKey("lorrolix-url")
            && ExternalLaunch.FromPositional(argumentList) is { } externalUrl)
        {
            switches["lorrolix-url"] = externalUrl;
        }

        var request = Parse(switches);
        // An ambiguous launch only activates and drops any destination, while Url, NoticeAction
        // and ProfileId carry over unchanged.
        return duplicateControl
            ? request with
            {
                Action = BrowserLaunchAction.Activate,
                DestinationId = null,
                IsValidProfile = !argumentList.Any(argument => argument.StartsWith("--lorrolix-profile", StringComparison.Ordinal)),
            }
            : request;
    }

    public static BrowserLaunchRequest Parse(IReadOnlyDictionary<string, string> switches)
    {
        string? profileId = null;
        // The literal "default" leaves ProfileId null, as if no profile switch were given.
        if (switches.TryGetValue("lorrolix-profile", out var profileArgument) && profileArgument != "default")
        {
            // Only a dashless 32-hex-digit GUID is accepted; a malformed or empty GUID returns an
            // invalid-profile activation and ignores every other switch.
            if (!System.Guid.TryParseExact(profileArgument, "N", out var parsedProfile) || parsedProfile == System.Guid.Empty)
            {
                return new(BrowserLaunchAction.Activate, IsValidProfile: false);
            }

            // Re-formatting normalizes the value, e.g. uppercase hex becomes lowercase.
            profileId = parsedProfile.ToString("N");
        }

        // A notification takes precedence over the URL, destination and task checks, but only with
        // a well-formed notice id and one of the four known actions.
        if (switches.TryGetValue("lorrolix-notice", out var noticeArgument)
            && System.Guid.TryParseExact(noticeArgument, "N", out _)
            && switches.TryGetValue("lorrolix-notice-action", out var noticeAction)
            && noticeAction is "open" or "folder" or "watch" or "downloads")
        {
            return new(
                BrowserLaunchAction.Notification,
                DestinationId: noticeArgument,
                ProfileId: profileId,
                NoticeAction: noticeAction);
        }

        // A URL opens only when no task or destination switch is present and
        // ExternalLaunch.Normalize returns a value.
        if (!switches.ContainsKey("lorrolix-task")
            && !switches.ContainsKey("lorrolix-open")
            && switches.TryGetValue("lorrolix-url", out var externalUrl)
            && ExternalLaunch.Normalize(externalUrl) is { } normalizedUrl)
        {
            return new(
                BrowserLaunchAction.OpenUrl,
                ProfileId: profileId,
                Url: normalizedUrl);
        }

        // When both a destination and a task switch are present, neither is used and the request
        // ends as a plain activation.
        if (switches.TryGetValue("lorrolix-open", out var destinationArgument)
            && System.Guid.TryParseExact(destinationArgument, "N", out _)
            && !switches.ContainsKey("lorrolix-task"))
        {
            return new(BrowserLaunchAction.OpenDestination, DestinationId: destinationArgument, ProfileId: profileId);
        }

        // Unknown task names also give Activate, e.g. lorrolix-task=foo.
        var action = switches.TryGetValue("lorrolix-task", out var task) && !switches.ContainsKey("lorrolix-open")
            ? task switch
            {
                "new-window" => BrowserLaunchAction.NewWindow,
                "new-private-window" => BrowserLaunchAction.NewPrivateWindow,
                "new-tab" => BrowserLaunchAction.NewTab,
                "settings" => BrowserLaunchAction.Settings,
                "activate-profile" => BrowserLaunchAction.ActivateProfile,
                _ => BrowserLaunchAction.Activate,
            }
            : BrowserLaunchAction.Activate;
        // A profile switch on its own yields an activation for that profile.
        return new(action, ProfileId: profileId);
    }

    /// <summary>
    /// A plain start, a new window or a profile activation opens its first window on the saved
    /// session; CreateBrowserWindow restores only while startup behavior is "restore".
    /// </summary>
    public bool RestoresSession => Action is BrowserLaunchAction.Activate or BrowserLaunchAction.NewWindow
        or BrowserLaunchAction.ActivateProfile;

    /// <summary>
    /// A relaunch that carries only a valid profile identity becomes a new-window request;
    /// any other control switch keeps the result of Parse.
    /// </summary>
    public static BrowserLaunchRequest ParseRelaunch(IReadOnlyDictionary<string, string> switches)
    {
        // An invalid profile blocks the upgrade, and so does any other lorrolix- key, including a
        // URL.
        var request = Parse(switches);
        return request.IsValidProfile
            && !switches.Keys.Any(key => key.StartsWith("lorrolix-", StringComparison.Ordinal) && key != "lorrolix-profile")
            ? request with { Action = BrowserLaunchAction.NewWindow }
            : request;
    }
}
