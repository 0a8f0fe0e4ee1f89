namespace Lorrolix.Shell;

/// <summary>What a tab is transferring, as its activity display names it.</summary>
internal enum TransferKind
{
    Navigation,
}
