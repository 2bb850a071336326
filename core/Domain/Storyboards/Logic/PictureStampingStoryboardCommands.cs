/*
 * Wraps another IStoryboardCommands. Before a whole storyboard or a single keyframe goes to the
 * inner save, it reads the stored storyboard through the queries. For each keyframe whose picture
 * id differs from the stored one, it sets a new PictureBaseline built from the change source and
 * the clock. The stamp is set on the caller's own object before the inner save, so it is saved
 * with that object. Moves and deletes pass straight to the inner commands.
 */
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>
/// Stamps a new <see cref="PictureBaseline"/> on each saved keyframe whose picture
/// (<see cref="Keyframe.ImageMediaItemID"/>) differs from the stored one, then hands the save on.
/// A new keyframe counts as having had no picture.
/// </summary>
public sealed class PictureStampingStoryboardCommands : IStoryboardCommands
{
    private readonly IStoryboardCommands _inner;
    private readonly IStoryboardQueries _queries;
    private readonly IPictureChangeSource _source;
    private readonly TimeProvider _clock;

    public PictureStampingStoryboardCommands(IStoryboardCommands inner, IStoryboardQueries queries,
        IPictureChangeSource source, TimeProvider clock)
    {
        _inner = inner;
        _queries = queries;
        _source = source;
        _clock = clock;
    }

    public async Task<Storyboard> Save(Storyboard storyboard, CancellationToken token = default)
    {
        // The stored copy is read once per save. For a storyboard not yet stored it is null, so
        // only keyframes that already hold a picture get stamped.
        Storyboard? stored = await _queries.ByID(storyboard._id, token);
        foreach (Keyframe keyframe in storyboard.Keyframes)
        {
            Stamp(keyframe, stored);
        }

        return await _inner.Save(storyboard, token);
    }

    public async Task<Keyframe> SaveKeyframe(Keyframe keyframe, CancellationToken token = default)
    {
        // A single keyframe is compared against the storyboard named by its StoryboardID.
        Stamp(keyframe, await _queries.ByID(keyframe.StoryboardID, token));
        return await _inner.SaveKeyframe(keyframe, token);
    }

    public Task MoveKeyframe(Guid keyframeID, int newIndex, CancellationToken token = default) =>
        _inner.MoveKeyframe(keyframeID, newIndex, token);

    public Task Delete(Guid id, CancellationToken token = default) => _inner.Delete(id, token);

    private void Stamp(Keyframe keyframe, Storyboard? stored)
    {
        // A keyframe that is missing from the stored copy gives null. Example: stored A and saved
        // B stamps B; stored A and saved null stamps null, which records the removal; stored null
        // and saved null leaves the keyframe alone.
        Guid? before = stored?.Keyframes.FirstOrDefault(old => old._id == keyframe._id)?.ImageMediaItemID;
        if (keyframe.ImageMediaItemID == before)
        {
            return;
        }

        keyframe.PictureBaseline = new PictureBaseline
        {
            MediaItemID = keyframe.ImageMediaItemID,
            Name = _source.Name,
            MadeWith = _source.MadeWith,
            Note = _source.Note,
            At = _clock.GetUtcNow()
        };
    }
}
