/*
 * Runs raw SQL Server statements through a private, non-tracking DbContext and returns the results
 * as System.Text.Json nodes, typed objects or arrays of column names. The query methods share one
 * pattern. Each takes the context's connection and opens it only if it was closed. It then reads
 * every row into a JsonObject keyed by column name, and closes the connection again only if it
 * opened it. Insert, update and delete build their statements from dictionaries: they
 * bracket-quote table and column names through QuoteTableName and QuoteIdentifier and pass every
 * value as a numbered SqlParameter. The generic SqlQueryAsync<T> reuses the keyed overload and
 * deserializes its array.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using static System.Net.Mime.MediaTypeNames;

namespace Evrerel.Core
{
    public partial class RawSql<TContext> :  IRawSql
        where TContext : DbContext
    {

        /// <summary>
        /// A context built in the constructor. Every method here works on its connection, not on
        /// the injected context.
        /// </summary>
        public DbContext _db { get; private set; }

        /// <summary>
        /// The injected context supplies only its connection string. The new context is configured
        /// for SQL Server with no-tracking queries, so it shares neither a connection nor a change
        /// tracker with the injected one.
        /// </summary>
        public RawSql(TContext db)
        {


            var connString = db.Database.GetDbConnection().ConnectionString;

            var options = new DbContextOptionsBuilder<DbContext>();
            options.UseSqlServer(connString).UseQueryTrackingBehavior(QueryTrackingBehavior.NoTracking);

            _db = new DbContext(options.Options); 
        }


        /// <summary>
        /// Returns an object holding a single property named resultKey, whose value is the array of
        /// rows in reader order. When the query returns no rows, the array is empty rather than
        /// null.
        /// </summary>
        public async Task<JsonObject> SqlQueryAsync(string sql, string resultKey, DbParameter[] sqlParams)
        {
            JsonArray rows = new JsonArray();
            var conn = this._db.Database.GetDbConnection();

            // Records whether the caller already had the connection open, so that finally closes
            // it only when this method opened it.
            var isOpen = (conn.State == ConnectionState.Open);
            try
            {

                using (var command = conn.CreateCommand())
                {
                    if (!isOpen)
                    {
                        await conn.OpenAsync();
                    }


                    command.CommandText = sql;

                    if (sqlParams != null && sqlParams.Count() > 0)
                    {
                        command.Parameters.AddRange(sqlParams);
                    }
                    var reader = await command.ExecuteReaderAsync();
                    int colQty = reader.FieldCount;
                    string[] columnNames = new string[colQty];
                    for (int i = 0; i < colQty; i++)
                    {
                        //以欄位index的方式，取得欄位名稱
                        columnNames[i] = reader.GetName(i);
                    }

                    if (reader.HasRows)
                    {
                        while (await reader.ReadAsync())
                        {
                            var row = new JsonObject();
                            for (int i = 0; i < colQty; i++)
                            {
                                var value = reader.GetValue(i);
                                // A serialize-then-parse round trip turns each value into a
                                // JsonNode: a string becomes a JSON string and a number becomes a
                                // JSON number. DBNull is mapped to null first, so the column is
                                // kept and holds a JSON null.
                                var field = JsonNode.Parse(JsonSerializer.Serialize((value is DBNull) ? null : value));
                                // JsonObject.Add throws on a duplicate key, so a result with two
                                // columns of the same name, such as two unaliased Id columns from
                                // a join, fails here.
                                row.Add(columnNames[i], field);
                            }
                            rows.Add(row);
                        }

             

                    }
                    reader.Close();
                    reader.Dispose();

                } // end using

          

            }
            finally
            {
                if (!isOpen)
                {
                    conn.Close();
                }
            }

            var result = new JsonObject();
            result.Add(resultKey, rows);
            return result;
        }


        /// <summary>
        /// Uses the same reading loop as the keyed overload but returns the bare array of row
        /// objects.
        /// </summary>
        public async Task<JsonArray> SqlQueryAsync( string sql,DbParameter[] sqlParams)
        {
            JsonArray rows = new JsonArray();
   
            var conn = this._db.Database.GetDbConnection();
            var isOpen = (conn.State == ConnectionState.Open);
            try
            {
                using (var command = conn.CreateCommand())
                {
                    if (!isOpen)
                        await conn.OpenAsync();



                    command.CommandText = sql;

                    if (sqlParams != null && sqlParams.Count() > 0)
                    {
                        command.Parameters.AddRange(sqlParams);
                    }
                    var reader = await command.ExecuteReaderAsync();
                    int colQty = reader.FieldCount;
                    string[] columnNames = new string[colQty];
                    for (int i = 0; i < colQty; i++)
                    {
                        //以欄位index的方式，取得欄位名稱
                        columnNames[i] = reader.GetName(i);
                    }

                    if (reader.HasRows)
                    {
                        while (await reader.ReadAsync())
                        {
                            var row = new JsonObject();
                            for (int i = 0; i < colQty; i++)
                            {
                                var value = reader.GetValue(i);
                                var field = JsonNode.Parse(JsonSerializer.Serialize((value is DBNull) ? null : value));
                                row.Add(columnNames[i], field);
                            }
                            rows.Add(row);
                        }

                     
                    }
                    reader.Close();
                    reader.Dispose();
                } // end using

              
            }
            finally
            {
                if (!isOpen)
                    conn.Close();
            }

            return rows;
        }


        /// <summary>
        /// Returns an object with two properties, Columns and Table. Columns describes every column
        /// of the result set even when no row comes back; in that case Table is an empty array.
        /// </summary>
        public async Task<JsonObject> SqlQueryWithHeaderAsync(string sql,  DbParameter[] sqlParams)
        {
            JsonObject result = new JsonObject();

            JsonArray rows = new JsonArray();
            var conn = this._db.Database.GetDbConnection();

            var isOpen = (conn.State == ConnectionState.Open);
            try
            {

                if (!isOpen)
                    await conn.OpenAsync();

                using (var command = conn.CreateCommand())
                {
                    command.CommandText = sql;


                    if (sqlParams != null && sqlParams.Count() > 0)
                    {
                        command.Parameters.AddRange(sqlParams);
                    }
                    var reader = await command.ExecuteReaderAsync();
                    int colQty = reader.FieldCount;
                    string[] columnNames = new string[colQty];
                    JsonArray cols = new JsonArray();
                    for (int i = 0; i < colQty; i++)
                    {
                        columnNames[i] = reader.GetName(i);
                        // Type is the CLR short name and TypeFullName the namespace-qualified
                        // name, for example Int32 and System.Int32 for an int column.
                        // AssemblyQualifiedName adds the assembly identity.
                        var col = new JsonObject() {
                            new KeyValuePair<string, JsonNode>("Name",columnNames[i]),
                            new KeyValuePair<string, JsonNode>("Type",reader.GetFieldType(i).Name),
                            new KeyValuePair<string, JsonNode>("TypeFullName",reader.GetFieldType(i).FullName),
                            new KeyValuePair<string, JsonNode>("AssemblyQualifiedName",reader.GetFieldType(i).AssemblyQualifiedName)
                        };
                        cols.Add(col);
                    }
                    result.Add("Columns", cols);

                    if (reader.HasRows)
                    {

                        while (await reader.ReadAsync())
                        {
                            var row = new JsonObject();
                           

                            for (int i = 0; i < colQty; i++)
                            {
                                var value = reader.GetValue(i);

                                var field = JsonNode.Parse(JsonSerializer.Serialize((value is DBNull) ? null : value));

                                row.Add(columnNames[i], field);

                            }
                            rows.Add(row);





                        }
                    }
                    // Table is added after Columns, and JsonObject keeps insertion order, so the
                    // two properties serialize in that order.
                    result.Add("Table", rows);
                   
                    reader.Close();
                    reader.Dispose();

                } // end using


               
            }
            finally
            {
                if (!isOpen)
                    conn.Close();
            }
            return result;
        }


        /// <summary>
        /// Runs the keyed overload under a fixed key and deserializes that array into T. By
        /// default, column names must match T's property names case-sensitively: a column Name
        /// fills a property Name but not NAME, and unmatched columns are skipped.
        /// </summary>
        public async Task<IEnumerable<T>> SqlQueryAsync<T>(string sql, DbParameter[] sqlParams)
            where T : class
        {

            var key = "queryKey";
            var jObj = await SqlQueryAsync(sql, key,sqlParams);
     
            if (jObj != null)
            {
                return JsonSerializer.Deserialize<IEnumerable<T>>(jObj[key]);

            }

       

            return null;
        }


        /// <summary>
        /// Returns the table's column names in table order without reading any data. TOP 0 yields
        /// an empty result whose schema still lists every column.
        /// </summary>
        public async Task<string[]> GetTableColumnNameAsync(string tableName)
        {
            var result = new List<string>();

            var conn = this._db.Database.GetDbConnection();

            var isOpen = (conn.State == ConnectionState.Open);
            try
            {


                if (!isOpen)
                    await conn.OpenAsync();


                using (var command = conn.CreateCommand())
                {
                    // The name passes through QuoteTableName, so dbo.Orders is sent as
                    // [dbo].[Orders]. An unknown table raises the server's exception, which
                    // reaches the caller because this method has no catch.
                    string query = $"select top 0 * from {QuoteTableName(tableName)}";
                    command.CommandText = query;

                    var reader = await command.ExecuteReaderAsync();
                    int colQty = reader.FieldCount;
                    string[] columnNames = new string[colQty];
                    for (int i = 0; i < colQty; i++)
                    {
                        columnNames[i] = reader.GetName(i);
                    }
                    result.AddRange(columnNames);

                    reader.Close();
                    reader.Dispose();
                } // end using


            }
            finally
            {

                if (!isOpen)
                    conn.Close();

            }
            return result.ToArray();
        }
        /// <summary>
        /// Lists the names of the table's columns from the sys.columns catalog view, leaving out
        /// computed columns, which SQL Server does not allow to be written.
        /// </summary>
        public async Task<string[]> GetUptableColumnNameAsync(string tableName)
        {
            var result = new List<string>();

            var conn = this._db.Database.GetDbConnection();

            var isOpen = (conn.State == ConnectionState.Open);
            try
            {

                using (var command = conn.CreateCommand())
                {
                    if (!isOpen)
                        await conn.OpenAsync();

                    // object_id returns NULL for an unknown name, which matches no row, so an
                    // unknown or null table name yields an empty array rather than an error. The
                    // name is resolved by object_id and not quoted, so both dbo.Orders and
                    // [dbo].[Orders] work.
                    string query = "SELECT name FROM sys.columns WHERE object_id=object_id(@tableName) AND is_computed=0";
                    command.CommandText = query;
                    command.Parameters.Add(new SqlParameter("@tableName", (object)tableName ?? DBNull.Value));

                    var reader = await command.ExecuteReaderAsync();
                  
                    if (reader.HasRows)
                    {
                        while (await reader.ReadAsync())
                        {
                            var value = reader.GetValue(0);
                            result.Add(value.ToString());
                        }
                    
                    }
  

                    reader.Close();
                    reader.Dispose();
                } // end using


            }
            finally
            {
                if (!isOpen)
                    conn.Close();

            }
            return result.ToArray();
        }


        /// <summary>
        /// Wraps a name in square brackets and doubles every closing bracket inside it, so a]b
        /// becomes [a]]b] and stays a single identifier. A null name throws from Replace.
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Quotes each dot-separated part of a possibly qualified name. Each part is trimmed first,
        /// and if it is already bracketed it is unwrapped and unescaped, so quoting is not applied
        /// twice: "dbo . [Order]" becomes [dbo].[Order].
        /// </summary>
        private static string QuoteTableName(string tableName)
        {
            return string.Join(".", tableName.Split('.').Select(part =>
            {
                var name = part.Trim();
                // The Length > 1 test stops a lone "[" from counting as both the opening and the
                // closing bracket; that part is quoted as [[].
                if (name.Length > 1 && name.StartsWith("[") && name.EndsWith("]"))
                {
                    name = name.Substring(1, name.Length - 2).Replace("]]", "]");
                }
                return QuoteIdentifier(name);
            }));
        }

        public async Task<int> InsertAsync(string tableName , IDictionary<string, object> field)
        {
            string insertSql = @"insert into {0}({1}) values({2})";

            StringBuilder cols = new StringBuilder();
            StringBuilder values = new StringBuilder();

            var sqlParams = new List<SqlParameter>();

            foreach (var f in field)
            {

                if (cols.Length == 0)
                {
                    cols.Append(QuoteIdentifier(f.Key));
                }
                else
                {
                    cols.Append(",");
                    cols.Append(QuoteIdentifier(f.Key));
                }

                // Names come from the running parameter count, so the first entry uses @p0, the
                // second @p1, and no name repeats.
                var valueParam = $"@p{sqlParams.Count}";
                if (values.Length == 0)
                {
                    values.Append(valueParam);
                }
                else
                {
                    values.Append(",").Append(valueParam);
                }

                // Null and the empty string are both stored as SQL NULL. Because && binds tighter
                // than ||, the test reads "empty string, or null". Example: {Name:"A", Note:""}
                // gives values(@p0,@p1) with @p0 = 'A' and @p1 = NULL.
                if (f.Value is string && f.Value.ToString() == "" || f.Value == null)
                {
                    sqlParams.Add(new SqlParameter(valueParam, DBNull.Value));

                }
                else
                {
                    sqlParams.Add(new SqlParameter(valueParam, f.Value));
                  
                }
               
                
            } 

            string sql = string.Format(insertSql, QuoteTableName(tableName), cols, values);

            return await this._db.Database.ExecuteSqlRawAsync(sql, sqlParams);

        }

        /// <summary>
        /// Sets the given columns on the rows that match every filter pair, with the pairs joined
        /// by and, and returns the affected row count.
        /// </summary>
        public async Task<int> UpdateAsync(string tableName, IDictionary<string, object> field, IDictionary<string, object> filter)
        {

            string updateSql = @"update {0} set {1} where {2}";

            StringBuilder cols = new StringBuilder();
            StringBuilder filters = new StringBuilder();


            var sqlParams = new List<SqlParameter>();

            foreach (var f in field)
            {
                // Id, CreateTime and CreateUser, in any letter case, are never written. A field
                // dictionary taken from a whole row therefore leaves those three columns
                // unchanged.
                if (f.Key.Equals("Id", StringComparison.OrdinalIgnoreCase) || f.Key.Equals("CreateTime", StringComparison.OrdinalIgnoreCase) || f.Key.Equals("CreateUser", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Numbering follows the running count, so skipped keys leave no gaps: for fields
                // {Id, Name, Age} the set list is [Name]=@p0,[Age]=@p1.
                var valueParam = $"@p{sqlParams.Count}";

                if (cols.Length == 0)
                {
                    cols.AppendFormat("{0}={1}", QuoteIdentifier(f.Key), valueParam);
                }
                else
                {
                    cols.Append(",");
                    cols.AppendFormat("{0}={1}", QuoteIdentifier(f.Key), valueParam);
                }

                if (f.Value is string && f.Value.ToString() == "" || f.Value == null)
                {
                    sqlParams.Add(new SqlParameter(valueParam, DBNull.Value));

                }
                else
                {
                    sqlParams.Add(new SqlParameter(valueParam, f.Value));

                }
            }


            foreach (var p in filter)
            {
                // Filter parameters use the @s prefix but continue the same count, so names never
                // clash with the set list. For fields {Name, Age} and filter {Id}, the statement
                // reads "set [Name]=@p0,[Age]=@p1 where [Id]=@s2".
                var valueParam = $"@s{sqlParams.Count}";

                if (filters.Length == 0)
                {
                    filters.AppendFormat("{0}={1}", QuoteIdentifier(p.Key), valueParam);
                }
                else
                {
                    filters.AppendFormat(" and {0}={1}", QuoteIdentifier(p.Key), valueParam);
                }


                // A null or empty filter value is sent as NULL. Under SQL Server's default
                // ANSI_NULLS setting, col=NULL matches no row, so such a filter updates nothing.
                if (p.Value is string && p.Value.ToString() == "" || p.Value == null)
                {
                    sqlParams.Add(new SqlParameter(valueParam, DBNull.Value));

                }
                else
                {
                    sqlParams.Add(new SqlParameter(valueParam,p.Value));

                }
            }

            string sql = string.Format(updateSql, QuoteTableName(tableName), cols, filters);


  
            return await this._db.Database.ExecuteSqlRawAsync(sql, sqlParams);

        }


        /// <summary>
        /// Returns 0 without touching the database when the filter is null or empty, so this
        /// overload never sends a delete without a where clause.
        /// </summary>
        public async Task<int> DeleteAsync(string tableName, IDictionary<string, object> filter)
        {
            if (filter == null || filter.Count ==0)
            {

                return 0;
            }

            // T-SQL accepts delete without FROM, so the statement reads "delete [table] where
            // ...".
            string deleteSql = @"delete {0} where {1}";

            StringBuilder filters = new StringBuilder();


            var sqlParams = new List<SqlParameter>();


            foreach (var p in filter)
            {
                // Pairs are joined with and, using @s0, @s1 and so on in enumeration order. For
                // example, {Status:"X", Owner:5} gives "[Status]=@s0 and [Owner]=@s1".
                var valueParam = $"@s{sqlParams.Count}";

                if (filters.Length == 0)
                {
                    filters.AppendFormat("{0}={1}", QuoteIdentifier(p.Key), valueParam);
                }
                else
                {
                    filters.AppendFormat(" and {0}={1}", QuoteIdentifier(p.Key), valueParam);
                }






                // As in UpdateAsync, a null or empty value is sent as NULL, and that pair then
                // matches no row under default ANSI_NULLS.
                if (p.Value is string && p.Value.ToString() == "" || p.Value == null)
                {
                    sqlParams.Add(new SqlParameter(valueParam, DBNull.Value));

                }
                else
                {
                    sqlParams.Add(new SqlParameter(valueParam, p.Value));

                }

            }

            string sql = string.Format(deleteSql, QuoteTableName(tableName), filters);


            return await this._db.Database.ExecuteSqlRawAsync(sql, sqlParams);

        }

        /// <summary>
        /// Deletes using a caller-written condition that is placed verbatim after where; only the
        /// table name is quoted. Placeholders in the condition must match the parameter names in
        /// sqlParameter. A null, empty or whitespace condition returns 0 without running anything.
        /// </summary>
        public async Task<int> DeleteAsync(string tableName, string whereFilter, IEnumerable<DbParameter> sqlParameter)
        {

            if (string.IsNullOrWhiteSpace(whereFilter))
            {

                return 0;
            }

            string deleteSql = @"delete {0} where {1}";

            string sql = string.Format(deleteSql, QuoteTableName(tableName), whereFilter);


            return await this._db.Database.ExecuteSqlRawAsync(sql, sqlParameter);

        }


        /// <summary>
        /// Returns true when a row exists whose Id column equals the given id. Any exception, such
        /// as an unknown table or an id that SQL Server cannot convert to the Id column's type, is
        /// caught and reported as false.
        /// </summary>
        public async Task<bool> ExistsRowAsync(string tableName, string id)
        {
            var conn = this._db.Database.GetDbConnection();

            var isOpen = (conn.State == ConnectionState.Open);

            try
            {

                using (var command = conn.CreateCommand())
                {
                    if (!isOpen)
                        await conn.OpenAsync();


                 
                    // The table must have a column named Id; only the table name is quoted.
                    string query = $"SELECT 1 from {QuoteTableName(tableName)} where Id=@Id";
                    command.CommandText = query;


                    // The id is sent as a string parameter. For an int Id column SQL Server
                    // converts it, so "42" matches 42, while "abc" raises a conversion error that
                    // the catch turns into false.
                    command.Parameters.Add(new SqlParameter("@Id", id));



                    using var reader = await command.ExecuteReaderAsync();
                    int colQty = reader.FieldCount;
                    string[] columnNames = new string[colQty];
                    for (int i = 0; i < colQty; i++)
                    {
                        //以欄位index的方式，取得欄位名稱
                        columnNames[i] = reader.GetName(i);
                    }

                    // Returning from inside the try still runs finally, so a connection this
                    // method opened is closed before true reaches the caller. The using
                    // declaration disposes the reader.
                    if (reader.HasRows)
                    {
                        return true;
               

                    }

                    reader.Close();
                    reader.Dispose();
                } // end using


            }
            catch
            {
                return false;
            }
            finally
            {
                if(!isOpen) conn.Close();

            }
            return false;
        }


        /// <summary>
        /// Returns true only when object_id with type N'U' finds a user table of that name; views
        /// and other kinds of object give false.
        /// </summary>
        public async Task<bool> ExistsTableAsync(string tableName)
        {
            var conn =  this._db.Database.GetDbConnection();
            bool result = false;
            var isOpen = (conn.State == ConnectionState.Open);
            try
            {

                using (var command = conn.CreateCommand())
                {
                    if (!isOpen)
                        await conn.OpenAsync();



                    string query = "SELECT object_id(@tableName,N'U')";
                    command.CommandText = query;
                    // A null name is sent as NULL, for which object_id returns NULL, so the result
                    // is false.
                    command.Parameters.Add(new SqlParameter("@tableName", (object)tableName ?? DBNull.Value));



                    var reader = await command.ExecuteReaderAsync();


                    if (reader.HasRows)
                    {
                        if (reader.Read())
                        {
                            var objectId = reader[0];
                            // When nothing matches, object_id yields NULL, which is read as
                            // DBNull. DBNull's ToString is empty, so this maps to false, and any
                            // real object id maps to true.
                            if (string.IsNullOrEmpty(objectId.ToString()))
                            {
                                result = false;
                            }
                            else
                            {
                                result = true;
                            }
                        }
                        else
                        {
                            result = false;
                        }

                    }

                    reader.Close();
                    reader.Dispose();
                } // end using

                return result;
            }
            catch
            {
                return result;
            }
            finally
            {
                if (!isOpen)
                    conn.Close();

            }
        }

    }



}
