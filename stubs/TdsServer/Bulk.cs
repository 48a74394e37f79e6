// Part of the SQL Server stand-in (see Program.cs): SqlBulkCopy (MS-TDS 2.2.6.1, bulk load BCP).
// SqlClient first sends the batch `select @@trancount; SET FMTONLY ON select * from T SET FMTONLY
// OFF exec ..sp_tablecollations_100 N'...'`, answered with the transaction count, T's columns
// (no rows) and one row per column for the collations (none); then the batch `insert bulk T
// (...)`, answered with DONE; then a bulk-load message (type 0x07: COLMETADATA, ROWs, DONE), whose
// rows go into T with one INSERT (explicit values kept, as with KeepIdentity) in one transaction.
using System.Text.RegularExpressions;
using Npgsql;

namespace TdsServer
{
    public static class Bulk
    {
        private static readonly Regex Metadata = new Regex(@"^\s*select\s+@@trancount\s*;\s*SET\s+FMTONLY\s+ON\s+select\s+\*\s+from\s+(.+?)\s+SET\s+FMTONLY\s+OFF\b", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex InsertBulk = new Regex(@"^\s*insert\s+bulk\s+(.+?)\s*\(", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        /// <summary>Answers the two batches of a bulk copy; false for any other batch.</summary>
        public static bool TryBatch(PgSession pg, TokenWriter w, string sql, ref string bulkTable)
        {
            Match m = Metadata.Match(sql);
            if (m.Success)
            {
                string table = Bridge.Translate(m.Groups[1].Value, null, new List<object>());
                ResultSet columns;
                try
                {
                    columns = pg.Run("SELECT * FROM " + table + " WHERE false", null)[0];
                }
                catch (PostgresException ex)
                {
                    Error(w, ex);
                    return true;
                }
                var tranCount = new ResultSet { Columns = { new Column { Name = "", Kind = ColKind.Int32 } } };
                tranCount.Rows.Add(new object[] { pg.InTransaction ? 1 : 0 });
                var collations = new ResultSet();
                collations.Columns.AddRange(new[] { new Column { Name = "colid", Kind = ColKind.Int32 }, new Column { Name = "name", Kind = ColKind.NVarChar },
                    new Column { Name = "tds_collation_100", Kind = ColKind.VarBinary }, new Column { Name = "collation_name", Kind = ColKind.NVarChar } });
                for (int i = 0; i < columns.Columns.Count; i++) collations.Rows.Add(new object[] { i + 1, columns.Columns[i].Name, null, null });
                foreach (var set in new[] { tranCount, columns, collations }) Bridge.WriteSet(w, set, TokenWriter.DONE);
                w.Done(TokenWriter.DONE, 0, 0, 0);
                return true;
            }
            m = InsertBulk.Match(sql);
            if (!m.Success) return false;
            bulkTable = Bridge.Translate(m.Groups[1].Value, null, new List<object>());
            w.Done(TokenWriter.DONE, 0, 0, 0);
            return true;
        }

        /// <summary>The bulk-load message: inserts its rows into the table named by `insert bulk`.</summary>
        public static void Load(PgSession pg, TokenWriter w, byte[] msg, string table)
        {
            if (table == null) throw new InvalidOperationException("Bulk load data without a preceding INSERT BULK.");
            var r = new TdsReader(msg);
            if (r.U8() != 0x81) throw new NotSupportedException("The bulk-load message does not start with COLMETADATA.");
            var types = new List<TypeInfo>();
            var names = new List<string>();
            for (int i = r.U16(); i > 0; i--)
            {
                r.U32(); r.U16(); // user type, flags
                types.Add(TypeInfo.Read(r));
                names.Add(r.BVarChar());
            }
            var rows = new List<object[]>();
            while (!r.End && r.Peek() == 0xD1)
            {
                r.U8();
                rows.Add(types.Select(t => t.ReadValue(r)).ToArray());
            }
            string columns = string.Join(", ", names.Select(n => Bridge.QuoteIdent(n.ToLowerInvariant())));
            Program.Log($"  bulk load: {rows.Count} rows into {table} ({columns})");
            bool own = !pg.InTransaction;
            if (own) pg.Begin();
            try
            {
                int perInsert = Math.Max(1, 30000 / Math.Max(1, names.Count));
                for (int at = 0; at < rows.Count; at += perInsert)
                {
                    var args = new List<object>();
                    var values = rows.Skip(at).Take(perInsert).Select(row =>
                        "(" + string.Join(", ", row.Select(v => { args.Add(Bridge.ToPg(v)); return "$" + args.Count; })) + ")");
                    pg.Run($"INSERT INTO {table} ({columns}) OVERRIDING SYSTEM VALUE VALUES {string.Join(", ", values)}", args);
                }
                if (own) pg.Commit();
            }
            catch (Exception ex)
            {
                if (own) pg.Rollback();
                if (!(ex is PostgresException pgEx)) throw;
                Error(w, pgEx);
                return;
            }
            w.Done(TokenWriter.DONE, TokenWriter.COUNT, 0, rows.Count);
        }

        private static void Error(TokenWriter w, PostgresException ex)
        {
            Program.Log("  error: " + ex.MessageText);
            w.Error(50000, 16, ex.MessageText + (ex.Detail != null ? " " + ex.Detail : ""), null);
            w.Done(TokenWriter.DONE, TokenWriter.ERROR, 0, 0);
        }
    }
}
