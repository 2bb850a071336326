using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;

/// <summary>Reads storyboards, each with its keyframes in sequence order.</summary>
public interface IStoryboardQueries
{
    Task<Storyboard?> ByID(Guid id, CancellationToken token = default);

    /// <summary>Every storyboard, highest number first.</summary>
    Task<IReadOnlyList<Storyboard>> All(CancellationToken token = default);

    Task<Storyboard?> ByBinFolder(string binFolder, CancellationToken token = default);
}
