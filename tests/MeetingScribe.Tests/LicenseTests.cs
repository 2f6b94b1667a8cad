/*
 * Drives LicenseService against a license.json that is written or deleted before each service is
 * created. The tests cover a fresh trial, an expired trial with a stored licensed flag, the order
 * of key checks, a hardware mismatch and a refused online activation. The License collection keeps
 * them apart because they share that one state file. The activation test also sets a process-wide
 * environment variable that points the service at a local RefusingLicenseServer.
 */
using System.Net;
using System.Net.Sockets;
using LicenseServer;
using MeetingScribe.Helpers;
using MeetingScribe.Services;
using Xunit;

namespace MeetingScribe.Tests;

/// <summary>Trial and licence. license.json lives in the shared LocalApplicationData folder.</summary>
[Collection("License")]
public class LicenseTests
{
    private static readonly string StatePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeetingScribe", "license.json");

    /// <summary>
    /// 128 '0' characters, appended to every test key that ends in a dash.
    /// </summary>
    private static readonly string Sig = new('0', 128);

    /// <summary>
    /// Puts the state file in place, or removes it for null, before constructing the service, so
    /// the new instance starts from that state.
    /// </summary>
    private static LicenseService WithState(string? json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
        if (json is null) File.Delete(StatePath);
        else File.WriteAllText(StatePath, json);
        return new LicenseService();
    }

    [Fact]
    public void FreshStateIsASevenDayTrialSavedAtOnce()
    {
        var state = WithState(null).CurrentState;

        Assert.False(state.IsLicensed);
        Assert.False(state.IsTrialExpired);
        Assert.Equal(7, state.TrialDaysLeft);
        // A second service reads the same start date, which shows that the first one saved the
        // trial start as soon as it was created.
        Assert.Equal(state.TrialStartDate, new LicenseService().CurrentState.TrialStartDate);
    }

    [Fact]
    public async Task TrialStartedEightDaysAgoLoadsExpiredAndAStoredLicensedFlagIsNotTrusted()
    {
        var start = DateTime.Now.AddDays(-8).ToString("o");
        // With three dollar signs, {{{start}}} interpolates while single braces stay literal JSON.
        var service = WithState($$$"""{"State":{"IsLicensed":true,"TrialStartDate":"{{{start}}}","Tier":"Licensed"}}""");

        var info = await service.LoadLicenseAsync();

        Assert.False(info.IsValid);
        Assert.Equal(Loc.LicNoLicense, info.Message);
        Assert.False(service.CurrentState.IsLicensed);
        Assert.True(service.CurrentState.IsTrialExpired);
        Assert.Equal(0, service.CurrentState.TrialDaysLeft);
        Assert.Equal(Loc.TrialExpiredMessage, service.CurrentState.TrialMessage);
    }

    [Theory]
    [InlineData("  ", "blank")]
    [InlineData("MS-20991231-XYZ", "format")]
    [InlineData("MS-20991345-", "expiry")]
    [InlineData("MS-20200101-", "past")]
    [InlineData("MS-UNLIMITED-", "signature")]
    public void ValidateLicenseRefusesInOrder(string key, string refusal)
    {
        // The appended signature leaves the earlier part of each key to decide which check refuses
        // it: blank, bad format, the impossible date 20991345, a past date, then the signature.
        if (key.EndsWith('-')) key += Sig;
        var info = new LicenseService().ValidateLicense(key);

        var expected = refusal switch
        {
            "blank" => Loc.LicNoKey,
            "format" => Loc.LicInvalidFormat,
            "expiry" => Loc.LicInvalidExpiry,
            "past" => string.Format(Loc.LicExpired, new DateTime(2020, 1, 1).ToShortDateString()),
            _ => Loc.LicInvalidChecksum,
        };
        Assert.False(info.IsValid);
        Assert.Equal(expected, info.Message);
    }

    [Fact]
    public async Task StoredKeyFromOtherHardwareIsRefusedAndAKeySavedHereIsStillValidated()
    {
        var key = "MS-UNLIMITED-" + Sig;
        var service = WithState($$"""{"Key":"{{key}}","HardwareId":"OTHER"}""");

        Assert.Equal(Loc.LicHwidChanged, (await service.LoadLicenseAsync()).Message);

        // Saving here records this machine's hardware id, as the reload confirms, yet loading
        // still runs the key check and refuses the key.
        await service.SaveLicenseAsync(key);
        var reloaded = new LicenseService();
        Assert.Equal(service.GetHardwareId(), reloaded.GetHardwareId());
        Assert.Equal(Loc.LicInvalidChecksum, (await reloaded.LoadLicenseAsync()).Message);
        Assert.False(reloaded.CurrentState.IsLicensed);
    }

    [Fact]
    public async Task ActivationIsRefusedByTheServerStandInAndTheTrialStays()
    {
        // Binding port 0 and then stopping the listener yields a free loopback port for the server
        // to take.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new RefusingLicenseServer($"http://127.0.0.1:{port}/");
        Environment.SetEnvironmentVariable("MEETINGSCRIBE_LICENSE_SERVER", $"http://127.0.0.1:{port}/");
        try
        {
            var service = WithState(null);
            var changed = false;
            service.LicenseStateChanged += () => changed = true;

            var info = await service.ActivateOnlineAsync("MS-UNLIMITED-" + Sig);

            Assert.False(info.IsValid);
            Assert.Equal(Loc.LicActivationFailed, info.Message);
            // The server's refusal status and reason show up in the app log file.
            Assert.Contains("Activation refused: 403 unknown_key", File.ReadAllText(AppLog.LogFilePath));
            Assert.False(service.CurrentState.IsLicensed);
            Assert.False(changed);
            // A fresh service still finds no licence, so the refused activation stored nothing.
            Assert.Equal(Loc.LicNoLicense, (await new LicenseService().LoadLicenseAsync()).Message);
        }
        finally
        {
            // Cleared in finally so the variable does not outlive this test, even when an assert
            // fails.
            Environment.SetEnvironmentVariable("MEETINGSCRIBE_LICENSE_SERVER", null);
        }
    }
}
