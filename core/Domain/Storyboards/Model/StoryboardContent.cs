using TELTATRO.Data.Core;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

/// <summary>The storyboard's prompt, stored as JSON.</summary>
public sealed class BasePrompt
{
}

/// <summary>A character on a keyframe, stored as JSON.</summary>
public sealed class KeyframeCharacter
{
}

/// <summary>A prop on a keyframe, stored as JSON.</summary>
public sealed class KeyframeProp
{
}

/// <summary>The approval of the animatic at one storyboard version.</summary>
public sealed class AnimaticApproval
{
    public int Version { get; set; }
}

public sealed class CharacterSheet : PersistableEntity
{
    public List<CharacterVariant> Variants { get; set; } = [];
}

public sealed class CharacterVariant : PersistableEntity
{
}

public sealed class Prop : PersistableEntity
{
    public List<PropState> States { get; set; } = [];
}

public sealed class PropState : PersistableEntity
{
}

public sealed class Location : PersistableEntity
{
    public List<LocationView> Views { get; set; } = [];
}

public sealed class LocationView : PersistableEntity
{
}

public sealed class Scene : PersistableEntity
{
}

/// <summary>A mark on the keyframe that comes next to work on.</summary>
public sealed class NextStepMark : PersistableEntity
{
    public Guid KeyframeID { get; set; }
}

/// <summary>The credits the storyboard spent.</summary>
public sealed class CreditLedger
{
    public List<decimal> Spends { get; set; } = [];
}

/// <summary>What a keyframe's picture was when it last changed: the picture, who and what changed it, and when.</summary>
public sealed record PictureBaseline
{
    public Guid? MediaItemID { get; init; }

    public string Name { get; init; } = "";

    public string? MadeWith { get; init; }

    public string? Note { get; init; }

    public DateTimeOffset At { get; init; }
}
