namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>Who and what changed a keyframe's picture.</summary>
public interface IPictureChangeSource
{
    string Name { get; }

    string? MadeWith { get; }

    string? Note { get; }
}

public sealed record PictureChangeSource(string Name, string? MadeWith, string? Note) : IPictureChangeSource;
