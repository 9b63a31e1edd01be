/*
 * Voice startup result: ready, skipped in owner mode, or blocked by a storage failure.
 */
namespace Selsarex.Messenger.Windows;

internal enum VoiceStartupState { Ready, OwnerDisabled, StartupBlocked }
