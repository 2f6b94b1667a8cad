/*
 * Lets the user build a list of files for a batch. Files dropped on the drop zone pass their paths
 * to the view model, and each row's remove button hands its item to the view model's remove
 * command. The page itself holds no list.
 */
using MeetingScribe.Helpers;
using MeetingScribe.Models;
using MeetingScribe.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;

namespace MeetingScribe.Views;

public sealed partial class BatchPage : Page
{
    public BatchViewModel ViewModel { get; }

    public BatchPage()
    {
        // Resolved before InitializeComponent so x:Bind sees it.
        ViewModel = App.Services.GetRequiredService<BatchViewModel>();
        InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Localizing runs each time the page is navigated to, after InitializeComponent has built
        // the XAML tree.
        PageLocalizer.Localize(this);
    }

    private void DropZone_DragOver(object sender, DragEventArgs e)
    {
        // Drags that carry no storage items keep the default operation, so no copy is offered for
        // them.
        if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
        e.AcceptedOperation = DataPackageOperation.Copy;
        e.DragUIOverride.Caption = Loc.BatchDragCaption;
    }

    private async void DropZone_Drop(object sender, DragEventArgs e)
    {
        if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
        var items = await e.DataView.GetStorageItemsAsync();
        // Folders are skipped; only files go to the list.
        ViewModel.AddFilePaths(items.OfType<StorageFile>().Select(f => f.Path));
    }

    // The button sits in the item template, so its file is the row's DataContext.
    private void RemoveFile_Click(object sender, RoutedEventArgs e)
    {
        // A click from an element whose context is not a BatchFileItem is ignored.
        if (sender is FrameworkElement { DataContext: BatchFileItem item })
            ViewModel.RemoveFileCommand.Execute(item);
    }
}
