namespace TELTATRO.FilesContext.Core.Keys;

/// <summary>The one place that decides what a relative path's pieces are.</summary>
public static class RelativePath
{
    private static readonly char[] Separators = ['/', '\\'];

    /// <summary>The path's pieces, split on <c>/</c> and <c>\</c>, empty pieces dropped.</summary>
    public static string[] Segments(string path) =>
        (path ?? "").Split(Separators, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>The segments joined with <c>/</c>; <c>""</c> for the root.</summary>
    public static string Normalize(string path) => string.Join('/', Segments(path));
}
