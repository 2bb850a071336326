using TELTATRO.FilesContext.Core.Files;

namespace TELTATRO.VideoProducerContext.Core.Media;

/// <summary>
/// Brings the index of one owner's bin in line with a listing of that folder; the count of rows
/// inserted plus updated.
/// </summary>
public interface IMediaOverlayApply
{
    Task<int> Apply(string folder, string ownerKind, Guid ownerID, IReadOnlyList<FileEntry> files,
        CancellationToken token = default);
}
