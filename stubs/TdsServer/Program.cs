// Stands in for Microsoft SQL Server, the server of the product database (KS_Object, KS_Inbox,
// KS_Epak), which cannot run here. It speaks TDS 7.4 (MS-TDS) on a loopback port to the unchanged
// System.Data.SqlClient code and hands every call on to PostgreSQL:
//
// - Connection: PRELOGIN is answered with encryption NOT_SUP (no TLS); LOGIN7 accepts any user and
//   password. The login's initial catalog names the PostgreSQL database, lower-cased (KS_Object ->
//   ks_object). A pooled connection's reset bit rolls back a transaction left open.
// - Stored procedure (RPC by name): `dbo.getHolidays`, `[dbo].[GetHolidays]` -> the PostgreSQL
//   function "getholidays" (last name part, brackets stripped, lower-cased), called as
//   `SELECT * FROM getholidays(name => $1, ...)` with named arguments: the RPC parameter names
//   without '@', lower-cased. Values go over as untyped text, so PostgreSQL converts them to the
//   declared argument types. A parameter that SqlClient sends as "default" (value null) is left
//   out, so the function's DEFAULT applies.
// - Table-valued parameter: one json argument, an array of rows, each row an array of the column
//   values in column order (SqlClient sends no column names): [[1],[2]] or [[1,"a"],[2,"b"]].
// - Result sets: the function's result columns, named as the function declares them, with types
//   from the PostgreSQL types: int4 -> int, int2 -> smallint, int8 -> bigint, bool -> bit,
//   timestamp/date -> datetime, text/varchar/json/other -> nvarchar(max), bytea -> varbinary(max),
//   numeric -> decimal(38,s), float8 -> float, float4 -> real, uuid -> uniqueidentifier.
//   A void function returns no result set. A function whose columns are all refcursor returns
//   one result set per cursor (several result sets from one procedure).
// - Affected-row count (ExecuteNonQuery): a function whose result is a single column named
//   `rowcount` sends no rows but a done-count of that value; any other function leaves the count
//   at -1 (like SET NOCOUNT ON), except that rows sent count as a select.
// - OUTPUT parameters: the function takes them as ordinary (DEFAULT NULL) arguments and returns a
//   column of the same name; its first row gives the values returned (RETURNVALUE), and that
//   result is not sent as rows.
// - Errors from PostgreSQL come back as ERROR tokens (class 16; number 2812 for a missing
//   function, else 50000), so the code sees SqlException. Inside a transaction each call runs
//   under a savepoint, so a failed call leaves the transaction usable, as on SQL Server.
// - Transactions (TM requests): begin (with a name), commit, rollback, save -> the PostgreSQL
//   connection's transaction. MARS (SMP) runs several sessions on one connection, sharing it.
// - Text commands (SQL batch, or sp_executesql with parameters): translated minimally from T-SQL
//   ([x] -> "x" lower-cased, `dbo.` dropped, WITH(NOLOCK) dropped, @p -> $n, GETDATE() ->
//   LOCALTIMESTAMP) and run on PostgreSQL.
// - Bulk copy (SqlBulkCopy): its metadata batch, `insert bulk` and the bulk-load rows (Bulk.cs)
//   -> the destination table's columns, then one INSERT of the rows into it.
//
// Usage: TdsServer [--host 127.0.0.1] [--port 1433] [--pg "Host=127.0.0.1;Username=ks;Password=ks"]
//        [--verbose]. Environment: TDS_PORT, TDS_PG.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TdsServer
{
    public static class Program
    {
        public static bool Verbose;

        public static int Main(string[] args)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            string host = "127.0.0.1";
            int port = int.TryParse(Environment.GetEnvironmentVariable("TDS_PORT"), out int p) ? p : 1433;
            string pg = Environment.GetEnvironmentVariable("TDS_PG") ?? "Host=127.0.0.1;Port=5432;Username=ks;Password=ks";
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--host": host = args[++i]; break;
                    case "--port": port = int.Parse(args[++i]); break;
                    case "--pg": pg = args[++i]; break;
                    case "--verbose": Verbose = true; break;
                    default: Console.Error.WriteLine("unknown argument " + args[i]); return 2;
                }
            }

            var listener = new TcpListener(IPAddress.Parse(host), port);
            listener.Start();
            Console.WriteLine($"TdsServer listening on {host}:{port}, PostgreSQL: {new Npgsql.NpgsqlConnectionStringBuilder(pg) { Password = null }}");
            int spid = 51;
            while (true)
            {
                Socket socket = listener.AcceptSocket();
                socket.NoDelay = true;
                var conn = new TdsConnection(socket, pg, (ushort)Interlocked.Increment(ref spid));
                new Thread(conn.Run) { IsBackground = true }.Start();
            }
        }

        public static void Log(string message)
        {
            if (Verbose) Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff ") + message);
        }
    }
}
