using Microsoft.Data.Sqlite;
var c = new SqliteConnection("Data Source=:memory:"); c.Open();
var cmd = c.CreateCommand(); cmd.CommandText = "select sqlite_version()"; Console.WriteLine(cmd.ExecuteScalar());
cmd.CommandText = "create table t(a DATETIME, b NVARCHAR(50) COLLATE NOCASE, c INT); create view v as select a, b, c, c+1 as d from t; insert into t values(1.5,'x',3)"; cmd.ExecuteNonQuery();
cmd.CommandText = "select a, b, c, d, (select count(*) from t) as e from v where 1=0"; 
using (var r = cmd.ExecuteReader()) { for (int i=0;i<r.FieldCount;i++) Console.WriteLine(r.GetName(i)+" "+r.GetDataTypeName(i)); }
cmd.CommandText = "select x.a from (select a from v) x right outer join t on 1=1"; 
using (var r = cmd.ExecuteReader()) { for (int i=0;i<r.FieldCount;i++) Console.WriteLine(r.GetName(i)+" "+r.GetDataTypeName(i)); }
