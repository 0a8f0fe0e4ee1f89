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

    /// <summary>
    /// Configuration stays null when AppEdition.IsSeparate is set, so every caller must handle a
    /// null configuration before reading any channel, key or hash.
    /// </summary>
    internal static class AutomaticUpdateDeployment
    {
        internal const string UnsignedPublisher =
            "0000000000000000000000000000000000000000000000000000000000000000";

        /// <summary>
        /// The key is kept as PEM text with a newline after every line, including the footer, and
        /// is passed whole as ManifestPublicKeyPem.
        /// </summary>
        private const string ManifestPublicKey =
            "-----BEGIN PUBLIC KEY-----\n" +
            "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEA0mgJy4gxONLw2TYSDOCz\n" +
            "Zq+jucKAyPHYZjfv8JcynO6Bu1IvNgVQuV3O9OiU6/jl52SwgHDcYgjgeBagHFae\n" +
            "FDfUsBVDdlx6F1+5vjVq2h0gDmakkUKh3vDa4SmckZzoOhbqigshEHXJ+S8k8fan\n" +
            "2mrSpxAKCs7QjYOgVMxYwC7GFSafZhLDMB4e26kr9tnOk2pzu/d6s/8k0fn8HTcs\n" +
            "4qKTTyjPd8/oV4xzUDz/ZEq3K/KAJh50ViSf0atNIoJy8GBeXqhCPmSOyxHjr51r\n" +
            "3bJOTNd+tUu7Dz4jSngOa/f6um6oA69/1u8cYm0wtrC+HUTW1gqqxoOygPfWwsN2\n" +
            "pwrefcJza+qvUi+epHuA13T35s6Q1MoaYgCgRuljod/b74SAzGpGbVDUdcnqxmsr\n" +
            "ILlWWcPSUXBNxY1iM1H5X1lUJPubofbljPi83oy0v3su/MFMJbzKgyOiWkvn+LGx\n" +
            "cIGKo/1v7+2lqrB+XaDMQJm/3WzNBvuWJlpl1/pS/EJ1AgMBAAE=\n" +
            "-----END PUBLIC KEY-----\n";

        /// <summary>
        /// Arguments are positional and must follow the record's order: stable, preview, manifest
        /// key PEM, publisher SHA-256, helper SHA-256.
        /// </summary>
        internal static AutomaticUpdateConfiguration Configuration { get; } =
            AppEdition.IsSeparate ? null : new(
                new Uri("https://downloads.example/updates/stable.json"),
                new Uri("https://downloads.example/updates/preview.json"),
                ManifestPublicKey,
                UnsignedPublisher,
                "A7BC3A152737E36582C3C7556B161F77264E4BA71A6703DC673F448181BD3D80");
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
            // Polling is allowed only when all six conditions hold. A hidden, inactive or
            // minimized window, a missing audio candidate or a present controller each returns
            // false.
            return enabled && visible && active && !minimized
                && hasAudioCandidate && !hasController;
        }
    }
}
