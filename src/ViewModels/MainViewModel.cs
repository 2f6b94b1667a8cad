using CommunityToolkit.Mvvm.ComponentModel;
using MeetingScribe.Services;

namespace MeetingScribe.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private readonly ILicenseService _licenseService;

    [ObservableProperty]
    public partial string AppTitle { get; set; }

    [ObservableProperty]
    public partial bool IsTrialMode { get; set; }

    [ObservableProperty]
    public partial bool IsTrialExpired { get; set; }

    [ObservableProperty]
    public partial string TrialMessage { get; set; }

    /// <summary>
    /// Raised when an upgrade is requested. The view model stays UI-agnostic:
    /// it just republishes the intent for whoever is listening.
    /// </summary>
    public static event Action? UpgradeRequested;

    public static void RequestUpgrade() => UpgradeRequested?.Invoke();

    public MainViewModel(ILicenseService licenseService)
    {
        _licenseService = licenseService;
        AppTitle = "MeetingScribe";
        TrialMessage = "";
    }

    /// <summary>
    /// Refreshes observable trial-status properties from the license service.
    /// </summary>
    public void UpdateLicenseState()
    {
        // Read once per call; the properties do not follow later license changes until this runs
        // again.
        var state = _licenseService.CurrentState;
        IsTrialMode = !state.IsLicensed;
        IsTrialExpired = state.IsTrialExpired;
        TrialMessage = state.TrialMessage;
    }
}
