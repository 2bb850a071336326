using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Logic;

/// <summary>What moving references from an old item onto its replacement carries over.</summary>
/// <param name="CarriesCaption">The replacement's caption is blank and the old one's is not.</param>
/// <param name="MoveTake">The old item has a take and the replacement has none; the old one's is then cleared.</param>
public readonly record struct MediaCarryOver(bool CarriesCaption, bool MoveTake)
{
    public static MediaCarryOver Of(MediaItem old, MediaItem replacement) => new(
        string.IsNullOrWhiteSpace(replacement.Caption) && !string.IsNullOrWhiteSpace(old.Caption),
        old.Take is not null && replacement.Take is null);

    /// <summary>Whether anything carries.</summary>
    public bool Any => CarriesCaption || MoveTake;

    public string CaptionAfter(MediaItem old, MediaItem replacement) => CarriesCaption ? old.Caption : replacement.Caption;

    public MediaTake? TakeAfter(MediaItem old, MediaItem replacement) => MoveTake ? old.Take : replacement.Take;
}
