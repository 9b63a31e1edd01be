namespace Selsarex.Messenger.Windows;

/// <summary>Test/runtime seam over the single foreground-owner Windows biometric component.</summary>
public interface IWindowsAlarmBiometricAdapter
{
    /// <summary>Caller disposes the returned session.</summary>
    IWindowsAlarmBiometricSession OpenCurrentUserSession();
    /// <summary>
    /// Lets callers check that the owner window is still in front before and after verifying.
    /// </summary>
    bool IsForegroundWindow(nint ownerWindow);
}

/// <summary>
/// One session per verification; Cancel may come from another thread while Verify is blocking.
/// </summary>
public interface IWindowsAlarmBiometricSession : IDisposable
{
    /// <summary>
    /// Read before calling Verify, so an unavailable device never starts a prompt.
    /// </summary>
    AlarmBiometricAvailability Availability { get; }
    AlarmBiometricNativeMatch Verify();
    void Cancel();
}
