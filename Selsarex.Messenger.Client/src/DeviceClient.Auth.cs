/*
 * Sends one JSON request to a route relative to the client's base address and returns the parsed
 * response body as a detached JsonElement. The snapshot is checked before sending, after the
 * headers arrive and after the body is read. Unsafe routes, redirects and responses larger than
 * 512 KiB are rejected. Server error codes become an ApiFailure with a user-facing message. The
 * buffers that held the response are zeroed on every exit.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using Selsarex.Messenger.FileCrypto;
using Selsarex.Messenger.Crypto;
using Selsarex.Messenger.Updates;
using Selsarex.Messenger;

namespace Selsarex.Messenger.Client;
public sealed partial class DeviceClient : IDisposable
{
private async Task<JsonElement> RequestAsync(Snapshot snapshot, string method, string path, object? body, bool authenticated, CancellationToken ct, bool allowLocked = false)
    {
        CheckSnapshot(snapshot, allowLocked);
        // A route must be relative: no leading slash, no "..", and no query, fragment, colon or
        // backslash, so the Uri constructor resolves it against BaseAddress.
        if (string.IsNullOrEmpty(path) || path.StartsWith('/') || path.Contains("..", StringComparison.Ordinal) || path.IndexOfAny(['?', '#', ':', '\\']) >= 0) throw new ArgumentException("Некорректный маршрут API");
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct, erasure.Token);
        linked.CancelAfter(TimeSpan.FromSeconds(20));
        Uri uri = new(http.BaseAddress!, path);
        using HttpRequestMessage request = new(new HttpMethod(method), uri);
        if (body is not null) request.Content = JsonContent.Create(body, options: json);
        if (authenticated)
        {
            if (snapshot.Identity.AccessToken is null) throw new InvalidOperationException("Сначала войдите");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", snapshot.Identity.AccessToken);
        }
        using HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token);
        // The snapshot is checked again because state may have changed while the send was awaited.
        CheckSnapshot(snapshot, allowLocked);
        int status = (int)response.StatusCode;
        // Any 3xx status, or an effective request URI that differs from the one built here, counts
        // as a redirect and is refused.
        if (status is >= 300 and <= 399 || request.RequestUri != uri || (response.RequestMessage?.RequestUri is { } effective && effective != uri)) throw new IOException("Перенаправление API запрещено");
        // The declared length is rejected early. The read loop enforces the same cap because
        // Content-Length may be missing.
        if (response.Content.Headers.ContentLength is > 512 * 1024) throw new IOException("Слишком большой ответ сервера");
        await using Stream stream = await response.Content.ReadAsStreamAsync(linked.Token);
        int accepted = 0;
        using MemoryStream output = new();
        byte[] scratch = new byte[8192];
        try
        {
            while ((accepted = await stream.ReadAsync(scratch, linked.Token)) > 0)
            {
                // For example, with 520,000 bytes buffered, an 8,192-byte read totals 528,192
                // bytes, exceeds 524,288 and throws before writing.
                if (output.Length + accepted > 512 * 1024) throw new IOException("Слишком большой ответ сервера");
                output.Write(scratch, 0, accepted);
            }
            CheckSnapshot(snapshot, allowLocked);
            if (!response.IsSuccessStatusCode)
            {
                // This code is used if the body lacks a string "error" property. A body that is
                // not JSON is ignored by the empty catch.
                string error = "HTTP_" + (int)response.StatusCode;
                try { using JsonDocument doc = JsonDocument.Parse(output.GetBuffer().AsMemory(0, (int)output.Length)); if (doc.RootElement.TryGetProperty("error", out JsonElement e) && e.ValueKind == JsonValueKind.String) error = e.GetString() ?? error; } catch (JsonException) { }
                // A 404 without the NOT_FOUND code is reported as the service being unreachable
                // rather than as an ApiFailure.
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound && error != "NOT_FOUND") throw new IOException("Сервис нового SELSAREX ещё не опубликован или адрес временно недоступен.");
                throw new ApiFailure(error, error switch { "RATE_LIMITED" or "IDENTITY_BUSY" => "Слишком много попыток. Подождите и повторите.", "CLAIM_EXPIRED" => "Подготовка чата истекла. Начните новый чат.", "NOT_FOUND" => "Пользователь или переписка недоступны.", "MLS_BINDING_CHANGED" => "Ключ устройства изменился. Требуется отдельная проверка собеседника.", "MESSAGING_QUOTA" => "Очередь сообщений заполнена. Повторите позже.", "IDEMPOTENCY_CONFLICT" => "Повторный запрос не совпадает с сохранённым. Отправка остановлена.", "UNAUTHORIZED" => "Подтвердите вход заново.", "INVALID_INVITE" => "Приглашение истекло, отозвано или исчерпано.", "KEY_PACKAGE_UNAVAILABLE" => "У собеседника закончились ключи приглашений. Попросите его открыть SELSAREX.", "INVALID_PROOF" => "Запрос входа истёк. Повторите вход.", "E2EE_NOT_READY" => "Зашифрованная переписка пока не включена на сервере.", "IDENTITY_ALREADY_EXISTS" => "Имя или устройство уже зарегистрировано.", "OWNER_REQUIRED" => "Это устройство не имеет прав владельца.", _ => $"Сервер отклонил запрос: HTTP_{(int)response.StatusCode}" });
            }
            // An empty successful body yields an empty JSON object instead of a parse error.
            if (output.Length == 0) return JsonSerializer.SerializeToElement(new { }, json);
            using JsonDocument parsed = JsonDocument.Parse(output.GetBuffer().AsMemory(0, (int)output.Length));
            // Clone keeps the element usable after the JsonDocument is disposed.
            return parsed.RootElement.Clone();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(scratch);
            // GetBuffer exposes the whole backing array, so bytes beyond Length are zeroed too.
            CryptographicOperations.ZeroMemory(output.GetBuffer());
        }
    }
}
