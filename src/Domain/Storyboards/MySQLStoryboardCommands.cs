using TELTATRO.Data.Core;
using TELTATRO.FilesContext.Core.Keys;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.DataAccess.MySQL.Domain.MediaItems;
using TELTATRO.VideoProducerContext.DataAccess.MySQL.Persistence;
using MySqlConnector;

namespace TELTATRO.VideoProducerContext.DataAccess.MySQL.Domain.Storyboards;

/// <summary>
/// MySQL write-side persistence for storyboards.
/// <para>
/// Every save bumps the per-storyboard <c>Version</c> counter. The storyboard save,
/// per-keyframe saves, keyframe moves and renames all raise the same counter, so a stale copy of
/// the storyboard is detected on its next save.
/// </para>
/// <para>
/// Storyboard save writes top-level columns plus the embedded aggregates: character sheets,
/// locations, scenes, next-step marks, props and the credit ledger. Keyframes live in their
/// own table with their own surface (<see cref="SaveKeyframe"/>/<see cref="MoveKeyframe"/>).
/// </para>
/// </summary>
public sealed class MySQLStoryboardCommands : IStoryboardCommands, IStoryboardTitleCommands, IStoryboardBinCommands
{
    private readonly MySQLConnectionSource _connections;
    private readonly IVideoProducerCaller _caller;
    private readonly TimeProvider _clock;

    public MySQLStoryboardCommands(MySQLConnectionSource connections, IVideoProducerCaller caller, TimeProvider clock)
    {
        _connections = connections;
        _caller = caller;
        _clock = clock;
    }

    /// <inheritdoc />
    public async Task<Storyboard> Save(Storyboard storyboard, CancellationToken token = default)
    {
        // The time is taken once, so on insert DateCreated and DateUpdated are equal.
        DateTimeOffset now = Now();

        if (storyboard._id == Guid.Empty)
        {
            storyboard._id = Guid.NewGuid();
        }

        await using MySqlConnection connection = await _connections.Open(token);
        await using MySqlTransaction transaction = await connection.BeginTransactionAsync(token);

        // The existing row (locked for the rest of the transaction) supplies the columns that
        // are written once and the version this save must match.
        (int number, string binFolder, DateTimeOffset dateCreated, string createdBy, int version)? existing =
            await ReadWriteOnceColumns(connection, transaction, storyboard._id, token);

        // The row is locked FOR UPDATE, so this check and the Version condition in Update see the
        // same value. A mismatch throws before anything is written, and the uncommitted
        // transaction rolls back on dispose.
        if (existing is not null && existing.Value.version != storyboard.Version)
        {
            // Another writer got there first. Bumping over it would let this caller's edits
            // clobber the other's quietly.
            throw new StoryboardChangedException();
        }

        // A new storyboard without a bin gets a placeholder folder; the real default needs
        // the number the insert below allocates.
        storyboard.DateUpdated = now;
        storyboard.UpdatedBy = _caller.Name;

        bool needsDefaultBin = false;

        // A caller-supplied id with no stored row is inserted as a new storyboard.
        if (existing is null)
        {
            storyboard.DateCreated = now;
            storyboard.CreatedBy = _caller.Name;
            needsDefaultBin = string.IsNullOrWhiteSpace(storyboard.BinFolder);
            // The placeholder embeds the id as 32 hex digits, so two pending inserts never share a
            // folder. A supplied bin is normalized, and the store root is refused.
            storyboard.BinFolder = needsDefaultBin
                ? "pending/" + storyboard._id.ToString("N")
                : RequireBinFolder(storyboard.BinFolder);
        }
        else
        {
            // Write-once columns come from the stored row, so on update whatever the caller put in
            // Number, BinFolder, DateCreated or CreatedBy is discarded. The bin changes only
            // through MoveBin.
            storyboard.Number = existing.Value.number;
            storyboard.BinFolder = existing.Value.binFolder;
            storyboard.DateCreated = existing.Value.dateCreated;
            storyboard.CreatedBy = existing.Value.createdBy;
        }

        NextStepMarks.Prune(storyboard);
        PrepareChildren(storyboard);

        if (existing is null)
        {
            await Insert(connection, transaction, storyboard, needsDefaultBin, token);
        }
        else
        {
            await Update(connection, transaction, storyboard, token);
        }

        // Reconcile the keyframe rows with the aggregate.
        Dictionary<Guid, StoredKeyframe> storedKeyframes = existing is null
            ? []
            : await MySQLKeyframeTable.ReadForWrite(
                connection, transaction, "`StoryboardID` = @storyboardID", ("@storyboardID", storyboard._id), token);

        // Sequence follows the aggregate's list order; each keyframe's version is decided
        // against its stored row.
        List<int> versions = [.. storyboard.Keyframes.Select(keyframe => MySQLKeyframeTable.VersionToWrite(
            keyframe,
            storedKeyframes.GetValueOrDefault(keyframe._id)))];

        // Rows dropped from the aggregate are deleted before the upserts. The versions above were
        // computed from rows read before any of these writes.
        await DeleteKeyframesNotIn(connection, transaction, storyboard._id, storyboard.Keyframes.Select(keyframe => keyframe._id), token);

        for (int index = 0; index < versions.Count; index++)
        {
            // Here the aggregate's list order decides, so updates also rewrite Sequence.
            // SaveKeyframe passes false instead.
            await UpsertKeyframe(connection, transaction, storyboard.Keyframes[index], versions[index],
                writesSequenceOnUpdate: true, token);
        }

        await transaction.CommitAsync(token);

        // Committed: report what landed.
        for (int index = 0; index < versions.Count; index++)
        {
            // Versions are set only after commit, so a failed save leaves the caller's keyframe
            // versions as they were read.
            storyboard.Keyframes[index].Version = versions[index];
        }

        // A new row is inserted with Version 1, and an update raises the read version by exactly
        // one in the same statement that checks it, so this mirrors the stored value.
        storyboard.Version = existing is null ? 1 : existing.Value.version + 1;

        return storyboard;
    }

    /// <inheritdoc />
    public async Task<Keyframe> SaveKeyframe(Keyframe keyframe, CancellationToken token = default)
    {
        if (keyframe._id == Guid.Empty)
        {
            keyframe._id = Guid.NewGuid();
        }

        await using MySqlConnection connection = await _connections.Open(token);
        await using MySqlTransaction transaction = await connection.BeginTransactionAsync(token);

        // A keyframe save raises the storyboard's Version: one counter for all storyboard writes.
        await LockStoryboardAndRaiseVersion(connection, transaction, keyframe.StoryboardID, token);

        // The storyboard row is already locked with its Version raised, so concurrent writers of
        // this storyboard wait until this transaction ends.
        Dictionary<Guid, StoredKeyframe> storedKeyframes = await MySQLKeyframeTable.ReadForWrite(
            connection, transaction, "`_id` = @id", ("@id", keyframe._id), token);

        // This save operates only on this keyframe.
        int version = MySQLKeyframeTable.VersionToWrite(
            keyframe,
            storedKeyframes.GetValueOrDefault(keyframe._id));

        // A keyframe without a sequence appends.
        if (keyframe.Sequence <= 0)
        {
            // COALESCE covers a storyboard with no keyframes, which gets Sequence 1. Siblings at
            // 1..4 give 5.
            await using MySqlCommand next = new("SELECT COALESCE(MAX(`Sequence`), 0) + 1 FROM keyframes WHERE `StoryboardID` = @storyboardID;", connection, transaction);
            next.Parameters.AddWithValue("@storyboardID", keyframe.StoryboardID);
            keyframe.Sequence = Convert.ToInt32(await next.ExecuteScalarAsync(token));
        }

        await UpsertKeyframe(connection, transaction, keyframe, version, writesSequenceOnUpdate: false, token);

        // Report where the keyframe now stands in the sibling sequence.
        await using (MySqlCommand sequence = new("SELECT `Sequence` FROM keyframes WHERE `_id` = @id;", connection, transaction))
        {
            sequence.Parameters.AddWithValue("@id", keyframe._id);
            // An update that does not write Sequence can leave a stored value that differs from
            // the one on the keyframe, so the row is read back rather than trusted.
            keyframe.Sequence = Convert.ToInt32(await sequence.ExecuteScalarAsync(token));
        }

        await transaction.CommitAsync(token);

        // The version is set only after commit, so a failed save leaves the keyframe's version as
        // it was read.
        keyframe.Version = version;

        return keyframe;
    }

    /// <inheritdoc />
    public async Task MoveKeyframe(Guid keyframeID, int newIndex, CancellationToken token = default)
    {
        await using MySqlConnection connection = await _connections.Open(token);
        await using MySqlTransaction transaction = await connection.BeginTransactionAsync(token);

        // The storyboard comes from the keyframe row itself.
        Guid storyboardID;

        await using (MySqlCommand lookup = new("SELECT `StoryboardID` FROM keyframes WHERE `_id` = @id;", connection, transaction))
        {
            lookup.Parameters.AddWithValue("@id", keyframeID);

            object? result = await lookup.ExecuteScalarAsync(token);

            if (result is null)
            {
                throw new KeyNotFoundException($"No keyframe with id {keyframeID} exists.");
            }

            storyboardID = Guid.Parse(result.ToString()!);
        }

        // Raising the storyboard's Version here makes any copy of the storyboard read before this
        // move fail its next Save.
        await LockStoryboardAndRaiseVersion(connection, transaction, storyboardID, token);

        // Current order: by Sequence, with _id only to break ties between identical values.
        List<Guid> ids = [];

        await using (MySqlCommand order = new(
            "SELECT `_id` FROM keyframes WHERE `StoryboardID` = @storyboardID ORDER BY `Sequence`, `_id`;",
            connection, transaction))
        {
            order.Parameters.AddWithValue("@storyboardID", storyboardID);

            await using MySqlDataReader reader = await order.ExecuteReaderAsync(token);

            while (await reader.ReadAsync(token))
            {
                ids.Add(reader.GetGuid(0));
            }
        }

        ids.Remove(keyframeID);
        // Out-of-range indexes clamp instead of throwing. With four keyframes the list holds three
        // after the removal, so -2 puts the keyframe first and 10 puts it last, at index 3.
        ids.Insert(Math.Clamp(newIndex, 0, ids.Count), keyframeID);

        // The friendly ID mirrors Sequence, so both are rewritten together.
        for (int index = 0; index < ids.Count; index++)
        {
            // Every sibling is renumbered 1..n, which closes gaps and ties left by earlier writes.
            // Moving D to index 0 in A,B,C,D gives D=1, A=2, B=3, C=4, and each FriendlyID is
            // recomputed from its new Sequence.
            await using MySqlCommand refit = new(
                "UPDATE keyframes SET `Sequence` = @sequence, `FriendlyID` = @friendlyID WHERE `_id` = @id;",
                connection, transaction);
            refit.Parameters.AddWithValue("@sequence", index + 1);
            refit.Parameters.AddWithValue("@friendlyID", MySQLKeyframeTable.FriendlyIDAt(index + 1));
            refit.Parameters.AddWithValue("@id", ids[index]);
            await refit.ExecuteNonQueryAsync(token);
        }

        await transaction.CommitAsync(token);
    }

    /// <inheritdoc />
    public async Task Delete(Guid id, CancellationToken token = default)
    {
        await using MySqlConnection connection = await _connections.Open(token);
        await using MySqlTransaction transaction = await connection.BeginTransactionAsync(token);

        // Keyframe rows go first, then the storyboard row.
        foreach ((string table, string column) in new[] { ("keyframes", "StoryboardID"), ("storyboards", "_id") })
        {
            // Table and column come only from the fixed pairs above, and the id is bound as a
            // parameter. An unknown id deletes nothing and does not throw.
            await using MySqlCommand command = new($"DELETE FROM {table} WHERE `{column}` = @id;", connection, transaction);
            command.Parameters.AddWithValue("@id", id);
            await command.ExecuteNonQueryAsync(token);
        }

        await transaction.CommitAsync(token);
    }

    /// <inheritdoc />
    public async Task<bool> Rename(Guid storyboardID, string expectedTitle, string newTitle, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(expectedTitle);
        ArgumentNullException.ThrowIfNull(newTitle);

        await using MySqlConnection connection = await _connections.Open(token);

        // One statement compares and writes. The title compares byte-wise (BINARY), so the
        // expected title must match exactly, not just under a case-insensitive collation.
        await using MySqlCommand command = new(
            "UPDATE storyboards SET `Title` = @newTitle, `DateUpdated` = @dateUpdated, `UpdatedBy` = @updatedBy, `Version` = `Version` + 1\n" +
            "            WHERE `_id` = @id AND CAST(`Title` AS BINARY) = CAST(@expectedTitle AS BINARY);",
            connection);

        command.Parameters.AddWithValue("@newTitle", newTitle);
        command.Parameters.AddWithValue("@dateUpdated", MySQLTimes.ToStored(Now()));
        command.Parameters.AddWithValue("@updatedBy", _caller.Name);
        command.Parameters.AddWithValue("@id", storyboardID);
        command.Parameters.AddWithValue("@expectedTitle", expectedTitle);

        // This is a single statement, so the compare and the write are atomic without a
        // transaction.
        int changed = await command.ExecuteNonQueryAsync(token);

        // The result is false when the id is unknown or the stored title differs. A rename raises
        // Version, so a copy read before it fails its next Save instead of restoring the old title.
        return changed > 0;
    }

    /// <inheritdoc />
    public async Task<int> MoveBin(Guid storyboardID, string oldBin, string newBin, CancellationToken token = default)
    {
        // Both paths are normalized first, so the byte-wise comparison below runs against the same
        // normalized form this class stores.
        string oldFolder = RequireBinFolder(oldBin);
        string newFolder = RequireBinFolder(newBin);
        DateTimeOffset now = Now();

        await using MySqlConnection connection = await _connections.Open(token);
        await using MySqlTransaction transaction = await connection.BeginTransactionAsync(token);

        await using MySqlCommand command = new(
            "UPDATE storyboards SET `BinFolder` = @newBin, `DateUpdated` = @dateUpdated, `UpdatedBy` = @updatedBy\n" +
            "            WHERE `_id` = @id AND CAST(`BinFolder` AS BINARY) = CAST(@oldBin AS BINARY);",
            connection,
            transaction);

        command.Parameters.AddWithValue("@newBin", newFolder);
        command.Parameters.AddWithValue("@dateUpdated", MySQLTimes.ToStored(now));
        command.Parameters.AddWithValue("@updatedBy", _caller.Name);
        command.Parameters.AddWithValue("@id", storyboardID);
        command.Parameters.AddWithValue("@oldBin", oldFolder);

        int changed = await command.ExecuteNonQueryAsync(token);

        // No row matched, because the id is unknown or the stored bin differs byte-wise from
        // oldBin. Nothing is committed and media items are not touched.
        if (changed == 0)
        {
            return 0;
        }

        // The members of a storyboard's own bin are that storyboard's media items: the same
        // rebase, on the same folders, in the same transaction.
        changed += await MySQLMediaItemTable.RebaseFolder(
            connection,
            transaction,
            oldFolder,
            newFolder,
            exactCase: true,
            callerName: _caller.Name,
            now,
            token);

        await transaction.CommitAsync(token);

        // The count is one for the storyboard row plus one for each rebased media item row, so a
        // bin holding seven items returns 8.
        return changed;
    }

    /// <summary>This backend's clock, at stored precision (<see cref="MySQLTimes"/>).</summary>
    private DateTimeOffset Now() => MySQLTimes.AsStored(_clock.GetUtcNow())!.Value;

    /// <summary>
    /// A storyboard's <c>BinFolder</c> as a plain relative path. The store root itself is
    /// refused rather than silently substituted.
    /// </summary>
    private static string RequireBinFolder(string binFolder)
    {
        string normalized = FileKeys.RequirePlainRelativePath(binFolder, nameof(binFolder));

        // An empty normalized path means the store root.
        if (normalized.Length == 0)
        {
            throw new ArgumentException(
                "A storyboard's bin must be a folder below the store root, not the root itself.",
                nameof(binFolder));
        }

        return normalized;
    }

    /// <summary>
    /// Mints missing Ids on the embedded entities and assigns each keyframe its storyboard
    /// back-reference and list-order Sequence.
    /// </summary>
    private static void PrepareChildren(Storyboard storyboard)
    {
        foreach (CharacterSheet sheet in storyboard.CharacterSheets)
        {
            Mint(sheet);

            foreach (CharacterVariant variant in sheet.Variants)
            {
                Mint(variant);
            }
        }

        foreach (Prop prop in storyboard.Props)
        {
            Mint(prop);

            foreach (PropState state in prop.States)
            {
                Mint(state);
            }
        }

        foreach (Location location in storyboard.Locations)
        {
            Mint(location);

            foreach (LocationView view in location.Views)
            {
                Mint(view);
            }
        }

        foreach (Scene scene in storyboard.Scenes)
        {
            Mint(scene);
        }

        foreach (NextStepMark mark in storyboard.NextStepMarks)
        {
            Mint(mark);
        }

        for (int index = 0; index < storyboard.Keyframes.Count; index++)
        {
            Keyframe keyframe = storyboard.Keyframes[index];

            Mint(keyframe);
            keyframe.StoryboardID = storyboard._id;
            // Sequence is the 1-based list position, so three keyframes get 1, 2 and 3.
            keyframe.Sequence = index + 1;
        }
    }

    private static void Mint(PersistableEntity entity)
    {
        if (entity._id == Guid.Empty)
        {
            entity._id = Guid.NewGuid();
        }
    }

    private static async Task Insert(MySqlConnection connection, MySqlTransaction transaction, Storyboard storyboard, bool needsDefaultBin, CancellationToken token)
    {
        await using MySqlCommand command = new(
            "INSERT INTO storyboards (`_id`, `Title`, `BinFolder`, `BasePrompt`, `CharacterSheets`, `Locations`, `Scenes`, `NextStepMarks`, " +
            "`Props`, `CreditLedger`, `DateCreated`, `CreatedBy`, `DateUpdated`, `UpdatedBy`, `Version`)\n" +
            "            VALUES (@id, @title, @binFolder, @basePrompt, @characterSheets, @locations, @scenes, @nextStepMarks, " +
            "@props, @creditLedger, @dateCreated, @createdBy, @dateUpdated, @updatedBy, 1);",
            connection,
            transaction);

        command.Parameters.AddWithValue("@id", storyboard._id);
        command.Parameters.AddWithValue("@binFolder", storyboard.BinFolder);

        AddContent(command, storyboard);

        command.Parameters.AddWithValue("@dateCreated", MySQLTimes.ToStored(storyboard.DateCreated));
        command.Parameters.AddWithValue("@createdBy", storyboard.CreatedBy);
        command.Parameters.AddWithValue("@dateUpdated", MySQLTimes.ToStored(storyboard.DateUpdated));
        command.Parameters.AddWithValue("@updatedBy", storyboard.UpdatedBy);

        await command.ExecuteNonQueryAsync(token);

        // The storyboard's number is allocated by MySQL on insert.
        storyboard.Number = checked((int)command.LastInsertedId);

        // An empty bin was given the pending placeholder above; now that the number exists,
        // the default bin replaces it.
        if (needsDefaultBin)
        {
            storyboard.BinFolder = StoryboardBins.Default(storyboard);
        }

        // FriendlyID is written in this second statement, after Number has been set on the
        // aggregate. BinFolder is rewritten even when it is unchanged.
        await using MySqlCommand friendly = new("UPDATE storyboards SET `FriendlyID` = @friendlyID, `BinFolder` = @binFolder WHERE `_id` = @id;", connection, transaction);
        friendly.Parameters.AddWithValue("@friendlyID", storyboard.FriendlyID);
        friendly.Parameters.AddWithValue("@binFolder", storyboard.BinFolder);
        friendly.Parameters.AddWithValue("@id", storyboard._id);
        await friendly.ExecuteNonQueryAsync(token);
    }

    private static async Task Update(MySqlConnection connection, MySqlTransaction transaction, Storyboard storyboard, CancellationToken token)
    {
        await using MySqlCommand command = new(
            "UPDATE storyboards SET `Title` = @title, `BasePrompt` = @basePrompt, `CharacterSheets` = @characterSheets, `Locations` = @locations, `Scenes` = @scenes, `NextStepMarks` = @nextStepMarks, "
            + "`Props` = @props, `CreditLedger` = @creditLedger,\n"
            + "                `DateUpdated` = @dateUpdated, `UpdatedBy` = @updatedBy, `Version` = `Version` + 1\n"
            + "            WHERE `_id` = @id AND `Version` = @readVersion;",
            connection,
            transaction);

        command.Parameters.AddWithValue("@id", storyboard._id);
        command.Parameters.AddWithValue("@readVersion", storyboard.Version);

        AddContent(command, storyboard);

        command.Parameters.AddWithValue("@dateUpdated", MySQLTimes.ToStored(storyboard.DateUpdated));
        command.Parameters.AddWithValue("@updatedBy", storyboard.UpdatedBy);

        // A concurrent writer already bumped past this Version.
        int changed = await command.ExecuteNonQueryAsync(token);

        if (changed == 0)
        {
            throw new StoryboardChangedException();
        }
    }

    /// <summary>Binds the aggregate-owned columns shared by insert and update.</summary>
    private static void AddContent(MySqlCommand command, Storyboard storyboard)
    {
        // This throws before the statement runs. The uncommitted transaction then rolls back, so
        // nothing is saved, as the message says.
        if (storyboard.Title.Length > 500)
        {
            throw new StoryboardTextTooLongException(
                $"The storyboard's title is {storyboard.Title.Length} characters; at most 500 fit. Shorten it and save again. Nothing was saved.");
        }

        command.Parameters.AddWithValue("@title", storyboard.Title);
        command.Parameters.AddWithValue("@basePrompt", AnimaticMarksColumn.Write(storyboard));
        command.Parameters.AddWithValue("@characterSheets", ContentJSON.Serialize(storyboard.CharacterSheets));
        command.Parameters.AddWithValue("@locations", ContentJSON.Serialize(storyboard.Locations));
        command.Parameters.AddWithValue("@scenes", ContentJSON.Serialize(storyboard.Scenes));
        command.Parameters.AddWithValue("@nextStepMarks", ContentJSON.Serialize(storyboard.NextStepMarks));
        command.Parameters.AddWithValue("@props", ContentJSON.Serialize(storyboard.Props));
        // A ledger with no spends is stored as NULL rather than serialized.
        command.Parameters.AddWithValue("@creditLedger", storyboard.CreditLedger.Spends.Count == 0
            ? DBNull.Value
            : ContentJSON.Serialize(storyboard.CreditLedger));
    }

    /// <summary>Deletes every keyframe row of the storyboard whose Id is absent from the keep list.</summary>
    private static async Task DeleteKeyframesNotIn(
        MySqlConnection connection,
        MySqlTransaction transaction,
        Guid storyboardID,
        IEnumerable<Guid> keepIDs,
        CancellationToken token)
    {
        List<Guid> keep = [.. keepIDs];

        string sql = "DELETE FROM keyframes WHERE `StoryboardID` = @storyboardID";

        // MySQL rejects an empty NOT IN list. With nothing to keep, the filter is dropped and
        // every keyframe of the storyboard is deleted, which is what an empty Keyframes list
        // means.
        if (keep.Count > 0)
        {
            sql += " AND `_id` NOT IN (" + string.Join(", ", keep.Select((_, index) => $"@keep{index}")) + ")";
        }

        await using MySqlCommand command = new(sql + ";", connection, transaction);
        command.Parameters.AddWithValue("@storyboardID", storyboardID);

        for (int index = 0; index < keep.Count; index++)
        {
            command.Parameters.AddWithValue($"@keep{index}", keep[index]);
        }

        await command.ExecuteNonQueryAsync(token);
    }

    private static async Task UpsertKeyframe(
        MySqlConnection connection, MySqlTransaction transaction, Keyframe keyframe, int version,
        bool writesSequenceOnUpdate, CancellationToken token)
    {
        // A new row inserts; an existing one updates in place with the given version.
        await using MySqlCommand command = new(MySQLKeyframeTable.UpsertSql(writesSequenceOnUpdate), connection, transaction);
        MySQLKeyframeTable.AddParameters(command, keyframe);
        // This overrides the bound keyframe.Version with the version decided by the caller.
        // AddParameters must bind a parameter named @Version, or the indexer throws.
        command.Parameters["@Version"].Value = version;
        await command.ExecuteNonQueryAsync(token);
    }

    /// <summary>
    /// Raises the storyboard's Version by one, taking the row's write lock in the process,
    /// so every storyboard write serializes on this row.
    /// </summary>
    private static async Task LockStoryboardAndRaiseVersion(
        MySqlConnection connection, MySqlTransaction transaction, Guid storyboardID, CancellationToken token)
    {
        await using MySqlCommand command = new("UPDATE storyboards SET `Version` = `Version` + 1 WHERE `_id` = @id;", connection, transaction);
        command.Parameters.AddWithValue("@id", storyboardID);

        // Zero rows means no such storyboard. The throw comes before any keyframe write, and the
        // uncommitted transaction rolls back.
        if (await command.ExecuteNonQueryAsync(token) == 0)
        {
            throw new KeyNotFoundException($"No storyboard with id {storyboardID} exists.");
        }
    }

    /// <summary>The columns a write needs from the existing row, or <c>null</c> when the storyboard is new.</summary>
    private static async Task<(int number, string binFolder, DateTimeOffset dateCreated, string createdBy, int version)?> ReadWriteOnceColumns(
        MySqlConnection connection, MySqlTransaction transaction, Guid id, CancellationToken token)
    {
        // FOR UPDATE holds the row lock until commit or rollback, so concurrent saves of the same
        // storyboard queue here.
        await using MySqlCommand command = new(
            "SELECT `Number`, `BinFolder`, `DateCreated`, `CreatedBy`, `Version` FROM storyboards WHERE `_id` = @id FOR UPDATE;",
            connection,
            transaction);

        command.Parameters.AddWithValue("@id", id);

        await using MySqlDataReader reader = await command.ExecuteReaderAsync(token);

        if (!await reader.ReadAsync(token))
        {
            return null;
        }

        return (reader.GetInt32(0), reader.GetString(1),
            MySQLTimes.FromStored(reader.GetDateTime(2)), reader.GetString(3), reader.GetInt32(4));
    }
}
