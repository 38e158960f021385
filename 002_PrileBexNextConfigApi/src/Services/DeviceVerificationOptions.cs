namespace PrileBex.Next.ConfigApi.Services;

/// <summary>
/// Settings of section "DeviceVerification": how long a passed device test stays valid (1-720 h).
/// </summary>
public sealed class DeviceVerificationOptions
{
    public const string SectionName = "DeviceVerification";

    public int ValidityHours { get; set; } = 24;
}
