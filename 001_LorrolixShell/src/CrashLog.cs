/*
 * Writes crash reports to a size-capped crash.log in the profile folder, or to a per-profile
 * folder under the temp path if that write fails. Under one lock, Write builds an entry with the
 * time, event name, version, runtime and process id, plus up to eight exception levels of type,
 * HRESULT and stack trace. Any detail text is replaced by a fixed notice. It returns the path
 * written, or null if both writes fail.
 */
using System.IO;
using System.Reflection;
using System.Text;
using System.Diagnostics;
namespace Lorrolix.Shell;
internal static class CrashLog {
    private static readonly object Sync=new();
    internal const int MaximumLogBytes=1_048_576;
    private const int MaximumEntryCharacters=16_384;
    /// <summary>
    /// The fallback entry also names the primary error's type, so the temp log shows why the
    /// profile log was not used.
    /// </summary>
    internal static string? Write(string eventName,Exception? exception=null,string? detail=null){try{lock(Sync){var assembly=typeof(App).Assembly;string version=assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion??assembly.GetName().Version?.ToString()??"unknown";var sb=new StringBuilder().AppendLine($"[{DateTimeOffset.Now:O}] {eventName}").AppendLine($"Lorrolix: {version}; .NET: {Environment.Version}; Process: {Environment.ProcessId}");if(!string.IsNullOrWhiteSpace(detail))sb.AppendLine("Additional context omitted for privacy.");if(exception!=null){Exception? current=exception;for(int depth=0;current!=null&&depth<8;depth++,current=current.InnerException){sb.AppendLine($"Exception: {current.GetType().FullName}; HRESULT: {current.HResult:X8}");sb.AppendLine(new StackTrace(current,false).ToString());}}sb.AppendLine();try{string primary=ProfilePaths.FilePath("crash.log");Append(primary,sb.ToString());return primary;}catch(Exception fallbackError){string fallback=Path.Combine(Path.GetTempPath(),"Lorrolix",ProfilePaths.CurrentId??"Shell","crash.log");sb.AppendLine($"Primary crash log unavailable: {fallbackError.GetType().Name}");Append(fallback,sb.ToString());return fallback;}}}catch(Exception) {return null;}}
    /// <summary>
    /// The cap is in characters, then UTF-8 bytes are compared: with a 1,048,000-byte file and a
    /// 1,000-byte entry the total passes 1,048,576, so the file is emptied first.
    /// </summary>
    private static void Append(string path,string entry){Directory.CreateDirectory(Path.GetDirectoryName(path)!);if(entry.Length>MaximumEntryCharacters)entry=entry[..MaximumEntryCharacters]+"\n[Entry truncated]\n";var utf8=new UTF8Encoding(false);if(File.Exists(path)&&new FileInfo(path).Length+utf8.GetByteCount(entry)>MaximumLogBytes)File.WriteAllText(path,string.Empty,utf8);File.AppendAllText(path,entry,utf8);}
}
