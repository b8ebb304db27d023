using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Evrerel.Core;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Stubs.SqlServer;
using Xunit;

namespace Evrerel.AddOnWait.Infrastructure.Tests
{
    public class TestContext : DbContext
    {
        public TestContext(DbContextOptions<TestContext> options) : base(options) { }
    }

    public class Item
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }

    public class RawSqlTests
    {
        /// <summary>
        /// Port 0 lets the operating system pick a free port, which the constructor reads back
        /// through Server.Port. The ":memory:" database lives as long as this server's one SQLite
        /// connection, so every test shares it; this is why Table() gives each test its own name.
        /// </summary>
        static readonly TdsServer Server = new TdsServer(0, ":memory:");
        /// <summary>
        /// Lists the columns in the order Table() declares them, including the computed Total. The
        /// updatable list expected in the tests is this array without Total.
        /// </summary>
        static readonly string[] Columns = { "Id", "Name", "Price", "Qty", "Total", "CreateTime", "CreateUser" };
        readonly ServiceProvider provider;
        readonly IRawSql rawSql;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own container and
        /// TestContext while sharing the static server.
        /// </summary>
        public RawSqlTests()
        {
            var services = new ServiceCollection();
            services.AddDbContext<TestContext>(o => o.UseSqlServer($"Server=127.0.0.1,{Server.Port};Database=test;User Id=sa;Password=any;Encrypt=False"));
            services.AddRawSqlService<TestContext>();
            provider = services.BuildServiceProvider();
            rawSql = provider.GetRequiredService<IRawSql>();
        }

        // A table with rows (1, 'a', 2.5, 2, 'x') and (2, 'b', 1, 3, 'y') and the computed column Total.
        async Task<string> Table()
        {
            // The "N" format gives 32 hex digits without hyphens, so after the leading T the name
            // is a valid unbracketed identifier, different on every call.
            var name = "T" + Guid.NewGuid().ToString("N");
            var sql = $"create table {name} (Id int primary key, Name nvarchar(50), Price float, Qty int, Total as (Price*Qty), CreateTime datetime, CreateUser nvarchar(20));" +
                $"insert into {name} (Id, Name, Price, Qty, CreateUser) values (1, N'a', 2.5, 2, N'x'), (2, N'b', 1, 3, N'y')";
            await provider.GetRequiredService<TestContext>().Database.ExecuteSqlRawAsync(sql);
            return name;
        }

        // Opens RawSql's own connection, as other code may before a call; the call must leave it open.
        DbConnection OpenConnection()
        {
            // The cast works only while AddRawSqlService registers RawSql<TestContext>, which the
            // first test checks.
            var database = ((RawSql<TestContext>)rawSql)._db.Database;
            database.OpenConnection();
            return database.GetDbConnection();
        }

        static DbParameter[] Id(object id) => new DbParameter[] { new SqlParameter("@id", id) };

        [Fact]
        public void AddRawSqlService_resolves_IRawSql_to_RawSql()
        {
            Assert.IsType<RawSql<TestContext>>(rawSql);
        }

        [Fact]
        public async Task SqlQueryAsync_returns_rows_as_json_with_nulls()
        {
            var table = await Table();
            // Id>0 selects both rows. Total is computed from the stored values: 2.5 × 2 = 5 and 1
            // × 3 = 3. CreateTime was never inserted, so it comes back as null.
            var rows = await rawSql.SqlQueryAsync($"select Id, Name, Total, CreateTime from {table} where Id>@id order by Id", Id(0));
            Assert.Equal("[{\"Id\":1,\"Name\":\"a\",\"Total\":5,\"CreateTime\":null},{\"Id\":2,\"Name\":\"b\",\"Total\":3,\"CreateTime\":null}]", rows.ToJsonString());
        }

        [Fact]
        public async Task SqlQueryAsync_puts_rows_under_the_key()
        {
            var table = await Table();
            var result = await rawSql.SqlQueryAsync($"select Name from {table} where Id=@id", "rows", Id(2));
            Assert.Equal("{\"rows\":[{\"Name\":\"b\"}]}", result.ToJsonString());
        }

        [Fact]
        public async Task SqlQueryWithHeaderAsync_returns_columns_and_rows()
        {
            var table = await Table();
            var result = await rawSql.SqlQueryWithHeaderAsync($"select Id, Name from {table} where Id=@id", Id(1));
            Assert.Equal(new[] { "Id", "Name" }, result["Columns"].AsArray().Select(c => (string)c["Name"]));
            Assert.Equal(typeof(string).AssemblyQualifiedName, (string)result["Columns"][1]["AssemblyQualifiedName"]);
            Assert.Equal("[{\"Id\":1,\"Name\":\"a\"}]", result["Table"].ToJsonString());
            var conn = OpenConnection();
            // With the connection already open and null parameters, the unfiltered query still
            // returns both rows.
            Assert.Equal(2, (await rawSql.SqlQueryWithHeaderAsync($"select Id from {table}", null))["Table"].AsArray().Count);
            Assert.Equal(ConnectionState.Open, conn.State);
        }

        [Fact]
        public async Task SqlQuery_returns_typed_rows_sync_and_async()
        {
            var table = await Table();
            var sql = $"select Id, Name from {table} where Id=@id";
            Assert.Equal("b", (await rawSql.SqlQueryAsync<Item>(sql, Id(2))).Single().Name);
            Assert.Equal(1, rawSql.SqlQuery<Item>(sql, Id(1)).Single().Id);
            var conn = OpenConnection();
            // The synchronous SqlQuery is checked twice, once before the connection is opened here
            // and once after.
            Assert.Equal(2, rawSql.SqlQuery<Item>(sql, Id(2)).Single().Id);
            Assert.Equal(ConnectionState.Open, conn.State);
        }

        [Fact]
        public async Task Column_names_keep_computed_columns_and_updatable_ones_leave_them_out()
        {
            var table = await Table();
            Assert.Equal(Columns, await rawSql.GetTableColumnNameAsync(table));
            Assert.Equal(Columns.Where(c => c != "Total"), await rawSql.GetUptableColumnNameAsync(table));
            var conn = OpenConnection();
            Assert.Equal(Columns, await rawSql.GetTableColumnNameAsync(table));
            Assert.Equal(ConnectionState.Open, conn.State);
        }

        [Fact]
        public async Task InsertAsync_stores_empty_and_null_as_NULL_in_a_bracketed_table()
        {
            var table = await Table();
            var fields = new Dictionary<string, object> { ["Id"] = 3, ["Name"] = "", ["Price"] = 1.5, ["Qty"] = 4, ["CreateUser"] = null };
            // The table name is passed in brackets, so InsertAsync must accept a bracketed name.
            Assert.Equal(1, await rawSql.InsertAsync($"[{table}]", fields));
            var rows = await rawSql.SqlQueryAsync($"select Name, Total, CreateUser from {table} where Id=3", null);
            // Total is computed by the database from the inserted values: 1.5 × 4 = 6.
            Assert.Equal("[{\"Name\":null,\"Total\":6,\"CreateUser\":null}]", rows.ToJsonString());
        }

        [Fact]
        public async Task UpdateAsync_changes_the_filtered_rows_but_never_Id_CreateTime_or_CreateUser()
        {
            var table = await Table();
            var fields = new Dictionary<string, object> { ["Id"] = 9, ["Name"] = "new", ["CreateTime"] = DateTime.Now, ["CreateUser"] = "z", ["Qty"] = 10 };
            Assert.Equal(1, await rawSql.UpdateAsync(table, fields, new Dictionary<string, object> { ["Id"] = 1 }));
            var rows = await rawSql.SqlQueryAsync($"select Id, Name, Total, CreateTime, CreateUser from {table} order by Id", null);
            // Only Name and Qty change on row 1, so Total becomes 2.5 × 10 = 25. Id stays 1,
            // CreateTime stays null and CreateUser stays x, although new values were offered. Row
            // 2 is untouched.
            Assert.Equal("[{\"Id\":1,\"Name\":\"new\",\"Total\":25,\"CreateTime\":null,\"CreateUser\":\"x\"},{\"Id\":2,\"Name\":\"b\",\"Total\":3,\"CreateTime\":null,\"CreateUser\":\"y\"}]", rows.ToJsonString());
        }

        [Fact]
        public async Task DeleteAsync_by_filter_deletes_matching_rows_and_nothing_without_a_filter()
        {
            var table = await Table();
            Assert.Equal(0, await rawSql.DeleteAsync(table, new Dictionary<string, object>()));
            // Only row 1 has Name a and Qty 2, so one row goes and row 2 is left. That row 2 is
            // still there also shows the empty filter above deleted nothing.
            Assert.Equal(1, await rawSql.DeleteAsync(table, new Dictionary<string, object> { ["Name"] = "a", ["Qty"] = 2 }));
            Assert.Equal("[{\"Id\":2}]", (await rawSql.SqlQueryAsync($"select Id from {table}", null)).ToJsonString());
        }

        [Fact]
        public async Task DeleteAsync_by_where_clause_deletes_matching_rows_and_nothing_for_a_blank_clause()
        {
            var table = await Table();
            // A clause of only whitespace deletes nothing, even though a parameter is supplied.
            Assert.Equal(0, await rawSql.DeleteAsync(table, " ", Id(1)));
            Assert.Equal(1, await rawSql.DeleteAsync(table, "Id=@id", Id(2)));
            Assert.Equal("[{\"Id\":1}]", (await rawSql.SqlQueryAsync($"select Id from {table}", null)).ToJsonString());
        }

        [Fact]
        public async Task ExistsRowAsync_is_false_for_a_missing_id_or_table()
        {
            var table = await Table();
            Assert.True(await rawSql.ExistsRowAsync(table, "2"));
            Assert.False(await rawSql.ExistsRowAsync(table, "9"));
            // A table that does not exist gives false rather than an exception.
            Assert.False(await rawSql.ExistsRowAsync("Missing", "1"));
            var conn = OpenConnection();
            Assert.True(await rawSql.ExistsRowAsync(table, "2"));
            Assert.True(await rawSql.ExistsRowAsync(table, "1"));
            Assert.Equal(ConnectionState.Open, conn.State);
        }

        [Fact]
        public async Task ExistsTableAsync_tells_whether_the_table_exists()
        {
            var table = await Table();
            Assert.True(await rawSql.ExistsTableAsync(table));
            Assert.False(await rawSql.ExistsTableAsync("Missing"));
        }

        [Fact]
        public async Task A_statement_on_a_missing_table_raises_SqlException()
        {
            await Assert.ThrowsAsync<SqlException>(() => rawSql.SqlQueryAsync("select * from Missing", null));
        }
    }
}
