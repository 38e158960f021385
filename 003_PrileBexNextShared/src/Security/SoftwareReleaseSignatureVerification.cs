namespace PrileBex.Next.Shared.Security;

/// <summary>Outcome of the signature check of a downloaded release artifact.</summary>
public sealed record SoftwareReleaseSignatureVerification(
    string Status,
    bool Valid,
    bool Trusted,
    string Publisher,
    string KeyId,
    string Detail);
