/*
 * Decides when a locally held client should lock, and stores that choice in protected form.
 * AutoLockPolicy measures idle time on monotonic ticks and computes expiry only when one of its
 * methods runs. AutoLockSettingsCodec turns a timeout into a fixed byte layout bound to an
 * application context. AutoLockSettingsStore protects that layout before writing it, and falls
 * back to the default timeout when the stored data cannot be used.
 */
using System.Text;
using System.Security.Cryptography;
using System.Buffers.Binary;

namespace Selsarex.Messenger.Client;

/// <summary>Пользовательская настройка локальной автоблокировки.</summary>
public sealed record AutoLockSettings(int TimeoutSeconds = AutoLockSettings.DefaultTimeoutSeconds)
{
    public const int DefaultTimeoutSeconds=300;
    /// <summary>
    /// Holds the same values IsAllowed accepts, so both must change together. -1 disables locking,
    /// and 0 locks only when the application goes to the background.
    /// </summary>
    public static IReadOnlyList<int> AllowedTimeoutSeconds{get;}=Array.AsReadOnly<int>([0,60,300,900,1800,3600,-1]);
    public static bool IsAllowed(int value)=>value is 0 or 60 or DefaultTimeoutSeconds or 900 or 1800 or 3600 or -1;
    public void Validate(){if(!IsAllowed(TimeoutSeconds))throw new ArgumentOutOfRangeException(nameof(TimeoutSeconds));}
}

/// <summary>Процесс-локальный таймер автоблокировки на монотонных часах.</summary>
public sealed class AutoLockPolicy
{
    readonly TimeProvider clock;
    readonly object sync=new();
    AutoLockSettings settings;
    long lastActivity;
    long backgroundStarted;
    bool background;
    /// <summary>
    /// Once set, this stays true until ResetAfterUnlock, which is the only method that clears it.
    /// </summary>
    bool expired;
    public AutoLockPolicy(AutoLockSettings?settings=null,TimeProvider?clock=null)
    {
        this.settings=settings??new AutoLockSettings();this.settings.Validate();this.clock=clock??TimeProvider.System;
        // Elapsed time comes from scaling tick differences by this frequency, so non-positive
        // frequencies are refused.
        if(this.clock.TimestampFrequency<=0)throw new ArgumentException("Нужны монотонные часы.",nameof(clock));
        lastActivity=backgroundStarted=this.clock.GetTimestamp();
    }
    public AutoLockSettings Settings{get{lock(sync)return settings;}}
    public bool IsBackground{get{lock(sync)return background;}}
    /// <summary>
    /// There is no timer thread, so expiry is noticed only when a public method calls this under
    /// the lock.
    /// </summary>
    void Evaluate(long now)
    {
        if(expired||settings.TimeoutSeconds==-1)return;
        if(background&&settings.TimeoutSeconds==0)expired=true;
        else if(settings.TimeoutSeconds>0)
        {
            var elapsed=clock.GetElapsedTime(background?backgroundStarted:lastActivity,now);
            // A negative elapsed time also expires the policy. Example: with a timeout of 60 and
            // last activity at 0 s, an evaluation at 60 s gives 60 ≥ 60, so the policy expires.
            if(elapsed<TimeSpan.Zero||elapsed>=TimeSpan.FromSeconds(settings.TimeoutSeconds))expired=true;
        }
    }
    /// <summary>Фиксирует пользовательскую активность приложения.</summary>
    public void Activity(){lock(sync){var now=clock.GetTimestamp();Evaluate(now);if(!background&&!expired)lastActivity=now;}}
    /// <summary>
    /// It first evaluates under the foreground timer, so idle time before leaving still counts. A
    /// repeated call returns early and keeps the first background start. With a timeout of 0, the
    /// second evaluation locks at once.
    /// </summary>
    public void Background(){lock(sync){var now=clock.GetTimestamp();Evaluate(now);if(background)return;background=true;backgroundStarted=now;Evaluate(now);}}
    /// <summary>Фиксирует возврат приложения на передний план.</summary>
    public void Foreground(){lock(sync){var now=clock.GetTimestamp();Evaluate(now);if(!background)return;background=false;if(!expired)lastActivity=now;}}
    public bool ShouldLock(){lock(sync){Evaluate(clock.GetTimestamp());return expired;}}
    /// <summary>
    /// Restarts both timers from now. If the app is still in the background with a timeout of 0,
    /// the final evaluation expires it again immediately.
    /// </summary>
    public void ResetAfterUnlock()
    {lock(sync){var now=clock.GetTimestamp();expired=false;lastActivity=backgroundStarted=now;Evaluate(now);}}
    /// <summary>
    /// The value is validated before the lock is taken, so a rejected value changes nothing.
    /// Evaluating under the old settings and then the new ones keeps an elapsed timeout locked.
    /// Being idle 120 s with an old timeout of 60 stays locked after switching to 3600, while an
    /// old 3600 switched to 60 expires at once.
    /// </summary>
    public void SetTimeoutSeconds(int timeoutSeconds){var proposed=new AutoLockSettings(timeoutSeconds);proposed.Validate();lock(sync){var now=clock.GetTimestamp();Evaluate(now);settings=proposed;Evaluate(now);}}
}

/// <summary>Versioned plaintext format of the auto-lock settings.</summary>
public static class AutoLockSettingsCodec
{
    static readonly byte[] Magic="SELSAREX-AUTOLOCK-SETTINGS-V1\n"u8.ToArray();
    static byte[] Context(string context){if(context is not ("SELSAREX-Owner" or "SELSAREX-Messenger"))throw new ArgumentException("Неизвестное приложение.",nameof(context));return Encoding.UTF8.GetBytes(context);}
    /// <summary>
    /// The layout is the magic, one length byte, the UTF-8 context, then the timeout as a
    /// little-endian int32. For SELSAREX-Messenger that is 30+1+18+4 = 53 bytes.
    /// </summary>
    public static byte[] Encode(AutoLockSettings settings,string context)
    {ArgumentNullException.ThrowIfNull(settings);settings.Validate();var contextBytes=Context(context);var encoded=new byte[Magic.Length+1+contextBytes.Length+4];Magic.CopyTo(encoded,0);encoded[Magic.Length]=checked((byte)contextBytes.Length);contextBytes.CopyTo(encoded,Magic.Length+1);BinaryPrimitives.WriteInt32LittleEndian(encoded.AsSpan(encoded.Length-4),settings.TimeoutSeconds);return encoded;}
    /// <summary>
    /// Requires the exact length, magic and context, so settings written for one application throw
    /// FormatException in the other.
    /// </summary>
    public static AutoLockSettings Decode(ReadOnlySpan<byte>plaintext,string context)
    {var contextBytes=Context(context);if(plaintext.Length!=Magic.Length+1+contextBytes.Length+4||!plaintext.StartsWith(Magic)||plaintext[Magic.Length]!=contextBytes.Length||!plaintext.Slice(Magic.Length+1,contextBytes.Length).SequenceEqual(contextBytes))throw new FormatException("Некорректные настройки автоблокировки.");var value=BinaryPrimitives.ReadInt32LittleEndian(plaintext.Slice(plaintext.Length-4));if(!AutoLockSettings.IsAllowed(value))throw new FormatException("Некорректный интервал автоблокировки.");return new AutoLockSettings(value);}
}

/// <summary>Stores auto-lock settings in protected form.</summary>
public sealed class AutoLockSettingsStore
{
    public const int MaximumProtectedBytes=4096;
    readonly IAutoLockSettingsStorage storage;
    readonly IAutoLockSettingsProtector protector;
    readonly string context;
    public AutoLockSettingsStore(IAutoLockSettingsStorage storage,IAutoLockSettingsProtector protector,string context)
    {
        this.storage=storage??throw new ArgumentNullException(nameof(storage));
        this.protector=protector??throw new ArgumentNullException(nameof(protector));
        if(context is not ("SELSAREX-Owner" or "SELSAREX-Messenger"))throw new ArgumentException("Неизвестное приложение.",nameof(context));
        this.context=context;
    }
    public void Save(AutoLockSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);settings.Validate();
        var plain=AutoLockSettingsCodec.Encode(settings,context);byte[]?protectedBytes=null;
        try
        {
            // The plaintext and the protected copy are zeroed in finally, even when protecting or
            // writing throws.
            protectedBytes=protector.Protect(plain);
            // Empty output, or output above 4096 bytes, is refused, which matches the limit Load
            // applies when reading.
            if(protectedBytes is null||protectedBytes.Length is 0 or >MaximumProtectedBytes)throw new CryptographicException("Не удалось защитить настройки.");
            storage.Write(protectedBytes);
        }
        finally{CryptographicOperations.ZeroMemory(plain);if(protectedBytes is not null)CryptographicOperations.ZeroMemory(protectedBytes);}
    }
    /// <summary>Missing, oversized, unreadable or malformed settings give the default, never a throw.</summary>
    public AutoLockSettings Load()
    {
        var protectedBytes=storage.Read(MaximumProtectedBytes);byte[]?plain=null;
        if(protectedBytes is null||protectedBytes.Length is 0 or >MaximumProtectedBytes)return new AutoLockSettings();
        try{plain=protector.Unprotect(protectedBytes);return plain is null?new AutoLockSettings():AutoLockSettingsCodec.Decode(plain,context);}
        catch(FormatException){return new AutoLockSettings();}
        finally{CryptographicOperations.ZeroMemory(protectedBytes);if(plain is not null)CryptographicOperations.ZeroMemory(plain);}
    }
}
