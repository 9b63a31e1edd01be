/*
 * Holds a call's display data, plus two disposable capability objects for the in-call page and a
 * JSON converter that blocks both. RtcPageTicket stamps a call id, generation and visibility with
 * a fresh random nonce, and disposing it hands it back to its owning DeviceClient for
 * invalidation. SensitiveRtcJoinContext pairs a ticket with a pending call, a join lease and a key
 * it owns. Delivery and release both go through that same owner. Both types override ToString, so
 * logging them prints only a fixed placeholder.
 */
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace Selsarex.Messenger.Client;

public sealed record CallView(
    string CallId,
    string ConversationId,
    string Username,
    bool Video,
    string State,
    bool Incoming,
    bool MediaAttached,
    long RingExpiresAt,
    long ExpiresAt);

[JsonConverter(typeof(CallSensitiveConverter<RtcPageTicket>))]
public sealed class RtcPageTicket : IDisposable
{
    /// <summary>
    /// IssuedAt comes from Stopwatch ticks taken at construction, so it is a monotonic counter
    /// value and not wall-clock time.
    /// </summary>
    internal readonly DeviceClient Owner;internal readonly string CallId;internal readonly long Generation;internal readonly long Visibility;internal bool Used;internal bool Invalid;internal readonly long IssuedAt=System.Diagnostics.Stopwatch.GetTimestamp();
    /// <summary>
    /// Each ticket gets its own nonce once: 32 random bytes become 64 lowercase hex characters.
    /// </summary>
    public string Nonce{get;}=Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
    internal RtcPageTicket(DeviceClient owner,string id,long generation,long visibility){Owner=owner;CallId=id;Generation=generation;Visibility=visibility;}
    public void Dispose()=>Owner.InvalidateRtcTicket(this);
    public override string ToString()=>"RtcPageTicket(<native capability>)";
}

[JsonConverter(typeof(CallSensitiveConverter<SensitiveRtcJoinContext>))]
public sealed class SensitiveRtcJoinContext:IDisposable
{
    internal readonly DeviceClient Owner;internal readonly RtcPageTicket Ticket;internal readonly PendingCall Call;internal byte[]? Key;internal CallJoinLease? Lease;internal bool Delivered;internal readonly object Sync=new();
    internal SensitiveRtcJoinContext(DeviceClient owner,RtcPageTicket ticket,PendingCall call,CallJoinLease lease,byte[] ownedKey){Owner=owner;Ticket=ticket;Call=call;Lease=lease;Key=ownedKey;}
    public void DeliverToTrustedPage(string verifiedDocumentUri,string handshakeNonce,Action<ReadOnlyMemory<byte>> nativeDelivery)=>Owner.DeliverRtcContext(this,verifiedDocumentUri,handshakeNonce,nativeDelivery);
    public void Dispose()
    {
        // Zeroing and clearing happen under Sync, so other code that locks Sync sees either the
        // full key or none.
        lock(Sync)
        {
            // The bytes are overwritten in place before the reference is dropped, so the array
            // holds no key even if it is still referenced elsewhere.
            if(Key is not null)CryptographicOperations.ZeroMemory(Key);
            Key=null;
            Lease=null;
        }
        Owner.ReleaseRtcContext(this);
    }
    public override string ToString()=>"SensitiveRtcJoinContext(<redacted>)";
}

/// <summary>
/// Both directions throw NotSupportedException, so a ticket or join context can never be read from
/// or written to general JSON.
/// </summary>
public sealed class CallSensitiveConverter<T>:JsonConverter<T>
{
    public override T? Read(ref System.Text.Json.Utf8JsonReader reader,Type type,System.Text.Json.JsonSerializerOptions options)=>throw new NotSupportedException("RTC credential не принимается из общего JSON bridge");
    public override void Write(System.Text.Json.Utf8JsonWriter writer,T value,System.Text.Json.JsonSerializerOptions options)=>throw new NotSupportedException("RTC credential предназначен только изолированной native странице");
}
