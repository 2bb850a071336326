namespace TELTATRO.Common.Logging;

/// <summary>Where a library reports what it read or skipped without failing. Handed in by the caller.</summary>
public interface IErrorLogger
{
    void AddWarningToErrorLog(string message);
}
