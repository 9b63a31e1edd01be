/*
 * Keeps the client's local-only message actions: hiding messages through stored tombstone hashes,
 * building, checking and displaying reply references, sending replies, deleting messages locally,
 * storing contact folders, and checking the queue of message deletions. Public operations await
 * the gate, read the state with Capture(false) and write it back through CommitLocal or
 * CommitMessaging. The Saved Messages conversation is handled entirely inside
 * Identity.SavedMessages without the network; other conversations go through the Prepared
 * messaging state. The static validators throw CryptographicException so that stored state which
 * breaks their rules is refused.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text;
using System.Text.Unicode;
using Selsarex.Messenger.FileCrypto;
using Selsarex.Messenger;
using Selsarex.Messenger.Crypto;
using Selsarex.Messenger.Updates;

namespace Selsarex.Messenger.Client;

public sealed partial class DeviceClient : IDisposable
{
  /// <summary>
  /// A null tombstone list counts as empty, so nothing is hidden; matching is by ordinal comparison
  /// of the hash of the conversation and message ids.
  /// </summary>
  private static bool MessageHidden(MessagingState state, string cid, string id)
    => (state.LocalMessageTombstones ?? []).Contains(HiddenMessageHash(cid, id), StringComparer.Ordinal);
  /// <summary>
  /// Checks the tombstone format first, then treats any history entry whose hash is tombstoned as a
  /// hidden message that has come back, and refuses the whole state.
  /// </summary>
  private static void ValidateMessageActions(MessagingState state)
  {
    ValidateHidden(state.LocalMessageTombstones); var hidden = (state.LocalMessageTombstones ?? []).ToHashSet(StringComparer.Ordinal);
    if (state.History.Any(m => hidden.Contains(HiddenMessageHash(m.ConversationId, m.MessageId)))) throw new CryptographicException("Скрытое сообщение вернулось в историю");
  }
  private static void ValidateHidden(string[] hashes)
  {
    if (hashes is null) return;
    // Each entry must be exactly 64 lowercase hex characters (uppercase fails), the list may hold
    // at most MaxLocalTombstones entries, and no entry may repeat.
    if (hashes.Length > MaxLocalTombstones || hashes.Any(x => x is null || x.Length != 64 || x.Any(c => !(c is (>= '0' and <= '9') or (>= 'a' and <= 'f')))) || hashes.Distinct(StringComparer.Ordinal).Count() != hashes.Length) throw new CryptographicException("Некорректные локальные tombstones");
  }
  /// <summary>
  /// Deleting an already hidden message returns the same array, so a repeated delete uses no
  /// capacity. Otherwise it returns a new array with the hash appended, or throws when the limit is
  /// reached.
  /// </summary>
  private static string[] HideMessage(string[] hashes, string cid, string id)
  {
    hashes ??= []; string hash = HiddenMessageHash(cid, id);
    if (hashes.Contains(hash, StringComparer.Ordinal)) return hashes;
    if (hashes.Length >= MaxLocalTombstones) throw new InvalidOperationException("Лимит локальных удалений заполнен.");
    return [.. hashes, hash];
  }
  public object MessageActionCapabilities(bool nativeClipboardAvailable = false)
  {
    // Only clipboardRequiresExplicitAmount varies: 1 when nativeClipboardAvailable is true, else
    // 0. State is captured under stateSync before the answer is built.
    lock (stateSync) { Capture(false); return new { version = 1, reply = true, forward = true, selectText = true, selectVersion = 1, clipboardRequiresExplicitAmount = nativeClipboardAvailable ? 1 : 0 }; }
  }
  private static bool ReplyKind(string kind) => kind is "text" or "file" or "sticker" or "animation";
  /// <summary>
  /// Works out the quote stored in a reply. Non-text targets get a fixed label and reject any
  /// selection. For text, a selection must be non-empty, fit MaxQuoteBytes in UTF-8 and occur in
  /// the text (ordinal match). Without a selection the quote is the text's first 160 runes.
  /// </summary>
  private static string QuoteFor(MessagingLocalMessage message, string selected)
  {
    if (!ReplyKind(message.Kind)) throw new InvalidOperationException("Ответ на этот тип сообщения недоступен.");
    if (message.Kind != "text")
    {
      if (selected is not null) throw new ArgumentException("Выделить цитату можно только в тексте.");
      return message.Kind == "file" ? "Вложение" : message.Kind == "sticker" ? "Стикер" : "Анимация";
    }
    string text = message.Payload.GetProperty("text").GetString()!;
    if (selected is not null)
    {
      if (selected.Length == 0 || StrictUtf8.GetByteCount(selected) > MaxQuoteBytes || !text.Contains(selected, StringComparison.Ordinal)) throw new ArgumentException("Цитата не совпадает с текущим сообщением или слишком длинная.");
      return selected;
    }
    // Counting runes, not chars, keeps surrogate pairs whole: 200 emoji give 160 emoji, which is
    // 320 UTF-16 chars.
    return string.Concat(text.EnumerateRunes().Take(160).Select(static x => x.ToString()));
  }
  /// <summary>
  /// QuoteFor runs here, so a bad quote or a non-replyable target throws before any message is
  /// created or queued.
  /// </summary>
  private static JsonElement ReplyPayload(string text, MessagingLocalMessage source, string quote)
    => JsonSerializer.SerializeToElement(new { text, reply = new { version = 1, targetMessageId = source.MessageId, targetKind = source.Kind, quote = QuoteFor(source, quote) } }, ContentJson);
  /// <summary>
  /// Parses a reply strictly and returns false instead of throwing. The out values start as empty
  /// strings but can be filled even when the result is false.
  /// </summary>
  private static bool TryReply(JsonElement payload, out string id, out string kind, out string quote)
  {
    id = kind = quote = ""; if (!payload.TryGetProperty("reply", out var reply) || reply.ValueKind != JsonValueKind.Object) return false;
    // Sorting the property names and comparing them with the exact four-name list rejects missing,
    // extra and repeated keys.
    if (!reply.EnumerateObject().Select(static x => x.Name).Order(StringComparer.Ordinal).SequenceEqual(["quote", "targetKind", "targetMessageId", "version"], StringComparer.Ordinal) ||
      reply.GetProperty("version").ValueKind != JsonValueKind.Number || !reply.GetProperty("version").TryGetInt32(out var version) || version != 1 ||
      reply.GetProperty("targetMessageId").ValueKind != JsonValueKind.String || reply.GetProperty("targetKind").ValueKind != JsonValueKind.String || reply.GetProperty("quote").ValueKind != JsonValueKind.String) return false;
    id = reply.GetProperty("targetMessageId").GetString()!; kind = reply.GetProperty("targetKind").GetString()!; quote = reply.GetProperty("quote").GetString()!;
    // RequireId signals a bad id with ArgumentException, which is turned into false here like
    // every other failed check.
    try { RequireId(id); return ReplyKind(kind) && quote.Length > 0 && StrictUtf8.GetByteCount(quote) <= MaxQuoteBytes; } catch (ArgumentException) { return false; }
  }
  /// <summary>
  /// Builds the UI view of a text message's reply. A malformed reply is dropped and only the text
  /// is kept. A target that is not visible, is in another conversation or has a different kind
  /// gives available=false. A quote that no longer matches the target drops replyTo entirely.
  /// </summary>
  private static JsonElement MessageUiPayload(MessagingLocalMessage message, IReadOnlyDictionary<string, MessagingLocalMessage> visible)
  {
    if (message.Kind != "text") return UiPayload(message);
    string text = message.Payload.GetProperty("text").GetString()!;
    if (!TryReply(message.Payload, out string id, out string kind, out string quote)) return JsonSerializer.SerializeToElement(new { text }, ContentJson);
    if (!visible.TryGetValue(id, out var source) || source.ConversationId != message.ConversationId || source.Kind != kind)
      return JsonSerializer.SerializeToElement(new { text, replyTo = new { version = 1, id, available = false } }, ContentJson);
    try
    {
      // For a text target the stored quote passes as the selection, so it only has to still occur
      // in the target's text. For other kinds the stored label must equal the recomputed one. The
      // bare throw sends a mismatch to the same fallback as QuoteFor's own failures.
      if (QuoteFor(source, kind == "text" ? quote : null) != quote) throw new ArgumentException();
    }
    catch (ArgumentException) { return JsonSerializer.SerializeToElement(new { text }, ContentJson); }
    return JsonSerializer.SerializeToElement(new { text, replyTo = new { version = 1, id, kind, quote, available = true } }, ContentJson);
  }
  /// <summary>
  /// Rewrites a text message in conversation cid that replies to id so its payload holds only the
  /// text. Deletion runs this so surviving messages no longer point at the removed one.
  /// </summary>
  private static MessagingLocalMessage ClearReplyTo(MessagingLocalMessage message, string cid, string id)
  {
    if (message.ConversationId != cid || message.Kind != "text") return message;
    if (!message.Payload.TryGetProperty("reply", out var reply) || reply.ValueKind != JsonValueKind.Object || !reply.TryGetProperty("targetMessageId", out var target) || target.ValueKind != JsonValueKind.String || target.GetString() != id) return message;
    return message with { Payload = JsonSerializer.SerializeToElement(new { text = message.Payload.GetProperty("text").GetString() }, ContentJson) };
  }
  private static MessagingLocalMessage ClearHiddenReply(MessagingState state, MessagingLocalMessage message)
  {
    // Strips the reply only when its target is tombstoned in the message's own conversation; every
    // other case returns the message unchanged.
    if (message.Kind != "text" || !message.Payload.TryGetProperty("reply", out var reply) || reply.ValueKind != JsonValueKind.Object || !reply.TryGetProperty("targetMessageId", out var target) || target.ValueKind != JsonValueKind.String || target.GetString() is not { } id || !MessageHidden(state, message.ConversationId, id)) return message;
    return ClearReplyTo(message, message.ConversationId, id);
  }
  /// <summary>
  /// Sends a reply. In Saved Messages it is appended locally with status "saved". Elsewhere it is
  /// queued and the outbox is flushed. Network, IO and cancellation failures leave it queued and
  /// return its current status.
  /// </summary>
  public async Task<MessagingSendResult> SendReply(string conversationId, string targetMessageId, string text, string quote = null, CancellationToken ct = default)
  {
    RequireId(conversationId); RequireId(targetMessageId); if (string.IsNullOrWhiteSpace(text) || StrictUtf8.GetByteCount(text) > MessagingLimits.MaximumTextBytes) throw new ArgumentException("Текст должен содержать от 1 до 8192 байт UTF-8");
    // The timeout token comes from MessagingTimeout(ct) and limits both the wait for the gate and
    // the flush.
    using var timeout = MessagingTimeout(ct); await gate.WaitAsync(timeout.Token);
    try
    {
      var snapshot = Capture(false);
      if (snapshot.Identity.SavedMessages is { } saved && saved.ConversationId == conversationId)
      {
        // SingleOrDefault also throws if two entries share the target id.
        var target = saved.History.SingleOrDefault(x => x.MessageId == targetMessageId) ?? throw new InvalidOperationException("Сообщение для ответа удалено.");
        if (saved.History.Length >= MaxSavedMessages) throw new InvalidOperationException("Избранное заполнено.");
        string id = MessagingId(); var local = new MessagingLocalMessage(id, conversationId, "outgoing", "text", ReplyPayload(text, target, quote), MessagingNow, "saved");
        CommitLocal(snapshot, snapshot.Identity with { SavedMessages = saved with { History = [.. saved.History, local] } });
        return new(id, "saved");
      }
      // A conversation erased by ALARM refuses replies even if the target is still in history.
      RequireMessaging(snapshot); var state = Prepared(snapshot); if (WasErased(state, conversationId)) throw new InvalidOperationException("Переписка удалена ALARM.");
      var targetMessage = state.History.SingleOrDefault(x => x.ConversationId == conversationId && x.MessageId == targetMessageId) ?? throw new InvalidOperationException("Сообщение для ответа удалено.");
      string messageId = MessagingId(); snapshot = QueueContentCore(snapshot, messageId, conversationId, "text", ReplyPayload(text, targetMessage, quote), null);
      try { snapshot = await FlushOutbox(snapshot, timeout.Token); }
      catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException) { CheckSnapshot(snapshot, false); snapshot = Capture(false); }
      // The status is read from the current history and falls back to "sent" when the new id is no
      // longer there.
      CheckSnapshot(snapshot, false); return new(messageId, Prepared(snapshot).History.FirstOrDefault(x => x.MessageId == messageId)?.Status ?? "sent");
    }
    finally { gate.Release(); }
  }
  /// <summary>
  /// Hides a message on this device only. Locks are taken in the order gate, stateSync, then
  /// attachmentSync. The first result value says whether anything was removed; the second is "none"
  /// or the cache cleanup result for file messages.
  /// </summary>
  public async Task<LocalMessageDeleteResult> DeleteLocalMessage(string conversationId, string messageId, CancellationToken ct = default)
  {
    RequireId(conversationId); RequireId(messageId);
    await gate.WaitAsync(ct);
    try
    {
      lock (stateSync)
      {
        var snapshot = Capture(false);
        if (snapshot.Identity.SavedMessages is { } saved && saved.ConversationId == conversationId)
        {
          if (!saved.History.Any(x => x.MessageId == messageId)) return new(false, "none");
          var updated = saved with { History = [.. saved.History.Where(x => x.MessageId != messageId).Select(x => ClearReplyTo(x, conversationId, messageId))], LocalMessageTombstones = HideMessage(saved.LocalMessageTombstones, conversationId, messageId) };
          CommitLocal(snapshot, snapshot.Identity with { SavedMessages = updated });
          return new(true, "none");
        }
        RequireMessaging(snapshot); var state = Prepared(snapshot);
        var original = state.History.SingleOrDefault(x => x.ConversationId == conversationId && x.MessageId == messageId);
        if (original is null) return new(false, "none");
        // A file that is still being saved, or has a partial cache, blocks deletion so its
        // transfer state is not left without a message.
        lock (attachmentSync)
          if (activeAttachments.ContainsKey(messageId) || partialAttachmentCaches.ContainsKey(messageId))
            throw new InvalidOperationException("Дождитесь завершения или отмены сохранения файла.");
        // Removes the message, its reactions and the replies pointing to it, and adds a tombstone
        // so the message is refused if it reappears.
        var updatedState = state with
        {
          History = [.. state.History.Where(x => x.MessageId != messageId).Select(x => ClearReplyTo(x, conversationId, messageId))],
          Reactions = [.. Reactions(state).Where(x => x.ConversationId != conversationId || x.TargetMessageId != messageId)],
          LocalMessageTombstones = HideMessage(state.LocalMessageTombstones, conversationId, messageId)
        };
        CommitMessaging(snapshot, updatedState, null);
        return new(true, original.Kind == "file" ? CleanupHiddenMessageCache(messageId) : "none");
      }
    }
    finally { gate.Release(); }
  }
  /// <summary>
  /// A null list is allowed. There can be at most 16 folders, each with a unique valid id and a
  /// non-blank, already trimmed name of at most 64 chars and 256 UTF-8 bytes with no control
  /// characters. Each folder holds at most 64 distinct valid conversation ids.
  /// </summary>
  private static void ValidateContactFolders(ContactFolder[] folders)
  {
    if (folders is null) return;
    if (folders.Length > 16) throw new CryptographicException("Слишком много папок.");
    var seen = new HashSet<string>(StringComparer.Ordinal);
    foreach (var folder in folders)
    {
      if (folder is null) throw new CryptographicException("Некорректная папка.");
      RequireId(folder.Id); if (!seen.Add(folder.Id) || string.IsNullOrWhiteSpace(folder.Name) || folder.Name != folder.Name.Trim() || folder.Name.Length > 64 || StrictUtf8.GetByteCount(folder.Name) > 256 || folder.Name.Any(char.IsControl) || folder.ConversationIds is null || folder.ConversationIds.Length > 64 || folder.ConversationIds.Distinct(StringComparer.Ordinal).Count() != folder.ConversationIds.Length) throw new CryptographicException("Некорректная папка.");
      foreach (var conversation in folder.ConversationIds) RequireId(conversation);
    }
  }
  public IReadOnlyList<ContactFolder> ListContactFolders()
  {
    // Ids of conversations that are no longer chats are filtered out on read, but the folders
    // themselves stay, even when empty. With no messaging state, every folder comes back empty.
    lock (stateSync) { var snapshot = Capture(false); var known = (snapshot.Identity.MessagingState?.Chats ?? []).Select(static x => x.ConversationId).ToHashSet(StringComparer.Ordinal); return [.. (snapshot.Identity.ContactFolders ?? []).Select(f => f with { ConversationIds = [.. f.ConversationIds.Where(known.Contains)] })]; }
  }
  public async Task<IReadOnlyList<ContactFolder>> SetContactFolders(ContactFolder[] folders, CancellationToken ct = default)
  {
    // Copies the input before validating, so a null entry becomes a folder with null fields and
    // later changes to the caller's arrays cannot alter what was checked.
    ArgumentNullException.ThrowIfNull(folders); folders = [.. folders.Select(static f => new ContactFolder(f?.Id!, f?.Name!, [.. (f?.ConversationIds ?? [])]))]; ValidateContactFolders(folders);
    await gate.WaitAsync(ct);
    try
    {
      var snapshot = Capture(false); RequireMessaging(snapshot); var known = Prepared(snapshot).Chats.Select(static x => x.ConversationId).ToHashSet(StringComparer.Ordinal);
      // Unlike ListContactFolders, writing fails outright if any listed conversation is not a
      // current chat.
      if (folders.Any(f => f.ConversationIds.Any(x => !known.Contains(x)))) throw new InvalidOperationException("Разговор для папки больше недоступен.");
      CommitLocal(snapshot, snapshot.Identity with { ContactFolders = [.. folders.Select(static f => new ContactFolder(f.Id, f.Name, [.. f.ConversationIds]))] }); return ListContactFolders();
    }
    finally { gate.Release(); }
  }

  /// <summary>
  /// A missing deletion state reads as an empty version-1 state, so the helpers never see null.
  /// </summary>
  private static MessageDeletionLocalState Deletions(MessagingState s) => s.MessageDeletions ?? new(1, [], [], [], null, null);
  private static bool HasPendingMessageDeletion(MessagingState s, string cid, string id)
    => Deletions(s).Outbox.Any(c => c.ConversationId == cid && c.MessageId == id);
  /// <summary>
  /// Removes outbox and applied commands for the given conversations, then keeps acks, cleanup and
  /// observed ids only for events still applied. Example: applied E1 in chat A and E2 in chat B;
  /// pruning {A} leaves only E2, and an ack for E1 is dropped.
  /// </summary>
  private static MessageDeletionLocalState PruneMessageDeletions(MessagingState s, HashSet<string> cids)
  {
    var d = Deletions(s);
    var applied = d.Applied.Where(c => !cids.Contains(c.ConversationId)).ToArray();
    var ids = applied.Select(static c => c.EventId).ToHashSet(StringComparer.Ordinal);
    return d with { Outbox = d.Outbox.Where(c => !cids.Contains(c.ConversationId)).ToArray(), Applied = applied, PendingAcks = d.PendingAcks.Where(a => ids.Contains(a.EventId)).ToArray(), CleanupPending = (d.CleanupPending ?? []).Where(ids.Contains).ToArray(), Observed = (d.Observed ?? []).Where(ids.Contains).ToArray() };
  }
  /// <summary>
  /// Limits: at most 64 outbox entries, 64 acks and 10,000 applied events, with event ids unique
  /// within each list.
  /// </summary>
  private static void ValidateMessageDeletions(MessagingState s)
  {
    var d = Deletions(s);
    if (d.Version != 1 || d.Outbox is null || d.Applied is null || d.PendingAcks is null || d.Outbox.Length > 64 || d.PendingAcks.Length > 64 || d.Applied.Length > 10_000) throw new CryptographicException("Некорректная очередь удаления сообщений.");
    if (d.Outbox.Select(static x => x.EventId).Distinct(StringComparer.Ordinal).Count() != d.Outbox.Length || d.Applied.Select(static x => x.EventId).Distinct(StringComparer.Ordinal).Count() != d.Applied.Length || d.PendingAcks.Select(static x => x.EventId).Distinct(StringComparer.Ordinal).Count() != d.PendingAcks.Length) throw new CryptographicException("Повтор event удаления.");
    // Every outbox and applied command is passed to MessageDeletionProof.Digest and must belong to
    // a current chat.
    foreach (var c in d.Outbox.Concat(d.Applied)) { MessageDeletionProof.Digest(c); if (!s.Chats.Any(x => x.ConversationId == c.ConversationId)) throw new CryptographicException("Удаление вне текущего чата."); }
    var appliedIds = d.Applied.Select(static c => c.EventId).ToHashSet(StringComparer.Ordinal);
    var observed = (d.Observed ?? []).ToHashSet(StringComparer.Ordinal);
    // An ack must match an applied event with the same digest, carry this device's id, and have
    // TargetObserved equal to whether the event is in Observed.
    foreach (var a in d.PendingAcks) if (!d.Applied.Any(c => c.EventId == a.EventId && MessageDeletionProof.Digest(c) == a.EventDigest) || a.DeviceId != s.OwnDevice.Binding.DeviceId || a.TargetObserved != observed.Contains(a.EventId)) throw new CryptographicException("ACK без локального commit.");
    // Comparing the set size with the array length catches repeated observed ids. Cleanup and
    // observed ids must both be applied events.
    if (d.CleanupPending?.Length > 10_000 || (d.CleanupPending ?? []).Distinct(StringComparer.Ordinal).Count() != (d.CleanupPending ?? []).Length || (d.CleanupPending ?? []).Any(id => !appliedIds.Contains(id)) || observed.Count != (d.Observed ?? []).Length || observed.Any(id => !appliedIds.Contains(id))) throw new CryptographicException("Cleanup/observed без applied event.");
  }
}
