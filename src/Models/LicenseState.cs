/*
 * Licensing flag, tier and trial start time. The trial values are derived from the current clock
 * on every read, and JsonIgnore keeps these derived values out of JSON.
 */
using System.Text.Json.Serialization;
using MeetingScribe.Helpers;

namespace MeetingScribe.Models;

/// <summary>
/// Represents the current licensing state. 
/// For MVP/Local-only, acts as a simple flag.
/// </summary>
public sealed class LicenseState
{
    public bool IsLicensed { get; set; } = false;
    public DateTime TrialStartDate { get; set; } = DateTime.Now;
    public LicenseTier Tier { get; set; } = LicenseTier.Trial;

    /// <summary>
    /// Expiry needs strictly more than 7 days, so at exactly 7.0 days the trial is not yet expired,
    /// while TrialDaysLeft already reads 0.
    /// </summary>
    [JsonIgnore]
    public bool IsTrialExpired => !IsLicensed && (DateTime.Now - TrialStartDate).TotalDays > 7;

    /// <summary>
    /// A licensed state returns -1. Otherwise the value is 7 minus whole elapsed days, clamped at
    /// 0; a start 2.9 days ago gives 7 - 2 = 5.
    /// </summary>
    [JsonIgnore]
    public int TrialDaysLeft => IsLicensed ? -1 : Math.Max(0, 7 - (int)(DateTime.Now - TrialStartDate).TotalDays);

    [JsonIgnore]
    public string TrialMessage => IsTrialExpired
        ? Loc.TrialExpiredMessage
        : string.Format(Loc.TrialActiveMessage, TrialDaysLeft);
}
