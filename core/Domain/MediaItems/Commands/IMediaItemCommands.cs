/*
 * Declares the write side for media items as four interfaces: general commands (saving, deleting,
 * the used flag, the caption, moving a folder, renaming, and moving references onto another item),
 * file-state updates, take changes, and style-stamp changes. Except for Save, Rebase and
 * MoveReferences, each method changes one item that it finds by id. The tests in MediaItemTests
 * show how these calls behave on unknown ids, on null values and on paths that break the rules.
 */
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;

/// <summary>Saves, deletes and changes media items.</summary>
public interface IMediaItemCommands
{
    Task<MediaItem> Save(MediaItem item, CancellationToken token = default);

    Task Delete(Guid id, CancellationToken token = default);

    Task SetUsed(Guid mediaID, bool isUsed, CancellationToken token = default);

    Task SetCaption(Guid mediaID, string caption, CancellationToken token = default);

    /// <summary>Moves every item under <paramref name="oldFolder"/> to <paramref name="newFolder"/>; the count moved.</summary>
    Task<int> Rebase(string oldFolder, string newFolder, CancellationToken token = default);

    Task<MediaItem> RenameFile(Guid mediaID, string newRelativePath, CancellationToken token = default);

    /// <summary>Points what named the old item at the new one.</summary>
    Task<int> MoveReferences(Guid oldMediaID, Guid newMediaID, CancellationToken token = default);
}

public interface IMediaItemFileStateCommands
{
    /// <summary>
    /// In the tests, a null size or date clears the stored value and reads back as null, and
    /// isMissing is written exactly as given.
    /// </summary>
    Task SetFileState(Guid mediaID, FileKind kind, long? sizeBytes, DateTimeOffset? dateModified, bool isMissing,
        CancellationToken token = default);
}

public interface IMediaTakeCommands
{
    Task SetTake(Guid mediaID, MediaTake take, CancellationToken token = default);

    Task SetTakeNote(Guid mediaID, string whatWasWrong, CancellationToken token = default);
}

public interface IMediaStyleStampCommands
{
    Task SetStyleStamp(Guid mediaID, StyleStamp stamp, CancellationToken token = default);

    Task SetMadeWith(Guid mediaID, string madeWith, CancellationToken token = default);
}
