/*
 * Maps a path's suffix to a FileKind through one case-insensitive table; any path whose suffix is
 * not listed is Unreviewed.
 */
namespace TELTATRO.FilesContext.Core.Files;

/// <summary>A file's kind by its suffix, case-insensitive.</summary>
public static class FileKindByExtension
{
    /// <summary>
    /// The keys keep the leading dot because Path.GetExtension returns it. For example,
    /// "a/photo.JPG" gives ".JPG", which matches ".jpg" and so is Image. A path with no suffix
    /// gives "" and falls to Unreviewed.
    /// </summary>
    private static readonly Dictionary<string, FileKind> Kinds = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = FileKind.Image, [".jpg"] = FileKind.Image, [".jpeg"] = FileKind.Image, [".gif"] = FileKind.Image,
        [".webp"] = FileKind.Image, [".bmp"] = FileKind.Image, [".tif"] = FileKind.Image, [".tiff"] = FileKind.Image,
        [".mp4"] = FileKind.Video, [".mov"] = FileKind.Video, [".mkv"] = FileKind.Video, [".webm"] = FileKind.Video,
        [".avi"] = FileKind.Video, [".m4v"] = FileKind.Video,
        [".mp3"] = FileKind.Audio, [".wav"] = FileKind.Audio, [".m4a"] = FileKind.Audio, [".aac"] = FileKind.Audio,
        [".ogg"] = FileKind.Audio, [".flac"] = FileKind.Audio,
    };

    /// <summary>The kind the suffix names; <see cref="FileKind.Unreviewed"/> for any other.</summary>
    public static FileKind Of(string relativePath) =>
        Kinds.GetValueOrDefault(Path.GetExtension(relativePath ?? ""), FileKind.Unreviewed);
}
