/*
 * Enumerates playback actions: transport controls, repeat, volume and mute toggling.
 */
namespace Lorrolix.Shell;

internal enum MusicPlaybackAction
{
    Toggle,
    Stop,
    Previous,
    Next,
    Repeat,
    Volume,
    ToggleMute,
}
