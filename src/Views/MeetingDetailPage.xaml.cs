/*
 * Code-behind for the meeting detail page: it takes its view model from the app's service
 * container, loads the Meeting passed as the navigation parameter, and turns view-model events and
 * UI events into commands, dialogs and frame navigation. Handlers for delete confirmation, go-back
 * requests and property changes are attached in OnNavigatedTo and removed in OnNavigatedFrom,
 * which also disposes the view model. Speaker rename and merge collect input through a
 * ContentDialog before calling the view model. Small helpers walk the visual tree down to find a
 * check box, or walk parents up to find a segment or a speaker name.
 */
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using MeetingScribe.Helpers;
using MeetingScribe.Models;
using MeetingScribe.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace MeetingScribe.Views;

public sealed partial class MeetingDetailPage : Page
{
    public MeetingDetailViewModel ViewModel { get; }

    public MeetingDetailPage()
    {
        // The view model is resolved before InitializeComponent runs, so it is already set when
        // the XAML is loaded.
        ViewModel = App.Services.GetRequiredService<MeetingDetailViewModel>();
        InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        PageLocalizer.Localize(this);

        // Wire up the delete confirmation dialog
        ViewModel.DeleteConfirmation += OnDeleteConfirmation;
        ViewModel.GoBackRequested += OnGoBackRequested;

        // A parameter that is not a Meeting loads nothing, and the view model keeps whatever state
        // it already had.
        if (e.Parameter is Meeting meeting)
        {
            ViewModel.LoadMeeting(meeting);
        }

        // Subscribing after LoadMeeting means property changes raised while loading do not trigger
        // scrolling here.
        ViewModel.PropertyChanged += OnViewModelPropertyChanged;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Keeps the playing segment at the top of the list; a null CurrentSegment is skipped
        // because there is nothing to scroll to.
        if (e.PropertyName == nameof(MeetingDetailViewModel.CurrentSegment)
            && ViewModel.CurrentSegment is not null)
        {
            SegmentsList.ScrollIntoView(ViewModel.CurrentSegment, ScrollIntoViewAlignment.Leading);
        }
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        // Every handler is detached before Dispose, so nothing raised during or after disposal
        // reaches this page.
        ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        ViewModel.DeleteConfirmation -= OnDeleteConfirmation;
        ViewModel.GoBackRequested -= OnGoBackRequested;
        ViewModel.Dispose();
    }

    private void OnGoBackRequested()
    {
        // With no back entry in the frame, the request is ignored.
        if (Frame.CanGoBack)
            Frame.GoBack();
    }

    private void SegmentsList_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is SegmentViewModel segment)
        {
            ViewModel.SeekToSegmentCommand.Execute(segment);
        }
    }

    private void SegmentText_LostFocus(object sender, RoutedEventArgs e)
    {
        // Segment text edits are committed whenever an editor loses focus; the command takes no
        // parameter.
        ViewModel.SaveSegmentEditsCommand.Execute(null);
    }

    /// <summary>
    /// Handles speed menu item clicks. The MenuFlyoutItem's Tag holds the speed value
    /// as an invariant-culture string, so we parse it here.
    /// </summary>
    private void SpeedItem_Click(object sender, RoutedEventArgs e)
    {
        // The invariant culture makes a Tag of "1.5" parse as 1.5 even where the user's culture
        // uses a decimal comma; a null Tag fails to parse and nothing happens.
        if (sender is MenuFlyoutItem item
            && double.TryParse((string?)item.Tag,
                System.Globalization.CultureInfo.InvariantCulture, out var speed))
        {
            ViewModel.SetSpeedCommand.Execute(speed);
        }
    }

    /// <summary>
    /// The page navigates back first, then selects the main window's "settings" item.
    /// </summary>
    private void AiInfoButton_Click(object sender, RoutedEventArgs e)
    {
        // Navigate back to the previous page (before this meeting), then go to Settings
        if (Frame.CanGoBack)
            Frame.GoBack();

        // This runs even when the frame had no page to go back to.
        if (App.MainWindow is MainWindow main)
            main.NavigateToTag("settings");
    }

    // ---- Segment editor hover opacity ----

    private void SegmentRow_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        // FindChild returns the first CheckBox found depth-first inside the row.
        if (sender is FrameworkElement el && FindChild<CheckBox>(el) is { } cb)
            cb.Opacity = 1;
    }

    private void SegmentRow_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        if (sender is FrameworkElement el && FindChild<CheckBox>(el) is { } cb)
        {
            // A checked box stays visible after the pointer leaves, so selected rows remain
            // marked.
            if (cb.IsChecked != true) cb.Opacity = 0;
        }
    }

    // ---- Right-click speaker assignment ----

    private void SegmentsList_RightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        // With no known speakers there is nothing to assign, so no menu is shown.
        if (ViewModel.UniqueSpeakers.Count == 0) return;

        var flyout = new MenuFlyout();
        var assignSub = new MenuFlyoutSubItem { Text = Loc.DiaAssignSpeaker };
        foreach (var speaker in ViewModel.UniqueSpeakers)
        {
            var item = new MenuFlyoutItem { Text = speaker, Tag = speaker };
            // The handler captures the right-tap arguments, so the target segment is resolved from
            // the original tap source only when an item is clicked; if no segment is found,
            // nothing is assigned, even when segments are selected.
            item.Click += (_, _) =>
            {
                // Find segment from the right-click target
                if (e.OriginalSource is FrameworkElement fe)
                {
                    var segment = GetSegmentFromElement(fe);
                    if (segment != null)
                    {
                        // If there are selected segments, assign to all; otherwise just this one
                        if (ViewModel.Segments.Any(s => s.IsSelected))
                            ViewModel.AssignSpeakerToSelectedCommand.Execute((string)item.Tag);
                        else
                            ViewModel.AssignSpeakerToSegment(segment, (string)item.Tag);
                    }
                }
            };
            assignSub.Items.Add(item);
        }
        flyout.Items.Add(assignSub);
        // The menu opens at the tap point, measured relative to the list.
        flyout.ShowAt(sender as FrameworkElement, e.GetPosition(sender as UIElement));
    }

    // ---- Speaker action handlers ----

    private void SpeakerChip_Click(object sender, RoutedEventArgs e)
    {
        // Clicking a speaker chip assigns that speaker to the selected segments
        if (sender is Button btn && btn.Content is string speaker)
        {
            // With no selected segments, clicking a chip does nothing.
            if (ViewModel.Segments.Any(s => s.IsSelected))
                ViewModel.AssignSpeakerToSelectedCommand.Execute(speaker);
        }
    }

    private async void RenameSpeaker_Click(object sender, RoutedEventArgs e)
    {
        if (GetSpeakerFromMenuContext(sender) is not { } oldName) return;

        var textBox = new TextBox { Text = oldName };
        var dialog = new ContentDialog
        {
            Title = Loc.DiaRenameSpeaker,
            Content = textBox,
            PrimaryButtonText = Loc.SetSave,
            CloseButtonText = Loc.CommonCancel,
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };

        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            // Example: " Alice " becomes "Alice"; an empty result or the unchanged old name skips
            // the rename.
            var newName = textBox.Text.Trim();
            if (!string.IsNullOrEmpty(newName) && newName != oldName)
            {
                // Rename all segments with this speaker
                foreach (var seg in ViewModel.Segments.Where(s => s.SpeakerName == oldName).ToList())
                    seg.SetSpeakerNameSilent(newName);
                // The speaker list is rebuilt from the renamed segments before the edits are
                // saved.
                ViewModel.RebuildUniqueSpeakers();
                ViewModel.SaveSegmentEditsCommand.Execute(null);
            }
        }
    }

    private void AssignSpeakerToSelected_Click(object sender, RoutedEventArgs e)
    {
        if (GetSpeakerFromMenuContext(sender) is { } speaker)
            ViewModel.AssignSpeakerToSelectedCommand.Execute(speaker);
    }

    private async void MergeSpeaker_Click(object sender, RoutedEventArgs e)
    {
        if (GetSpeakerFromMenuContext(sender) is not { } source)
            return;

        // Offer every other speaker as a merge target, in the original order.
        var candidates = ViewModel.UniqueSpeakers
            .Where(s => s != source)
            .ToList();
        // When the source is the only speaker there is no merge target, so no dialog is shown.
        if (candidates.Count == 0)
            return;

        var combo = new ComboBox
        {
            ItemsSource = candidates,
            SelectedIndex = 0,
            MinWidth = 200,
        };

        var dialog = new ContentDialog
        {
            Title = string.Format(Loc.DiaMergeTitle, source),
            Content = combo,
            PrimaryButtonText = Loc.DiaMergeConfirm,
            CloseButtonText = Loc.CommonCancel,
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };

        if (await dialog.ShowAsync() == ContentDialogResult.Primary
            && combo.SelectedItem is string target)
        {
            // Source and target travel to the command as a single tuple.
            ViewModel.MergeSpeakersCommand.Execute((source, target));
        }
    }

    private static string? GetSpeakerFromMenuContext(object sender)
    {
        // The per-speaker action items live in a MenuFlyout attached to the
        // speaker button; the speaker name is that button's content.
        if (sender is MenuFlyoutItem item
            && item.Parent is MenuFlyout flyout
            && flyout.Target is Button btn
            && btn.Content is string speaker)
            return speaker;
        // Null when the sender is not an item of a flyout whose target is a button with a string
        // as its content.
        return null;
    }

    private static T? FindChild<T>(DependencyObject parent) where T : DependencyObject
    {
        // Depth-first search: each child is checked, then its own subtree, before the next
        // sibling; returns null when no descendant matches.
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match) return match;
            if (FindChild<T>(child) is { } found) return found;
        }
        return null;
    }

    private static SegmentViewModel? GetSegmentFromElement(FrameworkElement element)
    {
        // Climbs from the tapped element through its Parent chain and returns the nearest element,
        // itself included, whose DataContext is a SegmentViewModel; the walk stops at the first
        // parent that is not a FrameworkElement.
        var current = element;
        while (current != null)
        {
            if (current.DataContext is SegmentViewModel segment)
                return segment;
            current = current.Parent as FrameworkElement;
        }
        return null;
    }

    private async Task<bool> OnDeleteConfirmation(Meeting meeting)
    {
        // The Close button is the default, so pressing Enter cancels; the method returns true only
        // when the delete button is chosen.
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
