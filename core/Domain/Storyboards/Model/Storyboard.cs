using TELTATRO.Data.Core;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

/// <summary>A storyboard: its keyframes, the sheets they draw on, and the bin its media live in.</summary>
public sealed class Storyboard : PersistableEntity
{
    /// <summary>Allocated by the store on the first save.</summary>
    public int Number { get; set; }

    /// <summary>Made from <see cref="Number"/> alone.</summary>
    public string FriendlyID => $"SB-{Number}";

    public string Title { get; set; } = "";

    /// <summary>The folder, relative to the store, that holds the storyboard's media items.</summary>
    public string BinFolder { get; set; } = "";

    public BasePrompt BasePrompt { get; set; } = new();

    /// <summary>The animatic's approval; <c>null</c> when it is not approved.</summary>
    public AnimaticApproval? AnimaticApproval { get; set; }

    /// <summary>The version already in the rendered animatic; <c>null</c> when none was built.</summary>
    public int? AnimaticBuiltVersion { get; set; }

    public List<CharacterSheet> CharacterSheets { get; set; } = [];

    public List<Location> Locations { get; set; } = [];

    public List<Scene> Scenes { get; set; } = [];

    public List<NextStepMark> NextStepMarks { get; set; } = [];

    public List<Prop> Props { get; set; } = [];

    public List<Keyframe> Keyframes { get; set; } = [];

    public CreditLedger CreditLedger { get; set; } = new();

    /// <summary>
    /// Raised by <c>Save</c>, <c>SaveKeyframe</c>, <c>MoveKeyframe</c> and <c>Rename</c>; <c>MoveBin</c> and
    /// <c>MoveReferences</c> leave it as it is (<c>MoveReferences</c> raises the moved keyframes'
    /// own <c>Version</c>). A save must carry the version it read.
    /// </summary>
    public int Version { get; set; }

    public DateTimeOffset DateCreated { get; set; }

    public string CreatedBy { get; set; } = "";

    public DateTimeOffset DateUpdated { get; set; }

    public string UpdatedBy { get; set; } = "";
}
