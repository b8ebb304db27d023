/*
 * Runs a raw SQL query synchronously on the class's own context connection. Each result row is
 * copied into a JsonObject keyed by column name, and the collected array is then deserialized into
 * a sequence of T.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using static System.Net.Mime.MediaTypeNames;

namespace Evrerel.Core
{
    public partial class RawSql<TContext> 
    {
        public IEnumerable<T> SqlQuery<T>(string sql, DbParameter[] sqlParams)
            where T : class
        {



            JsonArray rows = new JsonArray();
            var conn = this._db.Database.GetDbConnection();
            // The connection is opened only when it was closed, and the finally block closes it
            // only in that case, so a connection the caller already opened stays open afterwards.
            var isOpen = (conn.State == ConnectionState.Open);
            try
            {
                if (!isOpen)
                    conn.Open();

                using (var command = conn.CreateCommand())
                {

                    command.CommandText = sql;

                    if (sqlParams != null && sqlParams.Count() > 0)
                    {
                        command.Parameters.AddRange(sqlParams);
                    }
                    var reader = command.ExecuteReader();
                    int colQty = reader.FieldCount;
                    string[] columnNames = new string[colQty];
                    for (int i = 0; i < colQty; i++)
                    {
                        //以欄位index的方式，取得欄位名稱
                        columnNames[i] = reader.GetName(i);
                    }

                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            var row = new JsonObject();
                            for (int i = 0; i < colQty; i++)
                            {
                                var value = reader.GetValue(i);
                                // The value is serialized and then parsed back into a JsonNode, so
                                // an int 5 becomes the JSON number 5. DBNull is mapped to null
                                // first, so the column still appears, holding a JSON null.
                                var field = JsonNode.Parse(JsonSerializer.Serialize((value is DBNull) ? null : value));
                                // JsonObject.Add throws when a key is already present, so a result
                                // with two columns of the same name fails here.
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

            // System.Text.Json matches column names to T's properties case-sensitively by default
            // and skips unmatched columns. A query that returns no rows gives an empty sequence.
            return rows == null ? null : JsonSerializer.Deserialize<IEnumerable<T>>(rows);
        }



    }



}
