namespace Lorrolix.Shell;

/// <summary>A message a bundled page posted, as JSON text for LorrolixControlMessage.Parse.</summary>
internal sealed record SharedBrowserMessage(string Text);
