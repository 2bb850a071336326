using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

public static class NextStepMarks
{
    /// <summary>Drops the marks whose keyframe is not one of the storyboard's.</summary>
    public static void Prune(Storyboard storyboard)
    {
        HashSet<Guid> keyframes = [.. storyboard.Keyframes.Select(keyframe => keyframe._id)];
        storyboard.NextStepMarks.RemoveAll(mark => !keyframes.Contains(mark.KeyframeID));
    }
}
