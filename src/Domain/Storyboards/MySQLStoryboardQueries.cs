using System.Text.Json;
using TELTATRO.Common.Logging;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;
using TELTATRO.VideoProducerContext.DataAccess.MySQL.Persistence;
using MySqlConnector;

namespace TELTATRO.VideoProducerContext.DataAccess.MySQL.Domain.Storyboards;

/// <summary>
/// Reads storyboards out of the MySQL database, each one with its keyframes. Opens its own
/// connection as the method is called and gives it back when the method finishes.
/// </summary>
public sealed class MySQLStoryboardQueries : IStoryboardQueries
{
    /// <summary>Every column of the storyboards table, in the order the reader expects.</summary>
    private const String SelectColumns =
        "`_id`, `Number`, `Title`, `BinFolder`, `BasePrompt`, `CharacterSheets`, `Locations`, `Scenes`, `NextStepMarks`, `DateCreated`, `CreatedBy`, `DateUpdated`, `UpdatedBy`, `Props`, `Version`, `CreditLedger`";

    private readonly MySQLConnectionSource _connections;
    private readonly IErrorLogger _logger;

    /// <summary>Builds the query against the given connection source.</summary>
    public MySQLStoryboardQueries(MySQLConnectionSource connections, IErrorLogger logger)
    {
        _connections = connections;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<Storyboard?> ByID(Guid id, CancellationToken token = default)
    {
        // Null when no row matches.
        IReadOnlyList<Storyboard> storyboards = await Load("WHERE `_id` = @id", "", token, ("@id", id));
        return storyboards.FirstOrDefault();
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<Storyboard>> All(CancellationToken token = default) =>
        Load("", "ORDER BY `Number` DESC", token);

    /// <inheritdoc />
    public async Task<Storyboard?> ByBinFolder(String binFolder, CancellationToken token = default)
    {
        // The folder is normalized so it matches the stored form. A folder that normalizes to
        // empty returns null without querying.
        String key = FilesContext.Core.Keys.RelativePath.Normalize(binFolder);
        if (key.Length == 0)
        {
            return null;
        }
        IReadOnlyList<Storyboard> storyboards =
            await Load("WHERE `BinFolder` = @binFolder", "", token, ("@binFolder", key));
        return storyboards.FirstOrDefault();
    }

    /// <summary>
    /// Opens the connection, reads the storyboards the condition matches, then reads the
    /// keyframes those storyboards own and gives each one its own.
    /// </summary>
    /// <param name="where">A WHERE clause over the storyboards table, or empty for all of them.</param>
    /// <param name="orderBy">An ORDER BY clause over the storyboards table, or empty for none.</param>
    /// <param name="token">Cancels the read.</param>
    /// <param name="parameters">Each SQL parameter name (with its at sign) and its value.</param>
    private async Task<IReadOnlyList<Storyboard>> Load(
        String @where, String orderBy, CancellationToken token, params (String Name, Object Value)[] parameters)
    {
        // Both reads share this one connection. A MySQL connection allows only one open reader at
        // a time, so the first reader's block must end before the keyframe command runs.
        await using MySqlConnection connection = await _connections.Open(token);

        List<Storyboard> storyboards = new List<Storyboard>();
        await using (MySqlCommand command =
                     Command(connection, $"SELECT {SelectColumns} FROM storyboards {@where} {orderBy};", parameters))
        await using (MySqlDataReader reader = await command.ExecuteReaderAsync(token))
        {
            while (await reader.ReadAsync(token))
            {
                storyboards.Add(MapStoryboard(reader));
            }
        }

        Dictionary<Guid, List<Keyframe>> keyframes = new Dictionary<Guid, List<Keyframe>>();
        // The keyframe query reuses the same WHERE clause as a subquery, so it takes the same
        // parameters again. Ordering by Sequence, then _id, gives each storyboard its keyframes in
        // sequence order, with ties kept in a fixed order.
        await using (MySqlCommand command =
                     Command(
                         connection,
                         $"SELECT {MySQLKeyframeTable.SelectColumns} FROM keyframes WHERE `StoryboardID` IN"
                         + $" (SELECT `_id` FROM storyboards {@where}) ORDER BY `StoryboardID`, `Sequence`, `_id`;",
                         parameters))
        await using (MySqlDataReader reader = await command.ExecuteReaderAsync(token))
        {
            while (await reader.ReadAsync(token))
            {
                Keyframe keyframe = MapKeyframe(reader);
                if (!keyframes.TryGetValue(keyframe.StoryboardID, out List<Keyframe>? mine))
                {
                    keyframes[keyframe.StoryboardID] = mine = new List<Keyframe>();
                }
                mine.Add(keyframe);
            }
        }

        // A storyboard with no keyframe rows is left with whatever Keyframes value the model
        // starts with.
        foreach (Storyboard storyboard in storyboards)
        {
            if (keyframes.TryGetValue(storyboard._id, out List<Keyframe>? mine))
            {
                storyboard.Keyframes = mine;
            }
        }
        return storyboards;
    }

    /// <summary>A command on the connection, with each value added as its named parameter.</summary>
    private static MySqlCommand Command(
        MySqlConnection connection, String sql, (String Name, Object Value)[] parameters)
    {
        MySqlCommand command = new MySqlCommand(sql, connection);
        foreach ((String name, Object value) in parameters)
        {
            // Each parameter's database type is taken from the runtime type of its value, for
            // example a Guid for @id or a string for @binFolder.
            command.Parameters.AddWithValue(name, value);
        }
        return command;
    }

    /// <summary>
    /// The ordinals here must follow the order of SelectColumns; adding or moving a column there
    /// means renumbering these reads.
    /// </summary>
    private Storyboard MapStoryboard(MySqlDataReader reader)
    {
        String binFolder = reader.GetString(3);
        String basePromptJSON = reader.GetString(4);
        (AnimaticApproval AnimaticApproval, Int32? AnimaticBuiltVersion) animatic =
            AnimaticMarksColumn.Read(basePromptJSON, binFolder, message => _logger.AddWarningToErrorLog(message));
        return new Storyboard
        {
            _id = reader.GetGuid(0),
            Number = reader.GetInt32(1),
            Title = reader.GetString(2),
            BinFolder = binFolder,
            BasePrompt = ReadJSON(basePromptJSON, new BasePrompt(), "BasePrompt", binFolder),
            AnimaticApproval = animatic.AnimaticApproval,
            AnimaticBuiltVersion = animatic.AnimaticBuiltVersion,
            CharacterSheets = ReadJSON(reader.GetString(5), new List<CharacterSheet>(), "CharacterSheets", binFolder),
            Locations = ReadJSON(reader.GetString(6), new List<Location>(), "Locations", binFolder),
            Scenes = ReadJSON(reader.GetString(7), new List<Scene>(), "Scenes", binFolder),
            NextStepMarks = ReadJSON(reader.GetString(8), new List<NextStepMark>(), "NextStepMarks", binFolder),
            DateCreated = MySQLTimes.FromStored(reader.GetDateTime(9)),
            CreatedBy = reader.GetString(10),
            DateUpdated = MySQLTimes.FromStored(reader.GetDateTime(11)),
            UpdatedBy = reader.GetString(12),
            Props = ReadJSON(reader.GetString(13), new List<Prop>(), "Props", binFolder),
            Version = reader.GetInt32(14),
            // A storyboard without a stored credit ledger starts with an empty one.
            CreditLedger = reader.IsDBNull(15)
                ? new CreditLedger()
                : ReadJSON(reader.GetString(15), new CreditLedger(), "CreditLedger", binFolder)
        };
    }

    /// <summary>
    /// A column's JSON as its typed value, or — when the column does not parse — the fallback and
    /// a warning naming the storyboard.
    /// </summary>
    /// <typeparam name="T">The type the column's JSON is.</typeparam>
    /// <param name="json">The column's JSON.</param>
    /// <param name="fallback">What the property is when the JSON does not parse.</param>
    /// <param name="column">The column, named in the warning.</param>
    /// <param name="label">The storyboard, named in the warning.</param>
    private T ReadJSON<T>(String json, T fallback, String column, String label)
    {
        // Only JsonException falls back. Any other failure from deserializing reaches the caller.
        try
        {
            return ContentJSON.Deserialize(json, fallback);
        }
        catch (JsonException)
        {
            _logger.AddWarningToErrorLog(
                $"The {column} column of the storyboard in '{label}' is not valid JSON; it was read as empty.");
            return fallback;
        }
    }

    /// <summary>Maps one keyframe row through its named columns.</summary>
    /// <param name="reader">The reader, positioned on the keyframe row.</param>
    /// <returns>The keyframe the row holds.</returns>
    private Keyframe MapKeyframe(MySqlDataReader reader)
    {
        // Keyframe columns are read by name, so the order of MySQLKeyframeTable.SelectColumns does
        // not matter here.
        Int32 Ordinal(String column) => reader.GetOrdinal(column);
        String GetTextColumn(String column) => reader.GetString(reader.GetOrdinal(column));
        Guid? GetOptionalGuid(String column) =>
            reader.IsDBNull(reader.GetOrdinal(column)) ? null : reader.GetGuid(reader.GetOrdinal(column));

        // The id is read first so the JSON warnings below can name the keyframe.
        Guid id = reader.GetGuid(Ordinal("_id"));
        // Unknown names leave Source, StoryLine and Making null, while Status and ClipQuality fall
        // back to their enum's zero value. A NULL Title stays null, a NULL MusicHitNote becomes
        // "", and a NULL PictureBaseline stays null without a warning.
        return new Keyframe
        {
            _id = id,
            StoryboardID = reader.GetGuid(Ordinal("StoryboardID")),
            Sequence = reader.GetInt32(Ordinal("Sequence")),
            SceneNumber = reader.GetInt32(Ordinal("SceneNumber")),
            Prompt = GetTextColumn("Prompt"),
            Motion = GetTextColumn("Motion"),
            CameraMovement = GetTextColumn("CameraMovement"),
            Transition = GetTextColumn("Transition"),
            DurationSeconds = reader.GetDouble(Ordinal("DurationSeconds")),
            Notes = GetTextColumn("Notes"),
            ImageMediaItemID = GetOptionalGuid("ImageMediaItemID"),
            Label = GetTextColumn("Label"),
            ShotType = GetTextColumn("ShotType"),
            Angle = GetTextColumn("Angle"),
            Source = ReadName<KeyframeSource>(GetTextColumn("Source")),
            SourceReference = GetTextColumn("SourceReference"),
            CueIn = GetTextColumn("CueIn"),
            CueOut = GetTextColumn("CueOut"),
            Narration = GetTextColumn("Narration"),
            Why = GetTextColumn("Why"),
            Overlay = GetTextColumn("Overlay"),
            Status = ReadName<KeyframeStatus>(GetTextColumn("Status")).GetValueOrDefault(),
            StoryLine = ReadName<StoryLine>(GetTextColumn("StoryLine")),
            AssetMediaItemID = GetOptionalGuid("AssetMediaItemID"),
            Characters = ReadJSON(
                GetTextColumn("Characters"), new List<KeyframeCharacter>(), "Characters", $"keyframe {id}"),
            NoOneOnScreen = reader.GetBoolean(Ordinal("NoOneOnScreen")),
            LocationID = GetOptionalGuid("LocationID"),
            Making = ReadName<KeyframeMaking>(GetTextColumn("Making")),
            Title = reader.IsDBNull(Ordinal("Title")) ? null : GetTextColumn("Title"),
            Lighting = GetTextColumn("Lighting"),
            Mood = GetTextColumn("Mood"),
            LocationViewID = GetOptionalGuid("LocationViewID"),
            EndImageMediaItemID = GetOptionalGuid("EndImageMediaItemID"),
            VideoMadeWith = GetTextColumn("VideoMadeWith"),
            WithAudio = reader.GetBoolean(Ordinal("WithAudio")),
            ClipQuality = ReadName<ClipQuality>(GetTextColumn("ClipQuality")).GetValueOrDefault(),
            CardImageMediaItemID = GetOptionalGuid("CardImageMediaItemID"),
            MadeFromKeyframeID = GetOptionalGuid("MadeFromKeyframeID"),
            MadeFromMediaItemID = GetOptionalGuid("MadeFromMediaItemID"),
            ChangeFromSource = GetTextColumn("ChangeFromSource"),
            Props = ReadJSON(GetTextColumn("Props"), new List<KeyframeProp>(), "Props", $"keyframe {id}"),
            Captions = GetTextColumn("Captions"),
            TransitionIn = GetTextColumn("TransitionIn"),
            PictureBaseline = reader.IsDBNull(Ordinal("PictureBaseline"))
                ? null
                : ReadJSON(GetTextColumn("PictureBaseline"), (PictureBaseline?)null, "PictureBaseline", $"keyframe {id}"),
            MusicHitSeconds = reader.IsDBNull(Ordinal("MusicHitSeconds"))
                ? null
                : reader.GetDouble(Ordinal("MusicHitSeconds")),
            MusicHitNote = reader.IsDBNull(Ordinal("MusicHitNote")) ? "" : GetTextColumn("MusicHitNote"),
            Version = reader.GetInt32(Ordinal("Version"))
        };
    }

    /// <summary>
    /// An enum value by the name the column holds, or null when the name is missing, is a number,
    /// or is not one of the enum's members.
    /// </summary>
    /// <typeparam name="TEnum">The enum the column holds.</typeparam>
    /// <param name="name">The enum member's name.</param>
    /// <returns>The value, or null.</returns>
    private static TEnum? ReadName<TEnum>(String name) where TEnum : struct, Enum =>
        !Int32.TryParse(name, out _)
        && Enum.TryParse(name, ignoreCase: true, out TEnum value) && Enum.IsDefined(value)
            ? value
            : null;
}
