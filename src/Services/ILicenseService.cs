using System;
using System.Management;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using MeetingScribe.Models;

namespace MeetingScribe.Services;

/// <summary>
/// Manages license validation and hardware ID generation.
/// </summary>
public interface ILicenseService
{
    /// <summary>
    /// Gets the current license state.
    /// </summary>
    LicenseState CurrentState { get; }

    /// <summary>
    /// Validates a license key.
    /// </summary>
    LicenseInfo ValidateLicense(string key);

    /// <summary>
    /// Gets the hardware ID for this device.
    /// </summary>
    string GetHardwareId();

    /// <summary>
    /// Saves license key to persistent storage.
    /// </summary>
    Task SaveLicenseAsync(string key);

    /// <summary>
    /// Loads and validates the stored license.
    /// </summary>
    Task<LicenseInfo> LoadLicenseAsync();

    /// <summary>
    /// Event fired when license state changes.
    /// </summary>
    event Action LicenseStateChanged;

    /// <summary>
    /// Activates a key against the online service; a failed activation gives IsValid false and its message.
    /// </summary>
    Task<LicenseInfo> ActivateOnlineAsync(string key);

    /// <summary>
    /// Rechecks the stored license online and may change CurrentState, which raises
    /// LicenseStateChanged.
    /// </summary>
    Task ValidateOnlineAsync();
}
