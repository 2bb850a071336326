using System.Globalization;

using TELTATRO.Data.Core;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.DataAccess.MySQL.Persistence;

namespace TELTATRO.VideoProducerContext.DataAccess.MySQL.Domain.Storyboards;

using MySqlConnector;

/// The keyframes table in one place: its columns, the SQL that writes a
/// keyframe, the locked read that precedes a write, and the check that
/// decides which version a save lands at.
///
/// A save whose content equals what is stored keeps the stored version. A
/// changed copy whose version is neither 0 nor the stored one is a stale
/// copy, and the save is refused with a StoryboardChangedException.
internal static class MySQLKeyframeTable
{
    /// The width of the VideoMadeWith column. A longer value is refused
    /// before the write with a message that names the shot.
    private const int VideoMadeWithMost = 255;
    /// Every content column a keyframe is written to, in the order they are
    /// selected and compared.
    private static readonly string[] ContentColumns = new[]
    {
        "StoryboardID", "Sequence", "SceneNumber", "Prompt", "Motion",
        "CameraMovement", "Transition", "DurationSeconds", "Notes",
        "ImageMediaItemID", "Label", "ShotType", "Angle", "Source",
        "SourceReference", "CueIn", "CueOut", "Narration", "Why", "Overlay",
        "Status", "StoryLine", "AssetMediaItemID", "Characters",
        "NoOneOnScreen", "LocationID", "Making", "Title", "Lighting",
        "Mood", "LocationViewID", "EndImageMediaItemID", "VideoMadeWith",
        "WithAudio", "ClipQuality", "CardImageMediaItemID",
        "MadeFromKeyframeID", "MadeFromMediaItemID", "ChangeFromSource",
        "Props", "Captions", "TransitionIn", "PictureBaseline",
        "MusicHitSeconds", "MusicHitNote",
    };

    /// The keys first, then every content column.
    public static readonly string SelectColumns =
        "`_id`, `FriendlyID`, `Version`, "
        + string.Join(", ", ContentColumns.Select(column => $"`{column}`"));

    /// The statement that writes a keyframe row: a new _id inserts, an
    /// existing one updates Version and the content columns. Sequence and
    /// FriendlyID are part of the update only when writesSequenceOnUpdate is
    /// true; otherwise an existing row keeps its place and the FriendlyID
    /// that goes with it.
    public static string UpsertSql(bool writesSequenceOnUpdate)
    {
        // _id is never updated, since it is the key the duplicate is found by.
        IEnumerable<string> toUpdate = ContentColumns
            .Where(column => writesSequenceOnUpdate || column != "Sequence")
            .Select(column => $"`{column}` = VALUES(`{column}`)");
        // The column list and the VALUES list are both built from ContentColumns in the same
        // order. Each column there needs a matching @column parameter in AddParameters, or both
        // this statement and SameContent fail to find it.
        return $"INSERT INTO keyframes (`_id`, `FriendlyID`, `Version`, "
            + $"{string.Join(", ", ContentColumns.Select(column => "`" + column + "`"))})\n"
            + $"            VALUES (@_id, @FriendlyID, @Version, "
            + $"{string.Join(", ", ContentColumns.Select(column => "@" + column))})\n"
            + $"            ON DUPLICATE KEY UPDATE "
            + (writesSequenceOnUpdate ? "`FriendlyID` = VALUES(`FriendlyID`), " : "")
            + $"`Version` = VALUES(`Version`), {string.Join(", ", toUpdate)};";
    }

    /// The FriendlyID a keyframe at the given sequence carries, taken from
    /// Keyframe itself so both always agree.
    public static string FriendlyIDAt(int sequence)
        => new Keyframe { Sequence = sequence }.FriendlyID;

    /// Reads the rows matching the caller's condition FOR UPDATE, so they stay
    /// locked until the transaction ends, and returns each row's version and
    /// canonical content keyed by _id.
    public static async Task<Dictionary<Guid, StoredKeyframe>?> ReadForWrite(
        MySqlConnection connection, MySqlTransaction transaction,
        string where, (string name, object value) parameter, CancellationToken token)
    {
        // The condition is pasted into the statement as text. Only the single parameter value is
        // bound.
        await using MySqlCommand command = new(
            $"SELECT {SelectColumns} FROM keyframes WHERE {where} FOR UPDATE;", connection, transaction);
        command.Parameters.AddWithValue(parameter.name, parameter.value);
        await using MySqlDataReader reader = await command.ExecuteReaderAsync(token);
        // When no row matches, an empty dictionary is returned.
        Dictionary<Guid, StoredKeyframe> stored = new();
        while (await reader.ReadAsync(token))
        {
            Guid _id = reader.GetGuid(reader.GetOrdinal("_id"));
            int version = reader.GetInt32(reader.GetOrdinal("Version"));
            // Canonical, for the same reason the copy's side of the
            // comparison is: the database may hand a value back in another
            // type than the one that was written.
            Dictionary<string, string> content = ContentColumns
                .ToDictionary(column => column, column => Canonical(reader.GetValue(reader.GetOrdinal(column))));
            stored[_id] = new StoredKeyframe(version, content);
        }
        return stored;
    }

    /// Decides the version a save writes the keyframe at:
    ///
    ///   no stored row                     1.
    ///   same content as stored            the stored version.
    ///   changed, copy's version 0 or the  the stored version plus one.
    ///   stored one
    ///   changed, any other version        StoryboardChangedException.
    public static int VersionToWrite(Keyframe keyframe, StoredKeyframe? stored)
    {
        if (stored is null)
        {
            // A row not yet stored always starts at 1, whatever version the copy carries.
            return 1;
        }
        // Content only: id and version are not part of what a save changes.
        if (SameContent(keyframe, stored))
        {
            // An unchanged copy is never refused, even if its version is old. For example, stored
            // 4 and copy 2 with the same content saves at 4.
            return stored.Version;
        }
        // Version 0 is a copy without a version and is accepted over any stored version. With
        // stored 4, a changed copy at 4 or 0 saves at 5, while a changed copy at 3 throws.
        if (keyframe.Version != 0 && keyframe.Version != stored.Version)
        {
            throw new StoryboardChangedException(CardChanged(keyframe));
        }
        return stored.Version + 1;
    }

    /// The message for a stale copy, naming the shot.
    public static string CardChanged(Keyframe keyframe)
        => $"Shot {keyframe.ShotName()} changed since this copy of it was read, so nothing was "
            + "saved. Read the card again and redo only the change you meant.";

    /// Adds every column of the keyframe as a parameter named @column, so the
    /// write and the content comparison use one source.
    public static void AddParameters(MySqlCommand command, Keyframe keyframe)
    {
        // The check runs before any parameter is added, so a refused save writes nothing.
        if (keyframe.VideoMadeWith.Length > VideoMadeWithMost)
        {
            throw new StoryboardTextTooLongException(
                $"Shot {keyframe.ShotName()}'s video tool name is {keyframe.VideoMadeWith.Length}"
                + $" characters; at most {VideoMadeWithMost} fit. Shorten it and save again. "
                + "Nothing was saved.");
        }
        MySqlParameterCollection parameters = command.Parameters;
        parameters.AddWithValue("@_id", keyframe._id);
        parameters.AddWithValue("@Version", keyframe.Version);
        parameters.AddWithValue("@FriendlyID", keyframe.FriendlyID);
        parameters.AddWithValue("@StoryboardID", keyframe.StoryboardID);
        parameters.AddWithValue("@Sequence", keyframe.Sequence);
        parameters.AddWithValue("@SceneNumber", keyframe.SceneNumber);
        parameters.AddWithValue("@Prompt", keyframe.Prompt);
        parameters.AddWithValue("@Motion", keyframe.Motion);
        parameters.AddWithValue("@CameraMovement", keyframe.CameraMovement);
        parameters.AddWithValue("@Transition", keyframe.Transition);
        parameters.AddWithValue("@DurationSeconds", keyframe.DurationSeconds);
        parameters.AddWithValue("@Notes", keyframe.Notes);
        parameters.AddWithValue("@ImageMediaItemID", keyframe.ImageMediaItemID ?? (object)DBNull.Value);
        parameters.AddWithValue("@Label", keyframe.Label);
        parameters.AddWithValue("@ShotType", keyframe.ShotType);
        parameters.AddWithValue("@Angle", keyframe.Angle);
        // Left null, Source is written as "" rather than SQL NULL.
        parameters.AddWithValue("@Source", keyframe.Source?.ToString() ?? "");
        parameters.AddWithValue("@SourceReference", keyframe.SourceReference);
        parameters.AddWithValue("@CueIn", keyframe.CueIn);
        parameters.AddWithValue("@CueOut", keyframe.CueOut);
        parameters.AddWithValue("@Narration", keyframe.Narration);
        parameters.AddWithValue("@Why", keyframe.Why);
        parameters.AddWithValue("@Overlay", keyframe.Overlay);
        // Enums are stored by name.
        parameters.AddWithValue("@Status", keyframe.Status.ToString());
        // Same shape as the Source column above.
        parameters.AddWithValue("@StoryLine", keyframe.StoryLine?.ToString() ?? "");
        parameters.AddWithValue("@AssetMediaItemID", keyframe.AssetMediaItemID ?? (object)DBNull.Value);
        // Lists are stored and compared as JSON text. The same items in another order count as a
        // change.
        parameters.AddWithValue("@Characters",
            ContentJSON.Serialize<List<KeyframeCharacter>>(keyframe.Characters));
        parameters.AddWithValue("@NoOneOnScreen", keyframe.NoOneOnScreen);
        parameters.AddWithValue("@LocationID", keyframe.LocationID ?? (object)DBNull.Value);
        // Same shape as the Source column above.
        parameters.AddWithValue("@Making", keyframe.Making?.ToString() ?? "");
        // Left null, the title is written as SQL NULL, so an unset title
        // stays apart from one somebody wrote.
        parameters.AddWithValue("@Title", keyframe.Title ?? (object)DBNull.Value);
        parameters.AddWithValue("@Lighting", keyframe.Lighting);
        parameters.AddWithValue("@Mood", keyframe.Mood);
        parameters.AddWithValue("@LocationViewID", keyframe.LocationViewID ?? (object)DBNull.Value);
        parameters.AddWithValue("@EndImageMediaItemID",
            keyframe.EndImageMediaItemID ?? (object)DBNull.Value);
        parameters.AddWithValue("@VideoMadeWith", keyframe.VideoMadeWith);
        parameters.AddWithValue("@WithAudio", keyframe.WithAudio);
        parameters.AddWithValue("@ClipQuality", keyframe.ClipQuality.ToString());
        parameters.AddWithValue("@CardImageMediaItemID",
            keyframe.CardImageMediaItemID ?? (object)DBNull.Value);
        parameters.AddWithValue("@MadeFromKeyframeID", keyframe.MadeFromKeyframeID ?? (object)DBNull.Value);
        parameters.AddWithValue("@MadeFromMediaItemID", keyframe.MadeFromMediaItemID ?? (object)DBNull.Value);
        parameters.AddWithValue("@ChangeFromSource", keyframe.ChangeFromSource);
        parameters.AddWithValue("@Props", ContentJSON.Serialize<List<KeyframeProp>>(keyframe.Props));
        parameters.AddWithValue("@Captions", keyframe.Captions);
        parameters.AddWithValue("@TransitionIn", keyframe.TransitionIn);
        // An unset baseline is stored as SQL NULL rather than as serialized JSON.
        parameters.AddWithValue("@PictureBaseline", keyframe.PictureBaseline is null
            ? (object)DBNull.Value
            : ContentJSON.Serialize<PictureBaseline>(keyframe.PictureBaseline));
        parameters.AddWithValue("@MusicHitSeconds", keyframe.MusicHitSeconds ?? (object)DBNull.Value);
        parameters.AddWithValue("@MusicHitNote",
            string.IsNullOrEmpty(keyframe.MusicHitNote) ? DBNull.Value : keyframe.MusicHitNote);
    }

    /// Do the copy and the stored row hold the same content? Every content
    /// column but Sequence is compared, each side through Canonical.
    private static bool SameContent(Keyframe keyframe, StoredKeyframe stored)
    {
        using MySqlCommand probe = new();
        // The comparison runs through the same AddParameters the write uses, so it sees exactly
        // what would be sent. That includes DBNull for unset ids, "" for unset Source, and the
        // length check, which can throw here too.
        AddParameters(probe, keyframe);
        // Sequence is left out so a shot that only moved keeps its stored version. For example,
        // stored version 5 moved from place 3 to 4 with nothing else changed still saves at 5.
        return ContentColumns.Where(column => column != "Sequence").All(column =>
            Canonical(probe.Parameters["@" + column].Value) == stored.Content[column]);
    }

    /// One string form for a value on both sides of SameContent: null and
    /// DBNull share a marker, a Guid uses its "D" form, a bool is "1" or "0",
    /// a formattable value uses the invariant culture, anything else its
    /// ToString.
    private static string Canonical(object? value)
        => value switch
        {
            null or DBNull => "\0null",
            Guid guid => guid.ToString("D"),
            bool flag => flag ? "1" : "0",
            IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? "",
        };
}

/// <summary>
/// The version and the canonical content of a row read under lock, keyed by column name.
/// </summary>
internal sealed record StoredKeyframe(int Version, Dictionary<string, string> Content);
