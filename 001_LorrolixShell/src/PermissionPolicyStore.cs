/*
 * Enumerates site permission kinds, the decision held for each, and the answers a permission
 * prompt can give.
 */
namespace Lorrolix.Shell;

internal enum SitePermission
{
    Camera,
    Microphone,
    Location,
    Notifications,
}

internal enum PermissionDecision
{
    Ask,
    Allow,
    Block,
}

internal enum PermissionPromptAnswer
{
    AllowOnce,
    BlockOnce,
    NeverAllow,
}
