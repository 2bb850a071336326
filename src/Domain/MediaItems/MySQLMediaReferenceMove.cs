/*
 * Repoints stored references from one media item to its replacement, using the connection and
 * transaction the caller supplies. Run first carries the caption and take over through
 * CarryOverCaptionAndTake. It then issues three bulk updates: a substring replace of the old id's
 * text in storyboard JSON columns, an exact-match swap in keyframe id columns, and a substring
 * replace in the media items' Take and StyleStamp columns. The returned count is the affected rows
 * plus the number of carry-over statements.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.DataAccess.MySQL.Persistence;
using MySqlConnector;

namespace TELTATRO.VideoProducerContext.DataAccess.MySQL.Domain.MediaItems
{
    internal static class MySQLMediaReferenceMove
    {
        /// <summary>
        /// Text columns where the id may sit anywhere inside the value, so they are matched with
        /// LIKE and rewritten with REPLACE.
        /// </summary>
        static readonly string[] StoryboardJSONColumns =
            new[] { "BasePrompt", "CharacterSheets", "Locations", "Scenes", "NextStepMarks", "Props" };

        /// <summary>
        /// Columns holding a whole id, compared for equality rather than by substring.
        /// </summary>
        static readonly string[] KeyframeIDColumns =
            new[] { "ImageMediaItemID", "EndImageMediaItemID", "AssetMediaItemID", "CardImageMediaItemID", "MadeFromMediaItemID" };

        public static async Task<int> Run(MySqlConnection connection, MySqlTransaction transaction,
            MediaItem old, MediaItem replacement, string callerName, DateTime now, CancellationToken token)
        {
            int changed = 0;
            // The "D" format gives the hyphenated 36-character form, which is used for REPLACE,
            // equality and LIKE alike, so only stored text in exactly this form is matched.
            string oldText = old._id.ToString("D");
            string newText = replacement._id.ToString("D");

            // Adds 0, 1 or 2 here, which counts statements run rather than rows.
            changed += await CarryOverCaptionAndTake(connection, transaction, old, replacement, callerName, now, token);

            changed += await Execute(connection, transaction,
                JSONSql("storyboards", StoryboardJSONColumns), oldText, newText, callerName, now, token);

            // IF keeps every column that does not equal the old id unchanged, while the OR filter
            // limits the update to rows with at least one match. Each of those rows' Version is raised,
            // so a copy read before the move fails its next save instead of naming the old item again.
            string keyframeSet = string.Join(", ", KeyframeIDColumns.Select(column => $"`{column}` = IF(`{column}` = @old, @new, `{column}`)"));
            string keyframeMatch = string.Join(" OR ", KeyframeIDColumns.Select(column => "`" + column + "` = @old"));
            // This statement sets neither DateUpdated nor UpdatedBy, so the null callerName is
            // bound as an empty string by Execute and goes unused.
            changed += await Execute(connection, transaction,
                $"UPDATE keyframes SET {keyframeSet}, `Version` = `Version` + 1 WHERE {keyframeMatch};", oldText, newText, null, now, token);

            // Runs after the carry-over, so an old id inside the Take just written to the
            // replacement is rewritten here as well.
            changed += await Execute(connection, transaction,
                JSONSql("media_items", new[] { "Take", "StyleStamp" }), oldText, newText, callerName, now, token);

            return changed;
        }

        static async Task<int> CarryOverCaptionAndTake(MySqlConnection connection, MySqlTransaction transaction,
            MediaItem old, MediaItem replacement, string callerName, DateTime now, CancellationToken token)
        {
            MediaCarryOver carry = MediaCarryOver.Of(old, replacement);
            // There is nothing to move, so no statement runs and zero is reported.
            if (!carry.Any)
            {
                return 0;
            }
            // A null written take is bound as DBNull so that the column becomes SQL NULL.
            await Update(connection, transaction, replacement._id, "`Caption` = @caption, `Take` = @take", callerName, now, token,
                ("@caption", carry.CaptionAfter(old, replacement)),
                ("@take", MediaTakeJSON.Write(carry.TakeAfter(old, replacement)) ?? (object)DBNull.Value));
            // Clearing the old item's Take leaves the take only on the replacement.
            if (carry.MoveTake)
            {
                await Update(connection, transaction, old._id, "`Take` = NULL", callerName, now, token);
            }
            // Counts statements run: 2 when the take moved, otherwise 1.
            return carry.MoveTake ? 2 : 1;
        }

        static async Task Update(MySqlConnection connection, MySqlTransaction transaction, Guid mediaID,
            string assignments, string callerName, DateTime now, CancellationToken token,
            params (string, object)[] parameters)
        {
            // The assignments text is spliced into the SQL, while values go through named
            // parameters, and every call also stamps DateUpdated and UpdatedBy.
            await using MySqlCommand command = new MySqlCommand(
                $"UPDATE media_items SET {assignments}, `DateUpdated` = @dateUpdated, `UpdatedBy` = @updatedBy WHERE `_id` = @id;",
                connection, transaction);
            foreach ((string name, object value) in parameters)
            {
                command.Parameters.AddWithValue(name, value);
            }
            command.Parameters.AddWithValue("@dateUpdated", now);
            command.Parameters.AddWithValue("@updatedBy", callerName);
            command.Parameters.AddWithValue("@id", mediaID);
            await command.ExecuteNonQueryAsync(token);
        }

        static string JSONSql(string table, string[] columns)
        {
            // For Take and StyleStamp this yields `Take` = REPLACE(`Take`, @old, @new),
            // `StyleStamp` = REPLACE(`StyleStamp`, @old, @new). A column without the id keeps its
            // value, and NULL stays NULL.
            string set = string.Join(", ", columns.Select(column => $"`{column}` = REPLACE(`{column}`, @old, @new)"));
            // A row is selected if any one column contains the id, and it is updated once even
            // when several columns match.
            string match = string.Join(" OR ", columns.Select(column => "`" + column + "` LIKE @like"));
            return $"UPDATE {table} SET {set}, `DateUpdated` = @dateUpdated, `UpdatedBy` = @updatedBy WHERE {match};";
        }

        static async Task<int> Execute(MySqlConnection connection, MySqlTransaction transaction,
            string sql, string oldText, string newText, string callerName, DateTime now, CancellationToken token)
        {
            await using MySqlCommand command = new MySqlCommand(sql, connection, transaction);
            command.Parameters.AddWithValue("@old", oldText);
            command.Parameters.AddWithValue("@new", newText);
            // Wrapping the id in % makes LIKE a substring test, and the id's hex digits and
            // hyphens contain no LIKE wildcards.
            command.Parameters.AddWithValue("@like", "%" + oldText + "%");
            command.Parameters.AddWithValue("@dateUpdated", now);
            command.Parameters.AddWithValue("@updatedBy", callerName ?? "");
            return await command.ExecuteNonQueryAsync(token);
        }
    }
}
