/*
 * Runs a license-entry loop on the given XamlRoot. Each pass first shows any pending error, then
 * asks for a key with Activate or Continue Trial. An entered key goes through offline validation
 * and then online activation. An empty key, a failed validation, or either of two specific
 * activation messages loops back with that error. Any other activation failure saves and reloads
 * the key locally and ends the loop. A flag stops overlapping calls from stacking dialogs.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;
using MeetingScribe.Services;

namespace MeetingScribe.Helpers;

/// <summary>
/// Shows license activation dialog. Handles validation and online activation, asking again after errors.
/// </summary>
public sealed class LicenseDialogHelper
{
    private readonly ILicenseService _licenseService;
    private readonly XamlRoot _xamlRoot;
    /// <summary>
    /// True for the whole run of ShowAsync; it is reset in finally, so an exception still lets
    /// later calls open the dialog.
    /// </summary>
    private bool _dialogOpen;

    public LicenseDialogHelper(ILicenseService licenseService, XamlRoot xamlRoot)
    {
        _licenseService = licenseService;
        _xamlRoot = xamlRoot;
    }

    public async Task ShowAsync()
    {
        // A second call while a dialog is up returns at once instead of waiting for the first.
        if (_dialogOpen) return;
        _dialogOpen = true;
        try
        {
            string? error = null;
            while (true)
            {
                // Error dialog (before license entry)
                if (error != null)
                {
                    var errorDialog = new ContentDialog
                    {
                        Title = Loc.LicActivationFailed,
                        Content = error,
                        CloseButtonText = Loc.CommonOk,
                        XamlRoot = _xamlRoot
                    };
                    await errorDialog.ShowAsync();
                    // Cleared so the error shows only once, unless a later step sets a new one.
                    error = null;
                }

                // The controls are rebuilt on every pass, so after an error the key box starts
                // empty again.
                var buyLink = new HyperlinkButton
                {
                    Content = Loc.LicBuyPrompt,
                    NavigateUri = new Uri("https://meetingscribe.example"),
                    Margin = new Thickness(0, 0, 0, 4),
                    Padding = new Thickness(0)
                };
                var keyBox = new TextBox
                {
                    PlaceholderText = Loc.LicKeyPlaceholder,
                    Header = Loc.LicKeyHeader
                };
                var content = new StackPanel { Spacing = 4 };
                content.Children.Add(buyLink);
                content.Children.Add(keyBox);

                var dialog = new ContentDialog
                {
                    Title = Loc.LicenseTitle,
                    Content = content,
                    PrimaryButtonText = Loc.LicActivate,
                    CloseButtonText = Loc.LicContinueTrial,
                    DefaultButton = ContentDialogButton.Primary,
                    XamlRoot = _xamlRoot
                };

                var result = await dialog.ShowAsync();
                // The key is read after the dialog closes and is trimmed, so padding around a
                // pasted key is ignored.
                var key = keyBox.Text?.Trim() ?? "";

                // Any result other than Primary, including Close, leaves without touching the
                // stored license.
                if (result != ContentDialogResult.Primary)
                    break; // Trial dismissed

                if (string.IsNullOrWhiteSpace(key))
                {
                    error = Loc.LicNoKey;
                    continue;
                }

                // Phase 1: Offline validation
                var validation = _licenseService.ValidateLicense(key);
                if (!validation.IsValid)
                {
                    error = validation.Message;
                    continue;
                }

                // Phase 2: Online activation
                var result2 = await _licenseService.ActivateOnlineAsync(key);
                if (result2.IsValid)
                    break; // Success!

                // Truly irrecoverable errors
                if (result2.Message == Loc.LicMaxActivations || result2.Message == Loc.LicKeyRevoked)
                {
                    error = result2.Message;
                    continue;
                }

                // Other activation failure: save key locally, re-validate
                await _licenseService.SaveLicenseAsync(key);
                await _licenseService.LoadLicenseAsync();
                break;
            }
        }
        finally
        {
            _dialogOpen = false;
        }
    }
}
