/*
 * Reads the current user's fingerprint enrollment through WinBio and confirms a finger against it.
 * The constructor writes the user's SID into a fixed identity buffer, lists the fingerprint units,
 * opens a system-pool session and sets Availability from the first failing step, or from whether
 * any unit has an enrollment for that identity. Verify, Cancel and Dispose then share the one
 * session handle, guarded by the sync lock and the open flag.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Selsarex.Messenger.Windows;

/// <summary>ALARM fingerprint confirmation over the Windows Biometric Framework (system pool).</summary>
public sealed class WindowsAlarmBiometrics() : AlarmBiometricAuthenticator(new WinBioAlarmBiometricAdapter());

/// <summary>
/// WinBio, not Windows Hello: a fingerprint only, never a PIN or password fallback. The system pool
/// delivers samples only to the foreground window.
/// </summary>
internal sealed class WinBioAlarmBiometricAdapter : IWindowsAlarmBiometricAdapter
{
    public IWindowsAlarmBiometricSession OpenCurrentUserSession() => new WinBioSession();

    /// <summary>
    /// A zero owner handle never counts as foreground, even when GetForegroundWindow also returns
    /// zero.
    /// </summary>
    public bool IsForegroundWindow(nint ownerWindow) => ownerWindow != 0 && GetForegroundWindow() == ownerWindow;

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();
}

internal sealed unsafe class WinBioSession : IWindowsAlarmBiometricSession
{
    private const uint TypeFingerprint = 0x00000008, PoolSystem = 1, FlagDefault = 0, IdTypeSid = 3;
    private const byte SubtypeAny = 0xFF;
    // WINBIO_IDENTITY: Type, then the union whose largest member is AccountSid {Size, Data[68]}.
    private const int IdentityBytes = 4 + 4 + 68;
    // WINBIO_UNIT_SCHEMA: five ULONGs, five WCHAR[256] strings, WINBIO_VERSION.
    private const int UnitSchemaBytes = 5 * 4 + 5 * 256 * 2 + 8;
    private readonly object sync = new();
    private readonly byte[] identity = new byte[IdentityBytes];
    private uint handle;
    private bool open;

    public AlarmBiometricAvailability Availability { get; }

    public WinBioSession()
    {
        using var user = WindowsIdentity.GetCurrent();
        var sid = user.User ?? throw new InvalidOperationException();
        // Identity layout: the type sits at offset 0, the SID length at 4, and the SID bytes from
        // 8. The rest of the 76-byte buffer stays zero.
        BitConverter.TryWriteBytes(identity.AsSpan(0), IdTypeSid);
        BitConverter.TryWriteBytes(identity.AsSpan(4), (uint)sid.BinaryLength);
        sid.GetBinaryForm(identity, 8);
        // Units are listed before any session opens. With no units, open stays false, so Verify
        // reports failure and Cancel and Dispose do nothing.
        var units = Units();
        if (units.Length == 0) { Availability = new(false, "Сканер отпечатков не найден. ALARM подтверждается только отпечатком."); return; }
        uint opened;
        if (WinBioOpenSession(TypeFingerprint, PoolSystem, FlagDefault, null, 0, (Guid*)1, &opened) < 0)
        { Availability = new(false, "Биометрическая служба Windows недоступна."); return; }
        handle = opened; open = true;
        // Enrolled passes the handle, so it may run only after the session has opened.
        Availability = units.Any(Enrolled)
            ? new(true, "Приложите отпечаток, зарегистрированный в Windows.")
            : new(false, "Отпечаток этого пользователя не зарегистрирован в Windows.");
    }

    private static uint[] Units()
    {
        byte* schemas = null; nuint count = 0;
        if (WinBioEnumBiometricUnits(TypeFingerprint, &schemas, &count) < 0) return [];
        try
        {
            var units = new uint[(int)count];
            // Each schema entry begins with its unit id, and entries are 2588 bytes apart (20 +
            // 2560 + 8). For example, unit 2 is read at offset 5176.
            for (var i = 0; i < units.Length; i++) units[i] = *(uint*)(schemas + i * UnitSchemaBytes);
            return units;
        }
        finally { if (schemas is not null) WinBioFree(schemas); }
    }

    private bool Enrolled(uint unit)
    {
        byte* subFactors = null; nuint count = 0;
        fixed (byte* id = identity)
        {
            var result = WinBioEnumEnrollments(handle, unit, id, &subFactors, &count);
            // The array is freed whatever the result. Only the returned count is used: the unit
            // counts as enrolled when the call succeeded and the count is above zero.
            if (subFactors is not null) WinBioFree(subFactors);
            return result >= 0 && count > 0;
        }
    }

    /// <summary>Blocks until a finger is read, the match is decided, or Cancel is called.</summary>
    public AlarmBiometricNativeMatch Verify()
    {
        uint session;
        // The handle is copied under the lock, and the blocking WinBioVerify runs outside it. This
        // lets Cancel take the lock from another thread and interrupt it. A closed session returns
        // the fixed failure code with no match.
        lock (sync) { if (!open) return new(unchecked((int)0x80070006), false); session = handle; }
        uint unit = 0, reject = 0; byte match = 0;
        fixed (byte* id = identity)
        {
            var result = WinBioVerify(session, id, SubtypeAny, &unit, &match, &reject);
            // The raw HRESULT is passed back with the match flag. A nonzero match byte means the
            // finger matched.
            return new(result, match != 0);
        }
    }

    public void Cancel()
    {
        lock (sync) if (open) WinBioCancel(handle);
    }

    public void Dispose()
    {
        // Clearing open before closing makes repeated Dispose calls no-ops. It also makes later
        // Verify and Cancel calls skip the closed handle.
        lock (sync) { if (!open) return; open = false; WinBioCloseSession(handle); }
    }

    [DllImport("winbio.dll")]
    private static extern int WinBioOpenSession(uint factor, uint poolType, uint flags, uint* unitArray, nuint unitCount, Guid* databaseId, uint* sessionHandle);
    [DllImport("winbio.dll")]
    private static extern int WinBioCloseSession(uint sessionHandle);
    [DllImport("winbio.dll")]
    private static extern int WinBioVerify(uint sessionHandle, byte* identity, byte subFactor, uint* unitId, byte* match, uint* rejectDetail);
    [DllImport("winbio.dll")]
    private static extern int WinBioCancel(uint sessionHandle);
    [DllImport("winbio.dll")]
    private static extern int WinBioEnumBiometricUnits(uint factor, byte** unitSchemaArray, nuint* unitCount);
    [DllImport("winbio.dll")]
    private static extern int WinBioEnumEnrollments(uint sessionHandle, uint unitId, byte* identity, byte** subFactorArray, nuint* subFactorCount);
    [DllImport("winbio.dll")]
    private static extern int WinBioFree(void* address);
}
