/*
 * Integration tests for applying a folder listing to the media items stored under one bin, run
 * against the shared MariaDB fixture. Each test opens a Caller, which supplies resolved services,
 * a controllable clock and the warnings raised. The first test seeds rows, applies a listing twice
 * and checks each row's resulting state. The second test checks that bad arguments throw before
 * anything is written, and that entries the store cannot hold are skipped with a warning.
 */
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;
using TELTATRO.VideoProducerContext.Core.Media;

namespace TELTATRO.VideoProducerContext.DataAccess.MySQL.Tests;

public sealed class MediaOverlayTests(MariaDB database) : IClassFixture<MariaDB>
{
    private static readonly DateTimeOffset Modified = new DateTimeOffset(2026, 11, 1, 0, 0, 0, TimeSpan.Zero).AddTicks(9876543);

    [Fact]
    public async Task ApplyBringsTheBinInLineWithTheListing()
    {
        await using Caller caller = new(database);
        Guid owner = Guid.NewGuid();
        // Four seeded rows: one whose size will change, one that stays equal, one missing from the
        // listing, and one with no owner.
        foreach ((string path, string ownerKind, FileKind kind) in new[]
        {
            ("bin/changed.png", "storyboard", FileKind.Image), ("bin/same.png", "storyboard", FileKind.Image),
            ("bin/gone.png", "storyboard", FileKind.Image), ("bin/orphan.mp4", "", FileKind.Video)
        })
        {
            await caller.Get<IMediaItemCommands>().Save(new MediaItem
            {
                RelativePath = path, OwnerKind = ownerKind, OwnerID = ownerKind == "" ? Guid.Empty : owner, Kind = kind, SizeBytes = 10, DateModified = Modified
            });
        }

        List<FileEntry> listing =
        [
            new("bin/changed.png", 20, Modified), new("bin/same.png", 10, Modified), new("bin/orphan.mp4", 10, Modified),
            new(@"bin\new.mp3", 30, Modified)
        ];
        IMediaOverlayApply overlay = caller.Get<IMediaOverlayApply>();
        // This is the DateUpdated expected on rows that are written before the clock moves and
        // then left alone by Apply.
        DateTimeOffset saved = caller.Clock.GetUtcNow().AddTicks(-7);
        caller.Clock.Advance(TimeSpan.FromHours(1));
        // Four changes: changed.png is resized, gone.png is marked missing, orphan.mp4 is claimed,
        // and new.mp3 is added. same.png is untouched.
        Assert.Equal(4, await overlay.Apply("bin", "storyboard", owner, listing));
        caller.Clock.Advance(TimeSpan.FromHours(1));
        // The folder is given with a trailing backslash but must match "bin". Because the listing
        // is identical, nothing changes and no DateUpdated moves to the second hour.
        Assert.Equal(0, await overlay.Apply(@"bin\", "storyboard", owner, listing));

        Dictionary<string, MediaItem> rows = (await caller.Get<IMediaItemQueries>().UnderFolder("bin")).ToDictionary(item => item.RelativePath);
        Assert.Equal((20L, false, saved.AddHours(1)), (rows["bin/changed.png"].SizeBytes, rows["bin/changed.png"].IsMissing, rows["bin/changed.png"].DateUpdated));
        Assert.Equal(saved, rows["bin/same.png"].DateUpdated);
        Assert.Equal((true, saved.AddHours(1)), (rows["bin/gone.png"].IsMissing, rows["bin/gone.png"].DateUpdated));
        // The orphan row, seeded with an empty owner kind and Guid.Empty, now carries the bin's
        // owner.
        Assert.Equal(("storyboard", owner), (rows["bin/orphan.mp4"].OwnerKind, rows["bin/orphan.mp4"].OwnerID));
        MediaItem added = rows["bin/new.mp3"];
        // The kind comes from the .mp3 extension. DateModified is truncated to whole microseconds,
        // so ticks 9876543 become 9876540.
        Assert.Equal((FileKind.Audio, "storyboard", owner, 30L, Modified.AddTicks(-3)), (added.Kind, added.OwnerKind, added.OwnerID, added.SizeBytes, added.DateModified));
        Assert.Empty(caller.Warnings);
    }

    [Fact]
    public async Task ApplyRefusesOrSkipsWhatTheBinCannotHold()
    {
        await using Caller caller = new(database);
        IMediaOverlayApply overlay = caller.Get<IMediaOverlayApply>();
        IMediaItemQueries queries = caller.Get<IMediaItemQueries>();
        Guid owner = Guid.NewGuid();

        List<FileEntry> outside = [new("skip/a.png", 1, Modified), new("other/b.png", 1, Modified)];
        await Assert.ThrowsAsync<ArgumentException>(() => overlay.Apply("skip", "storyboard", owner, outside));
        Assert.Empty(await queries.UnderFolder("skip"));
        // A root folder and a blank owner kind are both refused.
        await Assert.ThrowsAsync<ArgumentException>(() => overlay.Apply("/", "storyboard", owner, []));
        await Assert.ThrowsAsync<ArgumentException>(() => overlay.Apply("skip", " ", owner, []));

        // café.png differs from cafe.png only by an accent, and the middle path exceeds 700
        // characters. Each is skipped with one warning rather than thrown.
        List<FileEntry> listing =
        [
            new("skip/cafe.png", 1, Modified), new("skip/café.png", 2, Modified), new("skip/" + new string('x', 700) + ".png", 3, Modified),
            new("skip/kept.png", 4, Modified)
        ];
        Assert.Equal(2, await overlay.Apply("skip", "storyboard", owner, listing));
        Assert.Equal(["skip/cafe.png", "skip/kept.png"], (await queries.UnderFolder("skip")).Select(item => item.RelativePath));
        Assert.Equal(2, caller.Warnings.Count);
    }
}
