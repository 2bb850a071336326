using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Logic;

/// <summary>The rules a change of one media item, or of references between two, must keep.</summary>
public static class MediaItemChangeRules
{
    /// <summary>A rename changes the file's name only: the new path must stay in the item's folder.</summary>
    public static void RequireRenameInsideFolder(MediaItem item, string newPath, string paramName)
    {
        if (!string.Equals(Folder(item.RelativePath), Folder(newPath), StringComparison.Ordinal))
        {
            throw new ArgumentException(
                $"A rename keeps the file in its folder '{Folder(item.RelativePath)}'; '{newPath}' is in another.", paramName);
        }
    }

    /// <summary>References move only between items of the same kind and the same owner.</summary>
    public static void RequireSameKindAndOwner(MediaItem old, MediaItem by, string paramName)
    {
        if (old.Kind != by.Kind || old.OwnerKind != by.OwnerKind || old.OwnerID != by.OwnerID)
        {
            throw new ArgumentException("Both media items must be of the same kind and owner.", paramName);
        }
    }

    private static string Folder(string path)
    {
        int slash = path.LastIndexOf('/');
        return slash < 0 ? "" : path[..slash];
    }
}
