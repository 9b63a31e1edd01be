/*
 * Dispatches JSON requests from the app's UI layer to a DeviceClient and to optional update and
 * inbox-notification services, and wraps every outcome in a NativeReply. Handle captures a UI
 * visibility token before parsing, runs the requested action under an owner-only or local-only
 * gate, then checks that token again so results are not published once the UI can no longer show
 * them. The ownerMode flag fixed at construction decides which of the two action families is
 * allowed. Each failure becomes a user-facing message plus a code obtained from DeviceClient.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Selsarex.Messenger.Client;
using Selsarex.Messenger.Updates;
namespace Selsarex.Messenger.WindowsNotifications063;
public sealed class NotificationNativeBridge {
 /// <summary>
 /// Bound once, when the type initializes, to DeviceClient's non-public static NativeFailureCode
 /// method so the catch block can attach a code to each failure; if GetMethod finds nothing,
 /// CreateDelegate on null throws and the type cannot initialize.
 /// </summary>
 static readonly Func<Exception,string> NativeFailureCode=typeof(DeviceClient).GetMethod("NativeFailureCode",System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Static)!.CreateDelegate<Func<Exception,string>>();
 /// <summary>
 /// owner selects between owner-console actions and local messaging actions; updates and inbox may
 /// be null, in which case update actions throw and inbox sync falls back to the client.
 /// </summary>
 DeviceClient client;bool owner;IUpdateActions? updates;INativeInboxNotification? inbox;
 public NotificationNativeBridge(DeviceClient client,bool ownerMode,IUpdateActions? updates=null,INativeInboxNotification? inboxNotifications=null){this.client=client;owner=ownerMode;this.updates=updates;inbox=inboxNotifications;}
 public async Task<NativeReply> Handle(string value,CancellationToken ct=default){
  // The token is taken before any parsing, so the final publish check covers the whole call;
  // request stays outside the try so the catch can echo its Id, which is 0 when parsing failed.
  NativeRequest? request=null;long visibility=client.CaptureUiVisibility();
  try{
   // The limit counts UTF-16 characters, not bytes; the InvalidOperationException message is
   // passed to the caller unchanged by the catch.
   if(value.Length>16384)throw new InvalidOperationException("Слишком большой запрос");
   // Web defaults match camelCase property names case-insensitively; a bare JSON null deserializes
   // to null and is turned into a JsonException.
   request=JsonSerializer.Deserialize<NativeRequest>(value,new JsonSerializerOptions(JsonSerializerDefaults.Web))??throw new JsonException();
   // This runs before the switch, so the wait is interrupted even when the action itself later
   // fails.
   string? selectedAfterReply=null;if(request.Action is "sendText" or "deleteMessageForBoth" or "messageDeleteAvailability" or "sendReply" or "startCall" or "deleteLocalMessage" or "setContactFolders" or "startConversation" or "confirmContact" or "acceptCall" or "rejectCall" or "endCall" or "resumeAttachment" or "setReaction" or "sendSticker" or "sendAnimation")client.InterruptMessagingWait();
   object? result;
   switch(request.Action){
    // Not gated here; if the UI is not publishable, the post-switch check replaces this payload
    // with a minimal locked one.
    case "ready":result=new{Owner=owner,AppVersion=ReleaseBuild063.ProductReleaseInfo.DisplayVersion,Crypto=client.NativeCryptoAvailable,State=client.LocalState(false,true),Update=updates?.Status};break;
    // Without an update service, it reports an "unconfigured" status built from the current
    // release's version numbers instead of failing.
    case "updateStatus":result=updates?.Status??new UpdateStatus("unconfigured",ReleaseBuild063.ProductReleaseInfo.NumericVersion,ReleaseBuild063.ProductReleaseInfo.VersionCode,null,null,0,0,null,false);break;
    case "getUpdatePreferences":RequirePublishable(visibility);result=(updates??throw new InvalidOperationException("Служба обновлений не настроена.")).Preferences;break;
    case "setUpdatePreferences":{
     // Exactly these three names are accepted; sorting ordinally makes order irrelevant but case
     // significant, and duplicates fail: {autoDownload, autoDownload, autoInstall} has length 3
     // but does not match the sorted list.
     RequirePublishable(visibility);var names=request.Payload.EnumerateObject().Select(x=>x.Name).ToArray();if(names.Length!=3||!names.Order(StringComparer.Ordinal).SequenceEqual(new[]{"allowMeteredDownload","autoDownload","autoInstall"}))throw new InvalidOperationException("Некорректные настройки обновления.");
     var actions=updates??throw new InvalidOperationException("Служба обновлений не настроена.");
     // GetBoolean throws InvalidOperationException for a non-boolean value, whose message the
     // catch returns as-is.
     result=await actions.SetPreferencesAsync(new UpdatePreferences(request.Payload.GetProperty("autoDownload").GetBoolean(),request.Payload.GetProperty("autoInstall").GetBoolean(),request.Payload.GetProperty("allowMeteredDownload").GetBoolean()),ct);break;}
    case "checkUpdate":result=await (updates??throw new InvalidOperationException("Служба обновлений не настроена.")).CheckAsync(ct);break;
    case "downloadUpdate":result=await (updates??throw new InvalidOperationException("Служба обновлений не настроена.")).DownloadAsync(ct);break;
    case "installUpdate":result=await (updates??throw new InvalidOperationException("Служба обновлений не настроена.")).InstallAsync(ct);break;
    case "refreshState":result=await client.State(ct);break;
    case "waitInbox":RequireLocal();result=await client.WaitForMessagingChange(20000,ct);break;
    case "setSyncWaitVisible":{RequireLocal();var visible=request.Payload.GetProperty("visible").GetBoolean();client.SetMessagingWaitChatVisible(visible);result=new{Visible=visible};break;}
    case "cancelSyncWait":RequireLocal();client.InterruptMessagingWait();result=new{Cancelled=true};break;
    case "prepareMessaging":RequireLocal();result=await client.PrepareMessaging(ct);break;
    case "listChats":RequireLocal();result=client.ListChats();break;
    case "openSavedMessages":RequireLocal();result=await client.OpenSavedMessages(ct);break;
    // limit defaults to 20 when the payload omits it.
    case "searchContacts":RequireLocal();result=await client.SearchContacts(Str(request,"query"),request.Payload.TryGetProperty("limit",out var limitElement)?limitElement.GetInt32():20,ct);break;
    // The id is remembered so that, once the reply is known to be publishable, the inbox service
    // is told which conversation was opened.
    case "localMessages":RequireLocal();selectedAfterReply=Str(request,"conversationId");result=client.LocalMessages(selectedAfterReply);break;
    case "lookupContact":RequireLocal();result=await client.LookupPreview(Str(request,"username"),ct);break;
    case "startConversation":RequireLocal();result=await client.StartConversation(Str(request,"username"),Str(request,"fingerprint"),ct);break;
    case "confirmContact":RequireLocal();result=await client.AcceptInvitationAsync(Str(request,"conversationId"),Str(request,"fingerprint"),ct);break;
    case "sendText":RequireLocal();result=await client.SendText(Str(request,"conversationId"),Str(request,"text"),ct);break;
    case "messageActionCapabilities":RequireLocal();result=client.MessageActionCapabilities(false);break;
    // quote is optional: an absent property and a JSON null both pass null.
    case "sendReply":RequireLocal();result=await client.SendReply(Str(request,"conversationId"),Str(request,"targetMessageId"),Str(request,"text"),request.Payload.TryGetProperty("quote",out var quote)&&quote.ValueKind!=JsonValueKind.Null?quote.GetString():null,ct);break;
    case "messageDeleteAvailability":RequireLocal();result=await client.MessageDeleteAvailability(Str(request,"conversationId"),ct);break;
    case "deleteMessageForBoth":RequireLocal();result=await client.DeleteMessageForBoth(Str(request,"conversationId"),Str(request,"messageId"),ct);break;
    case "messageDeletionStatus":RequireLocal();result=await client.MessageDeletionStatus(Str(request,"conversationId"),Str(request,"eventId"),ct);break;
    case "deleteLocalMessage":RequireLocal();result=await client.DeleteLocalMessage(Str(request,"conversationId"),Str(request,"messageId"),ct);break;
    case "listContactFolders":RequireLocal();result=client.ListContactFolders();break;
    case "setContactFolders":RequireLocal();result=await client.SetContactFolders(request.Payload.GetProperty("folders").Deserialize<ContactFolder[]>(new JsonSerializerOptions(JsonSerializerDefaults.Web))??throw new JsonException(),ct);break;
    case "emojiCatalog":RequireLocal();result=DeviceClient.GetEmojiCatalog();break;
    case "getReactions":RequireLocal();result=client.GetReactions(Str(request,"conversationId"));break;
    // A JSON null emoji passes null; a missing emoji property makes GetProperty throw before
    // SetReaction runs.
    case "setReaction":RequireLocal();result=await client.SetReaction(Str(request,"conversationId"),Str(request,"targetMessageId"),request.Payload.GetProperty("emoji").ValueKind==JsonValueKind.Null?null:Str(request,"emoji"),ct);break;
    case "richMediaCatalog":RequireLocal();result=DeviceClient.GetRichMediaCatalog();break;
    case "sendSticker":RequireLocal();result=await client.SendSticker(Str(request,"conversationId"),Str(request,"pack"),Str(request,"item"),ct);break;
    case "sendAnimation":RequireLocal();result=await client.SendAnimation(Str(request,"conversationId"),Str(request,"pack"),Str(request,"item"),ct);break;
    case "attachmentInfo":RequireLocal();result=client.GetAttachmentInfo(Str(request,"messageId"));break;
    case "attachmentTransfers":RequireLocal();result=client.ListAttachmentTransfers();break;
    case "resumeAttachment":RequireLocal();result=await client.ResumeAttachment(Str(request,"transferId"),null,ct);break;
    case "cancelAttachment":RequireLocal();client.CancelAttachmentTransfer(Str(request,"transferId"));result=new{Cancelled=true};break;
    case "discardAttachment":RequireLocal();result=new{Discarded=await client.DiscardAttachmentTransfer(Str(request,"transferId"),ct)};break;
    case "syncInbox":{
     // DataRevision is sampled first so Changed is also true when the revision moved during the
     // sync even though the sync reported no change.
     RequireLocal();long before=client.DataRevision;var synced=await SyncInbox(ct);
     // Calls are synced only when includeCalls is the literal true; any other value or absence
     // yields null.
     IReadOnlyList<CallView>? calls=request.Payload.TryGetProperty("includeCalls",out var includeCalls)&&includeCalls.ValueKind==JsonValueKind.True?await client.SyncCalls(ct,false):null;
     result=new{synced.Received,synced.PendingContacts,synced.PendingSend,synced.SkippedUnsupported,Changed=synced.Changed||client.DataRevision!=before,Calls=calls};break;}
    case "listCalls":RequireLocal();result=client.ListCalls();break;
    // The inbox is synced first and its result discarded, so call data is fetched after messages
    // are current.
    case "syncCalls":RequireLocal();await SyncInbox(ct);result=await client.SyncCalls(ct,false);break;
    case "startCall":RequireLocal();result=await client.StartCall(Str(request,"conversationId"),request.Payload.GetProperty("video").GetBoolean(),ct);break;
    case "acceptCall":RequireLocal();result=await client.AcceptCall(Str(request,"callId"),ct);break;
    case "rejectCall":RequireLocal();result=await client.RejectCall(Str(request,"callId"),ct);break;
    case "endCall":RequireLocal();result=await client.EndCall(Str(request,"callId"),ct);break;
    case "alarmStatus":RequireLocal();result=new{Chats=client.ListAlarmChats()};break;
    // Null entries become empty strings; the reply echoes the list as read back from the client,
    // not the input.
    case "setAlarmChats":RequireLocal();client.SetAlarmChats(request.Payload.GetProperty("conversationIds").EnumerateArray().Select(x=>x.GetString()??"").ToArray());result=new{Chats=client.ListAlarmChats()};break;
    case "enroll":
     // Enrollment is refused in owner mode but has no local-mode gate.
     if(owner)throw new InvalidOperationException("Владелец подключает устройство отдельным подтверждением.");
     await client.Enroll(request.Payload.GetProperty("username").GetString()??"",request.Payload.GetProperty("invite").GetString()??"",ct);result=client.LocalState(true,false);break;
    case "login":await client.Login(ct);result=client.LocalState(true,false);break;
    case "recoverDevice":await client.RecoverDevice(ct);result=client.LocalState(true,false);break;
    case "lock":client.Lock();result=new{Ok=true};break;
    // Always fails: unlocking is only possible through the password entry in the local window.
    case "unlock":throw new InvalidOperationException("Введите пароль в локальном окне приложения.");
    case "logout":await client.Logout(ct);result=new{Ok=true};break;
    case "ownerStatus":RequireOwner();result=await client.OwnerStatus(ct);break;
    case "ownerInvites":RequireOwner();result=await client.OwnerInvites(ct);break;
    // Paging: after is optional and limit defaults to 50.
    case "ownerMembers":RequireOwner();result=await client.OwnerMembers(request.Payload.TryGetProperty("after",out var afterElement)?afterElement.GetString():null,request.Payload.TryGetProperty("limit",out var memberLimit)?memberLimit.GetInt32():50,ct);break;
    case "issueInvite":RequireOwner();result=await client.IssueInvite(request.Payload.GetProperty("uses").GetInt32(),request.Payload.GetProperty("hours").GetInt32(),ct);break;
    case "pairOwner":RequireOwner();result=await client.PairOwner(ct);break;
    case "checkOwnerPairing":RequireOwner();result=await client.CheckOwnerPairing(ct);break;
    case "resetOwnerPairing":RequireOwner();client.ResetOwnerPairing();result=client.LocalState(false,false);break;
    case "approveOwnerDevice":RequireOwner();result=await client.ApproveOwnerDevice(request.Payload.GetProperty("code").GetString()??"",ct);break;
    case "revokeInvite":RequireOwner();result=await client.RevokeInvite(request.Payload.GetProperty("id").GetString()??"",ct);break;
    default:throw new InvalidOperationException("Неизвестное действие приложения");
   }
   // These actions skip the final visibility check and return no visibility token.
   bool ignoresVisibility=request.Action is "lock" or "logout" or "updateStatus" or "checkUpdate" or "downloadUpdate" or "installUpdate";
   // The action has already run, so its side effects remain even when its result is withheld here.
   if(!ignoresVisibility&&!client.CanPublishUi(visibility)){
    // ready still succeeds while locked, but returns only owner mode, version and a Locked marker,
    // with no state.
    if(request.Action=="ready")return new NativeReply(request.Id,true,new{Owner=owner,AppVersion=ReleaseBuild063.ProductReleaseInfo.DisplayVersion,Locked=new{Ok=true}},null,null,null);
    return new NativeReply(request.Id,false,null,"Приложение заблокировано.",null,null);
   }
   // Only in local mode and only when an inbox service exists.
   if(selectedAfterReply!=null&&!owner)inbox?.AcceptSelection(selectedAfterReply,visibility);
   return new NativeReply(request.Id,true,result,null,!ignoresVisibility?visibility:null,null);
  }catch(Exception ex) when(ex is not OutOfMemoryException){
   // request is null when parsing failed, so such failures never count as attachment actions.
   bool attachmentAction=request?.Action is "attachmentInfo" or "attachmentTransfers" or "resumeAttachment" or "cancelAttachment" or "discardAttachment";
   // Order decides the message: a cancelled resumeAttachment yields the transfer-paused text,
   // while a cancelled sendText yields the generic cancelled-or-timed-out text;
   // HttpRequestException is tested before OperationCanceledException, and a KeyNotFoundException
   // from a missing property falls through to the last generic message.
   string error=ex is AttachmentMediaPriorityException priority?priority.Message:attachmentAction?(ex is OperationCanceledException?"Передача файла приостановлена.":"Не удалось обработать вложение. Проверьте сеть и свободное место; незавершённую передачу можно повторить."):ex is HttpRequestException?"Не удалось подключиться к SELSAREX. Проверьте сеть.":ex is OperationCanceledException?"Операция отменена или сервер не ответил вовремя.":ex is JsonException?"Некорректный запрос приложения.":ex is InvalidOperationException or IOException?ex.Message:ex is ArgumentException?"Проверьте введённые данные.":"Не удалось выполнить действие.";
   return new NativeReply(request?.Id??0,false,null,error,null,NativeFailureCode(ex));
  }
 }
 /// <summary>
 /// The inbox service's sync is preferred; the client's own sync is used only when no inbox service
 /// was supplied.
 /// </summary>
 Task<MessagingSyncResult> SyncInbox(CancellationToken token)=>inbox?.SyncInboxAsync(token)??client.SyncInbox(token);
 /// <summary>
 /// A missing property throws KeyNotFoundException, a non-string value throws
 /// InvalidOperationException, and a JSON null becomes an empty string.
 /// </summary>
 static string Str(NativeRequest r,string name)=>r.Payload.GetProperty(name).GetString()??"";
 /// <summary>
 /// Owner-only and local-only actions are mutually exclusive for a given bridge.
 /// </summary>
 void RequireOwner(){if(!owner)throw new InvalidOperationException("Откройте SELSAREX Owner");}
 void RequireLocal(){if(owner)throw new InvalidOperationException("Откройте SELSAREX для переписки.");}
 /// <summary>
 /// Unlike the post-switch check, this throws before the action runs, so update preferences are
 /// neither read nor changed while locked.
 /// </summary>
 void RequirePublishable(long visibility){
  if(!client.CanPublishUi(visibility))throw new InvalidOperationException("Сначала войдите в приложение.");
 }
}
