namespace TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;

/// <summary>The visual style applied to a picture.</summary>
public sealed record StyleStamp
{
    /// <summary>The tool the picture was made with.</summary>
    public string MadeWith { get; init; } = "";
}
