"use strict";
// The page of the SELSAREX shell: every request goes to the native side as {id, action, payload}
// and its reply comes back with the same id. The password is never typed into the page.
const $ = id => document.getElementById(id);
const web = window.chrome.webview;
const pending = new Map();
let nextId = 1;
web.addEventListener("message", e => {
  const reply = e.data;
  const resolve = pending.get(reply.id);
  if (resolve) { pending.delete(reply.id); resolve(reply); }
});
function call(action, payload = {}) {
  return new Promise(resolve => {
    const id = nextId++;
    pending.set(id, resolve);
    web.postMessage({ id, action, payload });
  });
}
// Like call, but the reply is shown to the user.
async function run(action, payload = {}) {
  const reply = await call(action, payload);
  $("status").textContent = reply.ok ? "" : reply.error;
  $("out").textContent = action + ": " + JSON.stringify(reply.ok ? reply.data : reply.error, null, 1);
  return reply;
}

// WebView2 input never reaches the native input hooks, so the page reports it (at most every 15 s)
// to keep auto-lock from firing while the user types.
let lastActivity = 0;
function activity() {
  const now = Date.now();
  if (now - lastActivity < 15000) return;
  lastActivity = now;
  call("uiActivity");
}
document.addEventListener("pointerdown", activity, true);
document.addEventListener("keydown", activity, true);

function el(tag, text, onclick) {
  const e = document.createElement(tag);
  if (text != null) e.textContent = text;
  if (onclick) e.onclick = onclick;
  return e;
}
function row(parent, ...children) {
  const div = el("div"); div.className = "row";
  for (const child of children) div.append(child);
  parent.append(div);
}
function show(screen) {
  for (const id of ["lock", "done", "restart", "main"]) $(id).hidden = id !== screen;
}

// State of what is displayed; dropped on every lock.
let unlocked = false, chat = null, replyTo = null, chats = [];
function clearView() {
  unlocked = false; chat = null; replyTo = null; chats = [];
  for (const id of ["chats", "messages", "transfers", "calls", "account", "update", "biometric", "alarmBiometric", "alarmInfo",
    "selectedFile", "progressInfo", "chatTitle", "chatFingerprint", "out", "status"]) $(id).textContent = "";
  for (const id of ["text", "quote", "copyText", "fingerprint", "username", "invite", "query", "folders", "eventId", "emoji", "pack", "item"]) $(id).value = "";
  $("replyTo").textContent = "—"; $("progress").value = 0;
}

function lockUi(needsSetup) {
  clearView();
  $("unlock").textContent = needsSetup ? "Создать пароль" : "Войти";
  show("lock");
}
window.lockNativeUi = () => lockUi(false);
window.nativeTransferProgress = p => {
  $("progress").value = p.totalBytes > 0 ? p.bytesProcessed / p.totalBytes : 0;
  $("progressInfo").textContent = p.stage + " " + p.bytesProcessed + " / " + p.totalBytes;
};
// Called while the native side keeps the view hidden after the ALARM purge committed: the
// committed screen replaces everything, and true lets the view be shown again.
let alarmConfirming = false;
window.alarmCommittedUi = () => {
  if (!alarmConfirming) return false;
  clearView(); show("done");
  return true;
};

// A registered device with a session prepares messaging (key packages) before anything is loaded.
async function applyState(state) {
  if (state.applicationLocked || state.locked) { lockUi(state.needsSetup); return; }
  unlocked = true;
  show("main");
  $("account").textContent = state.registered
    ? "Пользователь: " + state.username + (state.hasSession ? "" : " (нет сеанса — войдите на сервер)")
    : "Устройство не зарегистрировано.";
  if (!state.registered || !state.hasSession) return;
  const prepared = await call("prepareMessaging");
  if (!prepared.ok) $("status").textContent = prepared.error;
}

async function boot() {
  const reply = await call("ready");
  if (!reply.ok) { show("lock"); $("lockError").textContent = reply.error; return; }
  await applyState(reply.data.state);
  if (unlocked) await loadMain();
}

async function unlock() {
  $("lockError").textContent = "";
  const reply = await call("unlock");
  if (!reply.ok) { $("lockError").textContent = reply.error; return; }
  await applyState(reply.data.state);
  if (!unlocked) return;
  const file = reply.data.selectedFile;
  if (file) showSelected(file);
  await loadMain();
}
$("unlock").onclick = unlock;
$("doneUnlock").onclick = unlock;

async function loadMain() {
  const autoLock = await call("autoLockStatus");
  if (autoLock.ok) {
    const select = $("autoLock"); select.textContent = "";
    for (const seconds of autoLock.data.availableSeconds) {
      const option = el("option", seconds === -1 ? "никогда" : seconds === 0 ? "при сворачивании" : seconds / 60 + " мин");
      option.value = seconds; select.append(option);
    }
    select.value = autoLock.data.timeoutSeconds;
  }
  const biometric = await call("biometricStatus");
  if (biometric.ok) $("biometric").textContent = biometric.data.reason;
  const alarmBiometric = await call("alarmBiometricStatus");
  if (alarmBiometric.ok) $("alarmBiometric").textContent = alarmBiometric.data.reason;
  const update = await call("updateStatus");
  if (update.ok) showUpdate(update.data);
  const preferences = await call("getUpdatePreferences");
  if (preferences.ok) for (const key of ["autoDownload", "autoInstall", "allowMeteredDownload"]) $(key).checked = preferences.data[key];
  await refreshChats();
  await refreshTransfers();
  await refreshCalls();
  waitLoop();
}

function showUpdate(u) {
  $("update").textContent = "Версия " + u.currentVersion + (u.availableVersion ? ", доступна " + u.availableVersion : "") +
    " — " + u.phase + (u.totalBytes ? " " + u.bytesDownloaded + " / " + u.totalBytes : "") + (u.error ? " — " + u.error : "");
}
function showSelected(file) {
  $("selectedFile").textContent = file ? file.name + " (" + file.length + " байт)" : "Файл не выбран.";
}

// Long poll for changes while unlocked; a failure waits a little before the next try. A change, or
// an unused wait once its delay has passed, runs the sync of the "Синхронизировать" button.
let waiting = false;
const sleep = ms => new Promise(resolve => setTimeout(resolve, ms));
async function waitLoop() {
  if (waiting) return;
  waiting = true;
  try {
    while (unlocked) {
      const reply = await call("waitInbox");
      if (!unlocked) break;
      if (!reply.ok) { await sleep(5000); continue; }
      await sleep(Math.max(reply.data.pollDelayMilliseconds || 0, 250));
      if (unlocked && (reply.data.changed || !reply.data.waitUsed)) {
        const synced = await call("syncInbox", payloads.syncInbox());
        if (synced.ok && unlocked) await after.syncInbox(synced.data);
      }
    }
  } finally { waiting = false; }
}

async function refreshChats() {
  const [list, marks] = [await call("listChats"), await call("alarmStatus")];
  if (!list.ok) return;
  chats = list.data;
  const marked = new Set(marks.ok ? marks.data.chats : []);
  const box = $("chats"); box.textContent = "";
  for (const c of chats) {
    const mark = el("input"); mark.type = "checkbox"; mark.title = "Отметить для ALARM";
    mark.dataset.cid = c.conversationId; mark.checked = marked.has(c.conversationId);
    row(box, mark, el("button", (c.isSaved ? "Избранное" : c.username) + " — " + c.state + " (" + c.messageCount + ")", () => openChat(c.conversationId)));
  }
}

async function openChat(cid) {
  chat = cid;
  const c = chats.find(x => x.conversationId === cid);
  $("chatTitle").textContent = c ? (c.isSaved ? "Избранное" : c.username) + " — " + c.state : cid;
  $("chatFingerprint").textContent = c ? c.fingerprint : "";
  call("setSyncWaitVisible", { visible: true });
  const reply = await call("localMessages", { conversationId: cid });
  if (!reply.ok || chat !== cid) return;
  const box = $("messages"); box.textContent = "";
  for (const m of reply.data) {
    const p = m.payload || {};
    const text = p.text ?? p.fileName ?? p.name ?? "";
    const items = [el("span", (m.direction === "outgoing" ? "→ " : "← ") + "[" + m.kind + "] " + text + " · " + m.status + " ")];
    items.push(el("button", "Ответить", () => { replyTo = m.messageId; $("replyTo").textContent = text || m.messageId; }));
    items.push(el("button", "Копировать", () => run("copyMessageText", { conversationId: cid, messageId: m.messageId })));
    items.push(el("button", "Реакция", () => run("setReaction", { conversationId: cid, targetMessageId: m.messageId, emoji: $("emoji").value || null })));
    items.push(el("button", "Удалить у себя", () => act("deleteLocalMessage", { conversationId: cid, messageId: m.messageId })));
    items.push(el("button", "Удалить у обоих", () => act("deleteMessageForBoth", { conversationId: cid, messageId: m.messageId })));
    if (m.kind === "file") {
      items.push(el("button", "Сохранить", () => run("saveAttachment", { messageId: m.messageId })));
      items.push(el("button", "Сведения", () => run("attachmentInfo", { messageId: m.messageId })));
      items.push(el("button", "Воспроизвести", () => run("voicePlay", { conversationId: cid, messageId: m.messageId })));
    }
    row(box, ...items);
  }
}

async function refreshTransfers() {
  const reply = await call("attachmentTransfers");
  if (!reply.ok) return;
  const box = $("transfers"); box.textContent = "";
  for (const t of reply.data)
    row(box, el("span", t.fileName + " — " + t.state + " "),
      el("button", "Продолжить", () => act("resumeAttachment", { transferId: t.transferId })),
      el("button", "Отменить", () => act("cancelAttachment", { transferId: t.transferId })),
      el("button", "Убрать", () => act("discardAttachment", { transferId: t.transferId })));
}

async function refreshCalls() {
  const reply = await call("listCalls");
  if (reply.ok) showCalls(reply.data);
}
function showCalls(list) {
  const box = $("calls"); box.textContent = "";
  for (const c of list)
    row(box, el("span", c.username + (c.video ? " (видео)" : "") + " — " + c.state + " "),
      el("button", "Принять", () => act("acceptCall", { callId: c.callId })),
      el("button", "Отклонить", () => act("rejectCall", { callId: c.callId })),
      el("button", "Завершить", () => act("endCall", { callId: c.callId })),
      el("button", "Окно звонка", () => run("openRtcCall", { callId: c.callId })));
}

// Payloads of the buttons marked with data-act; actions not listed here send {}.
const chatPayload = () => ({ conversationId: chat || "" });
const payloads = {
  enroll: () => ({ username: $("username").value, invite: $("invite").value }),
  setUpdatePreferences: () => ({ autoDownload: $("autoDownload").checked, autoInstall: $("autoInstall").checked, allowMeteredDownload: $("allowMeteredDownload").checked }),
  searchContacts: () => ({ query: $("query").value }),
  lookupContact: () => ({ username: $("query").value }),
  startConversation: () => ({ username: $("query").value, fingerprint: $("fingerprint").value }),
  confirmContact: () => ({ conversationId: chat || "", fingerprint: $("fingerprint").value }),
  setContactFolders: () => ({ folders: JSON.parse($("folders").value || "[]") }),
  copy: () => ({ text: $("copyText").value }),
  syncInbox: () => ({ includeCalls: true }),
  setAlarmChats: () => ({ conversationIds: [...document.querySelectorAll("#chats input:checked")].map(x => x.dataset.cid) }),
  sendText: () => ({ conversationId: chat || "", text: $("text").value }),
  sendReply: () => ({ conversationId: chat || "", targetMessageId: replyTo || "", text: $("text").value, quote: $("quote").value || null }),
  getReactions: chatPayload, messageDeleteAvailability: chatPayload, pickFile: chatPayload, sendSelectedFile: chatPayload,
  voiceStart: chatPayload, voicePreview: chatPayload, voiceFinish: chatPayload, voiceSend: chatPayload,
  messageDeletionStatus: () => ({ conversationId: chat || "", eventId: $("eventId").value }),
  sendSticker: () => ({ conversationId: chat || "", pack: $("pack").value, item: $("item").value }),
  sendAnimation: () => ({ conversationId: chat || "", pack: $("pack").value, item: $("item").value }),
  startCall: () => ({ conversationId: chat || "", video: false })
};
// What the page refreshes after a successful reply.
const after = {
  enroll: applyState, login: applyState, recoverDevice: applyState,
  refreshState: data => { if (data.locked || data.applicationLocked) lockUi(data.needsSetup); },
  logout: () => boot(),
  eraseLocal: () => { clearView(); show("restart"); },
  updateStatus: showUpdate, checkUpdate: showUpdate, downloadUpdate: showUpdate, installUpdate: showUpdate,
  listChats: refreshChats, openSavedMessages: refreshChats, startConversation: refreshChats, confirmContact: refreshChats,
  setAlarmChats: refreshChats, alarmStatus: refreshChats,
  syncInbox: async data => { await refreshChats(); if (data.calls) showCalls(data.calls); if (chat) await openChat(chat); },
  listContactFolders: data => { $("folders").value = JSON.stringify(data); },
  sendText: () => { $("text").value = ""; openChat(chat); },
  sendReply: () => { $("text").value = ""; replyTo = null; $("replyTo").textContent = "—"; openChat(chat); },
  deleteLocalMessage: () => openChat(chat),
  deleteMessageForBoth: data => { if (data && data.eventId) $("eventId").value = data.eventId; openChat(chat); },
  sendSticker: () => openChat(chat), sendAnimation: () => openChat(chat), voiceSend: () => openChat(chat),
  pickFile: showSelected,
  sendSelectedFile: () => { $("selectedFile").textContent = ""; openChat(chat); refreshTransfers(); },
  resumeAttachment: refreshTransfers, cancelAttachment: refreshTransfers, discardAttachment: refreshTransfers, attachmentTransfers: refreshTransfers,
  listCalls: showCalls, syncCalls: showCalls,
  startCall: refreshCalls, acceptCall: refreshCalls, rejectCall: refreshCalls, endCall: refreshCalls
};
async function act(action, payload) {
  const reply = await run(action, payload ?? (payloads[action] ? payloads[action]() : {}));
  if (reply.ok && after[action]) await after[action](reply.data);
  else if (!reply.ok && action === "logout") boot();
}
for (const button of document.querySelectorAll("[data-act]")) button.onclick = () => act(button.dataset.act);
$("videoCall").onclick = () => act("startCall", { conversationId: chat || "", video: true });
$("noReply").onclick = () => { replyTo = null; $("replyTo").textContent = "—"; };
$("copyFingerprint").onclick = () => run("copy", { text: $("chatFingerprint").textContent });
$("autoLock").onchange = () => run("setAutoLock", { timeoutSeconds: Number($("autoLock").value) });
for (const key of ["autoDownload", "autoInstall", "allowMeteredDownload"]) $(key).onchange = () => act("setUpdatePreferences");

// ALARM: press and hold. The arm is completed after the delay the native side gives; releasing
// earlier cancels it. Completion opens the native fingerprint prompt.
let armId = null, held = false, armTimer = null;
$("alarm").onpointerdown = async () => {
  held = true;
  const reply = await call("alarmStart");
  if (!reply.ok || !reply.data.started) { $("alarmInfo").textContent = reply.ok ? reply.data.message : reply.error; return; }
  armId = reply.data.armId;
  if (!held) { cancelArm(); return; }
  $("alarmInfo").textContent = "Удерживайте…";
  armTimer = setTimeout(completeArm, reply.data.delayMilliseconds);
};
function cancelArm() {
  clearTimeout(armTimer); armTimer = null;
  const id = armId; armId = null;
  if (id) { call("alarmCancel", { armId: id }); $("alarmInfo").textContent = "ALARM отменён."; }
}
$("alarm").onpointerup = $("alarm").onpointerleave = () => { held = false; cancelArm(); };
async function completeArm() {
  const id = armId; armId = null; armTimer = null;
  $("alarmInfo").textContent = "Подтвердите отпечатком в окне приложения.";
  alarmConfirming = true;
  const reply = await call("alarmComplete", { armId: id });
  alarmConfirming = false;
  if (!reply.ok) { $("alarmInfo").textContent = reply.error; return; }
  const outcome = reply.data;
  if (outcome.status === "deleted") { clearView(); show("done"); }
  else if (outcome.locked) lockUi(false);
  else $("alarmInfo").textContent = outcome.message || outcome.status;
}

boot();
