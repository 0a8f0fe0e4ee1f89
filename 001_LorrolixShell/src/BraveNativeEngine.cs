/*
 * Builds a native adblock engine from filter lists and resource JSON, then answers network,
 * cosmetic and selector queries against it. Create streams a single null-terminated UTF-8 JSON
 * configuration into a MemoryStream, escaping list text by hand, and passes it to the native
 * create call. Each query serializes its arguments to camelCase JSON, calls the engine, and Read
 * converts the returned native string back into a managed object and frees it. The native handle
 * is released through SafeHandle disposal.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace Lorrolix.Shell;

/// <summary>
/// Owning wrapper for Brave's native adblock engine.
/// </summary>
[SuppressMessage("Design", "CA1001", Justification = "SafeHandle owns the native engine and releases it during disposal.")]
internal sealed class BraveNativeEngine : SafeHandleZeroOrMinusOneIsInvalid
{
    private BraveNativeEngine() : base(true)
    {
    }

    /// <summary>
    /// Builds Brave's native engine.
    /// </summary>
    internal static BraveNativeEngine Create(
        IReadOnlyList<(string Text, byte PermissionMask)> lists,
        string resourcesJson)
    {
        // The estimate counts UTF-16 chars rather than bytes and serves only as the initial
        // capacity. For example, 1000 chars of resources and one 10-char list give 1000+1024+74 =
        // 2098, so capacity is 2098+262 = 2360, capped just under 1 GiB so the int cast holds.
        long estimated = resourcesJson.Length + 1024L;
        foreach (var list in lists) estimated += list.Text.Length + 64L;
        var output = new MemoryStream((int)Math.Min(1024L * 1024 * 1024 - 1,
            estimated + estimated / 8L));
        var scratch = new byte[64 * 1024];
        Ascii(output, "{\"lists\":[");
        for (var i = 0; i < lists.Count; i++)
        {
            Ascii(output, i == 0 ? "{\"text\":\"" : ",{\"text\":\"");
            WriteEscaped(output, lists[i].Text, scratch);
            Ascii(output,
                "\",\"permissionMask\":" +
                lists[i].PermissionMask.ToString(CultureInfo.InvariantCulture) + "}");
        }
        Ascii(output, "],\"resources\":");
        WriteUtf8(output, resourcesJson.AsSpan(), scratch);
        Ascii(output, "}");
        // GetBuffer returns the whole underlying array, which can be longer than the written data,
        // so this zero byte marks where the configuration ends.
        output.WriteByte(0);
        var raw = Native.CreateUtf8(output.GetBuffer());
        if (raw == IntPtr.Zero) throw new InvalidOperationException(
            "Brave's engine could not load the filter bundle.");
        var engine = new BraveNativeEngine();
        engine.SetHandle(raw);
        return engine;
    }

    /// <summary>
    /// Writes each char as one byte, so callers must pass only ASCII text.
    /// </summary>
    private static void Ascii(MemoryStream output, string text)
    {
        foreach (var value in text) output.WriteByte((byte)value);
    }

    private static void WriteEscaped(MemoryStream output, string text, byte[] scratch)
    {
        var start = 0;
        for (var i = 0; i < text.Length; i++)
        {
            var value = text[i];
            if (value != '"' && value != '\\' && value >= 32) continue;
            WriteUtf8(output, text.AsSpan(start, i - start), scratch);
            switch (value)
            {
                case '"': Ascii(output, "\\\""); break;
                case '\\': Ascii(output, "\\\\"); break;
                case '\n': Ascii(output, "\\n"); break;
                case '\r': Ascii(output, "\\r"); break;
                case '\t': Ascii(output, "\\t"); break;
                default: Ascii(output, "\\u" + ((int)value).ToString("x4", CultureInfo.InvariantCulture)); break;
            }
            start = i + 1;
        }
        WriteUtf8(output, text.AsSpan(start), scratch);
    }

    /// <summary>
    /// Encodes in 16K-char chunks, which need at most 48K bytes and so always fit the 64K scratch
    /// buffer.
    /// </summary>
    private static void WriteUtf8(MemoryStream output, ReadOnlySpan<char> text, byte[] scratch)
    {
        while (!text.IsEmpty)
        {
            var length = Math.Min(text.Length, 16 * 1024);
            // Moves a trailing high surrogate into the next chunk so a surrogate pair is never
            // encoded in two separate halves.
            if (length < text.Length && char.IsHighSurrogate(text[length - 1])) length--;
            var count = Encoding.UTF8.GetBytes(text[..length], scratch);
            output.Write(scratch, 0, count);
            text = text[length..];
        }
    }

    /// <summary>
    /// Returns an empty decision, with Matched false, when the engine returns nothing or JSON null.
    /// </summary>
    internal NetworkDecision Check(string url, string sourceUrl, string requestType, string method)
    {
        var request = JsonSerializer.Serialize(
            new { url, sourceUrl, requestType, method }, Json);
        return Read<NetworkDecision>(Native.Check(this, request))
            ?? new NetworkDecision();
    }

    internal CosmeticRules Cosmetics(string url)
    {
        return Read<CosmeticRules>(Native.Cosmetics(this, url)) ?? new CosmeticRules();
    }

    internal string[] Selectors(string[] classes, string[] ids, string[] exceptions)
    {
        var request = JsonSerializer.Serialize(new { classes, ids, exceptions }, Json);
        return Read<string[]>(Native.Selectors(this, request)) ?? Array.Empty<string>();
    }

    /// <summary>
    /// Frees the native string in finally, so it is released even when deserialization throws.
    /// </summary>
    private static T? Read<T>(IntPtr pointer)
    {
        if (pointer == IntPtr.Zero) return default;
        try
        {
            var json = Marshal.PtrToStringUTF8(pointer);
            return json is null ? default : JsonSerializer.Deserialize<T>(json, Json);
        }
        finally { Native.FreeString(pointer); }
    }

    /// <summary>
    /// Runs once, when the SafeHandle is disposed or finalized, because base(true) makes this
    /// wrapper own the handle.
    /// </summary>
    protected override bool ReleaseHandle()
    {
        Native.Destroy(handle);
        return true;
    }

    /// <summary>
    /// Camel case names the outgoing request properties, and case-insensitive matching lets
    /// responses bind regardless of letter case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    private static class Native
    {
        private const string Library = "lorrolix_adblock.dll";

        [DllImport(Library, EntryPoint = "lorrolix_adblock_create", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr CreateUtf8(
            byte[] configuration);

        /// <summary>
        /// Passing the SafeHandle instead of a raw pointer keeps the engine alive for the duration
        /// of the call.
        /// </summary>
        [DllImport(Library, EntryPoint = "lorrolix_adblock_check", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr Check(
            BraveNativeEngine engine,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string request);

        [DllImport(Library, EntryPoint = "lorrolix_adblock_cosmetics", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr Cosmetics(
            BraveNativeEngine engine,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string url);

        [DllImport(Library, EntryPoint = "lorrolix_adblock_selectors", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr Selectors(
            BraveNativeEngine engine,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string request);

        [DllImport(Library, EntryPoint = "lorrolix_adblock_destroy", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void Destroy(IntPtr engine);

        [DllImport(Library, EntryPoint = "lorrolix_adblock_free_string", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void FreeString(IntPtr result);
    }
}

/// <summary>
/// Populated from the engine's JSON by Check.
/// </summary>
internal sealed class NetworkDecision
{
    public bool Matched { get; set; }
    public bool Exception { get; set; }
    public string? Redirect { get; set; }
    public string? RewrittenUrl { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// The empty-array and empty-string defaults mean properties absent from the engine's JSON read as
/// empty rather than null.
/// </summary>
internal sealed class CosmeticRules
{
    public string[] HideSelectors { get; set; } = Array.Empty<string>();
    public string[] Exceptions { get; set; } = Array.Empty<string>();
    public string InjectedScript { get; set; } = string.Empty;
    public JsonElement[] ProceduralActions { get; set; } = Array.Empty<JsonElement>();
    public bool Generichide { get; set; }
}
