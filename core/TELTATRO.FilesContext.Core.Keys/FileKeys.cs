namespace TELTATRO.FilesContext.Core.Keys;

/// <summary>Checks on the relative paths that key files in the store.</summary>
public static class FileKeys
{
    /// <summary>
    /// The normalized path (<c>""</c> for an empty one). A rooted path, one that starts with a
    /// separator or a drive such as <c>C:</c>, and one with a <c>.</c> or <c>..</c> segment are refused.
    /// </summary>
    public static string RequirePlainRelativePath(string path, string paramName)
    {
        ArgumentNullException.ThrowIfNull(path, paramName);

        if (path.StartsWith('/') || path.StartsWith('\\') || (path.Length >= 2 && char.IsAsciiLetter(path[0]) && path[1] == ':'))
        {
            throw new ArgumentException($"The path '{path}' must be relative to the store, not rooted.", paramName);
        }

        string[] segments = RelativePath.Segments(path);
        if (segments.Any(segment => segment is "." or ".."))
        {
            throw new ArgumentException($"The path '{path}' must not hold a '.' or '..' segment.", paramName);
        }

        return string.Join('/', segments);
    }
}
