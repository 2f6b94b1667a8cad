/*
 * Resolves the page's view model from the app's service container. On every navigation it
 * re-localizes the page and refreshes the view model's localized text, but runs the initialize
 * command only on the first arrival.
 */
using MeetingScribe.ViewModels;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace MeetingScribe.Views;

public sealed partial class TranscriptionPage : Page
{
    private bool _initialized;

    public TranscriptionViewModel ViewModel { get; }

    public TranscriptionPage()
    {
        ViewModel = App.Services.GetRequiredService<TranscriptionViewModel>();
        InitializeComponent();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        Helpers.PageLocalizer.Localize(this);
        ViewModel.RefreshLocalized();
        if (!_initialized)
        {
            // Set before the await, so a navigation that arrives while initialization is still
            // running does not start it twice.
            _initialized = true;
            await ViewModel.InitializeCommand.ExecuteAsync(null);
        }
    }
}
