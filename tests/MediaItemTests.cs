/*
 * Integration tests for the MySQL media item commands and queries. Each test runs against the
 * class's shared database through a fresh Caller. Every test saves its items under its own top
 * folder (save, find, set, take, rename, rebase, move) so the tests never read one another's rows,
 * and all items share one static owner id. The tests cover path normalization, what a re-save
 * keeps, the folder queries, the single-field setters, takes and style stamps, the rename rules,
 * rebase and moving references.
 */
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;

namespace TELTATRO.VideoProducerContext.DataAccess.MySQL.Tests;

public sealed class MediaItemTests(MariaDB database) : IClassFixture<MariaDB>
{
    /// <summary>
    /// One owner id serves the whole class, so ForOwner returns items from every test; the owner
    /// assertion filters to this test's paths for that reason.
    /// </summary>
    private static readonly Guid Owner = Guid.NewGuid();

    /// <summary>
    /// Saves each path as an image owned by a storyboard, one at a time, and returns the stored
    /// items in the given order with their ids and numbers.
    /// </summary>
    private static async Task<List<MediaItem>> Save(Caller caller, params string[] paths)
    {
        List<MediaItem> items = [];
        foreach (string path in paths)
        {
            items.Add(await caller.Get<IMediaItemCommands>().Save(new MediaItem { RelativePath = path, OwnerKind = "storyboard", OwnerID = Owner, Kind = FileKind.Image }));
        }

        return items;
    }

    private static IEnumerable<string> Paths(IEnumerable<MediaItem> items) => items.Select(item => item.RelativePath);

    [Fact]
    public async Task SaveKeepsNumberAndCreationAndDeleteRemoves()
    {
        await using Caller caller = new(database);
        // The backslashes come back as forward slashes, as the next assertion checks.
        MediaItem item = (await Save(caller, @"save\clips\a.png"))[0];
        Assert.NotEqual(Guid.Empty, item._id);
        Assert.Equal("save/clips/a.png", item.RelativePath);
        int number = item.Number;

        // Advancing one day before the re-save makes DateUpdated differ from DateCreated by
        // exactly one day.
        caller.Clock.Advance(TimeSpan.FromDays(1));
        // Number and DateCreated are overwritten to show that a re-save keeps the stored values:
        // the number read back is the first one, and the gap is one day, not measured from the
        // Unix epoch.
        item.Number = 0;
        item.DateCreated = DateTimeOffset.UnixEpoch;
        item.Caption = "again";
        await caller.Get<IMediaItemCommands>().Save(item);
        MediaItem read = (await caller.Get<IMediaItemQueries>().ByID(item._id))!;
        Assert.Equal((number, "again", "save/clips/a.png"), (read.Number, read.Caption, read.FriendlyID));
        Assert.Equal(TimeSpan.FromDays(1), read.DateUpdated - read.DateCreated);

        // A path made only of whitespace is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => caller.Get<IMediaItemCommands>().Save(new MediaItem { RelativePath = " " }));
        await caller.Get<IMediaItemCommands>().Delete(item._id);
        // Deleting an id that was never stored does not throw.
        await caller.Get<IMediaItemCommands>().Delete(Guid.NewGuid());
        Assert.Null(await caller.Get<IMediaItemQueries>().ByID(item._id));
    }

    [Fact]
    public async Task QueriesFindByIDPathOwnerAndFolder()
    {
        await using Caller caller = new(database);
        // The characters _ and % are wildcards in SQL LIKE patterns. The assertions below expect
        // UnderFolder to match them as plain characters and expect day10 not to count as inside
        // day1.
        List<MediaItem> items = await Save(caller, "find/day1/b.png", "find/day10/c.png", "find/day1/a.png", "find/d_y1/d.png", "find/d%y1/e.png");
        IMediaItemQueries queries = caller.Get<IMediaItemQueries>();

        Assert.Equal(items[0]._id, (await queries.ByID(items[0]._id))!._id);
        Assert.Equal(items[1]._id, (await queries.ByRelativePath(@"find\day10\c.png"))!._id);
        Assert.Null(await queries.ByRelativePath("find/none.png"));
        // Results come back sorted by path, whatever order they were saved in.
        Assert.Equal(["find/day1/a.png", "find/day1/b.png", "find/day10/c.png"],
            Paths(await queries.ForOwner("storyboard", Owner)).Where(path => path.StartsWith("find/day")));
        // Leading, trailing and back slashes in the folder are accepted, so "\find\day1\" finds
        // the same items as find/day1.
        Assert.Equal(["find/day1/a.png", "find/day1/b.png"], Paths(await queries.UnderFolder(@"\find\day1\")));
        Assert.Equal(["find/d_y1/d.png"], Paths(await queries.UnderFolder("find/d_y1")));
        Assert.Equal(["find/d%y1/e.png"], Paths(await queries.UnderFolder("find/d%y1")));
        // The root lists every item in the shared database, so it is checked only to contain this
        // test's items.
        Assert.Superset(Paths(items).ToHashSet(), Paths(await queries.UnderFolder("")).ToHashSet());
    }

    [Fact]
    public async Task SettersChangeOneFieldAndStampTheCaller()
    {
        await using Caller caller = new(database);
        // A second caller named editor, with a clock three hours ahead, makes the updater and the
        // update time differ from the creator's.
        await using Caller editor = new(database, "editor");
        editor.Clock.Advance(TimeSpan.FromHours(3));
        MediaItem item = (await Save(caller, "set/a.png"))[0];
        IMediaItemCommands commands = editor.Get<IMediaItemCommands>();
        IMediaItemQueries queries = editor.Get<IMediaItemQueries>();
        DateTimeOffset modified = new(2026, 1, 2, 3, 4, 5, TimeSpan.Zero);

        await commands.SetUsed(item._id, true);
        await commands.SetCaption(item._id, "caption");
        await editor.Get<IMediaItemFileStateCommands>().SetFileState(item._id, FileKind.Video, 42, modified, true);
        MediaItem read = (await queries.ByID(item._id))!;
        Assert.Equal((true, "caption", FileKind.Video, 42L, modified, true), (read.IsUsed, read.Caption, read.Kind, read.SizeBytes, read.DateModified, read.IsMissing));
        // The setters stamp UpdatedBy and DateUpdated from the editor, while CreatedBy stays the
        // caller that saved the item.
        Assert.Equal(("editor", item.DateCreated.AddHours(3), "tester"), (read.UpdatedBy, read.DateUpdated, read.CreatedBy));

        // A null caption reads back as an empty string, and a null size and date clear the stored
        // ones.
        await commands.SetCaption(item._id, null!);
        await editor.Get<IMediaItemFileStateCommands>().SetFileState(item._id, FileKind.Image, null, null, false);
        read = (await queries.ByID(item._id))!;
        Assert.Equal(("", null, null, false), (read.Caption, read.SizeBytes, read.DateModified, read.IsMissing));
        // Unlike Delete, a setter on an unknown id throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => commands.SetUsed(Guid.NewGuid(), true));
    }

    [Fact]
    public async Task TakesAndStyleStampsKeepWhatTheyDoNotChange()
    {
        await using Caller caller = new(database);
        List<MediaItem> items = await Save(caller, "take/a.png", "take/b.png");
        IMediaItemQueries queries = caller.Get<IMediaItemQueries>();
        IMediaTakeCommands takes = caller.Get<IMediaTakeCommands>();
        IMediaStyleStampCommands stamps = caller.Get<IMediaStyleStampCommands>();

        await takes.SetTake(items[0]._id, new MediaTake { WhatWasWrong = "blurred" });
        // SetTakeNote changes only the note of a take that already exists; on items[1], which has
        // no take, it throws.
        await takes.SetTakeNote(items[0]._id, "too dark");
        Assert.Equal("too dark", (await queries.ByID(items[0]._id))!.Take!.WhatWasWrong);
        await Assert.ThrowsAsync<InvalidOperationException>(() => takes.SetTakeNote(items[1]._id, "no take"));
        // Setting a null take clears it.
        await takes.SetTake(items[0]._id, null!);
        Assert.Null((await queries.ByID(items[0]._id))!.Take);

        // On an item with no stamp, SetMadeWith leaves a stamp holding only MadeWith, matching
        // what StyleStamps.WithMadeWith gives for a null stamp.
        await stamps.SetMadeWith(items[1]._id, "painter");
        Assert.Equal("painter", (await queries.ByID(items[1]._id))!.StyleStamp!.MadeWith);
        await stamps.SetStyleStamp(items[1]._id, new StyleStamp { MadeWith = "brush" });
        await stamps.SetMadeWith(items[1]._id, "pen");
        // Records compare by value, so this checks that the whole stamp equals one with MadeWith
        // "pen".
        Assert.Equal(new StyleStamp { MadeWith = "pen" }, (await queries.ByID(items[1]._id))!.StyleStamp);
    }

    [Fact]
    public async Task RenameFileStaysInsideItsFolder()
    {
        await using Caller caller = new(database);
        List<MediaItem> items = await Save(caller, "rename/a.png", "rename/taken.png");
        IMediaItemCommands commands = caller.Get<IMediaItemCommands>();

        // The new path is normalized the same way as on save, and the stored FriendlyID column
        // changes with it, as the raw SQL read checks.
        MediaItem renamed = await commands.RenameFile(items[0]._id, @"rename\b.png");
        Assert.Equal(("rename/b.png", "rename/b.png"), (renamed.RelativePath, renamed.FriendlyID));
        Assert.Equal("rename/b.png", (string?)await database.Scalar("SELECT `FriendlyID` FROM media_items WHERE `_id` = @id;", ("@id", items[0]._id)));

        // Each of these is refused: a path in another folder, a path another item already holds,
        // an empty path, a .. segment, a drive-rooted path, and one of more than 700 characters.
        foreach (string path in new[] { "other/b.png", "rename/taken.png", "", "rename/../b.png", "C:rename/b.png", "rename/" + new string('x', 700) })
        {
            await Assert.ThrowsAsync<ArgumentException>(() => commands.RenameFile(items[0]._id, path));
        }

        // None of the refused renames changed the stored path.
        Assert.Equal("rename/b.png", (await caller.Get<IMediaItemQueries>().ByID(items[0]._id))!.RelativePath);
    }

    [Fact]
    public async Task RebaseMovesOnlyTheFolder()
    {
        await using Caller caller = new(database);
        // rebase/older starts with the text "rebase/old" but is a different folder.
        await Save(caller, "rebase/old/a.png", "rebase/old/sub/b.png", "rebase/older/c.png");

        // Only the two items under rebase/old move, including the one in its subfolder, so the
        // count is 2.
        Assert.Equal(2, await caller.Get<IMediaItemCommands>().Rebase("rebase/old", "rebase/new"));

        Assert.Equal(["rebase/new/a.png", "rebase/new/sub/b.png", "rebase/older/c.png"], Paths(await caller.Get<IMediaItemQueries>().UnderFolder("rebase")));
        // An old folder of "/" is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => caller.Get<IMediaItemCommands>().Rebase("/", "rebase"));
    }

    [Fact]
    public async Task MoveReferencesRepointsKeyframesAndCarriesCaptionAndTake()
    {
        await using Caller caller = new(database);
        List<MediaItem> items = await Save(caller, "move/old.png", "move/new.png", "move/other.png");
        (MediaItem old, MediaItem replacement, MediaItem other) = (items[0], items[1], items[2]);
        IMediaItemCommands commands = caller.Get<IMediaItemCommands>();
        await commands.SetCaption(old._id, "the caption");
        await caller.Get<IMediaTakeCommands>().SetTake(old._id, new MediaTake { WhatWasWrong = "late" });
        // The storyboard names old in four fields across two keyframes and names other in one
        // field.
        Storyboard storyboard = await caller.Get<IStoryboardCommands>().Save(new Storyboard
        {
            Title = "References",
            Keyframes =
            [
                new Keyframe { ImageMediaItemID = old._id, EndImageMediaItemID = old._id, AssetMediaItemID = other._id },
                new Keyframe { CardImageMediaItemID = old._id, MadeFromMediaItemID = old._id }
            ]
        });

        // Four references name old: Image and EndImage on the first keyframe, Card and MadeFrom on
        // the second. AssetMediaItemID names other and is left alone.
        Assert.Equal(4, await commands.MoveReferences(old._id, replacement._id));

        List<Keyframe> keyframes = (await caller.Get<IStoryboardQueries>().ByID(storyboard._id))!.Keyframes;
        Assert.Equal((replacement._id, replacement._id, other._id), (keyframes[0].ImageMediaItemID, keyframes[0].EndImageMediaItemID, keyframes[0].AssetMediaItemID));
        Assert.Equal((replacement._id, replacement._id), (keyframes[1].CardImageMediaItemID, keyframes[1].MadeFromMediaItemID));
        MediaItem moved = (await caller.Get<IMediaItemQueries>().ByID(replacement._id))!;
        // The replacement had a blank caption and no take, so both carry over as MediaCarryOver.Of
        // decides: the caption is copied, and the take is moved and cleared from old.
        Assert.Equal(("the caption", "late"), (moved.Caption, moved.Take!.WhatWasWrong));
        Assert.Null((await caller.Get<IMediaItemQueries>().ByID(old._id))!.Take);
        // The copy saved before the move still names the old item, so saving it must not undo the move.
        await Assert.ThrowsAsync<StoryboardChangedException>(() => caller.Get<IStoryboardCommands>().Save(storyboard));
        // On the way back, old has its own caption "kept", so no caption carries; the take, now on
        // the replacement, moves back to old.
        await commands.SetCaption(old._id, "kept");
        Assert.Equal(4, await commands.MoveReferences(replacement._id, old._id));
        MediaItem back = (await caller.Get<IMediaItemQueries>().ByID(old._id))!;
        Assert.Equal(("kept", "late"), (back.Caption, back.Take!.WhatWasWrong));

        // Making other a video gives it a different kind from old, so a move between the two is
        // refused.
        await caller.Get<IMediaItemFileStateCommands>().SetFileState(other._id, FileKind.Video, null, null, false);
        await Assert.ThrowsAsync<ArgumentException>(() => commands.MoveReferences(old._id, other._id));
        // Moving references from an item onto itself is refused, and an unknown replacement id
        // throws KeyNotFoundException.
        await Assert.ThrowsAsync<ArgumentException>(() => commands.MoveReferences(old._id, old._id));
        await Assert.ThrowsAsync<KeyNotFoundException>(() => commands.MoveReferences(old._id, Guid.NewGuid()));
    }
}
