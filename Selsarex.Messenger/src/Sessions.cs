/*
 * Signs device enrollment and login challenges with a device's P-256 key. Both public classes only
 * pass a distinct domain tag to one shared signer. That signer rejects a wrong curve, a challenge
 * id that isn't 32 lowercase hex digits, a text not shaped as domain, id and a 64-hex value on
 * separate lines, or a bad expiry. If every check passes, it signs the UTF-8 text.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Selsarex.Messenger;

public static class EnrollmentProof
{
    public static string Sign(ECDsa deviceIdentity, string challengeId, string signingText, long expiresAt, long now)
    {
        return DeviceProof.Sign(deviceIdentity, "SELSAREX_DEVICE_ENROLL_V1", challengeId, signingText, expiresAt, now);
    }
}

public static class LoginProof
{
    public static string Sign(ECDsa deviceIdentity, string challengeId, string signingText, long expiresAt, long now)
    {
        return DeviceProof.Sign(deviceIdentity, "SELSAREX_DEVICE_LOGIN_V1", challengeId, signingText, expiresAt, now);
    }
}

internal static class DeviceProof
{
internal static string Sign(ECDsa deviceIdentity, string domain, string challengeId, string signingText, long expiresAt, long now)
{
    ECParameters parameters = deviceIdentity.ExportParameters(false);
    if (parameters.Curve.Oid.Value != ECCurve.NamedCurves.nistP256.Oid.Value)
        throw new ArgumentException("Нужен отдельный ключ аутентификации P-256");
    if (challengeId == null || !Regex.IsMatch(challengeId, @"\A[0-9a-f]{32}\z"))
        throw new ArgumentException("Некорректный идентификатор запроса");
    if (signingText == null || signingText.Length > 160 ||
        !Regex.IsMatch(signingText, @"\A" + domain + @"\n" + challengeId + @"\n[0-9a-f]{64}\z"))
        throw new ArgumentException("Неподдерживаемый запрос подписи");
    // Example: with now = 1000, expiresAt must lie in 1001..1330, so an equal or past time fails.
    if (expiresAt <= now || expiresAt > now + 330)
        throw new ArgumentException("Некорректный срок запроса");
    // IeeeP1363 gives a fixed 64-byte r||s value for P-256 rather than DER.
    return Convert.ToBase64String(deviceIdentity.SignData(Encoding.UTF8.GetBytes(signingText),
        HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
}
}
