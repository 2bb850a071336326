/*
 * The choices for a keyframe's source, status, story line, making and clip quality.
 */
namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

public enum KeyframeSource
{
    Generated,
    Uploaded
}

public enum KeyframeStatus
{
    Draft,
    Approved
}

public enum StoryLine
{
    Main,
    Cutaway
}

public enum KeyframeMaking
{
    Still,
    Clip
}

public enum ClipQuality
{
    Standard,
    High
}
