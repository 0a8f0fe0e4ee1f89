namespace Lorrolix.Shell;

/// <summary>How an owned question relates to its caller.</summary>
internal enum MessageBoxPlacement
{
    /// <summary>Modal over its owner; the caller waits for the answer.</summary>
    Wait,
}
