/*
 * Carries the state handed between two native host calls during an alarm purge, and reports the
 * purge's result. The ticket records its owner, several counters and a Stopwatch issue time. It
 * hides its contents in ToString, and its JSON converter refuses both reading and writing.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Selsarex.Messenger.Updates;

namespace Selsarex.Messenger.Client;

/// <summary>Одноразовый билет очистки между двумя вызовами native host.</summary>
[JsonConverter(typeof(AlarmTicketJsonConverter))]
public sealed class AlarmPurgeTicket
{
    internal readonly DeviceClient Owner;
    internal readonly long Generation;
    internal readonly long Visibility;
    /// <summary>
    /// These are raw Stopwatch ticks, so they can only be compared with other
    /// Stopwatch.GetTimestamp values, not with wall-clock time.
    /// </summary>
    internal readonly long IssuedAt;
    internal readonly long Revision;
    /// <summary>
    /// This is the ticket's only mutable field. All the others are fixed at construction.
    /// </summary>
    internal bool Invalid;
    internal AlarmPurgeTicket(DeviceClient owner,long generation,long visibility,long revision)
    {Owner=owner;Generation=generation;Visibility=visibility;Revision=revision;IssuedAt=Stopwatch.GetTimestamp();}
    public override string ToString()=>"AlarmPurgeTicket(<redacted>)";
}
public sealed class AlarmTicketJsonConverter:JsonConverter<AlarmPurgeTicket>
{
    /// <summary>
    /// Throwing in both directions means the ticket can never leave or enter the process through
    /// System.Text.Json.
    /// </summary>
    public override AlarmPurgeTicket Read(ref Utf8JsonReader reader,Type type,JsonSerializerOptions options)
        =>throw new NotSupportedException("Ticket ALARM принадлежит только native host");
    public override void Write(Utf8JsonWriter writer,AlarmPurgeTicket value,JsonSerializerOptions options)
        =>throw new NotSupportedException("Ticket ALARM не передаётся в JSON");
}
/// <summary>
/// Locked is true unless the caller sets it otherwise.
/// </summary>
public sealed record AlarmPurgeResult(int RemovedChats,int RemotePending,bool Locked=true);
