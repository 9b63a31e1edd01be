/*
 * Groups a key package with its identifier, device binding, expiry value and signature into one
 * record compared by value.
 */
namespace Selsarex.Messenger;

public sealed record PublishedKeyPackage(
    string PackageId,
    MlsDeviceBinding Binding,
    string KeyPackage,
    long ExpiresAt,
    string Signature);
