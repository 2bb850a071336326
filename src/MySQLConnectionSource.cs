using MySqlConnector;

namespace TELTATRO.VideoProducerContext.DataAccess.MySQL;

/// <summary>Cria as conexões MySQL desta biblioteca. O <c>DateTimeKind</c> é <c>Utc</c>,
/// contrapartida da conversão UTC+0 nas gravações e leituras.</summary>
public sealed class MySQLConnectionSource
{
    private readonly string _connectionString;

    public MySQLConnectionSource(string connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
            throw new ArgumentException("A MySQL connection string is required.", nameof(connectionString));

        // Utc kind makes DATETIME values read back as UTC, matching MySQLTimes. UseAffectedRows
        // false makes updates report matched rows, so an unchanged row still counts.
        MySqlConnectionStringBuilder builder = new(connectionString)
        {
            DateTimeKind = MySqlDateTimeKind.Utc,
            UseAffectedRows = false
        };

        _connectionString = builder.ConnectionString;
    }

    /// <summary>Abre uma nova conexão no destino configurado.</summary>
    public async Task<MySqlConnection> Open(CancellationToken token)
    {
        MySqlConnection connection = new(_connectionString);
        try
        {
            await connection.OpenAsync(token);
            return connection;
        }
        catch
        {
            // The caller never receives a connection that failed to open, so it is disposed here
            // before rethrowing.
            await connection.DisposeAsync();
            throw;
        }
    }
}
