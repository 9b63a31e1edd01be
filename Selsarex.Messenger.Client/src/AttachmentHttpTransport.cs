/*
 * Runs chunked upload and ranged download of attachment ciphertext against an HTTP API, plus the
 * JSON calls that create, query, complete and share an upload. Every request goes through Send,
 * which refuses redirects, and JSON or error bodies are read through BoundedBody with a 64 KiB
 * cap. Upload first rehashes the staged file, then two workers claim chunk indexes from a shared
 * counter and PUT the chunks the server lacks, then the file is hashed again. DownloadRanges
 * revalidates the partial cache, has two workers fetch the missing ranges into it, and finally
 * asks the cache to verify the whole file. Busy replies and some transport failures get at most
 * three attempts; the guard callback is rechecked between steps.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
namespace Selsarex.Messenger.Client;

sealed class AttachmentHttpTransport:IDisposable
{
 /// <summary>
 /// Fixed 4 MiB (4194304 bytes) split: chunk i starts at i*ChunkSize, and ValidateStatus rejects a
 /// server status that reports any other size.
 /// </summary>
 internal const int ChunkSize=4*1024*1024;
 /// <summary>
 /// Web defaults give camelCase names, so anonymous bodies serialize as originalCiphertextLength
 /// and similar, and reading is case-insensitive.
 /// </summary>
 static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
 internal sealed record Chunk(int Index,int Length,string Sha256Hex);
 internal sealed record Status(string UploadId,string State,long CiphertextLength,int ChunkSize,int ExpectedChunks,long ReceivedBytes,string Sha256Hex,DateTimeOffset ExpiresAt,IReadOnlyList<Chunk> Chunks);
 /// <summary>
 /// Code holds the server's error string or a fallback such as HTTP_500; as an IOException subclass
 /// it is excluded from the plain-IOException retry test in RetryableChunkFailure.
 /// </summary>
 internal class Failure(string code):IOException{internal string Code{get;}=code;}
 /// <summary>
 /// Thrown only by Error when KnownBusyDelay accepts a 429 reply; the retry loops catch it and wait
 /// Delay before the next attempt.
 /// </summary>
 sealed class KnownBusy(TimeSpan delay):Failure("ATTACHMENT_BUSY"){internal TimeSpan Delay{get;}=delay;}
 readonly HttpClient client;readonly TimeProvider clock;readonly AttachmentWorkerPool workers;
 /// <summary>
 /// A created handler, or a supplied HttpClientHandler, is forced to no redirects and no cookies;
 /// other handler types are used as given. The client timeout is infinite because each attempt is
 /// bounded by its own AttachmentDeadline token.
 /// </summary>
 internal AttachmentHttpTransport(Uri endpoint,HttpMessageHandler? handler=null,TimeProvider? timeProvider=null,AttachmentWorkerPool? workerPool=null)
 {
  handler??=new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false};
  if(handler is HttpClientHandler h){h.AllowAutoRedirect=false;h.UseCookies=false;}
  clock=timeProvider??TimeProvider.System;
  workers=workerPool??new AttachmentWorkerPool();
  client=new(handler){BaseAddress=endpoint,Timeout=Timeout.InfiniteTimeSpan};
 }
 /// <summary>
 /// Ids must be exactly 32 lowercase hex characters (IsAsciiHexDigit admits A-F, the IsUpper test
 /// then rejects them) and digests 64 lowercase hex characters, so values placed in URL paths are
 /// plain segments.
 /// </summary>
 static void ValidateId(string? value){if(value is null||value.Length!=32||value.Any(c=>!char.IsAsciiHexDigit(c)||char.IsUpper(c)))throw new IOException("Некорректный идентификатор файла");}static bool IsDigest(string? value)=>value is not null&&value.Length==64&&value.All(c=>(c>='a'&&c<='f')||(c>='0'&&c<='9'));
 /// <summary>
 /// The path resolves relative to BaseAddress by Uri rules, so a base that does not end in '/' has
 /// its last segment replaced.
 /// </summary>
 HttpRequestMessage Request(HttpMethod method,string path,string token)=>new(method,new Uri(client.BaseAddress!,path)){Headers={Authorization=new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",token)}};
 /// <summary>
 /// Only headers are awaited; any 3xx status or a request URI that changed during sending disposes
 /// the response and throws, even if the handler itself followed the redirect.
 /// </summary>
 async Task<HttpResponseMessage> Send(HttpRequestMessage request,CancellationToken ct)
 {
  var original=request.RequestUri;var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct);
  if((int)response.StatusCode is>=300 and<=399||request.RequestUri!=original||(response.RequestMessage?.RequestUri is Uri u&&u!=original))
  {try{response.Dispose();}catch(Exception e) when(e is not OutOfMemoryException){}throw new IOException("Перенаправление файла запрещено");}
  return response;
 }
 static async Task<byte[]> BoundedBody(HttpResponseMessage response,CancellationToken ct)
 {
  // Content-Length is checked up front, and the loop below enforces the same cap when the length
  // is absent or wrong: with 60 KiB buffered, an 8 KiB read reaches 68 KiB > 65536 and throws.
  if(response.Content.Headers.ContentLength is >64*1024)throw new IOException("Слишком большой ответ файлового API");
  await using var input=await response.Content.ReadAsStreamAsync(ct);using MemoryStream buffer=new();byte[] chunk=new byte[8192];
  try
  {
   int read;while((read=await input.ReadAsync(chunk,ct))!=0){if(buffer.Length+read>64*1024)throw new IOException("Слишком большой ответ файлового API");await buffer.WriteAsync(chunk.AsMemory(0,read),ct);}
   // The returned copy belongs to the caller, who zeroes it; the finally below wipes the read
   // buffer and the MemoryStream's backing array.
   return buffer.ToArray();
  }finally{CryptographicOperations.ZeroMemory(chunk);CryptographicOperations.ZeroMemory(buffer.GetBuffer());}
 }
 static void Error(HttpResponseMessage response,ReadOnlySpan<byte> bytes)
 {
  // Success returns without parsing; otherwise the code defaults to HTTP_ plus the numeric status.
  if(response.IsSuccessStatusCode)return;string code="HTTP_"+(int)response.StatusCode;
  var retry=KnownBusyDelay(response,bytes);
  if(retry is TimeSpan delay)throw new KnownBusy(delay);
  // Only an "error" string of up to 64 characters from A-Z, 0-9 and underscore replaces the
  // default. A non-object root or non-string value throws InvalidOperationException, a missing key
  // KeyNotFoundException; all are swallowed so the HTTP_ code stands.
  try{using var document=JsonDocument.Parse(bytes.ToArray());string? value=document.RootElement.GetProperty("error").GetString();if(value is not null&&value.Length<=64&&value.All(c=>(c>='A'&&c<='Z')||(c>='0'&&c<='9')||c=='_'))code=value;}
  catch(Exception e) when(e is JsonException or InvalidOperationException or System.Collections.Generic.KeyNotFoundException){}
  throw new Failure(code);
 }
 static TimeSpan? KnownBusyDelay(HttpResponseMessage response,ReadOnlySpan<byte> bytes)
 {
  // A busy retry needs a 429, exactly one Retry-After value given as a delta of 1 to 2 seconds,
  // and a body that is exactly {"error":"ATTACHMENT_BUSY"}. Retry-After: 1 yields one second;
  // Retry-After: 5 or a date yields null, so Error throws a plain Failure.
  if(response.StatusCode!=System.Net.HttpStatusCode.TooManyRequests||bytes.Length>64*1024)return null;
  try
  {
   if(!response.Headers.TryGetValues("Retry-After",out var raw)||raw.Count()!=1)return null;var retry=response.Headers.RetryAfter;
   if(retry?.Date is not null||retry?.Delta is not { }value||value<TimeSpan.FromSeconds(1)||value>TimeSpan.FromSeconds(2))return null;
   using var document=JsonDocument.Parse(bytes.ToArray());var root=document.RootElement;
   return root.ValueKind is JsonValueKind.Object&&root.EnumerateObject().Count()==1&&root.TryGetProperty("error",out var code)&&code.ValueKind is JsonValueKind.String&&code.GetString()=="ATTACHMENT_BUSY"?value:null;
  }catch(Exception e) when(e is JsonException or InvalidOperationException or FormatException){return null;}
 }
 /// <summary>
 /// Each attempt builds a new deadline, request and auth() token. Only KnownBusy is retried here,
 /// at most twice, after waiting its delay on the injected clock; the third busy reply or any other
 /// error propagates.
 /// </summary>
 Task<T> JsonRequest<T>(HttpMethod method,string path,Func<string> auth,Action guard,object? body,CancellationToken ct,TimeSpan? timeout=null)=>workers.Run<T>(async token=>
 {
  for(int attempt=1;;attempt++)
  {
   token.ThrowIfCancellationRequested();guard();using var deadline=new AttachmentDeadline(timeout??AttachmentTimeouts.Request,clock,token);
   try
   {
    // A null body sends no content, as for GetStatus.
    using var request=Request(method,path,auth());if(body is not null)request.Content=JsonContent.Create(body,options:Json);
    HttpResponseMessage? response=null;Exception? primary=null;
    try
    {
     response=await Send(request,deadline.Token);var bytes=await BoundedBody(response,deadline.Token);
     try
     {
      // Error runs before deserialization, so a non-success body is never read as T; a JSON null
      // result counts as malformed and is rethrown below as IOException.
      deadline.Token.ThrowIfCancellationRequested();guard();Error(response,bytes);return(JsonSerializer.Deserialize<T>(bytes,Json)??throw new JsonException());
     }
     catch(JsonException){throw new IOException("Некорректный ответ файлового API");}finally{CryptographicOperations.ZeroMemory(bytes);}
    }catch(Exception error){primary=error;throw;}
    finally{await CloseResponse(null,response,primary);}
   }catch(KnownBusy busy) when(attempt<3&&!token.IsCancellationRequested){token.ThrowIfCancellationRequested();guard();await Task.Delay(busy.Delay,clock,token);token.ThrowIfCancellationRequested();guard();}
  }
 },guard,ct);
 /// <summary>
 /// The returned status is not validated here; callers pass it to ValidateStatus with expectedId
 /// null.
 /// </summary>
 internal Task<Status> Initialize(Func<string> auth,Action guard,long original,long length,string digest,CancellationToken ct)=>JsonRequest<Status>(HttpMethod.Post,"attachments",auth,guard,new{originalCiphertextLength=original,ciphertextLength=length,sha256Hex=digest},ct);
 internal Task<Status> GetStatus(Func<string> auth,Action guard,string id,CancellationToken ct){ValidateId(id);return JsonRequest<Status>(HttpMethod.Get,"attachments/"+id,auth,guard,null,ct);}
 /// <summary>
 /// Completion uses AttachmentTimeouts.Complete rather than the default request timeout.
 /// </summary>
 internal Task<Status> Complete(Func<string> auth,Action guard,string id,CancellationToken ct){ValidateId(id);return JsonRequest<Status>(HttpMethod.Post,"attachments/"+id+"/complete",auth,guard,new{},ct,AttachmentTimeouts.Complete);}
 internal Task<ConversationAttachmentGrant> Grant(Func<string> auth,Action guard,string cid,string id,CancellationToken ct){ValidateId(cid);ValidateId(id);return JsonRequest<ConversationAttachmentGrant>(HttpMethod.Post,"conversations/"+cid+"/attachments",auth,guard,new ShareAttachmentRequest(id),ct);}
 internal static void ValidateStatus(Status status,string? expectedId,long length,string digest)
 {
  // expected is the ceiling of length/ChunkSize: 10485760 bytes gives (10485760+4194303)/4194304 =
  // 3. Length 0 gives 0 chunks, so the list must be empty.
  if(status is null)throw new IOException("Нет состояния файла");ValidateId(status.UploadId);int expected=checked((int)((length+ChunkSize-1)/ChunkSize));
  // expectedId null skips the id match. Expiry is compared with the system UTC clock, not the
  // injected TimeProvider.
  if((expectedId is not null&&status.UploadId!=expectedId)||status.State is not("uploading"or"complete")||status.CiphertextLength!=length||status.Sha256Hex!=digest||status.ChunkSize!=ChunkSize||status.ExpectedChunks!=expected||status.ExpiresAt<=DateTimeOffset.UtcNow||status.Chunks is null||status.Chunks.Count>expected)throw new IOException("Состояние файла не соответствует шифротексту");
  HashSet<int> seen=[];long total=0;
  // Only the last index may be short: for 10485760 bytes, index 2 must be 10485760 - 2*4194304 =
  // 2097152 bytes. Duplicates fail seen.Add, which Upload's ToDictionary depends on.
  foreach(var chunk in status.Chunks){int expectedLength=chunk.Index==expected-1?(int)(length-(long)chunk.Index*ChunkSize):ChunkSize;if(chunk.Index<0||chunk.Index>=expected||!seen.Add(chunk.Index)||chunk.Length!=expectedLength||!IsDigest(chunk.Sha256Hex))throw new IOException("Некорректный список блоков файла");total+=chunk.Length;}
  // ReceivedBytes must equal the summed chunk lengths, and a complete upload must list every index
  // covering the full length.
  if(total!=status.ReceivedBytes||status.State=="complete"&&(seen.Count!=expected||total!=length))throw new IOException("Некорректная длина загрузки");
 }
 /// <summary>
 /// Retryable only while the operation is live and the failure is the per-request timer expiring, a
 /// connection error or early end of response, or a plain IOException wrapping exactly a
 /// SocketException with ConnectionReset. Exact type checks exclude subclasses such as Failure.
 /// </summary>
 static bool RetryableChunkFailure(Exception error,AttachmentDeadline request,CancellationToken operation)=>!operation.IsCancellationRequested&&(error is OperationCanceledException?request.RequestTimerExpired:error is HttpRequestException{HttpRequestError:HttpRequestError.ConnectionError or HttpRequestError.ResponseEnded}||error is HttpIOException{HttpRequestError:HttpRequestError.ResponseEnded}||(error is IOException i&&i.GetType()==typeof(IOException)&&i.InnerException is System.Net.Sockets.SocketException socket&&socket.GetType()==typeof(System.Net.Sockets.SocketException)&&socket.SocketErrorCode==System.Net.Sockets.SocketError.ConnectionReset));

 async Task UploadChunk(string uploadId,int index,byte[] buffer,int length,string digest,Func<string> auth,Action guard,CancellationToken ct)
 {
  for(int attempt=1;;attempt++)
  {
   ct.ThrowIfCancellationRequested();guard();using var deadline=new AttachmentDeadline(AttachmentTimeouts.Request,clock,ct);
   // knownNonSuccessHeaders and validationStarted stop transport retries once the server returned
   // a non-success status or a full body was read, so a rejected or already acknowledged PUT is
   // not resent.
   bool knownNonSuccessHeaders=false,validationStarted=false;TimeSpan? retryDelay=null;
   try
   {
    using var request=Request(HttpMethod.Put,$"attachments/{uploadId}/chunks/{index}",auth());
    // The server receives the chunk digest in X-Chunk-SHA256 and echoes it back in the
    // acknowledgement checked below.
    request.Headers.Add("X-Chunk-SHA256",digest);request.Content=new ByteArrayContent(buffer,0,length);request.Content.Headers.ContentType=new("application/octet-stream");
    HttpResponseMessage? response=null;Exception? primary=null;
    try
    {
     response=await Send(request,deadline.Token);knownNonSuccessHeaders=!response.IsSuccessStatusCode;var bytes=await BoundedBody(response,deadline.Token);
     validationStarted=true;
     try
     {
      // A malformed acknowledgement throws from Parse or GetProperty and propagates without retry
      // because validationStarted is already set.
      deadline.Token.ThrowIfCancellationRequested();guard();Error(response,bytes);using var document=JsonDocument.Parse(bytes);var chunk=document.RootElement.GetProperty("chunk");
      if(chunk.GetProperty("index").GetInt32()!=index||chunk.GetProperty("length").GetInt32()!=length||chunk.GetProperty("sha256Hex").GetString()!=digest)throw new IOException("Подтверждение блока не совпадает");
      ct.ThrowIfCancellationRequested();guard();
     }finally{CryptographicOperations.ZeroMemory(bytes);}
    }catch(Exception error){primary=error;throw;}
    finally{await CloseResponse(null,response,primary);}
    // Leaves the retry loop only after a matching acknowledgement; the using scopes are disposed
    // first.
    break;
   }
   catch(KnownBusy busy) when(attempt<3&&!ct.IsCancellationRequested){retryDelay=busy.Delay;}
   catch(Exception error) when(!knownNonSuccessHeaders&&!validationStarted&&attempt<3&&RetryableChunkFailure(error,deadline,ct)){ct.ThrowIfCancellationRequested();guard();}
   ct.ThrowIfCancellationRequested();guard();
   // Waits the server's busy delay, otherwise 250 ms after the first failure and 1000 ms after the
   // second; a third failure propagates from the catch filters.
   var delay=retryDelay??TimeSpan.FromMilliseconds(attempt==1?250:1000);
   await Task.Delay(delay,clock,ct);ct.ThrowIfCancellationRequested();guard();
  }
 }
 internal async Task Upload(string stage,Status status,Func<string> auth,Action guard,Action<long> progress,CancellationToken ct)
 {
  // Keyed by index; the server's accepted chunks are checked against local data rather than
  // uploaded again.
  var chunks=status.Chunks.ToDictionary(c=>c.Index);
  await using var source=new FileStream(stage,FileMode.Open,FileAccess.Read,FileShare.Read,64*1024,FileOptions.RandomAccess|FileOptions.Asynchronous);
  // The staged file must match the validated status in length and, below, in SHA-256 before any
  // chunk is sent.
  if(source.Length!=status.CiphertextLength)throw new IOException("Изменился staging файла");
  byte[] check=new byte[64*1024];
  try
  {
   using var whole=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);long hashed=0;
   int got;while((got=await source.ReadAsync(check,ct))!=0){guard();ct.ThrowIfCancellationRequested();whole.AppendData(check,0,got);hashed+=got;}
   if(hashed!=status.CiphertextLength||Convert.ToHexStringLower(whole.GetHashAndReset())!=status.Sha256Hex)throw new CryptographicException("Изменился digest staging файла");
   guard();
  }finally{CryptographicOperations.ZeroMemory(check);}
  // next starts at -1 so Interlocked.Increment hands out 0, 1, 2 and so on, each index to exactly
  // one worker. A worker that fails cancels stop, so the other stops at its next workers.Run.
  long processed=0;object progressSync=new();int next=-1;using var stop=CancellationTokenSource.CreateLinkedTokenSource(ct);async Task Worker()
  {
   try
   {
    while(true)
    {
     var i=Interlocked.Increment(ref next);if(i>=status.ExpectedChunks)break;await workers.Run(async token=>
     {
      // Example: for 10485760 bytes index 2 reads min(4194304, 10485760-8388608) = 2097152 bytes.
      var read=checked((int)Math.Min(ChunkSize,status.CiphertextLength-(long)i*ChunkSize));var buffer=new byte[ChunkSize];
      try
      {
       // Positional reads may return fewer bytes, so the loop continues; a zero return before read
       // is reached means the file shrank.
       int offset=0;while(offset<read){int n=await RandomAccess.ReadAsync(source.SafeFileHandle,buffer.AsMemory(offset,read-offset),(long)i*ChunkSize+offset,token);if(n==0)throw new IOException("Неполный staging блок");offset+=n;}
       token.ThrowIfCancellationRequested();guard();var digest=Convert.ToHexStringLower(SHA256.HashData(buffer.AsSpan(0,read)));
       if(chunks.TryGetValue(i,out var accepted)){if(accepted.Length!=read||accepted.Sha256Hex!=digest)throw new CryptographicException("Серверный блок не совпадает со staging");}
       else await UploadChunk(status.UploadId,i,buffer,read,digest,auth,guard,token);
       // processed is shared by both workers, so it is updated and reported under the lock;
       // reports follow completion order, not index order.
       token.ThrowIfCancellationRequested();guard();lock(progressSync){processed+=read;progress(processed);}
      }finally{CryptographicOperations.ZeroMemory(buffer);}
     },guard,stop.Token);
    }
   }
   catch(Exception){await stop.CancelAsync();throw;}
  }
  // The first hashing loop left Position at the end, so it is reset; the second full hash catches
  // changes made to the file during upload.
  await Task.WhenAll(Worker(),Worker());guard();ct.ThrowIfCancellationRequested();source.Position=0;byte[] finalBuffer=new byte[64*1024];
  try
  {
   using var finalHash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);long finalLength=0;
   int count;while((count=await source.ReadAsync(finalBuffer,ct))!=0){guard();ct.ThrowIfCancellationRequested();finalHash.AppendData(finalBuffer,0,count);finalLength+=count;}
   if(finalLength!=status.CiphertextLength||Convert.ToHexStringLower(finalHash.GetHashAndReset())!=status.Sha256Hex)throw new CryptographicException("Изменился digest staging файла");
   guard();
  }finally{CryptographicOperations.ZeroMemory(finalBuffer);}
 }
 internal async Task DownloadRanges(Status status,AttachmentPartialCache cache,Func<string> auth,Action guard,Action<long> reserveMissing,Action<long> progress,CancellationToken ct)
 {
  // Validating against its own fields checks only internal consistency and expiry; a ranged
  // download requires a completed upload.
  ValidateStatus(status,status.UploadId,status.CiphertextLength,status.Sha256Hex);if(status.State!="complete")throw new IOException("Вложение не завершено");
  // processed starts at the bytes the cache already holds; reserveMissing receives the bytes still
  // to fetch.
  long processed=await cache.Revalidate(status.Chunks,guard,ct);reserveMissing(status.CiphertextLength-processed);progress(processed);
  // Only chunks the cache lacks are fetched, in ascending index order, with the same counter and
  // stop scheme as Upload.
  var missing=status.Chunks.OrderBy(x=>x.Index).Where(x=>!cache.Has(x.Index)).ToArray();int next=-1;object progressSync=new();using var stop=CancellationTokenSource.CreateLinkedTokenSource(ct);
  async Task Worker()
  {
   try
   {
    while(true)
    {
     int i=Interlocked.Increment(ref next);if(i>=missing.Length)break;var part=missing[i];await workers.Run(async token=>
     {
      var buffer=new byte[ChunkSize];try
      {
      // The chunk is stored before progress is counted, and reserveMissing shrinks with every
      // stored chunk.
      await DownloadRange(status,part,buffer,auth,guard,token);await cache.Store(part,buffer.AsMemory(0,part.Length),guard,token);token.ThrowIfCancellationRequested();guard();lock(progressSync){processed+=part.Length;reserveMissing(status.CiphertextLength-processed);progress(processed);}
      }finally{CryptographicOperations.ZeroMemory(buffer);}
     },guard,stop.Token);
    }
   }
   catch(Exception){await stop.CancelAsync();throw;}
  };
  // Whole-file verification runs only after both workers finish without error.
  await Task.WhenAll(Worker(),Worker());ct.ThrowIfCancellationRequested();guard();await cache.VerifyWhole(guard,ct);
 }
 async Task DownloadRange(Status status,Chunk part,byte[] buffer,Func<string> auth,Action guard,CancellationToken ct)
 {
  // Range ends are inclusive: index 2 of length 2097152 gives start 8388608 and end 10485759.
  long start=(long)part.Index*ChunkSize,end=start+part.Length-1;
  for(int attempt=1;;attempt++)
  {
   ct.ThrowIfCancellationRequested();guard();using var deadline=new AttachmentDeadline(AttachmentTimeouts.Request,clock,ct);
   bool knownNonSuccess=false,denied=false;TimeSpan? retryDelay=null;
   try
   {
    // If-Match carries the strong ETag built from the expected digest.
    using var request=Request(HttpMethod.Get,$"attachments/{status.UploadId}/content",auth());request.Headers.Range=new System.Net.Http.Headers.RangeHeaderValue(start,end);request.Headers.IfMatch.Add(new System.Net.Http.Headers.EntityTagHeaderValue("\""+status.Sha256Hex+"\""));
    HttpResponseMessage? response=null;Stream? input=null;Exception? primary=null;
    try
    {
     // A non-success status always makes Error throw, either KnownBusy for retry or Failure.
     response=await Send(request,deadline.Token);knownNonSuccess=!response.IsSuccessStatusCode;if(knownNonSuccess){var error=await BoundedBody(response,deadline.Token);try{deadline.Token.ThrowIfCancellationRequested();guard();Error(response,error);}finally{CryptographicOperations.ZeroMemory(error);}}
     var range=response.Content.Headers.ContentRange;
     // Any mismatch in status 206, strong ETag, Content-Range, Content-Length or content encoding
     // sets denied so it is not retried.
     if(response.StatusCode!=System.Net.HttpStatusCode.PartialContent||response.Headers.ETag?.IsWeak!=false||response.Headers.ETag!.Tag!="\""+status.Sha256Hex+"\""||range is null||range.Unit!="bytes"||range.From!=start||range.To!=end||range.Length!=status.CiphertextLength||response.Content.Headers.ContentLength!=part.Length||response.Content.Headers.ContentEncoding.Count!=0){denied=true;throw new IOException("Ответ диапазона не совпадает с вложением");}
     // A short body becomes HttpIOException ResponseEnded, which RetryableChunkFailure accepts for
     // retry.
     input=await response.Content.ReadAsStreamAsync(deadline.Token);try{await input.ReadExactlyAsync(buffer.AsMemory(0,part.Length),deadline.Token);}catch(EndOfStreamException){throw new HttpIOException(HttpRequestError.ResponseEnded,"Неполный диапазон вложения");}
     // Probes for one extra byte. When the chunk fills the buffer the probe lands at offset 0, but
     // any byte read there throws, so overwritten data is never stored.
     if(await input.ReadAsync(buffer.AsMemory(part.Length<buffer.Length?part.Length:0,1),deadline.Token)!=0){denied=true;throw new IOException("Лишние байты диапазона");}
     // The digest check runs on exactly part.Length bytes and, on mismatch, sets denied so there
     // is no retry.
     deadline.Token.ThrowIfCancellationRequested();guard();ct.ThrowIfCancellationRequested();if(Convert.ToHexStringLower(SHA256.HashData(buffer.AsSpan(0,part.Length)))!=part.Sha256Hex){denied=true;throw new CryptographicException("Digest диапазона не совпадает");}break;
    }
    catch(Exception error){primary=error;throw;}
    finally{await CloseResponse(input,response,primary);}
   }
   catch(KnownBusy busy) when(attempt<3&&!ct.IsCancellationRequested){retryDelay=busy.Delay;}
   catch(Exception error) when(!knownNonSuccess&&!denied&&attempt<3&&RetryableChunkFailure(error,deadline,ct)){ct.ThrowIfCancellationRequested();guard();}
   ct.ThrowIfCancellationRequested();guard();
   var delay=retryDelay??TimeSpan.FromMilliseconds(attempt==1?250:1000);
   await Task.Delay(delay,clock,ct);ct.ThrowIfCancellationRequested();guard();
  }
 }
 /// <summary>
 /// Closes the stream before its response and keeps the first cleanup error.
 /// </summary>
 static async ValueTask CloseResponse(Stream? input,HttpResponseMessage? response,Exception? primary)
 {
  Exception? cleanup=null;
  try{if(input is not null)await input.DisposeAsync();}catch(Exception e) when(e is not OutOfMemoryException){cleanup=e;}
  try{response?.Dispose();}catch(Exception e) when(e is not OutOfMemoryException){cleanup??=e;}
  // A cleanup error is rethrown with its stack only when no primary error exists, so it never
  // masks the original failure.
  if(primary is null&&cleanup is not null)System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(cleanup).Throw();
 }
 /// <summary>
 /// The client was built with the handler, so disposing it also disposes the handler; the worker
 /// pool is not disposed here.
 /// </summary>
 public void Dispose()=>client.Dispose();
}
