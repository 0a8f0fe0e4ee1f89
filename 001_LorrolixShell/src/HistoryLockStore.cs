/*
 * Keeps a 5-digit passcode lock for Search History in a file protected with DPAPI for the current
 * user. The constructor reads that file, and any storage failure sets LoadError, which makes
 * IsEnabled true and blocks every action except Reset. ApplyAsync runs one action at a time behind
 * a semaphore and checks the page-current callback again after each slow key derivation. Writes
 * that change the configuration raise Generation and notify Changed, so an earlier unlock stops
 * matching CurrentAuthorization.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Lorrolix.Shell;
internal sealed class HistoryLockStore{
 /// <summary>
 /// Entropy must match on both Protect and Unprotect. Disallow makes a file with unknown JSON
 /// properties fail to load.
 /// </summary>
 const int Iterations=600_000;static readonly byte[] Entropy=Encoding.UTF8.GetBytes("Lorrolix.SettingsHistoryLock.v1");static readonly JsonSerializerOptions JsonOptions=new(){PropertyNamingPolicy=JsonNamingPolicy.CamelCase,UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow};
 /// <summary>
 /// authorized starts at -1 and Generation at 0, so nothing counts as unlocked until an Unlock
 /// stores a generation.
 /// </summary>
 readonly string path=ProfilePaths.FilePath("history-lock.bin");readonly SemaphoreSlim gate=new(1,1);Document document=Disabled();long authorized=-1;
 public bool IsEnabled=>LoadError is not null||document.Enabled;public string? LoadError{get;private set;}public long Generation{get;private set;}public event Action? Changed;
 public HistoryLockStore(){try{document=Read();}catch(Exception error)when(IsStorageFailure(error)){LoadError="The Search History lock could not be opened. Reset it to erase saved searches and recover access.";}}
 public async Task<long> ApplyAsync(HistoryPasscodeAction action,string? currentCode,string? newCode,Func<bool>isCurrentDocument,Action? clearHistory=null)
 {
  await gate.WaitAsync();
  try{RequireCurrent(isCurrentDocument);
   // Reset needs no passcode and runs even after a load error; Write then clears LoadError.
   if(action==HistoryPasscodeAction.Reset){(clearHistory??throw new InvalidOperationException("History clearing is required.")).Invoke();Write(Disabled(),true);return Generation;}
   if(LoadError is not null)throw new InvalidOperationException(LoadError);
   if(action is HistoryPasscodeAction.Enable){if(document.Enabled)throw new InvalidOperationException("Search History is already protected.");ValidateCode(newCode!);}
   else{if(!document.Enabled)throw new InvalidOperationException("The Search History lock is off.");
   // The lockout is checked before any derivation; with 12.3 seconds left the message says 13.
   ValidateCode(currentCode!);var wait=document.RetryAfter-DateTimeOffset.UtcNow;if(wait>TimeSpan.Zero)throw new InvalidOperationException($"Too many incorrect codes. Try again in {Math.Ceiling(wait.TotalSeconds)} seconds.");
   // The page is checked again after the await because it may have closed during derivation. The
   // fifth wrong code sets Failures back to 0 and RetryAfter 30 seconds ahead; earlier misses only
   // count. Both are written with configurationChanged false, so Generation and any unlock stay
   // valid.
   byte[]proof=await DeriveAsync(currentCode!,document.Salt);bool valid;try{valid=CryptographicOperations.FixedTimeEquals(proof,document.Hash);}finally{CryptographicOperations.ZeroMemory(proof);}RequireCurrent(isCurrentDocument);if(!valid){var failures=document.Failures+1;Write(document with{Failures=failures>=5?0:failures,RetryAfter=failures<5?default:DateTimeOffset.UtcNow.AddSeconds(30)},false);throw new ArgumentException(failures>=5?"Too many incorrect codes. Try again in 30 seconds.":"Incorrect passcode. Enter your 5-digit code again.");}}
   // Enable and Change both get a new random 16-byte salt and reset the failure state.
   if(action is HistoryPasscodeAction.Enable or HistoryPasscodeAction.Change){ValidateCode(newCode!);var salt=RandomNumberGenerator.GetBytes(16);var hash=await DeriveAsync(newCode!,salt);RequireCurrent(isCurrentDocument);Write(new(1,true,salt,hash,0,default),true);}
   else if(action==HistoryPasscodeAction.Disable)Write(Disabled(),true);
   else if(document.Failures!=0||document.RetryAfter!=default)Write(document with{Failures=0,RetryAfter=default},false);
   // Other actions reach here only after a verified code. The else branch above clears leftover
   // failures without raising Generation, so the stored value matches until the next configuration
   // change.
   if(action==HistoryPasscodeAction.Unlock)authorized=Generation;
   return Generation;
  }
  finally{gate.Release();}
 }
 /// <summary>
 /// The unlock a correct passcode gave in this lock generation; null once the lock changes, fails to
 /// load or was never unlocked.
 /// </summary>
 public HistoryLockAuthorization? CurrentAuthorization()=>LoadError is null&&document.Enabled&&authorized==Generation?new(Generation):null;
 /// <summary>
 /// The range check is ordinal, so only ASCII digits pass; "01234" is accepted and "1234" is not.
 /// </summary>
 internal static void ValidateCode(string code){if(code.Length!=5||code.Any(character=>character<'0'||character>'9'))throw new ArgumentException("Enter exactly 5 digits (0–9). Leading zeroes are allowed.");}
 static void RequireCurrent(Func<bool>isCurrentDocument){if(!isCurrentDocument())throw new InvalidOperationException("This Search History page is no longer active. Open it again.");}
 /// <summary>
 /// Runs on the thread pool so the caller is not blocked; the 32-byte output matches the Hash
 /// length that Read requires.
 /// </summary>
 static Task<byte[]>DeriveAsync(string code,byte[]salt)=>Task.Run(()=>{var passwordBytes=Encoding.UTF8.GetBytes(code);try{return Rfc2898DeriveBytes.Pbkdf2(passwordBytes,salt,Iterations,HashAlgorithmName.SHA256,32);}finally{CryptographicOperations.ZeroMemory(passwordBytes);}});
 static Document Disabled()=>new(1,false,[],[],0,default);
 /// <summary>
 /// A missing file or directory means the lock is off, and a size outside 1 to 16384 bytes is
 /// rejected. After decryption, Failures must be 0 to 4, and a disabled document must have an empty
 /// salt and hash and no retry time.
 /// </summary>
 Document Read(){byte[]protectedBytes;try{using var input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);if(input.Length is <=0or>16_384)throw new InvalidDataException("Invalid history lock file.");protectedBytes=new byte[checked((int)input.Length)];input.ReadExactly(protectedBytes);}catch(Exception error)when(error is FileNotFoundException or DirectoryNotFoundException)
  {return Disabled();}byte[]bytes=ProtectedData.Unprotect(protectedBytes,Entropy,DataProtectionScope.CurrentUser);try{var value=JsonSerializer.Deserialize<Document>(bytes,JsonOptions)??throw new InvalidDataException();bool valid=value.Version==1&&value.Salt is not null&&value.Hash is not null&&value.Failures is >=0and<=4&&(value.Enabled?value.Salt.Length==16&&value.Hash.Length==32:value.Salt.Length==0&&value.Hash.Length==0&&value.Failures==0&&value.RetryAfter==default);if(!valid)throw new InvalidDataException("Invalid history lock data.");return value;}finally{CryptographicOperations.ZeroMemory(bytes);}}
 /// <summary>
 /// The data is written to a uniquely named temporary file, flushed, then moved over the target.
 /// In-memory state changes only after the move succeeds, and the cleanup ignores IO failures. Each
 /// Changed handler is called on its own, so one that throws is traced and the rest still run.
 /// </summary>
 void Write(Document next,bool configurationChanged){var bytes=JsonSerializer.SerializeToUtf8Bytes(next,JsonOptions);byte[]protectedBytes;try{protectedBytes=ProtectedData.Protect(bytes,Entropy,DataProtectionScope.CurrentUser);}finally{CryptographicOperations.ZeroMemory(bytes);}var directory=Path.GetDirectoryName(path)!;Directory.CreateDirectory(directory);var temporary=Path.Combine(directory,$".history-lock-{Guid.NewGuid():N}.tmp");try{using(var output=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)){output.Write(protectedBytes);output.Flush(true);}File.Move(temporary,path,true);document=next;LoadError=null;}finally{try{File.Delete(temporary);}catch(Exception error)when(error is IOException or UnauthorizedAccessException)
  {}}if(!configurationChanged)return;Generation++;var action=Changed;if(action is not null)foreach(var callSite in action.GetInvocationList())try{((Action)callSite)();}catch{System.Diagnostics.Trace.TraceWarning("History lock display could not be refreshed.");}}
 /// <summary>
 /// Only these types count as unreadable storage in the constructor; other exceptions propagate.
 /// </summary>
 static bool IsStorageFailure(Exception error)=>error is IOException or UnauthorizedAccessException or JsonException or CryptographicException or ArgumentException or InvalidDataException;
 sealed record Document(int Version,bool Enabled,byte[]Salt,byte[]Hash,int Failures,DateTimeOffset RetryAfter);
}
