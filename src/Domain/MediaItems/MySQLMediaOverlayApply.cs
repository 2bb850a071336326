using System.Collections.Generic;
using System.Linq;
using TELTATRO.Common.Logging;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Keys;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Media;
using MySqlConnector;

namespace TELTATRO.VideoProducerContext.DataAccess.MySQL.Domain.MediaItems;

/// <inheritdoc cref="IMediaOverlayApply"/>
public sealed class MySQLMediaOverlayApply : IMediaOverlayApply
{
    private readonly MySQLConnectionSource _connections;

    private readonly IVideoProducerCaller _caller;

    private readonly System.TimeProvider _clock;

    private readonly IErrorLogger _logger;

    /// <summary>Initialises a new instance of the <see cref="MySQLMediaOverlayApply"/> class.</summary>
    /// <param name="connections">The connection source every statement borrows a connection from.</param>
    /// <param name="caller">The caller whose name becomes the rows' UpdatedBy.</param>
    /// <param name="clock">The clock the rows are stamped from.</param>
    /// <param name="logger">The logger a skipped file goes to.</param>
    public MySQLMediaOverlayApply(MySQLConnectionSource connections, IVideoProducerCaller caller,
        System.TimeProvider clock, IErrorLogger logger)
    {
        this._connections = connections;
        this._caller = caller;
        this._clock = clock;
        this._logger = logger;
    }

    public async System.Threading.Tasks.Task<int> Apply(string folder, string ownerKind, System.Guid ownerID,
        IReadOnlyList<FileEntry> files, System.Threading.CancellationToken token = default)
    {
        // The owner kind is written to every new row and to any row lacking an owner, so it must
        // be present.
        if(string.IsNullOrWhiteSpace(ownerKind))
        {
            throw new System.ArgumentException("Name the owner kind.", nameof(ownerKind));
        }

        System.ArgumentNullException.ThrowIfNull(files);

        // The bin is the index's prefix -- the key shape the index keeps and walks. An owner's
        // bin is a folder below the root, never the root: a root prefix is every file in the
        // library, which is the catalog's listing and no single folder's bin.
        string prefix = FileKeys.RequirePlainRelativePath(folder, nameof(folder));
        if(prefix.Length == 0)
        {
            throw new System.ArgumentException("An owner's bin is a folder below the store root, never the root itself.",
                nameof(folder));
        }

        string pattern = MySQLMediaItemTable.FolderPrefix(prefix);
        var incoming = new Dictionary<string, FileEntry>(System.StringComparer.OrdinalIgnoreCase);
        // An empty list is valid. It marks every row under the folder as missing.
        foreach(FileEntry file in files)
        {
            string path = FileKeys.RequirePlainRelativePath(file.RelativePath, nameof(files));
            // A file outside the folder fails the whole call before any connection is opened, so
            // nothing is written.
            if(!path.StartsWith(pattern, System.StringComparison.OrdinalIgnoreCase))
            {
                throw new System.ArgumentException($"The file {path} is not below the folder {prefix}.", nameof(files));
            }

            // The column refuses anything longer (700), and the insert, the update, and the walk
            // read by RelativePath, so a path the column would refuse is one the index could never
            // hold. A deep enough source tree puts an ordinary file past it: the file is surfaced
            // unregistered rather than failing every bin in the ledger.
            if(!MySQLMediaItemTable.FitsTheColumn(path))
            {
                this._logger.AddWarningToErrorLog($"The file {path} was not indexed: its path is longer than the {MySQLMediaItemTable.MaxRelativePathLength} characters the media table holds.");
                continue;
            }

            // Paths that differ only in case collapse to one entry here, and the last one wins.
            // The normalised path replaces the caller's.
            incoming[path] = file with { RelativePath = path };
        }

        // One stamp for the whole overlay, so rows written in the same call agree.
        System.DateTimeOffset now = MySQLTimes.AsStored(this._clock.GetUtcNow())!.Value;

        MySqlConnection connection = await this._connections.Open(token);
        await using(connection)
        // One transaction, so a half-applied overlay rolls back instead of leaving the index's
        // picture of the bin stale. The read and the changes it drives are serialised by the row
        // locks the select takes.
        await using(MySqlTransaction transaction = await connection.BeginTransactionAsync(token))
        {
            // The rows are read before any insert, so rows inserted below are never walked by the
            // update loop.
            List<MediaItem> rows = await ReadRowsUnderLock(connection, transaction, pattern, token);
            // This uses the same case-insensitive comparer as the incoming map, so both lookups
            // agree on which paths are the same file.
            var rowPaths = new HashSet<string>(rows.Select(row => row.RelativePath), System.StringComparer.OrdinalIgnoreCase);
            int applied = 0;

            // A file the source tree has that the index holds no row for is registered: the
            // overlay is the session's snapshot, so a done job's file exists whether or not
            // its row committed.
            foreach(FileEntry file in incoming.Values.Where(file => !rowPaths.Contains(file.RelativePath)))
            {
                MediaItem item = new MediaItem
                {
                    RelativePath = file.RelativePath,
                    Kind = FileKindByExtension.Of(file.RelativePath),
                    OwnerKind = ownerKind,
                    OwnerID = ownerID,
                    SizeBytes = file.SizeBytes,
                    DateModified = file.DateModified
                };

                try
                {
                    await MySQLMediaItemTable.Insert(connection, transaction, item, this._caller.Name, now, token);
                }
                // Two source files whose paths count as the same name -- possible on
                // case-sensitive storage below the store -- meet the table's own path index.
                // The table's identity is the path, so a second of them has no second row: the
                // file is up, the entry is unregistered, and the index says so once instead of
                // failing every bin in the ledger.
                catch(MySqlConnector.MySqlException exception) when(exception.ErrorCode == MySqlErrorCode.DuplicateKeyEntry)
                {
                    this._logger.AddWarningToErrorLog($"The file {file.RelativePath} was not indexed: another row's path counts as the same name under the table's collation.");
                    continue;
                }

                applied++;
            }

            // A row the source tree no longer has is no longer on disk, which is "missing".
            // A row that names no owner takes the overlay's. The returned count is the rows
            // written.
            foreach(MediaItem row in rows)
            {
                // A row with no owner kind or an empty owner ID is never treated as settled: it
                // takes this call's owner, so it is always rewritten even when its file is
                // unchanged.
                bool keepOwner = !string.IsNullOrEmpty(row.OwnerKind) && row.OwnerID != System.Guid.Empty;
                string ownerKindNow = keepOwner ? row.OwnerKind! : ownerKind;
                System.Guid ownerIDNow = keepOwner ? row.OwnerID : ownerID;
                FileKind kindNow = row.Kind;
                long? sizeBytesNow = row.SizeBytes;
                System.DateTimeOffset? dateModifiedNow = row.DateModified;

                bool isMissing;
                if(incoming.TryGetValue(row.RelativePath, out FileEntry? file))
                {
                    FileKind suffixKind = FileKindByExtension.Of(row.RelativePath);
                    // The file's date goes through the stored form before comparing, since the
                    // row's date was read back in that form. Comparing the raw value could make an
                    // unchanged file look changed and rewrite its row on every call.
                    System.DateTimeOffset? fileDate = MySQLTimes.AsStored(file.DateModified);
                    // A row is skipped, and not counted, only when owner, presence, size, date and
                    // suffix kind all match already.
                    bool carriesTheFile = keepOwner && !row.IsMissing
                        && row.SizeBytes == file.SizeBytes
                        && row.DateModified == fileDate
                        && row.Kind == suffixKind;
                    if(carriesTheFile)
                    {
                        continue;
                    }

                    // The row carries the file the overlay walked: the size and date the drop
                    // moved on, and a fold the suffix forces -- a rendered card carries the
                    // image suffix the session never chose, so the session's kind yields.
                    isMissing = false;
                    kindNow = suffixKind;
                    sizeBytesNow = file.SizeBytes;
                    dateModifiedNow = fileDate;
                }
                else
                {
                    // A vanished file whose row is already marked missing and owned is left alone,
                    // so repeated calls neither re-stamp nor recount it.
                    if(keepOwner && row.IsMissing)
                    {
                        continue;
                    }

                    isMissing = true;
                }

                await WriteRow(connection, transaction, row._id, ownerKindNow, ownerIDNow, kindNow,
                    sizeBytesNow, dateModifiedNow, isMissing, now, token: token);
                applied++;
            }

            // Nothing is committed until every insert and update has run. Leaving this block by an
            // exception or cancellation disposes the transaction uncommitted, which rolls it back.
            await transaction.CommitAsync(token);
            // The count is inserts plus updates. Skipped rows and duplicate files are left out.
            return applied;
        }
    }

    private static async System.Threading.Tasks.Task<List<MediaItem>> ReadRowsUnderLock(MySqlConnection connection,
        MySqlTransaction transaction, string prefix, System.Threading.CancellationToken token)
    {
        await using MySqlCommand command = new MySqlCommand(
            "SELECT `_id`, `Number`, `RelativePath`, `Kind`, `OwnerKind`, `OwnerID`, `Caption`, `IsUsed`, `IsMissing`, `SizeBytes`, `DateModified`, `DateCreated`, `CreatedBy`, `DateUpdated`, `UpdatedBy`, `Take`, `StyleStamp` FROM media_items WHERE `RelativePath` LIKE @pattern ORDER BY `RelativePath` FOR UPDATE;",
            connection, transaction);
        // The prefix pattern is bound as a parameter. The locks the select takes are held until
        // the commit.
        command.Parameters.AddWithValue("@pattern", MySQLMediaItemTable.LikePrefixPattern(prefix));

        await using MySqlDataReader reader = await command.ExecuteReaderAsync(token);
        List<MediaItem> rows = new List<MediaItem>();
        while(await reader.ReadAsync(token))
        {
            rows.Add(MySQLMediaItemTable.Map(reader));
        }

        return rows;
    }

    private async System.Threading.Tasks.Task WriteRow(MySqlConnection connection, MySqlTransaction transaction,
        System.Guid id, string ownerKind, System.Guid ownerID, FileKind kind, long? sizeBytes,
        System.DateTimeOffset? dateModified, bool isMissing, System.DateTimeOffset now,
        System.Threading.CancellationToken token)
    {
        await using MySqlCommand command = new MySqlCommand(
            "UPDATE media_items SET `OwnerKind` = @ownerKind, `OwnerID` = @ownerID, `Kind` = @kind, `SizeBytes` = @sizeBytes, `DateModified` = @dateModified, `IsMissing` = @isMissing,\n                `DateUpdated` = @dateUpdated, `UpdatedBy` = @updatedBy\n            WHERE `_id` = @id;",
            connection, transaction);
        command.Parameters.AddWithValue("@ownerKind", ownerKind);
        command.Parameters.AddWithValue("@ownerID", ownerID);
        // The kind is stored by its enum name.
        command.Parameters.AddWithValue("@kind", kind.ToString());
        // A row with no known size or date keeps NULL in that column.
        command.Parameters.AddWithValue("@sizeBytes", (object?)sizeBytes ?? System.DBNull.Value);
        command.Parameters.AddWithValue("@dateModified", dateModified is { } date ? (object)MySQLTimes.ToStored(date) : System.DBNull.Value);
        command.Parameters.AddWithValue("@isMissing", isMissing);
        command.Parameters.AddWithValue("@dateUpdated", MySQLTimes.ToStored(now));
        command.Parameters.AddWithValue("@updatedBy", this._caller.Name);
        command.Parameters.AddWithValue("@id", id);
        await command.ExecuteNonQueryAsync(token);
    }
}
