/*
 * Declares storage contracts: a device vault holding one byte blob, plus reading, writing and
 * protecting auto-lock settings bytes.
 */
namespace Selsarex.Messenger.Client;

public interface IDeviceVault
{
    byte[]? Read();
    void Write(byte[] value);
    void Delete();
}

public interface IAutoLockSettingsStorage
{
    byte[]? Read(int maximumBytes);
    void Write(byte[] protectedBytes);
}

public interface IAutoLockSettingsProtector
{
    byte[] Protect(byte[] plaintext);
    byte[]? Unprotect(byte[] protectedBytes);
}
