/*
 * Copies one message's text, or a selection from it, out through a caller-supplied writer. The
 * JSON payload is checked strictly first. The client then resolves the text, and only if the host
 * is still current and the resolved visibility may still be published is the text written and that
 * visibility returned.
 */
using System.Linq;
using System.Text.Json;

namespace Selsarex.Messenger.Client;

public static class NativeMessageClipboard
{
    public static long Copy(DeviceClient client,bool ownerMode,JsonElement payload,Func<bool> hostCurrent,Action<string> write)
    {
        ArgumentNullException.ThrowIfNull(client);ArgumentNullException.ThrowIfNull(hostCurrent);ArgumentNullException.ThrowIfNull(write);
        if(ownerMode)throw new InvalidOperationException("Откройте SELSAREX для переписки.");
        if(payload.ValueKind!=JsonValueKind.Object)throw new ArgumentException("Некорректный запрос копирования.");
        // Names are sorted ordinally, so key order does not matter; a repeated key shows up twice
        // and fails both exact matches.
        var names=payload.EnumerateObject().Select(x=>x.Name).Order(StringComparer.Ordinal).ToArray();
        if(!names.AsSpan().SequenceEqual(["conversationId","messageId"]) && !names.AsSpan().SequenceEqual(["conversationId","messageId","selection"]))throw new ArgumentException("Некорректный запрос копирования.");
        // A JSON null becomes an empty string, while a non-string value makes GetString throw.
        var conversationId=payload.GetProperty("conversationId").GetString()??"";
        var messageId=payload.GetProperty("messageId").GetString()??"";
        // A null selection counts the same as no selection.
        string? selection=null;if(payload.TryGetProperty("selection",out var selectionElement)&&selectionElement.ValueKind!=JsonValueKind.Null){if(selectionElement.ValueKind!=JsonValueKind.String)throw new ArgumentException("Некорректное выделение.");selection=selectionElement.GetString();}
        // The checks run after resolving, so a screen change during resolution stops the write.
        var clip=client.ResolveMessageClipboard(conversationId,messageId,selection);if(!hostCurrent()||!client.CanPublishUi(clip.Visibility))throw new InvalidOperationException("Экран сообщения больше недоступен.");
        write(clip.Text);return clip.Visibility;
    }
}
