/*
 * Stores a file's contents before a write replaces them as a capsule file under a per-user
 * recovery directory, and later lets one interactive local session list those capsules and export
 * one to a new file. Preserve checks the execution deadline, counts existing capsules under a lock
 * file against record and byte quotas, and writes a capsule named from the execution identifiers.
 * Begin opens the single session kept in a static field, scans the store, and records which
 * capsule ids the caller may export; End or Close releases it. Export needs that same session,
 * rereads and revalidates the capsule through ReadCapsule, and writes the original bytes to an
 * authorized destination other than the original path.
 */
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;
namespace DraraRa;
internal static class Recovery {
 /// <summary>
 /// MaxOriginal (256 KiB) caps both the saved bytes and the replacement, and MaxCapsule (512 KiB)
 /// caps the stored capsule file. MaxRecords caps the entry count and MaxTotal (64 MiB) caps the
 /// summed size of the store.
 /// </summary>
 internal const int MaxOriginal=262_144,MaxCapsule=524_288,MaxRecords=512;internal const long MaxTotal=64L*1024*1024;
 /// <summary>
 /// Exact needs the execution object to have exactly these keys, so any extra or missing key is
 /// rejected. Both Execution and ReadCapsule check this same set.
 /// </summary>
 private static readonly string[] ExecutionKeys={"version","installationId","ownerId","deviceId","workspaceId","taskId","taskLeaseId","executorEpoch","interactiveSession","serverGrantVersion","localRevision","consentDigest","actionId","payloadDigest","deadlineAt","reservationId","originalPath","resolvedPath","argsDigest","dispatchBeforeTick","deadlineTick"};
 /// <summary>
 /// Only lowercase hex matches, so an uppercase UUID or digest is rejected.
 /// </summary>
 internal const string Uuid="^[a-f0-9]{8}-[a-f0-9]{4}-[a-f0-9]{4}-[a-f0-9]{4}-[a-f0-9]{12}$",Sha="^[a-f0-9]{64}$";
 private static readonly JsonSerializerOptions Json=new(){PropertyNamingPolicy=JsonNamingPolicy.CamelCase};
 /// <summary>
 /// Holds at most one open session at a time. Begin refuses while it is set, and Export reads it to
 /// find the caller's session.
 /// </summary>
 private static LocalSession current;
 internal static string Root()=>Path.Combine(Native.LocalAppData(),"RBDagentCompanion","Recovery");
 /// <summary>
 /// Converts the stopwatch timestamp to milliseconds as whole seconds times 1000 plus the scaled
 /// remainder, so t*1000 is never computed and cannot overflow. For example, with Frequency
 /// 10,000,000 and t = 25,000,000: 2*1000 + 5,000,000*1000/10,000,000 = 2500 ms.
 /// </summary>
 internal static long Tick{get{long t=System.Diagnostics.Stopwatch.GetTimestamp();return t/System.Diagnostics.Stopwatch.Frequency*1000+t%System.Diagnostics.Stopwatch.Frequency*1000/System.Diagnostics.Stopwatch.Frequency;}}
 /// <summary>
 /// Exact compares both the key count and key presence. Text treats a missing key as null and
 /// rejects it. Owner accepts 1 to 200 characters with no control characters, which also rules out
 /// the NUL that CapsuleId uses as a separator.
 /// </summary>
 private static void Exact(JsonObject value,params string[] keys){if(value.Count!=keys.Length||keys.Any(key=>!value.ContainsKey(key)))throw new GuardFault("recovery_shape_invalid");}private static string Text(JsonObject value,string key,string pattern){string s=value[key]?.GetValue<string>();if(s==null||!Regex.IsMatch(s,pattern,RegexOptions.CultureInvariant))throw new GuardFault("recovery_shape_invalid");return s;}private static string Owner(JsonObject value){string s=value["ownerId"]?.GetValue<string>();if(string.IsNullOrEmpty(s)||s.Length>200||s.Any(char.IsControl))throw new GuardFault("recovery_shape_invalid");return s;}
 /// <summary>
 /// Any failure, including the bare Exception thrown for range checks, is reported as
 /// write_authority_invalid; only write_permit_expired from Permit passes through unchanged.
 /// resolvedPath must normalize through Program.ValidPath to the given path. The ticks must satisfy
 /// 1 ≤ dispatchBeforeTick ≤ deadlineTick ≤ now + 30,000 ms. A deep clone is returned so later
 /// edits to args cannot alter it.
 /// </summary>
 internal static JsonObject Execution(JsonObject args,string path){try{var e=args["execution"].AsObject();Exact(e,ExecutionKeys);if(e["version"].GetValue<int>()!=1)throw new Exception();Owner(e);foreach(var k in new[]{"installationId","deviceId","workspaceId","taskId","taskLeaseId","executorEpoch","actionId","reservationId"})Text(e,k,Uuid);foreach(var k in new[]{"interactiveSession","consentDigest","payloadDigest","argsDigest"})Text(e,k,Sha);foreach(var k in new[]{"serverGrantVersion","localRevision","deadlineAt"})if(e[k].GetValue<long>()<1)throw new Exception();var b=e["originalPath"].GetValue<string>();if(b.Length is<1 or>1024||b.Any(char.IsControl)||Program.ValidPath(e["resolvedPath"].GetValue<string>())!=path)throw new Exception();long before=e["dispatchBeforeTick"].GetValue<long>(),dl=e["deadlineTick"].GetValue<long>();if(before<1||before>dl||dl>Tick+30_000)throw new Exception();Permit(e);return e.DeepClone().AsObject();}catch(GuardFault x)when(x.Code=="write_permit_expired"){throw;}catch{throw new GuardFault("write_authority_invalid");}}
 /// <summary>
 /// A deadline equal to the current tick already counts as expired.
 /// </summary>
 internal static void Permit(JsonObject execution){if(Tick>=execution["deadlineTick"].GetValue<long>())throw new GuardFault("write_permit_expired");}
 /// <summary>
 /// Hashes five identifiers joined by NUL. Validated values contain no NUL, so the field boundaries
 /// are unambiguous. The same reservation always yields the same id, and therefore the same file
 /// name.
 /// </summary>
 private static string CapsuleId(JsonObject execution)=>Program.Hash(System.Text.Encoding.UTF8.GetBytes(string.Join('\0',new[]{"installationId","ownerId","deviceId","actionId","reservationId"}.Select(key=>execution[key].GetValue<string>()))));
 /// <summary>
 /// Authority needs a deadline strictly after now and at most 5,000 ms ahead; a missing value
 /// becomes 0 and fails. End rejects a different session id, but still reports sessionClosed when
 /// no session is open.
 /// </summary>
 private static long Authority(JsonObject args){long value=args["authorityDeadlineTick"]?.GetValue<long>()??0;if(value<=Tick||value>Tick+5_000)throw new GuardFault("recovery_authority_expired");return value;}internal static void Close(){current?.Dispose();current=null;}internal static object End(JsonObject args){Exact(args,"sessionId");var id=Text(args,"sessionId",Uuid);if(current!=null&&current.Id!=id)throw new GuardFault("recovery_session_changed");Close();return new{sessionClosed=true};}
 /// <summary>
 /// The checks run in this order: shape, authority deadline, no open session, binding fields,
 /// files.write consent, each deny root passing Program.ValidPath, and finally an interactive
 /// environment whose session digest equals the given one.
 /// </summary>
 internal static object Begin(JsonObject args){Exact(args,"sessionId","ownerId","binding","interactiveSession","consent","denyRoots","authorityDeadlineTick");long deadline=Authority(args);if(current!=null)throw new GuardFault("recovery_session_open");string id=Text(args,"sessionId",Uuid),owner=Owner(args);var binding=args["binding"].AsObject();Exact(binding,"installationId","deviceId","serverGrantVersion","localRevision","consentDigest");Text(binding,"installationId",Uuid);Text(binding,"deviceId",Uuid);Text(binding,"consentDigest",Sha);if(binding["serverGrantVersion"].GetValue<long>()<1||binding["localRevision"].GetValue<long>()<1)throw new GuardFault("recovery_shape_invalid");var consent=args["consent"].AsObject();if(consent["files"]?["write"]?.GetValue<bool>()!=true)throw new GuardFault("recovery_write_not_approved");var deny=args["denyRoots"].AsArray();foreach(var root in deny)Program.ValidPath(root.GetValue<string>());var env=JsonSerializer.SerializeToElement(Program.EnvironmentInfo(),Json);var session=Text(args,"interactiveSession",Sha);if(!env.GetProperty("interactive").GetBoolean()||env.GetProperty("interactiveSession").GetString()!=session)throw new GuardFault("interactive_session_required");
  // The ownership stays active for the whole session. If anything fails after the session is
  // stored, Close releases and disposes it through the session; before that point it is released
  // and disposed directly, so it is released exactly once either way.
  var ownership=DesktopOwnership.Acquire(session,id,Program.Hash(JsonSerializer.SerializeToUtf8Bytes(new{owner,binding},Json)));try{var open=new LocalSession(id,owner,session,binding,consent,deny,ownership);current=open;var listed=new List<object>();bool unavailable=false;
   // Entries are enumerated only while a Program.PathGuard on the root is held.
   string root=Root();
   // The lock file is excluded from the count. Take(MaxRecords+1) is enough to detect an oversized
   // store without enumerating all of it.
   if(Directory.Exists(root))using(new Program.PathGuard(root,true)){var paths=Directory.EnumerateFileSystemEntries(root).Where(path=>Path.GetFileName(path)!=".quota.lock").Take(MaxRecords+1).ToArray();
    if(paths.Length>MaxRecords)throw new GuardFault("recovery_store_untrusted");
    // Unlike Preserve, a wrongly named entry here does not fail the scan; it only sets
    // unavailable.
    foreach(var path in paths){if(!Regex.IsMatch(Path.GetFileName(path),"^[a-f0-9]{64}\\.rbdpreimage$")){unavailable=true;continue;}
     // A capsule that fails validation is also only flagged, so one damaged file does not hide the
     // rest.
     ReadRecord record;try{record=ReadCapsule(path);}catch(GuardFault){unavailable=true;continue;}
     // Only capsules whose owner, installation and device match the session are listed. Their ids
     // go into open.Listed, which Export requires. Disposing the record zeroes the decoded
     // content.
     using(record){if(!Matches(record.Document,open))continue;var doc=record.Document;var execution=doc["execution"].AsObject();var original=doc["original"].AsObject();var replacement=doc["replacement"].AsObject();var id2=doc["capsuleId"].GetValue<string>();open.Listed.Add(id2);listed.Add(new{capsuleId=id2,path=original["path"].GetValue<string>(),bytes=original["bytes"].GetValue<int>(),sha256=original["sha256"].GetValue<string>(),actionId=execution["actionId"].GetValue<string>(),taskId=execution["taskId"].GetValue<string>(),workspaceId=execution["workspaceId"].GetValue<string>(),replacementBytes=replacement["bytes"].GetValue<int>(),replacementSha256=replacement["sha256"].GetValue<string>()});}
    }}
   // Checked again after the scan, which may take time. Throwing here lands in the catch, which
   // closes the just-stored session.
   if(Tick>=deadline)throw new GuardFault("recovery_authority_expired");
   return new{sessionId=id,ownerId=owner,installationId=binding["installationId"].GetValue<string>(),deviceId=binding["deviceId"].GetValue<string>(),capsules=listed,unavailable};}
  catch{if(current?.Id==id)Close();else try{ownership.Release();}finally{ownership.Dispose();}throw;}}
 /// <summary>
 /// Uses ordinal string equality on the owner, installation and device ids.
 /// </summary>
 private static bool Matches(JsonObject document,LocalSession session){var execution=document["execution"].AsObject();return execution["ownerId"].GetValue<string>()==session.Owner&&execution["installationId"].GetValue<string>()==session.Binding["installationId"].GetValue<string>()&&execution["deviceId"].GetValue<string>()==session.Binding["deviceId"].GetValue<string>();}
 /// <summary>
 /// Once the FileStream owns the handle, the handle variable is nulled so finally does not dispose
 /// it twice. The file length must be 1 to MaxCapsule, and the result of Native.Protect(raw,true)
 /// is limited the same way. The capsuleId must equal both the id recomputed from its execution and
 /// the file name, so a renamed or altered capsule fails.
 /// </summary>
 private static ReadRecord ReadCapsule(string path){Program.PathGuard ancestry=null;SafeFileHandle handle=null;FileStream stream=null;byte[] raw=null,plain=null,content=null;try{ancestry=new(path,false);handle=Native.OpenFile(path,Native.GenericRead,0,Native.OpenExisting,Native.OpenReparsePoint);Native.AssertFile(handle,path,false);stream=new(handle,FileAccess.Read);handle=null;long length=stream.Length;if(length<1||length>MaxCapsule)throw new GuardFault("recovery_capsule_invalid");raw=new byte[checked((int)stream.Length)];stream.ReadExactly(raw);plain=Native.Protect(raw,true);if(plain.Length>MaxCapsule)throw new GuardFault("recovery_capsule_invalid");var document=JsonNode.Parse(plain,default,new JsonDocumentOptions{MaxDepth=8}).AsObject();Exact(document,"version","capsuleId","execution","original","replacement","content");if(document["version"].GetValue<int>()!=1)throw new GuardFault("recovery_capsule_invalid");var id=Text(document,"capsuleId",Sha);var execution=document["execution"].AsObject();Exact(execution,ExecutionKeys);if(execution["version"].GetValue<int>()!=1||id!=CapsuleId(execution)||Path.GetFileName(path)!=id+".rbdpreimage")throw new GuardFault("recovery_capsule_invalid");Owner(execution);
  // This repeats the Execution checks, except that the ticks only need to be at least 1 and
  // ordered. They are not compared with the current tick, so an old capsule can still be read.
  foreach(var key in new[]{"installationId","deviceId","workspaceId","taskId","taskLeaseId","executorEpoch","actionId","reservationId"})Text(execution,key,Uuid);foreach(var key in new[]{"interactiveSession","consentDigest","payloadDigest","argsDigest"})Text(execution,key,Sha);foreach(var key in new[]{"serverGrantVersion","localRevision","deadlineAt","dispatchBeforeTick","deadlineTick"})if(execution[key].GetValue<long>()<1)throw new GuardFault("recovery_capsule_invalid");if(execution["dispatchBeforeTick"].GetValue<long>()>execution["deadlineTick"].GetValue<long>())throw new GuardFault("recovery_capsule_invalid");
  // The stored path must already be in normalized form, and resolvedPath must normalize to it. The
  // decoded content must match the recorded length and SHA-256. On success, the guard, stream and
  // content move into the ReadRecord and the locals are nulled, so finally neither disposes nor
  // zeroes them.
  var original=document["original"].AsObject();Exact(original,"path","volumeSerial","fileId","bytes","sha256");var originalPath=Program.ValidPath(original["path"].GetValue<string>());if(originalPath!=original["path"].GetValue<string>()||Program.ValidPath(execution["resolvedPath"].GetValue<string>())!=originalPath)throw new GuardFault("recovery_capsule_invalid");Text(original,"volumeSerial","^[a-f0-9]{16}$");Text(original,"fileId","^[a-f0-9]{32}$");Text(original,"sha256",Sha);var replacement=document["replacement"].AsObject();Exact(replacement,"bytes","sha256");Text(replacement,"sha256",Sha);if(original["bytes"].GetValue<int>() is <0 or>MaxOriginal||replacement["bytes"].GetValue<int>() is <0 or>MaxOriginal)throw new GuardFault("recovery_capsule_invalid");content=Convert.FromBase64String(document["content"].GetValue<string>());if(content.Length!=original["bytes"].GetValue<int>()||Program.Hash(content)!=original["sha256"].GetValue<string>())throw new GuardFault("recovery_capsule_invalid");var result=new ReadRecord(ancestry,stream,document,content);ancestry=null;stream=null;content=null;return result;}
  catch{throw new GuardFault("recovery_capsule_invalid");}finally{if(plain!=null)CryptographicOperations.ZeroMemory(plain);if(content!=null)CryptographicOperations.ZeroMemory(content);stream?.Dispose();handle?.Dispose();ancestry?.Dispose();}}
 /// <summary>
 /// The request must name the open session and its owner, set localConsent, and ask for a capsule
 /// listed by this session's Begin. The interactive session must also still be the one bound at
 /// Begin.
 /// </summary>
 internal static object Export(JsonObject args){Exact(args,"sessionId","ownerId","capsuleId","destination","localConsent","authorityDeadlineTick");long deadline=Authority(args);var open=current;var session=Text(args,"sessionId",Uuid);var id=Text(args,"capsuleId",Sha);if(open==null||open.Id!=session||Owner(args)!=open.Owner||args["localConsent"]?.GetValue<bool>()!=true||!open.Listed.Contains(id))throw new GuardFault("recovery_local_confirmation_required");var env=JsonSerializer.SerializeToElement(Program.EnvironmentInfo(),Json);if(!env.GetProperty("interactive").GetBoolean()||env.GetProperty("interactiveSession").GetString()!=open.InteractiveSession)throw new GuardFault("interactive_session_required");
  // The destination is authorized with copies of the session's own consent and deny roots, not
  // values from the request. The capsule is reread from disk and matched again, so a capsule
  // replaced since Begin is checked afresh.
  string destination=Program.AuthorizedFilePath(new JsonObject{["path"]=args["destination"].GetValue<string>(),["consent"]=open.Consent.DeepClone(),["denyRoots"]=open.DenyRoots.DeepClone()},true);using var capsule=ReadCapsule(Path.Combine(Root(),id+".rbdpreimage"));if(!Matches(capsule.Document,open))throw new GuardFault("recovery_owner_changed");
  // The original path is compared case-insensitively, so export can never overwrite the original
  // file, even if the casing differs.
  if(string.Equals(destination,capsule.Document["original"]["path"].GetValue<string>(),StringComparison.OrdinalIgnoreCase))throw new GuardFault("recovery_original_destination_denied");
  // The deadline is checked after the path guard is taken and before the file is opened, so
  // nothing is written once authority has lapsed. Flush(true) forces the bytes to disk before
  // success is reported.
  using var ancestry=new Program.PathGuard(destination,false);if(Tick>=deadline)throw new GuardFault("recovery_authority_expired");using var target=Native.OpenFile(destination,Native.GenericWrite|Native.GenericRead,0,1,0x80200000);Native.AssertFile(target,destination,false);using var stream=new FileStream(target,FileAccess.ReadWrite);stream.Write(capsule.Original);stream.Flush(true);
  // The returned size and hash describe exactly the bytes that were written.
  return new{sessionId=session,capsuleId=id,destination,bytes=capsule.Original.Length,sha256=Program.Hash(capsule.Original)};}
 /// <summary>
 /// Permit is checked before any store work. The file identity comes from the target handle being
 /// written, not from the path. The lock file stays open until the method returns, covering quota
 /// counting and the capsule write. Faults coded preimage_ and write_permit_expired pass through;
 /// anything else becomes preimage_unavailable.
 /// </summary>
 internal static HeldCapsule Preserve(JsonObject execution,string path,SafeFileHandle target,byte[] oldBytes,byte[] replacement){Program.PathGuard ancestry=null;FileStream stream=null;SafeFileHandle destination=null;try{if(oldBytes.Length>MaxOriginal||replacement.Length>MaxOriginal)throw new GuardFault("preimage_unavailable");Permit(execution);var identity=FileIdentity(target);var id=CapsuleId(execution);var root=Root();Program.RestrictedDirectory(root,Path.GetDirectoryName(root));using var container=new Program.PathGuard(root,true);var lockPath=Path.Combine(root,".quota.lock");using var lockAncestry=new Program.PathGuard(lockPath,false);using var quotaLock=Native.OpenFile(lockPath,0x40000000|0x80000000,0,4,0x200000);Native.AssertFile(quotaLock,lockPath,false);
    // The check uses >=, so a store already holding MaxRecords entries accepts no more. Any
    // misnamed entry, directory or reparse point fails the whole call. Sizes are summed with
    // checked arithmetic.
    var existing=Directory.EnumerateFileSystemEntries(root).Where(file=>Path.GetFileName(file)!=".quota.lock").Take(MaxRecords+1).ToArray();if(existing.Length>=MaxRecords)throw new GuardFault("preimage_quota_exceeded");long used=0;foreach(var file2 in existing){var info=new FileInfo(file2);if(!Regex.IsMatch(info.Name,"^[a-f0-9]{64}\\.rbdpreimage$")||(info.Attributes&(FileAttributes.Directory|FileAttributes.ReparsePoint))!=0)throw new GuardFault("preimage_store_untrusted");used=checked(used+info.Length);}
    // The capsule is serialized in camelCase so it has the keys ReadCapsule expects. The quota
    // applies to the protected size: used 67,000,000 plus raw 200,000 gives 67,200,000, which
    // exceeds 67,108,864 and is rejected.
    var document=new{version=1,capsuleId=id,execution,original=new{path,volumeSerial=identity.Volume,fileId=identity.File,bytes=oldBytes.Length,sha256=Program.Hash(oldBytes)},replacement=new{bytes=replacement.Length,sha256=Program.Hash(replacement)},content=Convert.ToBase64String(oldBytes)};var raw=Native.Protect(JsonSerializer.SerializeToUtf8Bytes(document,Json),false);if(raw.Length>MaxCapsule||used+raw.Length>MaxTotal)throw new GuardFault("preimage_quota_exceeded");
    // An existing capsule for the same id is refused rather than overwritten. The guard and stream
    // move into the returned HeldCapsule, which keeps them open until the caller disposes it.
    var capsulePath=Path.Combine(root,id+".rbdpreimage");ancestry=new(capsulePath,false);if(File.Exists(capsulePath))throw new GuardFault("preimage_already_exists");destination=Native.OpenFile(capsulePath,Native.GenericWrite|Native.GenericRead,0,1,0x80200000);Native.AssertFile(destination,capsulePath,false);stream=new(destination,FileAccess.ReadWrite);destination=null;stream.Write(raw);stream.Flush(true);var held=new HeldCapsule(ancestry,stream);ancestry=null;stream=null;return held;}
  catch(GuardFault x)when(x.Code.StartsWith("preimage_",StringComparison.Ordinal)||x.Code=="write_permit_expired"){throw;}catch{throw new GuardFault("preimage_unavailable");}finally{stream?.Dispose();destination?.Dispose();ancestry?.Dispose();}}
 /// <summary>
 /// The volume serial is formatted as 16 hex digits. The 128-bit file id is Low's bytes followed by
 /// High's, in BitConverter byte order, giving the 32 hex digits that ReadCapsule checks.
 /// </summary>
 private static (string Volume,string File) FileIdentity(SafeFileHandle handle){if(!GetFileInformationByHandleEx(handle,18,out var info,(uint)Marshal.SizeOf<IdInfo>()))throw new GuardFault("preimage_identity_unavailable");byte[] raw=BitConverter.GetBytes(info.Low).Concat(BitConverter.GetBytes(info.High)).ToArray();return(info.Volume.ToString("x16"),Convert.ToHexStringLower(raw));}
 /// <summary>
 /// Three sequential ulongs give a 24-byte struct, and that size is passed as the buffer size.
 /// </summary>
 [StructLayout(LayoutKind.Sequential)]private struct IdInfo{internal ulong Volume,Low,High;}[DllImport("kernel32.dll",SetLastError=true)]private static extern bool GetFileInformationByHandleEx(SafeFileHandle handle,int type,out IdInfo info,uint size);
 /// <summary>
 /// LocalSession deep-clones its inputs so later edits to the request cannot change the session.
 /// Its Dispose releases the ownership and still disposes it even if the release throws. ReadRecord
 /// zeroes the original bytes before closing its stream and guard.
 /// </summary>
 private sealed class LocalSession(string id,string owner,string interactiveSession,JsonObject binding,JsonObject consent,JsonArray deny,DesktopOwnership ownership):IDisposable{internal readonly string Id=id,Owner=owner,InteractiveSession=interactiveSession;internal readonly JsonObject Binding=binding.DeepClone().AsObject(),Consent=consent.DeepClone().AsObject();internal readonly JsonArray DenyRoots=deny.DeepClone().AsArray();internal readonly HashSet<string> Listed=new(StringComparer.Ordinal);public void Dispose(){try{ownership.Release();}finally{ownership.Dispose();}}}private sealed class ReadRecord(Program.PathGuard ancestry,FileStream stream,JsonObject document,byte[] original):IDisposable{internal readonly JsonObject Document=document;internal readonly byte[] Original=original;public void Dispose(){CryptographicOperations.ZeroMemory(Original);stream.Dispose();ancestry.Dispose();}}internal sealed class HeldCapsule(Program.PathGuard ancestry,FileStream stream):IDisposable{public void Dispose(){stream.Dispose();ancestry.Dispose();}}
}
