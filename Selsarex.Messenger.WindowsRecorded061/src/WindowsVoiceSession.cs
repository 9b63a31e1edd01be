/*
 * Runs one voice session on a dedicated long-running task: it either captures microphone PCM into
 * a reserved WAV file or plays a decoded preview, both through the injected wave API. The
 * constructor takes a media ownership claim and starts Run. A polling watcher enforces
 * cancellation, stop and media deadlines alongside it. Run streams four rotating buffers, then
 * tears the device down in a fixed order and hands a Work result to Complete. Complete confirms
 * the claim's teardown and publishes a VoiceCompletion. Any step that cannot be confirmed latches
 * the session as quarantined instead of releasing it.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using Selsarex.Messenger.Next.MediaOwnership060;
namespace Selsarex.Messenger.WindowsRecorded061;
public sealed class WindowsVoiceSession {
 /// <summary>
 /// Static, so a quarantined session and the objects added with it stay reachable for the life of
 /// the process.
 /// </summary>
 static readonly ConcurrentBag<object> quarantine=new();
 readonly WindowsVoiceFiles files;readonly Func<bool> authority;readonly IWaveApi io;readonly Func<IAudioDecoder> decoderFactory;readonly VoicePreview? preview;readonly PhysicalMediaOwnership.Claim claim;
 readonly ManualResetEvent stopSignal=new(false);readonly CancellationTokenSource watchStop=new();readonly TaskCompletionSource started=new(TaskCreationOptions.RunContinuationsAsynchronously);readonly TimeSpan stopBudget,mediaBudget;readonly long began=Stopwatch.GetTimestamp();
 long stopAt,mediaStarted;volatile string state="Starting";int cancelled,keep,quarantined,finished;
 public string State=>Volatile.Read(ref state);
 public Task Started=>started.Task;public Task<VoiceCompletion> Completion{get;}
 public static WindowsVoiceSession Record(WindowsVoiceFiles files,Func<bool> trustedNativeCurrent)=>new(files,trustedNativeCurrent,new WinMmApi(),()=>new MediaFoundationDecoder(),null,TimeSpan.FromSeconds(5),null);
 public static WindowsVoiceSession Play(VoicePreview preview,Func<bool> trustedNativeCurrent)=>new(preview.Store,trustedNativeCurrent,new WinMmApi(),()=>new MediaFoundationDecoder(),preview,TimeSpan.FromSeconds(5),null);
 internal WindowsVoiceSession(WindowsVoiceFiles files,Func<bool> current,IWaveApi io,Func<IAudioDecoder> decoderFactory,VoicePreview? preview,TimeSpan stopBudget,TimeSpan? mediaBudget=null){
  ArgumentNullException.ThrowIfNull(files);ArgumentNullException.ThrowIfNull(current);ArgumentNullException.ThrowIfNull(io);ArgumentNullException.ThrowIfNull(decoderFactory);
  // The stop budget must lie in (0, 5 s]; it bounds both the watcher's stop deadline and each
  // teardown wait.
  if(stopBudget<=TimeSpan.Zero||stopBudget>TimeSpan.FromSeconds(5))throw new ArgumentOutOfRangeException(nameof(stopBudget));
  this.files=files;this.authority=current;this.io=io;this.decoderFactory=decoderFactory;this.preview=preview;this.stopBudget=stopBudget;this.mediaBudget=mediaBudget??TimeSpan.FromSeconds(120);
  // The media budget defaults to 120 s and must lie in (0, 120 s]; the claim is only acquired once
  // both budgets are valid.
  if(this.mediaBudget<=TimeSpan.Zero||this.mediaBudget>TimeSpan.FromSeconds(120))throw new ArgumentOutOfRangeException(nameof(mediaBudget));claim=PhysicalMediaOwnership.Acquire(PhysicalMediaOwnership.NextOperationId());
  // If the task cannot be started, the fresh claim is torn down at once; an unacknowledged
  // teardown latches it unsafe before rethrowing.
  try{var task=Task.Factory.StartNew(Run,CancellationToken.None,TaskCreationOptions.LongRunning,TaskScheduler.Default);Completion=task.ContinueWith(t=>Complete(t.GetAwaiter().GetResult()),CancellationToken.None,TaskContinuationOptions.None,TaskScheduler.Default);}
  catch{PhysicalMediaOwnership.ConfirmSdkDrain(claim);PhysicalMediaOwnership.ConfirmServiceDrain(claim);if(!PhysicalMediaOwnership.AcknowledgeTeardown(claim,0))Unsafe();throw;}
 }
 /// <summary>
 /// Sets keep, which Run requires before it keeps a recording; playback has no draft to keep, so
 /// this throws.
 /// </summary>
 public void Finish(){if(preview is not null)throw new InvalidOperationException("PLAYBACK_HAS_NO_DRAFT");Interlocked.Exchange(ref keep,1);RequestStop();}
 public void Cancel(){Interlocked.Exchange(ref cancelled,1);RequestStop();}
 /// <summary>
 /// CompareExchange keeps the first stop timestamp, so later requests cannot push back the
 /// watcher's stop deadline. After Complete has run, this returns early, and the catch covers a
 /// race with the signal's disposal.
 /// </summary>
 void RequestStop(){if(Volatile.Read(ref finished)!=0)return;Interlocked.CompareExchange(ref stopAt,Stopwatch.GetTimestamp(),0);Volatile.Write(ref state,"Stopping");try{stopSignal.Set();}catch(ObjectDisposedException){}}
 bool Current()=>Volatile.Read(ref cancelled)==0&&PhysicalMediaOwnership.IsCurrent(claim)&&authority();
 /// <summary>
 /// The latch and bag entry happen only on the first call, but the state is set to Quarantined on
 /// every call.
 /// </summary>
 void Unsafe(){if(Interlocked.Exchange(ref quarantined,1)==0){PhysicalMediaOwnership.LatchUnsafe(claim);quarantine.Add(this);}Volatile.Write(ref state,"Quarantined");}
 /// <summary>
 /// Polls every 20 ms. It cancels when the context is lost, and quarantines once a requested stop
 /// exceeds the stop budget. A recording past the media budget is finished and kept, while playback
 /// is cancelled. A session still in Starting after 15 s is cancelled. An unexpected error both
 /// cancels and quarantines.
 /// </summary>
 async Task Watch(){try{while(!watchStop.IsCancellationRequested){if(!Current())Cancel();var stop=Volatile.Read(ref stopAt);if(stop!=0&&Stopwatch.GetElapsedTime(stop)>stopBudget){Unsafe();return;}var media=Volatile.Read(ref mediaStarted);if(stop==0&&media!=0&&Stopwatch.GetElapsedTime(media)>=mediaBudget){if(preview is null)Finish();else Cancel();}if(stop==0&&State=="Starting"&&Stopwatch.GetElapsedTime(began)>TimeSpan.FromSeconds(15))Cancel();await Task.Delay(20,watchStop.Token).ConfigureAwait(false);}}catch(OperationCanceledException)when(watchStop.IsCancellationRequested){}catch(Exception error)when(error is not OutOfMemoryException){Cancel();Unsafe();}}

 Work Run(){
  string Code(Exception error)=>error is VoiceFailure f?f.Code:error is OperationCanceledException?"CANCELLED":"MEDIA_OPERATION_FAILED";
  var watch=Task.Run(Watch);
  var endpoint=new WaveEndpoint(preview is null);OwnedVoiceFile? output=preview?.File;FileStream? stream=null;FileStream? input=null;IAudioDecoder? decoder=null;DecodedAudio? audio=null;bool ready=false,closed=false,drained=true;string? failure=null;int recorded=0;
  // Unlike Current, also fails once any stop has been requested, so setup and refilling halt as
  // soon as Finish or Cancel runs.
  bool Live()=>Volatile.Read(ref cancelled)==0&&PhysicalMediaOwnership.IsCurrent(claim)&&authority.Invoke()&&Volatile.Read(ref stopAt)==0;
  // Handles only buffers that are both pending and done. It writes at most the bytes left under
  // the 5,760,000-byte cap and zeroes the copied data even if the write throws.
  void Consume(WaveBuffer b){if(!b.Pending||!b.Done)return;b.Pending=false;var data=b.CopyRecorded();try{if(data.Length!=0&&Volatile.Read(ref cancelled)==0&&Current()){var n=Math.Min(data.Length,5_760_000-recorded);stream!.Write(data,0,n);recorded+=n;}}finally{CryptographicOperations.ZeroMemory(data);}}
  try{
   if(!Live())throw new OperationCanceledException();
   // A preview must come from this session's own store. The decoder polls Live so it can stop
   // early, and the decoder and input file are released right after decoding.
   if(preview is null){output=files.Reserve(false,"wav");stream=files.Create(output);WavePcm.Header(stream,PcmFormat.Recording,0);}else{if(!ReferenceEquals(files,preview.Store))throw new VoiceFailure("PREVIEW_SCOPE",false);input=files.OpenRead(preview.File);decoder=decoderFactory();audio=decoder.Decode(preview.File.Path,Live);if(!Live())throw new OperationCanceledException();decoder.Dispose();decoder=null;input.Dispose();input=null;}
   // Decoded PCM must be non-empty, a whole number of blocks, within the byte bound, and no longer
   // than 120 seconds at its own rate.
   var format=audio?.Format??PcmFormat.Recording;if(audio is not null){format.Validate();if(audio.Pcm.Length==0||audio.Pcm.Length>12582912||audio.Pcm.Length%format.BlockAlign!=0||audio.Pcm.Length>format.BytesPerSecond*120L)throw new VoiceFailure("DECODED_AUDIO_BOUND",false);}
   if(!Live())throw new OperationCanceledException();
   io.Open(endpoint,format);if(!Live())throw new OperationCanceledException();
   // Each buffer holds a tenth of a second, e.g. 3,200 bytes at 32,000 bytes per second.
   // PrepareAttempted is set before Prepare so teardown also unprepares a buffer whose prepare
   // threw.
   var size=format.BytesPerSecond/10;for(int i=0;i<4;i++){var b=new WaveBuffer(size,i);endpoint.Buffers.Add(b);b.PrepareAttempted=true;io.Prepare(endpoint,b);}
   var position=0;long sequence=0;
   // For playback, a buffer is not requeued once all PCM has been queued. For recording, an empty
   // buffer is queued for capture. The sequence number records queue order.
   void Fill(WaveBuffer b){if(!Live())throw new OperationCanceledException();if(audio is not null){if(position>=audio.Pcm.Length)return;var n=Math.Min(b.Capacity,audio.Pcm.Length-position);b.Fill(audio.Pcm.AsSpan(position,n));position+=n;}b.QueueSequence=++sequence;b.Pending=true;io.Queue(endpoint,b);}
   foreach(var b in endpoint.Buffers)Fill(b);if(!Live())throw new OperationCanceledException();
   // Stamping mediaStarted arms the watcher's media-budget check; Started completes only after the
   // device is running.
   io.Start(endpoint);Volatile.Write(ref mediaStarted,Stopwatch.GetTimestamp());if(!Live())throw new OperationCanceledException();Volatile.Write(ref state,preview is null?"Recording":"Playing");started.TrySetResult();
   var began=Stopwatch.GetTimestamp();
   while(Volatile.Read(ref stopAt)==0){
    if(!Current()){Cancel();break;}
    // Buffers are visited in queue order. Recording stops at the first unfinished buffer so data
    // is written in order, while playback skips it.
    foreach(var b in endpoint.Buffers.Where(b=>b.Pending).OrderBy(b=>b.QueueSequence).ToArray()){if(!b.Done){if(preview is not null)continue;break;}
     if(preview is null)Consume(b);else b.Pending=false;
     if(recorded>=5_760_000){Finish();break;}
     if(Volatile.Read(ref stopAt)==0)Fill(b);}
    // Playback ends normally once every byte was queued and no buffer is still pending.
    if(audio is not null&&position==audio.Pcm.Length&&endpoint.Buffers.All(b=>!b.Pending)){RequestStop();break;}
    if(Stopwatch.GetElapsedTime(began)>=mediaBudget){if(preview is null){Finish();break;}Cancel();break;}
    WaitHandle.WaitAny(new WaitHandle[]{endpoint.Notification,stopSignal},50);
   }
   // Only a recording that was explicitly finished and not cancelled is a candidate to keep.
   ready=preview is null&&Volatile.Read(ref keep)==1&&Volatile.Read(ref cancelled)==0;
  }catch(Exception error)when(error is not OutOfMemoryException){failure=Code(error);ready=false;started.TrySetException(new VoiceFailure(failure,false));}
  finally{
   // A zero handle means the device never opened, so there is nothing to stop and it counts as
   // closed.
   if(endpoint.Handle!=0){
    try{io.Stop(endpoint);}catch(Exception error)when(error is not OutOfMemoryException){failure??=Code(error);ready=false;}
    bool resetOk=false;try{io.Reset(endpoint);resetOk=true;}catch(Exception error)when(error is not OutOfMemoryException){failure??=Code(error);drained=false;}
    // Waits in 10 ms steps, up to the stop budget, for the device to return every buffer; any
    // buffer still out marks the session not drained.
    if(resetOk){var wait=Stopwatch.GetTimestamp();while(endpoint.Buffers.Any(b=>!b.Returned)&&Stopwatch.GetElapsedTime(wait)<stopBudget)endpoint.Notification.WaitOne(10);if(endpoint.Buffers.Any(b=>!b.Returned))drained=false;}
    // Leftover captured buffers are written only after a clean reset and drain, still in queue
    // order.
    if(resetOk&&drained){if(ready&&Current())foreach(var b in endpoint.Buffers.Where(b=>b.Pending).OrderBy(b=>b.QueueSequence))try{Consume(b);}catch(Exception error)when(error is not OutOfMemoryException){ready=false;failure??=Code(error);}
     foreach(var b in endpoint.Buffers.Where(b=>b.PrepareAttempted))try{io.Unprepare(endpoint,b);}catch(Exception error)when(error is not OutOfMemoryException){drained=false;failure??=Code(error);}
     if(drained){try{io.Close(endpoint);closed=endpoint.Handle==0;}catch(Exception error)when(error is not OutOfMemoryException){drained=false;failure??=Code(error);}}}
   }else closed=true;
   // The input file is disposed only once the decoder is gone, either released here or never
   // created.
   if(decoder is not null){try{decoder.Dispose();decoder=null;}catch(Exception error)when(error is not OutOfMemoryException){drained=false;failure??=Code(error);}}if(decoder is null&&input is not null){try{input.Dispose();input=null;}catch(Exception error)when(error is not OutOfMemoryException){drained=false;failure??=Code(error);}}
   // Buffer memory and decoded audio are freed only after the device was confirmed closed.
   if(closed){try{endpoint.FreeAfterClose();audio?.Dispose();audio=null;}catch(Exception error)when(error is not OutOfMemoryException){drained=false;failure??=Code(error);}}
   // The header was written with length zero at creation and is rewritten with the real length
   // only for a keepable recording, then flushed to disk.
   if(stream is not null){try{if(ready&&drained&&Current()&&recorded>0){WavePcm.Header(stream,PcmFormat.Recording,recorded);stream.Flush(true);}else ready=false;stream.Dispose();stream=null;}catch(Exception error)when(error is not OutOfMemoryException){drained=false;ready=false;failure??=Code(error);}}
   ready=ready&&drained&&closed&&recorded>0&&Volatile.Read(ref cancelled)==0;
   // For playback, output is the preview's file and ready is always false, so that file is deleted
   // here too.
   if(output is not null&&!ready)try{files.Delete(output);}catch(Exception error)when(error is not OutOfMemoryException){drained=false;failure??=Code(error);}
   // An unanswered watcher within the stop budget counts as not drained.
   watchStop.Cancel();try{if(!watch.Wait(stopBudget))drained=false;else watch.GetAwaiter().GetResult();}catch(Exception error)when(error is not OutOfMemoryException){drained=false;failure??=Code(error);}
   // Everything the device or decoder might still touch is parked in the static bag rather than
   // left for collection.
   if(!drained||!closed){Unsafe();quarantine.Add(new object?[]{this,endpoint,decoder,audio,stream,input,output,watch});}
   if(!started.Task.IsCompleted)started.TrySetCanceled();
  }
  // Duration in ms is recorded*1000/BytesPerSecond: 64,000 bytes at 32,000 bytes per second gives
  // 2,000 ms. If validation fails the file is deleted, and a failed delete quarantines.
  VoiceDraft? draft=null;if(ready&&output is not null){try{var size=files.Validate(output);draft=new VoiceDraft(files,output,new VoiceMetadata("audio/wav","Голосовое сообщение.wav",PcmFormat.Recording,size,recorded*1000L/PcmFormat.Recording.BytesPerSecond));}catch(Exception error)when(error is not OutOfMemoryException){failure=Code(error);ready=false;try{files.Delete(output);}catch{drained=false;Unsafe();}}}
  return new Work(ready,drained&&closed,failure,draft);
 }
 VoiceCompletion Complete(Work result){
  // Rechecks the context after the run, since authority or the claim may have changed while the
  // continuation was queued.
  bool ready=result.Ready;bool drained=result.Drained;VoiceDraft? draft=result.Draft;string? failure=result.Failure;try{if(ready&&(!Current()||Volatile.Read(ref cancelled)!=0)){ready=false;if(draft is not null)files.Discard(draft);draft=null;}}catch(Exception error)when(error is not OutOfMemoryException){drained=false;ready=false;failure="FINAL_CONTEXT_OR_CLEANUP";}
  // Teardown of the claim is acknowledged only for a drained, unquarantined session; otherwise it
  // stays latched.
  if(drained&&Volatile.Read(ref quarantined)==0){PhysicalMediaOwnership.ConfirmSdkDrain(claim);PhysicalMediaOwnership.ConfirmServiceDrain(claim);drained=PhysicalMediaOwnership.AcknowledgeTeardown(claim,0);}else drained=false;
  if(!drained){Unsafe();draft=null;ready=false;}else Volatile.Write(ref state,ready?"Ready":"Stopped");
  // Finished is set before the handles are disposed, so later Finish or Cancel calls return
  // without touching them.
  Interlocked.Exchange(ref finished,1);stopSignal.Dispose();watchStop.Dispose();return new VoiceCompletion(ready&&drained,drained,State,failure,draft);
 }
 sealed record Work(bool Ready,bool Drained,string? Failure,VoiceDraft? Draft);
}
