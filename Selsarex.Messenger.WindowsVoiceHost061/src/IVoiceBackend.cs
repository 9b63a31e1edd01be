/*
 * Declares the contract a voice host uses to record, play, copy, send, export and discard voice
 * clips for a DeviceClient, plus a handle for ongoing record and play work. The long from
 * CaptureVisibility matches the visibility argument of Current and MessageCurrent, and most
 * operations take a Func<bool> current callback.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Selsarex.Messenger.Client;
using Selsarex.Messenger.WindowsRecorded061;
namespace Selsarex.Messenger.WindowsVoiceHost061;
interface IVoiceBackend {
	long CaptureVisibility(DeviceClient client);
	bool Current(DeviceClient client, long visibility, string cid);
	bool MessageCurrent(DeviceClient client, long visibility, string cid, string id);
	IVoiceOperation Record(WindowsVoiceFiles files, Func<bool> current);
	IVoiceOperation Play(VoicePreview preview, Func<bool> current);
	VoicePreview Copy(VoiceDraft draft, Func<bool> current);
	Task Send(DeviceClient client, string cid, VoiceDraft draft, Func<bool> current, CancellationToken ct);
	Task<VoicePreview> Export(DeviceClient client, string cid, string id, WindowsVoiceFiles files, Func<bool> current, CancellationToken ct);
	void Discard(WindowsVoiceFiles files, VoiceDraft draft);
	void Discard(WindowsVoiceFiles files, VoicePreview preview);
}
/// <summary>
/// Returned by Record and Play; Started and Completion are separate tasks, and Finish or Cancel end
/// the operation.
/// </summary>
interface IVoiceOperation {
	Task Started { get; }
	Task<VoiceCompletion> Completion { get; }
	void Finish();
	void Cancel();
}
