'use strict';
// The call page: asks the native host for a grant (rtc.hello -> rtc.bootstrap -> rtc.join -> rtc.grant),
// joins the room at grant.url with grant.token, and connects to the peer over WebRTC. Signalling goes
// through the media service sealed with AES-GCM under the MLS-exported call key, so the DTLS
// fingerprints it carries (and with them the media) are bound to the two devices of the call.
const webview = window.chrome.webview;
const $ = id => document.getElementById(id);
const encoder = new TextEncoder();
let nonce = null, grant = null, key = null, pc = null, socket = null, stream = null, timer = 0, closed = false, lastActivity = 0;
const status = value => { $('status').textContent = value; };
const bytes = base64 => Uint8Array.from(atob(base64), c => c.charCodeAt(0));
const base64 = data => btoa(String.fromCharCode(...new Uint8Array(data)));

webview.addEventListener('message', event => {
  const message = event.data;
  if (message.type === 'rtc.bootstrap' && nonce === null) { nonce = message.nonce; webview.postMessage({ type: 'rtc.join', nonce }); }
  else if (message.type === 'rtc.teardown' && message.nonce === nonce) teardown(message);
  else if (message.type === 'rtc.error') status(message.message);
});

webview.addEventListener('sharedbufferreceived', event => {
  const buffer = event.getBuffer();
  const received = JSON.parse(new TextDecoder().decode(new Uint8Array(buffer)));
  webview.releaseBuffer(buffer);
  if (received.type !== 'rtc.grant' || received.nonce !== nonce || grant) return;
  grant = received;
  join().catch(() => { status('Не удалось подключиться к звонку'); webview.postMessage({ type: 'rtc.hangup' }); });
});

async function join() {
  key = await crypto.subtle.importKey('raw', bytes(grant.keyBytes), 'AES-GCM', false, ['encrypt', 'decrypt']);
  grant.keyBytes = null;
  stream = await navigator.mediaDevices.getUserMedia({ audio: true, video: grant.video });
  $('local').srcObject = grant.video ? stream : null;
  pc = new RTCPeerConnection();
  stream.getTracks().forEach(track => pc.addTrack(track, stream));
  pc.ontrack = event => { $('remote').srcObject = event.streams[0]; status('Соединено'); };
  pc.onicecandidate = event => { if (event.candidate) send({ candidate: event.candidate }); };
  socket = new WebSocket(grant.url);
  socket.onopen = () => { socket.send(JSON.stringify({ token: grant.token })); status('Ожидание собеседника…'); };
  socket.onmessage = event => receive(event.data).catch(() => status('Сигнал звонка отклонён'));
  socket.onclose = () => { if (!closed) status('Связь с сервером звонков потеряна'); };
  timer = setInterval(tick, 1000);
  tick();
}

// Each side seals with its own identity as associated data, so a reflected frame fails to open.
async function send(message) {
  const iv = crypto.getRandomValues(new Uint8Array(12));
  const data = await crypto.subtle.encrypt({ name: 'AES-GCM', iv, additionalData: encoder.encode(grant.e2eeContext.expectedLocalIdentity) },
    key, encoder.encode(JSON.stringify(message)));
  socket.send(JSON.stringify({ iv: base64(iv), data: base64(data) }));
}

async function receive(data) {
  const frame = JSON.parse(data);
  const context = grant.e2eeContext;
  // The relay says "peer" once both devices are in the room; the lower identity makes the offer.
  if (frame.peer) {
    if (context.expectedLocalIdentity < context.expectedRemoteIdentity) { await pc.setLocalDescription(); await send({ description: pc.localDescription }); }
    return;
  }
  const plain = await crypto.subtle.decrypt({ name: 'AES-GCM', iv: bytes(frame.iv), additionalData: encoder.encode(context.expectedRemoteIdentity) },
    key, bytes(frame.data));
  const message = JSON.parse(new TextDecoder().decode(plain));
  if (message.description) {
    await pc.setRemoteDescription(message.description);
    if (message.description.type === 'offer') { await pc.setLocalDescription(); await send({ description: pc.localDescription }); }
  } else if (message.candidate) await pc.addIceCandidate(message.candidate);
}

function tick() {
  const left = Math.max(0, grant.callExpiresAt - Math.floor(Date.now() / 1000));
  $('left').textContent = `${Math.floor(left / 60)}:${String(left % 60).padStart(2, '0')}`;
  if (left === 0) webview.postMessage({ type: 'rtc.hangup' });
}

function teardown(request) {
  closed = true;
  clearInterval(timer);
  stream?.getTracks().forEach(track => track.stop());
  pc?.close();
  socket?.close();
  $('remote').srcObject = null; $('local').srcObject = null;
  key = null; grant = null;
  status('Звонок завершён');
  webview.postMessage({ type: 'rtc.teardown.ack', nonce: request.nonce, sessionTicket: request.sessionTicket, teardownTicket: request.teardownTicket });
}

$('hangup').onclick = () => webview.postMessage({ type: 'rtc.hangup' });
$('mute').onclick = () => {
  const track = stream?.getAudioTracks()[0];
  if (!track) return;
  track.enabled = !track.enabled;
  $('mute').textContent = track.enabled ? 'Выключить микрофон' : 'Включить микрофон';
};
// Input in the call window keeps the app from auto-locking; reported at most every 5 s.
for (const name of ['pointerdown', 'keydown']) document.addEventListener(name, () => {
  if (Date.now() - lastActivity > 5000) { lastActivity = Date.now(); webview.postMessage({ type: 'rtc.activity' }); }
});
webview.postMessage({ type: 'rtc.hello' });
