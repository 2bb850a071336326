using TELTATRO.Data.Core;
using TELTATRO.FilesContext.Core.Files;

namespace TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;

/// <summary>One file in a storyboard's bin, keyed by its path relative to the store.</summary>
public sealed class MediaItem : PersistableEntity
{
    public int Number { get; set; }

    public string RelativePath { get; set; } = "";

    /// <summary>The item's friendly id is its path.</summary>
    public string FriendlyID => RelativePath;

    public FileKind Kind { get; set; }

    public string OwnerKind { get; set; } = "";

    public Guid OwnerID { get; set; }

    public string Caption { get; set; } = "";

    public bool IsUsed { get; set; }

    public bool IsMissing { get; set; }

    public long? SizeBytes { get; set; }

    public DateTimeOffset? DateModified { get; set; }

    public DateTimeOffset DateCreated { get; set; }

    public string CreatedBy { get; set; } = "";

    public DateTimeOffset DateUpdated { get; set; }

    public string UpdatedBy { get; set; } = "";

    /// <summary>The upload's take; <c>null</c> when the item is not a take.</summary>
    public MediaTake? Take { get; set; }

    /// <summary>The visual style applied to the picture; <c>null</c> when none was.</summary>
    public StyleStamp? StyleStamp { get; set; }
}
