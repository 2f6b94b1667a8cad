/*
 * Catalog of Whisper model variants. AllModels is a static list of five shared instances, each
 * holding its size, VRAM recommendation and GgmlType. The display text joins DisplayNameKey with a
 * localized description chosen by Name. IsDownloaded is the only settable property, so setting it
 * on a catalog entry changes ComboBoxText for every reader of that entry.
 */
using Whisper.net.Ggml;
using MeetingScribe.Helpers;

namespace MeetingScribe.Models;

/// <summary>
/// Represents a Whisper model with its metadata and download URL.
/// </summary>
public sealed class WhisperModelInfo
{
    public string DisplayName
    {
        get
        {
            // DisplayNameKey is used as literal text, not looked up. Only the description is
            // localized, chosen by Name, for example "Tiny — " plus the tiny description.
            return DisplayNameKey + " — " + GetLocalizedDesc();
        }
    }
    public required string DisplayNameKey { get; init; }
    public required string Name { get; init; }
    public required long SizeMb { get; init; }
    /// <summary>
    /// This is the only mutable member, and the class raises no change notification when it is set.
    /// </summary>
    public required bool IsDownloaded { get; set; }
    public required int RecommendedVramMb { get; init; }
    public required GgmlType ModelType { get; init; }
    public required string DescriptionKey { get; init; }
    public string Description
    {
        get
        {
            return GetLocalizedLongDesc();
        }
    }

    /// <summary>
    /// For example, 1500 gives "1.5 GB" and 466 gives "466 MB"; the decimal separator follows the
    /// current culture.
    /// </summary>
    public string SizeText => SizeMb >= 1024
        ? $"{SizeMb / 1024.0:F1} GB"
        : $"{SizeMb} MB";

    /// <summary>Display string for dropdown showing download status.</summary>
    public string ComboBoxText => IsDownloaded
        ? DisplayName
        : $"{DisplayName} ({Loc.ModelDownloadPrefix}: {SizeText})";

    /// <summary>
    /// Controls that show items through ToString display the download status as well.
    /// </summary>
    public override string ToString() => ComboBoxText;

    /// <summary>
    /// An unknown Name gives an empty description, so DisplayName ends with " — ".
    /// </summary>
    private string GetLocalizedDesc() => Name switch {
        "tiny" => Loc.ModelTinyDesc,
        "base" => Loc.ModelBaseDesc,
        "small" => Loc.ModelSmallDesc,
        "medium" => Loc.ModelMediumDesc,
        "large-v3-turbo" => Loc.ModelLargeDesc,
        _ => ""
    };

    /// <summary>
    /// This is the same Name-based mapping as the short description, returning the long text.
    /// </summary>
    private string GetLocalizedLongDesc() => Name switch {
        "tiny" => Loc.ModelTinyLong,
        "base" => Loc.ModelBaseLong,
        "small" => Loc.ModelSmallLong,
        "medium" => Loc.ModelMediumLong,
        "large-v3-turbo" => Loc.ModelLargeLong,
        _ => ""
    };

    /// <summary>All available models in order of quality.</summary>
    public static IReadOnlyList<WhisperModelInfo> AllModels { get; } =
    [
        new()
        {
            // GpuInfo.RecommendedModel calls First with these exact Name strings, so renaming or
            // removing an entry makes that lookup throw. Each entry starts with IsDownloaded
            // false.
            Name = "tiny", DisplayNameKey = "Tiny", SizeMb = 75, RecommendedVramMb = 1000,
            ModelType = GgmlType.Tiny, IsDownloaded = false,
            DescriptionKey = "tiny"
        },
        new()
        {
            Name = "base", DisplayNameKey = "Base", SizeMb = 142, RecommendedVramMb = 1000,
            ModelType = GgmlType.Base, IsDownloaded = false,
            DescriptionKey = "base"
        },
        new()
        {
            Name = "small", DisplayNameKey = "Small", SizeMb = 466, RecommendedVramMb = 2000,
            ModelType = GgmlType.Small, IsDownloaded = false,
            DescriptionKey = "small"
        },
        new()
        {
            Name = "medium", DisplayNameKey = "Medium", SizeMb = 1500, RecommendedVramMb = 5000,
            ModelType = GgmlType.Medium, IsDownloaded = false,
            DescriptionKey = "medium"
        },
        new()
        {
            Name = "large-v3-turbo", DisplayNameKey = "Large V3 Turbo", SizeMb = 1600, RecommendedVramMb = 6000,
            ModelType = GgmlType.LargeV3Turbo, IsDownloaded = false,
            DescriptionKey = "large-v3-turbo"
        },
    ];
}
