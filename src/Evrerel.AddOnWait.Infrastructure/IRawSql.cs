/*
 * Declares the raw-SQL service that callers resolve from the container. It returns query rows as a
 * JSON array, as a JSON object under a key, with column headers, or as typed objects. It also
 * offers column-name lookups, dictionary-driven insert, update and delete, and row and table
 * existence checks. Parameters travel as DbParameter arrays, and the tests pass null where a
 * statement has none.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Evrerel.Core
{
    public interface IRawSql
    {
        IEnumerable<T> SqlQuery<T>(string sql, DbParameter[] sqlParams) where T : class;

        Task<JsonObject> SqlQueryAsync(string sql, string resultKey, DbParameter[] sqlParams);

        Task<JsonArray> SqlQueryAsync(string sql, DbParameter[] sqlParams);

        Task<JsonObject> SqlQueryWithHeaderAsync(string sql, DbParameter[] sqlParams);

        Task<IEnumerable<T>> SqlQueryAsync<T>(string sql, DbParameter[] sqlParams) where T : class;

        Task<string[]> GetTableColumnNameAsync(string tableName);

        Task<string[]> GetUptableColumnNameAsync(string tableName);

        Task<int> InsertAsync(string tableName, IDictionary<string, object> field);

        Task<int> UpdateAsync(string tableName, IDictionary<string, object> field, IDictionary<string, object> filter);

        Task<int> DeleteAsync(string tableName, IDictionary<string, object> filter);

        Task<int> DeleteAsync(string tableName, string whereFilter, IEnumerable<DbParameter> sqlParameter);

        Task<bool> ExistsRowAsync(string tableName, string id);

        Task<bool> ExistsTableAsync(string tableName);
    }
}
