using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards;

public static class KeyframeNames
{
    /// <summary>The shot's label when it has one, else its sequence.</summary>
    public static string ShotName(this Keyframe keyframe) =>
        string.IsNullOrWhiteSpace(keyframe.Label) ? keyframe.Sequence.ToString() : keyframe.Label;
}
