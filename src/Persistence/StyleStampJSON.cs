using System.Text.Json;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;

namespace TELTATRO.VideoProducerContext.DataAccess.MySQL.Persistence;

/// <summary>(De)serialização JSON da coluna <c>StyleStampJSON</c> (estilo visual aplicado à foto).
/// Texto nulo ou vazio lê como estampa ausente (foto sem transformação aplicada);
/// coluna corrompida também lê como estampa ausente, sem derrubar a mídia.</summary>
internal static class StyleStampJSON
{
    /// <summary>Texto persistido da estampa; <c>null</c> quando não há estampa.</summary>
    public static string Write(StyleStamp stamp) => stamp is null ? null : ContentJSON.Serialize(stamp);

    /// <summary>Estampa da linha; <c>null</c> quando vazia ou corrompida.</summary>
    public static StyleStamp Read(object json)
    {
        // DBNull and the empty string mean no stamp. Whitespace-only text reaches the parser and
        // is caught below as corrupt.
        if (json is not string text || text.Length == 0)
            return null;

        try
        {
            return JsonSerializer.Deserialize<StyleStamp>(text, ContentJSON.Options);
        }
        catch (JsonException)
        {
            // Only JsonException is swallowed, so a corrupt column costs just the stamp and other
            // failures still propagate.
            return null;
        }
    }
}
