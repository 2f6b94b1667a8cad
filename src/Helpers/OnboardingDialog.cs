/*
 * Runs a four-page first-run dialog that introduces the app, reports the detected GPU, offers to
 * download the recommended transcription model and closes on a ready page. ShowAsync returns at
 * once if settings mark onboarding as completed; otherwise it gathers GPU info, builds all four
 * panels up front and opens a ContentDialog. Pressing the primary button cancels the close and
 * advances one page until the last one. After the dialog closes, whether through Skip or the final
 * button, the completed flag is set and saved, so the dialog is not shown again.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MeetingScribe.Models;
using MeetingScribe.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace MeetingScribe.Helpers;

public sealed class OnboardingDialog
{
    private readonly ISettingsService _settingsService;
    private readonly IGpuManagerService _gpuManager;
    private readonly ITranscriptionService _transcriptionService;
    private readonly XamlRoot _xamlRoot;

    /// <summary>
    /// Stays null until ShowAsync creates the dialog; ShowPage checks it before updating the title
    /// and button text.
    /// </summary>
    private ContentDialog? _dialog;
    /// <summary>
    /// Zero-based index of the visible page, from 0 to 3.
    /// </summary>
    private int _currentPage;
    private GpuInfo? _gpuInfo;
    private WhisperModelInfo? _recommendedModel;

    /// <summary>
    /// These three controls are created only when the recommended model is missing, so they stay
    /// null otherwise and OnDownloadClick checks them.
    /// </summary>
    private ProgressBar? _downloadProgress;
    private TextBlock? _downloadStatus;
    private Button? _downloadButton;

    /// <summary>
    /// The four page panels are filled once by BuildPages and then swapped in as the dialog
    /// content.
    /// </summary>
    private readonly StackPanel _page1 = new() { Spacing = 12 };
    private readonly StackPanel _page2 = new() { Spacing = 12 };
    private readonly StackPanel _page3 = new() { Spacing = 12 };
    private readonly StackPanel _page4 = new() { Spacing = 12 };

    public OnboardingDialog(ISettingsService settingsService, IGpuManagerService gpuManager, ITranscriptionService transcriptionService, XamlRoot xamlRoot)
    {
        _settingsService = settingsService;
        _gpuManager = gpuManager;
        _transcriptionService = transcriptionService;
        _xamlRoot = xamlRoot;
    }

    public async Task ShowAsync()
    {
        if (_settingsService.Settings.OnboardingCompleted)
            return;

        _gpuInfo = _gpuManager.GpuInfo;
        // When the cached info reports no GPU, detection runs again and its result replaces the
        // cached info, even if it still finds none.
        if (!_gpuInfo.IsAvailable)
            _gpuInfo = await _gpuManager.DetectGpuAsync();

        _recommendedModel = _gpuInfo.RecommendedModel;
        BuildPages();
        _currentPage = 0;
        // The dialog does not exist yet, so this call only sets panel visibility; the initializer
        // below supplies the first title and button text.
        ShowPage(0);

        _dialog = new ContentDialog
        {
            Title = Loc.OnbWelcomeTitle,
            Content = GetPagePanel(),
            PrimaryButtonText = Loc.OnbNext,
            CloseButtonText = Loc.OnbSkip,
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = _xamlRoot
        };

        _dialog.PrimaryButtonClick += OnPrimaryButtonClick;
        await _dialog.ShowAsync();

        // Reached after the dialog closes by either button, so skipping also counts as completing
        // onboarding.
        _settingsService.Settings.OnboardingCompleted = true;
        await _settingsService.SaveAsync();
    }

    private void BuildPages()
    {
        _page1.Children.Add(new TextBlock
        {
            Text = Loc.OnbWelcomeText,
            TextWrapping = TextWrapping.Wrap,
            Style = (Style)Application.Current.Resources["BodyTextBlockStyle"]
        });
        _page1.Children.Add(new TextBlock
        {
            Text = Loc.OnbFeatures,
            TextWrapping = TextWrapping.Wrap,
            Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"]
        });

        // Non-null here because ShowAsync assigns the GPU info before calling BuildPages.
        var hasGpu = _gpuInfo!.IsAvailable;
        var gpuText = hasGpu
            ? string.Format(Loc.OnbGpuFound, _gpuInfo.Name, _gpuInfo.VramText, _recommendedModel!.DisplayName)
            : string.Format(Loc.OnbGpuNotFound, _recommendedModel!.DisplayName);

        _page2.Children.Add(new TextBlock { Text = Loc.OnbGpuTitle, Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"] });
        _page2.Children.Add(new TextBlock { Text = gpuText, TextWrapping = TextWrapping.Wrap, Style = (Style)Application.Current.Resources["BodyTextBlockStyle"] });

        _page3.Children.Add(new TextBlock { Text = Loc.OnbModelTitle, Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"] });
        // The model page shows a ready message when the model is already present; otherwise it
        // shows the model's name and size, a download button, a hidden progress bar and a status
        // line.
        var isAlreadyDownloaded = _transcriptionService.IsModelDownloaded(_recommendedModel!.Name);
        if (isAlreadyDownloaded)
        {
            _page3.Children.Add(new TextBlock { Text = string.Format(Loc.OnbModelReady, _recommendedModel!.DisplayName), TextWrapping = TextWrapping.Wrap });
        }
        else
        {
            _page3.Children.Add(new TextBlock { Text = $"{_recommendedModel!.DisplayName} ({_recommendedModel!.SizeText})", TextWrapping = TextWrapping.Wrap });
            _downloadButton = new Button { Content = Loc.OnbDownload, Style = (Style)Application.Current.Resources["AccentButtonStyle"], MinWidth = 200 };
            _downloadButton.Click += OnDownloadClick;
            _page3.Children.Add(_downloadButton);
            _downloadProgress = new ProgressBar { Maximum = 100, Visibility = Visibility.Collapsed };
            _page3.Children.Add(_downloadProgress);
            _downloadStatus = new TextBlock { Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"], Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorSecondaryBrush"] };
            _page3.Children.Add(_downloadStatus);
        }

        _page4.Children.Add(new TextBlock { Text = Loc.OnbReadyTitle, Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"] });
        _page4.Children.Add(new TextBlock { Text = Loc.OnbReadyText, TextWrapping = TextWrapping.Wrap, Style = (Style)Application.Current.Resources["BodyTextBlockStyle"] });
    }

    /// <summary>
    /// Any index outside 0 to 3 falls back to the last page.
    /// </summary>
    private StackPanel GetPagePanel() => _currentPage switch
    {
        0 => _page1,
        1 => _page2,
        2 => _page3,
        3 => _page4,
        _ => _page4
    };

    private void ShowPage(int page)
    {
        _currentPage = page;
        _page1.Visibility = page == 0 ? Visibility.Visible : Visibility.Collapsed;
        _page2.Visibility = page == 1 ? Visibility.Visible : Visibility.Collapsed;
        _page3.Visibility = page == 2 ? Visibility.Visible : Visibility.Collapsed;
        _page4.Visibility = page == 3 ? Visibility.Visible : Visibility.Collapsed;

        if (_dialog != null)
        {
            _dialog.Title = page switch { 0 => Loc.OnbWelcomeTitle, 1 => Loc.OnbHardwareTitle, 2 => Loc.OnbModelDlTitle, 3 => Loc.OnbDone, _ => "MeetingScribe" };
            _dialog.PrimaryButtonText = page < 3 ? Loc.OnbNext : Loc.OnbLetsGo;
        }
    }

    private void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // Cancelling keeps the dialog open while the next page is shown; on page 3 the click is
        // not cancelled, so the dialog closes and ShowAsync resumes.
        if (_currentPage < 3)
        {
            args.Cancel = true;
            ShowPage(_currentPage + 1);
            _dialog!.Content = GetPagePanel();
        }
    }

    /// <summary>
    /// As an async void event handler, it catches every exception from the download itself so no
    /// error escapes to the UI thread.
    /// </summary>
    private async void OnDownloadClick(object sender, RoutedEventArgs e)
    {
        if (_downloadButton == null || _downloadProgress == null || _downloadStatus == null) return;
        _downloadButton.IsEnabled = false;
        _downloadButton.Content = Loc.OnbDownloading;
        _downloadProgress.Visibility = Visibility.Visible;
        var progress = new Progress<double>(mb =>
        {
            // Converts downloaded megabytes to a percentage of the model size: with SizeMb 150 and
            // 75 MB received, 75 / 1.5 gives 50. The result is capped at 100 if the reported
            // amount exceeds the size.
            _downloadProgress.Value = Math.Min(100, mb / (_recommendedModel!.SizeMb / 100.0));
            _downloadStatus.Text = string.Format(Loc.OnbMbDownloaded, mb);
        });
        try
        {
            await _transcriptionService.DownloadModelAsync(_recommendedModel!.Name, progress, CancellationToken.None);
            _downloadButton.Content = Loc.OnbDownloaded;
            _downloadStatus.Text = Loc.OnbModelReadyStatus;
            _downloadProgress.Value = 100;
        }
        catch (Exception ex)
        {
            // The button is re-enabled with retry text so the user can start the download again.
            _downloadButton.Content = Loc.FFmpegRetry;
            _downloadButton.IsEnabled = true;
            _downloadStatus.Text = string.Format(Loc.TransError, ex.Message);
        }
    }
}
