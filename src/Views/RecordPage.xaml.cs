using MeetingScribe.Helpers;
using MeetingScribe.Services;
using MeetingScribe.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace MeetingScribe.Views;

public sealed partial class RecordPage : Page
{
    public RecordViewModel ViewModel { get; }

    public RecordPage()
    {
        // Resolved before InitializeComponent so x:Bind sees it.
        ViewModel = App.Services.GetRequiredService<RecordViewModel>();
        InitializeComponent();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        PageLocalizer.Localize(this);
        ViewModel.RecordingConsentRequested += OnRecordingConsentRequested;
        await ViewModel.InitializeCommand.ExecuteAsync(null);
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        // The view model outlives this page, so the handler added in OnNavigatedTo goes here.
        ViewModel.RecordingConsentRequested -= OnRecordingConsentRequested;
    }

    /// <summary>
    /// Asks for consent unless the user chose not to see the notice again; only the start button
    /// confirms, and only then is "don't show again" saved.
    /// </summary>
    private async Task<bool> OnRecordingConsentRequested()
    {
        var settings = App.Services.GetRequiredService<ISettingsService>();
        if (settings.Settings.HasSeenRecordingConsent) return true;

        var dontShow = new CheckBox { Content = Loc.RecConsentDontShow };
        var dialog = new ContentDialog
        {
            Title = Loc.RecConsentTitle,
            Content = new StackPanel
            {
                Spacing = 12,
                Children = { new TextBlock { Text = Loc.RecConsentMessage, TextWrapping = TextWrapping.Wrap }, dontShow },
            },
            PrimaryButtonText = Loc.RecConsentStart,
            CloseButtonText = Loc.CommonCancel,
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return false;
        if (dontShow.IsChecked == true)
        {
            settings.Settings.HasSeenRecordingConsent = true;
            await settings.SaveAsync();
        }
        return true;
    }
}
