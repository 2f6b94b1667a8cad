using MeetingScribe.Helpers;
using MeetingScribe.Models;
using MeetingScribe.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace MeetingScribe.Views;

public sealed partial class LibraryPage : Page
{
    public LibraryViewModel ViewModel { get; }

    public LibraryPage()
    {
        // Resolved before InitializeComponent so x:Bind sees it.
        ViewModel = App.Services.GetRequiredService<LibraryViewModel>();
        InitializeComponent();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        PageLocalizer.Localize(this);
        ViewModel.DeleteMeetingConfirmation += OnDeleteConfirmation;
        ViewModel.RenameMeetingRequested += OnRenameRequested;
        // Meetings saved elsewhere since the last visit show up only after a refresh.
        ViewModel.MarkForRefresh();
        await ViewModel.InitializeCommand.ExecuteAsync(null);
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        ViewModel.DeleteMeetingConfirmation -= OnDeleteConfirmation;
        ViewModel.RenameMeetingRequested -= OnRenameRequested;
    }

    private void SearchBox_QuerySubmitted(AutoSuggestBox sender, AutoSuggestBoxQuerySubmittedEventArgs args)
        => ViewModel.SearchCommand.Execute(null);

    private void MeetingsList_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is Meeting meeting)
            ViewModel.OpenMeetingCommand.Execute(meeting);
    }

    // The buttons sit in the item template, so their meeting is the row's DataContext.
    private void Rename_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: Meeting meeting })
            ViewModel.RenameMeetingCommand.Execute(meeting);
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: Meeting meeting })
            ViewModel.DeleteMeetingCommand.Execute(meeting);
    }

    private async Task<string?> OnRenameRequested(Meeting meeting)
    {
        var textBox = new TextBox { Text = meeting.Title, PlaceholderText = Loc.LibRenamePlaceholder };
        var dialog = new ContentDialog
        {
            Title = Loc.LibRenameTitle,
            Content = textBox,
            PrimaryButtonText = Loc.LibRename,
            CloseButtonText = Loc.CommonCancel,
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary ? textBox.Text.Trim() : null;
    }

    private async Task<bool> OnDeleteConfirmation(Meeting meeting)
    {
        // Close is the default button, so Enter cancels rather than deletes.
        var dialog = new ContentDialog
        {
            Title = Loc.LibDeleteTitle,
            Content = string.Format(Loc.LibDeleteMessage, meeting.Title),
            PrimaryButtonText = Loc.LibDelete,
            CloseButtonText = Loc.CommonCancel,
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot,
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }
}
