/*
 * Keeps the device's local identity and turns its private key into a server session. ReadIdentity
 * and Persist move the identity record between the vault and memory. Enroll, Login, RecoverDevice
 * and owner pairing run a challenge, sign and complete exchange and save the result through
 * Commit. Shared state sits behind stateSync, and each change of generation or visibility voids
 * earlier Snapshots. Long operations capture a Snapshot, do network work without holding the lock,
 * then pass CheckSnapshot or Commit before their result counts. The network flows take the gate
 * semaphore one at a time, and the attachment helpers pause file transfers while call media has
 * priority.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Selsarex.Messenger.Crypto;
using Selsarex.Messenger.FileCrypto;
using Selsarex.Messenger.Updates;

namespace Selsarex.Messenger.Client;

public sealed partial class DeviceClient : IDisposable
{
    /// <summary>
    /// Rejects relative URIs, embedded credentials, any query or fragment, and a path without a
    /// trailing slash. Development mode then accepts only plain HTTP on a loopback host. Every
    /// other mode must match one fixed HTTPS host, port 443 and one exact path. For example, an
    /// http loopback URL with path "/" passes in development but throws in production.
    /// </summary>
    static void ValidateEndpoint(Uri endpoint, bool development)
    {
        if (!endpoint.IsAbsoluteUri || endpoint.UserInfo.Length != 0 ||
            endpoint.Query.Length != 0 || endpoint.Fragment.Length != 0 ||
            !endpoint.AbsolutePath.EndsWith('/'))
            throw new ArgumentException("Некорректный адрес сервера");
        if (development)
        {
            if (!endpoint.IsLoopback || endpoint.Scheme != Uri.UriSchemeHttp)
                throw new ArgumentException("Разрешён только локальный тестовый адрес");
            return;
        }
        if (endpoint.Scheme != Uri.UriSchemeHttps || endpoint.Host != "messenger.example" ||
            endpoint.Port != 443 || endpoint.AbsolutePath != "/messenger/v1/")
            throw new ArgumentException("Адрес сервера не соответствует привязке SELSAREX");
    }

    LocalIdentity ReadIdentity(byte[] bytes)
    {
        // The size cap is checked before deserializing and matches the cap Persist enforces, so
        // any record this client wrote can be read back.
        if (bytes.Length > 64 * 1024 * 1024)
            throw new CryptographicException("Слишком большое хранилище устройства");
        var parsed = JsonSerializer.Deserialize<LocalIdentity>(bytes, json)
            ?? throw new CryptographicException("Некорректное хранилище устройства");
        // The key is imported only to prove that it parses as a full P-256 PKCS#8 key. The using
        // block disposes it as soon as the checks finish.
        using (ImportKey(parsed.PrivateKey))
        {
            ValidateMessagingState(parsed.MessagingState);
            ValidateSavedMessages(parsed.SavedMessages);
            ValidateContactFolders(parsed.ContactFolders);
            var pairing = parsed.PendingOwnerPair;
            // A null PairId, Code or Signature gives a null length, which never equals the
            // expected count, so missing fields are rejected as well. The 88-character signature
            // is the Base64 length of 64 bytes: 22 groups of 4 characters.
            if (pairing is not null && (pairing.PairId?.Length != 32 || pairing.Code?.Length != 19 ||
                pairing.Signature?.Length != 88 || pairing.ExpiresAt <= 0))
                throw new CryptographicException("Некорректный сохранённый запрос владельца");
            if (pairing is not null)
                try
                {
                    // Length alone doesn't fix the byte count, because 88 characters without
                    // padding decode to 66 bytes. Decoding checks for exactly 64 bytes, and a
                    // malformed string is reported as a CryptographicException.
                    if (Convert.FromBase64String(pairing.Signature!).Length != 64)
                        throw new FormatException();
                }
                catch (FormatException)
                {
                    throw new CryptographicException("Некорректная подпись запроса владельца");
                }
            return parsed;
        }
    }

    /// <summary>
    /// Decodes Base64 DER and imports a PKCS#8 private key. Every byte must be consumed and the
    /// curve must be P-256. On success the caller owns and must dispose the returned key, and on
    /// any failure inside the try the key is disposed here.
    /// </summary>
    static ECDsa ImportKey(string encoded)
    {
        var der = Convert.FromBase64String(encoded);
        var key = ECDsa.Create();
        try
        {
            key.ImportPkcs8PrivateKey(der, out var consumed);
            // Curves are compared by OID value. ExportParameters(false) reads only public
            // parameters, so no private scalar is copied out.
            if (consumed != der.Length || key.ExportParameters(false).Curve.Oid.Value != ECCurve.NamedCurves.nistP256.Oid.Value)
                throw new CryptographicException("Некорректный ключ устройства");
            return key;
        }
        catch
        {
            key.Dispose();
            throw;
        }
        finally
        {
            // Runs on success and failure alike, so the decoded private key bytes don't stay in
            // this buffer.
            CryptographicOperations.ZeroMemory(der);
        }
    }

    /// <summary>
    /// Serializes the full record and writes it to the vault. An oversized record throws before the
    /// write, so the previous vault contents stay in place. The plaintext buffer is zeroed in every
    /// case.
    /// </summary>
    void Persist(LocalIdentity saved)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(saved, json);
        try
        {
            if (bytes.Length > 64 * 1024 * 1024)
                throw new IOException("Защищённое хранилище заполнено. Существующие данные сохранены.");
            vault.Write(bytes);
            // Bumped atomically only after a successful write, so dataRevision counts stored
            // revisions.
            Interlocked.Increment(ref dataRevision);
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    void CheckAvailable()
    {
        // Disposal is checked before erasure, so a client that is both disposed and erased reports
        // ObjectDisposedException.
        if (disposed) throw new ObjectDisposedException(nameof(DeviceClient));
        if (erased) throw new AccessChangedException("Локальные данные удалены. Перезапустите приложение для нового подключения.");
    }

    /// <summary>
    /// Returns the identity with the generation and visibility it was read under. While unlocked,
    /// the in-memory record is used directly. While locked, memory holds a copy with its secrets
    /// stripped, so callers that pass allowLocked get a fresh, validated read from the vault
    /// instead.
    /// </summary>
    Snapshot Capture(bool allowLocked = false)
    {
        lock (stateSync)
        {
            CheckAvailable();
            if (locked && !allowLocked) throw new AccessChangedException("Приложение заблокировано");
            if (!locked) return new Snapshot(identity, generation, visibility);
            var bytes = vault.Read() ?? throw new CryptographicException("Ключ устройства отсутствует");
            try { return new Snapshot(ReadIdentity(bytes), generation, visibility); }
            finally { CryptographicOperations.ZeroMemory(bytes); }
        }
    }

    /// <summary>
    /// A changed generation means the data was erased or replaced since the snapshot. A changed
    /// visibility means a lock or unlock happened in between. allowLocked skips only the second
    /// check.
    /// </summary>
    void CheckSnapshot(Snapshot snapshot, bool allowLocked)
    {
        lock (stateSync)
        {
            CheckAvailable();
            if (generation != snapshot.Generation) throw new AccessChangedException("Локальные данные изменились");
            if (!allowLocked && (locked || visibility != snapshot.Visibility)) throw new AccessChangedException("Приложение заблокировано");
        }
    }

    /// <summary>
    /// Saves a new record derived from a snapshot. A changed access token first cancels the
    /// messaging wait, outside stateSync. Only the generation is compared here, so a result begun
    /// before the app locked is still persisted.
    /// </summary>
    void Commit(Snapshot snapshot, LocalIdentity saved)
    {
        if (saved.AccessToken != snapshot.Identity.AccessToken)
            CancelMessagingWait(true);
        lock (stateSync)
        {
            CheckAvailable();
            if (generation != snapshot.Generation) throw new AccessChangedException("Локальные данные изменились");
            Persist(saved);
            // While locked, the vault gets the full record but memory keeps only the copy without
            // key, token, messaging state, pending pairing, saved messages and folders, as Lock
            // leaves it.
            identity = locked ? saved with
            {
                PrivateKey = "", AccessToken = null, MessagingState = null,
                PendingOwnerPair = null, SavedMessages = null, ContactFolders = null
            } : saved;
        }
    }

    /// <summary>
    /// Stripping the secrets and bumping visibility makes every unlocked-only snapshot fail its
    /// next check. DeviceId and Username stay in memory.
    /// </summary>
    public void Lock()
    {
        lock (stateSync)
        {
            if (disposed) return;
            InvalidateAlarmTicket();
            locked = true;
            visibility++;
            waitChatVisible = false;
            identity = identity with
            {
                PrivateKey = "", AccessToken = null, MessagingState = null, PendingOwnerPair = null,
                SavedMessages = null, ContactFolders = null
            };
        }
        // The cancellations run after stateSync is released, so their callbacks never run while
        // this thread holds the state lock.
        CancelMessagingWait(true);
        CancelAttachmentOperations();
        CancelCallMedia();
    }

    /// <summary>
    /// The vault record is read and fully validated before locked is cleared. If ReadIdentity
    /// throws, the client stays locked with its stripped identity.
    /// </summary>
    public void Unlock()
    {
        lock (stateSync)
        {
            CheckAvailable();
            InvalidateAlarmTicket();
            var bytes = vault.Read() ?? throw new CryptographicException("Ключ устройства отсутствует");
            try { identity = ReadIdentity(bytes); }
            finally { CryptographicOperations.ZeroMemory(bytes); }
            locked = false;
            visibility++;
        }
    }

    /// <summary>
    /// Stays true while locked, because Lock keeps DeviceId in memory.
    /// </summary>
    public bool HasRegisteredDevice { get { lock (stateSync) return !erased && identity.DeviceId is not null; } }

    /// <summary>
    /// Sends a request tied to a given snapshot. An authenticated call without a registered device
    /// fails before any network use.
    /// </summary>
    async Task<JsonElement> RequestSnapshot(Snapshot snapshot, string method, string path, object? body = null,
        bool authenticated = false, bool allowLocked = false, CancellationToken ct = default)
    {
        if (authenticated && snapshot.Identity.DeviceId is null)
            throw new InvalidOperationException("Сначала выполните подключение устройства.");
        try
        {
            return await RequestAsync(snapshot, method, path, body, authenticated, ct, allowLocked).ConfigureAwait(false);
        }
        catch (ApiFailure failure) when (authenticated && failure.Code == "UNAUTHORIZED")
        {
            // A refused token is cleared, so the next action asks for a new login.
            Commit(snapshot, snapshot.Identity with { AccessToken = null, SessionExpiresAt = null });
            // The rethrow keeps the server failure. If the data was replaced meanwhile, Commit
            // throws AccessChangedException here instead.
            throw;
        }
    }

    /// <summary>
    /// Takes a fresh snapshot that must be unlocked.
    /// </summary>
    Task<JsonElement> Request(string method, string path, object? body = null, bool authenticated = false, CancellationToken ct = default)
        => RequestSnapshot(Capture(), method, path, body, authenticated, false, ct);

    public object LocalState(bool connected = false, bool checking = false)
    {
        lock (stateSync)
        {
            // When locked, erased or disposed, only the locked flag is exposed, so nothing about
            // the identity leaks into the UI state.
            if (locked || erased || disposed) return new { locked = true };
            return new
            {
                locked = false,
                registered = identity.DeviceId is not null,
                hasSession = identity.AccessToken is not null &&
                    identity.SessionExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                username = identity.Username,
                connected,
                checking,
                ownerPairing = OwnerPairingState(identity)
            };
        }
    }

    /// <summary>
    /// An expired pending pair is reported as absent but is left in the stored record.
    /// </summary>
    static object? OwnerPairingState(LocalIdentity value)
    {
        var pending = value.PendingOwnerPair;
        if (pending is null ||
            pending.ExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;
        return new { pending.Code, pending.ExpiresAt };
    }

    /// <summary>
    /// Asks the server for the device's state. On an invalid_device_session IOException it clears
    /// the stored token and repeats the request once. A second failure propagates.
    /// </summary>
    public async Task<object> State(CancellationToken ct = default)
    {
        var captured = Capture();
        JsonElement response;
        try
        {
            response = await RequestSnapshot(captured, "POST", "device", null, true, false, ct);
        }
        catch (IOException ex) when (ex.Message == "invalid_device_session")
        {
            Commit(captured, captured.Identity with { AccessToken = null, SessionExpiresAt = null });
            response = await RequestSnapshot(captured, "POST", "device", null, true, false, ct);
        }
        // Recaptured after the await, so an erase or device change during the request is caught
        // before the response is trusted.
        var fresh = Capture();
        if (fresh.Generation != captured.Generation || fresh.Identity.DeviceId != captured.Identity.DeviceId)
            throw new AccessChangedException("Локальные данные изменились");
        var deviceId = response.GetProperty("deviceId").GetString();
        var userId = response.GetProperty("userId").GetString();
        var username = response.GetProperty("username").GetString();
        // The server must report this device. The user id is compared only when one is already
        // stored.
        if (deviceId != fresh.Identity.DeviceId ||
            fresh.Identity.UserId is { } expectedUserId && expectedUserId != userId)
            throw new IOException("Сессия не соответствует устройству");
        // Writes only when the username differs, and records the server's user id in the same
        // commit.
        if (fresh.Identity.Username != username)
            Commit(fresh, fresh.Identity with { Username = username, UserId = userId });
        // Read again after the possible commit, so the pairing state reflects the latest record.
        var ownerPairing = OwnerPairingState(Capture().Identity);
        return new
        {
            registered = true,
            hasSession = true,
            ownerPairing,
            displayName = response.GetProperty("username").GetString(),
            deviceId = response.GetProperty("deviceId").GetString(),
            userId = response.GetProperty("userId").GetString(),
            pendingInvites = response.GetProperty("pendingInvites").GetInt32(),
            devices = response.GetProperty("devices").GetArrayLength()
        };
    }

    /// <summary>
    /// Rejects a session with an empty or over-long device id, username or token. The device id
    /// bound reuses MaxErasureOutbox, and the username and token are capped at 256 and 1024
    /// characters. Expiry and user id aren't checked here.
    /// </summary>
    static ServerSession ValidSession(JsonElement response, JsonSerializerOptions options)
    {
        var session = response.Deserialize<ServerSession>(options) ?? throw new IOException("Некорректная сессия сервера");
        if (string.IsNullOrEmpty(session.DeviceId) || session.DeviceId.Length > MaxErasureOutbox ||
            string.IsNullOrEmpty(session.Username) || session.Username.Length > 256 ||
            string.IsNullOrEmpty(session.AccessToken) || session.AccessToken.Length > 1024)
            throw new IOException("Некорректная сессия сервера");
        return session;
    }

    public async Task Enroll(string username, string invite, CancellationToken ct = default)
    {
        // Normalized before waiting on the gate, so a rejected name fails without queuing behind
        // other flows.
        username = UsernamePolicy.NormalizeDisplay(username);
        await gate.WaitAsync(ct);
        try
        {
            // Must start unlocked. The later requests pass allowLocked so that locking mid-flight
            // doesn't abort them, and Commit still saves the result as long as the generation is
            // unchanged.
            var snapshot = Capture();
            if (snapshot.Identity.DeviceId is not null) throw new InvalidOperationException("Устройство уже зарегистрировано. Используйте вход.");
            using var operationKey = ImportKey(snapshot.Identity.PrivateKey);
            var challenge = (await RequestSnapshot(snapshot, "POST", "enrollment/challenge",
                new { username, invite, devicePublicKey = Convert.ToBase64String(operationKey.ExportSubjectPublicKeyInfo()) }, allowLocked: true, ct: ct))
                .Deserialize<Challenge>(json) ?? throw new IOException("Некорректный запрос подписи");
            // The proof binds the challenge id, the signing text, the challenge expiry and the
            // client's current time.
            var signature = EnrollmentProof.Sign(operationKey, challenge.ChallengeId, challenge.SigningText,
                challenge.ExpiresAt, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            var session = ValidSession(await RequestSnapshot(snapshot, "POST", "enrollment/complete",
                new { challengeId = challenge.ChallengeId, signature }, allowLocked: true, ct: ct), json);
            Commit(snapshot, snapshot.Identity with
            {
                DeviceId = session.DeviceId, AccessToken = session.AccessToken,
                Username = session.Username, SessionExpiresAt = session.ExpiresAt, UserId = session.UserId
            });
        }
        finally { gate.Release(); }
    }

    public async Task Login(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try
        {
            var snapshot = Capture();
            // Login needs a device id from an earlier enrollment, recovery or pairing.
            if (snapshot.Identity.DeviceId is null) throw new InvalidOperationException("На этом устройстве ещё нет аккаунта. Используйте приглашение.");
            using var operationKey = ImportKey(snapshot.Identity.PrivateKey);
            var challenge = (await RequestSnapshot(snapshot, "POST", "login/challenge",
                new { deviceId = snapshot.Identity.DeviceId }, allowLocked: true, ct: ct))
                .Deserialize<Challenge>(json) ?? throw new IOException("Некорректный запрос подписи");
            var signature = LoginProof.Sign(operationKey, challenge.ChallengeId, challenge.SigningText,
                challenge.ExpiresAt, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            var session = ValidSession(await RequestSnapshot(snapshot, "POST", "login/complete", new
            {
                challengeId = challenge.ChallengeId,
                signature
            }, allowLocked: true, ct: ct), json);
            // The session must belong to the stored device. A mismatch throws before anything is
            // saved.
            if (session.DeviceId != snapshot.Identity.DeviceId)
                throw new IOException("Сессия не соответствует устройству");
            // When no user id is stored yet, any returned user id is accepted and saved.
            if (snapshot.Identity.UserId is { } expectedUserId && expectedUserId != session.UserId)
                throw new IOException("Сессия не соответствует пользователю");
            Commit(snapshot, snapshot.Identity with
            {
                AccessToken = session.AccessToken,
                SessionExpiresAt = session.ExpiresAt, UserId = session.UserId
            });
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Lock runs first, before waiting on the gate, so local secrets leave memory at once even if
    /// another flow holds the gate.
    /// </summary>
    public async Task Logout(CancellationToken ct = default)
    {
        Lock();
        await gate.WaitAsync(ct);
        try
        {
            // allowLocked reads the full record from the vault, because the in-memory copy no
            // longer has its token.
            var snapshot = Capture(allowLocked: true);
            // The token is cleared locally before the server call, so the device ends logged out
            // even if the logout request fails.
            Commit(snapshot, snapshot.Identity with { AccessToken = null, SessionExpiresAt = null });
            // Tested on the snapshot taken before the commit, which still holds the old token used
            // for the server call.
            if (snapshot.Identity.AccessToken is not null)
                await RequestSnapshot(snapshot, "POST", "logout", new { }, authenticated: true, allowLocked: true, ct: ct);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Asks the server to find a device by this key's public key, then completes a login challenge
    /// for it. No stored device id is required, so this can restore a lost registration.
    /// </summary>
    public async Task RecoverDevice(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try
        {
            var snapshot = Capture();
            using var operationKey = ImportKey(snapshot.Identity.PrivateKey);
            var recovery = await RequestSnapshot(snapshot, "POST", "login/recover-device",
                new { devicePublicKey = Convert.ToBase64String(operationKey.ExportSubjectPublicKeyInfo()) }, allowLocked: true, ct: ct);
            // GetProperty throws when a field is missing. The null-forgiving operators cover only
            // JSON null values.
            var challengeId = recovery.GetProperty("challengeId").GetString()!;
            var expectedDevice = recovery.GetProperty("deviceId").GetString()!;
            var signature = LoginProof.Sign(operationKey, challengeId, recovery.GetProperty("signingText").GetString()!,
                recovery.GetProperty("expiresAt").GetInt64(), DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            var session = ValidSession(await RequestSnapshot(snapshot, "POST", "login/complete",
                new { challengeId, signature }, allowLocked: true, ct: ct), json);
            if (session.DeviceId != expectedDevice) throw new IOException("Сессия не соответствует устройству");
            // If a device id is already stored, the recovered one must equal it, so recovery
            // cannot switch this record to another device.
            if (snapshot.Identity.DeviceId is { } expectedSavedDevice && expectedSavedDevice != session.DeviceId)
                throw new IOException("Сессия не соответствует устройству");
            Commit(snapshot, snapshot.Identity with
            {
                DeviceId = session.DeviceId, AccessToken = session.AccessToken,
                Username = session.Username, SessionExpiresAt = session.ExpiresAt,
                UserId = session.UserId
            });
        }
        finally { gate.Release(); }
    }

    public string PublicKey()
    {
        // The public key is derived from the stored private key. CheckSnapshot afterwards discards
        // the result if the app locked or the data changed meanwhile.
        var snapshot = Capture();
        using var key = ImportKey(snapshot.Identity.PrivateKey);
        var result = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        CheckSnapshot(snapshot, false);
        return result;
    }
    public string Fingerprint()
    {
        // Hashes the SubjectPublicKeyInfo DER with SHA-256 and keeps the first 24 of the 64
        // uppercase hex characters, which is 12 bytes.
        return Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(PublicKey()))).Substring(0, 24);
    }
    /// <summary>
    /// Owner endpoints are thin authenticated requests on a fresh unlocked snapshot.
    /// </summary>
    public async Task<JsonElement> OwnerStatus(CancellationToken ct = default) => await Request("GET", "owner/status", authenticated: true, ct: ct);
    public async Task<JsonElement> OwnerInvites(CancellationToken ct = default) => await Request("GET", "owner/invites", authenticated: true, ct: ct);
    public async Task<JsonElement> IssueInvite(int uses, int hours, CancellationToken ct = default)
        => await Request("POST", "owner/invites", new { uses, hours }, true, ct);

    /// <summary>
    /// Starts owner pairing for an unregistered device. An unexpired pending request is returned
    /// again instead of creating a new one. Otherwise a pairing is requested, signed and saved,
    /// then completion is tried once. An approved result saves the session and clears the pending
    /// request.
    /// </summary>
    public async Task<object> PairOwner(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try
        {
            var snapshot = Capture();
            if (snapshot.Identity.DeviceId is not null)
                throw new InvalidOperationException("Устройство уже подключено. Используйте вход.");
            var pending = snapshot.Identity.PendingOwnerPair;
            if (pending is not null && pending.ExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                return new { code = pending.Code, expiresAt = pending.ExpiresAt, status = "pending" };
            using var operationKey = ImportKey(snapshot.Identity.PrivateKey);
            var response = await RequestSnapshot(snapshot, "POST", "owner/pairing", new
            {
                devicePublicKey = Convert.ToBase64String(operationKey.ExportSubjectPublicKeyInfo())
            }, allowLocked: false, ct: ct);
            var pairId = response.GetProperty("pairId").GetString()!;
            var code = response.GetProperty("code").GetString()!;
            var expires = response.GetProperty("expiresAt").GetInt64();
            var signature = OwnerPairingProof.Sign(operationKey, pairId,
                response.GetProperty("signingText").GetString()!, expires,
                DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            // Checking and persisting under one hold of stateSync keeps a lock or erase from
            // slipping in between. The nested lock inside CheckSnapshot is allowed because Monitor
            // locks are reentrant.
            lock (stateSync)
            {
                CheckSnapshot(snapshot, allowLocked: false);
                // The pairing is saved before the completion call, so CheckOwnerPairing can resume
                // it later with the same pairId and signature.
                var saved = snapshot.Identity with { PendingOwnerPair = new(pairId, code, signature, expires) };
                Persist(saved);
                identity = saved;
                // The snapshot now carries the pending pair, so a later Commit starts from the
                // record that holds it.
                snapshot = new Snapshot(saved, generation, visibility);
            }
            var completed = await RequestSnapshot(snapshot, "POST", "owner/pairing/complete", new
            {
                pairId, signature
            }, allowLocked: false, ct: ct);
            // Guards against a lock, unlock or erase during the completion request.
            CheckSnapshot(snapshot, allowLocked: false);
            if (completed.GetProperty("status").GetString() == "approved")
            {
                var session = ValidSession(completed.GetProperty("session"), json);
                Commit(snapshot, snapshot.Identity with
                {
                    DeviceId = session.DeviceId, AccessToken = session.AccessToken,
                    Username = session.Username, SessionExpiresAt = session.ExpiresAt,
                    UserId = session.UserId, PendingOwnerPair = null
                });
                CheckSnapshot(snapshot, allowLocked: false);
                return new { code, expiresAt = expires, status = "approved" };
            }
            // Any other status is passed through, and the pending request stays stored for a later
            // check.
            return new { code, expiresAt = expires, status = completed.GetProperty("status").GetString() };
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Resends the saved pairId and signature. An expired request throws but isn't cleared.
    /// ResetOwnerPairing does that.
    /// </summary>
    public async Task<object> CheckOwnerPairing(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try
        {
            var snapshot = Capture();
            var pending = snapshot.Identity.PendingOwnerPair ?? throw new InvalidOperationException("Сначала начните подключение устройства.");
            if (pending.ExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                throw new InvalidOperationException("Запрос истёк. Начните подключение заново.");
            var response = await RequestSnapshot(snapshot, "POST", "owner/pairing/complete", new
            {
                pairId = pending.PairId, signature = pending.Signature
            }, allowLocked: true, ct: ct);
            var status = response.GetProperty("status").GetString()!;
            if (status == "approved")
            {
                var session = ValidSession(response.GetProperty("session"), json);
                Commit(snapshot, snapshot.Identity with
                {
                    DeviceId = session.DeviceId, AccessToken = session.AccessToken,
                    Username = session.Username, SessionExpiresAt = session.ExpiresAt,
                    UserId = session.UserId, PendingOwnerPair = null
                });
            }
            // Runs after the commit, so an approved session is already persisted even if this
            // throws because the app locked meanwhile.
            CheckSnapshot(snapshot, allowLocked: false);
            return new { status };
        }
        finally { gate.Release(); }
    }

    public void ResetOwnerPairing()
    {
        // A zero timeout means this fails at once instead of waiting when another connection flow
        // holds the gate.
        if (!gate.Wait(0))
            throw new InvalidOperationException("Дождитесь текущей операции подключения.");
        try
        {
            var snapshot = Capture();
            lock (stateSync)
            {
                // Reentrant on stateSync, so the check and the write happen without an
                // interleaving lock or erase.
                CheckSnapshot(snapshot, allowLocked: false);
                var saved = snapshot.Identity with { PendingOwnerPair = null };
                Persist(saved);
                identity = saved;
            }
        }
        finally { gate.Release(); }
    }

    public Task<JsonElement> ApproveOwnerDevice(string code, CancellationToken ct = default)
        => Request("POST", "owner/devices/approve", new { code }, true, ct);
    public Task<JsonElement> RevokeInvite(string id, CancellationToken ct = default) => Request("DELETE", $"owner/invites/{id}", null, true, ct);
    /// <summary>
    /// Marks the client erased, voids all snapshots through generation and deletes the vault. The
    /// finally block also runs when the early return is taken and when vault.Delete throws, so
    /// cancellation and attachment purging always happen.
    /// </summary>
    public void EraseLocal()
    {
        try
        {
            lock (stateSync)
            {
                if (disposed || erased) return;
                InvalidateAlarmTicket();
                locked = true; erased = true; generation++;
                visibility++;
                // The in-memory identity becomes an empty record with no key.
                identity = new(string.Empty, null, null, null);
                vault.Delete();
            }
        }
        finally
        {
            CancelMessagingWait(true);
            CancelAttachmentOperations();
            CancelCallMedia();
            erasure.Cancel();
            PurgeAllAttachmentParts();
        }
    }
    /// <summary>
    /// Voids state under the lock and then releases network resources outside it. Unlike
    /// EraseLocal, the vault is left in place.
    /// </summary>
    public void Dispose()
    {
        lock (stateSync)
        {
            if (disposed) return;
            InvalidateAlarmTicket();
            disposed = true;
            locked = true;
            generation++;
            visibility++;
            identity = new(string.Empty, null, null, null);
        }
        CancelMessagingWait(true);
        waitHttp.Dispose();
        CancelCallMedia();
        erasure.Cancel();
        DisposeAttachmentTransport();
        http.Dispose();
    }

    public async Task<DirectorySearchResult> SearchContacts(string query, int limit = 20, CancellationToken ct = default)
    {
        // Normalizing validates the prefix that every returned username must match. The raw query
        // is what gets sent.
        var prefix = UsernamePolicy.NormalizeSearchPrefix(query);
        if (limit is < 1 or > 20)
            throw new ArgumentException("Некорректный размер результатов поиска.");
        var snapshot = Capture();
        var result = (await RequestSnapshot(snapshot, "POST", "directory/search", new DirectorySearchRequest(query, limit), authenticated: true, ct: ct))
            .Deserialize<DirectorySearchResult>(json) ?? throw new IOException("Некорректный ответ поиска.");
        // A missing list or more users than requested is rejected.
        if (result.Users is null || result.Users.Count > limit) throw new IOException("Слишком много результатов поиска.");
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var user in result.Users)
        {
            RequireId(user.UserId);
            // Each user id must be new within this result, its canonical username must start with
            // the prefix, and IsSelf must agree with the stored user id. With no stored user id,
            // every IsSelf must be false.
            if (!ids.Add(user.UserId) ||
                !UsernamePolicy.CanonicalKey(user.Username).StartsWith(prefix, StringComparison.Ordinal) ||
                user.IsSelf != (user.UserId == snapshot.Identity.UserId))
                throw new IOException("Некорректный результат поиска.");
        }
        // Results are dropped if the app locked or the data changed during the search.
        CheckSnapshot(snapshot, false);
        return result;
    }

    /// <summary>
    /// Pages through members by user id. Ids must rise strictly in ordinal order, starting after
    /// the given cursor.
    /// </summary>
    public async Task<OwnerMembersResult> OwnerMembers(string? after = null, int limit = 50, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(after)) after = null; else RequireId(after);
        if (limit is < 1 or > 50) throw new ArgumentException("Некорректный размер страницы участников.");
        var result = (await Request("POST", "owner/members/list", new OwnerMembersRequest(after, limit), authenticated: true, ct: ct))
            .Deserialize<OwnerMembersResult>(json) ?? throw new IOException("Некорректный список участников.");
        if (result.Members is null || result.Members.Count > limit) throw new IOException("Слишком большая страница участников.");
        string? previous = after;
        foreach (var member in result.Members)
        {
            // The normalized name is discarded. The call only rejects an invalid username.
            RequireId(member.UserId); UsernamePolicy.NormalizeDisplay(member.Username);
            // With after "m" and members "n", "p", ordinal order passes. A repeat of "p" or a
            // member at or before "m" throws.
            if (previous is not null && string.CompareOrdinal(member.UserId, previous) <= 0 ||
                member.ActiveDeviceCount < 0 || member.CreatedAt is <= 0) throw new IOException("Некорректный участник.");
            previous = member.UserId;
        }
        // A next cursor is accepted only on a full page, and only if it equals the last user id on
        // that page. A null cursor is accepted for any page size.
        if (result.NextCursor is not null && (result.Members.Count != limit || result.NextCursor != previous))
            throw new IOException("Некорректный курсор участников.");
        return result;
    }

    void ValidateAttachmentIdentity(Snapshot snapshot, string conversationId)
    {
        // Requires prepared messaging state and a known attachment chat. Own device, peer key and
        // conversation are then each checked, and any mismatch throws.
        var state = Prepared(snapshot); var chat = RequireAttachmentChat(snapshot, conversationId);
        ValidateOwn(snapshot, state.OwnDevice);
        if (VerifiedFingerprint(chat.Peer) != chat.Fingerprint) throw new CryptographicException("Ключ собеседника изменился");
        ValidateConversation(state, chat.Conversation, chat.Peer, conversationId);
    }

    /// <summary>
    /// Only transfers still active are recorded, so the mark is seen by that transfer's later
    /// consume call.
    /// </summary>
    void MarkPurgedAttachmentCache(string messageId)
    {
        lock (attachmentSync)
            if (activeAttachments.ContainsKey(messageId)) purgedAttachmentCaches.Add(messageId);
    }

    bool ConsumePurgedAttachmentCache(string messageId)
    {
        // Remove returns true only once for each mark, so a purge is observed once.
        lock (attachmentSync) return purgedAttachmentCaches.Remove(messageId);
    }

    /// <summary>
    /// Removes the staged verified copy after the UI saved a file. The visibility must still equal
    /// what the UI saw, so an export started before a lock or unlock is refused.
    /// </summary>
    public void AcknowledgeAttachmentExport(string messageId, long expectedUiVisibility)
    {
        RequireId(messageId);
        lock (stateSync)
        {
            if (expectedUiVisibility != visibility) throw new InvalidOperationException("Сохранение файла устарело. Повторите действие после входа.");
            var snapshot = Capture();
            // The message must exist in the prepared history as a file. SingleOrDefault also
            // throws if the id appears more than once.
            RequireMessaging(snapshot); var message = Prepared(snapshot).History.SingleOrDefault(value => value.MessageId == messageId && value.Kind == "file") ?? throw new InvalidOperationException("Вложение не найдено");
            RequireAttachmentChat(snapshot, message.ConversationId!);
            lock (attachmentSync)
                if (activeAttachments.ContainsKey(messageId)) throw new InvalidOperationException("Дождитесь завершения сохранения файла.");
            var staged = StagePath(messageId, ".verified");
            // File.Delete doesn't throw for a missing file. Access and IO errors are ignored, so
            // acknowledging twice is harmless.
            try { File.Delete(staged); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// The Locked suffix means the caller holds stateSync. Priority holds while preparations are
    /// counted for the current generation and visibility, or while any call isn't terminal. Counts
    /// left from an older generation or visibility are ignored.
    /// </summary>
    bool AttachmentMediaPriorityLocked()
    {
        if (mediaPreparationGeneration == generation && mediaPreparationVisibility == visibility &&
            mediaPreparations > 0) return true;
        return identity.MessagingState is { } state && Calls(state).Any(call => !TerminalCall(call.State));
    }

    void RequireAttachmentMediaPriorityLocked()
    {
        if (AttachmentMediaPriorityLocked()) throw new AttachmentMediaPriorityException();
    }

    /// <summary>
    /// Capture throws when the app is locked, erased or disposed, before priority is checked.
    /// </summary>
    public void EnsureAttachmentMediaPriorityAllowed()
    {
        lock (stateSync)
        {
            Capture();
            RequireAttachmentMediaPriorityLocked();
        }
    }

    /// <summary>
    /// Attachments pause only while state is current for the anchor snapshot and media holds
    /// priority.
    /// </summary>
    bool AttachmentPausedByMedia(Snapshot anchor)
    {
        lock (stateSync)
            return !locked && !erased && !disposed && generation == anchor.Generation &&
                visibility == anchor.Visibility && AttachmentMediaPriorityLocked();
    }

    /// <summary>
    /// Counts one call preparation. The counter restarts when generation or visibility changed
    /// since it was last set. At most 8 run at once, and the ninth throws. The returned object
    /// carries the generation and visibility it was counted under.
    /// </summary>
    IDisposable PrepareCallAttachmentPriority(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        MediaPreparation preparation;
        lock (stateSync)
        {
            var snapshot = Capture();
            RequireMessaging(snapshot);
            if (mediaPreparationGeneration != generation || mediaPreparationVisibility != visibility)
            {
                mediaPreparations = 0;
                mediaPreparationGeneration = generation;
                mediaPreparationVisibility = visibility;
            }
            if (mediaPreparations >= 8)
                throw new InvalidOperationException("Дождитесь подготовки текущего звонка.");
            mediaPreparations++;
            preparation = new(this, generation, visibility);
        }
        // Called after stateSync is released, because pausing takes the locks again itself.
        PauseAttachmentsForMediaPriority();
        return preparation;
    }

    void PauseAttachmentsForMediaPriority()
    {
        CancellationTokenSource[] operations;
        lock (stateSync)
        {
            if (!AttachmentMediaPriorityLocked()) return;
            // Lock order is stateSync, then attachmentSync. The sources are copied so cancelling
            // can run after both locks are released.
            lock (attachmentSync) operations = [.. activeAttachments.Values];
        }
        // Cancellations are started and not awaited. Errors are absorbed in the helper.
        foreach (var operation in operations) _ = CancelAttachmentForMediaAsync(operation);
    }

    static async Task CancelAttachmentForMediaAsync(CancellationTokenSource operation)
    {
        // A source already disposed by its finished transfer throws ObjectDisposedException.
        // Callback errors surface as AggregateException. Both are ignored.
        try { await operation.CancelAsync().ConfigureAwait(false); }
        catch (Exception ex) when (ex is ObjectDisposedException or AggregateException) { }
    }

    /// <summary>
    /// SHA-256 over a fixed domain label, the conversation id and the message id, separated by
    /// newlines, as lowercase hex. The separators keep ("a","bc") and ("ab","c") from hashing
    /// alike.
    /// </summary>
    static string HiddenMessageHash(string cid, string id) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("SELSAREX_LOCAL_MESSAGE_HIDE_V1\n" + cid + "\n" + id)));
}
