/*
 * Provides a fixed catalog of sticker and animation items with an allowlist check, username
 * validation that yields a trimmed display form and an uppercase canonical key for comparison, and
 * constant limits for calls and messaging. Username input is checked character by character,
 * measured in text elements and UTF-8 bytes, then folded by NFKC and invariant uppercasing, so
 * different spellings of the same name compare equal. The display form is what gets returned to
 * callers, and the key is used only for comparison and search.
 */
using System.Buffers;
using System.Text;

namespace Selsarex.Messenger;

public sealed record RichMediaPack(
    string Pack,
    IReadOnlyList<RichMediaItem> Stickers,
    IReadOnlyList<RichMediaItem> Animations);

public static class RichMediaCatalog
{
    public const string PackId = "selsarex-original-v1";

    /// <summary>
    /// Stickers have only a PNG path and pass null as the last argument, while animations pass a
    /// GIF path followed by a PNG of the same id.
    /// </summary>
    static RichMediaItem Sticker(string id, string label) => new(id, label, $"packs/{PackId}/{id}.png", null);
    static RichMediaItem Animation(string id, string label) => new(id, label, $"packs/{PackId}/{id}.gif", $"packs/{PackId}/{id}.png");

    /// <summary>
    /// Array.AsReadOnly wraps the arrays, so holders of the pack cannot replace items through the
    /// exposed lists.
    /// </summary>
    public static RichMediaPack Pack { get; } = new(
        PackId,
        Array.AsReadOnly([
            Sticker("hello", "Привет"), Sticker("ok", "Всё хорошо"), Sticker("thanks", "Спасибо"),
            Sticker("go", "Вперёд"), Sticker("quiet", "Тихо"), Sticker("truth", "Правда"),
            Sticker("goodnight", "Спокойной ночи"), Sticker("celebrate", "Праздник"), Sticker("love", "С любовью"),
            Sticker("wow", "Вот это да"), Sticker("coffee", "Кофе"), Sticker("alarm", "Внимание")]),
        Array.AsReadOnly([
            Animation("typing", "Печатаю"), Animation("pulse", "На связи"), Animation("confetti", "Ура"),
            Animation("wave", "Привет"), Animation("heart", "Сердце"), Animation("loading", "Подождите")]));

    /// <summary>
    /// Fails when the pack id differs or item is null, and an unknown kind selects an empty list,
    /// so any kind other than "sticker" or "animation" returns false.
    /// </summary>
    public static bool IsAllowed(string kind, string pack, string item) => pack == PackId && item is not null &&
        (kind == "sticker" ? Pack.Stickers : kind == "animation" ? Pack.Animations : Array.Empty<RichMediaItem>())
            .Any(x => x.Id == item);
}

public static class UsernamePolicy
{
    public const string ReservedOwner = "@selsarex-owner";

    public static string NormalizeDisplay(string value, bool allowReserved = false) =>
        Normalize(value, 3, allowReserved);

    /// <summary>
    /// Search allows two text elements and the reserved name, and returns the key, so "  Ab "
    /// becomes "AB".
    /// </summary>
    public static string NormalizeSearchPrefix(string value) => KeyCore(Normalize(value, 2, allowReserved: true));

    static string Normalize(string value, int minimum, bool allowReserved)
    {
        // The raw 256-character cap applies before trimming, so padded input can fail even if its
        // trimmed form is short.
        if (value is null || value.Length > 256) throw new ArgumentException("Недопустимая длина имени");
        ValidateCharacters(value);
        // Only ASCII spaces are trimmed; every other space separator has already been rejected by
        // the validation above.
        string trimmed = value.Trim(' ');
        int[] positions = System.Globalization.StringInfo.ParseCombiningCharacters(trimmed);
        if (positions.Length < minimum || positions.Length > 32 ||
            Encoding.UTF8.GetByteCount(trimmed) > 512)
            throw new ArgumentException("Недопустимая длина имени");
        foreach (int position in positions)
        {
            Rune rune = Rune.GetRuneAt(trimmed, position);
            var category = Rune.GetUnicodeCategory(rune);
            // A mark at the start of an element means it had no base character before it, as in a
            // name that begins with U+0301.
            if (category is System.Globalization.UnicodeCategory.NonSpacingMark or
                System.Globalization.UnicodeCategory.SpacingCombiningMark or
                System.Globalization.UnicodeCategory.EnclosingMark)
                throw new ArgumentException("Комбинируемый знак должен следовать за видимым символом");
        }
        string key = KeyCore(trimmed);
        // The key is validated again because compatibility folding can produce characters the raw
        // check never saw.
        ValidateCharacters(key);
        // Comparing keys also blocks case or compatibility variants of the reserved name, not just
        // the exact string.
        if (!allowReserved && key == KeyCore(ReservedOwner)) throw new ArgumentException("Это имя зарезервировано системой");
        return trimmed;
    }

    static void ValidateCharacters(string value)
    {
        ReadOnlySpan<char> span = value;
        while (!span.IsEmpty)
        {
            // An unpaired surrogate does not decode to Done, so the whole name is rejected instead
            // of having the character replaced.
            if (Rune.DecodeFromUtf16(span, out Rune rune, out int length) != OperationStatus.Done)
                throw new ArgumentException("В имени запрещены непарные surrogate");
            span = span[length..];
            var category = Rune.GetUnicodeCategory(rune);
            int code = rune.Value;
            bool invalid = category is
                System.Globalization.UnicodeCategory.LineSeparator or
                System.Globalization.UnicodeCategory.ParagraphSeparator or
                System.Globalization.UnicodeCategory.Control or
                System.Globalization.UnicodeCategory.Format or
                System.Globalization.UnicodeCategory.Surrogate or
                System.Globalization.UnicodeCategory.PrivateUse or
                System.Globalization.UnicodeCategory.OtherNotAssigned ||
                (category == System.Globalization.UnicodeCategory.SpaceSeparator && code != '\u0020') ||
                code is 0x034F or 0x115F or 0x1160 or 0x17B4 or 0x17B5 or 0x2800 or 0x3164 or
                    0xFFA0 or 0xFFFC or 0xFFFD ||
                code is >= 0x180B and <= 0x180F ||
                code is >= 0xFE00 and <= 0xFE0F ||
                code is >= 0xE0100 and <= 0xE01EF;
            if (invalid) throw new ArgumentException("В имени запрещены управляющие и невидимые символы");
        }
    }

    /// <summary>
    /// NFKC runs again after uppercasing because the uppercase mapping can leave text that is not
    /// normalized.
    /// </summary>
    static string KeyCore(string value) =>
        value.Normalize(NormalizationForm.FormKC).ToUpperInvariant().Normalize(NormalizationForm.FormKC);
    public static string CanonicalKey(string value, bool allowReserved = false) =>
        KeyCore(NormalizeDisplay(value, allowReserved));
    /// <summary>
    /// Both sides allow the reserved name so it can be compared, but an invalid name on either side
    /// still throws.
    /// </summary>
    public static bool Same(string left, string right) => CanonicalKey(left, true) == CanonicalKey(right, true);
}

public static class CallLimits
{
    public const int RingSeconds = 60;
    public const int MaximumCallSeconds = 7_200;
    public const int MaximumLeaseSeconds = 120;
    public const int MaximumBodyBytes = 2_048;
    public const int CleanupBatchSize = 64;
    public const int MaximumActiveCalls = 128;
    /// <summary>
    /// Twice the active-call cap, which is 256.
    /// </summary>
    public const int MaximumRooms = MaximumActiveCalls * 2;
    public const string RoomPrefix = "selsarex-own-";
}

public static class MessagingLimits
{
    public const int MaximumTextBytes = 8_192;
    public const int MaximumPackageBytes = 16_384;
    public const int MaximumWireBytes = 32_768;
    public const int MaximumGroupIdBytes = 255;
    public const int InboxBatchSize = 8;
    public const int MaximumConversations = 128;
    /// <summary>
    /// 604,800 seconds is seven days.
    /// </summary>
    public const long MaximumLifetimeSeconds = 604_800;
    public const string WelcomeKind = "welcome";
    public const string ApplicationKind = "application";
}
