/*
 * Decides whether a legacy compatibility switch is on by querying a PostgreSQL control table, and
 * runs scalar queries on a caller's connection and optional transaction. AvailableAsync first uses
 * to_regclass to check that the table exists, and reads the Enabled flag of row 1 only if it does.
 * Any result other than true at either step gives false. ExecuteAsync opens the connection only if
 * it was not already open and closes only what it opened, so a caller's open connection stays
 * open.
 */
using System.Data;
using System.Data.Common;
using System.Runtime.ExceptionServices;

namespace Calvavio.Licensing.Common;

public static class LegacyCompatibilityStore
{
    public static async Task<bool> AvailableAsync(
        DbConnection connection,
        DbTransaction? transaction,
        CancellationToken ct)
    {
        object? exists = await ScalarAsync(
            connection,
            transaction,
            "SELECT to_regclass('cloud.\"LegacyCompatibilityControl\"') IS NOT NULL",
            ct);

        bool isAvailable = exists is bool value && value;

        if (isAvailable)
        {
            object? enabled = await ScalarAsync(
                connection,
                transaction,
                "SELECT \"Enabled\" FROM cloud.\"LegacyCompatibilityControl\" WHERE \"Id\" = 1",
                ct);

            // A missing row yields null and a NULL column yields DBNull, and both count as
            // disabled.
            isAvailable = enabled is bool enabledValue && enabledValue;
        }

        return isAvailable;
    }

    public static Task<object?> ScalarAsync(
        DbConnection connection,
        DbTransaction? transaction,
        string sql,
        CancellationToken ct,
        params (string Name, object? Value)[] parameters)
    {
        return ExecuteAsync(connection, transaction, sql, ct, parameters);
    }

    private static async Task<object?> ExecuteAsync(
        DbConnection connection,
        DbTransaction? transaction,
        string sql,
        CancellationToken ct,
        (string Name, object? Value)[] parameters)
    {
        bool closeConnection = connection.State != ConnectionState.Open;

        if (closeConnection)
        {
            await connection.OpenAsync(ct);
        }

        object? result = null;
        // Any query failure is held here so the connection can be closed before the error is
        // rethrown.
        Exception? exception = null;

        try
        {
            using DbCommand command = connection.CreateCommand();

            command.CommandText = sql;
            command.Transaction = transaction;
            // CommandTimeout is in seconds.
            command.CommandTimeout = 20;

            foreach ((string name, object? value) in parameters)
            {
                DbParameter parameter = command.CreateParameter();

                parameter.ParameterName = name;
                parameter.Value = value;

                command.Parameters.Add(parameter);
            }

            result = await command.ExecuteScalarAsync(ct);
        }
        catch (Exception ex)
        {
            exception = ex;
        }

        if (closeConnection)
        {
            await connection.CloseAsync();
        }

        if (exception is not null)
        {
            // Rethrowing through ExceptionDispatchInfo keeps the original exception's stack trace.
            ExceptionDispatchInfo.Capture(exception).Throw();
        }

        return result;
    }
}
