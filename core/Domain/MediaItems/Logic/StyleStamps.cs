using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Logic;

public static class StyleStamps
{
    /// <summary>The stamp with <c>MadeWith</c> replaced; no stamp gives a new one holding only <c>MadeWith</c>.</summary>
    public static StyleStamp WithMadeWith(StyleStamp? stamp, string madeWith) =>
        (stamp ?? new StyleStamp()) with { MadeWith = madeWith };
}
