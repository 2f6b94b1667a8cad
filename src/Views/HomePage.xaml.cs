/*
 * Code-behind for the home page: it gets its view model from the app's services, localizes the
 * page on each visit, initializes once, and sends clicked meetings to the open command.
 */
using Microsoft.Extensions.DependencyInjection;
using MeetingScribe.Models;
using MeetingScribe.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace MeetingScribe.Views;

public sealed partial class HomePage : Page
{
    public HomeViewModel ViewModel { get; }

    public HomePage()
    {
        // Assigned before InitializeComponent, so the view model already exists when the markup is
        // built.
        ViewModel = App.Services.GetRequiredService<HomeViewModel>();
        InitializeComponent();
    }

    private bool _initialized;

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        Helpers.PageLocalizer.Localize(this);

        if (!_initialized)
        {
            // Set before the await, so a navigation during initialization does not start it again.
            _initialized = true;
            await ViewModel.InitializeCommand.ExecuteAsync(null);
        }
    }

    private void OnRecentMeetingClicked(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is Meeting meeting)
        {
            ViewModel.OpenMeetingCommand.Execute(meeting);
        }
    }
}
