// Stand-in for Microsoft SQL Server: the TDS 7.x server front that System.Data.SqlClient talks to.
// PRELOGIN (no encryption), LOGIN7, SQL batches, RPC (sp_executesql, sp_prepexec/sp_execute, procedures), attention,
// transaction manager requests and BULK LOAD; every answer comes from the SqlEngine of the session.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    public sealed class TdsServer
    {
        readonly TcpListener listener;
        readonly string dbPath;
        /// <summary>Serialises requests of all sessions on the one database file; a session in a transaction keeps it.</summary>
        internal readonly SemaphoreSlim Gate = new(1, 1);

        public TdsServer(IPAddress address, int port, string dbPath) { listener = new TcpListener(address, port); this.dbPath = dbPath; }
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
        public void Start() => listener.Start();

        public void Run()
        {
            while (true)
            {
                var client = listener.AcceptTcpClient();
                client.NoDelay = true;
                new Thread(() => new TdsSession(this, client, dbPath).Run()) { IsBackground = true }.Start();
            }
        }
    }

    sealed class TdsSession
    {
        const byte DONE = 0xFD, DONEPROC = 0xFE, DONEINPROC = 0xFF;
        const int MORE = 0x01, ERROR = 0x02, COUNT = 0x10, ATTN = 0x20;
        static int nextSpid = 51;
        static long nextTran;

        readonly TdsServer server;
        readonly TcpClient client;
        readonly NetworkStream ns;
        readonly string dbPath;
        readonly int spid = Interlocked.Increment(ref nextSpid);
        readonly Dictionary<int, string> prepared = new();
        SqlEngine engine;
        uint tdsVersion = 0x74000004;
        int packetSize = 4096, tranDepth, nextHandle;
        long tranId;
        bool ownsGate;
        string bulkTable;
        // the DONE token last written is held back until the next token shows whether it gets the MORE bit
        (byte token, int status, int cmd, long count)? pendingDone;

        bool V72 => tdsVersion >= 0x72000000;

        public TdsSession(TdsServer server, TcpClient client, string dbPath) { this.server = server; this.client = client; this.dbPath = dbPath; ns = client.GetStream(); }

        public void Run()
        {
            try
            {
                while (true)
                {
                    var (type, status, data) = ReadMessage();
                    if (data == null) break;
                    var w = new TdsWriter();
                    pendingDone = null;
                    // Both reset flags are handled alike here, including 0x10, which in TDS asks
                    // to reset the session but keep the open transaction; this path zeroes the
                    // transaction depth and frees the gate either way.
                    if ((status & 0x18) != 0 && engine != null) ResetSession(w);
                    switch (type)
                    {
                        case 0x12: PreLogin(w); break;
                        case 0x10: if (!Login(w, data)) { Send(w); return; } break;
                        case 0x01: Guarded(w, () => Batch(w, new TdsReader(data, SkipHeaders(data)).Rest())); break;
                        case 0x03: Guarded(w, () => Rpc(w, new TdsReader(data, SkipHeaders(data)))); break;
                        case 0x0E: Guarded(w, () => TransactionRequest(w, new TdsReader(data, SkipHeaders(data)))); break;
                        case 0x07: Guarded(w, () => BulkLoad(w, new TdsReader(data))); break;
                        // The attention is read only after the previous reply is sent, so nothing
                        // is cancelled; SQL Server stops the running request when attention
                        // arrives.
                        case 0x06: Done(w, DONE, ATTN, 0, -1); break;
                        default: return;
                    }
                    Send(w);
                }
            }
            catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or EndOfStreamException) { }
            catch (Exception ex) { Console.Error.WriteLine($"session {spid}: {ex}"); }
            finally
            {
                if (tranDepth > 0) try { engine.Rollback(); } catch { }
                tranDepth = 0;
                ReleaseGate();
                engine?.Dispose();
                client.Close();
            }
        }

        // ------------------------------------------------------------------ packets

        (byte type, byte status, byte[] data) ReadMessage()
        {
            var ms = new MemoryStream(); var h = new byte[8];
            byte type = 0, status0 = 0; bool first = true;
            while (true)
            {
                if (!ReadExactly(h, 8)) return (0, 0, null);
                int len = h[2] << 8 | h[3];
                var body = new byte[Math.Max(0, len - 8)];
                if (!ReadExactly(body, body.Length)) return (0, 0, null);
                if (first) { type = h[0]; status0 = h[1]; first = false; }
                ms.Write(body);
                if ((h[1] & 0x01) != 0) return (type, status0, ms.ToArray());
            }
        }

        bool ReadExactly(byte[] buf, int n)
        {
            for (int got = 0, k; got < n; got += k)
                if ((k = ns.Read(buf, got, n - got)) == 0) return false;
            return true;
        }

        void Send(TdsWriter w)
        {
            FlushDone(w, false);
            var data = w.Ms.ToArray();
            int max = packetSize - 8, id = 1, off = 0;
            do
            {
                int n = Math.Min(max, data.Length - off);
                var p = new byte[n + 8];
                p[0] = 0x04; p[1] = (byte)(off + n >= data.Length ? 1 : 0);
                p[2] = (byte)((n + 8) >> 8); p[3] = (byte)(n + 8); p[4] = (byte)(spid >> 8); p[5] = (byte)spid; p[6] = (byte)id++;
                Buffer.BlockCopy(data, off, p, 8, n);
                ns.Write(p);
                off += n;
            } while (off < data.Length);
        }

        int SkipHeaders(byte[] d) => V72 && d.Length >= 4 ? BitConverter.ToInt32(d, 0) : 0;

        // ------------------------------------------------------------------ login

        void PreLogin(TdsWriter w)
        {
            // VERSION 13.0.4001, ENCRYPTION = NOT_SUP, INSTOPT, THREADID, MARS off
            var opts = new (byte tok, byte[] val)[] { (0, new byte[] { 13, 0, 0x0F, 0xA1, 0, 0 }), (1, new byte[] { 2 }), (2, new byte[] { 0 }), (3, BitConverter.GetBytes(spid)), (4, new byte[] { 0 }) };
            int off = opts.Length * 5 + 1;
            foreach (var (tok, val) in opts) { w.Byte(tok); w.Byte(off >> 8); w.Byte(off); w.Byte(0); w.Byte(val.Length); off += val.Length; }
            w.Byte(0xFF);
            foreach (var (_, val) in opts) w.Bytes(val);
        }

        /// <summary>
        /// No user name or password is checked here, unlike SQL Server; any login succeeds if the
        /// database file opens.
        /// </summary>
        bool Login(TdsWriter w, byte[] d)
        {
            var r = new TdsReader(d, 4);
            tdsVersion = r.UInt();
            int requested = r.Int();
            packetSize = requested is >= 512 and <= 32767 ? requested : 4096;
            string Field(int i) { var f = new TdsReader(d, 36 + i * 4); int o = f.UShort(), n = f.UShort(); return new TdsReader(d, o).Chars(n); }
            // The requested database name is only echoed back; every name opens the same file,
            // where SQL Server fails with error 4060 for an unknown database.
            string database = Field(8);
            if (string.IsNullOrEmpty(database)) database = "master";
            try { engine = new SqlEngine(dbPath); }
            catch (Exception ex)
            {
                Error(w, new SqlEngineException(4060, $"Cannot open database \"{database}\" requested by the login. The login failed. {ex.Message}", 11));
                Done(w, DONE, ERROR, 0, -1);
                return false;
            }
            EnvChange(w, 1, database, "master");
            Info(w, 5701, $"Changed database context to '{database}'.");
            w.Token(0xE3, t => { t.Byte(7); t.BVarByte(TdsType.Collation); t.Byte(0); });
            EnvChange(w, 2, "us_english", "");
            Info(w, 5703, "Changed language setting to us_english.");
            w.Token(0xAD, t =>
            {
                t.Byte(1);
                t.Byte((int)(tdsVersion >> 24)); t.Byte((int)(tdsVersion >> 16)); t.Byte((int)(tdsVersion >> 8)); t.Byte((int)tdsVersion);
                t.BVarChar("Microsoft SQL Server"); t.Bytes(new byte[] { 13, 0, 0x0F, 0xA1 });
            });
            EnvChange(w, 4, packetSize.ToString(), requested.ToString());
            Done(w, DONE, 0, 0, -1);
            return true;
        }

        void ResetSession(TdsWriter w)
        {
            Guarded(w, () => engine.ResetSession());
            tranDepth = 0; prepared.Clear();
            ReleaseGate();
            w.Token(0xE3, t => { t.Byte(18); t.Byte(0); t.Byte(0); });
        }

        // ------------------------------------------------------------------ requests

        void Guarded(TdsWriter w, Action a)
        {
            if (engine == null) throw new IOException("request before login");
            if (!ownsGate)
            {
                // SQL Server's default lock timeout waits without limit and locks rows or pages,
                // not the whole database; here a session waits at most 60 seconds for the single
                // gate held by another session's request or open transaction.
                if (!server.Gate.Wait(TimeSpan.FromSeconds(60)))
                {
                    Error(w, new SqlEngineException(1222, "Lock request time out period exceeded."));
                    Done(w, DONE, ERROR, 0, -1);
                    return;
                }
                ownsGate = true;
            }
            try { a(); }
            finally { if (tranDepth == 0) ReleaseGate(); }
        }

        void ReleaseGate()
        {
            if (!ownsGate) return;
            ownsGate = false;
            server.Gate.Release();
        }

        static readonly Regex InsertBulk = new(@"^\s*insert\s+bulk\s+(.+?)\s*\(", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        void Batch(TdsWriter w, string sql)
        {
            var m = InsertBulk.Match(sql);
            if (m.Success) { bulkTable = m.Groups[1].Value; Done(w, DONE, 0, 0, -1); return; }
            Exec(w, sql, Array.Empty<SqlParam>(), DONE);
            if (pendingDone == null) Done(w, DONE, 0, 0, -1);
        }

        /// <summary>Runs one batch and writes its results; false when it ended in an error.</summary>
        bool Exec(TdsWriter w, string sql, IReadOnlyList<SqlParam> ps, byte doneToken, Action<TdsWriter, int> epilogue = null)
        {
            List<SqlResult> results;
            long mark = w.Ms.Length; var pend = pendingDone;
            try
            {
                results = engine.Execute(sql, ps);
                int status = 0;
                foreach (var res in results)
                {
                    if (res.Columns != null)
                    {
                        var types = res.Columns.Select((c, i) => TdsType.For(c, res.Rows, i)).ToArray();
                        ColMetaData(w, res.Columns, types);
                        foreach (var row in res.Rows ?? new())
                        {
                            w.Byte(0xD1);
                            for (int i = 0; i < types.Length; i++) types[i].WriteValue(w, i < row.Length ? row[i] : null);
                        }
                        Done(w, doneToken, res.RecordsAffected >= 0 ? COUNT : 0, 0xC1, res.RecordsAffected);
                    }
                    else if (res.ReturnStatus != null) { status = res.ReturnStatus.Value; if (epilogue == null) { FlushDone(w, true); w.Byte(0x79); w.Int(status); } }
                    else if (res.RecordsAffected >= 0) Done(w, doneToken, COUNT, 0xC3, res.RecordsAffected);
                }
                epilogue?.Invoke(w, status);
                return true;
            }
            catch (Exception ex)
            {
                // Here the output of the whole batch is discarded, including statements that
                // completed before the error; SQL Server still sends those results.
                w.Ms.SetLength(mark); pendingDone = pend;   // SQL Server sends nothing of a statement that failed
                var e = ex as SqlEngineException ?? new SqlEngineException(50000, ex.Message);
                if (ex is not SqlEngineException) Console.Error.WriteLine($"session {spid}: {ex.GetType().Name}: {ex.Message}\n  SQL: {sql}");
                Error(w, e);
                Done(w, epilogue != null ? DONEPROC : DONE, ERROR, 0, -1);
                return false;
            }
        }

        void Rpc(TdsWriter w, TdsReader r)
        {
            while (r.More)
            {
                int nameLen = r.UShort();
                string proc = nameLen == 0xFFFF ? r.UShort() switch
                {
                    10 => "sp_executesql", 11 => "sp_prepare", 12 => "sp_execute", 13 => "sp_prepexec", 15 => "sp_unprepare", var id => "procid " + id,
                } : r.Chars(nameLen);
                r.UShort(); // option flags
                var ps = new List<(string name, bool output, TdsType type, object value)>();
                while (r.More && r.Peek() is not (0xFF or 0x80 or 0xFE))
                {
                    string name = r.BVarChar(); byte flags = r.Byte();
                    var t = TdsType.Read(r);
                    ps.Add((name, (flags & 1) != 0, t, t.ReadValue(r, false)));
                }
                if (r.More) r.Byte(); // batch separator
                RunRpc(w, proc.ToLowerInvariant(), proc, ps);
            }
        }

        void RunRpc(TdsWriter w, string key, string proc, List<(string name, bool output, TdsType type, object value)> ps)
        {
            IReadOnlyList<SqlParam> User(int from) => ps.Skip(from).Select(p => new SqlParam(p.name, p.value, p.type.SqlName())).ToList();
            void Handle(TdsWriter t, int h) { t.Byte(0xAC); t.UShort(0); t.BVarChar(ps[0].name); t.Byte(1); UserType(t); t.UShort(0x09); new TdsType { Type = TdsType.INTN, Len = 4 }.WriteInfo(t); t.Byte(4); t.Int(h); }
            void End(TdsWriter t, int status, int handle)
            {
                // End writes only the return status and an optional handle, so OUTPUT parameter
                // values are never sent back to the client as SQL Server sends them.
                FlushDone(t, true); t.Byte(0x79); t.Int(status);
                if (handle != 0) Handle(t, handle);
                Done(t, DONEPROC, 0, 0xE0, -1);
            }
            string Str(int i) => i < ps.Count ? ps[i].value as string : null;
            switch (key)
            {
                case "sp_executesql" or "sp_executesql;1" when Str(0) != null:
                    Exec(w, Str(0), User(2), DONEINPROC, (t, s) => End(t, s, 0)); break;
                case "sp_prepexec":
                    {
                        int h = ++nextHandle; prepared[h] = Str(2);
                        if (!Exec(w, Str(2), User(3), DONEINPROC, (t, s) => End(t, s, h))) prepared.Remove(h);
                        break;
                    }
                case "sp_prepare":
                    { int h = ++nextHandle; prepared[h] = Str(2); End(w, 0, h); break; }
                case "sp_execute" when ps.Count > 0 && ps[0].value is int h && prepared.TryGetValue(h, out var stmt):
                    Exec(w, stmt, User(1), DONEINPROC, (t, s) => End(t, s, 0)); break;
                case "sp_unprepare":
                    if (ps.Count > 0 && ps[0].value is int uh) prepared.Remove(uh);
                    End(w, 0, 0); break;
                case "sp_execute" or "sp_executesql" or "sp_prepexec":
                    Error(w, new SqlEngineException(8179, "Could not find prepared statement with handle.")); Done(w, DONEPROC, ERROR, 0, -1); break;
                default:
                    {
                        int n = 0;
                        var named = ps.Select(p => (p, name: string.IsNullOrEmpty(p.name) ? "@__p" + n++ : p.name)).ToList();
                        var sql = "EXEC " + proc + " " + string.Join(", ", named.Select(x => (string.IsNullOrEmpty(x.p.name) ? "" : x.name + " = ") + x.name + (x.p.output ? " OUTPUT" : "")));
                        Exec(w, sql, named.Select(x => new SqlParam(x.name, x.p.value, x.p.type.SqlName())).ToList(), DONEINPROC, (t, s) => End(t, s, 0));
                        break;
                    }
            }
        }

        void TransactionRequest(TdsWriter w, TdsReader r)
        {
            // Only the request type is read; the isolation level and transaction name that a begin
            // request carries in TDS are ignored.
            int type = r.UShort();
            try
            {
                switch (type)
                {
                    case 5: // TM_BEGIN_XACT
                        engine.BeginTransaction();
                        if (tranDepth++ == 0) tranId = Interlocked.Increment(ref nextTran);
                        w.Token(0xE3, t => { t.Byte(8); t.BVarByte(BitConverter.GetBytes(tranId)); t.Byte(0); });
                        break;
                    case 7: // TM_COMMIT_XACT
                        engine.Commit();
                        if (--tranDepth == 0) w.Token(0xE3, t => { t.Byte(9); t.Byte(0); t.BVarByte(BitConverter.GetBytes(tranId)); });
                        break;
                    case 8: // TM_ROLLBACK_XACT
                        engine.Rollback(); tranDepth = 0;
                        w.Token(0xE3, t => { t.Byte(10); t.Byte(0); t.BVarByte(BitConverter.GetBytes(tranId)); });
                        break;
                    default:
                        throw new SqlEngineException(8100 + type, $"Transaction manager request {type} is not supported.");
                }
                Done(w, DONE, 0, 0, -1);
            }
            catch (SqlEngineException e) { Error(w, e); Done(w, DONE, ERROR, 0, -1); }
        }

        void BulkLoad(TdsWriter w, TdsReader r)
        {
            var cols = new List<string>(); var types = new List<TdsType>(); var rows = new List<object[]>();
            try
            {
                if (bulkTable == null) throw new SqlEngineException(4804, "While reading current row from host, a premature end-of-message was encountered--an incoming data stream was interrupted when the server expected to see more data.");
                while (r.More)
                {
                    byte tok = r.Byte();
                    if (tok == 0x81)
                    {
                        int n = r.UShort();
                        for (int i = 0; i < n && n != 0xFFFF; i++)
                        {
                            if (V72) r.UInt(); else r.UShort();
                            r.UShort();
                            var t = TdsType.Read(r);
                            if (t.Type is TdsType.TEXT or TdsType.NTEXT or TdsType.IMAGE) { int parts = r.Byte(); for (int k = 0; k < parts; k++) r.Chars(r.UShort()); }
                            types.Add(t); cols.Add(r.BVarChar());
                        }
                    }
                    else if (tok == 0xD1) rows.Add(types.Select(t => t.ReadValue(r, true)).ToArray());
                    else break; // DONE
                }
                int count = engine.BulkInsert(bulkTable, cols, rows);
                Done(w, DONE, COUNT, 0xC3, count);
            }
            catch (Exception ex)
            {
                Error(w, ex as SqlEngineException ?? new SqlEngineException(4866, ex.Message));
                Done(w, DONE, ERROR, 0, -1);
            }
            finally { bulkTable = null; }
        }

        // ------------------------------------------------------------------ tokens

        void ColMetaData(TdsWriter w, List<SqlColumn> cols, TdsType[] types)
        {
            FlushDone(w, true);
            w.Byte(0x81); w.UShort(cols.Count);
            for (int i = 0; i < cols.Count; i++)
            {
                UserType(w);
                w.UShort(cols[i].IsIdentity ? 0x10 : 0x08 | (cols[i].Nullable ? 0x01 : 0));
                types[i].WriteInfo(w);
                w.BVarChar(cols[i].Name ?? "");
            }
        }

        void UserType(TdsWriter w) { if (V72) w.Int(0); else w.UShort(0); }

        void Done(TdsWriter w, byte token, int status, int cmd, long count)
        {
            FlushDone(w, true);
            pendingDone = (token, status, cmd, count < 0 ? 0 : count);
        }

        void FlushDone(TdsWriter w, bool more)
        {
            if (pendingDone is not { } d) return;
            pendingDone = null;
            w.Byte(d.token); w.UShort(d.status | (more ? MORE : 0)); w.UShort(d.cmd);
            if (V72) w.Long(d.count); else w.Int((int)d.count);
        }

        void Error(TdsWriter w, SqlEngineException e) => Message(w, 0xAA, e.Number, e.State, e.Class, e.Message);
        void Info(TdsWriter w, int number, string text) => Message(w, 0xAB, number, 1, 0, text);

        void Message(TdsWriter w, byte token, int number, byte state, byte cls, string text)
        {
            if (w == null) return;
            FlushDone(w, true);
            w.Token(token, t =>
            {
                t.Int(number); t.Byte(state); t.Byte(cls); t.UsVarChar(text); t.BVarChar("SqlServerStandIn"); t.BVarChar("");
                // The error's line field is always 1 here, whereas SQL Server reports the line of
                // the batch where the error arose.
                if (V72) t.Int(1); else t.UShort(1);
            });
        }

        void EnvChange(TdsWriter w, byte type, string now, string old)
        {
            FlushDone(w, true);
            w.Token(0xE3, t => { t.Byte(type); t.BVarChar(now); t.BVarChar(old); });
        }
    }
}
