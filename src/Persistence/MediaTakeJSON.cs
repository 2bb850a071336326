using System.Text.Json;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;

namespace TELTATRO.VideoProducerContext.DataAccess.MySQL.Persistence;

/// <summary>(De)serialização JSON da coluna <c>TakeJSON</c> (take do upload). Falha de leitura descarta só o take: upload sem metadados.</summary>
internal static class MediaTakeJSON
{
    /// <summary>Texto persistido do take; <c>null</c> quando não há take.</summary>
    public static string Write(MediaTake take) => take is null ? null : ContentJSON.Serialize(take);

    /// <summary>Take da linha; <c>null</c> quando vazio, nulo ou corrompido.</summary>
    public static MediaTake Read(object json)
    {
        // DBNull and the empty string mean no take. Whitespace-only text reaches the parser and is
        // caught below as corrupt.
        if (json is not string text || text.Length == 0)
            return null;

        try
        {
            return JsonSerializer.Deserialize<MediaTake>(text, ContentJSON.Options);
        }
        catch (JsonException)
        {
            // Only JsonException is swallowed, so a corrupt column costs just the take. A JSON
            // null literal also reads as no take.
            return null;
        }
    }
}
