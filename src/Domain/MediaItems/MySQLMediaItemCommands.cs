/*
 * Writes media item changes to MySQL, stamping each change with the caller's name and a clock time
 * passed through MySQLTimes. Single-column setters go through UpdateOne, which opens its own
 * connection and runs UpdateIn with no transaction. Read-modify-write operations such as the take
 * note and the made-with value open a transaction, lock the row with ReadColumn's FOR UPDATE, and
 * then reuse UpdateIn inside that same transaction. RenameFile and MoveReferences load items with
 * MySQLMediaItemTable.Find and check domain rules before writing. They commit only after every
 * step has succeeded, so a thrown exception leaves nothing committed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Keys;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.DataAccess.MySQL.Persistence;
using MySqlConnector;

namespace TELTATRO.VideoProducerContext.DataAccess.MySQL.Domain.MediaItems;

/// <summary>
/// Changes the media items in MySQL: saves and deletes them, updates single columns,
/// renames an item's file path, moves a folder and moves references between items.
/// </summary>
public sealed class MySQLMediaItemCommands
    : IMediaItemCommands,
      IMediaItemFileStateCommands,
      IMediaTakeCommands,
      IMediaStyleStampCommands
{
    private readonly MySQLConnectionSource _connections;
    /// <summary>
    /// Supplies the name written into the UpdatedBy column of every change.
    /// </summary>
    private readonly IVideoProducerCaller _caller;
    /// <summary>
    /// The source of the time written into DateUpdated, always read through Now so stored and
    /// compared values agree.
    /// </summary>
    private readonly TimeProvider _clock;

    public MySQLMediaItemCommands(
        MySQLConnectionSource connections, IVideoProducerCaller caller, TimeProvider clock)
    {
        _connections = connections;
        _caller = caller;
        _clock = clock;
    }

    /// <summary>
    /// Runs MySQLMediaItemTable.Save inside a transaction so that its statements commit together.
    /// Returns the same instance it was given, not a copy read back from the table.
    /// </summary>
    public async Task<MediaItem> Save(MediaItem item, CancellationToken token = default)
    {
        await using MySqlConnection connection = await _connections.Open(token);
        await using MySqlTransaction transaction = await connection.BeginTransactionAsync(token);

        await MySQLMediaItemTable.Save(connection, transaction, item, _caller.Name, Now(), token);
        await transaction.CommitAsync(token);

        return item;
    }

    /// <summary>
    /// Runs without a transaction and ignores the affected row count, so deleting an id that does
    /// not exist completes without an error.
    /// </summary>
    public async Task Delete(Guid id, CancellationToken token = default)
    {
        await using MySqlConnection connection = await _connections.Open(token);

        await using MySqlCommand command = new(
            "DELETE FROM media_items WHERE `_id` = @id;", connection);
        command.Parameters.AddWithValue("@id", id);
        await command.ExecuteNonQueryAsync(token);
    }

    public Task SetUsed(Guid mediaID, bool isUsed, CancellationToken token = default)
    {
        // Like every setter built on UpdateOne, this throws InvalidOperationException when no row
        // has the id.
        return UpdateOne(mediaID, "`IsUsed` = @isUsed", token, ("@isUsed", isUsed));
    }

    public Task SetCaption(Guid mediaID, string caption, CancellationToken token = default)
    {
        // A null caption is stored as an empty string.
        return UpdateOne(mediaID, "`Caption` = @caption", token, ("@caption", caption ?? ""));
    }

    /// <summary>
    /// The kind is stored as its enum name. A null size or date becomes SQL NULL, and a date is
    /// converted through MySQLTimes.ToStored before it is bound.
    /// </summary>
    public Task SetFileState(
        Guid mediaID,
        FileKind kind,
        long? sizeBytes,
        DateTimeOffset? dateModified,
        bool isMissing,
        CancellationToken token = default)
    {
        return UpdateOne(mediaID,
            "`Kind` = @kind, `SizeBytes` = @sizeBytes, `DateModified` = @dateModified, `IsMissing` = @isMissing",
            token,
            ("@kind", kind.ToString()),
            ("@sizeBytes", sizeBytes ?? (object)DBNull.Value),
            ("@dateModified", dateModified.HasValue
                ? MySQLTimes.ToStored(dateModified.Value)
                : DBNull.Value),
            ("@isMissing", isMissing));
    }

    public Task SetTake(Guid mediaID, MediaTake take, CancellationToken token = default)
    {
        // When MediaTakeJSON.Write gives null, the Take column is set to NULL.
        return UpdateOne(mediaID,
            "`Take` = @take", token, ("@take", (object?)MediaTakeJSON.Write(take) ?? DBNull.Value));
    }

    /// <summary>
    /// Reads the Take column with a row lock, so concurrent transactional writers wait rather than
    /// overwrite each other. It throws when the JSON reads as no take. Only WhatWasWrong changes,
    /// through a record copy, and a null note becomes an empty string.
    /// </summary>
    public async Task SetTakeNote(Guid mediaID, string whatWasWrong, CancellationToken token = default)
    {
        await using MySqlConnection connection = await _connections.Open(token);
        await using MySqlTransaction transaction = await connection.BeginTransactionAsync(token);

        string? json = await ReadColumn(connection, transaction, mediaID, "Take", token);
        MediaTake take = MediaTakeJSON.Read(json)
            ?? throw new InvalidOperationException($"The media item {mediaID} is not a take.");

        // Passes the open transaction so the update happens under the lock that ReadColumn took.
        await UpdateIn(connection, transaction, mediaID,
            "`Take` = @take", token,
            ("@take", MediaTakeJSON.Write(take with { WhatWasWrong = whatWasWrong ?? "" })));

        await transaction.CommitAsync(token);
    }

    public Task SetStyleStamp(Guid mediaID, StyleStamp stamp, CancellationToken token = default)
    {
        return UpdateOne(mediaID,
            "`StyleStamp` = @styleStamp", token,
            ("@styleStamp", (object?)StyleStampJSON.Write(stamp) ?? DBNull.Value));
    }

    /// <summary>
    /// Uses the same lock-read-write pattern as SetTakeNote. StyleStamps.WithMadeWith receives
    /// whatever StyleStampJSON.Read returns, including the result for a NULL column.
    /// </summary>
    public async Task SetMadeWith(Guid mediaID, string madeWith, CancellationToken token = default)
    {
        await using MySqlConnection connection = await _connections.Open(token);
        await using MySqlTransaction transaction = await connection.BeginTransactionAsync(token);

        StyleStamp stamp = StyleStamps.WithMadeWith(
            StyleStampJSON.Read(await ReadColumn(connection, transaction, mediaID, "StyleStamp", token)),
            madeWith);

        await UpdateIn(connection, transaction, mediaID,
            "`StyleStamp` = @styleStamp", token,
            ("@styleStamp", (object?)StyleStampJSON.Write(stamp) ?? DBNull.Value));

        await transaction.CommitAsync(token);
    }

    /// <summary>
    /// Runs without a transaction, passing null, and returns the count that
    /// MySQLMediaItemTable.RebaseFolder reports.
    /// </summary>
    public async Task<int> Rebase(string oldFolder, string newFolder, CancellationToken token = default)
    {
        await using MySqlConnection connection = await _connections.Open(token);

        return await MySQLMediaItemTable.RebaseFolder(
            connection, null, oldFolder, newFolder, false, _caller.Name, Now(), token);
    }

    public async Task<MediaItem> RenameFile(Guid mediaID, string newRelativePath, CancellationToken token = default)
    {
        // The path is checked before any connection opens. A null argument is treated as an empty
        // string.
        string path = FileKeys.RequirePlainRelativePath(newRelativePath ?? "", nameof(newRelativePath));
        // An empty path after the check is rejected, so an item always keeps a file path.
        if (path.Length == 0)
        {
            throw new ArgumentException(
                "A media item needs the path of its file.", nameof(newRelativePath));
        }
        // Rejects a path that would not fit the RelativePath column, instead of letting the
        // database fail.
        if (!MySQLMediaItemTable.FitsTheColumn(path))
        {
            throw new ArgumentException(
                $"The path is longer than {MySQLMediaItemTable.MaxRelativePathLength} characters.",
                nameof(newRelativePath));
        }

        await using MySqlConnection connection = await _connections.Open(token);
        await using MySqlTransaction transaction = await connection.BeginTransactionAsync(token);

        // Throws KeyNotFoundException for an unknown id, and the rollback happens because the
        // commit is never reached.
        MediaItem item = await MySQLMediaItemTable.Find(connection, transaction, mediaID, true, token)
            ?? throw new KeyNotFoundException($"No media item with id {mediaID} exists.");
        MediaItemChangeRules.RequireRenameInsideFolder(item, path, nameof(newRelativePath));

        // Another media item may already have the new path.
        await using (MySqlCommand taken = new(
            "SELECT COUNT(*) FROM media_items WHERE `RelativePath` = @path AND `_id` <> @id;",
            connection, transaction))
        {
            taken.Parameters.AddWithValue("@path", path);
            taken.Parameters.AddWithValue("@id", mediaID);
            // The count excludes this item itself, so renaming an item to its current path passes
            // the check.
            if (Convert.ToInt32(await taken.ExecuteScalarAsync(token)) > 0)
            {
                throw new ArgumentException("A media item for " + path + " already exists.", nameof(newRelativePath));
            }
        }

        // FriendlyID is set to the same value as RelativePath, so the two stay equal after a
        // rename.
        await using (MySqlCommand move = new(
            "UPDATE media_items SET `FriendlyID` = @path, `RelativePath` = @path, " +
            "`DateUpdated` = @dateUpdated, `UpdatedBy` = @updatedBy WHERE `_id` = @id;",
            connection, transaction))
        {
            move.Parameters.AddWithValue("@path", path);
            move.Parameters.AddWithValue("@dateUpdated", MySQLTimes.ToStored(Now()));
            move.Parameters.AddWithValue("@updatedBy", _caller.Name);
            move.Parameters.AddWithValue("@id", mediaID);
            await move.ExecuteNonQueryAsync(token);
        }

        // The item is read again inside the transaction, so the result carries the new path and
        // audit values.
        MediaItem renamed = await MySQLMediaItemTable.Find(connection, transaction, mediaID, false, token);
        await transaction.CommitAsync(token);
        return renamed;
    }

    public async Task<int> MoveReferences(
        Guid oldMediaID, Guid newMediaID, CancellationToken token = default)
    {
        // Identical ids are rejected before any database work happens.
        if (oldMediaID == newMediaID)
        {
            throw new ArgumentException("Name two different media items.", nameof(newMediaID));
        }

        await using MySqlConnection connection = await _connections.Open(token);
        await using MySqlTransaction transaction = await connection.BeginTransactionAsync(token);

        MediaItem old = await MySQLMediaItemTable.Find(connection, transaction, oldMediaID, true, token)
            ?? throw new KeyNotFoundException($"No media item with id {oldMediaID} exists.");
        MediaItem replacement = await MySQLMediaItemTable.Find(connection, transaction, newMediaID, true, token)
            ?? throw new KeyNotFoundException($"No media item with id {newMediaID} exists.");
        // Both items must pass the kind-and-owner rule before any reference is moved.
        MediaItemChangeRules.RequireSameKindAndOwner(old, replacement, nameof(newMediaID));

        // MySQLMediaReferenceMove performs the rewrite and returns the number of changes, which
        // becomes this method's result.
        int changed = await MySQLMediaReferenceMove.Run(
            connection, transaction, old, replacement, _caller.Name, MySQLTimes.ToStored(Now()), token);

        await transaction.CommitAsync(token);
        return changed;
    }

    private DateTimeOffset Now()
    {
        // The clock time passes through AsStored so that it matches what the column holds. The
        // .Value call relies on AsStored returning a value for a real time.
        return MySQLTimes.AsStored(_clock.GetUtcNow())!.Value;
    }

    private async Task UpdateOne(
        Guid mediaID, string assignments, CancellationToken token, params (string, object)[] parameters)
    {
        await using MySqlConnection connection = await _connections.Open(token);
        // Runs outside any transaction, so an update to a missing row has changed nothing before
        // UpdateIn throws.
        await UpdateIn(connection, null, mediaID, assignments, token, parameters);
    }

    /// <summary>
    /// Updates the named columns of one media item, whether inside a transaction or not.
    /// </summary>
    private async Task UpdateIn(
        MySqlConnection connection,
        MySqlTransaction? transaction,
        Guid mediaID,
        string assignments,
        CancellationToken token,
        params (string, object)[] parameters)
    {
        // The assignments are joined into the SQL text, and their values are bound as parameters.
        // The audit columns are appended after them. For SetUsed the statement becomes UPDATE
        // media_items SET `IsUsed` = @isUsed, `DateUpdated` = @dateUpdated, `UpdatedBy` =
        // @updatedBy WHERE `_id` = @id.
        await using MySqlCommand command = new(
            "UPDATE media_items SET " + assignments +
            ", `DateUpdated` = @dateUpdated, `UpdatedBy` = @updatedBy WHERE `_id` = @id;",
            connection,
            transaction);

        // The parameter names must match the placeholders in the assignments, and the three audit
        // parameters are added after them.
        foreach ((string name, object value) in parameters)
        {
            command.Parameters.AddWithValue(name, value);
        }

        command.Parameters.AddWithValue("@dateUpdated", MySQLTimes.ToStored(Now()));
        command.Parameters.AddWithValue("@updatedBy", _caller.Name);
        command.Parameters.AddWithValue("@id", mediaID);

        int affected = await command.ExecuteNonQueryAsync(token);
        // A result of zero is treated as "no such item". Inside a transaction this exception skips
        // the caller's commit.
        if (affected == 0)
        {
            throw new InvalidOperationException($"No media item with id {mediaID} exists.");
        }
    }

    private static async Task<string?> ReadColumn(
        MySqlConnection connection,
        MySqlTransaction transaction,
        Guid mediaID,
        string column,
        CancellationToken token)
    {
        // The column name is joined into the SQL between backticks. FOR UPDATE locks the row until
        // the caller's transaction ends, which is why this method always takes a transaction.
        await using MySqlCommand command = new(
            "SELECT `" + column + "` FROM media_items WHERE `_id` = @id FOR UPDATE;",
            connection,
            transaction);
        command.Parameters.AddWithValue("@id", mediaID);

        await using MySqlDataReader reader = await command.ExecuteReaderAsync(token);

        // A missing row throws, so callers never build a value for an id that does not exist.
        if (!await reader.ReadAsync(token))
        {
            throw new InvalidOperationException($"No media item with id {mediaID} exists.");
        }

        // A NULL column comes back as null, which the JSON readers then receive.
        return reader.IsDBNull(0) ? null : reader.GetString(0);
    }
}
