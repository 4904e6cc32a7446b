using System.Security.Cryptography;
using System.Text;

namespace BrimeRex.Core;

/// <summary>Checks an ECDSA P-256 / SHA-256 signature over a document's payload before decoding it.</summary>
public static class DocumentSignature
{
    public static T Verify<T>(SignedDocument document, string publicKey)
    {
        using var key = ECDsa.Create();
        try
        {
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey ?? ""), out _);
        }
        catch (Exception error) when (error is FormatException or CryptographicException)
        {
            throw new InvalidDataException("Chave pública do launcher inválida.");
        }

        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(document.Signature ?? "");
        }
        catch (FormatException)
        {
            throw new InvalidDataException("Assinatura do documento inválida.");
        }
        // The payload's UTF-8 bytes are what the publisher signed, so it is decoded only after the check.
        var payload = Encoding.UTF8.GetBytes(document.Payload ?? "");
        if (!key.VerifyData(payload, signature, HashAlgorithmName.SHA256))
        {
            throw new InvalidDataException("Assinatura do documento inválida.");
        }

        return LauncherJson.Decode<T>(payload);
    }
}
