/*
 * Describes an encrypted message sent from one device to another. Validate checks it against the
 * current time before use and throws ArgumentException on the first rule that fails.
 */
namespace Selsarex.Messenger;

public sealed record DeliveryEnvelope(int Version, Guid MessageId, Guid SenderDevice, Guid RecipientDevice,
    string ContentType, byte[] Ciphertext, long ExpiresAt)
{
    public const int MaxCiphertextBytes = 1048576;

    public void Validate(long now)
    {
        if (Version != 1 || MessageId == Guid.Empty || SenderDevice == Guid.Empty || RecipientDevice == Guid.Empty)
            throw new ArgumentException("Некорректный идентификатор или версия");
        if (ContentType != "application/mls-message") throw new ArgumentException("Открытый текст и неизвестные режимы запрещены");
        // Length must lie between 32 and 1048576 bytes, both inclusive.
        if (Ciphertext is null || Ciphertext.Length < 32 || Ciphertext.Length > MaxCiphertextBytes)
            throw new ArgumentException("Некорректный размер конверта");
        // With now = 1000, an ExpiresAt of 1000 fails and 1001 passes, up to the lifetime limit
        // ahead.
        if (ExpiresAt <= now || ExpiresAt - now > MessagingLimits.MaximumLifetimeSeconds)
            throw new ArgumentException("Срок хранения должен быть от текущего момента до семи суток");
    }
}
