/*
 * Replaces text on WinUI controls whose Tag starts with "loc:" with strings from Loc, walking the
 * visual tree depth-first from a given root. Localize handles the root and its current descendants
 * at once and, if the root is not yet loaded, walks again on its first Loaded event so children
 * that appear during loading are covered as well. LocalizeElement reads one or two '|'-separated
 * keys from the tag, looks each up through Resolve and writes the result into the property that
 * fits the control type, and drop-down button menus are reached through their flyouts. A key that
 * Resolve does not know leaves the control's existing text unchanged.
 */
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CommunityToolkit.WinUI.Controls;

namespace MeetingScribe.Helpers;

public static class PageLocalizer
{
    /// <summary>
    /// Safe to call on any DependencyObject, but only a FrameworkElement root gets its own tag
    /// applied and the deferred second pass.
    /// </summary>
    public static void Localize(DependencyObject root)
    {
        // Any failure while walking is swallowed so a bad element never blocks the page from
        // showing.
        // The root's own tag counts too (MainWindow localizes its banners directly).
        try { if (root is FrameworkElement self) LocalizeElement(self); WalkTree(root); } catch { }
        // An unloaded root gets one more pass on Loaded; this pass calls only WalkTree, since the
        // root's own tag was applied above.
        if (root is FrameworkElement fe && !fe.IsLoaded)
        {
            // Declared as null first so the lambda can refer to itself and unsubscribe.
            RoutedEventHandler? handler = null;
            handler = (_, _) =>
            {
                // Unsubscribing first makes this a one-shot handler, so later Loaded events, for
                // example after the element is re-added to a tree, do not walk the tree again.
                fe.Loaded -= handler;
                try { WalkTree(root); } catch { }
            };
            fe.Loaded += handler;
        }
    }

    /// <summary>
    /// Visits every descendant, tagged or not, recursing once per tree level, so recursion depth
    /// equals tree depth.
    /// </summary>
    private static void WalkTree(DependencyObject parent)
    {
        var count = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is FrameworkElement fe) LocalizeElement(fe);
            // Toggle switches get their On and Off captions from Loc whether or not they carry a
            // loc tag.
            if (child is ToggleSwitch ts)
            {
                ts.OnContent = Loc.ToggleOn;
                ts.OffContent = Loc.ToggleOff;
            }
            WalkTree(child);
        }
    }

    /// <summary>
    /// Example: Tag "loc:SetLangHeader|SetLangDesc" gives parts ["SetLangHeader", "SetLangDesc"]; a
    /// TextBlock would get only the first key's text, while a SettingsCard gets a header from the
    /// first and a description from the second.
    /// </summary>
    private static void LocalizeElement(FrameworkElement fe)
    {
        var tag = fe.Tag as string;
        // Elements without a string tag, or with a tag lacking the prefix, are left untouched.
        if (tag is null || !tag.StartsWith("loc:")) return;

        // Split always returns at least one element, so parts[0] is always present.
        var parts = tag[4..].Split('|');
        var key = parts[0];
        var text = Resolve(key);

        if (text != null)
        {
            // Only the first matching case runs, and each case sets a single text property for its
            // control type; a control type not listed gets no text from this switch.
            switch (fe)
            {
                case TextBlock tb: tb.Text = text; break;
                // Buttons change only when their current Content is a string, so buttons whose
                // content is an icon or a panel keep it.
                case Button { Content: string } btn: btn.Content = text; break;
                case DropDownButton ddb when ddb.Content is string: ddb.Content = text; break;
                case HyperlinkButton hb when hb.Content is string: hb.Content = text; break;
                case ComboBoxItem cbi: cbi.Content = text; break;
                case MenuFlyoutSubItem mfsi: mfsi.Text = text; break;
                case MenuFlyoutItem mfi: mfi.Text = text; break;
                case AutoSuggestBox asb: asb.PlaceholderText = text; break;
                case Microsoft.UI.Xaml.Controls.TextBox tbox: tbox.PlaceholderText = text; break;
                case SegmentedItem si: si.Content = text; break;
            }
        }

        // parts.Length >= 1 always holds after Split; the second key is optional, and a key that
        // does not resolve leaves that property as it was.
        if (fe is SettingsCard sc)
        {
            if (parts.Length >= 1 && Resolve(parts[0]) is { } h) sc.Header = h;
            if (parts.Length >= 2 && Resolve(parts[1]) is { } d) sc.Description = d;
        }

        if (fe is SettingsExpander se)
        {
            if (parts.Length >= 1 && Resolve(parts[0]) is { } h) se.Header = h;
            if (parts.Length >= 2 && Resolve(parts[1]) is { } d) se.Description = d;
            // Expander items are localized straight from the Items collection, independently of
            // the visual tree walk.
            foreach (var item in se.Items)
                if (item is FrameworkElement child) LocalizeElement(child);
        }

        if (fe is InfoBar ib)
        {
            if (parts.Length >= 1 && Resolve(parts[0]) is { } t) ib.Title = t;
            if (parts.Length >= 2 && Resolve(parts[1]) is { } m) ib.Message = m;
        }

        // Menu items inside a drop-down button's MenuFlyout are handled here through the Flyout
        // property rather than by WalkTree.
        if (fe is DropDownButton ddButton && ddButton.Flyout is MenuFlyout flyout)
            LocalizeMenuItems(flyout.Items);
    }

    /// <summary>
    /// Unlike LocalizeElement, the whole text after "loc:" is one key with no '|' split, so
    /// "loc:A|B" would look up "A|B" and find nothing.
    /// </summary>
    private static void LocalizeMenuItems(IList<MenuFlyoutItemBase> items)
    {
        foreach (var item in items)
        {
            // Sub-items are checked before plain items; a sub-item gets its own text and then its
            // children are processed recursively; other item kinds, such as separators, are
            // skipped.
            if (item is MenuFlyoutSubItem subItem)
            {
                if (subItem.Tag is string tag && tag.StartsWith("loc:"))
                {
                    var key = tag[4..];
                    var text = Resolve(key);
                    if (text != null) subItem.Text = text;
                }
                LocalizeMenuItems(subItem.Items);
            }
            else if (item is MenuFlyoutItem flyoutItem)
            {
                if (flyoutItem.Tag is string tag && tag.StartsWith("loc:"))
                {
                    var key = tag[4..];
                    var text = Resolve(key);
                    if (text != null) flyoutItem.Text = text;
                }
            }
        }
    }

    /// <summary>
    /// Maps a tag key to a Loc property read at call time, returning null for unknown keys so
    /// callers keep the current text. Key and property names usually match but not always:
    /// "SetAiProviderLmStudioDesc" reads Loc.AiProviderLmStudioDesc. A new key needs its own arm
    /// here.
    /// </summary>
    private static string? Resolve(string key)
    {
        return key switch
        {
            "HomeWelcome" => Loc.HomeWelcome,
            "HomeSubtitle" => Loc.HomeSubtitle,
            "HomeTranscribeFile" => Loc.HomeTranscribeFile,
            "HomeTranscribeDesc" => Loc.HomeTranscribeDesc,
            "HomeStartRecording" => Loc.HomeStartRecording,
            "HomeRecordDesc" => Loc.HomeRecordDesc,
            "HomeOpenLibrary" => Loc.HomeOpenLibrary,
            "HomeLibraryDesc" => Loc.HomeLibraryDesc,
            "HomeBatch" => Loc.HomeBatch,
            "HomeBatchDesc" => Loc.HomeBatchDesc,
            "HomeRecentMeetings" => Loc.HomeRecentMeetings,
            "HomeGpuStatus" => Loc.HomeGpuStatus,
            "TransTitle" => Loc.TransTitle,
            "TransSubtitle" => Loc.TransSubtitle,
            "TransSource" => Loc.TransSource,
            "TransLocalFile" => Loc.TransLocalFile,
            "TransUrlYoutube" => Loc.TransUrlYoutube,
            "TransFileHeader" => Loc.TransFileHeader,
            "TransChooseFile" => Loc.TransChooseFile,
            "TransNoFile" => Loc.TransNoFile,
            "TransUrlHeader" => Loc.TransUrlHeader,
            "TransUrlDesc" => Loc.TransUrlDesc,
            "TransOptions" => Loc.TransOptions,
            "TransModelHeader" => Loc.TransModelHeader,
            "TransModelDesc" => Loc.TransModelDesc,
            "TransLangHeader" => Loc.TransLangHeader,
            "TransLangDesc" => Loc.TransLangDesc,
            "TransFillerHeader" => Loc.TransFillerHeader,
            "TransFillerDesc" => Loc.TransFillerDesc,
            "TransDiaModelWarning" => Loc.TransDiaModelWarning,
            "TransStart" => Loc.TransStart,
            "TransCancel" => Loc.TransCancel,
            "TransResult" => Loc.TransResult,
            "TransCopy" => Loc.TransCopy,
            "TransSaveAs" => Loc.TransSaveAs,
            "RecTitle" => Loc.RecTitle,
            "RecSubtitle" => Loc.RecSubtitle,
            "RecMic" => Loc.RecMic,
            "RecDeviceHeader" => Loc.RecDeviceHeader,
            "RecDeviceDesc" => Loc.RecDeviceDesc,
            "RecStart" => Loc.RecStart,
            "RecPause" => Loc.RecPause,
            "RecStop" => Loc.RecStop,
            "RecLiveTranscript" => Loc.RecLiveTranscript,
            "RecSave" => Loc.RecSave,
            "RecCopy" => Loc.RecCopy,
            "LibTitle" => Loc.LibTitle,
            "LibSearchPlaceholder" => Loc.LibSearchPlaceholder,
            "LibEmpty" => Loc.LibEmpty,
            "LibEmptyHint" => Loc.LibEmptyHint,
            "LibRename" => Loc.LibRename,
            "LibDelete" => Loc.LibDelete,
            "DetailCopyTranscript" => Loc.DetailCopyTranscript,
            "DetailExport" => Loc.DetailExport,
            "DetailExportTxt" => Loc.DetailExportTxt,
            "DetailExportDocx" => Loc.DetailExportDocx,
            "DetailExportPdf" => Loc.DetailExportPdf,
            "DetailExportSrt" => Loc.DetailExportSrt,
            "DetailExportVtt" => Loc.DetailExportVtt,
            "DetailDelete" => Loc.DetailDelete,
            "DetailSegmentsHeader" => Loc.DetailSegmentsHeader,
            "DetailWordsHeader" => Loc.DetailWordsHeader,
            "DetailDurationHeader" => Loc.DetailDurationHeader,
            "DetailCloudWarning" => Loc.DetailCloudWarning,
            "DetailAiSummary" => Loc.DetailAiSummary,
            "DetailGenerate" => Loc.DetailGenerate,
            "DetailCopy" => Loc.DetailCopy,
            "DetailCancelSummary" => Loc.DetailCancelSummary,
            "DetailTranscript" => Loc.DetailTranscript,
            "DetailPlayer" => Loc.DetailPlayer,
            "DetailLmStudioHint" => Loc.DetailLmStudioHint,
            "DetailSummaryPlaceholder" => Loc.DetailSummaryPlaceholder,
            "BatchTitle" => Loc.BatchTitle,
            "BatchSubtitle" => Loc.BatchSubtitle,
            "BatchDrop" => Loc.BatchDrop,
            "BatchDropHint" => Loc.BatchDropHint,
            "BatchAdd" => Loc.BatchAdd,
            "BatchClear" => Loc.BatchClear,
            "BatchStart" => Loc.BatchStart,
            "BatchCancel" => Loc.BatchCancel,
            "BatchLicenseRequired" => Loc.BatchLicenseRequired,
            "StatsTitle" => Loc.StatsTitle,
            "StatsSubtitle" => Loc.StatsSubtitle,
            "StatsMeetings" => Loc.StatsMeetings,
            "StatsTranscribed" => Loc.StatsTranscribed,
            "StatsWords" => Loc.StatsWords,
            "StatsAvgDuration" => Loc.StatsAvgDuration,
            "StatsMostUsedModel" => Loc.StatsMostUsedModel,
            "StatsPerMonth" => Loc.StatsPerMonth,
            "StatsEmpty" => Loc.StatsEmpty,
            "StatsEmptyHint" => Loc.StatsEmptyHint,
            "SetTitle" => Loc.SetTitle,
            "SetGeneral" => Loc.SetGeneral,
            "SetLangHeader" => Loc.SetLangHeader,
            "SetLangDesc" => Loc.SetLangDesc,
            "SetSystem" => Loc.SetSystem,
            "SetLight" => Loc.SetLight,
            "SetDark" => Loc.SetDark,
            "SetThemeHeader" => Loc.SetThemeHeader,
            "SetThemeDesc" => Loc.SetThemeDesc,
            "SetOutputHeader" => Loc.SetOutputHeader,
            "SetChangeFolder" => Loc.SetChangeFolder,
            "SetTranscription" => Loc.SetTranscription,
            "SetDefaultModelHeader" => Loc.SetDefaultModelHeader,
            "SetDefaultModelDesc" => Loc.SetDefaultModelDesc,
            "SetDefaultLangHeader" => Loc.SetDefaultLangHeader,
            "SetGpuHeader" => Loc.SetGpuHeader,
            "SetUseGpuHeader" => Loc.SetUseGpuHeader,
            "SetDetectedGpuHeader" => Loc.SetDetectedGpuHeader,
            "SetVramHeader" => Loc.SetVramHeader,
            "SetAiSummary" => Loc.SetAiSummary,
            "SetAiProviderHeader" => Loc.SetAiProviderHeader,
            "SetAiProviderLmStudioDesc" => Loc.AiProviderLmStudioDesc,
            "SetApiKeyHeader" => Loc.SetApiKeyHeader,
            "SetServerUrlHeader" => Loc.SetServerUrlHeader,
            "SetModelHeader" => Loc.SetModelHeader,
            "SetOllamaLocal" => Loc.SetOllamaLocal,
            "SetLmStudioLocal" => Loc.SetLmStudioLocal,
            "SetCloudWarning" => Loc.SetCloudWarning,
            "SetLocalInfo" => Loc.SetLocalInfo,
            "SetAutoSumHeader" => Loc.SetAutoSumHeader,
            "SetAutoSumDesc" => Loc.SetAutoSumDesc,
            "SetUrlDownload" => Loc.SetUrlDownload,
            "SetYtdlpHeader" => Loc.SetYtdlpHeader,
            "SetYtdlpDesc" => Loc.SetYtdlpDesc,
            "SetDiarization" => Loc.SetDiarization,
            "SetDiarizationHeader" => Loc.SetDiarizationHeader,
            "SetDiarizationDesc" => Loc.SetDiarizationDesc,
            "SetDiaModelHeader" => Loc.SetDiaModelHeader,
            "SetDiaModelDesc" => Loc.SetDiaModelDesc,
            "SetAdvancedMode" => Loc.SetAdvancedMode,
            "SetAdvancedModeHeader" => Loc.SetAdvancedModeHeader,
            "SetAdvancedModeDesc" => Loc.SetAdvancedModeDesc,
            "SetAdvDiaEngineHeader" => Loc.SetAdvDiaEngineHeader,
            "SetAdvDiaEngineDesc" => Loc.SetAdvDiaEngineDesc,
            "DiaDownloadBtn" => Loc.DiaDownloadBtn,
            "DiaRunPostHoc" => Loc.DiaRunPostHoc,
            "DiaRenameSpeaker" => Loc.DiaRenameSpeaker,
            "DiaAssignSelected" => Loc.DiaAssignSelected,
            "DiaMergeWith" => Loc.DiaMergeWith,
            "DetailSpeakersLabel" => Loc.DetailSpeakersLabel,
            "DetailAiSummaryHint" => Loc.DetailAiSummaryHint,
            "DetailAiConnectHint" => Loc.DetailAiConnectHint,
            "DetailOpenSettings" => Loc.DetailOpenSettings,
            "DetailDeselectAll" => Loc.DetailDeselectAll,
            "DetailDeleteSelected" => Loc.DetailDeleteSelected,
            "DetailMergeSelected" => Loc.DetailMergeSelected,
            "DetailRegenerate" => Loc.DetailRegenerate,
            "DiaSpeakerCountHeader" => Loc.DiaSpeakerCountHeader,
            "DiaSpeakerCountDesc" => Loc.DiaSpeakerCountDesc,
            "DiaThresholdHeader" => Loc.DiaThresholdHeader,
            "DiaThresholdDesc" => Loc.DiaThresholdDesc,
            "SetSave" => Loc.SetSave,
            "SetAbout" => Loc.SetAbout,
            "SetAboutHeader" => Loc.SetAboutHeader,
            "SetAboutDesc" => Loc.SetAboutDesc,
            "SetDeveloperHeader" => Loc.SetDeveloperHeader,
            "SetLicense" => Loc.SetLicense,
            "SetBuyLicense" => Loc.SetBuyLicense,
            "SetBuyDesc" => Loc.SetBuyDesc,
            "SetActivateLicense" => Loc.SetActivateLicense,
            "SetActivateDesc" => Loc.SetActivateDesc,
            "SetEnterKey" => Loc.SetEnterKey,
            "SetLicensedHeader" => Loc.SetLicensedHeader,
            "SetLicensedDesc" => Loc.SetLicensedDesc,
            "SetWebsite" => Loc.SetWebsite,
            "SetContact" => Loc.SetContact,
            "TrialTitle" => Loc.TrialTitle,
            "TrialUnlock" => Loc.TrialUnlock,
            "TrialMessage" => Loc.TrialMessage,
            "TrialBuyLicense" => Loc.TrialBuyLicense,
            "FFmpegTitle" => Loc.FFmpegTitle,
            "FFmpegMessage" => Loc.FFmpegMessage,
            "FFmpegDownload" => Loc.FFmpegDownload,
            "CpuModelWarning" => Loc.CpuModelWarning,
            "TransTrialHint" => Loc.TransTrialHint,
            "ExportWithTimestamps" => Loc.ExportWithTimestamps,
            "ExportPlainText" => Loc.ExportPlainText,
            _ => null
        };
    }
}
