/*
 * Groups conversation ids under a named folder; ToString prints a placeholder instead of member
 * values.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Text.Json;
using Selsarex.Messenger.Crypto;

namespace Selsarex.Messenger.Client;

public sealed record ContactFolder(
    string Id,
    string Name,
    string[] ConversationIds)
{
    public override string ToString() => "ContactFolder(<redacted>)";
}
