using Selsarex.Messenger.Updates;
namespace Selsarex.Messenger.NativeUpdates;
/// <summary>
/// Builds the shell's update manager and runs its automatic checks, the install at exit and the
/// --apply-update ticket. The ticket is the verified manifest envelope, written beside the downloaded
/// installer as &lt;installer&gt;.ticket; the apply process verifies both again before it runs
/// anything. This part is portable; WindowsUpdates.Windows.cs adds the window, process and network.
/// </summary>
public static partial class WindowsUpdates{
 const string TicketSuffix=".ticket";
 /// <summary>
 /// Both the manual and the at-exit install write the ticket while preparing; the handoff, which runs
 /// on the UI thread inside the gate, only launches the apply process, and a manual install then
 /// closes the app.
 /// </summary>
 internal static UpdateManager Create(UpdateProfile profile,string directory,NativeUpdateSession session,Func<bool> canInstallOnUiThread,Action<string> launch,Action shutdown,HttpMessageHandler? handler=null,TimeProvider? clock=null){
  UpdateManager? manager=null;
  Func<VerifiedUpdate,CancellationToken,Task<bool>> prepare=(update,_)=>{File.WriteAllBytes(update.Path+TicketSuffix,update.Manifest.ExportEnvelope());return Task.FromResult(true);};
  var installer=new NativePriorityInstallerAdapter(prepare,prepare,canInstallOnUiThread,()=>manager?.Preferences.AutoInstall==true,session.Dispatch,(update,automatic)=>{launch(update.Path+TicketSuffix);if(!automatic)shutdown();});
  return manager=new(profile,new FileUpdateStateStore(Path.Combine(directory,"ledger.json")),installer,directory,session.Gate,handler,clock,new FileUpdatePreferencesStore(profile,Path.Combine(directory,"preferences.json")));
 }
 internal static Task RunChecksAsync(UpdateManager manager,NativeUpdateSession session,Func<UpdateNetworkState> network,CancellationToken ct)=>NativeUpdateLoop.RunAsync(manager,network,ct,_=>session.PublishAsync());
 /// <summary>
 /// With automatic install on and an update downloaded, hands it to the apply process as the app
 /// closes.
 /// </summary>
 public static Task PrepareOnExitAsync(UpdateManager manager,CancellationToken ct)=>manager.TryAutomaticInstallAsync(ct);
 /// <summary>
 /// Runs the installer named by a ticket only after the envelope passes verification again against
 /// the stored ledger, names a newer version, and the installer file still has the signed size and
 /// hash. Returns the installer's exit code, or 1 when anything is refused.
 /// </summary>
 internal static int RunInstallerTicket(string ticket,UpdateProfile profile,string directory,TimeProvider clock,Func<FileStream,int> install){
  try{
   var root=Path.GetFullPath(directory);var path=Path.GetFullPath(ticket);
   if(Path.GetDirectoryName(path)!=root||!path.EndsWith(TicketSuffix,StringComparison.Ordinal))return 1;
   var verified=ManifestVerifier.Verify(File.ReadAllBytes(path),profile,new FileUpdateStateStore(Path.Combine(root,"ledger.json")).Read(),clock.GetUtcNow());
   if(verified.Manifest.VersionCode<=profile.InstalledVersionCode)return 1;
   using var package=UpdateManager.OpenVerifiedPackage(verified,path[..^TicketSuffix.Length],root).GetAwaiter().GetResult();
   return install(package);
  }catch(Exception error)when(error is not OutOfMemoryException){return 1;}
 }
}
