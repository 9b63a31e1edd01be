namespace Selsarex.Messenger.Client;

public sealed partial class DeviceClient
{
    public Task<MessageDeletionView> DeleteMessageForBoth(string conversationId, string messageId, CancellationToken ct) => throw new NotImplementedException("issue 6");
}
