using TELTATRO.FilesContext.Core.Keys;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.DataAccess.MySQL.Persistence;
using MySqlConnector;

namespace TELTATRO.VideoProducerContext.DataAccess.MySQL.Domain.MediaItems;

/// <summary>The SQL for ONE media item and the path arithmetic of its folders.</summary>
/// <remarks>
/// <para>
/// Stored paths use <c>/</c> as their separator (<see cref="Save"/> normalises <c>\</c> before it stores a thing),
/// so building a LIKE pattern from this table's stored keys has no separator to get wrong. <c>FolderPrefix</c> is
/// BORROWED from <see cref="RelativePath.Segments"/> rather than re-derived from a <c>split</c>, so there is ONE
/// place that decides what a path's pieces ARE, and this is not it.
/// </para>
/// </remarks>
internal static class MySQLMediaItemTable
{
    /// <summary>Every stored column, in the ORDER <see cref="Map"/> reads them.</summary>
    public const string SelectColumns = "`_id`, `Number`, `RelativePath`, `Kind`, `OwnerKind`, `OwnerID`, `Caption`, "
        + "`IsUsed`, `IsMissing`, `SizeBytes`, `DateModified`, `DateCreated`, `CreatedBy`, `DateUpdated`, `UpdatedBy`, "
        + "`Take`, `StyleStamp`";

    /// <summary>
    /// The ORDER every listing query asks for: order by path, so a file keeps its place from one page to the next.
    /// </summary>
    /// <remarks>
    /// A wide string index under utf8mb4 is the cost, so the path stays inside
    /// <see cref="MaxRelativePathLength"/> characters.
    /// </remarks>
    public const string ByPath = "ORDER BY `RelativePath`";

    /// <summary>The longest path a row keeps, counted in CHARACTERS.</summary>
    public const int MaxRelativePathLength = 700;

    /// <summary>Whether a path fits the column (<see cref="MaxRelativePathLength"/>, counting CHARACTERS).</summary>
    public static bool FitsTheColumn(string relativePath) => relativePath.Length <= MaxRelativePathLength
        || relativePath.EnumerateRunes().Count() <= MaxRelativePathLength;

    /// <summary>One row becomes one item — the ONLY place that knows the column order.</summary>
    public static MediaItem Map(MySqlDataReader reader) => new()
    {
        _id = reader.GetGuid(0),
        Number = reader.GetInt32(1),
        RelativePath = reader.GetString(2),
        Kind = Enum.TryParse<FilesContext.Core.Files.FileKind>(reader.GetString(3), out var kind)
            && Enum.IsDefined(kind) ? kind : FilesContext.Core.Files.FileKind.Unreviewed,
        OwnerKind = reader.GetString(4),
        OwnerID = reader.GetGuid(5),
        Caption = reader.GetString(6),
        IsUsed = reader.GetBoolean(7),
        IsMissing = reader.GetBoolean(8),
        SizeBytes = reader.IsDBNull(9) ? null : reader.GetInt64(9),
        DateModified = reader.IsDBNull(10) ? null : MySQLTimes.FromStored(reader.GetDateTime(10)),
        DateCreated = MySQLTimes.FromStored(reader.GetDateTime(11)),
        CreatedBy = reader.GetString(12),
        DateUpdated = MySQLTimes.FromStored(reader.GetDateTime(13)),
        UpdatedBy = reader.GetString(14),
        Take = MediaTakeJSON.Read(reader.IsDBNull(15) ? null : reader.GetString(15)),
        StyleStamp = StyleStampJSON.Read(reader.IsDBNull(16) ? null : reader.GetString(16)),
    };

    /// <summary>
    /// The FOLDER test as a LIKE prefix. <c>_</c> and <c>%</c> are LIKE's WILDCARDS, and a folder name with an
    /// underscore is an ordinary name, so they are ESCAPED with <c>\</c>. The pattern is a PARAMETER, never SQL text.
    /// </summary>
    /// <remarks>
    /// The order looks wrong and is not: the backslash is doubled FIRST, because the <c>\</c> an escape is ABOUT to
    /// insert is not a wildcard and must not be doubled along with it.
    /// </remarks>
    public static string LikePrefixPattern(string prefix) =>
        prefix.Replace("\\", "\\\\", StringComparison.Ordinal)
              .Replace("%", "\\%", StringComparison.Ordinal)
              .Replace("_", "\\_", StringComparison.Ordinal)
        + "%";

    /// <summary>
    /// The folder's PREFIX, ending in the separator OUR columns use. BORROWED from
    /// <see cref="RelativePath.Segments"/>. An empty result is the caller's to refuse, not a pattern this will invent.
    /// </summary>
    public static string FolderPrefix(string relativeFolder)
    {
        string[] segments = RelativePath.Segments(relativeFolder);
        // Two segments "clips" and "day1" give "clips/day1/". The trailing separator keeps
        // "clips/day10/x.mp4" out of a "clips/day1" match.
        return segments.Length == 0 ? "" : string.Join('/', segments) + "/";
    }

    /// <summary>Moves every row whose path is under <paramref name="oldFolder"/> onto <paramref name="newFolder"/> — the folder RENAME, one UPDATE.</summary>
    /// <remarks>
    /// <para><c>FriendlyID</c> is rewritten from the same new path as <c>RelativePath</c>.</para>
    ///
    /// <para><c>SUBSTRING</c> is 1-based and CHARACTER-counted, so the offset is the PREFIX's character count, not
    /// its UTF-16 length.</para>
    ///
    /// <para><paramref name="exactCase"/> makes the match case-sensitive; otherwise the column's collation decides.</para>
    /// </remarks>
    public static async Task<int> RebaseFolder(
        MySqlConnection connection, MySqlTransaction transaction,
        string oldFolder, string newFolder, bool exactCase,
        string callerName, DateTimeOffset now, CancellationToken token)
    {
        string oldPrefix = FolderPrefix(oldFolder);
        // An empty new folder is allowed. The rows then keep only the part of their path after the
        // old prefix.
        string newPrefix = FolderPrefix(newFolder);
        // An empty prefix would escape to the pattern "%", which matches every row. It is refused
        // here before any SQL runs.
        if (oldPrefix.Length == 0)
        {
            throw new ArgumentException("Choose the folder whose files were moved.", nameof(oldFolder));
        }
        // LIKE BINARY compares bytes, so the match is case-sensitive whatever the column's
        // collation is.
        string match = exactCase ? "`RelativePath` LIKE BINARY @pattern" : "`RelativePath` LIKE @pattern";
        // Keep FriendlyID before RelativePath. MySQL evaluates single-table UPDATE assignments
        // left to right, so FriendlyID still reads the unmoved path. Swapped, it would cut the old
        // prefix's length off the already-moved path.
        string statement = $@"
            UPDATE media_items SET `FriendlyID` = CONCAT(@newPrefix, SUBSTRING(`RelativePath`, @oldLength + 1)),
                `RelativePath` = CONCAT(@newPrefix, SUBSTRING(`RelativePath`, @oldLength + 1)),
                `DateUpdated` = @dateUpdated, `UpdatedBy` = @updatedBy
            WHERE {match};";
        await using var command = new MySqlCommand(statement, connection, transaction);
        command.Parameters.AddWithValue("@newPrefix", newPrefix);
        // SUBSTRING in MySQL counts characters from 1, so this offset is the prefix's rune count.
        // For example, "clips/" is 6, so SUBSTRING(path, 7) keeps everything after it and
        // "clips/a.mp4" becomes newPrefix + "a.mp4".
        command.Parameters.AddWithValue("@oldLength", oldPrefix.EnumerateRunes().Count());
        command.Parameters.AddWithValue("@dateUpdated", MySQLTimes.ToStored(now));
        command.Parameters.AddWithValue("@updatedBy", callerName);
        command.Parameters.AddWithValue("@pattern", LikePrefixPattern(oldPrefix));
        return await command.ExecuteNonQueryAsync(token);
    }

    /// <summary>Every column <see cref="Map"/> reads, by id; optionally under the row's lock.</summary>
    public static async Task<MediaItem?> Find(
        MySqlConnection connection, MySqlTransaction? transaction, Guid id, bool forUpdate, CancellationToken token)
    {
        // FOR UPDATE holds the row lock until the transaction ends. With no transaction, the
        // statement commits on its own and the lock ends with it.
        string statement = $"SELECT {SelectColumns} FROM media_items WHERE `_id` = @id" + (forUpdate ? " FOR UPDATE" : "") + ';';
        await using var command = new MySqlCommand(statement, connection, transaction);
        command.Parameters.AddWithValue("@id", id);
        await using var reader = await command.ExecuteReaderAsync(token);
        // Only the first row is read. No row gives null rather than an exception.
        return await reader.ReadAsync(token) ? Map(reader) : null;
    }

    /// <summary>
    /// STORES a media item — <see cref="Insert"/> when no row with its id exists yet, <see cref="Update"/> when one
    /// does, decided by looking the row up under its lock.
    /// </summary>
    /// <remarks>
    /// An INSERT comes back with the NUMBER MySQL assigned (<see cref="MySqlCommand.LastInsertedId"/>), where an
    /// UPDATE keeps the number, creation date and creator of the row it found.
    /// </remarks>
    public static async Task Save(MySqlConnection connection, MySqlTransaction transaction, MediaItem item,
        string callerName, DateTimeOffset now, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(item.RelativePath))
        {
            throw new ArgumentException("A media item needs the path of its file.", nameof(item));
        }
        // Backslashes become slashes before the row is looked up or stored, so "clips\a.mp4" is
        // kept as "clips/a.mp4" and RebaseFolder's slash-ended prefixes can match it.
        item.RelativePath = item.RelativePath.Replace('\\', '/');
        if (item._id == Guid.Empty)
        {
            // The id is assigned before the lookup, so an item with no id always finds nothing and
            // goes to Insert.
            item._id = Guid.NewGuid();
        }
        // Looking the row up under its lock keeps the insert-or-update decision true until the
        // transaction ends.
        MediaItem? existing = await Find(connection, transaction, item._id, forUpdate: true, token);
        item.DateUpdated = now;
        item.UpdatedBy = callerName;
        if (existing is null)
        {
            await Insert(connection, transaction, item, callerName, now, token);
            return;
        }
        await Update(connection, transaction, item, existing, token);
    }

    /// <summary>Inserts a NEW media item without first looking for an existing row.</summary>
    /// <remarks>
    /// Stamps the creation and update fields, then reads <see cref="MySqlCommand.LastInsertedId"/> back and writes
    /// it onto the item as its number.
    /// </remarks>
    public static async Task Insert(MySqlConnection connection, MySqlTransaction transaction, MediaItem item,
        string callerName, DateTimeOffset now, CancellationToken token)
    {
        // Insert can be called directly, so it assigns a missing id itself instead of relying on
        // Save.
        if (item._id == Guid.Empty)
        {
            item._id = Guid.NewGuid();
        }
        item.DateCreated = now;
        item.CreatedBy = callerName;
        item.DateUpdated = now;
        item.UpdatedBy = callerName;

        await using var command = new MySqlCommand(@"INSERT INTO media_items (`_id`, `FriendlyID`, `RelativePath`, `Kind`, `OwnerKind`, `OwnerID`, `Caption`, `IsUsed`, `IsMissing`, `SizeBytes`, `DateModified`, `Take`, `StyleStamp`,
                `DateCreated`, `CreatedBy`, `DateUpdated`, `UpdatedBy`)
            VALUES (@id, @friendlyID, @relativePath, @kind, @ownerKind, @ownerID, @caption, @isUsed, @isMissing, @sizeBytes, @dateModified, @take, @styleStamp, @dateCreated, @createdBy, @dateUpdated, @updatedBy);",
            connection, transaction);
        command.Parameters.AddWithValue("@id", item._id);
        command.Parameters.AddWithValue("@friendlyID", item.FriendlyID);
        AddContent(command, item);
        command.Parameters.AddWithValue("@dateCreated", MySQLTimes.ToStored(item.DateCreated));
        command.Parameters.AddWithValue("@createdBy", item.CreatedBy);
        command.Parameters.AddWithValue("@dateUpdated", MySQLTimes.ToStored(item.DateUpdated));
        command.Parameters.AddWithValue("@updatedBy", item.UpdatedBy);
        await command.ExecuteNonQueryAsync(token);
        // The checked cast throws OverflowException rather than wrapping once the assigned number
        // passes int.MaxValue. By then the row is already inserted, so the transaction's owner
        // decides what happens to it.
        item.Number = checked((int)command.LastInsertedId);
    }

    private static async Task Update(MySqlConnection connection, MySqlTransaction transaction,
        MediaItem item, MediaItem existing, CancellationToken token)
    {
        // A saved item keeps what it was given ONCE: its number, when it was first stored, and who stored it.
        item.Number = existing.Number;
        // The caller's DateCreated and CreatedBy are ignored; the stored row's values win.
        item.DateCreated = existing.DateCreated;
        item.CreatedBy = existing.CreatedBy;
        // The row is matched by its id alone; there is no `Take` precondition.
        await using var command = new MySqlCommand("UPDATE media_items SET `FriendlyID` = @friendlyID, `RelativePath` = @relativePath, `Kind` = @kind, `OwnerKind` = @ownerKind, `OwnerID` = @ownerID, `Caption` = @caption, `IsUsed` = @isUsed,\n                `IsMissing` = @isMissing, `SizeBytes` = @sizeBytes, `DateModified` = @dateModified, `Take` = @take, `StyleStamp` = @styleStamp, `DateUpdated` = @dateUpdated, `UpdatedBy` = @updatedBy\n            WHERE `_id` = @id;",
            connection, transaction);
        command.Parameters.AddWithValue("@id", item._id);
        command.Parameters.AddWithValue("@friendlyID", item.FriendlyID);
        AddContent(command, item);
        command.Parameters.AddWithValue("@dateUpdated", MySQLTimes.ToStored(item.DateUpdated));
        command.Parameters.AddWithValue("@updatedBy", item.UpdatedBy);
        await command.ExecuteNonQueryAsync(token);
    }

    /// <summary>The columns whose VALUES both an INSERT and an UPDATE set, written once.</summary>
    private static void AddContent(MySqlCommand command, MediaItem item)
    {
        command.Parameters.AddWithValue("@relativePath", item.RelativePath);
        // Kind is stored by its enum name. Map turns a name that does not parse to a defined value
        // into FileKind.Unreviewed.
        command.Parameters.AddWithValue("@kind", item.Kind.ToString());
        command.Parameters.AddWithValue("@ownerKind", item.OwnerKind);
        command.Parameters.AddWithValue("@ownerID", item.OwnerID);
        command.Parameters.AddWithValue("@caption", item.Caption);
        command.Parameters.AddWithValue("@isUsed", item.IsUsed);
        command.Parameters.AddWithValue("@isMissing", item.IsMissing);
        // A null size is stored as SQL NULL, which Map reads back as null.
        command.Parameters.AddWithValue("@sizeBytes", item.SizeBytes ?? (object)DBNull.Value);
        // A missing modification date becomes SQL NULL, and Map restores it as null.
        command.Parameters.AddWithValue("@dateModified", item.DateModified is { } modified
            ? (object)MySQLTimes.ToStored(modified) : DBNull.Value);
        // When Write returns null, the column holds SQL NULL, and Map passes that null back to
        // Read.
        command.Parameters.AddWithValue("@take", MediaTakeJSON.Write(item.Take) ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@styleStamp", StyleStampJSON.Write(item.StyleStamp) ?? (object)DBNull.Value);
    }
}
