/*
 * One file in the batch queue. Status, Progress and ErrorMessage are generated observable
 * properties, and each change also raises PropertyChanged for the computed properties built from
 * it, so bound views refresh their glyph, text and processing flag. FileName and FilePath are set
 * only at construction.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MeetingScribe.Helpers;

namespace MeetingScribe.Models;

/// <summary>
/// Represents a single file in the batch processing queue.
/// ObservableObject so Status changes propagate to the DataGrid.
/// </summary>
public partial class BatchFileItem : ObservableObject
{
    public string FileName { get; init; } = string.Empty;
    public string FilePath { get; init; } = string.Empty;

    /// <summary>
    /// StatusGlyph, StatusText and IsProcessing are all derived from Status, so a change here
    /// notifies all three.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusGlyph), nameof(StatusText), nameof(IsProcessing))]
    public partial BatchFileStatus Status { get; set; } = BatchFileStatus.Pending;

    /// <summary>
    /// Progress only appears in the Processing text, so only StatusText is re-notified.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    public partial double Progress { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    public partial string? ErrorMessage { get; set; }

    public bool IsProcessing => Status == BatchFileStatus.Processing;

    /// <summary>
    /// Enum values not listed fall back to the same glyph as Pending.
    /// </summary>
    public string StatusGlyph => Status switch
    {
        BatchFileStatus.Pending => "\uE823",
        BatchFileStatus.Processing => "\uE768",
        BatchFileStatus.Done => "\uE73E",
        BatchFileStatus.Error => "\uEA39",
        _ => "\uE823",
    };

    /// <summary>
    /// Processing formats Progress into the localized pattern. Error shows ErrorMessage, or the
    /// generic error text when it is null. Unknown values give an empty string.
    /// </summary>
    public string StatusText => Status switch
    {
        BatchFileStatus.Pending => Loc.BatchPending,
        BatchFileStatus.Processing => string.Format(Loc.BatchProcessing, Progress),
        BatchFileStatus.Done => Loc.BatchDone,
        BatchFileStatus.Error => ErrorMessage ?? Loc.CommonError,
        _ => string.Empty,
    };
}
