namespace TELTATRO.VideoProducerContext.DataAccess.MySQL;

/// <summary>Ponto único onde o instante em UTC chega à linha do banco já truncado na precisão das colunas.</summary>
internal static class MySQLTimes
{
    private const long TicksPerMicrosecond = 10L;

    /// <summary>
    /// Truncates to whole microseconds, which is 10 ticks each. For example, 1234567 UTC ticks are
    /// stored as 1234560.
    /// </summary>
    public static DateTime ToStored(DateTimeOffset value) => new(value.UtcTicks / TicksPerMicrosecond * TicksPerMicrosecond, DateTimeKind.Utc);

    public static DateTimeOffset FromStored(DateTime value) => new(DateTime.SpecifyKind(value, DateTimeKind.Utc));
    
    public static DateTimeOffset? AsStored(DateTimeOffset? value)
    {
        if (value is not { } moment)
            return null;

        // Applies the same truncation and keeps null as null, giving the value as the row will
        // hold it.
        return new DateTimeOffset(moment.UtcTicks / TicksPerMicrosecond * TicksPerMicrosecond, TimeSpan.Zero);
    }
}
