using System.Globalization;
using System.IO;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using MeetingScribe.Helpers;
using MeetingScribe.Models;

namespace MeetingScribe.Services;

/// <summary>
/// Trial and licence state as JSON in license.json in the LocalApplicationData folder "MeetingScribe".
/// A key reads MS-{expiry}-{signature}: expiry is yyyyMMdd or UNLIMITED, signature is the ECDSA P-256
/// signature (IEEE P1363, 64 bytes as 128 hex digits) over "MS-{expiry}", checked with the embedded
/// public key. A stored IsLicensed is never trusted: only a key validated in this process licenses.
/// </summary>
public sealed class LicenseService : ILicenseService
{
    private static readonly string AppDataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeetingScribe");

    private static readonly string StatePath = Path.Combine(AppDataFolder, "license.json");

    /// <summary>SubjectPublicKeyInfo of the signing key; its private half is kept nowhere.</summary>
    private const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEPEx0OyGV1HZVoB66/dc8/X/bRLMAscPDd0nxXElv0x17l5emRqB5MoVWPykxAOscx7HZdh3QgYMyt5FDR0V8rw==";

    private static readonly Regex KeyShape = new("^MS-([0-9A-Z]+)-([0-9A-F]{128})$");

    private static string ServerUrl =>
        (Environment.GetEnvironmentVariable("MEETINGSCRIBE_LICENSE_SERVER") is { Length: > 0 } url
            ? url : "https://meetingscribe.example").TrimEnd('/');

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private sealed class StoredLicense
    {
        public LicenseState State { get; set; } = new();
        public string? Key { get; set; }
        public string? HardwareId { get; set; }
    }

    private StoredLicense _stored;
    private string? _hardwareId;

    public event Action? LicenseStateChanged;

    public LicenseState CurrentState => _stored.State;

    public LicenseService()
    {
        StoredLicense? stored = null;
        try
        {
            if (File.Exists(StatePath))
                stored = JsonSerializer.Deserialize<StoredLicense>(File.ReadAllText(StatePath));
        }
        catch (Exception ex)
        {
            AppLog.Write($"[LICENSE] State unreadable, starting a new trial: {ex.Message}");
        }
        _stored = stored ?? new StoredLicense();
        _stored.State.IsLicensed = false;
        _stored.State.Tier = LicenseTier.Trial;
        if (stored is null) Save();
    }

    public LicenseInfo ValidateLicense(string key)
    {
        key = (key ?? "").Trim().ToUpperInvariant();
        if (key.Length == 0) return Refused(key, Loc.LicNoKey);
        var match = KeyShape.Match(key);
        if (!match.Success) return Refused(key, Loc.LicInvalidFormat);

        var expiryText = match.Groups[1].Value;
        var unlimited = expiryText == "UNLIMITED";
        DateTime expiry = default;
        if (!unlimited && !DateTime.TryParseExact(expiryText, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out expiry))
            return Refused(key, Loc.LicInvalidExpiry);
        if (!unlimited && expiry < DateTime.Today)
            return Refused(key, string.Format(Loc.LicExpired, expiry.ToShortDateString()));

        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
        if (!ecdsa.VerifyData(Encoding.ASCII.GetBytes($"MS-{expiryText}"), Convert.FromHexString(match.Groups[2].Value), HashAlgorithmName.SHA256))
            return Refused(key, Loc.LicInvalidChecksum);

        var daysLeft = unlimited ? -1 : (expiry - DateTime.Today).Days;
        return new LicenseInfo
        {
            IsValid = true,
            LicenseKey = key,
            HardwareId = GetHardwareId(),
            ExpirationDate = unlimited ? null : expiry,
            DaysLeft = daysLeft,
            IsUnlimited = unlimited,
            Message = unlimited ? Loc.LicValidUnlimited : string.Format(Loc.LicValidDays, daysLeft),
            Type = LicenseType.Licensed
        };
    }

    public string GetHardwareId()
    {
        if (_hardwareId is not null) return _hardwareId;
        string source;
        try
        {
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
            source = Wmi("SELECT ProcessorId FROM Win32_Processor", "ProcessorId")
                     + "|" + Wmi("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber");
        }
        catch (Exception)
        {
            source = Environment.MachineName + "|" + Environment.OSVersion.Platform;
        }
        return _hardwareId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)))[..32];
    }

    private static string Wmi(string query, string property)
    {
        using var searcher = new ManagementObjectSearcher(query);
        foreach (var item in searcher.Get())
            return item[property]?.ToString()?.Trim() ?? "";
        return "";
    }

    public async Task SaveLicenseAsync(string key)
    {
        _stored.Key = key.Trim().ToUpperInvariant();
        _stored.HardwareId = GetHardwareId();
        await Task.Run(Save);
    }

    public Task<LicenseInfo> LoadLicenseAsync()
    {
        LicenseInfo info;
        if (string.IsNullOrEmpty(_stored.Key))
            info = Refused("", Loc.LicNoLicense);
        else if (_stored.HardwareId != GetHardwareId())
            info = Refused(_stored.Key, Loc.LicHwidChanged);
        else
            info = ValidateLicense(_stored.Key);
        SetLicensed(info.IsValid);
        return Task.FromResult(info);
    }

    public async Task<LicenseInfo> ActivateOnlineAsync(string key)
    {
        key = key.Trim().ToUpperInvariant();
        try
        {
            using var response = await Http.PostAsJsonAsync($"{ServerUrl}/activate", new { key, hardwareId = GetHardwareId() });
            if (response.IsSuccessStatusCode)
            {
                await SaveLicenseAsync(key);
                var info = await LoadLicenseAsync();
                return info.IsValid ? new LicenseInfo
                {
                    IsValid = true, LicenseKey = info.LicenseKey, HardwareId = info.HardwareId,
                    ExpirationDate = info.ExpirationDate, DaysLeft = info.DaysLeft, IsUnlimited = info.IsUnlimited,
                    Message = Loc.LicActivatedOnline, Type = LicenseType.Licensed
                } : info;
            }
            var reason = await ReadReasonAsync(response);
            AppLog.Write($"[LICENSE] Activation refused: {(int)response.StatusCode} {reason}");
            return Refused(key, reason switch
            {
                "max_activations" => Loc.LicMaxActivations,
                "revoked" => Loc.LicKeyRevoked,
                _ => Loc.LicActivationFailed
            });
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            AppLog.Write($"[LICENSE] Activation server unreachable: {ex.Message}");
            return Refused(key, Loc.LicActivationFailed);
        }
    }

    public async Task ValidateOnlineAsync()
    {
        if (string.IsNullOrEmpty(_stored.Key)) return;
        try
        {
            using var response = await Http.PostAsJsonAsync($"{ServerUrl}/validate", new { key = _stored.Key, hardwareId = GetHardwareId() });
            if (response.IsSuccessStatusCode || await ReadReasonAsync(response) != "revoked") return;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            AppLog.Write($"[LICENSE] Validation server unreachable: {ex.Message}");
            return;
        }
        AppLog.Write("[LICENSE] Key revoked by the server");
        _stored.Key = null;
        _stored.HardwareId = null;
        _stored.State.IsLicensed = false;
        _stored.State.Tier = LicenseTier.Trial;
        Save();
        LicenseStateChanged?.Invoke();
    }

    private static async Task<string?> ReadReasonAsync(HttpResponseMessage response)
    {
        try
        {
            var body = await response.Content.ReadFromJsonAsync<JsonElement>();
            return body.TryGetProperty("reason", out var reason) ? reason.GetString() : null;
        }
        catch (Exception) { return null; }
    }

    private void SetLicensed(bool licensed)
    {
        if (_stored.State.IsLicensed == licensed) return;
        _stored.State.IsLicensed = licensed;
        _stored.State.Tier = licensed ? LicenseTier.Licensed : LicenseTier.Trial;
        Save();
        LicenseStateChanged?.Invoke();
    }

    private static LicenseInfo Refused(string key, string message) =>
        new() { IsValid = false, LicenseKey = key, Message = message, Type = LicenseType.Trial };

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(AppDataFolder);
            File.WriteAllText(StatePath, JsonSerializer.Serialize(_stored, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            AppLog.Write($"[LICENSE] Saving state failed: {ex.Message}");
        }
    }
}
