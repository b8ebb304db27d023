// Example: wires up IRawSql as a caller does and calls it. Run it against SQL Server, or against the stand-in in stubs/SqlServer, e.g.
// dotnet run --project examples -- "Server=127.0.0.1,1433;Database=demo;User Id=sa;Password=any;Encrypt=False"
using System;
using System.Collections.Generic;
using Evrerel.Core;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

var services = new ServiceCollection();
// args[0] must hold the connection string; without it this throws IndexOutOfRangeException.
services.AddDbContext<DemoContext>(o => o.UseSqlServer(args[0]));
services.AddRawSqlService<DemoContext>();
using var provider = services.BuildServiceProvider();

// Dropping first lets the example run again without a primary key clash on Id.
await provider.GetRequiredService<DemoContext>().Database.ExecuteSqlRawAsync(
    "drop table if exists Fruit; create table Fruit (Id int primary key, Name nvarchar(50), Price float)");
var rawSql = provider.GetRequiredService<IRawSql>();
await rawSql.InsertAsync("Fruit", new Dictionary<string, object> { ["Id"] = 1, ["Name"] = "Apple", ["Price"] = 1.25 });
// An empty string is stored as NULL, so Pear's Price reads back as null.
await rawSql.InsertAsync("Fruit", new Dictionary<string, object> { ["Id"] = 2, ["Name"] = "Pear", ["Price"] = "" });
Console.WriteLine((await rawSql.SqlQueryAsync("select * from Fruit order by Id", null)).ToJsonString());

class DemoContext : DbContext
{
    public DemoContext(DbContextOptions<DemoContext> options) : base(options) { }
}
