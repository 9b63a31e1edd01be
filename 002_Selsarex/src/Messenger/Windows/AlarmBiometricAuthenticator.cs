using System.Runtime.CompilerServices;

namespace Selsarex.Messenger.Windows;

public sealed record AlarmBiometricAvailability(bool Available, string Reason);

/// <summary>
/// Matched is true only for the Matched status; every other status reads as no match.
/// </summary>
public readonly record struct AlarmBiometricResult(AlarmBiometricStatus Status)
{
    public bool Matched => Status == AlarmBiometricStatus.Matched;
}

public readonly record struct AlarmBiometricNativeMatch(int HResult, bool Match);
