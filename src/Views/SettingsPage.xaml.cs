using CommunityToolkit.WinUI.Controls;
using MeetingScribe.Models;
using MeetingScribe.Services;
using MeetingScribe.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace MeetingScribe.Views;

public sealed partial class SettingsPage : Page
{
    public SettingsViewModel ViewModel { get; }

    // Guard flag — prevents the SelectionChanged handlers from firing before the
    // ComboBox Loaded event has set the correct initial SelectedIndex, and while
    // OnNavigatedTo runs InitializeCommand.
    private bool _ready;

    public SettingsPage()
    {
        // Must be assigned before InitializeComponent, because the x:Bind expressions in the XAML
        // read ViewModel while the page is built.
        ViewModel = App.Services.GetRequiredService<SettingsViewModel>();
        this.InitializeComponent();

        // Set SelectedIndex from settings AFTER Loaded, so the items are in place
        // before the first SelectionChanged event fires.
        AppLanguageComboBox.Loaded += (_, _) =>
        {
            var code = App.Services.GetRequiredService<ISettingsService>().Settings.AppLanguage;
            // These indices must match the item order in the XAML (0 English, 1 Deutsch, 2
            // Русский) and the reverse switch in AppLanguageComboBox_SelectionChanged.
            AppLanguageComboBox.SelectedIndex = code switch
            {
                "de" => 1,
                "ru" => 2,
                _ => 0, // "en" or unknown
            };
            // Flag set AFTER SelectedIndex so the initial sync is not mistaken
            // for a user-initiated change.
            _ready = true;
        };

        // Set SelectedIndex once the ComboBox has loaded.
        AiProviderComboBox.Loaded += (_, _) =>
        {
            // Item order follows AiProviderType (0 Ollama, 1 LM Studio, 2 OpenAI, 3 Anthropic).
            AiProviderComboBox.SelectedIndex = (int)App.Services.GetRequiredService<ISettingsService>().Settings.AiProvider.Type;
        };
    }

    /// <summary>
    /// async void is required by the override signature, so an exception from InitializeCommand is
    /// not returned to the caller.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);

        // Suppress all SelectionChanged handlers while InitializeCommand runs,
        // so that rebinding the ComboBoxes does not overwrite persisted settings.
        _ready = false;
        // _ready stays false for the whole await, so SelectionChanged events raised while the
        // command runs are ignored.
        await ViewModel.InitializeCommand.ExecuteAsync(null);
        Helpers.PageLocalizer.Localize(this);
    }

    /// <summary>
    /// Change UI language immediately and persist the choice.
    /// </summary>
    private async void AppLanguageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedIndex is -1 when nothing is selected, which has no language code.
        if (!_ready || sender is not ComboBox combo || combo.SelectedIndex < 0) return;

        var code = combo.SelectedIndex switch
        {
            1 => "de",
            2 => "ru",
            _ => "en",
        };

        var settings = App.Services.GetRequiredService<ISettingsService>();
        // The in-memory setting and the live UI language change before the save completes, so the
        // switch is visible even while SaveAsync is still running.
        settings.Settings.AppLanguage = code;
        Helpers.Loc.Language = code;
        await settings.SaveAsync();
    }

    private void AiProviderComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready || sender is not ComboBox combo || combo.SelectedIndex < 0) return;
        // Pass the ComboBox index on to the view model
        ViewModel.AiProviderIndex = combo.SelectedIndex;
    }

    private async void ContactEmail_Click(object sender, RoutedEventArgs e)
    {
        await Windows.System.Launcher.LaunchUriAsync(new Uri("mailto:contact@meeting-notes.example"));
    }

    private async void ActivateLicense_Click(object sender, RoutedEventArgs e)
    {
        // If the main window is not a MainWindow, no dialog is shown.
        if (App.MainWindow is not MainWindow main) return;
        var licenseService = App.Services.GetRequiredService<ILicenseService>();
        await main.ShowLicenseDialogPublicAsync(licenseService);
    }

}
