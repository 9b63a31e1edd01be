using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Selsarex.Messenger;

public static class OwnerPairingProof
{
    public static string Sign(ECDsa key, string pairId, string text, long expiresAt, long now)
    {
        // The pair id is validated here before it is spliced into the regex further down.
        if (pairId == null || !Regex.IsMatch(pairId, @"\A[0-9a-f]{32}\z") ||
            text == null || text.Length > 240 || expiresAt <= now || expiresAt > now + 330)
            throw new ArgumentException("Некорректное подтверждение устройства владельца");
        // Lowercase hex of SHA-256 over the Base64 SPKI text, like the text's other hex fields, so
        // the signed text names this exact public key; a text made for another key fails the match.
        string keyFingerprint = Convert.ToHexStringLower(SHA256.HashData(
            Encoding.UTF8.GetBytes(Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()))));
        if (!Regex.IsMatch(text, "\\APRAVDA_OWNER_PAIR_V1\\n" + pairId +
            "\\n[0-9a-f]{64}\\n" + keyFingerprint + "\\z"))
            throw new ArgumentException("Подтверждение не соответствует этому ключу устройства");
        ECParameters parameters = key.ExportParameters(false);
        if (parameters.Curve.Oid.Value != ECCurve.NamedCurves.nistP256.Oid.Value)
            throw new ArgumentException("Требуется ключ P-256");
        return Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
    }
}
