/*
 * Tests that new pictures on keyframes get a PictureBaseline stamp only when saved through
 * IStoryboardCommands. The stamp holds the media item, the caller's name and the clock time, and
 * it stays unchanged across saves that do not change the picture. The test walks one storyboard
 * through a full save, single keyframe saves, a move and a delete, advancing the clock between
 * steps so each stamp time can be told apart.
 */
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;
using TELTATRO.VideoProducerContext.DataAccess.MySQL.Domain.Storyboards;

namespace TELTATRO.VideoProducerContext.DataAccess.MySQL.Tests;

public sealed class PictureStampingTests(MariaDB database) : IClassFixture<MariaDB>
{
    [Fact]
    public async Task NewPicturesAreStampedThroughIStoryboardCommandsOnly()
    {
        await using Caller caller = new(database, "painter");
        IStoryboardCommands commands = caller.Get<IStoryboardCommands>();
        IStoryboardQueries queries = caller.Get<IStoryboardQueries>();
        Guid first = Guid.NewGuid(), second = Guid.NewGuid();
        Storyboard saved = await commands.Save(new Storyboard
        {
            Title = "Pictures",
            Keyframes = [new Keyframe { Label = "A", ImageMediaItemID = first }, new Keyframe { Label = "B" }]
        });
        // The clock does not move between the save and this read, so this equals the stamp time.
        DateTimeOffset stampedAt = caller.Clock.GetUtcNow();

        Storyboard read = (await queries.ByID(saved._id))!;
        PictureBaseline baseline = read.Keyframes[0].PictureBaseline!;
        Assert.Equal((first, "painter", null, null, stampedAt), (baseline.MediaItemID, baseline.Name, baseline.MadeWith, baseline.Note, baseline.At));
        Assert.Null(read.Keyframes[1].PictureBaseline);

        caller.Clock.Advance(TimeSpan.FromHours(1));
        // A prompt-only edit must keep the first baseline exactly. Assigning an image to the
        // second keyframe must stamp it at the current hour.
        read.Keyframes[0].Prompt = "same picture";
        read.Keyframes[1].ImageMediaItemID = second;
        read = await commands.Save(read);
        read = (await queries.ByID(saved._id))!;
        Assert.Equal(baseline, read.Keyframes[0].PictureBaseline);
        Assert.Equal((second, caller.Clock.GetUtcNow()), (read.Keyframes[1].PictureBaseline!.MediaItemID, read.Keyframes[1].PictureBaseline!.At));

        caller.Clock.Advance(TimeSpan.FromHours(1));
        Keyframe single = read.Keyframes[0];
        single.ImageMediaItemID = second;
        // Stamping also applies to SaveKeyframe. A new image restamps at the current time, while a
        // notes-only edit keeps the stamp from one hour after stampedAt.
        await commands.SaveKeyframe(single);
        Keyframe unchanged = read.Keyframes[1];
        unchanged.Notes = "note";
        await commands.SaveKeyframe(unchanged);
        read = (await queries.ByID(saved._id))!;
        Assert.Equal((second, caller.Clock.GetUtcNow()), (read.Keyframes[0].PictureBaseline!.MediaItemID, read.Keyframes[0].PictureBaseline!.At));
        Assert.Equal(stampedAt.AddHours(1), read.Keyframes[1].PictureBaseline!.At);

        await commands.MoveKeyframe(read.Keyframes[0]._id, 1);
        Assert.Equal(["B", "A"], (await queries.ByID(saved._id))!.Keyframes.Select(k => k.Label));

        // The title and bin interfaces resolve to the plain MySQL class and not the stamping
        // wrapper, so changes made through them are never stamped.
        Assert.IsType<MySQLStoryboardCommands>(caller.Get<IStoryboardTitleCommands>());
        Assert.IsType<MySQLStoryboardCommands>(caller.Get<IStoryboardBinCommands>());

        await commands.Delete(saved._id);
        Assert.Null(await queries.ByID(saved._id));
    }
}
