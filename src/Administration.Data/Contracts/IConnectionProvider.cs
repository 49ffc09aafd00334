/*
 * Contract for running SQL text and stored procedures with SqlParameter values. The registered
 * implementation deserializes JSON query results into T or a list of T, casts scalar results to T,
 * and returns nothing from non-query calls.
 */
using Microsoft.Data.SqlClient;

namespace Administration.Data.Contracts;

public interface IConnectionProvider
{
    Task<List<T>> ExecuteListQueryAsync<T>(string sql, params SqlParameter[] parameters);
    Task<T> ExecuteQueryAsync<T>(string sql, params SqlParameter[] parameters);
    T ExecuteQuery<T>(string sql, params SqlParameter[] parameters);
    Task<T> ExecuteScalarAsync<T>(string sql, params SqlParameter[] parameters);
    Task<T> ExecuteScalarStoredProcedureAsync<T>(string storedProcedure, params SqlParameter[] parameters);
    Task ExecuteNonQueryStoredProcedureAsync(string storedProcedure, params SqlParameter[] parameters);
    void ExecuteNonQueryStoredProcedure(string storedProcedure, params SqlParameter[] parameters);
}
