using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;

/// <summary>Reads media items.</summary>
public interface IMediaItemQueries
{
    Task<MediaItem?> ByID(Guid id, CancellationToken token = default);

    Task<MediaItem?> ByRelativePath(string relativePath, CancellationToken token = default);

    Task<IReadOnlyList<MediaItem>> ForOwner(string ownerKind, Guid ownerID, CancellationToken token = default);

    /// <summary>The items under the folder, by path; the root gives every item.</summary>
    Task<IReadOnlyList<MediaItem>> UnderFolder(string relativeFolder, CancellationToken token = default);
}
