/*
 * Defines attachment handles that exist only on the native side. Their JSON converter throws on
 * both reading and writing, so they cannot be passed through JSON. A record describes an
 * attachment transfer in progress. ToString overrides on the handles and the record print no
 * paths, ids or streams.
 */
using System.Buffers.Binary;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Selsarex.Messenger.FileCrypto;
using Selsarex.Messenger.Crypto;

namespace Selsarex.Messenger.Client;

[JsonConverter(typeof(AttachmentCapabilityConverter<AttachmentSource>))]
public sealed class AttachmentSource : IDisposable
{
    private readonly bool leaveOpen;
    internal Stream Stream { get; }
    internal long? Length { get; }
    internal string? Name { get; }
    internal string Mime { get; }

    public AttachmentSource(Stream selectedStream, long? exactLength, string? selectedName, string mimeType, bool leaveOpen = false)
    {
        Stream = selectedStream ?? throw new ArgumentNullException(nameof(selectedStream));
        Length = exactLength;
        Name = selectedName;
        Mime = mimeType;
        this.leaveOpen = leaveOpen;
    }

    /// <summary>
    /// The wrapped stream is closed only if the caller did not pass leaveOpen.
    /// </summary>
    public void Dispose() { if (!leaveOpen) Stream.Dispose(); }
    public override string ToString() => "AttachmentSource(<native capability>)";
}

[JsonConverter(typeof(AttachmentCapabilityConverter<AttachmentExportDestination>))]
public sealed class AttachmentExportDestination
{
    internal string Path { get; }

    public AttachmentExportDestination(string userConfirmedPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userConfirmedPath);
        // The path is stored in absolute form. A relative path is resolved against the process's
        // current directory.
        Path = global::System.IO.Path.GetFullPath(userConfirmedPath);
    }

    public override string ToString() => "AttachmentExportDestination(<native capability>)";
}

public sealed class AttachmentCapabilityConverter<T> : JsonConverter<T>
{
    /// <summary>
    /// Reading throws, so a handle can only be created by native code calling the constructor.
    /// </summary>
    public override T Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) => throw new NotSupportedException("Файловый доступ выдаётся только native picker");
    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) => throw new NotSupportedException("Файловую capability нельзя передавать в WebView");
}

public sealed record PendingAttachmentTransfer(int Version, string TransferId, string ConversationId, string StageId, byte[] Descriptor, string UploadId, long CreatedAt)
{
    /// <summary>
    /// This replaces the record's generated ToString, which would print the ids.
    /// </summary>
    public override string ToString() => "PendingAttachmentTransfer(<redacted>)";
}
