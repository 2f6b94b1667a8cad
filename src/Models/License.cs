using System.Text.Json.Serialization;

namespace MeetingScribe.Models;

/// <summary>
/// License type determining feature access
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum LicenseTier
{
    /// <summary>
    /// Serialized by name, so renaming members invalidates stored license data.
    /// </summary>
    Trial,
    Licensed
}

public enum LicenseType
{
    Trial,
    Licensed
}
