/*
 * Signs and verifies driver catalog packages with one ECDSA P-256 key stored as JSON on disk. The
 * constructor loads that key, or generates and persists a new one when the file is absent, and
 * fails when an existing file is unreadable or inconsistent. Signing and both verification paths
 * use the same SHA-256 digest of the manifest bytes followed by the payload bytes. A signature
 * carries its own public key and key id. Verification checks the signature against that embedded
 * key and reports separately whether the key is this instance's own.
 */
using System.Security.Cryptography;
using System.Text.Json;
using PrileBex.Next.Shared.Models;
using PrileBex.Next.Shared.Services;

namespace PrileBex.Next.ConfigApi.Services;

/// <summary>
/// Valid means the signature matches the public key it carries. Trusted is true only when that key
/// is also this signer's key, so a package signed with another key can be Valid but not Trusted.
/// </summary>
public sealed record DriverCatalogSignatureVerification(
    bool Valid,
    bool Trusted,
    string KeyId,
    string? Error);

/// <summary>
/// Firma detached dei catalogi driver V2. La chiave privata risiede su disco
/// nella directory dei dati di ConfigApi e non viene mai restituita alle API.
/// </summary>
public sealed class DriverCatalogPackageSigner
{
    public const string Algorithm = "ECDSA-P256-SHA256";

    private readonly SigningIdentity _identity;
    private readonly object _lock = new();

    public DriverCatalogPackageSigner(string keyPath)
    {
        if (string.IsNullOrWhiteSpace(keyPath))
            throw new ArgumentException("Percorso della chiave firma obbligatorio.", nameof(keyPath));
        _identity = LoadOrCreate(Path.GetFullPath(keyPath));
    }

    public string KeyId => _identity.KeyId;

    public DriverCatalogPackageSignature Sign(ReadOnlySpan<byte> manifest, ReadOnlySpan<byte> payload)
    {
        lock (_lock)
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(_identity.PrivateKey), out _);
            var digest = PackageDigest(manifest, payload);
            // SignHash returns the fixed-size r||s form, 64 bytes for P-256, which VerifyHash
            // accepts back. The signature is Base64-encoded together with the signer's public key
            // and key id.
            var signature = ecdsa.SignHash(digest);
            return new DriverCatalogPackageSignature(
                Algorithm,
                _identity.KeyId,
                _identity.PublicKey,
                Convert.ToBase64String(signature),
                DateTimeOffset.UtcNow);
        }
    }

    public DriverCatalogSignatureVerification Verify(
        DriverCatalogPackageSignature signature,
        ReadOnlySpan<byte> manifest,
        ReadOnlySpan<byte> payload) => VerifyInternal(signature, manifest, payload, _identity);

    /// <summary>
    /// Passes no identity, so the result always has Trusted false. It only checks a package against
    /// the key embedded in its own signature.
    /// </summary>
    public static DriverCatalogSignatureVerification VerifyUntrusted(
        DriverCatalogPackageSignature signature,
        ReadOnlySpan<byte> manifest,
        ReadOnlySpan<byte> payload) => VerifyInternal(signature, manifest, payload, null);

    private static DriverCatalogSignatureVerification VerifyInternal(
        DriverCatalogPackageSignature signature,
        ReadOnlySpan<byte> manifest,
        ReadOnlySpan<byte> payload,
        SigningIdentity? trustedIdentity)
    {
        try
        {
            if (!string.Equals(signature.Algorithm, Algorithm, StringComparison.Ordinal) ||
                string.IsNullOrWhiteSpace(signature.PublicKey) ||
                string.IsNullOrWhiteSpace(signature.Signature))
            {
                return new(false, false, signature.KeyId, "Algoritmo o contenuto firma non supportato.");
            }
            var publicKey = Convert.FromBase64String(signature.PublicKey);
            // The key id is recomputed from the embedded public key, so a signature whose declared
            // id does not match its key fails here, before any cryptographic check.
            var keyId = ComputeKeyId(publicKey);
            if (!string.Equals(signature.KeyId, keyId, StringComparison.OrdinalIgnoreCase))
                return new(false, false, signature.KeyId, "Identificativo della chiave non coerente con la chiave pubblica.");

            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(publicKey, out _);
            var valid = ecdsa.VerifyHash(PackageDigest(manifest, payload), Convert.FromBase64String(signature.Signature));
            if (!valid) return new(false, false, signature.KeyId, "Firma crittografica non valida.");
            // Trust needs both an equal key id and a public key that is equal byte for byte,
            // compared in fixed time.
            var trusted = trustedIdentity is not null &&
                          string.Equals(signature.KeyId, trustedIdentity.KeyId, StringComparison.OrdinalIgnoreCase) &&
                          CryptographicOperations.FixedTimeEquals(publicKey, Convert.FromBase64String(trustedIdentity.PublicKey));
            return new(true, trusted, signature.KeyId, null);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            // Malformed Base64, a key that cannot be imported or an unreadable signature comes
            // back as an invalid result instead of an exception; other exception types still
            // propagate.
            return new(false, false, signature.KeyId, $"Firma non leggibile: {ex.Message}");
        }
    }

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private sealed record SigningIdentity(
        string Algorithm,
        string KeyId,
        string PrivateKey,
        string PublicKey,
        DateTimeOffset CreatedAtUtc);

    /// <summary>
    /// An existing file is accepted only if its private key regenerates both the stored public key
    /// and the stored key id. A null deserialization or any mismatch throws instead of generating a
    /// new key, so an existing file is never overwritten here.
    /// </summary>
    private static SigningIdentity LoadOrCreate(string keyPath)
    {
        if (File.Exists(keyPath))
        {
            try
            {
                var existing = JsonSerializer.Deserialize<SigningIdentity>(File.ReadAllText(keyPath), JsonOptions);
                if (existing is not null)
                {
                    using var probe = ECDsa.Create();
                    probe.ImportPkcs8PrivateKey(Convert.FromBase64String(existing.PrivateKey), out _);
                    var probePublicKey = probe.ExportSubjectPublicKeyInfo();
                    if (string.Equals(existing.KeyId, ComputeKeyId(probePublicKey), StringComparison.OrdinalIgnoreCase)
                        && CryptographicOperations.FixedTimeEquals(probePublicKey, Convert.FromBase64String(existing.PublicKey)))
                        return existing;
                }
            }
            catch (Exception ex) when (ex is JsonException or FormatException or CryptographicException or IOException)
            {
                throw new InvalidDataException(
                    "La chiave di firma del catalogo driver esiste ma non e valida. Ripristinarla dal backup invece di sostituirla.",
                    ex);
            }
            throw new InvalidDataException("La chiave di firma del catalogo driver non corrisponde alla chiave pubblica registrata.");
        }

        Directory.CreateDirectory(Path.GetDirectoryName(keyPath)!);
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = ecdsa.ExportSubjectPublicKeyInfo();
        var created = new SigningIdentity(
            Algorithm,
            ComputeKeyId(publicKey),
            Convert.ToBase64String(ecdsa.ExportPkcs8PrivateKey()),
            Convert.ToBase64String(publicKey),
            DateTimeOffset.UtcNow);
        // The new identity is persisted before it is returned and used for signing.
        DurableFileStore.WriteJsonAtomically(keyPath, created, JsonOptions);
        return created;
    }

    /// <summary>
    /// Hashes the manifest and then the payload as one continuous stream with no separator, so the
    /// signer and the verifier must pass the same two spans in the same order.
    /// </summary>
    private static byte[] PackageDigest(ReadOnlySpan<byte> manifest, ReadOnlySpan<byte> payload)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(manifest);
        hash.AppendData(payload);
        return hash.GetHashAndReset();
    }

    /// <summary>
    /// SHA-256 of the SubjectPublicKeyInfo bytes gives 64 lowercase hex characters, and the first
    /// 16 of them (8 bytes) become the id. Callers compare ids ignoring case.
    /// </summary>
    private static string ComputeKeyId(ReadOnlySpan<byte> publicKey) =>
        Convert.ToHexStringLower(SHA256.HashData(publicKey))[..16];
}
