// Part of the SQL Server stand-in for ThreeDLabManager (SQL Server cannot be had here).
// Usage: dotnet SqlServer.dll --port 14330 --db <path.sqlite> --schema <schema.sql>
// Listens on 127.0.0.1 only; creates the SQLite database from the T-SQL schema script (batches
// split on GO lines) when the file does not exist yet.
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using SqlServerStandIn;

int port = 14330; string db = null, schema = null;
for (int i = 0; i + 1 < args.Length; i += 2)
    switch (args[i]) { case "--port": port = int.Parse(args[i + 1]); break; case "--db": db = args[i + 1]; break; case "--schema": schema = args[i + 1]; break; }
if (db == null) { Console.Error.WriteLine("usage: SqlServer --port N --db file.sqlite [--schema schema.sql]"); return 2; }
db = Path.GetFullPath(db);
bool fresh = !File.Exists(db);
Engine.Init(db);
if (fresh && schema != null)
{
    var batches = Regex.Split(File.ReadAllText(schema), @"^\s*GO\s*;?\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
    using var e = new Engine(); int n = 0;
    foreach (var b in batches)
    {
        n++; if (string.IsNullOrWhiteSpace(b)) continue;
        var w = new TokenWriter();
        try { e.Batch(b, null, w, false); }
        catch (Exception ex) { w.Errors.Add(ex.Message); }
        if (w.Errors.Count > 0)
        {
            Console.Error.WriteLine($"schema batch {n} failed: {string.Join("; ", w.Errors)}");
            e.Dispose(); Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            foreach (var f in new[] { db, db + "-wal", db + "-shm" }) File.Delete(f);
            return 1;
        }
    }
}
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start(100);
Console.WriteLine($"listening on 127.0.0.1:{port}");
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => new TdsSession(client).Run()) { IsBackground = true }.Start();
}
