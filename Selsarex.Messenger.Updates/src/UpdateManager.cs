/*
 * Checks a signed update manifest over HTTP, downloads the matching package into a private
 * directory, re-verifies it by length and SHA-256, and hands it to an installer. Progress is
 * published as an UpdateStatus snapshot. CheckAsync verifies the manifest against the persisted
 * ledger and sets available. The download and install paths consume available and downloaded, and
 * all of them serialize on the gate semaphore. Each public download or install entry point first
 * takes an idle permit from the activity gate, and losing that permit cancels or rejects the work.
 * After a successful installer handoff, installHandoffPending makes checks, downloads and installs
 * return the current status until InstallerUiReturnedAsync clears it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Selsarex.Messenger.Updates;
public sealed class UpdateManager:IUpdateActions,IDisposable{
 readonly UpdateProfile profile;readonly IUpdateStateStore store;readonly IPriorityUpdateInstaller installer;readonly UpdateActivityGate activity;
 readonly string directory;readonly HttpClient http;readonly TimeProvider clock;
 /// <summary>
 /// available holds the last verified manifest whose version code exceeds the installed one, and
 /// downloaded holds a cache path believed to match it. Both are changed only while gate is held.
 /// status is read and replaced under statusSync, so readers always see one whole snapshot.
 /// </summary>
 VerifiedManifest? available;string? downloaded;UpdateStatus status;
 /// <summary>
 /// lifetime is cancelled by Dispose and linked into every download and install token, so disposal
 /// stops in-flight work. gate serializes check, download and install against each other.
 /// </summary>
 readonly CancellationTokenSource lifetime=new();readonly SemaphoreSlim gate=new(1,1);readonly object statusSync=new();
 readonly IUpdatePreferencesStore? preferencesStore;
 /// <summary>
 /// preferencesSync guards preferences, automaticDownload and automaticPrepared. preferencesGate
 /// orders concurrent SetPreferencesAsync calls so the stored and in-memory values end up matching.
 /// </summary>
 readonly object preferencesSync=new();readonly SemaphoreSlim preferencesGate=new(1,1);UpdatePreferences preferences=new(true,false,false);
 // Only one automatic cycle may own the shared download, cache and installer handoff transaction.
 readonly SemaphoreSlim automaticGate=new(1,1);readonly SemaphoreSlim automaticWake=new(0,1);CancellationTokenSource? automaticDownload;string? automaticPrepared;bool installHandoffPending;volatile bool disposed;
 public UpdateStatus Status{get{lock(statusSync)return status;}}
 public UpdatePreferences Preferences{get{lock(preferencesSync)return preferences;}}
 public UpdatePriorityStatus Priority=>activity.Status;
 /// <summary>
 /// When the activity gate stops being busy, the automatic loop is woken so a cycle that was
 /// skipped while busy runs promptly.
 /// </summary>
 void ActivityChanged(){if(!disposed&&!activity.Status.Busy)RequestAutomaticCheck();}
 public UpdateManager(UpdateProfile profile,IUpdateStateStore store,IPriorityUpdateInstaller installer,string privateDownloadDirectory,UpdateActivityGate activity,HttpMessageHandler? handler=null,TimeProvider? clock=null,IUpdatePreferencesStore? preferencesStore=null){
  ArgumentNullException.ThrowIfNull(activity);this.activity=activity;profile.Validate();this.profile=profile;this.store=store;this.installer=installer;this.clock=clock??TimeProvider.System;
  directory=Path.GetFullPath(privateDownloadDirectory);this.preferencesStore=preferencesStore;
  // A damaged preferences file falls back to the defaults rather than preventing messaging startup.
  try{preferences=preferencesStore?.Read()??new(true,false,false);}catch(Exception error)when(error is not OutOfMemoryException){preferences=new(true,false,false);}
  // The initial phase is "unconfigured" when there is no public key to verify manifests with,
  // otherwise "idle".
  status=new(string.IsNullOrEmpty(profile.PublicKeySpkiBase64)?"unconfigured":"idle",profile.InstalledVersion,profile.InstalledVersionCode,null,null,0,0,null,false);
  // Redirects, cookies and decompression are forced off, even on a caller-supplied
  // HttpClientHandler. A redirect therefore surfaces as a 3xx that Response rejects, and the
  // hashed bytes are exactly the transmitted bytes.
  handler??=new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false,AutomaticDecompression=DecompressionMethods.None};
  if(handler is HttpClientHandler actual){actual.AllowAutoRedirect=false;actual.UseCookies=false;actual.AutomaticDecompression=DecompressionMethods.None;}
  // The client has no overall timeout because each operation sets its own deadline: 20 seconds for
  // a check and 20 minutes for a download.
  http=new(handler,disposeHandler:true){Timeout=Timeout.InfiniteTimeSpan};
  activity.Changed+=ActivityChanged;
 }
 /// <summary>
 /// The store is written first, so if Write throws, the in-memory preferences stay unchanged.
 /// Switching AutoInstall from off to on clears automaticPrepared, so an already handed-off payload
 /// may be installed automatically again. Invalidating permits and cancelling the running automatic
 /// download makes it stop; the wake request then starts a fresh cycle under the new values.
 /// </summary>
 public async Task<UpdatePreferences> SetPreferencesAsync(UpdatePreferences value,CancellationToken cancellationToken=default){
  ArgumentNullException.ThrowIfNull(value);await preferencesGate.WaitAsync(cancellationToken).ConfigureAwait(false);
  try{preferencesStore?.Write(value);CancellationTokenSource? pending;lock(preferencesSync){if(!preferences.AutoInstall&&value.AutoInstall)automaticPrepared=null;preferences=value;pending=automaticDownload;}
   activity.InvalidateUpdatePermits();try{pending?.Cancel();}catch(ObjectDisposedException){}
   RequestAutomaticCheck();
   return Preferences;}finally{preferencesGate.Release();}}
 /// <summary>
 /// A throwing network probe becomes Unknown, so a failing probe never escapes the automatic cycle.
 /// </summary>
 static UpdateNetworkState Network(Func<UpdateNetworkState> read){try{return read();}catch(Exception error)when(error is not OutOfMemoryException){return UpdateNetworkState.Unknown;}}
 /// <summary>
 /// Example: with AutoDownload on, a connected metered network and AllowMeteredDownload off, the
 /// result is false. The same settings on an unmetered network give true, unless the activity gate
 /// is busy.
 /// </summary>
 bool MayDownload(Func<UpdateNetworkState> network){var value=Preferences;var connection=Network(network);return !activity.Status.Busy&&value.AutoDownload&&connection.Connected&&(!connection.Metered||value.AllowMeteredDownload);}
 public async Task<UpdateStatus> RunAutomaticCycleAsync(Func<UpdateNetworkState> network,CancellationToken cancellationToken=default){
  ArgumentNullException.ThrowIfNull(network);
  // The zero timeout makes an overlapping cycle return the current status at once instead of
  // queueing behind the running one.
  if(!await automaticGate.WaitAsync(0,cancellationToken).ConfigureAwait(false))return Status;
  try{
   await CheckAsync(cancellationToken).ConfigureAwait(false);
   // Only the "available" and "ready" phases lead to a download. "ready" still goes through
   // DownloadCoreAsync, which re-hashes the cached file.
   if(Status.Phase is not("available"or"ready")||!MayDownload(network)||cancellationToken.IsCancellationRequested)return Status;
   var permit=activity.TryAcquireIdle();if(permit is null)return Status;
   using var pending=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken,permit.CancellationToken,lifetime.Token);
   // Publishing the linked source lets SetPreferencesAsync and Dispose cancel it. The
   // ReferenceEquals check in the finally block keeps a newer cycle's source from being cleared.
   lock(preferencesSync)automaticDownload=pending;
   try{return await DownloadCoreAsync(pending.Token,()=>MayDownload(network)&&permit.IsCurrent,permit).ConfigureAwait(false);}
   finally{lock(preferencesSync){if(ReferenceEquals(automaticDownload,pending))automaticDownload=null;}}
  }catch(OperationCanceledException)when(!cancellationToken.IsCancellationRequested){return Status;}
  finally{automaticGate.Release();}
 }
 /// <summary>
 /// Example: an "error" phase, or "available" with AutoDownload on, retries after 15 minutes.
 /// "idle", "ready" or "available" with AutoDownload off waits 12 hours.
 /// </summary>
 public static TimeSpan AutomaticCheckDelay(UpdateStatus value,UpdatePreferences? preferences=null)=>value.Phase is "error"||(value.Phase is "available"&&(preferences??new(true,false,false)).AutoDownload)?TimeSpan.FromMinutes(15):TimeSpan.FromHours(12);
 /// <summary>
 /// A SemaphoreFullException means a wake is already pending, so the extra request is dropped.
 /// </summary>
 public void RequestAutomaticCheck(){if(disposed)return;try{automaticWake.Release();}catch(SemaphoreFullException){}}
 /// <summary>
 /// The WaitAsync result is discarded, so a wake request and an elapsed delay both simply return.
 /// </summary>
 public async Task WaitForNextAutomaticCycleAsync(CancellationToken cancellationToken=default)=>await automaticWake.WaitAsync(AutomaticCheckDelay(Status,Preferences),cancellationToken).ConfigureAwait(false);
 void Set(UpdateStatus value){lock(statusSync)status=value;}
 UpdateStatus Current(string phase,VerifiedManifest? manifest=null,long bytes=0,string? error=null,bool restart=false)=>new(phase,profile.InstalledVersion,profile.InstalledVersionCode,manifest?.Manifest.Version,manifest?.Manifest.VersionCode,bytes,manifest?.Manifest.Size??0,error,restart);
 /// <summary>
 /// The cache name uses the first 32 characters of the artifact hash plus a platform extension. It
 /// must also satisfy the name pattern that OpenVerifiedPackage enforces.
 /// </summary>
 string CachePath(VerifiedManifest manifest)=>Path.Combine(directory,"selsarex-update-"+manifest.Manifest.Sha256[..32]+(profile.Platform=="windows-x64"?".exe":".apk"));
 static void Require(bool value,string code){if(!value)throw new UpdateFailure(code);}
 /// <summary>
 /// Walks from the path up to the root and rejects any existing ancestor that is a reparse point,
 /// then checks the file itself. Components that do not exist yet are skipped.
 /// </summary>
 static void NoLinks(string path){for(var item=new DirectoryInfo(path);item is not null;item=item.Parent)if(item.Exists&&(item.Attributes&FileAttributes.ReparsePoint)!=0)throw new UpdateFailure("UPDATE_PATH_REPARSE_POINT");
  if(File.Exists(path)&&(File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new UpdateFailure("UPDATE_PATH_REPARSE_POINT");
 }
 /// <summary>
 /// Only the two listed failure codes and cancellation get specific messages. Every other failure
 /// maps to one generic message, so internal codes never reach the user.
 /// </summary>
 static string UserError(Exception error)=>error is UpdateFailure{Code:"UPDATE_TRUST_NOT_CONFIGURED"}?"Служба обновлений ещё не настроена.":error is UpdateFailure{Code:"UPDATE_CLOCK_ROLLBACK"}?"Проверьте дату и время устройства.":error is OperationCanceledException?"Действие отменено или время ожидания истекло.":"Не удалось безопасно получить обновление. Повторите позже.";

 async Task<HttpResponseMessage> Response(Uri expected,CancellationToken cancellationToken){
  // Returning after the headers lets callers stream and cap the body themselves.
  using var request=new HttpRequestMessage(HttpMethod.Get,expected);HttpResponseMessage response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,cancellationToken).ConfigureAwait(false);
  // The response is accepted only if the URI is unchanged, the status is not 3xx, the status is
  // exactly 200 and there is no Content-Encoding. On any failure the response is disposed before
  // rethrowing; on success the caller owns it.
  try{Require(request.RequestUri==expected&&(response.RequestMessage?.RequestUri is null||response.RequestMessage.RequestUri==expected),"UPDATE_REDIRECT_FORBIDDEN");
   var code=(int)response.StatusCode;Require(code is <300 or >399,"UPDATE_REDIRECT_FORBIDDEN");Require(response.StatusCode==HttpStatusCode.OK,"UPDATE_HTTP_FAILED");
   Require(response.Content.Headers.ContentEncoding.Count==0,"UPDATE_CONTENT_ENCODING_FORBIDDEN");return response;
  }catch{response.Dispose();throw;}
 }
 async Task<byte[]> ReadManifest(CancellationToken cancellationToken){
  // The declared length is checked first, then the running total is checked before each chunk is
  // kept. A missing or false Content-Length therefore cannot push the buffer past the cap.
  using var response=await Response(profile.ManifestUri,cancellationToken).ConfigureAwait(false);Require(response.Content.Headers.ContentLength is null or <=ManifestVerifier.MaximumManifestBytes,"MANIFEST_SIZE_INVALID");
  await using var stream=await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);using var memory=new MemoryStream();var buffer=new byte[4096];int read;
  while((read=await stream.ReadAsync(buffer,cancellationToken).ConfigureAwait(false))>0){Require(memory.Length+read<=ManifestVerifier.MaximumManifestBytes,"MANIFEST_SIZE_INVALID");memory.Write(buffer,0,read);}
  return memory.ToArray();
 }
 public async Task<UpdateStatus> CheckAsync(CancellationToken cancellationToken=default){
  await gate.WaitAsync(cancellationToken).ConfigureAwait(false);try{
   if(installHandoffPending)return Status;
   if(string.IsNullOrWhiteSpace(profile.PublicKeySpkiBase64)){Set(Current("unconfigured",error:"Служба обновлений ещё не настроена."));return Status;}
   // The 20-second deadline also covers verifying a cached file, because cacheDeadline below is
   // linked to it.
   Set(Current("checking"));using var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken,lifetime.Token);timeout.CancelAfter(TimeSpan.FromSeconds(20));
   // The next ledger is written before any state changes, so a later ValidateCurrent compares
   // against this manifest.
   var raw=await ReadManifest(timeout.Token).ConfigureAwait(false);var ledger=store.Read();var verified=ManifestVerifier.Verify(raw,profile,ledger,clock.GetUtcNow());store.Write(ManifestVerifier.NextLedger(verified,ledger,clock.GetUtcNow()));
   // A different payload hash invalidates the known download. Example: installed code 41 with
   // manifest code 42 makes it available; manifest code 41 leaves available null and the phase
   // "idle".
   if(available?.PayloadSha256!=verified.PayloadSha256)downloaded=null;available=verified.Manifest.VersionCode>profile.InstalledVersionCode?verified:null;
   if(available is not null&&downloaded is null){
    var cache=CachePath(available);if(File.Exists(cache))downloaded=cache;
   }
   bool cacheVerified=false;
   if(available is not null&&downloaded is not null){
    // A cached file is hashed only under an idle permit. Without a permit, the phase stays
    // "available" even though the file exists.
    var cachePermit=activity.TryAcquireIdle();
    if(cachePermit is not null){
     using var cacheDeadline=CancellationTokenSource.CreateLinkedTokenSource(timeout.Token,cachePermit.CancellationToken);
     // The cache counts as verified only if the permit is still current after hashing.
     try{await using var stream=await OpenVerified(available,downloaded,cacheDeadline.Token).ConfigureAwait(false);cacheVerified=cachePermit.IsCurrent;}
     catch(OperationCanceledException)when(!cachePermit.IsCurrent){}
     catch(IOException){downloaded=null;}
    }
   }
   Set(available is null?Current("idle"):Current(cacheVerified?"ready":"available",available,cacheVerified?available.Manifest.Size:0));
  }catch(Exception error)when(error is not OutOfMemoryException){available=null;downloaded=null;Set(Current("error",error:UserError(error)));}finally{gate.Release();}
  return Status;
 }
 public async Task<UpdateStatus> DownloadAsync(CancellationToken cancellationToken=default){
  // This is the manual path: there is no automatic predicate, and a busy activity gate returns the
  // status unchanged.
  var activityPermit=activity.TryAcquireIdle();
  if(activityPermit is null)return Status;
  using var pending=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken,activityPermit.CancellationToken,lifetime.Token);
  return await DownloadCoreAsync(pending.Token,null,activityPermit).ConfigureAwait(false);
 }
 async Task<UpdateStatus> DownloadCoreAsync(CancellationToken cancellationToken,Func<bool>? automaticAllowed,UpdateActivityPermit? activityPermit=null){
  await gate.WaitAsync(cancellationToken).ConfigureAwait(false);string? partial=null;
  try{
   if(installHandoffPending)return Status;
   // ValidateCurrent re-reads the ledger, because another check may have recorded a different
   // manifest since this one was verified.
   var value=available??throw new UpdateFailure("UPDATE_NOT_AVAILABLE");activityPermit?.ThrowIfInvalid();if(automaticAllowed is not null&&!automaticAllowed())throw new OperationCanceledException();ValidateCurrent(value);
   if(downloaded is not null){
    try{await using var stream=await OpenVerified(value,downloaded,cancellationToken).ConfigureAwait(false);activityPermit?.ThrowIfInvalid();Set(Current("ready",value,value.Manifest.Size));return Status;}
    catch(IOException){downloaded=null;}
   }
   // Reparse points are checked both before and after creating the directory, since creation can
   // race with link placement.
   NoLinks(directory);Directory.CreateDirectory(directory);NoLinks(directory);
   if(!OperatingSystem.IsWindows())File.SetUnixFileMode(directory,UnixFileMode.UserRead|UnixFileMode.UserWrite|UnixFileMode.UserExecute);
   // Example: a 50 MiB package needs at least 178 MiB free on the directory's drive.
   Require(new DriveInfo(Path.GetPathRoot(directory)!).AvailableFreeSpace>=value.Manifest.Size+128*1024*1024,"UPDATE_DISK_RESERVE");
   // A unique partial name opened with CreateNew keeps an existing file from being reused or
   // overwritten.
   var final=CachePath(value);partial=final+"."+Guid.NewGuid().ToString("N")+".partial";Set(Current("downloading",value));
   using var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);timeout.CancelAfter(TimeSpan.FromMinutes(20));
   using var response=await Response(value.Manifest.Url,timeout.Token).ConfigureAwait(false);
   Require(response.Content.Headers.ContentLength is null||response.Content.Headers.ContentLength==value.Manifest.Size,"UPDATE_LENGTH_MISMATCH");
   await using var input=await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);await using var output=new FileStream(partial,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,FileOptions.Asynchronous|FileOptions.SequentialScan);
   if(!OperatingSystem.IsWindows())File.SetUnixFileMode(partial,UnixFileMode.UserRead|UnixFileMode.UserWrite);using var sha=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);var buffer=new byte[65536];long total=0;int count;
   while((count=await input.ReadAsync(buffer,timeout.Token).ConfigureAwait(false))>0){
    // Each chunk rechecks the permit and the automatic predicate, and rejects data beyond the
    // manifest size before hashing or writing it.
    activityPermit?.ThrowIfInvalid();if(automaticAllowed is not null&&!automaticAllowed())throw new OperationCanceledException();total+=count;Require(total<=value.Manifest.Size,"UPDATE_LENGTH_MISMATCH");sha.AppendData(buffer,0,count);await output.WriteAsync(buffer.AsMemory(0,count),timeout.Token).ConfigureAwait(false);Set(Current("downloading",value,total));
   }
   // Flush(true) pushes the data to disk before the rename, so the final name never points at
   // unflushed content.
   Require(total==value.Manifest.Size&&Convert.ToHexStringLower(sha.GetHashAndReset())==value.Manifest.Sha256,"UPDATE_HASH_MISMATCH");await output.FlushAsync(timeout.Token).ConfigureAwait(false);output.Flush(true);
   if(automaticAllowed is not null&&!automaticAllowed())throw new OperationCanceledException();activityPermit?.ThrowIfInvalid();cancellationToken.ThrowIfCancellationRequested();NoLinks(directory);NoLinks(final);
   // With a permit, the rename and the "ready" status happen inside TryNativeHandoff. A refused
   // handoff is treated as cancellation, and the finally block deletes the partial file.
   if(activityPermit is null){File.Move(partial,final,true);partial=null;downloaded=final;Set(Current("ready",value,value.Manifest.Size));}
   else if(!activityPermit.TryNativeHandoff(()=>{File.Move(partial!,final,true);partial=null;downloaded=final;Set(Current("ready",value,value.Manifest.Size));}))throw new OperationCanceledException();
  }catch(OperationCanceledException)when(automaticAllowed is not null||(activityPermit is not null&&!activityPermit.IsCurrent)){Set(Current(downloaded is null?"available":"ready",available,downloaded is null?0:available?.Manifest.Size??0));}catch(Exception error)when(error is not OutOfMemoryException){Set(Current("error",available,0,UserError(error)));}finally{if(partial is not null){try{File.Delete(partial);}catch(IOException){}catch(UnauthorizedAccessException){}}gate.Release();}
  return Status;
 }
 /// <summary>
 /// The manifest must be unexpired, and the clock must not be more than 5 minutes before the last
 /// check. Example: last checked 12:00, now 11:56 passes and 11:54 fails. The ledger must still
 /// record exactly this manifest.
 /// </summary>
 void ValidateCurrent(VerifiedManifest value){var manifest=value.Manifest;var now=clock.GetUtcNow();var ledger=store.Read()??throw new UpdateFailure("UPDATE_LEDGER_MISSING");Require(manifest.ExpiresAtUtc>now&&now+TimeSpan.FromMinutes(5)>=ledger.LastCheckedAtUtc,"MANIFEST_TIME_INVALID");Require(ledger.HighestSequence==manifest.Sequence&&ledger.HighestVersionCode==manifest.VersionCode&&ledger.PayloadSha256==value.PayloadSha256&&ledger.ArtifactSha256==manifest.Sha256,"UPDATE_LEDGER_CHANGED");}
 /// <summary>
 /// The file must sit directly in the directory and match the cache name pattern. The returned
 /// stream is rewound to zero and belongs to the caller. FileShare.Read blocks writers while the
 /// stream is open, so the verified bytes are the bytes read.
 /// </summary>
 public static async Task<FileStream> OpenVerifiedPackage(VerifiedManifest value,string path,string privateDirectory,CancellationToken cancellationToken=default){
  var root=Path.GetFullPath(privateDirectory);
  Require(Path.GetDirectoryName(path)==root&&Regex.IsMatch(Path.GetFileName(path),@"\Aselsarex-update-[0-9a-f]{32}\.(exe|apk)\z"),"UPDATE_PATH_INVALID");
  NoLinks(path);FileStream stream=new(path,FileMode.Open,FileAccess.Read,FileShare.Read,65536,FileOptions.SequentialScan|FileOptions.Asynchronous);
  try{Require(stream.Length==value.Manifest.Size,"UPDATE_LENGTH_MISMATCH");var digest=Convert.ToHexStringLower(await SHA256.HashDataAsync(stream,cancellationToken).ConfigureAwait(false));Require(digest==value.Manifest.Sha256,"UPDATE_HASH_MISMATCH");stream.Position=0;return stream;}catch{await stream.DisposeAsync().ConfigureAwait(false);throw;}
 }
 Task<FileStream> OpenVerified(VerifiedManifest value,string path,CancellationToken cancellationToken)=>OpenVerifiedPackage(value,path,directory,cancellationToken);
 public async Task<UpdateStatus> InstallAsync(CancellationToken cancellationToken=default){
  await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
  try{
   if(installHandoffPending)return Status;
   var activityPermit=activity.TryAcquireIdle();
   if(activityPermit is null)return Status;
   using var pending=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken,activityPermit.CancellationToken,lifetime.Token);
   // The ledger is validated before the file is opened, so a superseded manifest is never
   // installed.
   var value=available??throw new UpdateFailure("UPDATE_NOT_AVAILABLE");ValidateCurrent(value);var path=downloaded??throw new UpdateFailure("UPDATE_NOT_DOWNLOADED");
   FileStream stream;
   try{
    stream=await OpenVerified(value,path,pending.Token).ConfigureAwait(false);
   }catch(OperationCanceledException){throw;}catch{downloaded=null;throw;}
   try{
    activityPermit.ThrowIfInvalid();await installer.InstallAsync(new(value,path,stream),activityPermit,pending.Token).ConfigureAwait(false);
    // The flag and automaticPrepared are set only after the installer returns without throwing.
    installHandoffPending=true;lock(preferencesSync)automaticPrepared=value.PayloadSha256;Set(Current("installing",value,value.Manifest.Size,restart:true));
   }
   finally{await stream.DisposeAsync();}
  }catch(OperationCanceledException){Set(Current(downloaded is null?"available":"ready",available,downloaded is null?0:available?.Manifest.Size??0));}catch(Exception error)when(error is not OutOfMemoryException){Set(Current("error",available,0,UserError(error)));}finally{gate.Release();}return Status;
 }
 /// <summary>
 /// If the phase is still "installing" and the file is known, it reverts to "ready" so the user can
 /// retry.
 /// </summary>
 public async Task InstallerUiReturnedAsync(){await gate.WaitAsync().ConfigureAwait(false);try{installHandoffPending=false;if(Status.Phase=="installing"&&downloaded is not null&&available is not null)Set(Current("ready",available,available.Manifest.Size));}finally{gate.Release();}}
 public async Task<UpdateStatus> TryAutomaticInstallAsync(CancellationToken cancellationToken=default){
  await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
  try{
   // Automatic install quietly does nothing unless AutoInstall is on and a downloaded update
   // exists.
   if(installHandoffPending||!Preferences.AutoInstall||available is null||downloaded is null)return Status;
   var activityPermit=activity.TryAcquireIdle();
   if(activityPermit is null)return Status;
   using var pending=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken,activityPermit.CancellationToken,lifetime.Token);
   var value=available;lock(preferencesSync)if(automaticPrepared==value.PayloadSha256)return Status;ValidateCurrent(value);
   FileStream stream;
   try{stream=await OpenVerified(value,downloaded,pending.Token).ConfigureAwait(false);}
   catch(OperationCanceledException){throw;}catch{downloaded=null;throw;}
   try{
    // AutoInstall is rechecked after the long hash, because SetPreferencesAsync may have turned it
    // off meanwhile.
    activityPermit.ThrowIfInvalid();if(!Preferences.AutoInstall)return Status;
    var prepared=await installer.PrepareAutomaticInstallAsync(new(value,downloaded,stream),activityPermit,pending.Token).ConfigureAwait(false);
    // Only a Prepared result starts the handoff. Any other result leaves the status unchanged, and
    // cancellation is swallowed without a status change.
    if(prepared==AutomaticInstallResult.Prepared){installHandoffPending=true;lock(preferencesSync)automaticPrepared=value.PayloadSha256;Set(Current("installing",value,value.Manifest.Size,restart:true));}
   }
   finally{await stream.DisposeAsync();}
  }catch(OperationCanceledException){}catch(Exception error)when(error is not OutOfMemoryException){Set(Current("error",available,0,UserError(error)));}finally{gate.Release();}return Status;
 }
 public void Dispose(){
  // Setting disposed first stops ActivityChanged and RequestAutomaticCheck from waking the loop.
  // Cancelling lifetime stops all linked download and install tokens before the client is
  // disposed.
  if(disposed)return;disposed=true;activity.Changed-=ActivityChanged;activity.InvalidateUpdatePermits();try{lifetime.Cancel();}catch(AggregateException){}CancellationTokenSource? pending;lock(preferencesSync)pending=automaticDownload;try{pending?.Cancel();}catch(ObjectDisposedException){}http.Dispose();
 }
}
