/*
 * Reads media items from the MySQL media_items table and turns each row into a MediaItem. Every
 * public lookup appends its own WHERE or ORDER BY clause to the shared column list and passes it
 * to Query. Query opens a connection, binds the named parameters, maps each row through
 * MySQLMediaItemTable.Map and disposes everything before returning. Single-item lookups return the
 * first row or null, and list lookups sort by RelativePath.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using MySqlConnector;

using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;

namespace TELTATRO.VideoProducerContext.DataAccess.MySQL.Domain.MediaItems;

public sealed class MySQLMediaItemQueries : IMediaItemQueries
{
	/// <summary>
	/// Shared by every lookup, so all of them return the same columns.
	/// </summary>
	private const string SelectFrom =
		"SELECT `_id`, `Number`, `RelativePath`, `Kind`, `OwnerKind`, `OwnerID`, `Caption`, `IsUsed`, `IsMissing`, " +
		"`SizeBytes`, `DateModified`, `DateCreated`, `CreatedBy`, `DateUpdated`, `UpdatedBy`, `Take`, `StyleStamp` " +
		"FROM media_items";

	private readonly MySQLConnectionSource _connections;

	public MySQLMediaItemQueries(MySQLConnectionSource connections)
	{
		_connections = connections;
	}

	public async Task<MediaItem?> ByID(Guid id, CancellationToken token = default)
	{
		IReadOnlyList<MediaItem> rows = await Query(
			$"{SelectFrom} " +
			$"WHERE `_id` = @id;",
			token,
			("@id", id));
		// FirstOrDefault yields null when no row matches the id.
		return rows.FirstOrDefault();
	}

	public async Task<MediaItem?> ByRelativePath(string relativePath, CancellationToken token = default)
	{
		// The path is searched with forward slashes, so "clips\intro.mp4" is looked up as
		// "clips/intro.mp4".
		string key = relativePath.Replace('\\', '/');
		IReadOnlyList<MediaItem> rows = await Query(
			$"{SelectFrom} " +
			$"WHERE `RelativePath` = @relativePath;",
			token,
			("@relativePath", key));
		return rows.FirstOrDefault();
	}

	public Task<IReadOnlyList<MediaItem>> ForOwner(string ownerKind, Guid ownerID, CancellationToken token = default)
	{
		return Query(
			$"{SelectFrom} " +
			$"WHERE `OwnerKind` = @ownerKind AND `OwnerID` = @ownerID " +
			$"ORDER BY `RelativePath`;",
			token,
			("@ownerKind", ownerKind),
			("@ownerID", ownerID));
	}

	public Task<IReadOnlyList<MediaItem>> UnderFolder(string relativeFolder, CancellationToken token = default)
	{
		string prefix = MySQLMediaItemTable.FolderPrefix(relativeFolder);
		// An empty prefix adds no filter, so the whole table comes back sorted by path.
		if (prefix.Length == 0)
		{
			return Query(
				$"{SelectFrom} " +
				$"ORDER BY `RelativePath`;",
				token);
		}

		return Query(
			$"{SelectFrom} " +
			$"WHERE `RelativePath` LIKE @pattern ORDER BY `RelativePath`;",
			token,
			("@pattern", MySQLMediaItemTable.LikePrefixPattern(prefix)));
	}

	private async Task<IReadOnlyList<MediaItem>> Query(
		string sql,
		CancellationToken token,
		params (string Name, object Value)[] parameters)
	{
		await using MySqlConnection conn = await _connections.Open(token);
		await using MySqlCommand cmd = new(sql, conn);

		foreach ((string name, object value) in parameters)
			cmd.Parameters.AddWithValue(name, value);

		await using MySqlDataReader reader = await cmd.ExecuteReaderAsync(token);
		// All rows are read into a list before the reader and connection are disposed, so the
		// result stays usable after the connection closes.
		List<MediaItem> items = new();
		while (await reader.ReadAsync(token))
			items.Add(MySQLMediaItemTable.Map(reader));
		return items;
	}
}
