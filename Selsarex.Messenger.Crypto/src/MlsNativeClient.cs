/*
 * Wraps a native MLS engine in a managed client that owns one native state handle and serializes
 * all access through one lock. Create (from a credential) or Import (from a snapshot) runs an ABI
 * check and then opens the handle. Most operations go through Command, which writes a JSON request
 * with an "op" field, sends it natively, copies the reply out, parses it and hands the root to a
 * per-operation reader. ExportSecret and ExportSnapshot use their own entry points. Native output
 * buffers are freed after each call, and managed copies are zeroed. Dispose, also reached by Lock,
 * blocks all later calls.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Selsarex.Messenger.Crypto;

/// <summary>
/// Nonzero statuses from the native library; 0 means success, so no member uses it.
/// </summary>
public enum MlsErrorCode
{
    InvalidInput = 1,
    UnknownHandle = 2,
    InvalidMessage = 3,
    IdentityMismatch = 4,
    InvalidSnapshot = 5,
    LimitExceeded = 6,
    SdkError = 7,
    Panic = 8,
    EngineUnavailable = 9,
    UnknownGroup = 10,
    InvalidBuffer = 11
}

/// <summary>
/// Receive yields Application with sender credential and plaintext, or CommitApplied with neither.
/// </summary>
public enum MlsReceiveKind
{
    Application = 0,
    CommitApplied = 1
}

public sealed class MlsNativeClient : IDisposable
{
    /// <summary>
    /// Byte caps: 16 MiB snapshot, 3 MiB JSON either way, 2 MiB wire, 1 MiB plaintext; a 2 MiB wire
    /// value becomes 2,796,204 base64 bytes, under the 3,145,728-byte JSON cap.
    /// </summary>
    private const int MaxSnapshot = 16 * 1024 * 1024;
    private const int MaxJson = 3 * 1024 * 1024;
    private const int MaxWire = 2 * 1024 * 1024;
    private const int MaxPlaintext = 1024 * 1024;

    private readonly MlsHandle handle;
    /// <summary>
    /// Guards locked and every native call made with the handle.
    /// </summary>
    private readonly object sync = new();
    /// <summary>
    /// Set once by Dispose and never cleared.
    /// </summary>
    private bool locked;

    /// <summary>
    /// Only Create and Import call this, and only after the native side returned a nonzero handle.
    /// </summary>
    private MlsNativeClient(ulong value)
    {
        handle = new MlsHandle(value);
    }

    /// <summary>
    /// Not wrapped in a catch, so a library that fails to load surfaces as the loader's exception.
    /// </summary>
    public static uint AbiVersion => Native.AbiVersion();

    public static bool SupportsSecretExport
    {
        get
        {
            // Load failures report false instead of throwing, so callers can probe without the
            // library present.
            try { return IntPtr.Size == 8 && Native.AbiVersion() == 1 && Native.ExporterVersion() == 1; }
            catch (Exception ex) when (ex is DllNotFoundException
                or EntryPointNotFoundException or BadImageFormatException) { return false; }
        }
    }

    private static void VerifyAbi()
    {
        // 24 bytes is the 64-bit layout of NativeBuffer (pointer 8 + nuint 8 + ulong 8); this runs
        // before any handle is created.
        if (IntPtr.Size != 8 || Marshal.SizeOf<NativeBuffer>() != 24 || Native.AbiVersion() != 1)
            throw new PlatformNotSupportedException("Нужны MLS ABI 1 и 64-разрядная нативная библиотека");
    }

    /// <summary>
    /// Maps a status to an exception: 6 becomes LimitExceeded, while an undefined value such as 42
    /// becomes EngineUnavailable.
    /// </summary>
    private static void Check(int result)
    {
        if (result != 0)
            throw new MlsException(Enum.IsDefined(typeof(MlsErrorCode), result)
                ? (MlsErrorCode)result
                : MlsErrorCode.EngineUnavailable);
    }

    public static MlsNativeClient Create(ReadOnlySpan<byte> credential)
    {
        // The 1 to 128 byte range matches the credential limit WriteIdentity enforces.
        if (credential is not { Length: >= 1 and <= 128 })
            throw new ArgumentOutOfRangeException(nameof(credential));
        VerifyAbi();
        // The P/Invoke takes byte[], so the span is copied; the finally zeroes that copy on
        // success and on failure.
        var identity = credential.ToArray();
        try
        {
            Check(Native.Create(identity, (nuint)identity.Length, out var value));
            // A zero handle is rejected even with status 0, because MlsHandle treats zero as
            // invalid.
            if (value == 0) throw new MlsException(MlsErrorCode.UnknownHandle);
            return new MlsNativeClient(value);
        }
        finally { CryptographicOperations.ZeroMemory(identity); }
    }

    public static MlsNativeClient Import(ReadOnlySpan<byte> plaintextSnapshot)
    {
        // The 16 MiB cap is the same one ExportSnapshot applies to what it returns, so an exported
        // snapshot can be imported.
        if (plaintextSnapshot is not { Length: >= 1 and <= MaxSnapshot })
            throw new ArgumentOutOfRangeException(nameof(plaintextSnapshot));
        VerifyAbi();
        var snapshot = plaintextSnapshot.ToArray();
        try
        {
            Check(Native.Import(snapshot, (nuint)snapshot.Length, out var value));
            if (value == 0) throw new MlsException(MlsErrorCode.UnknownHandle);
            return new MlsNativeClient(value);
        }
        finally { CryptographicOperations.ZeroMemory(snapshot); }
    }

    public static MlsNativeClient Import(SensitiveSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // The span overload makes its own copy, so this intermediate copy is zeroed once that call
        // returns or throws.
        var bytes = snapshot.CopySensitiveBytes();
        try { return Import(bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    private void CheckUnlocked()
    {
        // Called under the lock by every operation, so a concurrent Dispose cannot release the
        // handle mid-call.
        if (locked || handle.IsClosed || handle.IsInvalid)
            throw new ObjectDisposedException(nameof(MlsNativeClient), "Криптографическое состояние заблокировано");
    }

    private static byte[] CopyNative(NativeBuffer buffer, int maximum)
    {
        // Length is compared as nuint before the cast to int, so the cast cannot overflow; empty
        // buffers and a zero token are rejected as well.
        if (buffer.Data == IntPtr.Zero || buffer.Token == 0 ||
            buffer.Length < 1 || buffer.Length > (nuint)maximum)
            throw new MlsException(MlsErrorCode.InvalidBuffer);
        var result = new byte[(int)buffer.Length];
        // Returns a managed copy only; the caller still owns the native buffer and must pass it to
        // BufferFree.
        Marshal.Copy(buffer.Data, result, 0, result.Length);
        return result;
    }

    /// <summary>
    /// Runs one JSON command under the lock; read sees the reply root only while the parsed
    /// document lives, so it must copy out what it returns, as Binary does.
    /// </summary>
    private T Command<T>(string op, Action<Utf8JsonWriter>? arguments, Func<JsonElement, T> read)
    {
        lock (sync)
        {
            CheckUnlocked();
            using var input = new MemoryStream();
            var nativeOutput = new NativeBuffer();
            // Set right after the native call returns, so the output is freed even when the status
            // is an error.
            var opened = false;
            byte[]? plaintext = null;
            try
            {
                using (var writer = new Utf8JsonWriter(input))
                {
                    writer.WriteStartObject();
                    writer.WriteString("op", op);
                    arguments?.Invoke(writer);
                    writer.WriteEndObject();
                    writer.Flush();
                }
                // Checked after serialization, so base64 growth counts: a 1 MiB plaintext becomes
                // about 1.4 MiB of JSON and still passes.
                if (input.Length > MaxJson) throw new ArgumentOutOfRangeException(nameof(arguments));
                // GetBuffer returns the backing array, which may be longer than the data; the
                // explicit length tells the native side how much is valid.
                var status = Native.Command(handle.Value, input.GetBuffer(), (nuint)input.Length, out nativeOutput);
                opened = true;
                Check(status);
                plaintext = CopyNative(nativeOutput, MaxJson);
                using var document = JsonDocument.Parse(plaintext);
                return read(document.RootElement);
            }
            finally
            {
                if (plaintext is not null) CryptographicOperations.ZeroMemory(plaintext);
                // Zeroes the whole backing array, including unused capacity beyond Length.
                CryptographicOperations.ZeroMemory(input.GetBuffer());
                // The native buffer is freed last, after the managed copies are wiped; a nonzero
                // free status throws from here.
                if (opened) Check(Native.BufferFree(nativeOutput));
            }
        }
    }

    /// <summary>
    /// A type other than expected, or a non-string type, raises InvalidMessage.
    /// </summary>
    private static void RequireType(JsonElement element, string expected)
    {
        if (element.GetProperty("type").GetString() != expected)
            throw new MlsException(MlsErrorCode.InvalidMessage);
    }

    private static byte[] Binary(JsonElement element, string property, int maximum)
    {
        // Only an upper bound applies, so an empty base64 string yields an empty array.
        var value = element.GetProperty(property).GetBytesFromBase64();
        if (value.Length > maximum)
        {
            // An oversized value is wiped before the throw so it does not linger in memory.
            CryptographicOperations.ZeroMemory(value);
            throw new MlsException(MlsErrorCode.LimitExceeded);
        }
        return value;
    }

    /// <summary>
    /// Only upper bounds are checked on read: credential at most 128 bytes and signature key at
    /// most 32.
    /// </summary>
    private static MlsPublicIdentity Identity(JsonElement element) => new(
        Binary(element, "credential", 128),
        Binary(element, "signature_key", 32));

    /// <summary>
    /// Writes only the object; the caller has already written the property name or opened an array.
    /// </summary>
    private static void WriteIdentity(Utf8JsonWriter writer, MlsPublicIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        if (identity.Credential is not { Length: >= 1 and <= 128 } ||
            identity.SignatureKey is not { Length: 32 })
            throw new ArgumentException("Некорректная публичная идентичность");
        writer.WriteStartObject();
        writer.WriteBase64String("credential", identity.Credential);
        writer.WriteBase64String("signature_key", identity.SignatureKey);
        writer.WriteEndObject();
    }

    private static void WriteGroup(Utf8JsonWriter writer, ReadOnlyMemory<byte> group)
    {
        // Group ids are 1 to 255 bytes, the same cap CreateGroup applies to ids it returns.
        if (group.Length is < 1 or > 255)
            throw new ArgumentOutOfRangeException(nameof(group));
        writer.WriteBase64String("group", group.Span);
    }

    public MlsPublicIdentity GetIdentity() => Command("identity", null, value =>
    {
        RequireType(value, "identity");
        return Identity(value.GetProperty("identity"));
    });

    public byte[] CreateKeyPackage() => Command("key_package", null, value =>
    {
        RequireType(value, "key_package");
        // The 65536-byte cap matches the key package length AddMember accepts.
        return Binary(value, "key_package", 65536);
    });

    public byte[] CreateGroup() => Command("create_group", null, value =>
    {
        RequireType(value, "group");
        return Binary(value, "group", 255);
    });

    public MlsAddedMember AddMember(
        ReadOnlyMemory<byte> group,
        ReadOnlyMemory<byte> keyPackage,
        MlsPublicIdentity expected)
    {
        // Sends the group, key package and expected identity in one request and returns the commit
        // and welcome produced natively, each capped at 2 MiB.
        if (keyPackage.Length is < 1 or > 65536)
            throw new ArgumentOutOfRangeException(nameof(keyPackage));
        return Command("add_member", writer =>
        {
            WriteGroup(writer, group);
            writer.WriteBase64String("key_package", keyPackage.Span);
            writer.WritePropertyName("expected");
            WriteIdentity(writer, expected);
        }, value =>
        {
            RequireType(value, "added");
            return new MlsAddedMember(Binary(value, "commit", MaxWire), Binary(value, "welcome", MaxWire));
        });
    }

    public void JoinGroup(
        ReadOnlyMemory<byte> group,
        ReadOnlyMemory<byte> welcome,
        IReadOnlyCollection<MlsPublicIdentity> expectedMembers)
    {
        ArgumentNullException.ThrowIfNull(expectedMembers);
        // Between 1 and 128 expected members are written as an array of identity objects.
        if (welcome.Length is < 1 or > MaxWire ||
            expectedMembers.Count is < 1 or > 128)
            throw new ArgumentOutOfRangeException(nameof(welcome));
        Command("join_group", writer =>
        {
            WriteGroup(writer, group);
            writer.WriteBase64String("welcome", welcome.Span);
            writer.WriteStartArray("expected_members");
            foreach (var member in expectedMembers) WriteIdentity(writer, member);
            writer.WriteEndArray();
        }, value =>
        {
            RequireType(value, "group");
            // The true value only satisfies Command's generic result; success is signalled by the
            // absence of an exception.
            return true;
        });
    }

    public byte[] Encrypt(ReadOnlyMemory<byte> group, ReadOnlyMemory<byte> plaintext)
    {
        // Only an upper bound applies, so an empty plaintext is still sent.
        if (plaintext.Length > MaxPlaintext)
            throw new ArgumentOutOfRangeException(nameof(plaintext));
        return Command("encrypt", writer =>
        {
            WriteGroup(writer, group);
            writer.WriteBase64String("plaintext", plaintext.Span);
        }, value =>
        {
            RequireType(value, "encrypted");
            return Binary(value, "wire", MaxWire);
        });
    }

    public MlsReceivedMessage Receive(ReadOnlyMemory<byte> group, ReadOnlyMemory<byte> wire)
    {
        if (wire.Length is < 1 or > MaxWire)
            throw new ArgumentOutOfRangeException(nameof(wire));
        return Command("receive", writer =>
        {
            WriteGroup(writer, group);
            writer.WriteBase64String("wire", wire.Span);
        }, value => value.GetProperty("type").GetString() switch
        {
            "application" => new MlsReceivedMessage(
                MlsReceiveKind.Application,
                Binary(value, "sender_credential", 128),
                Binary(value, "plaintext", MaxPlaintext)),
            "commit_applied" => new MlsReceivedMessage(MlsReceiveKind.CommitApplied, null, null),
            _ => throw new MlsException(MlsErrorCode.InvalidMessage)
        });
    }

    public byte[] RemoveMember(ReadOnlyMemory<byte> group, MlsPublicIdentity expected)
    {
        return Command("remove_member", writer =>
        {
            WriteGroup(writer, group);
            writer.WritePropertyName("expected");
            WriteIdentity(writer, expected);
        }, value =>
        {
            RequireType(value, "removed");
            return Binary(value, "commit", MaxWire);
        });
    }

    public bool ForgetGroup(ReadOnlyMemory<byte> group)
    {
        return Command("forget_group", writer => WriteGroup(writer, group), value =>
        {
            RequireType(value, "forgotten");
            // Returns the native "removed" flag, so a group id the engine did not hold can yield
            // false without an error.
            return value.GetProperty("removed").GetBoolean();
        });
    }

    public SensitiveSecret ExportSecret(
        ReadOnlyMemory<byte> group,
        string label,
        ReadOnlyMemory<byte> context,
        int length = 32)
    {
        ArgumentNullException.ThrowIfNull(label);
        if (group.Length is < 1 or > 255) throw new ArgumentOutOfRangeException(nameof(group));
        // The label is 1 to 128 ASCII letters, digits or . _ - : /, so "app/v1:key" passes and
        // "app key" is rejected.
        if (label is not { Length: >= 1 and <= 128 } ||
            label.Any(value => !char.IsAsciiLetterOrDigit(value) && value is not (
                '.' or '_' or '-' or ':' or '/')))
            throw new ArgumentException("Некорректный домен MLS exporter", nameof(label));
        if (context.Length > 4096) throw new ArgumentOutOfRangeException(nameof(context));
        if (length is < 1 or > 64) throw new ArgumentOutOfRangeException(nameof(length));

        lock (sync)
        {
            CheckUnlocked();
            // Checked under the lock, after the argument checks, so an unsupported engine is
            // reported only for valid input.
            if (!SupportsSecretExport) throw new MlsException(MlsErrorCode.EngineUnavailable);
            var groupBytes = group.ToArray();
            var labelBytes = Encoding.ASCII.GetBytes(label);
            var contextBytes = context.ToArray();
            byte[]? decoded = null;
            try
            {
                var nativeOutput = new NativeBuffer();
                var opened = false;
                try
                {
                    var status = Native.ExportSecret(
                        handle.Value,
                        groupBytes, (nuint)groupBytes.Length,
                        labelBytes, (nuint)labelBytes.Length,
                        contextBytes, (nuint)contextBytes.Length,
                        (nuint)length,
                        out nativeOutput);
                    opened = true;
                    Check(status);
                    // CopyNative caps at 64 bytes, and the next line also requires exactly the
                    // requested length, so a 32-byte request rejects a 64-byte reply.
                    decoded = CopyNative(nativeOutput, 64);
                    if (decoded.Length != length) throw new MlsException(MlsErrorCode.InvalidBuffer);
                }
                finally { if (opened) Check(Native.BufferFree(nativeOutput)); }
                var result = new SensitiveSecret(decoded ?? throw new MlsException(MlsErrorCode.InvalidBuffer));
                // Cleared after handing the array to SensitiveSecret so the outer finally does not
                // zero it; on any earlier failure it is still set and gets wiped.
                decoded = null;
                return result;
            }
            finally
            {
                if (decoded is not null) CryptographicOperations.ZeroMemory(decoded);
                CryptographicOperations.ZeroMemory(groupBytes);
                CryptographicOperations.ZeroMemory(labelBytes);
                CryptographicOperations.ZeroMemory(contextBytes);
            }
        }
    }

    public MlsGroupStatus GetStatus(ReadOnlyMemory<byte> group)
    {
        return Command("status", writer => WriteGroup(writer, group), value =>
        {
            RequireType(value, "status");
            return new MlsGroupStatus(
                value.GetProperty("epoch").GetUInt64(),
                value.GetProperty("active").GetBoolean(),
                value.GetProperty("members").EnumerateArray().Select(Identity).ToArray());
        });
    }

    public SensitiveSnapshot ExportSnapshot()
    {
        lock (sync)
        {
            CheckUnlocked();
            var nativeOutput = new NativeBuffer();
            var opened = false;
            try
            {
                var status = Native.Export(handle.Value, out nativeOutput);
                opened = true;
                Check(status);
                // The snapshot is copied out before the finally frees the native buffer.
                return new SensitiveSnapshot(CopyNative(nativeOutput, MaxSnapshot));
            }
            finally { if (opened) Check(Native.BufferFree(nativeOutput)); }
        }
    }

    public bool IsLocked
    {
        // Read under the lock so it agrees with a Dispose running on another thread.
        get { lock (sync) return locked; }
    }

    /// <summary>
    /// Locking is permanent: no method clears locked, so a locked client must be replaced through
    /// Create or Import.
    /// </summary>
    public void Lock() => Dispose();

    public void Dispose()
    {
        lock (sync)
        {
            // A repeated call returns early, so the handle is released at most once.
            if (locked) return;
            locked = true;
            handle.Dispose();
        }
    }

    /// <summary>
    /// Stores the native ulong handle in an IntPtr; ReleaseHandle reports success only when the
    /// native destroy returns 0.
    /// </summary>
    private sealed class MlsHandle : SafeHandle
    {
        internal MlsHandle(ulong value) : base(IntPtr.Zero, true) { SetHandle((IntPtr)value); }
        public override bool IsInvalid => handle == IntPtr.Zero;
        /// <summary>
        /// Converts back through ToInt64, so the value passed in at construction is returned
        /// unchanged on 64-bit.
        /// </summary>
        internal ulong Value => (ulong)handle.ToInt64();
        protected override bool ReleaseHandle() => Native.Destroy(Value) == 0;
    }

    /// <summary>
    /// Mirrors the native output struct; VerifyAbi checks its 24-byte size, and CopyNative requires
    /// a nonzero Token.
    /// </summary>
    private readonly struct NativeBuffer
    {
        public readonly IntPtr Data;
        public readonly nuint Length;
        public readonly ulong Token;
    }

    private static class Native
    {
        /// <summary>
        /// Every entry point below binds to this one native library, using the Cdecl convention.
        /// </summary>
        private const string Library = "selsarex_mls_core";

        [DllImport(Library, EntryPoint = "selsarex_mls_abi_version", CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint AbiVersion();

        [DllImport(Library, EntryPoint = "selsarex_mls_create", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int Create(
            [In] byte[] identity, nuint length, out ulong handle);

        [DllImport(Library, EntryPoint = "selsarex_mls_import", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int Import(
            [In] byte[] snapshot, nuint length, out ulong handle);

        [DllImport(Library, EntryPoint = "selsarex_mls_destroy", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int Destroy(ulong handle);

        [DllImport(Library, EntryPoint = "selsarex_mls_command", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int Command(
            ulong handle, [In] byte[] json, nuint length, out NativeBuffer output);

        [DllImport(Library, EntryPoint = "selsarex_mls_export", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int Export(ulong handle, out NativeBuffer output);

        [DllImport(Library, EntryPoint = "selsarex_mls_exporter_version", CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint ExporterVersion();

        [DllImport(Library, EntryPoint = "selsarex_mls_export_secret", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int ExportSecret(
            ulong handle,
            [In] byte[] group, nuint groupLength,
            [In] byte[] label, nuint labelLength,
            [In] byte[] context, nuint contextLength,
            nuint length,
            out NativeBuffer output);

        [DllImport(Library, EntryPoint = "selsarex_mls_buffer_free", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int BufferFree(NativeBuffer buffer);
    }
}
