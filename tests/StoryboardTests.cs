/*
 * Integration tests for the MySQL storyboard store against the MariaDB fixture, covering
 * numbering, versioning, bin folders, keyframe sequencing, reading, and the title and bin
 * commands. Each test starts from commands.Save, then reads rows back through IStoryboardQueries
 * or raw SQL via database.Scalar. Versions act as optimistic concurrency checks: the storyboard
 * version rises on each successful write, so a copy read earlier is refused. Every refused save is
 * followed by a read showing that nothing was written.
 */
using System.Text.Json;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;

namespace TELTATRO.VideoProducerContext.DataAccess.MySQL.Tests;

public sealed class StoryboardTests(MariaDB database) : IClassFixture<MariaDB>
{
    /// <summary>
    /// Builds an unsaved storyboard with one keyframe per label, in the order given.
    /// </summary>
    private static Storyboard New(string title, params string[] labels) => new()
    {
        Title = title,
        Keyframes = [.. labels.Select(label => new Keyframe { Label = label })]
    };

    [Fact]
    public async Task SaveNewGetsNumberVersionAndDefaultBin()
    {
        await using Caller caller = new(database);
        IStoryboardCommands commands = caller.Get<IStoryboardCommands>();

        Storyboard saved = await commands.Save(New("Opening", "A", "B"));

        // A first save assigns Number and Version 1, and derives the default bin
        // "storyboards/SB-{Number}". Keyframes are numbered 1..n, with FriendlyID "KF-" plus
        // Sequence.
        Assert.True(saved.Number > 0);
        Assert.Equal(1, saved.Version);
        Assert.Equal($"storyboards/SB-{saved.Number}", saved.BinFolder);
        Assert.Equal([(1, 1, "KF-1"), (2, 1, "KF-2")], saved.Keyframes.Select(k => (k.Sequence, k.Version, k.FriendlyID)));
        Storyboard read = (await caller.Get<IStoryboardQueries>().ByID(saved._id))!;
        Assert.Equal((saved.Number, saved.BinFolder, 1, "tester"), (read.Number, read.BinFolder, read.Version, read.CreatedBy));
        // Stored times keep whole microseconds: ticks 638000000000001237 read back as
        // 638000000000001230.
        Assert.Equal(new DateTimeOffset(caller.Clock.GetUtcNow().UtcTicks / 10 * 10, TimeSpan.Zero), read.DateCreated);
        Assert.Equal(saved.FriendlyID, (string?)await database.Scalar("SELECT `FriendlyID` FROM storyboards WHERE `_id` = @id;", ("@id", saved._id)));

        Storyboard given = New("Given");
        // Backslashes become forward slashes and repeated separators collapse, so
        // @"bins\\given//one" is stored as "bins/given/one".
        given.BinFolder = @"bins\\given//one";
        Assert.Equal("bins/given/one", (await commands.Save(given)).BinFolder);

        Storyboard root = New("Root");
        root.BinFolder = "/";
        // A bin that normalizes to the root is refused, and no row is created.
        await Assert.ThrowsAsync<ArgumentException>(() => commands.Save(root));
        Assert.Null(await caller.Get<IStoryboardQueries>().ByID(root._id));
    }

    [Fact]
    public async Task SaveExistingKeepsWriteOnceColumnsAndReconcilesKeyframes()
    {
        await using Caller caller = new(database);
        IStoryboardCommands commands = caller.Get<IStoryboardCommands>();
        Storyboard saved = await commands.Save(New("Before", "keep", "change", "drop"));
        Keyframe dropped = saved.Keyframes[2];
        // Saving the marks raises the version to 2, so the edited copy below saves as version 3.
        saved.NextStepMarks = [new NextStepMark { KeyframeID = dropped._id }, new NextStepMark { KeyframeID = saved.Keyframes[0]._id }];
        saved = await commands.Save(saved);
        Storyboard copy = (await caller.Get<IStoryboardQueries>().ByID(saved._id))!;

        caller.Clock.Advance(TimeSpan.FromMinutes(5));
        copy.Title = "After";
        // Number, BinFolder and DateCreated are changed here but must keep their first-saved
        // values, while the title does change.
        copy.Number = 999;
        copy.BinFolder = "elsewhere";
        copy.DateCreated = DateTimeOffset.UnixEpoch;
        copy.Keyframes[1].Prompt = "changed";
        // Removing the third keyframe deletes its row and drops the NextStepMark that pointed at
        // it.
        copy.Keyframes.RemoveAt(2);
        copy.CreditLedger.Spends.Add(2.5m);
        Storyboard after = await commands.Save(copy);

        Storyboard read = (await caller.Get<IStoryboardQueries>().ByID(saved._id))!;
        Assert.Equal((saved.Number, saved.BinFolder, saved.DateCreated, 3, "After"),
            (read.Number, read.BinFolder, read.DateCreated, read.Version, read.Title));
        Assert.Equal(3, after.Version);
        // Only the keyframe whose prompt changed gets a new version. The untouched one stays at 1.
        Assert.Equal([("keep", 1), ("change", 2)], read.Keyframes.Select(k => (k.Label, k.Version)));
        Assert.Equal([saved.Keyframes[0]._id], read.NextStepMarks.Select(mark => mark.KeyframeID));
        Assert.Equal([2.5m], read.CreditLedger.Spends);
        Assert.Equal(0L, await database.Scalar("SELECT COUNT(*) FROM keyframes WHERE `_id` = @id;", ("@id", dropped._id)));
    }

    [Fact]
    public async Task SaveRefusesStaleCopiesAndTooLongTextAndWritesNothing()
    {
        await using Caller caller = new(database);
        IStoryboardCommands commands = caller.Get<IStoryboardCommands>();
        IStoryboardQueries queries = caller.Get<IStoryboardQueries>();
        Storyboard saved = await commands.Save(New("Stale", "A"));
        Storyboard stale = (await queries.ByID(saved._id))!;
        Storyboard fresh = (await queries.ByID(saved._id))!;
        fresh.Keyframes[0].Prompt = "first edit";
        await commands.Save(fresh);
        // Saving an empty credit ledger leaves the column SQL NULL rather than an empty value.
        Assert.Equal(DBNull.Value, await database.Scalar("SELECT `CreditLedger` FROM storyboards WHERE `_id` = @id;", ("@id", saved._id)));

        stale.Title = "lost";
        // stale was read at version 1 after fresh had already saved version 2, so this save is
        // refused.
        await Assert.ThrowsAsync<StoryboardChangedException>(() => commands.Save(stale));

        Storyboard staleKeyframe = (await queries.ByID(saved._id))!;
        // Winding the keyframe version back makes only the keyframe stale. The error names the
        // shot by its label.
        staleKeyframe.Keyframes[0].Version = 1;
        staleKeyframe.Keyframes[0].Prompt = "second edit";
        StoryboardChangedException changed = await Assert.ThrowsAsync<StoryboardChangedException>(() => commands.Save(staleKeyframe));
        Assert.Contains("Shot A changed", changed.Message);

        Storyboard tooLong = (await queries.ByID(saved._id))!;
        // A 501-character title is over the limit and is refused before anything is written.
        tooLong.Title = new string('t', 501);
        await Assert.ThrowsAsync<StoryboardTextTooLongException>(() => commands.Save(tooLong));

        Storyboard read = (await queries.ByID(saved._id))!;
        // Only the first edit survives: title, storyboard version and keyframe version all show
        // the state after that save.
        Assert.Equal(("Stale", 2, "first edit", 2), (read.Title, read.Version, read.Keyframes[0].Prompt, read.Keyframes[0].Version));
    }

    [Fact]
    public async Task ReadGivesEveryColumnAsSavedInOrder()
    {
        await using Caller caller = new(database);
        IStoryboardQueries queries = caller.Get<IStoryboardQueries>();
        Storyboard first = await caller.Get<IStoryboardCommands>().Save(New("First", "A"));
        Keyframe full = new()
        {
            Label = "Full", SceneNumber = 4, Prompt = "p", Motion = "m", CameraMovement = "c", Transition = "t",
            DurationSeconds = 2.75, Notes = "n", ImageMediaItemID = Guid.NewGuid(), ShotType = "wide", Angle = "low",
            Source = KeyframeSource.Uploaded, SourceReference = "r", CueIn = "in", CueOut = "out", Narration = "say",
            Why = "why", Overlay = "o", Status = KeyframeStatus.Approved, StoryLine = StoryLine.Cutaway,
            AssetMediaItemID = Guid.NewGuid(), Characters = [new()], NoOneOnScreen = true, LocationID = Guid.NewGuid(),
            Making = KeyframeMaking.Clip, Title = "title", Lighting = "l", Mood = "calm", LocationViewID = Guid.NewGuid(),
            EndImageMediaItemID = Guid.NewGuid(), VideoMadeWith = "tool", WithAudio = true, ClipQuality = ClipQuality.High,
            CardImageMediaItemID = Guid.NewGuid(), MadeFromKeyframeID = Guid.NewGuid(), MadeFromMediaItemID = Guid.NewGuid(),
            ChangeFromSource = "cfs", Props = [new(), new()], Captions = "cc", TransitionIn = "ti", MusicHitSeconds = 1.5,
            MusicHitNote = "drum"
        };
        Storyboard second = New("Second", "B");
        second.Keyframes.Insert(0, full);
        second.AnimaticApproval = new AnimaticApproval { Version = 2 };
        second.AnimaticBuiltVersion = 3;
        second = await caller.Get<IStoryboardCommands>().Save(second);

        // Lookup by bin tolerates leading and trailing slashes and backslashes, and the full JSON
        // comparison shows every keyframe field survives the round trip.
        Storyboard read = (await queries.ByBinFolder("/" + second.BinFolder.Replace('/', '\\') + "/"))!;
        Assert.Equal(JsonSerializer.Serialize(second), JsonSerializer.Serialize(read));
        Assert.Equal(["Full", "B"], read.Keyframes.Select(k => k.Label));
        Assert.Null(await queries.ByBinFolder("//"));
        Assert.Null(await queries.ByID(Guid.NewGuid()));
        List<int> numbers = [.. (await queries.All()).Select(s => s.Number)];
        // All() lists the storyboard saved later before the earlier one.
        Assert.True(numbers.IndexOf(second.Number) < numbers.IndexOf(first.Number));
        Assert.Empty(caller.Warnings);

        // CharacterSheets gets unparseable JSON, and BasePrompt gets an approval with Version 0
        // and a built version as a string. Each bad value reads back as empty or null and adds one
        // warning, for three in total.
        await database.Scalar("UPDATE storyboards SET `CharacterSheets` = '[{', `BasePrompt` = @prompt WHERE `_id` = @id;",
            ("@prompt", """{"AnimaticApproval":{"Version":0},"AnimaticBuiltVersion":"3"}"""), ("@id", first._id));
        Storyboard broken = (await queries.ByID(first._id))!;
        Assert.Equal((0, null, null), (broken.CharacterSheets.Count, broken.AnimaticApproval, broken.AnimaticBuiltVersion));
        Assert.Equal(3, caller.Warnings.Count);
    }

    [Fact]
    public async Task SaveKeyframeAppendsAndRaisesTheStoryboardVersion()
    {
        await using Caller caller = new(database);
        IStoryboardCommands commands = caller.Get<IStoryboardCommands>();
        Storyboard saved = await commands.Save(New("Keyframes", "A", "B"));

        // A keyframe with no id is appended after the existing two as Sequence 3, version 1, and
        // the storyboard version rises to 2.
        Keyframe added = await commands.SaveKeyframe(new Keyframe { StoryboardID = saved._id, Label = "C" });

        Assert.Equal((3, 1), (added.Sequence, added.Version));
        Storyboard read = (await caller.Get<IStoryboardQueries>().ByID(saved._id))!;
        Assert.Equal((2, "C"), (read.Version, read.Keyframes[2].Label));
        await Assert.ThrowsAsync<KeyNotFoundException>(() => commands.SaveKeyframe(new Keyframe { StoryboardID = Guid.NewGuid() }));
        Keyframe tooLong = new() { StoryboardID = saved._id, VideoMadeWith = new string('v', 256) };
        await Assert.ThrowsAsync<StoryboardTextTooLongException>(() => commands.SaveKeyframe(tooLong));
        Assert.Equal(2, (await caller.Get<IStoryboardQueries>().ByID(saved._id))!.Version);
        Assert.Equal(3L, await database.Scalar("SELECT COUNT(*) FROM keyframes WHERE `StoryboardID` = @id;", ("@id", saved._id)));

        // This copy still holds Sequence 1, but the move shifted that keyframe to 2. The save
        // reports the stored Sequence, and every FriendlyID still matches its Sequence.
        Keyframe readBeforeMove = read.Keyframes[0];
        await commands.MoveKeyframe(added._id, 0);
        readBeforeMove.Notes = "saved alone";
        Assert.Equal(2, (await commands.SaveKeyframe(readBeforeMove)).Sequence);
        Assert.Equal(0L, await database.Scalar(
            "SELECT COUNT(*) FROM keyframes WHERE `StoryboardID` = @id AND `FriendlyID` <> CONCAT('KF-', `Sequence`);", ("@id", saved._id)));
    }

    [Fact]
    public async Task MoveKeyframeRenumbersSiblingsAndClamps()
    {
        await using Caller caller = new(database);
        IStoryboardCommands commands = caller.Get<IStoryboardCommands>();
        IStoryboardQueries queries = caller.Get<IStoryboardQueries>();
        Storyboard saved = await commands.Save(New("Move", "A", "B", "C"));

        // Moving C to index 0 renumbers all three siblings and raises the storyboard version once.
        await commands.MoveKeyframe(saved.Keyframes[2]._id, 0);
        Storyboard read = (await queries.ByID(saved._id))!;
        Assert.Equal([("C", 1, "KF-1"), ("A", 2, "KF-2"), ("B", 3, "KF-3")], read.Keyframes.Select(k => (k.Label, k.Sequence, k.FriendlyID)));
        Assert.Equal(2, read.Version);
        // Index 10 clamps to the end, giving A, B, C. Index -2 then clamps to the start, moving B
        // first.
        await commands.MoveKeyframe(saved.Keyframes[2]._id, 10);
        await commands.MoveKeyframe(saved.Keyframes[1]._id, -2);
        Assert.Equal(["B", "A", "C"], (await queries.ByID(saved._id))!.Keyframes.Select(k => k.Label));
        await Assert.ThrowsAsync<KeyNotFoundException>(() => commands.MoveKeyframe(Guid.NewGuid(), 0));
    }

    [Fact]
    public async Task DeleteRemovesTheStoryboardWithItsKeyframes()
    {
        await using Caller caller = new(database);
        Storyboard saved = await caller.Get<IStoryboardCommands>().Save(New("Delete", "A", "B"));

        await caller.Get<IStoryboardCommands>().Delete(saved._id);

        Assert.Null(await caller.Get<IStoryboardQueries>().ByID(saved._id));
        Assert.Equal(0L, await database.Scalar("SELECT COUNT(*) FROM keyframes WHERE `StoryboardID` = @id;", ("@id", saved._id)));
    }

    [Fact]
    public async Task RenameNeedsTheExactStoredTitle()
    {
        await using Caller caller = new(database);
        IStoryboardTitleCommands titles = caller.Get<IStoryboardTitleCommands>();
        Storyboard saved = await caller.Get<IStoryboardCommands>().Save(New("Title"));

        Storyboard stale = (await caller.Get<IStoryboardQueries>().ByID(saved._id))!;

        // The expected old title is matched case-sensitively, so "title" fails and "Title"
        // succeeds.
        Assert.False(await titles.Rename(saved._id, "title", "Lower"));
        Assert.True(await titles.Rename(saved._id, "Title", "Renamed"));
        Assert.Equal("Renamed", (await caller.Get<IStoryboardQueries>().ByID(saved._id))!.Title);

        // A copy read before the rename must not put the old title back.
        await Assert.ThrowsAsync<StoryboardChangedException>(() => caller.Get<IStoryboardCommands>().Save(stale));
        Assert.Equal("Renamed", (await caller.Get<IStoryboardQueries>().ByID(saved._id))!.Title);
    }

    [Fact]
    public async Task MoveBinMovesItsMediaItemsOnlyOnAByteWiseMatch()
    {
        await using Caller caller = new(database);
        IStoryboardBinCommands bins = caller.Get<IStoryboardBinCommands>();
        Storyboard saved = New("Bin");
        saved.BinFolder = "MoveBin/Old";
        saved = await caller.Get<IStoryboardCommands>().Save(saved);
        foreach (string path in new[] { "MoveBin/Old/a.png", "MoveBin/Old/sub/b.png", "MoveBin/Older/c.png" })
        {
            await caller.Get<IMediaItemCommands>().Save(new MediaItem { RelativePath = path, OwnerKind = "storyboard", OwnerID = saved._id });
        }

        // The old folder must match byte for byte, so "MoveBin/old" moves nothing.
        Assert.Equal(0, await bins.MoveBin(saved._id, "MoveBin/old", "MoveBin/New"));
        Assert.Equal(3, await bins.MoveBin(saved._id, "MoveBin/Old", @"MoveBin\New"));

        Assert.Equal("MoveBin/New", (await caller.Get<IStoryboardQueries>().ByID(saved._id))!.BinFolder);
        IReadOnlyList<MediaItem> items = await caller.Get<IMediaItemQueries>().UnderFolder("MoveBin");
        // Older/c.png starts with the same text as Old but lies in another folder, so it stays
        // where it is.
        Assert.Equal(["MoveBin/New/a.png", "MoveBin/New/sub/b.png", "MoveBin/Older/c.png"], items.Select(item => item.RelativePath));
        // Each moved media item's FriendlyID column follows its new relative path.
        Assert.Equal(items.Select(item => item.RelativePath), await FriendlyIDs(items));
        await Assert.ThrowsAsync<ArgumentException>(() => bins.MoveBin(saved._id, "MoveBin/New", ""));
    }

    /// <summary>
    /// Reads the FriendlyID column of each item with one query per item, keeping the input order.
    /// </summary>
    private async Task<List<string>> FriendlyIDs(IEnumerable<MediaItem> items)
    {
        List<string> ids = [];
        foreach (MediaItem item in items)
        {
            ids.Add((string)(await database.Scalar("SELECT `FriendlyID` FROM media_items WHERE `_id` = @id;", ("@id", item._id)))!);
        }

        return ids;
    }
}
