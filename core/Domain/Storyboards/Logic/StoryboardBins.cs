using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

public static class StoryboardBins
{
    /// <summary>The one top folder every default bin sits under.</summary>
    public const string TopFolder = "storyboards";

    /// <summary>The bin a new storyboard gets once its number exists.</summary>
    public static string Default(Storyboard storyboard) => $"{TopFolder}/{storyboard.FriendlyID}";
}
