namespace TELTATRO.FilesContext.Core.Files;

/// <summary>One file of a listed folder.</summary>
public sealed record FileEntry(string RelativePath, long SizeBytes, DateTimeOffset DateModified);
