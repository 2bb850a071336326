using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;

/// <summary>Writes storyboards with their keyframes.</summary>
public interface IStoryboardCommands
{
    Task<Storyboard> Save(Storyboard storyboard, CancellationToken token = default);

    Task<Keyframe> SaveKeyframe(Keyframe keyframe, CancellationToken token = default);

    /// <summary>Moves the keyframe to the 0-based index among its siblings.</summary>
    Task MoveKeyframe(Guid keyframeID, int newIndex, CancellationToken token = default);

    Task Delete(Guid id, CancellationToken token = default);
}

public interface IStoryboardTitleCommands
{
    /// <summary>True when the stored title was exactly <paramref name="expectedTitle"/> and is now the new one.</summary>
    Task<bool> Rename(Guid storyboardID, string expectedTitle, string newTitle, CancellationToken token = default);
}

public interface IStoryboardBinCommands
{
    /// <summary>Moves the bin and its media items; 0 when the stored bin is not <paramref name="oldBin"/>.</summary>
    Task<int> MoveBin(Guid storyboardID, string oldBin, string newBin, CancellationToken token = default);
}
