/*
 * Resolves its view model from the app's service container, then on each navigation localizes the
 * page and awaits the view model's initialize command.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml.Navigation;
using MeetingScribe.ViewModels;
using MeetingScribe.Helpers;

namespace MeetingScribe.Views;

public sealed partial class StatsPage : Microsoft.UI.Xaml.Controls.Page
{
    public StatsViewModel ViewModel { get; }

    public StatsPage()
    {
        // Set before InitializeComponent so XAML bindings to ViewModel find it assigned.
        ViewModel = App.Services.GetRequiredService<StatsViewModel>();
        InitializeComponent();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        PageLocalizer.Localize(this);
        
        // Runs on every navigation to this page.
        await ViewModel.InitializeCommand.ExecuteAsync(null);
    }
}
