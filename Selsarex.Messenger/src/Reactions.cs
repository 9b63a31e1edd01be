/*
 * Holds a fixed list of allowed reaction emoji and the message records that set or clear one
 * reaction on a target message.
 */
namespace Selsarex.Messenger;

public static class EmojiCatalog
{
    public const int Version = 1;
    public static IReadOnlyList<string> Items { get; } = Array.AsReadOnly(new[] {
        "👍","👎","❤️","🔥","😂","😮","😢","👏","🎉","💯","🤝","🙏"});
    static readonly HashSet<string> Allowed = new(Items, StringComparer.Ordinal);
    /// <summary>
    /// Returns false for null or for any string that doesn't exactly equal an item.
    /// </summary>
    public static bool IsAllowed(string? emoji) => emoji != null && Allowed.Contains(emoji);
}

public sealed record SetReactionContent(
    int Version,
    string TargetMessageId,
    long Revision,
    string Emoji);
public sealed record ClearReactionContent(
    int Version,
    string TargetMessageId,
    long Revision);
