namespace TELTATRO.FilesContext.Core.Files;

/// <summary>What a file holds, as far as its suffix tells.</summary>
public enum FileKind
{
    Unreviewed,
    Image,
    Video,
    Audio
}
