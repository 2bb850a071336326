/*
 * Holds one keyframe as a stored entity: its place and version within a storyboard, the texts that
 * describe the shot, and the ids of the media items, location, view and keyframe it points at. The
 * only logic it carries is the derived FriendlyID; other code reads and writes its fields. For
 * example, the picture-stamping commands compare ImageMediaItemID with the stored copy and then
 * set PictureBaseline.
 */
using TELTATRO.Data.Core;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

/// <summary>One shot of a storyboard, at its place in the sequence.</summary>
public sealed class Keyframe : PersistableEntity
{
    public Guid StoryboardID { get; set; }

    /// <summary>The 1-based place among the storyboard's keyframes; 0 or less appends on a single save.</summary>
    public int Sequence { get; set; }

    /// <summary>Made from <see cref="Sequence"/> alone.</summary>
    public string FriendlyID => $"KF-{Sequence}";

    /// <summary>
    /// The keyframe's own version, separate from the storyboard's. The Storyboard.Version note says
    /// MoveReferences raises this one on each keyframe it repoints.
    /// </summary>
    public int Version { get; set; }

    public int SceneNumber { get; set; }

    public string Prompt { get; set; } = "";

    public string Motion { get; set; } = "";

    public string CameraMovement { get; set; } = "";

    public string Transition { get; set; } = "";

    public double DurationSeconds { get; set; }

    public string Notes { get; set; } = "";

    /// <summary>The keyframe's picture.</summary>
    public Guid? ImageMediaItemID { get; set; }

    public string Label { get; set; } = "";

    public string ShotType { get; set; } = "";

    public string Angle { get; set; } = "";

    public KeyframeSource? Source { get; set; }

    public string SourceReference { get; set; } = "";

    public string CueIn { get; set; } = "";

    public string CueOut { get; set; } = "";

    public string Narration { get; set; } = "";

    public string Why { get; set; } = "";

    public string Overlay { get; set; } = "";

    public KeyframeStatus Status { get; set; }

    public StoryLine? StoryLine { get; set; }

    public Guid? AssetMediaItemID { get; set; }

    /// <summary>
    /// Characters and Props start as empty lists, never null.
    /// </summary>
    public List<KeyframeCharacter> Characters { get; set; } = [];

    public bool NoOneOnScreen { get; set; }

    public Guid? LocationID { get; set; }

    public KeyframeMaking? Making { get; set; }

    /// <summary><c>null</c> while nobody wrote one.</summary>
    public string? Title { get; set; }

    public string Lighting { get; set; } = "";

    public string Mood { get; set; } = "";

    public Guid? LocationViewID { get; set; }

    /// <summary>
    /// With ImageMediaItemID, CardImageMediaItemID and MadeFromMediaItemID, one of the media item
    /// ids that the tests see MoveReferences point at a replacement item.
    /// </summary>
    public Guid? EndImageMediaItemID { get; set; }

    public string VideoMadeWith { get; set; } = "";

    public bool WithAudio { get; set; }

    public ClipQuality ClipQuality { get; set; }

    public Guid? CardImageMediaItemID { get; set; }

    public Guid? MadeFromKeyframeID { get; set; }

    public Guid? MadeFromMediaItemID { get; set; }

    public string ChangeFromSource { get; set; } = "";

    public List<KeyframeProp> Props { get; set; } = [];

    public string Captions { get; set; } = "";

    public string TransitionIn { get; set; } = "";

    /// <summary>Who and what last changed the picture, and when.</summary>
    public PictureBaseline? PictureBaseline { get; set; }

    public double? MusicHitSeconds { get; set; }

    public string MusicHitNote { get; set; } = "";
}
