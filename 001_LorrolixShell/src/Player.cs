using System.Windows;
using System.Windows.Media;
using YoutubeExplode;
using YoutubeExplode.Videos.Streams;

namespace Lorrolix.Shell;

/// <summary>
/// Plays the sound of one YouTube video for the AI Hunting agent, outside any tab, until its token
/// is cancelled or the video ends. The media player lives on the UI thread.
/// </summary>
internal sealed class Player
{
    /// <summary>The addresses played so far, newest last, when the person keeps a video history.</summary>
    private static readonly BoundedProfileStore<string> History = new("VideoHistory.json", 500, 256 * 1024, address => address.Length > 0);
    private readonly bool keepHistory;
    private readonly Action changed;

    internal Player(bool keepHistory, Action changed)
    {
        this.keepHistory = keepHistory;
        this.changed = changed;
    }

    /// <summary>Forgets the played addresses; clearing browsing data calls it.</summary>
    internal static void ClearHistory() => History.Clear();

    internal string Title { get; private set; } = "";
    internal string ChannelName { get; private set; } = "";

    /// <summary>Returns once the sound has started; cancelling the token stops and closes it.</summary>
    internal async Task PlayAsync(string address, CancellationToken token)
    {
        var youtube = new YoutubeClient();
        var video = await youtube.Videos.GetAsync(address, token);
        var manifest = await youtube.Videos.Streams.GetManifestAsync(video.Id, token);
        // MP4 audio is what Windows' media player opens without extra codecs.
        var stream = manifest.GetAudioOnlyStreams().Where(info => info.Container == Container.Mp4).TryGetWithHighestBitrate()
                     ?? manifest.GetAudioOnlyStreams().GetWithHighestBitrate();
        Title = video.Title;
        ChannelName = video.Author.ChannelTitle;
        if (keepHistory)
        {
            History.Write([.. History.Read().TakeLast(499), video.Url], History.Generation);
        }

        var dispatcher = Application.Current.Dispatcher;
        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        MediaPlayer? media = null;
        CancellationTokenRegistration stopping = default;
        await dispatcher.InvokeAsync(() =>
        {
            media = new MediaPlayer();
            media.MediaOpened += (_, _) => started.TrySetResult();
            media.MediaFailed += (_, failure) =>
            {
                Stop();
                started.TrySetException(failure.ErrorException);
            };
            media.MediaEnded += (_, _) => Stop();
            media.Open(new Uri(stream.Url));
            media.Play();
        });
        // Registered until the sound stops, so cancelling later still stops what is playing.
        stopping = token.Register(() => dispatcher.InvokeAsync(() =>
        {
            Stop();
            started.TrySetCanceled(token);
        }));
        await started.Task;
        changed();

        void Stop()
        {
            stopping.Dispose();
            if (media is null) return;
            media.Stop();
            media.Close();
            media = null;
            changed();
        }
    }
}
