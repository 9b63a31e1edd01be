/*
 * Immutable records carrying update progress for display, and a ledger of the highest accepted
 * sequence, version code, hashes and check times.
 */
namespace Selsarex.Messenger.Updates;
public sealed record UpdateStatus(string Phase,string CurrentVersion,long CurrentVersionCode,string? AvailableVersion=null,long? AvailableVersionCode=null,long BytesDownloaded=0,long TotalBytes=0,string? Error=null,bool RequiresRestart=false);
public sealed record UpdateLedger(long HighestSequence,long HighestVersionCode,string PayloadSha256,string ArtifactSha256,DateTimeOffset HighestIssuedAtUtc,DateTimeOffset LastCheckedAtUtc);
