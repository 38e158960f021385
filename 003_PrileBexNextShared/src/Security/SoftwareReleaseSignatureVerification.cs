namespace PrileBex.Next.Shared.Security;

/// <summary>Ergebnis der Signaturprüfung eines heruntergeladenen Release-Artefakts.</summary>
public sealed record SoftwareReleaseSignatureVerification(
    string Status,
    bool Valid,
    bool Trusted,
    string Publisher,
    string KeyId,
    string Detail);
