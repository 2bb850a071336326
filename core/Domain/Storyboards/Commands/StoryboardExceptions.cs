namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;

/// <summary>The storyboard changed since the saved copy was read; nothing was saved.</summary>
public sealed class StoryboardChangedException : Exception
{
    public StoryboardChangedException()
        : base("The storyboard changed since this copy of it was read, so nothing was saved. Read it again and redo the change.")
    {
    }

    public StoryboardChangedException(string message)
        : base(message)
    {
    }
}

/// <summary>A text is longer than its column holds; nothing was saved.</summary>
public sealed class StoryboardTextTooLongException : Exception
{
    public StoryboardTextTooLongException(string message)
        : base(message)
    {
    }
}
