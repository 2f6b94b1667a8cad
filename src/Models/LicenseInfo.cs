/*
 * Immutable result of a license check: validity, key, hardware id, expiry or unlimited flag, days
 * left, a message and the license type, all set through object initializers.
 */
namespace MeetingScribe.Models;

/// <summary>
/// Contains information about the current license status.
/// </summary>
public sealed class LicenseInfo
{
    public bool IsValid { get; init; }
    public string LicenseKey { get; init; } = string.Empty;
    public string HardwareId { get; init; } = string.Empty;
    public DateTime? ExpirationDate { get; init; }
    public int DaysLeft { get; init; }
    public bool IsUnlimited { get; init; }
    public string Message { get; init; } = string.Empty;
    public LicenseType Type { get; init; }
}
