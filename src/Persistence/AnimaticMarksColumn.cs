using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.DataAccess.MySQL.Persistence;

/// <summary>Marcas do ramo no <c>BasePromptContentJSON</c>, lado a lado do prompt: a aprovação do animatic
/// (<see cref="AnimaticApproval"/>) e a versão que já está na mídia renderizada
/// (<c>AnimaticBuiltVersion</c>). A leitura é tolerante: marca ausente ou inválida lê como
/// nenhuma versão construída/não aprovado.</summary>
internal static class AnimaticMarksColumn
{
    public const string ApprovalKey = "AnimaticApproval";
    public const string BuiltVersionKey = "AnimaticBuiltVersion";

    /// <summary>JSON do prompt com as marcas vivas do ramo juntas: aprovação presente só quando aprovado,
    /// versão construída presente só quando existe.</summary>
    public static string Write(Storyboard storyboard)
    {
        // BasePrompt must serialize to a JSON object. A null prompt or a non-object value throws
        // here.
        System.Text.Json.Nodes.JsonObject node =
            System.Text.Json.JsonSerializer.SerializeToNode(storyboard.BasePrompt, ContentJSON.Options)!.AsObject();

        // Absent marks are left out instead of being written as null. When read back they count as
        // missing and raise no warning. A prompt property with the same key would be overwritten.
        if (storyboard.AnimaticApproval is { } approval)
            node[ApprovalKey] = System.Text.Json.JsonSerializer.SerializeToNode(approval, ContentJSON.Options);

        if (storyboard.AnimaticBuiltVersion is { } builtVersion)
            node[BuiltVersionKey] = builtVersion;

        return node.ToJsonString(ContentJSON.Options);
    }

    /// <summary>Marcas do prompt do ramo: aprovação e versão construída. Ausência, valor corrompido ou
    /// versão inválida leem como nenhum dos dois, reportando o ocorrido quando a marca existe.</summary>
    public static (AnimaticApproval? Approval, int? BuiltVersion) Read(string basePromptJSON, string label, Action<string> warn)
    {
        if (string.IsNullOrWhiteSpace(basePromptJSON))
            return (null, null);

        System.Text.Json.Nodes.JsonObject node;
        try
        {
            node = System.Text.Json.Nodes.JsonNode.Parse(basePromptJSON) as System.Text.Json.Nodes.JsonObject;
        }
        catch (System.Text.Json.JsonException)
        {
            // Unparseable or non-object text reads as no marks, with no warning. Warnings are
            // raised only for marks that exist.
            return (null, null);
        }

        if (node is null)
            return (null, null);

        // Each mark is checked on its own, so an invalid approval does not discard a valid built
        // version.
        return (ReadApproval(node[ApprovalKey], label, warn), ReadBuiltVersion(node[BuiltVersionKey], label, warn));
    }

    private static AnimaticApproval? ReadApproval(System.Text.Json.Nodes.JsonNode mark, string label, Action<string> warn)
    {
        if (mark is null)
            return null;

        // Only an object with Version of at least 1 counts. A scalar, an array, a failed
        // deserialization or version 0 all warn and read as not approved.
        if (mark is System.Text.Json.Nodes.JsonObject)
        {
            try
            {
                AnimaticApproval approval = System.Text.Json.JsonSerializer.Deserialize<AnimaticApproval>(mark, ContentJSON.Options);
                if (approval is { Version: >= 1 })
                    return approval;
            }
            catch (System.Text.Json.JsonException)
            {
            }
        }

        warn($"The animatic approval of the storyboard in '{label}' is not valid; it was read as not approved.");
        return null;
    }

    private static int? ReadBuiltVersion(System.Text.Json.Nodes.JsonNode built, string label, Action<string> warn)
    {
        if (built is null)
            return null;

        // A string such as "3", a fraction, a value outside int range, zero or a negative number
        // all fail here and warn.
        if (built is System.Text.Json.Nodes.JsonValue value && value.TryGetValue<int>(out int number) && number >= 1)
            return number;

        warn($"The built animatic version of the storyboard in '{label}' is not valid; it was read as none built.");
        return null;
    }
}
