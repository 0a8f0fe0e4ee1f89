/*
 * Holds the automatic-update settings: a record of stable and preview feed addresses, a manifest
 * public key and two SHA-256 hashes, built once as a static property, plus a channel preference
 * record and a rule for when music discovery may poll.
 */
using System;

namespace Lorrolix.Shell
{
    /// <summary>Stable and preview automatic update chains.</summary>
    internal sealed record AutomaticUpdateConfiguration(
        Uri Stable,
        Uri Preview,
        string ManifestPublicKeyPem,
        string PublisherCertificateSha256,
        string HelperSha256);

    internal static partial class AutomaticUpdateDeployment
    {
        internal const string UnsignedPublisher =
            "0000000000000000000000000000000000000000000000000000000000000000";

        /// <summary>
        /// Null whenever AppEdition.IsSeparate is true, so readers must check for null before using
        /// the feeds.
        /// </summary>
        internal static AutomaticUpdateConfiguration Configuration { get; } =
            AppEdition.IsSeparate ? null : new(
                new Uri(StableFeed),
                new Uri(PreviewFeed),
                ManifestPublicKey,
                UnsignedPublisher,
                "3550110B89D723A5672F5C9F2AC86B6310408F13B2ED48B88DE9A913A02946AA");
    }

    /// <summary>Automatic-update preference.</summary>
    internal sealed record AutomaticUpdatePreferences(
        string Channel = "stable",
        bool Automatic = true);

    /// <summary>Decides whether background music discovery may poll.</summary>
    internal static class AutomaticBackgroundPolicy
    {
        internal static bool PollMusicDiscovery(
            bool enabled, bool visible, bool active,
            bool minimized, bool hasAudioCandidate, bool hasController)
        {
            // Polling needs all six conditions at once; for example, an enabled, visible, active
            // window with an audio candidate still returns false while a controller is attached.
            return enabled && visible && active && !minimized
                && hasAudioCandidate && !hasController;
        }
    }
}
