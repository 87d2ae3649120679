/*
 * Checks LegacyCompatibilityStore against a real PostgreSQL database. AvailableAsync must follow
 * whether the control table exists and what its Enabled flag holds. ScalarAsync must bind named
 * parameters and leave the connection closed. The first test makes all its changes inside one
 * transaction that is never committed.
 */
using System.Data;
using Calvavio.Licensing.Common;
using Npgsql;

namespace Calvavio.Tests.Licensing;

// Needs the PostgreSQL server that .ci/postgres.sh starts; ERC_TEST_PG overrides the connection.
public class LegacyCompatibilityStoreTests
{
    /// <summary>
    /// The environment variable wins; otherwise a local server with a fixed test account is used.
    /// </summary>
    private static NpgsqlConnection Connect() => new(Environment.GetEnvironmentVariable("ERC_TEST_PG")
        ?? "Host=127.0.0.1;Port=5432;Username=erc_test;Password=erc_test;Database=erc_test");

    private static Task Execute(NpgsqlConnection connection, NpgsqlTransaction transaction, string sql)
        => new NpgsqlCommand(sql, connection, transaction).ExecuteNonQueryAsync();

    // Everything runs in a transaction that is rolled back, so the table never outlives the test.
    [Fact]
    public async Task AvailableFollowsTable()
    {
        await using var connection = Connect();
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();
        // Starting without the table gives the first expected result no matter what earlier runs
        // left behind.
        await Execute(connection, transaction, "DROP TABLE IF EXISTS cloud.\"LegacyCompatibilityControl\"");

        // With no table, the store reports unavailable.
        Assert.False(await LegacyCompatibilityStore.AvailableAsync(connection, transaction, CancellationToken.None));

        await Execute(connection, transaction, "CREATE SCHEMA IF NOT EXISTS cloud; " +
            "CREATE TABLE cloud.\"LegacyCompatibilityControl\" (\"Id\" int PRIMARY KEY, \"Enabled\" boolean NOT NULL); " +
            "INSERT INTO cloud.\"LegacyCompatibilityControl\" VALUES (1, true)");
        // With the table and an enabled row, the store reports available.
        Assert.True(await LegacyCompatibilityStore.AvailableAsync(connection, transaction, CancellationToken.None));

        await Execute(connection, transaction, "UPDATE cloud.\"LegacyCompatibilityControl\" SET \"Enabled\" = false");
        // With the same row disabled, it reports unavailable again.
        Assert.False(await LegacyCompatibilityStore.AvailableAsync(connection, transaction, CancellationToken.None));
    }

    [Fact]
    public async Task ScalarPassesParameters()
    {
        // The connection is never opened here. ScalarAsync receives it closed and must hand it
        // back closed.
        await using var connection = Connect();

        var result = await LegacyCompatibilityStore.ScalarAsync(connection, null, "SELECT @a::int + @b::int",
            CancellationToken.None, ("a", 2), ("b", 40));

        // 2 + 40, both cast to int, gives 42.
        Assert.Equal(42, result);
        Assert.Equal(ConnectionState.Closed, connection.State);
    }
}
