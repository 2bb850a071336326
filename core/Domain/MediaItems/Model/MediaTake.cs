namespace TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;

/// <summary>An uploaded take, with the note on what was wrong with it.</summary>
public sealed record MediaTake
{
    public string WhatWasWrong { get; init; } = "";
}
