// Part of the SQL Server stand-in (see Program.cs): one client connection. TDS packets (MS-TDS
// 2.2.3), optionally inside SMP frames (MC-SMP) when the client uses MARS, PRELOGIN, LOGIN7, and
// the dispatch of SQL batches, RPCs, transaction-manager requests and attentions.
using System.Net.Sockets;
using System.Text;
using Npgsql;

namespace TdsServer
{
    public sealed class TdsConnection
    {
        private sealed class Session
        {
            public ushort Id;
            public bool Smp;
            public uint SendSeq, RecvSeq;
            public MemoryStream In = new MemoryStream();     // bytes of an SMP session, to cut into TDS packets
            public MemoryStream Message = new MemoryStream(); // body of the TDS message being received
            public byte MessageType, MessageStatus;
            public bool Receiving;
        }

        private readonly Socket _socket;
        private readonly NetworkStream _net;
        private readonly string _pgConnectionString;
        private readonly ushort _spid;
        private readonly Dictionary<ushort, Session> _sessions = new Dictionary<ushort, Session>();
        private readonly Session _plain = new Session();
        private int _packetSize = 4096;
        private byte _packetId;
        private bool _marsRequested;
        private string _database = "master";
        private PgSession _pg;

        public TdsConnection(Socket socket, string pgConnectionString, ushort spid)
        {
            _socket = socket;
            _net = new NetworkStream(socket, true);
            _pgConnectionString = pgConnectionString;
            _spid = spid;
        }

        public void Run()
        {
            try
            {
                while (true)
                {
                    int first = _net.ReadByte();
                    if (first < 0) break;
                    if (first == 0x53)
                    {
                        byte[] h = new byte[16];
                        h[0] = 0x53;
                        ReadExact(h, 1, 15);
                        byte flags = h[1];
                        ushort sid = BitConverter.ToUInt16(h, 2);
                        uint length = BitConverter.ToUInt32(h, 4);
                        uint seq = BitConverter.ToUInt32(h, 8);
                        byte[] payload = new byte[length - 16];
                        ReadExact(payload, 0, payload.Length);
                        if ((flags & 0x01) != 0)
                        {
                            _sessions[sid] = new Session { Id = sid, Smp = true };
                        }
                        else if ((flags & 0x04) != 0)
                        {
                            _sessions.Remove(sid);
                        }
                        else if ((flags & 0x08) != 0 && _sessions.TryGetValue(sid, out Session s))
                        {
                            s.RecvSeq = seq;
                            s.In.Write(payload);
                            CutPackets(s);
                            if (s.Receiving) SendSmp(s, 0x02, null); // open the client's window for the rest
                        }
                    }
                    else
                    {
                        byte[] h = new byte[8];
                        h[0] = (byte)first;
                        ReadExact(h, 1, 7);
                        int length = (h[2] << 8) | h[3];
                        byte[] body = new byte[length - 8];
                        ReadExact(body, 0, body.Length);
                        OnPacket(_plain, h[0], h[1], body);
                    }
                }
            }
            catch (IOException) { }
            catch (SocketException) { }
            catch (Exception ex)
            {
                Console.WriteLine("connection " + _spid + " failed: " + ex);
            }
            finally
            {
                _pg?.Dispose();
                _net.Dispose();
                Program.Log($"[{_spid}] closed");
            }
        }

        private void ReadExact(byte[] b, int at, int n)
        {
            while (n > 0)
            {
                int r = _net.Read(b, at, n);
                if (r <= 0) throw new IOException("closed");
                at += r;
                n -= r;
            }
        }

        private void CutPackets(Session s)
        {
            byte[] buf = s.In.ToArray();
            int at = 0;
            while (buf.Length - at >= 8)
            {
                int length = (buf[at + 2] << 8) | buf[at + 3];
                if (buf.Length - at < length) break;
                var body = new byte[length - 8];
                Buffer.BlockCopy(buf, at + 8, body, 0, body.Length);
                byte type = buf[at], status = buf[at + 1];
                at += length;
                OnPacket(s, type, status, body);
            }
            s.In = new MemoryStream();
            s.In.Write(buf, at, buf.Length - at);
        }

        private void OnPacket(Session s, byte type, byte status, byte[] body)
        {
            if (!s.Receiving)
            {
                s.Receiving = true;
                s.MessageType = type;
                s.MessageStatus = status;
                s.Message = new MemoryStream();
            }
            s.Message.Write(body);
            if ((status & 0x01) != 0)
            {
                s.Receiving = false;
                Handle(s, s.MessageType, s.MessageStatus, s.Message.ToArray());
            }
        }

        private void Handle(Session s, byte type, byte status, byte[] msg)
        {
            var w = new TokenWriter();
            if ((status & 0x18) != 0 && _pg != null)
            {
                // RESETCONNECTION / RESETCONNECTIONSKIPTRAN: a pooled connection is handed out again.
                if ((status & 0x08) != 0) _pg.Rollback();
                // Only the open transaction is rolled back, and only for RESETCONNECTION, not with
                // SKIPTRAN. SQL Server's reset also clears other session state, such as SET
                // options and temporary tables, and nothing of that kind is reset here.
                w.EnvChangeBinary(18, null, null);
            }
            switch (type)
            {
                case 0x12: Send(s, Prelogin(msg)); return;
                case 0x10: Send(s, Login(msg)); return;
                case 0x06:
                    // The attention is only acknowledged. Each request runs to its end on this
                    // thread before the next packet is read, so unlike SQL Server there is never a
                    // running batch left to cancel.
                    w.Done(TokenWriter.DONE, TokenWriter.ATTN, 0, 0);
                    break;
                case 0x01:
                case 0x03:
                case 0x0E:
                case 0x07:
                    try
                    {
                        if (type == 0x01) Batch(w, msg);
                        else if (type == 0x03) Rpc(w, msg);
                        else if (type == 0x07) Bulk.Load(_pg, w, msg, _bulkTable);
                        else TransactionManager(w, msg);
                    }
                    catch (Exception ex) when (!(ex is IOException))
                    {
                        // Anything else that fails (a value PostgreSQL sent that cannot be
                        // converted, a lost PostgreSQL connection) ends the request with an error.
                        Console.WriteLine($"[{_spid}] request failed: {ex}");
                        w = new TokenWriter();
                        w.Error(50000, 16, ex.Message, null);
                        w.Done(TokenWriter.DONE, TokenWriter.ERROR, 0, 0);
                    }
                    break;
                default:
                    w.Error(50000, 16, $"The stand-in server does not handle TDS message type 0x{type:X2}.", null);
                    w.Done(TokenWriter.DONE, TokenWriter.ERROR, 0, 0);
                    break;
            }
            Send(s, w.ToArray());
        }

        private byte[] Prelogin(byte[] msg)
        {
            for (int p = 0; p < msg.Length && msg[p] != 0xFF; p += 5)
            {
                int offset = (msg[p + 1] << 8) | msg[p + 2], length = (msg[p + 3] << 8) | msg[p + 4];
                if (msg[p] == 0x04 && length > 0) _marsRequested = msg[offset] == 1;
            }
            // VERSION, ENCRYPTION (NOT_SUP), INSTOPT, THREADID (empty), MARS
            var options = new List<(byte token, byte[] data)>
            {
                (0x00, new byte[] { 16, 0, 0x07, 0xD0, 0, 0 }),
                (0x01, new byte[] { 0x02 }),
                (0x02, new byte[] { 0x00 }),
                (0x03, Array.Empty<byte>()),
                (0x04, new byte[] { (byte)(_marsRequested ? 1 : 0) }),
            };
            // Encryption is always answered NOT_SUP, whatever the client asked for, so no TLS
            // handshake follows. SQL Server can negotiate TLS at this point, and a client that
            // insists on encryption cannot connect here.
            var w = new TokenWriter();
            int dataAt = options.Count * 5 + 1;
            foreach (var o in options)
            {
                w.U8(o.token);
                w.U8((byte)(dataAt >> 8)); w.U8((byte)dataAt);
                w.U8((byte)(o.data.Length >> 8)); w.U8((byte)o.data.Length);
                dataAt += o.data.Length;
            }
            w.U8(0xFF);
            foreach (var o in options) w.Raw(o.data);
            return w.ToArray();
        }

        private byte[] Login(byte[] msg)
        {
            // No user name or password is read, so any login succeeds as long as the PostgreSQL
            // database opens. SQL Server checks the credentials and refuses a bad login.
            var r = new TdsReader(msg);
            int requestedPacketSize = BitConverter.ToInt32(msg, 8);
            r.Pos = 68;
            int dbAt = r.U16(), dbChars = r.U16();
            string database = dbChars > 0 ? Encoding.Unicode.GetString(msg, dbAt, dbChars * 2) : "master";
            var w = new TokenWriter();
            try
            {
                _pg = new PgSession(_pgConnectionString, database);
            }
            catch (Exception ex)
            {
                w.Error(4060, 11, $"Cannot open database \"{database}\" requested by the login. The login failed. ({ex.Message})", null);
                w.Done(TokenWriter.DONE, TokenWriter.ERROR, 0, 0);
                Program.Log($"[{_spid}] login to {database} failed: {ex.Message}");
                return w.ToArray();
            }
            _database = database;
            w.EnvChange(1, database, "master");
            w.WithLength(0xE3, () => { w.U8(7); w.BVarByte(TokenWriter.Collation); w.BVarByte(null); });
            w.EnvChange(2, "us_english", "");
            w.WithLength(0xAD, () =>
            {
                w.U8(1);
                w.Raw(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                w.BVarChar("Microsoft SQL Server");
                w.Raw(new byte[] { 16, 0, 0x07, 0xD0 });
            });
            if (requestedPacketSize >= 512 && requestedPacketSize <= 32767)
            {
                w.EnvChange(4, requestedPacketSize.ToString(), _packetSize.ToString());
            }
            w.Done(TokenWriter.DONE, 0, 0, 0);
            byte[] answer = w.ToArray();
            if (requestedPacketSize >= 512 && requestedPacketSize <= 32767) _packetSizeAfterLogin = requestedPacketSize;
            Program.Log($"[{_spid}] login to {database}, MARS {_marsRequested}");
            return answer;
        }

        private int _packetSizeAfterLogin;
        private string _bulkTable; // the table named by the last `insert bulk`

        private void Batch(TokenWriter w, byte[] msg)
        {
            var r = new TdsReader(msg);
            r.SkipAllHeaders();
            string sql = r.Unicode((msg.Length - r.Pos) / 2);
            Program.Log($"[{_spid}] batch: {sql}");
            if (Bulk.TryBatch(_pg, w, sql, ref _bulkTable)) return;
            Bridge.Batch(_pg, w, sql, null, null);
        }

        private void Rpc(TokenWriter w, byte[] msg)
        {
            var r = new TdsReader(msg);
            r.SkipAllHeaders();
            while (!r.End)
            {
                string name;
                ushort nameLength = r.U16();
                int procId = -1;
                if (nameLength == 0xFFFF) { procId = r.U16(); name = "sp#" + procId; }
                else name = r.Unicode(nameLength);
                r.U16(); // option flags
                var parameters = new List<RpcParam>();
                try
                {
                    while (!r.End && r.Peek() != 0x80 && r.Peek() != 0xFF && r.Peek() != 0xFE)
                    {
                        var p = new RpcParam { Ordinal = parameters.Count, Name = r.BVarChar() };
                        byte flags = r.U8();
                        p.Output = (flags & 0x01) != 0;
                        p.Default = (flags & 0x02) != 0;
                        p.Type = TypeInfo.Read(r);
                        p.Value = p.Type.ReadValue(r);
                        parameters.Add(p);
                    }
                }
                catch (Exception ex) when (ex is NotSupportedException)
                {
                    // A parameter type that cannot be read ends the whole RPC message here. Any
                    // further procedures batched after this one are neither run nor answered,
                    // although SQL Server would accept those parameter types.
                    w.Error(50000, 16, ex.Message, name);
                    w.Done(TokenWriter.DONEPROC, TokenWriter.ERROR, 0, 0);
                    return;
                }
                bool more = !r.End;
                if (more) r.U8();
                Program.Log($"[{_spid}] rpc {name}({string.Join(", ", parameters.Select(p => p.Name + "=" + (p.Default ? "default" : Describe(p.Value))))})");
                if (procId == 10 || string.Equals(name, "sp_executesql", StringComparison.OrdinalIgnoreCase))
                {
                    string sql = parameters.Count > 0 ? parameters[0].Value as string : "";
                    Bridge.Batch(_pg, w, sql, parameters.Skip(2).ToList(), "sp_executesql");
                    // a batch ends in DONE; an RPC answer ends in DONEPROC
                    w.Done(TokenWriter.DONEPROC, more ? TokenWriter.MORE : (ushort)0, 0, 0);
                }
                else if (procId >= 0)
                {
                    // Only sp_executesql is run by its id. Other system procedures that SQL Server
                    // runs by id, such as sp_prepare or sp_execute, get an error instead.
                    w.Error(50000, 16, $"System procedure id {procId} is not supported by the stand-in server.", name);
                    w.Done(TokenWriter.DONEPROC, (ushort)(TokenWriter.ERROR | (more ? TokenWriter.MORE : 0)), 0, 0);
                }
                else
                {
                    Bridge.Procedure(_pg, w, name, parameters, more);
                }
            }
        }

        private static string Describe(object v)
        {
            if (v == null) return "null";
            if (v is List<object[]> rows) return "table(" + rows.Count + " rows)";
            string s = TokenWriter.ToText(v);
            return s.Length > 60 ? s.Substring(0, 60) + "..." : s;
        }

        private void TransactionManager(TokenWriter w, byte[] msg)
        {
            var r = new TdsReader(msg);
            r.SkipAllHeaders();
            ushort request = r.U16();
            try
            {
                switch (request)
                {
                    case 5: // TM_BEGIN_XACT
                    {
                        // The isolation level is read and dropped, so the PostgreSQL transaction
                        // starts at its own default level. SQL Server would switch the session to
                        // the level requested.
                        r.U8();
                        string name = TmName(r);
                        Program.Log($"[{_spid}] begin transaction {name}");
                        w.EnvChangeBinary(8, _pg.Begin(), null);
                        break;
                    }
                    case 7: // TM_COMMIT_XACT
                    case 8: // TM_ROLLBACK_XACT
                    {
                        string name = TmName(r);
                        byte flags = r.End ? (byte)0 : r.U8();
                        byte[] old = _pg.Descriptor;
                        Program.Log($"[{_spid}] {(request == 7 ? "commit" : "rollback")} {name}");
                        if (request == 7) _pg.Commit(); else _pg.Rollback();
                        w.EnvChangeBinary(request == 7 ? (byte)9 : (byte)10, null, old);
                        if ((flags & 0x01) != 0)
                        {
                            r.U8();
                            TmName(r);
                            w.EnvChangeBinary(8, _pg.Begin(), null);
                        }
                        break;
                    }
                    case 9: // TM_SAVE_XACT
                        _pg.Savepoint(TmName(r));
                        break;
                    default:
                        // Other transaction-manager requests end in an error. This includes the
                        // ones for distributed transactions, such as enlisting in a DTC
                        // transaction, which SQL Server supports.
                        throw new NotSupportedException($"Transaction manager request {request} is not supported by the stand-in server.");
                }
                w.Done(TokenWriter.DONE, 0, 0, 0);
            }
            catch (Exception ex) when (ex is NpgsqlException || ex is NotSupportedException || ex is InvalidOperationException)
            {
                w.Error(50000, 16, ex.Message, null);
                w.Done(TokenWriter.DONE, TokenWriter.ERROR, 0, 0);
            }
        }

        // Transaction names in TM requests carry their length in bytes, not characters.
        private static string TmName(TdsReader r) => r.End ? "" : r.Unicode(r.U8() / 2);

        /// <summary>Sends a tabular-result message, cut into packets, inside SMP DATA frames on a MARS session.</summary>
        private void Send(Session s, byte[] message)
        {
            int size = _packetSize;
            int at = 0;
            do
            {
                int n = Math.Min(size - 8, message.Length - at);
                bool last = at + n >= message.Length;
                var packet = new byte[n + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((n + 8) >> 8);
                packet[3] = (byte)(n + 8);
                packet[4] = (byte)(_spid >> 8);
                packet[5] = (byte)_spid;
                packet[6] = ++_packetId;
                Buffer.BlockCopy(message, at, packet, 8, n);
                if (s.Smp) SendSmp(s, 0x08, packet); else _net.Write(packet);
                at += n;
            } while (at < message.Length);
            if (_packetSizeAfterLogin != 0) { _packetSize = _packetSizeAfterLogin; _packetSizeAfterLogin = 0; }
        }

        private void SendSmp(Session s, byte flags, byte[] payload)
        {
            int length = 16 + (payload?.Length ?? 0);
            var frame = new byte[length];
            frame[0] = 0x53;
            frame[1] = flags;
            BitConverter.GetBytes(s.Id).CopyTo(frame, 2);
            BitConverter.GetBytes((uint)length).CopyTo(frame, 4);
            if (flags == 0x08) s.SendSeq++;
            BitConverter.GetBytes(s.SendSeq).CopyTo(frame, 8);
            BitConverter.GetBytes(s.RecvSeq + 4).CopyTo(frame, 12);
            payload?.CopyTo(frame, 16);
            _net.Write(frame);
        }
    }

    public sealed class RpcParam
    {
        public int Ordinal;
        public string Name;
        public bool Output, Default;
        public TypeInfo Type;
        public object Value;
    }
}
