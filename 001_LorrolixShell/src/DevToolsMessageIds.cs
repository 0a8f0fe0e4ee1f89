/*
 * Recognises a DevTools error whose message reports a generated message ID that differs from the
 * returned one, and tries to resync. It parses both IDs, then draws the difference from the
 * browser host's ID counter. SendAsync repeats the send after each successful resync.
 */
using System.Text.RegularExpressions;
using CefSharp;
using CefSharp.DevTools;
namespace Lorrolix.Shell;
internal static partial class DevToolsMessageIds {
    [GeneratedRegex("Generated MessageId (\\d+) doesn't match returned Message Id (\\d+)")]
    private static partial Regex Mismatch();
    internal static bool IsMismatch(Exception error) =>
        error is DevToolsClientException && Mismatch().IsMatch(error.Message);
    // Recover only an exact producer/consumer message ID mismatch;
    // unrelated DevTools failures remain caller-visible.
    internal static async Task<T> SendAsync<T>(IBrowser? browser, Func<Task<T>> send) {
        // Attempts 0 to 2 may heal and retry; on the fourth call the filter is false and the error
        // propagates.
        for(int attempt = 0;; attempt++) {
            try {return await send().ConfigureAwait(false);}
            catch(Exception error) when(attempt < 3 && TryHeal(browser, error)) {}
        }
    }
    internal static bool TryHeal(IBrowser? browser, Exception error) {
        if(browser == null || browser.IsDisposed || error is not DevToolsClientException)return false;
        var match = Mismatch().Match(error.Message);
        if(!match.Success
            || !int.TryParse(match.Groups[1].Value, out int producer)
            || !int.TryParse(match.Groups[2].Value, out int consumer))return false;
        // For IDs 10 and 7 the delta is 3. A zero, negative or over-4096 gap is not healed, and
        // the long keeps the subtraction from overflowing.
        long delta = (long)producer - consumer;
        if(delta <= 0 || delta > 4096)return false;
        try {
            var host = browser.GetHost();
            for(long i = 0; i < delta; i++)host.GetNextDevToolsMessageId();
            return true;
        } catch(Exception) {return false;}
    }
}
