/*
 * Persists an UpdateLedger through a synchronous Read and Write pair, shaped like the preferences
 * store.
 */
namespace Selsarex.Messenger.Updates;

public interface IUpdateStateStore
{
    UpdateLedger Read();
    void Write(UpdateLedger value);
}
