/*
 * Hosts the app's navigation shell: a NavigationView whose menu tags map to page types, and a
 * Frame that shows those pages. Menu selection drives frame navigation, and the frame's Navigated
 * handler moves the selection back, so Back and in-page navigation keep the menu in step. On the
 * first load in a process, the window sets the language selector, then runs the license check, a
 * background online validation, onboarding and an FFmpeg check, in that order. The _dialogOpen
 * flag keeps license dialogs from overlapping. Language changes arrive through Loc.LanguageChanged
 * and relabel the menu, the banners and the current page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;
using MeetingScribe.Helpers;
using MeetingScribe.Models;
using MeetingScribe.Services;
using MeetingScribe.ViewModels;
using MeetingScribe.Views;

namespace MeetingScribe;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Native window handle used for the caption button colors, the icon and the initial size.
    /// </summary>
    private readonly AppWindow _appWindow;
    /// <summary>
    /// Static, so a second MainWindow in the same process skips the whole startup sequence in
    /// NavView_Loaded: license, onboarding and FFmpeg check.
    /// </summary>
    private static bool _licenseChecked;
    /// <summary>
    /// Shared by ShowLicenseDialogAsync and HandleUpgradeRequestAsync so that a second license
    /// dialog is never started while one is showing.
    /// </summary>
    private bool _dialogOpen;
    /// <summary>
    /// Stays false until NavView_Loaded has set the selector's initial index, so that assignment is
    /// not treated as a user's language choice.
    /// </summary>
    private bool _langReady;
    private bool _eventsWired;

    /// <summary>
    /// Keys are the Tag strings of the menu items. The Navigated handler also searches it in
    /// reverse. "settings" is listed here, but the built-in SettingsItem is handled separately.
    /// </summary>
    private static readonly Dictionary<string, Type> PageMap = new()
    {
        ["home"] = typeof(HomePage),
        ["transcribe"] = typeof(TranscriptionPage),
        ["record"] = typeof(RecordPage),
        ["library"] = typeof(LibraryPage),
        ["batch"] = typeof(BatchPage),
        ["stats"] = typeof(StatsPage),
        ["settings"] = typeof(SettingsPage),
    };

    public MainWindow()
    {
        InitializeComponent();

        // The AppWindow is reached through the Win32 handle, then the window id.
        var hwnd = WindowNative.GetWindowHandle(this);
        var windowId = Win32Interop.GetWindowIdFromWindow(hwnd);
        _appWindow = AppWindow.GetFromWindowId(windowId);
        // With content in the title bar, the system caption buttons sit over app content, so their
        // colors must follow the theme; that is why theme changes are hooked below.
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleBar);
        UpdateCaptionButtonColors();
        if (Content is FrameworkElement rootElement)
        {
            rootElement.ActualThemeChanged += (_, _) => UpdateCaptionButtonColors();
        }

        _appWindow.SetIcon("Assets/icon.ico");
        _appWindow.Resize(new Windows.Graphics.SizeInt32(1280, 820));

        WirePageEvents();
        WireViewModelEvents();
        // Both language selectors, this window's and the Settings page's, end in Loc.Language.
        Loc.LanguageChanged += OnLanguageChanged;

        // Upgrade requests are queued onto this window's dispatcher because the license dialog
        // must be shown on the UI thread.
        MainViewModel.UpgradeRequested += () =>
            DispatcherQueue.TryEnqueue(() => _ = HandleUpgradeRequestAsync());

        // Closing this window ends the whole process with exit code 0.
        Closed += (_, _) => Environment.Exit(0);
    }

    private void UpdateCaptionButtonColors()
    {
        var tb = _appWindow.TitleBar;
        // A missing root element counts as light.
        bool dark = (Content as FrameworkElement)?.ActualTheme == ElementTheme.Dark;

        tb.ButtonForegroundColor = dark ? Colors.White : Colors.Black;
        tb.ButtonBackgroundColor = Colors.Transparent;
        // Alpha 0x99 is 153/255, about 60% opacity. Hover uses 0x33 (about 20%) and pressed uses
        // 0x22 (about 13%), over white in dark mode and black in light mode.
        tb.ButtonInactiveForegroundColor = dark
            ? Windows.UI.Color.FromArgb(0x99, 0xFF, 0xFF, 0xFF)
            : Windows.UI.Color.FromArgb(0x99, 0x00, 0x00, 0x00);
        tb.ButtonInactiveBackgroundColor = Colors.Transparent;
        tb.ButtonHoverForegroundColor = dark ? Colors.White : Colors.Black;
        tb.ButtonHoverBackgroundColor = dark
            ? Windows.UI.Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF)
            : Windows.UI.Color.FromArgb(0x33, 0x00, 0x00, 0x00);
        tb.ButtonPressedForegroundColor = dark ? Colors.White : Colors.Black;
        tb.ButtonPressedBackgroundColor = dark
            ? Windows.UI.Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF)
            : Windows.UI.Color.FromArgb(0x22, 0x00, 0x00, 0x00);
    }

    async void NavView_Loaded(object sender, RoutedEventArgs e)
    {
        ApplyNavigationLocalization();
        var settings = App.Services.GetRequiredService<ISettingsService>().Settings;
        // The indices must match the order of the selector's items: de→1, ru→2, and anything else,
        // including "en", →0.
        LanguageComboBox.SelectedIndex = settings.AppLanguage switch
        {
            "de" => 1,
            "ru" => 2,
            _ => 0
        };
        _langReady = true;
        // This raises NavView_SelectionChanged, which navigates the frame to the first menu item's
        // page.
        NavView.SelectedItem = NavView.MenuItems[0];

        if (_licenseChecked)
        {
            return;
        }
        _licenseChecked = true;
        await Task.Delay(200);

        var licenseService = App.Services.GetRequiredService<ILicenseService>();
        var state = await licenseService.LoadLicenseAsync();
        // The dialog is awaited before the banner is drawn, so the banner reflects any license the
        // user enters.
        if (!state.IsValid)
        {
            await ShowLicenseDialogAsync(licenseService);
        }
        UpdateTrialBanner(licenseService);

        // Online validation runs off the UI thread and its errors are swallowed. The banner is
        // refreshed afterwards either way, through the dispatcher.
        _ = Task.Run(async () =>
        {
            try { await licenseService.ValidateOnlineAsync(); } catch { }
            DispatcherQueue.TryEnqueue(() => UpdateTrialBanner(licenseService));
        });

        var onboardingSettings = App.Services.GetRequiredService<ISettingsService>();
        // Onboarding is shown only until it is marked complete, and only once the content has a
        // XamlRoot to host the dialog.
        if (!onboardingSettings.Settings.OnboardingCompleted
            && Content?.XamlRoot is not null)
        {
            var onboarding = new OnboardingDialog(
                onboardingSettings,
                App.Services.GetRequiredService<IGpuManagerService>(),
                App.Services.GetRequiredService<ITranscriptionService>(),
                Content.XamlRoot);
            await onboarding.ShowAsync();
        }

        await CheckFFmpegAsync();
    }

    async Task CheckFFmpegAsync()
    {
        var ffmpegSetup = App.Services.GetRequiredService<IFFmpegSetupService>();
        bool available = await ffmpegSetup.IsFFmpegAvailableAsync();
        // The banner is open only when FFmpeg is not available.
        FFmpegBanner.IsOpen = !available;
    }

    async void DownloadFFmpeg_Click(object sender, RoutedEventArgs e)
    {
        FFmpegDownloadButton.IsEnabled = false;
        FFmpegDownloadButton.Content = Loc.FFmpegDownloading;

        var service = App.Services.GetRequiredService<IFFmpegSetupService>();
        // Each report is shown as a whole percentage, e.g. 42.6 becomes "43%".
        var progress = new Progress<double>(pct =>
        {
            DispatcherQueue.TryEnqueue(() =>
                FFmpegDownloadButton.Content = $"{pct:F0}%");
        });

        try
        {
            await service.DownloadFFmpegAsync(progress);
            // On success the banner closes and the button stays disabled.
            FFmpegBanner.IsOpen = false;
        }
        catch (Exception ex)
        {
            // On failure the button becomes a retry button and the banner turns into an error
            // showing the exception message.
            FFmpegDownloadButton.Content = Loc.FFmpegRetry;
            FFmpegDownloadButton.IsEnabled = true;
            FFmpegBanner.Message = string.Format(Loc.FFmpegFailed, ex.Message);
            FFmpegBanner.Severity = InfoBarSeverity.Error;
        }
    }

    async Task HandleUpgradeRequestAsync()
    {
        // While a dialog is open the request is dropped, and the banner is not refreshed either.
        if (_dialogOpen)
        {
            return;
        }
        var ls = App.Services.GetRequiredService<ILicenseService>();
        await ShowLicenseDialogAsync(ls);
        UpdateTrialBanner(ls);
    }

    void UpdateTrialBanner(ILicenseService licenseService)
    {
        var state = licenseService.CurrentState;
        // A licensed state hides the banner and returns early, so the view model's
        // UpdateLicenseState is reached only for unlicensed states.
        if (state.IsLicensed)
        {
            TrialBanner.IsOpen = false;
            return;
        }

        TrialBanner.IsOpen = true;
        // An expired trial shows as an error; an active trial shows as a warning. Both use the
        // service's trial message.
        if (state.IsTrialExpired)
        {
            TrialBanner.Title = Loc.TrialExpired;
            TrialBanner.Message = state.TrialMessage;
            TrialBanner.Severity = InfoBarSeverity.Error;
        }
        else
        {
            TrialBanner.Title = Loc.TrialTitle;
            TrialBanner.Message = state.TrialMessage;
            TrialBanner.Severity = InfoBarSeverity.Warning;
        }
        App.Services.GetRequiredService<MainViewModel>().UpdateLicenseState();
    }

    async void OpenLicenseDialog_Click(object sender, RoutedEventArgs e)
    {
        var licenseService = App.Services.GetRequiredService<ILicenseService>();
        await ShowLicenseDialogAsync(licenseService);
        UpdateTrialBanner(licenseService);
    }

    /// <summary>
    /// Entry point for callers outside this window; it runs the same dialog-then-banner sequence as
    /// the button handler.
    /// </summary>
    public async Task ShowLicenseDialogPublicAsync(ILicenseService licenseService)
    {
        await ShowLicenseDialogAsync(licenseService);
        UpdateTrialBanner(licenseService);
    }

    async Task ShowLicenseDialogAsync(ILicenseService licenseService)
    {
        if (_dialogOpen)
        {
            return;
        }

        _dialogOpen = true;
        // The finally block clears the flag even if the dialog throws, so later requests are not
        // blocked for good.
        try
        {
            var helper = new LicenseDialogHelper(licenseService, Content.XamlRoot);
            await helper.ShowAsync();
        }
        finally
        {
            _dialogOpen = false;
        }
    }

    void NavView_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        Type? targetPageType = null;

        if (args.IsSettingsSelected)
        {
            targetPageType = typeof(SettingsPage);
        }
        else if (args.SelectedItemContainer is NavigationViewItem item)
        {
            var tag = item.Tag as string;
            if (tag is not null
                && PageMap.TryGetValue(tag, out var mappedType))
            {
                targetPageType = mappedType;
            }
        }

        if (targetPageType is null)
        {
            return;
        }
        // Reselecting the current page's item does not navigate. This also ends the loop when the
        // Navigated handler sets the selection.
        if (ContentFrame.CurrentSourcePageType == targetPageType)
        {
            return;
        }

        // Menu navigation starts a new history, so Back only walks through pages opened from
        // inside a page, such as meeting details. Navigate pushes the page being left, so the
        // history is cleared after it.
        ContentFrame.Navigate(targetPageType);
        ContentFrame.BackStack.Clear();
        // The Navigated handler has already set IsBackEnabled from CanGoBack, while the left page
        // was still on the stack, so it is reset here.
        NavView.IsBackEnabled = false;
    }

    /// <summary>
    /// Only the selection is changed; NavView_SelectionChanged performs the navigation. Unknown
    /// tags other than "settings" do nothing.
    /// </summary>
    public void NavigateToTag(string tag)
    {
        foreach (var item in NavView.MenuItems)
        {
            if (item is NavigationViewItem navItem
                && navItem.Tag is string itemTag
                && itemTag == tag)
            {
                NavView.SelectedItem = navItem;
                return;
            }
        }
        if (tag == "settings")
        {
            NavView.SelectedItem = NavView.SettingsItem;
        }
    }

    void WirePageEvents()
    {
        // Runs for every frame navigation, including GoBack and meeting detail pages, so the menu
        // selection and the Back button follow the frame.
        ContentFrame.Navigated += (_, _) =>
        {
            NavView.IsBackEnabled = ContentFrame.CanGoBack;

            var currentType = ContentFrame.CurrentSourcePageType;
            if (currentType is null)
            {
                return;
            }

            if (currentType == typeof(SettingsPage))
            {
                NavView.SelectedItem = NavView.SettingsItem;
                return;
            }

            // Pages without a map entry, such as MeetingDetailPage, give a null key and leave the
            // selection as it is.
            var navKey = PageMap.FirstOrDefault(kv => kv.Value == currentType).Key;
            if (navKey is null)
            {
                return;
            }

            foreach (var item in NavView.MenuItems)
            {
                if (item is NavigationViewItem nav && nav.Tag as string == navKey)
                {
                    NavView.SelectedItem = nav;
                    break;
                }
            }
        };

        NavView.BackRequested += (_, _) =>
        {
            if (ContentFrame.CanGoBack)
            {
                ContentFrame.GoBack();
            }
        };
    }

    /// <summary>
    /// The view models are resolved from the container; the flag keeps their events from being
    /// subscribed twice, which would open each page twice.
    /// </summary>
    void WireViewModelEvents()
    {
        if (_eventsWired)
        {
            return;
        }
        _eventsWired = true;

        var homeVm = App.Services.GetRequiredService<HomeViewModel>();
        homeVm.NavigationRequested += NavigateToTag;
        homeVm.OpenMeetingRequested += OpenMeetingDetail;

        var libVm = App.Services.GetRequiredService<LibraryViewModel>();
        libVm.OpenMeetingRequested += OpenMeetingDetail;
    }

    void OpenMeetingDetail(Meeting meeting)
    {
        // The meeting is passed as the navigation parameter. The page being left stays on the back
        // stack, which enables Back.
        ContentFrame.Navigate(
            typeof(MeetingDetailPage), meeting);
    }

    async void LanguageComboBox_SelectionChanged(
        object sender, SelectionChangedEventArgs e)
    {
        // Changes made during initialization, or with no ComboBoxItem selected, are ignored.
        if (!_langReady
            || sender is not ComboBox cb
            || cb.SelectedItem is not ComboBoxItem item)
        {
            return;
        }

        // An item without a string tag counts as "en".
        string lang = item.Tag as string ?? "en";
        var settingsService = App.Services.GetRequiredService<ISettingsService>();
        // An unchanged setting returns here. This is what stops the round trip when
        // OnLanguageChanged moves this selector.
        if (settingsService.Settings.AppLanguage == lang)
        {
            return;
        }

        // Setting Loc.Language rebuilds the labels through OnLanguageChanged, before the save.
        settingsService.Settings.AppLanguage = lang;
        Loc.Language = lang;
        await settingsService.SaveAsync();
    }

    void OnLanguageChanged()
    {
        // A change made on the Settings page moves this selector too; its handler then finds the
        // setting unchanged and returns.
        LanguageComboBox.SelectedIndex = Loc.Language switch { "de" => 1, "ru" => 2, _ => 0 };
        ApplyNavigationLocalization();
        var licenseService = App.Services.GetRequiredService<ILicenseService>();
        UpdateTrialBanner(licenseService);

        // Only the page currently shown is relabeled. Transcription and meeting detail pages also
        // refresh strings held in their view models.
        if (ContentFrame.Content is FrameworkElement page)
        {
            PageLocalizer.Localize(page);
            if (page is TranscriptionPage transPage)
            {
                transPage.ViewModel.RefreshLocalized();
            }
            if (page is MeetingDetailPage detailPage)
            {
                detailPage.ViewModel.RefreshLocalized();
            }
        }
    }

    void ApplyNavigationLocalization()
    {
        // This order must match the order of the menu items; the loop stops at whichever list is
        // shorter.
        var labels = new[]
        {
            Loc.NavHome,
            Loc.NavTranscription,
            Loc.NavRecord,
            Loc.NavLibrary,
            Loc.NavBatch,
            Loc.NavStats,
        };
        for (int i = 0; i < labels.Length && i < NavView.MenuItems.Count; i++)
        {
            if (NavView.MenuItems[i] is NavigationViewItem item)
            {
                item.Content = labels[i];
            }
        }

        // When the trial has expired, OnLanguageChanged's next call to UpdateTrialBanner replaces
        // this title with the expired one.
        TrialBanner.Title = Loc.TrialTitle;

        if (NavView.SettingsItem is NavigationViewItem settingsItem)
        {
            settingsItem.Content = Loc.NavSettings;
        }
        PageLocalizer.Localize(TrialBanner);
        PageLocalizer.Localize(FFmpegBanner);
    }
}
