// Part of the SQL Server stand-in (see Program.cs): runs stored-procedure calls and text commands
// on PostgreSQL and turns what comes back into TDS tokens (result sets, counts, output values,
// errors), following the conventions listed in Program.cs.
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

namespace TdsServer
{
    public sealed class ResultSet
    {
        public List<Column> Columns = new List<Column>();
        public List<object[]> Rows = new List<object[]>();
        public long? RecordsAffected; // a statement without columns
    }

    /// <summary>The PostgreSQL connection behind one client connection, and its transaction.</summary>
    public sealed class PgSession : IDisposable
    {
        private readonly NpgsqlConnection _conn;
        private NpgsqlTransaction _tx;
        private static long _lastTx;
        public byte[] Descriptor = new byte[8];

        public PgSession(string connectionString, string database)
        {
            var b = new NpgsqlConnectionStringBuilder(connectionString) { Database = database.ToLowerInvariant() };
            _conn = new NpgsqlConnection(b.ConnectionString);
            _conn.Open();
        }

        public bool InTransaction => _tx != null;

        public byte[] Begin()
        {
            // A second BEGIN on an open transaction throws here, unlike SQL Server, where a nested
            // BEGIN TRANSACTION raises @@TRANCOUNT and needs a matching COMMIT for each level.
            if (_tx != null) throw new InvalidOperationException("A transaction is already open on this connection.");
            _tx = _conn.BeginTransaction();
            Descriptor = BitConverter.GetBytes(Interlocked.Increment(ref _lastTx));
            return Descriptor;
        }

        public void Commit()
        {
            if (_tx == null) throw new InvalidOperationException("The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            _tx.Commit();
            _tx.Dispose();
            _tx = null;
        }

        public void Rollback()
        {
            // Rolling back with no open transaction does nothing here, unlike SQL Server, which
            // raises an error that the ROLLBACK TRANSACTION request has no corresponding BEGIN
            // TRANSACTION.
            if (_tx == null) return;
            _tx.Rollback();
            _tx.Dispose();
            _tx = null;
        }

        public void Savepoint(string name)
        {
            if (_tx == null) throw new InvalidOperationException("No transaction is open.");
            _tx.Save(name);
        }

        /// <summary>
        /// Runs one statement and reads every result it gives. Outside a client transaction the
        /// statement runs in a transaction of its own (so refcursors can be fetched); inside one,
        /// under a savepoint, so an error leaves the client's transaction usable.
        /// </summary>
        public List<ResultSet> Run(string sql, List<object> args)
        {
            if (_tx != null)
            {
                Exec("SAVEPOINT tds_call");
                try
                {
                    var result = RunCore(sql, args);
                    Exec("RELEASE SAVEPOINT tds_call");
                    return result;
                }
                catch (PostgresException)
                {
                    Exec("ROLLBACK TO SAVEPOINT tds_call");
                    throw;
                }
            }
            using (var tx = _conn.BeginTransaction())
            {
                var result = RunCore(sql, args);
                tx.Commit();
                return result;
            }
        }

        private void Exec(string sql)
        {
            using (var cmd = new NpgsqlCommand(sql, _conn)) cmd.ExecuteNonQuery();
        }

        private List<ResultSet> RunCore(string sql, List<object> args)
        {
            var sets = new List<ResultSet>();
            var cursors = new List<string>();
            using (var cmd = new NpgsqlCommand(sql, _conn))
            {
                if (args != null)
                {
                    foreach (object a in args)
                        cmd.Parameters.Add(new NpgsqlParameter { NpgsqlDbType = NpgsqlDbType.Unknown, Value = a ?? DBNull.Value });
                }
                using (var rd = cmd.ExecuteReader())
                {
                    do
                    {
                        if (rd.FieldCount == 0) continue;
                        if (rd.FieldCount == 1 && rd.GetDataTypeName(0) == "void")
                        {
                            while (rd.Read()) { }
                            continue;
                        }
                        bool allCursors = Enumerable.Range(0, rd.FieldCount).All(i => rd.GetDataTypeName(i) == "refcursor");
                        if (allCursors)
                        {
                            while (rd.Read())
                                for (int i = 0; i < rd.FieldCount; i++)
                                    if (!rd.IsDBNull(i)) cursors.Add(rd.GetString(i));
                            continue;
                        }
                        sets.Add(ReadSet(rd));
                    } while (rd.NextResult());
                    if (sets.Count == 0 && cursors.Count == 0 && rd.RecordsAffected >= 0)
                        sets.Add(new ResultSet { RecordsAffected = rd.RecordsAffected });
                }
            }
            foreach (string cursor in cursors)
            {
                using (var cmd = new NpgsqlCommand("FETCH ALL FROM \"" + cursor.Replace("\"", "\"\"") + "\"", _conn))
                using (var rd = cmd.ExecuteReader())
                    sets.Add(ReadSet(rd));
            }
            return sets;
        }

        private static ResultSet ReadSet(NpgsqlDataReader rd)
        {
            var set = new ResultSet();
            for (int i = 0; i < rd.FieldCount; i++)
                set.Columns.Add(new Column { Name = rd.GetName(i), Kind = KindOf(rd.GetDataTypeName(i), rd.GetFieldType(i)) });
            while (rd.Read())
            {
                var row = new object[rd.FieldCount];
                for (int i = 0; i < row.Length; i++)
                {
                    if (rd.IsDBNull(i)) continue;
                    object v = set.Columns[i].Kind == ColKind.NVarChar && rd.GetFieldType(i) != typeof(string)
                        ? (object)rd.GetValue(i)?.ToString() : rd.GetValue(i);
                    row[i] = v;
                    // A decimal column's scale is the largest scale among the values read, unlike
                    // SQL Server, which sends the column's declared scale; a column holding only
                    // nulls keeps scale 0.
                    if (v is decimal d) set.Columns[i].Scale = Math.Max(set.Columns[i].Scale, (byte)((decimal.GetBits(d)[3] >> 16) & 0xFF));
                }
                set.Rows.Add(row);
            }
            return set;
        }

        private static ColKind KindOf(string pgType, Type clr)
        {
            if (clr == typeof(int)) return ColKind.Int32;
            if (clr == typeof(short)) return ColKind.Int16;
            if (clr == typeof(long)) return ColKind.Int64;
            if (clr == typeof(bool)) return ColKind.Bit;
            if (clr == typeof(DateTime) || clr == typeof(DateTimeOffset)) return ColKind.DateTime;
            if (clr == typeof(double)) return ColKind.Float64;
            if (clr == typeof(float)) return ColKind.Float32;
            if (clr == typeof(decimal)) return ColKind.Decimal;
            if (clr == typeof(byte[])) return ColKind.VarBinary;
            if (clr == typeof(Guid)) return ColKind.Guid;
            // Any type not matched above, such as text, time or arrays, goes to the client as
            // NVarChar text rather than as a type of its own.
            return ColKind.NVarChar;
        }

        public void Dispose()
        {
            try { _tx?.Rollback(); } catch { }
            _conn.Dispose();
        }
    }

    public static class Bridge
    {
        /// <summary>A stored-procedure call: the PostgreSQL function of the same name.</summary>
        public static void Procedure(PgSession pg, TokenWriter w, string procName, List<RpcParam> parameters, bool more)
        {
            string function = FunctionName(procName);
            var args = new List<object>();
            var named = new List<string>();
            foreach (var p in parameters)
            {
                if (p.Default && !p.Output) continue;
                args.Add(ToPg(p.Value));
                named.Add(QuoteIdent(p.Name.TrimStart('@').ToLowerInvariant()) + " => $" + args.Count);
            }
            string sql = "SELECT * FROM " + QuoteIdent(function) + "(" + string.Join(", ", named) + ")";
            List<ResultSet> sets;
            try
            {
                sets = pg.Run(sql, args);
            }
            catch (PostgresException ex)
            {
                Program.Log("  error: " + ex.MessageText);
                bool missing = ex.SqlState == "42883" && !FunctionExists(pg, ex);
                string message = missing ? $"Could not find stored procedure '{procName}'." : ex.MessageText + (ex.Detail != null ? " " + ex.Detail : "") + (ex.Hint != null ? " " + ex.Hint : "");
                // Only a missing procedure gets SQL Server's number 2812; every other PostgreSQL
                // error goes out as number 50000 at severity 16, unlike SQL Server, which sends
                // each error's own number and severity.
                w.Error(missing ? 2812 : 50000, 16, message, function);
                w.Done(TokenWriter.DONEPROC, (ushort)(TokenWriter.ERROR | (more ? TokenWriter.MORE : 0)), 0, 0);
                return;
            }

            var outputs = parameters.Where(p => p.Output).ToList();
            var outputValues = new Dictionary<RpcParam, object>();
            foreach (var set in sets)
            {
                if (set.RecordsAffected.HasValue) continue;
                var outCols = outputs.Select(p => (p, i: set.Columns.FindIndex(c => string.Equals(c.Name, p.Name.TrimStart('@'), StringComparison.OrdinalIgnoreCase))))
                    .Where(x => x.i >= 0).ToList();
                if (outCols.Count > 0)
                {
                    if (set.Rows.Count > 0) foreach (var (p, i) in outCols) outputValues[p] = set.Rows[0][i];
                    continue;
                }
                if (set.Columns.Count == 1 && string.Equals(set.Columns[0].Name, "rowcount", StringComparison.OrdinalIgnoreCase))
                {
                    long count = set.Rows.Count > 0 && set.Rows[0][0] != null ? Convert.ToInt64(set.Rows[0][0]) : 0;
                    w.Done(TokenWriter.DONEINPROC, TokenWriter.MORE | TokenWriter.COUNT, TokenWriter.CMD_UPDATE, count);
                    continue;
                }
                WriteSet(w, set, TokenWriter.DONEINPROC);
            }
            // The return status is always 0, unlike SQL Server, which sends the value the
            // procedure returned.
            w.U8(0x79); w.I32(0); // RETURNSTATUS 0
            foreach (var p in outputs)
            {
                var col = OutputColumn(p);
                outputValues.TryGetValue(p, out object v);
                w.U8(0xAC);
                w.U16((ushort)p.Ordinal);
                w.BVarChar(p.Name);
                w.U8(0x01);
                w.U32(0);
                w.U16(0x0001);
                w.TypeInfo(col);
                w.Value(col, v);
            }
            w.Done(TokenWriter.DONEPROC, more ? TokenWriter.MORE : (ushort)0, 0, 0);
        }

        private static bool FunctionExists(PgSession pg, PostgresException ex)
        {
            // "function f(a => unknown) does not exist": is there a function f at all?
            var m = Regex.Match(ex.MessageText, "function (?:\"?[^\"(]*\"?\\.)?\"?([^\"(]+)\"?\\(");
            if (!m.Success) return false;
            try
            {
                var sets = pg.Run("SELECT count(*)::int AS n FROM pg_proc WHERE proname = $1", new List<object> { m.Groups[1].Value });
                return Convert.ToInt32(sets[0].Rows[0][0]) > 0;
            }
            catch (PostgresException) { return false; }
        }

        private static Column OutputColumn(RpcParam p)
        {
            var c = new Column { Name = p.Name };
            switch (p.Type.Type)
            {
                case 0x26: case 0x38: case 0x34: case 0x30: case 0x7F:
                    c.Kind = p.Type.MaxLen == 8 ? ColKind.Int64 : p.Type.MaxLen == 2 ? ColKind.Int16 : ColKind.Int32; break;
                case 0x68: case 0x32: c.Kind = ColKind.Bit; break;
                case 0x6F: case 0x3D: case 0x3A: case 0x2A: case 0x28: c.Kind = ColKind.DateTime; break;
                case 0x6D: case 0x3E: case 0x3B: c.Kind = p.Type.MaxLen == 4 ? ColKind.Float32 : ColKind.Float64; break;
                case 0x6A: case 0x6C: c.Kind = ColKind.Decimal; c.Scale = p.Type.Scale; break;
                case 0xA5: case 0xAD: case 0x22: c.Kind = ColKind.VarBinary; break;
                case 0x24: c.Kind = ColKind.Guid; break;
                default: c.Kind = ColKind.NVarChar; break;
            }
            return c;
        }

        /// <summary>A text command (SQL batch or sp_executesql), translated minimally from T-SQL.</summary>
        public static void Batch(PgSession pg, TokenWriter w, string tsql, List<RpcParam> parameters, string procName)
        {
            var args = new List<object>();
            string sql = Translate(tsql ?? "", parameters, args);
            Program.Log("  as: " + sql);
            bool rpc = procName != null;
            try
            {
                foreach (var set in pg.Run(sql, args))
                {
                    if (set.RecordsAffected.HasValue)
                        w.Done(rpc ? TokenWriter.DONEINPROC : TokenWriter.DONE, TokenWriter.MORE | TokenWriter.COUNT, TokenWriter.CMD_UPDATE, set.RecordsAffected.Value);
                    else
                        WriteSet(w, set, rpc ? TokenWriter.DONEINPROC : TokenWriter.DONE);
                }
                if (!rpc) w.Done(TokenWriter.DONE, 0, 0, 0);
            }
            catch (PostgresException ex)
            {
                Program.Log("  error: " + ex.MessageText);
                w.Error(50000, 16, ex.MessageText + (ex.Detail != null ? " " + ex.Detail : ""), procName);
                if (!rpc) w.Done(TokenWriter.DONE, TokenWriter.ERROR, 0, 0);
            }
        }

        public static void WriteSet(TokenWriter w, ResultSet set, byte doneToken)
        {
            w.ColMetadata(set.Columns);
            foreach (var row in set.Rows) w.Row(set.Columns, row);
            w.Done(doneToken, TokenWriter.MORE | TokenWriter.COUNT, TokenWriter.CMD_SELECT, set.Rows.Count);
        }

        /// <summary>`dbo.getX`, `[dbo].[getX]`, `KS_Object.dbo.getX` -> getx.</summary>
        public static string FunctionName(string procName)
        {
            string name = procName.Trim();
            int cut = name.LastIndexOf('.');
            // Schema and database parts are dropped, so every name resolves to one lower-cased
            // function whatever schema or database SQL Server would have looked in.
            if (cut >= 0 && !(name.EndsWith("]") && name.LastIndexOf('[') > cut)) name = name.Substring(cut + 1);
            else if (cut >= 0) name = name.Substring(name.LastIndexOf('['));
            return name.Trim('[', ']', '"').ToLowerInvariant();
        }

        public static string QuoteIdent(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";

        /// <summary>A parameter value as the text PostgreSQL reads for the declared type.</summary>
        public static object ToPg(object v)
        {
            switch (v)
            {
                case null: return null;
                case string s: return s.Replace("\0", "");
                case bool b: return b ? "true" : "false";
                case DateTime d: return d.ToString("yyyy-MM-dd HH:mm:ss.ffffff", System.Globalization.CultureInfo.InvariantCulture);
                case DateTimeOffset o: return o.ToString("yyyy-MM-dd HH:mm:ss.ffffffzzz", System.Globalization.CultureInfo.InvariantCulture);
                case TimeSpan t: return t.ToString("c", System.Globalization.CultureInfo.InvariantCulture);
                case byte[] bytes: return "\\x" + Convert.ToHexString(bytes);
                case double dbl: return dbl.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
                case float f: return f.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
                case List<object[]> rows: return JsonSerializer.Serialize(rows.Select(r => r.Select(JsonValue).ToArray()).ToArray());
                case IFormattable x: return x.ToString(null, System.Globalization.CultureInfo.InvariantCulture);
                default: return v.ToString();
            }
        }

        private static object JsonValue(object v)
        {
            switch (v)
            {
                case DateTime d: return d.ToString("yyyy-MM-ddTHH:mm:ss.ffffff", System.Globalization.CultureInfo.InvariantCulture);
                case byte[] b: return "\\x" + Convert.ToHexString(b);
                default: return v;
            }
        }

        /// <summary>
        /// The few T-SQL forms the code sends as text: [x] -> "x" (lower-cased), `dbo.` dropped,
        /// WITH(NOLOCK) dropped, GETDATE() -> LOCALTIMESTAMP, @name -> $n (string literals untouched).
        /// </summary>
        public static string Translate(string tsql, List<RpcParam> parameters, List<object> args)
        {
            // Only the forms listed above are rewritten; any other T-SQL syntax reaches PostgreSQL
            // as written, where SQL Server would parse it as T-SQL.
            var sb = new StringBuilder();
            var slots = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int i = 0;
            var code = new StringBuilder();
            void Flush()
            {
                string c = code.ToString();
                c = Regex.Replace(c, @"\s*\bWITH\s*\(\s*NOLOCK\s*\)", "", RegexOptions.IgnoreCase);
                c = Regex.Replace(c, @"(""dbo""|\bdbo)\.", "", RegexOptions.IgnoreCase);
                c = Regex.Replace(c, @"\bGETDATE\s*\(\s*\)", "LOCALTIMESTAMP", RegexOptions.IgnoreCase);
                c = Regex.Replace(c, @"(?<!@)@([A-Za-z_][A-Za-z0-9_#$]*)", m =>
                {
                    var p = parameters?.FirstOrDefault(x => string.Equals(x.Name.TrimStart('@'), m.Groups[1].Value, StringComparison.OrdinalIgnoreCase));
                    if (p == null) return m.Value;
                    if (!slots.TryGetValue(p.Name, out int n))
                    {
                        args.Add(ToPg(p.Value));
                        n = args.Count;
                        slots[p.Name] = n;
                    }
                    return "$" + n;
                });
                sb.Append(c);
                code.Clear();
            }
            while (i < tsql.Length)
            {
                char ch = tsql[i];
                if (ch == '\'')
                {
                    Flush();
                    int end = i + 1;
                    while (end < tsql.Length && !(tsql[end] == '\'' && (end + 1 >= tsql.Length || tsql[end + 1] != '\''))) end += tsql[end] == '\'' ? 2 : 1;
                    sb.Append(tsql, i, Math.Min(end + 1, tsql.Length) - i);
                    i = end + 1;
                }
                else if (ch == '[')
                {
                    int end = i + 1;
                    var id = new StringBuilder();
                    while (end < tsql.Length && !(tsql[end] == ']' && (end + 1 >= tsql.Length || tsql[end + 1] != ']')))
                    {
                        id.Append(tsql[end]);
                        end += tsql[end] == ']' ? 2 : 1;
                    }
                    code.Append(QuoteIdent(id.ToString().ToLowerInvariant()));
                    i = end + 1;
                }
                else
                {
                    code.Append(ch);
                    i++;
                }
            }
            Flush();
            return sb.ToString();
        }
    }
}
