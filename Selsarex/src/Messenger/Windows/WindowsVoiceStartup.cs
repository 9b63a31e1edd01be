using System.IO.Pipes;
using Selsarex.Messenger.Client;
using Selsarex.Messenger.WindowsRecorded061;

namespace Selsarex.Messenger.Windows;

/// <summary>
/// Opens the private voice folder once at startup. Owner mode never opens it, and a storage failure
/// blocks voice for this run with a code instead of throwing, because the whole start depends on it.
/// </summary>
internal sealed class WindowsVoiceStartup
{
    public VoiceStartupState State { get; }
    public WindowsVoiceFiles? Files { get; }
    public string? FailureCode { get; }

    private WindowsVoiceStartup(VoiceStartupState state, WindowsVoiceFiles? files, string? failureCode)
    {
        State = state;
        Files = files;
        FailureCode = failureCode;
    }

    public static WindowsVoiceStartup Open(bool ownerMode, string folder)
    {
        if (ownerMode)
            return new WindowsVoiceStartup(VoiceStartupState.OwnerDisabled, null, null);
        try
        {
            // The voice store wipes its folder on open, so it gets its own subfolder.
            return new WindowsVoiceStartup(VoiceStartupState.Ready, new WindowsVoiceFiles(Path.Combine(folder, "Voice")), null);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            return new WindowsVoiceStartup(VoiceStartupState.StartupBlocked, null,
                error is VoiceFailure failure ? failure.Code : "VOICE_STORAGE_UNAVAILABLE");
        }
    }
}
