/*
 * Persists UpdatePreferences through a synchronous Read and Write pair, with no cancellation.
 */
namespace Selsarex.Messenger.Updates;

public interface IUpdatePreferencesStore
{
    UpdatePreferences Read();
    void Write(UpdatePreferences value);
}
