using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Selsarex.Messenger.ReleaseBuild063;
using Selsarex.Messenger.Updates;
namespace Selsarex.Messenger.NativeUpdates;
/// <summary>
/// The Windows side of WindowsUpdates: the production profile and folder, the apply process, the
/// network sample and the installer run.
/// </summary>
public static partial class WindowsUpdates{
 static UpdateProfile Profile=>UpdateTrustAnchor.Production("messenger","windows-x64",ProductReleaseInfo.NumericVersion,ProductReleaseInfo.VersionCode);
 static string Folder=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SELSAREX-Messenger","Updates");
 // The close is queued behind the handoff, which runs inside the gate lock.
 public static UpdateManager Create(System.Windows.Window owner,Action shutdown,Func<bool> canInstallOnUiThread,NativeUpdateSession session)=>Create(Profile,Folder,session,canInstallOnUiThread,
  ticket=>Process.Start(new ProcessStartInfo(Environment.ProcessPath!,["--apply-update",ticket]){UseShellExecute=false})!.Dispose(),()=>owner.Dispatcher.BeginInvoke(shutdown));
 public static Task RunChecksAsync(UpdateManager manager,NativeUpdateSession session,CancellationToken ct)=>RunChecksAsync(manager,session,Network,ct);
 /// <summary>
 /// The installer starts only once the primary instance has exited and released its mutex; the
 /// verified file stays open, so it cannot change meanwhile.
 /// </summary>
 public static int RunInstallerTicket(string ticket)=>RunInstallerTicket(ticket,Profile,Folder,TimeProvider.System,package=>{
  using(var primary=new Mutex(false,@"Local\SELSAREX-Messenger-v03")){try{if(!primary.WaitOne(TimeSpan.FromMinutes(2)))return 1;}catch(AbandonedMutexException){}primary.ReleaseMutex();}
  using var process=Process.Start(new ProcessStartInfo(package.Name){UseShellExecute=false})!;process.WaitForExit();return process.ExitCode;});
 /// <summary>
 /// A connection counts as metered unless Windows reports its cost as unrestricted.
 /// </summary>
 static UpdateNetworkState Network(){((INetworkCostManager)new NetworkListManager()).GetCost(out var cost,IntPtr.Zero);return new(NetworkInterface.GetIsNetworkAvailable(),(cost&1)==0);}
 [ComImport,Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B")] class NetworkListManager{}
 [ComImport,Guid("DCB00008-570F-4A9B-8D69-199FDBA5723B"),InterfaceType(ComInterfaceType.InterfaceIsIUnknown)] interface INetworkCostManager{void GetCost(out uint cost,IntPtr destination);}
}
