using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
namespace Lorrolix.Shell; internal sealed class FormDraftStore{
 readonly object gate=new();
 static readonly JsonSerializerOptions draftJson=new(){Encoder=JavaScriptEncoder.UnsafeRelaxedJsonEscaping};
 /// <summary>
 /// Records need a 32-hex-digit "N" GUID id and a payload of 1 to 180000 characters. The store
 /// holds at most 50 records and 4194304 bytes.
 /// </summary>
 /// <summary>
 /// The draft file in the profile's data directory; DraftVaultRuntime reads the same file.
 /// </summary>
 internal const string FileName="form-drafts.json";
 readonly BoundedProfileStore<EncryptedFormDraft> store=new(FileName,50,4194304,r=>Guid.TryParseExact(r.Id,"N",out _)&&(r.Payload?.Length is>0 and<=180000));
 int removalRevision;
 internal int RemovalRevision=>Volatile.Read(ref removalRevision);
 internal int Generation=>store.Generation;
 /// <summary>
 /// Drafts older than seven days are dropped. If any were dropped, the store is rewritten against
 /// the generation read before loading.
 /// </summary>
 internal CapturedDraft[] List(){lock(gate){int g=Generation;EncryptedFormDraft[]raw=store.Read();var now=DateTimeOffset.UtcNow;var values=raw.Select(Decode).Where(d=>d.SavedAt>=now.AddDays(-7)).OrderByDescending(d=>d.SavedAt).ToArray();if(values.Length!=raw.Length)store.Write(values.Select(Encode),g,null);return values;}}
 /// <summary>
 /// A draft replaces any earlier one with the same Key. Caps are 50 drafts and 4194304 UTF-8 bytes
 /// of text. current is checked again just before writing.
 /// </summary>
 internal void Save(CapturedDraft draft,int generation,Func<bool>current){Validate(draft);lock(gate){if(!current()||generation!=Generation)throw new OperationCanceledException();var values=List().Where(d=>d.Key!=draft.Key).Append(draft).ToArray();if(values.Length>50||values.Sum(d=>Encoding.UTF8.GetByteCount(d.Text))>4194304)throw new InvalidOperationException("Draft storage is full.");if(!current())throw new OperationCanceledException();store.Write(values.Select(Encode),generation,current);}}
 /// <summary>
 /// The revision is bumped only after the write succeeds.
 /// </summary>
 internal void Delete(string id,int generation){lock(gate){store.Write(List().Where(d=>d.Id!=id).Select(Encode),generation,null);Interlocked.Increment(ref removalRevision);}}
 internal void Clear(){store.Clear();Interlocked.Increment(ref removalRevision);}
 internal void DeleteAll()=>Clear();
 /// <summary>
 /// Starts filling a saved draft back into its field. Null when the page moved on or the draft with this id and field is
 /// no longer saved.
 /// </summary>
 internal SavedDraftRestoreState? BeginFieldRestore(string id,DraftFieldKey key,PageDocumentCoordinator documents,PageIdentity page,long navigationVersion){if(!documents.IsCurrent(page,navigationVersion))return null;var draft=List().FirstOrDefault(d=>d.Id==id&&d.Key==key);return draft is null?null:new SavedDraftRestoreState(draft);}
 /// <summary>
 /// Records how a restore went. The draft is kept either way; a fill that failed on a page that did not move is traced.
 /// </summary>
 internal void FinishFieldRestore(SavedDraftRestoreState checkpoint,DraftDeliveryExecution execution,DraftDeliveryResult result){if(Volatile.Read(ref checkpoint.Retired)==0&&(execution!=DraftDeliveryExecution.Executed||result!=DraftDeliveryResult.Confirmed))System.Diagnostics.Trace.TraceWarning("Form draft restore: {0}, {1}",execution,result);}
 static EncryptedFormDraft Encode(CapturedDraft value)=>new(value.Id,Convert.ToBase64String(ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(value,draftJson),null,DataProtectionScope.CurrentUser)));
 /// <summary>
 /// Decrypted payloads over 100000 bytes are rejected before JSON parsing.
 /// </summary>
 static CapturedDraft Decode(EncryptedFormDraft value){byte[] bytes=ProtectedData.Unprotect(Convert.FromBase64String(value.Payload),null,DataProtectionScope.CurrentUser);if(bytes.Length>100000)throw new InvalidOperationException("Draft payload exceeds its limit.");var decoded=JsonSerializer.Deserialize<CapturedDraft>(bytes)??throw new InvalidOperationException("Empty encrypted draft.");Validate(decoded);return decoded;}
 /// <summary>
 /// Only https pages qualify. SavedAt may run at most five minutes ahead of this clock.
 /// </summary>
 static void Validate(CapturedDraft value){if(!Guid.TryParseExact(value.Id,"N",out _)||value.Key is null||!PageAnnotationStore.TryAddress(value.Key.PageAddress,out _)||!value.Key.PageAddress.StartsWith("https://",StringComparison.OrdinalIgnoreCase)||value.Key.FieldIdentifier is not({Length:>0 and<=160})||value.Text is not({Length:>=30 and<=20000})||value.SavedAt==default||value.SavedAt>DateTimeOffset.UtcNow.AddMinutes(5))throw new InvalidOperationException("This draft is not eligible for recovery.");}}
