using System.Text.Json;
using System.Text.Json.Serialization;

namespace TELTATRO.VideoProducerContext.DataAccess.MySQL.Persistence;

/// <summary>(De)serialização JSON compartilhada das colunas do MySQL. Por baixo de
/// <c>JsonPropertyName</c>, os nomes de propriedade do modelo são a chave persistida —
/// renomeá-los sem os atributos quebraria a leitura de bancos já gravados. Enums
/// serializam por nome. Leitura tolerante a texto vazio devolvido pelo driver para colunas JSON nulas.</summary>
internal static class ContentJSON
{
    public static readonly JsonSerializerOptions Options = new()
    {
        Converters = { new JsonStringEnumConverter() },
        PropertyNameCaseInsensitive = true
    };

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);

    /// <summary>JSON da coluna lido em <typeparamref name="T"/>; vazio ou nulo leem como <paramref name="fallback"/>.</summary>
    public static T Deserialize<T>(object json, T fallback)
    {
        // DBNull, any non-string value and blank text return fallback. Malformed JSON still
        // throws.
        if (json is not string text || string.IsNullOrWhiteSpace(text))
            return fallback;

        // A JSON null literal also yields fallback.
        return JsonSerializer.Deserialize<T>(text, Options) ?? fallback;
    }
}
