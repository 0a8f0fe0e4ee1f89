/*
 * Downloads artwork images over HTTPS and turns them into small frozen WPF bitmaps, returning null
 * instead of throwing for network, I/O, cancellation, disposal and argument failures. LoadAsync is
 * the entry point: it calls DownloadAsync, passes the bytes to Decode and zeroes them afterwards.
 * DownloadAsync validates each URL with TryRemoteAddress, follows redirects by hand and caps size,
 * media type and time. The default handler's connect callback checks every resolved IP with
 * IsPublicAddress before a socket opens. All downloads share one HttpClient, a two-slot semaphore
 * and a lifetime token that Dispose cancels.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Lorrolix.Shell;

// Fetch linked artwork without letting a page choose the network or direct service
// credentials. Callers decide whether a private playback request may be shared.
internal sealed class MemoryMusicArtwork : IDisposable
{
  /// <summary>
  /// Upper bound in bytes (1 MiB), used both for the downloaded body and for the input Decode
  /// accepts.
  /// </summary>
  internal const int MaximumBytes = 1024 * 1024;

  /// <summary>
  /// Cancelled by Dispose and linked into every download's token, so in-flight requests stop when
  /// the instance is disposed.
  /// </summary>
  private readonly CancellationTokenSource lifetime = new();
  /// <summary>
  /// At most two downloads run at once; later callers wait here, and the wait counts against their
  /// eight-second deadline.
  /// </summary>
  private readonly SemaphoreSlim requests = new(2);
  private readonly HttpClient client;
  /// <summary>
  /// Optional URL rewriter, called as (url, pageAddress, null) when no private scope is given; its
  /// result is revalidated, and a null result makes the download return null.
  /// </summary>
  private readonly Func<string, string, string?, string?>? prepare;
  private bool disposed;

  /// <summary>
  /// A supplied handler replaces the default one entirely, including its connect-time address
  /// filter; the User-Agent header is added either way.
  /// </summary>
  internal MemoryMusicArtwork(
    Func<string, string, string?, string?>? prepare = null,
    HttpMessageHandler? handler = null)
  {
    this.prepare = prepare;
    // Redirects are disabled so DownloadAsync can revalidate each hop, and cookies and credentials
    // are off so no ambient state is sent.
    handler ??= new SocketsHttpHandler
    {
      AllowAutoRedirect = false,
      UseCookies = false,
      Credentials = null,
      AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
      ConnectTimeout = TimeSpan.FromSeconds(4),
      PooledConnectionLifetime = TimeSpan.FromMinutes(2),
      ConnectCallback = static async (context, cancellation) =>
      {
        var addresses = await Dns.GetHostAddressesAsync(context.DnsEndPoint.Host, cancellation)
          .ConfigureAwait(false);
        foreach (var address in addresses.Where(IsPublicAddress))
        {
          var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
          try
          {
            await socket.ConnectAsync(address, context.DnsEndPoint.Port, cancellation)
              .ConfigureAwait(false);
            // With ownsSocket the stream closes the socket when it is disposed.
            return new NetworkStream(socket, ownsSocket: true);
          }
          catch
          {
            socket.Dispose();
            cancellation.ThrowIfCancellationRequested();
          }
        }
        throw new HttpRequestException("Artwork must be served from a public website.");
      }
    };
    // Per-request deadlines come from the linked token in DownloadAsync, so the client-wide
    // timeout is turned off.
    client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
    client.DefaultRequestHeaders.UserAgent.ParseAdd("Lorrolix/" + ReleaseInfo.Number);
  }

  /// <summary>
  /// Returns null for an invalid address, a rejected response, a timeout, disposal or a decode
  /// failure; exception types not listed below still propagate.
  /// </summary>
  internal async Task<ImageSource?> LoadAsync(
    string address,
    string pageAddress,
    string? privateScope,
    CancellationToken cancellation)
  {
    byte[]? bytes = null;
    try
    {
      bytes = await DownloadAsync(address, pageAddress, privateScope, cancellation)
        .ConfigureAwait(false);
      // Checked again after the download so a cancelled caller gets null rather than a decoded
      // image.
      cancellation.ThrowIfCancellationRequested();
      return bytes is null ? null : Decode(bytes);
    }
    catch (Exception exception) when (
      exception is HttpRequestException
      or IOException
      or OperationCanceledException
      or ObjectDisposedException
      or ArgumentException)
    {
      return null;
    }
    finally
    {
      // Decode is finished with the raw bytes by now, so they are zeroed whether decoding
      // succeeded or not.
      if (bytes is not null) Array.Clear(bytes);
    }
  }

  /// <summary>
  /// The whole call, including the semaphore wait and every redirect hop, gets eight seconds;
  /// expiry surfaces as OperationCanceledException, which LoadAsync turns into null.
  /// </summary>
  internal async Task<byte[]?> DownloadAsync(
    string address,
    string pageAddress,
    string? privateScope,
    CancellationToken cancellation)
  {
    if (disposed || !TryRemoteAddress(address, out var uri)) return null;
    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(
      cancellation,
      lifetime.Token);
    timeout.CancelAfter(TimeSpan.FromSeconds(8));
    var token = timeout.Token;
    await requests.WaitAsync(token).ConfigureAwait(false);
    try
    {
      // redirect takes 0, 1 and 2, so at most three requests go out: a→b→c→image succeeds, while a
      // redirect from c returns null.
      for (var redirect = 0; redirect <= 2; redirect++)
      {
        // The rewrite runs on every hop, redirect targets included, and its output must pass
        // TryRemoteAddress before a request is built.
        var requested = privateScope is null && prepare is not null
          ? prepare(uri.AbsoluteUri, pageAddress, null) : uri.AbsoluteUri;
        if (!TryRemoteAddress(requested!, out uri)) return null;
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.Accept.ParseAdd("image/*");
        using var response = await client
          .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token)
          .ConfigureAwait(false);
        var status = (int)response.StatusCode;
        // A 3xx without a usable Location, such as a 304, ends the download; a relative Location
        // is resolved against the current URI and must pass the same checks.
        if (status is >= 300 and < 400)
        {
          if (redirect == 2
            || response.Headers.Location is not { } location
            || !Uri.TryCreate(uri, location, out var redirected)
            || !TryRemoteAddress(redirected.AbsoluteUri, out uri))
            return null;
          continue;
        }
        // A missing Content-Length compares as false and passes here; the streaming loop below
        // still enforces the limit.
        if (!response.IsSuccessStatusCode
          || response.Content.Headers.ContentLength > MaximumBytes
          || response.Content.Headers.ContentType?.MediaType?
            .StartsWith("image/", StringComparison.OrdinalIgnoreCase) != true)
          return null;

        await using var stream = await response.Content.ReadAsStreamAsync(token)
          .ConfigureAwait(false);
        using var memory = new MemoryStream();
        var buffer = new byte[8 * 1024];
        try
        {
          int count;
          while ((count = await stream.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
          {
            // Stops once the total would exceed MaximumBytes, so a body of exactly 1,048,576 bytes
            // is accepted and one byte more is not.
            if (memory.Length + count > MaximumBytes)
              return null;
            await memory.WriteAsync(buffer.AsMemory(0, count), token).ConfigureAwait(false);
          }
          return memory.ToArray();
        }
        finally
        {
          // Both scratch arrays are zeroed on every exit path, including the early return for
          // oversized bodies.
          Array.Clear(buffer);
          Array.Clear(memory.GetBuffer());
        }
      }
      return null;
    }
    finally
    {
      // The wait sits outside this try, so a slot is released only after it was acquired,
      // including when the request fails or is cancelled.
      requests.Release();
    }
  }

  // Accept only publicly routable HTTPS sources. A page cannot redirect playback to
  // loopback, RFC1918/private, link-local, metadata or other internal addresses on
  // the operator's network.
  internal static bool TryRemoteAddress(string? address, out Uri uri)
  {
    uri = null!;
    // The address must be 1 to 4096 characters of absolute HTTPS with no user info, and its host
    // must contain a dot and not end in .local or .localhost, which refuses single-label names; IP
    // literals go through IsPublicAddress, while DNS names are checked only after resolution in
    // the connect callback.
    if (address is not { Length: > 0 and <= 4096 }
      || !Uri.TryCreate(address, UriKind.Absolute, out var candidate)
      || candidate.Scheme != Uri.UriSchemeHttps
      || candidate.UserInfo.Length != 0
      || candidate.IsLoopback
      || candidate.HostNameType == UriHostNameType.Unknown
      || candidate.IdnHost.IndexOf('.') < 0
      || candidate.IdnHost.EndsWith(".local", StringComparison.OrdinalIgnoreCase)
      || candidate.IdnHost.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)
      || (IPAddress.TryParse(candidate.DnsSafeHost, out var literal) && !IsPublicAddress(literal)))
      return false;

    uri = candidate;
    return true;
  }

  // Validate every resolved address at connection time so a name cannot pass once
  // with a public answer and later connect to a private one.
  internal static bool IsPublicAddress(IPAddress address)
  {
    if (address.IsIPv4MappedToIPv6)
      address = address.MapToIPv4();
    if (IPAddress.IsLoopback(address))
      return false;
    var bytes = address.GetAddressBytes();
    if (address.AddressFamily == AddressFamily.InterNetwork)
    {
      var first = bytes[0];
      if (first is 0 or 10 or 127 or >= 224)
        return false;
      if (first == 169 && bytes[1] == 254)
        return false;
      if (first == 172 && bytes[1] is >= 16 and <= 31)
        return false;
      if (first == 192 && bytes[1] == 168)
        return false;
      return first != 100 || bytes[1] is < 64 or > 127;
    }
    // Any address family other than IPv4 and IPv6 counts as non-public.
    if (address.AddressFamily != AddressFamily.InterNetworkV6)
      return false;
    // The final mask test on the first byte rejects fc00::/7 unique-local addresses.
    return !address.Equals(IPAddress.IPv6Any)
      && !address.IsIPv6LinkLocal
      && !address.IsIPv6SiteLocal
      && !address.IsIPv6Multicast
      && (bytes[0] & 0xfe) != 0xfc;
  }

  /// <summary>
  /// Produces a 320×320 Pbgra32 bitmap from the centre square of the first frame, and returns null
  /// for empty or oversized input, more than eight frames, a side over 4096, more than 16,777,216
  /// pixels, or any decoder failure of the listed types.
  /// </summary>
  internal static ImageSource? Decode(byte[] bytes)
  {
    if (bytes.Length == 0 || bytes.Length > MaximumBytes)
      return null;
    try
    {
      using var stream = new MemoryStream(bytes, writable: false);
      var decoder = BitmapDecoder.Create(
        stream,
        BitmapCreateOptions.PreservePixelFormat,
        BitmapCacheOption.Default);
      if (decoder.Frames.Count == 0 || decoder.Frames.Count > 8)
        return null;
      var frame = decoder.Frames[0];
      if (frame.PixelWidth is <= 0 or > 4096
        || frame.PixelHeight is <= 0 or > 4096
        || (long)frame.PixelWidth * frame.PixelHeight > 16L * 1024 * 1024)
        return null;
      // Example: an 800×600 image is cropped to 600×600 starting at x=100, y=0 and scaled by
      // 320/600 ≈ 0.533, while a 200×200 image is enlarged by 1.6.
      var edge = Math.Min(frame.PixelWidth, frame.PixelHeight);
      const double Size = 320;
      var scale = Size / edge;
      var cropped = new CroppedBitmap(
        frame,
        new Int32Rect((frame.PixelWidth - edge) / 2, (frame.PixelHeight - edge) / 2, edge, edge));
      var scaled = new FormatConvertedBitmap(
        new TransformedBitmap(cropped, new ScaleTransform(scale, scale)),
        PixelFormats.Pbgra32,
        null,
        0);
      // CopyPixels pulls the scaled pixels into this 409,600-byte array while the stream is still
      // open; the frozen bitmap built from it can then be used from any thread.
      var pixels = new byte[(int)Size * (int)Size * 4];
      scaled.CopyPixels(pixels, (int)Size * 4, 0);
      var converted = BitmapSource.Create(
        (int)Size,
        (int)Size,
        96,
        96,
        PixelFormats.Pbgra32,
        null,
        pixels,
        (int)Size * 4);
      converted.Freeze();
      return converted;
    }
    catch (Exception exception) when (
      exception is NotSupportedException
      or ArgumentException
      or IOException
      or InvalidOperationException
      or COMException)
    {
      return null;
    }
  }

  /// <summary>
  /// Repeated calls do nothing; the token is cancelled before the client is disposed so running
  /// downloads stop by cancellation, and later DownloadAsync calls return null through the disposed
  /// flag.
  /// </summary>
  public void Dispose()
  {
    if (disposed) return;
    disposed = true;
    lifetime.Cancel();
    client.Dispose();
    lifetime.Dispose();
  }
}
