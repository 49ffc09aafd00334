/*
 * Runs SQL against the database named by the Administration connection string. Each call opens and
 * disposes a fresh SqlConnection, so the instance keeps no connection state between calls and can
 * serve as a singleton. The query methods read the first column of every row, join the pieces in
 * order, and deserialize the text as JSON with the shared serializer options. The scalar methods
 * return the first column of the first row cast to T. The stored-procedure variants differ only in
 * command type.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.Options;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
using System.Data;
using System.Text;
using System.Text.Json;

namespace Administration.Data.Providers;

public class NoHierachyRLSConnectionProvider : IConnectionProvider
{
    /// <summary>
    /// Value is read on each call, so the connection string comes from the options system at first
    /// use, not at construction.
    /// </summary>
    private readonly IOptions<ConfiguredAppSettings> _options;
    /// <summary>
    /// Program sets case-insensitive property names here, so SQL column aliases match property
    /// names in any letter case.
    /// </summary>
    private readonly JsonSerializerOptions _jsonSerializerOptions;

    public NoHierachyRLSConnectionProvider(IOptions<ConfiguredAppSettings> options, JsonSerializerOptions jsonSerializerOptions)
    {
        _options = options;
        _jsonSerializerOptions = jsonSerializerOptions;
    }

    public async Task<List<T>> ExecuteListQueryAsync<T>(string sql, params SqlParameter[] parameters)
    {
        var json = await ReadJsonAsync(sql, parameters);
        // Empty JSON text, from no rows or only null values, gives an empty list. Passing an empty
        // string to Deserialize would throw instead.
        return json.Length == 0 ? new List<T>() : JsonSerializer.Deserialize<List<T>>(json, _jsonSerializerOptions);
    }

    public async Task<T> ExecuteQueryAsync<T>(string sql, params SqlParameter[] parameters)
    {
        var json = await ReadJsonAsync(sql, parameters);
        // Here the empty case gives default(T), which is null for reference types.
        return json.Length == 0 ? default : JsonSerializer.Deserialize<T>(json, _jsonSerializerOptions);
    }

    public T ExecuteQuery<T>(string sql, params SqlParameter[] parameters)
    {
        using var connection = new SqlConnection(_options.Value.AdministrationConnectionString);
        using var command = CreateCommand(connection, sql, CommandType.Text, parameters);
        connection.Open();
        using var reader = command.ExecuteReader();
        var json = new StringBuilder();
        while (reader.Read())
        {
            // Null values are skipped, so they add nothing to the JSON text.
            if (!reader.IsDBNull(0)) json.Append(reader.GetString(0));
        }

        return json.Length == 0 ? default : JsonSerializer.Deserialize<T>(json.ToString(), _jsonSerializerOptions);
    }

    public async Task<T> ExecuteScalarAsync<T>(string sql, params SqlParameter[] parameters)
    {
        return await ExecuteScalarAsync<T>(sql, CommandType.Text, parameters);
    }

    public async Task<T> ExecuteScalarStoredProcedureAsync<T>(string storedProcedure, params SqlParameter[] parameters)
    {
        return await ExecuteScalarAsync<T>(storedProcedure, CommandType.StoredProcedure, parameters);
    }

    public async Task ExecuteNonQueryStoredProcedureAsync(string storedProcedure, params SqlParameter[] parameters)
    {
        await using var connection = new SqlConnection(_options.Value.AdministrationConnectionString);
        await using var command = CreateCommand(connection, storedProcedure, CommandType.StoredProcedure, parameters);
        await connection.OpenAsync();
        await command.ExecuteNonQueryAsync();
    }

    public void ExecuteNonQueryStoredProcedure(string storedProcedure, params SqlParameter[] parameters)
    {
        using var connection = new SqlConnection(_options.Value.AdministrationConnectionString);
        using var command = CreateCommand(connection, storedProcedure, CommandType.StoredProcedure, parameters);
        connection.Open();
        command.ExecuteNonQuery();
    }

    private async Task<string> ReadJsonAsync(string sql, SqlParameter[] parameters)
    {
        await using var connection = new SqlConnection(_options.Value.AdministrationConnectionString);
        await using var command = CreateCommand(connection, sql, CommandType.Text, parameters);
        await connection.OpenAsync();
        await using var reader = await command.ExecuteReaderAsync();
        var json = new StringBuilder();
        while (await reader.ReadAsync())
        {
            if (!reader.IsDBNull(0)) json.Append(reader.GetString(0));
        }

        return json.ToString();
    }

    private async Task<T> ExecuteScalarAsync<T>(string commandText, CommandType commandType, SqlParameter[] parameters)
    {
        await using var connection = new SqlConnection(_options.Value.AdministrationConnectionString);
        await using var command = CreateCommand(connection, commandText, commandType, parameters);
        await connection.OpenAsync();
        var result = await command.ExecuteScalarAsync();
        // No row gives null and a NULL value gives DBNull; both become default(T). Otherwise the
        // cast unboxes, so T must be the column's CLR type or its nullable form, as a Guid column
        // read as Guid? is. Any other type throws InvalidCastException.
        return result == null || result == DBNull.Value ? default : (T)result;
    }

    /// <summary>
    /// Callers own and dispose the returned command. The parameter objects are added as they are,
    /// and SqlClient rejects an instance that already belongs to another command, so each call
    /// needs fresh SqlParameter objects.
    /// </summary>
    private static SqlCommand CreateCommand(SqlConnection connection, string commandText, CommandType commandType, SqlParameter[] parameters)
    {
        var command = new SqlCommand(commandText, connection) { CommandType = commandType };
        command.Parameters.AddRange(parameters);
        return command;
    }
}
