/*
 * Converts release versions to hundredths and display text, derives the installed version and
 * release name from assembly metadata, and builds release notes from bundled JSON. FromBundled
 * checks the document's shape, error and version, then reads an optional summary object through
 * ReadList, ReadChapters and ReadText. Every string passes through Clean, which trims it, rejects
 * control characters and caps its length. Whenever the notes are unusable, the installed version
 * and name are kept and a summary marked unavailable carries the reason.
 */
using System;
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Numerics;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CefSharp;
using CefSharp.Wpf;
using Windows.UI.Notifications;
using Microsoft.Win32;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Lorrolix.Shell
{
    internal static class ReleaseVersion
    {
        internal static int Hundredths(decimal version)
        {
            // Rejects negatives, values above 10000 and anything finer than hundredths: 1.25 gives
            // 125, but 1.255 times 100 is 125.5, which differs from its truncation, so it throws.
            if (version < 0m || version > 10000m || version * 100m != decimal.Truncate(version * 100m))
            {
                throw new ArgumentException("Release versions must be nonnegative integer hundredths.");
            }

            // The check above guarantees an exact whole number no larger than 1000000, so this
            // conversion cannot round or overflow.
            return decimal.ToInt32(version * 100m);
        }

        /// <summary>
        /// Always shows two decimals regardless of culture, e.g. 3.1 becomes "3.10".
        /// </summary>
        internal static string Display(decimal version) =>
            version.ToString("0.00", CultureInfo.InvariantCulture);

        /// <summary>
        /// Number is always digits, a dot and digits, so this parse succeeds, e.g. "0.72" becomes
        /// 0.72.
        /// </summary>
        internal static decimal Installed => decimal.Parse(ReleaseInfo.Number, CultureInfo.InvariantCulture);
    }

    internal static class ReleaseInfo
    {
        private static readonly Assembly Assembly = typeof(App).Assembly;
        /// <summary>
        /// Falls back to 0.72 when the assembly name carries no version.
        /// </summary>
        private static readonly Version Version = Assembly.GetName().Version ?? new Version(0, 72);
        /// <summary>
        /// Minor is padded to two digits (2.5 gives "2.05"), except from major 3 up with minor 0,
        /// which gives "3.0".
        /// </summary>
        internal static string Number => Version.Major.ToString(CultureInfo.InvariantCulture)
            + "." + Version.Minor.ToString(Version.Major >= 3 && Version.Minor == 0 ? "D1" : "D2", CultureInfo.InvariantCulture);
        /// <summary>
        /// Takes the first AssemblyMetadata entry keyed "ReleaseName", defaulting when none exists
        /// or its value is null.
        /// </summary>
        internal static string Name => Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == "ReleaseName")?.Value ?? "Toolbar Cleanup";
        /// <summary>
        /// Only the names alpha and beta are appended, e.g. "0.72-beta"; any other name is left
        /// out.
        /// </summary>
        internal static string Short => Name is "alpha" or "beta"
            ? Number + "-" + Name
            : Number;
        /// <summary>
        /// Named releases read like "0.72 - Toolbar Cleanup", while alpha and beta fall back to
        /// Short.
        /// </summary>
        internal static string DisplayVersion => Name is "alpha" or "beta"
            ? Short
            : Number + " - " + Name;
    }

    internal sealed record ReleaseChapter(string Title, string Text, string[] Points, string Scene);

    /// <summary>
    /// Version and Name are always the installed values; DisplayVersion comes from the notes, and
    /// IsAvailable is false with Error set when the notes cannot be used.
    /// </summary>
    internal sealed record ReleaseSummary(
        string Version,
        string Name,
        string DisplayVersion,
        string[] NewFeatures,
        string[] Fixes,
        string[] Removed,
        string[] NextPlans,
        bool IsAvailable,
        string? Error)
    {
        /// <summary>
        /// Substituted as the only next-plans entry whenever none are read, including in
        /// unavailable summaries.
        /// </summary>
        internal const string NoPlans = "No plans yet :( check our GitHub or website for more roadmap plans <3";
        internal const string FeaturesHeading = "Here is what’s new";
        internal const string FixesHeading = "Here is what we fixed";
        internal const string RemovedHeading = "Here is what we removed";
        internal const string PlansHeading = "Here is our plan for the next update";

        /// <summary>
        /// Stays empty unless the bundled summary object supplies chapters.
        /// </summary>
        public ReleaseChapter[] Chapters { get; init; } = Array.Empty<ReleaseChapter>();

        public string Header => "The " + DisplayVersion + " Update is Here!";

        /// <summary>
        /// Unlike DisplayVersion, always joins the version and name, even for alpha or beta builds.
        /// </summary>
        public string CurrentBuild => Version + " - " + Name;

        internal static ReleaseSummary FromBundled(JsonElement document, string installedVersion, string installedName)
        {
            // Unavailable result: the installed version doubles as the display version, lists are
            // empty except NoPlans, and the message becomes Error.
            ReleaseSummary Missing(string message) => new(installedVersion, installedName, installedVersion,
                Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(), new[] { NoPlans }, false, message);
            if (document.ValueKind != JsonValueKind.Object)
            {
                return Missing("Bundled release notes are unavailable.");
            }

            // A non-empty error string, capped at 1200 characters, wins over any notes in the
            // document.
            string? documentError = ReadText(document, "error", 1200);
            if (documentError is { Length: > 0 })
            {
                return Missing(documentError);
            }

            // A missing or unreadable version is tolerated; a readable one must equal the
            // installed version numerically or be unparsable-rejected by SameVersion.
            string? documentVersion = ReadText(document, "version", 32);
            if (documentVersion is not null && !SameVersion(documentVersion, installedVersion))
            {
                return Missing("The bundled notes describe another version. Release notes for this build are unavailable.");
            }

            // Without a summary object, top-level "highlights" become the new features and the
            // other lists stay empty.
            bool hasSummary = document.TryGetProperty("summary", out JsonElement summary) && summary.ValueKind == JsonValueKind.Object;
            string? vision = hasSummary ? ReadText(summary, "displayVersion", 32) : null;
            // The notes' display text is kept as written when numerically equal, so "0.720" is
            // shown for installed "0.72".
            if (vision is null || !SameVersion(vision, installedVersion))
            {
                vision = installedVersion;
            }

            string[] newFeatures = hasSummary ? ReadList(summary, "newFeatures") : ReadList(document, "highlights");
            string[] fixes = hasSummary ? ReadList(summary, "fixes") : Array.Empty<string>();
            string[] removed = hasSummary ? ReadList(summary, "removed") : Array.Empty<string>();
            string[] plans = hasSummary ? ReadList(summary, "nextPlans") : Array.Empty<string>();
            return new ReleaseSummary(
                installedVersion,
                installedName,
                vision,
                newFeatures,
                fixes,
                removed,
                plans.Length == 0 ? new[] { NoPlans } : plans,
                true,
                null)
            { Chapters = hasSummary ? ReadChapters(summary) : Array.Empty<ReleaseChapter>() };
        }

        /// <summary>
        /// AllowDecimalPoint alone rejects signs, spaces and separators, so "-1" never matches;
        /// "1.5" matches "1.50" because decimals compare by value.
        /// </summary>
        private static bool SameVersion(string left, string right) =>
            decimal.TryParse(left, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal first) &&
            decimal.TryParse(right, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal second) &&
            first >= 0m && first <= 10000m && first == second;

        private static string? ReadText(JsonElement element, string name, int maximum)
        {
            // Missing properties and non-string values both yield null.
            if (!element.TryGetProperty(name, out JsonElement text) || text.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            return Clean(text.GetString(), maximum);
        }

        private static string? Clean(string? text, int maximum)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            string value = text.Trim();
            // One disallowed control character rejects the whole value rather than stripping it;
            // tabs and line breaks are allowed.
            if (value.Any(character => char.IsControl(character) && character is not '\t' and not '\n' and not '\r'))
            {
                return null;
            }

            // Keeps the first maximum characters, e.g. a 70-character title is cut to 60.
            return value.Length <= maximum ? value : value[..maximum];
        }

        /// <summary>
        /// Keeps at most 18 chapters; non-objects and items without a usable title are skipped,
        /// text defaults to empty and scene to "read".
        /// </summary>
        private static ReleaseChapter[] ReadChapters(JsonElement element)
        {
            if (!element.TryGetProperty("chapters", out JsonElement chapters) || chapters.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<ReleaseChapter>();
            }

            var cleaned = new System.Collections.Generic.List<ReleaseChapter>();
            foreach (JsonElement item in chapters.EnumerateArray())
            {
                // Checked before each item so only kept chapters count toward the limit of 18.
                if (cleaned.Count == 18)
                {
                    break;
                }

                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                string? title = ReadText(item, "title", 60);
                if (title is null)
                {
                    continue;
                }

                cleaned.Add(new ReleaseChapter(
                    title,
                    ReadText(item, "text", 600) ?? "",
                    ReadList(item, "points"),
                    ReadText(item, "scene", 16) ?? "read"));
            }

            return cleaned.ToArray();
        }

        /// <summary>
        /// Returns at most 30 cleaned strings of up to 1200 characters; non-strings and values
        /// Clean rejects are skipped without counting.
        /// </summary>
        private static string[] ReadList(JsonElement element, string name)
        {
            if (!element.TryGetProperty(name, out JsonElement list) || list.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<string>();
            }

            var cleaned = new System.Collections.Generic.List<string>();
            foreach (JsonElement item in list.EnumerateArray())
            {
                if (cleaned.Count == 30)
                {
                    break;
                }

                if (item.ValueKind != JsonValueKind.String)
                {
                    continue;
                }

                string? text = Clean(item.GetString(), 1200);
                if (text is not null)
                {
                    cleaned.Add(text);
                }
            }

            return cleaned.ToArray();
        }
    }
}
