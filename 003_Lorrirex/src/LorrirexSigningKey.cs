namespace Lorrirex;

using System;
using System.Security.Cryptography;

/// <summary>
/// P-256 (prime256v1 / secp256r1) private/public key pair used to sign messages. A Lorrirex endpoint proves a
/// message is its own by signing with the private half, and peers check it with the public half.
/// </summary>
/// <remarks>
/// Private keys are exchanged as base64 PKCS#8 and public keys as base64 SubjectPublicKeyInfo (SPKI) DER.
/// </remarks>
public sealed class LorrirexSigningKey : IDisposable
{
    private readonly ECDsa _ecdsa;
    private bool _disposed;

    private LorrirexSigningKey(ECDsa ecdsa) => _ecdsa = ecdsa;

    /// <summary>Generates a new random ECDSA P-256 key.</summary>
    public static LorrirexSigningKey Create() => new(ECDsa.Create(ECCurve.NamedCurves.nistP256));

    /// <summary>Restores a key pair from its base64 PKCS#8 private key (see <see cref="ExportPrivateKey"/>).</summary>
    public static LorrirexSigningKey FromPrivateKey(string pkcs8Base64)
    {
        if (string.IsNullOrWhiteSpace(pkcs8Base64))
        {
            throw new ArgumentException("Private key is required.", nameof(pkcs8Base64));
        }

        // The curve comes from the PKCS#8 data, so no curve is given here, and a non-P-256 key
        // would be accepted as it is.
        ECDsa ecdsa = ECDsa.Create();
        try
        {
            ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(pkcs8Base64), out _);
        }
        catch
        {
            // The ECDsa instance is disposed on any failure (bad base64 throws FormatException, a
            // bad key CryptographicException) so the native key handle is not leaked; the error is
            // then rethrown.
            ecdsa.Dispose();
            throw;
        }

        return new LorrirexSigningKey(ecdsa);
    }

    /// <summary>The private key as base64 PKCS#8 — persist this so the endpoint keeps its identity.</summary>
    public string ExportPrivateKey()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return Convert.ToBase64String(_ecdsa.ExportPkcs8PrivateKey());
    }

    /// <summary>The public key as base64 SubjectPublicKeyInfo (SPKI) DER.</summary>
    public string ExportPublicKey()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return Convert.ToBase64String(_ecdsa.ExportSubjectPublicKeyInfo());
    }

    /// <summary>Signs <paramref name="data"/> with SHA-256 / ECDSA.</summary>
    public byte[] Sign(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The signature uses the platform's default format for ECDSA, IEEE P1363 (r||s, 64 bytes
        // on P-256), and Verify expects that same format.
        return _ecdsa.SignData(data, HashAlgorithmName.SHA256);
    }

    /// <summary>
    /// Verifies <paramref name="signature"/> over <paramref name="data"/> against the base64 SPKI
    /// <paramref name="publicKeyBase64"/>. Returns false for a blank, malformed or mismatching key or signature,
    /// so it is safe to call on untrusted material.
    /// </summary>
    public static bool Verify(string publicKeyBase64, byte[] data, byte[] signature)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(signature);

        // A blank key counts as a failed check rather than an error, so a sender with a missing
        // key is simply not verified.
        if (string.IsNullOrWhiteSpace(publicKeyBase64))
        {
            return false;
        }

        try
        {
            using ECDsa ecdsa = ECDsa.Create();
            // The verifying key object is created per call and disposed by the using declaration,
            // so this static method holds no state between calls.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
            return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256);
        }
        catch (FormatException)
        {
            return false;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>Releases the underlying ECDSA key.</summary>
    public void Dispose()
    {
        // Dispose can be called more than once; later calls do nothing.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _ecdsa.Dispose();
    }
}
