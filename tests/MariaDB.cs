/*
 * Sets up the MySQL data layer for the tests. MariaDB creates a database with a unique name on the
 * server that VIDEOPRODUCER_MYSQL names, or on the local default. It loads schema.sql from the
 * test output folder into that database and drops the database on dispose. Scalar lets a test run
 * its own SQL against it. Caller builds a service provider with a fake clock, registers itself as
 * the caller and the error logger, adds the data registration, and resolves every service from one
 * scope.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Time.Testing;
using MySqlConnector;
using TELTATRO.Common.Logging;
using TELTATRO.VideoProducerContext.DataAccess.MySQL;
using TELTATRO.VideoProducerContext.DataAccess.MySQL.Registration;

namespace TELTATRO.VideoProducerContext.DataAccess.MySQL.Tests;

/// <summary>A database of the test class's own on the server that VIDEOPRODUCER_MYSQL names, made from src/schema.sql.</summary>
public sealed class MariaDB : IAsyncLifetime
{
    private static readonly string Server = Environment.GetEnvironmentVariable("VIDEOPRODUCER_MYSQL")
        ?? "Server=localhost;User ID=videoproducer;Password=videoproducer";

    /// <summary>
    /// Twelve hex digits of a new Guid give each fixture instance its own database, so separate
    /// test classes never share rows.
    /// </summary>
    private readonly string _name = "videoproducer_test_" + Guid.NewGuid().ToString("N")[..12];

    public string ConnectionString { get; private set; } = "";

    public async Task InitializeAsync()
    {
        await Execute(Server, $"CREATE DATABASE `{_name}`;");
        // Server names no database, and the builder adds the new one. Create and drop go through
        // Server because the database does not exist yet or is being removed.
        ConnectionString = new MySqlConnectionStringBuilder(Server) { Database = _name }.ConnectionString;
        // The whole schema script is sent as one command text.
        await Execute(ConnectionString, await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "schema.sql")));
    }

    public Task DisposeAsync() => Execute(Server, $"DROP DATABASE IF EXISTS `{_name}`;");

    /// <summary>Runs SQL of the test's own against the database, as another writer would.</summary>
    public Task<object?> Scalar(string sql, params (string Name, object Value)[] parameters) =>
        Execute(ConnectionString, sql, parameters);

    private static async Task<object?> Execute(string connectionString, string sql, params (string Name, object Value)[] parameters)
    {
        await using MySqlConnection connection = new(connectionString);
        await connection.OpenAsync();
        await using MySqlCommand command = new(sql, connection);
        foreach ((string name, object value) in parameters)
        {
            // Values are bound by name; for example, ("@id", guid) fills @id in the SQL.
            // ExecuteScalarAsync returns only the first column of the first row.
            command.Parameters.AddWithValue(name, value);
        }

        return await command.ExecuteScalarAsync();
    }
}

/// <summary>The services a caller builds: its own caller, logger and clock, then the registration.</summary>
public sealed class Caller : IAsyncDisposable, IVideoProducerCaller, IErrorLogger
{
    private readonly ServiceProvider _provider;
    private readonly AsyncServiceScope _scope;

    public Caller(MariaDB database, string name = "tester")
    {
        Name = name;
        ServiceCollection services = new();
        // Clock's initializer runs before this constructor body, so the instance registered here
        // is the same one the tests move with Advance.
        services.AddSingleton<TimeProvider>(Clock);
        services.AddSingleton<IVideoProducerCaller>(this);
        services.AddSingleton<IErrorLogger>(this);
        services.AddVideoProducerMySQLData(database.ConnectionString);
        // validateScopes makes the provider refuse to resolve scoped services from the root, so
        // all resolving goes through _scope.
        _provider = services.BuildServiceProvider(validateScopes: true);
        _scope = _provider.CreateAsyncScope();
    }

    public string Name { get; }

    public FakeTimeProvider Clock { get; } = new(new DateTimeOffset(2026, 12, 14, 8, 0, 0, TimeSpan.Zero).AddTicks(1234567));

    public List<string> Warnings { get; } = [];

    public void AddWarningToErrorLog(string message) => Warnings.Add(message);

    public T Get<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();

    public async ValueTask DisposeAsync()
    {
        // The scope is disposed before the provider that made it.
        await _scope.DisposeAsync();
        await _provider.DisposeAsync();
    }
}
