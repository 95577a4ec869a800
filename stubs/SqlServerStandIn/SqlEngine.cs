// Stand-in for Microsoft SQL Server: runs T-SQL batches on one SQLite database file.
// Control flow (IF/ELSE, BEGIN/END, DECLARE/SET), DDL (CREATE/ALTER/DROP TABLE, indexes, triggers, sp_rename), triggers with
// the inserted table, RAISERROR/ROLLBACK and transactions are handled here; DML is rewritten by TSqlTranslator and run on SQLite.
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    public sealed record SqlParam(string Name, object Value, string SqlType);

    /// <summary>One result of a batch: a result set (Columns and Rows) or a row count (Columns null).</summary>
    public sealed class SqlResult
    {
        public List<SqlColumn> Columns;
        public List<object[]> Rows;
        public int RecordsAffected = -1;
        public int? ReturnStatus;
    }

    /// <summary>SqlType: int, bigint, smallint, tinyint, bit, float, decimal, nvarchar, varbinary, datetime, uniqueidentifier.
    /// MaxLength: characters for nvarchar, bytes for varbinary, -1 for (max), 0 for fixed-size types;
    /// datetimeoffset columns carry DateTimeOffset values. IsIdentity marks an IDENTITY column (COLMETADATA fIdentity).
    /// Precision/Scale are set for decimal columns.</summary>
    public sealed record SqlColumn(string Name, string SqlType, int MaxLength, bool Nullable)
    {
        public bool IsIdentity { get; init; }
        public byte Precision { get; init; }
        public byte Scale { get; init; }
    }

    public sealed class SqlEngineException : Exception
    {
        public int Number; public byte State; public byte Class;
        public SqlEngineException(int number, string message, byte @class = 16, byte state = 1) : base(message)
        { Number = number; Class = @class; State = state; }
    }

    public sealed class SqlEngine : IDisposable
    {
        sealed class Var { public object Value; public string Type; }
        sealed class Ctx
        {
            public Dictionary<string, Var> Vars = new(StringComparer.OrdinalIgnoreCase);
            public bool InTrigger, RolledBack, Returned;
            public SqlEngineException Pending;
            public int? ReturnStatus;
        }

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        readonly SqliteConnection conn;
        readonly SqlCatalog cat;
        readonly Dictionary<string, TableDef> temps = new(StringComparer.OrdinalIgnoreCase);
        static readonly System.Collections.Concurrent.ConcurrentDictionary<string, TSqlScript> parsed = new();
        int tranCount;
        bool noCount, fmtOnly;
        string text;   // the batch being run (for trigger bodies)

        public SqlEngine(string sqliteFilePath)
        {
            var full = Path.GetFullPath(sqliteFilePath);
            conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = full, Pooling = false, DefaultTimeout = 30 }.ToString());
            conn.Open();
            SqlFunctions.Register(conn);
            Sqlite("PRAGMA journal_mode=WAL");
            Sqlite("PRAGMA busy_timeout=15000");
            cat = SqlCatalog.For(full, conn);
        }

        public void Dispose() => conn.Dispose();

        /// <summary>Runs a T-SQL script file (batches separated by GO) on a database file.</summary>
        public static void RunScript(string sqliteFilePath, string scriptPath)
        {
            using var e = new SqlEngine(sqliteFilePath);
            e.Execute(File.ReadAllText(scriptPath), Array.Empty<SqlParam>());
        }

        /// <summary>Creates the database file from the init script when the file does not exist yet. True when it was created.</summary>
        public static bool EnsureDatabase(string sqliteFilePath, string initScriptPath)
        {
            if (File.Exists(sqliteFilePath)) return false;
            try { RunScript(sqliteFilePath, initScriptPath); }
            catch { SqlCatalog.Drop(Path.GetFullPath(sqliteFilePath)); File.Delete(sqliteFilePath); throw; }
            return true;
        }

        /// <summary>Session reset (pooled connection reuse): drops temp tables, ends an open transaction, resets SET options.</summary>
        public void ResetSession()
        {
            if (tranCount > 0) Rollback();
            foreach (var t in temps.Keys.ToList()) Sqlite($"DROP TABLE IF EXISTS temp.{SqlCatalog.Q(t)}");
            temps.Clear(); noCount = false; fmtOnly = false;
        }

        /// <summary>
        /// BEGIN IMMEDIATE takes SQLite's write lock on the whole file at once. Transactions from
        /// other connections therefore wait on each other, rather than on row or page locks as in
        /// SQL Server.
        /// </summary>
        public void BeginTransaction() { if (tranCount++ == 0) Sqlite("BEGIN IMMEDIATE"); }
        public void Commit()
        {
            if (tranCount == 0) throw new SqlEngineException(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            if (--tranCount == 0) Sqlite("COMMIT");
        }
        public void Rollback()
        {
            if (tranCount == 0) throw new SqlEngineException(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            tranCount = 0; Sqlite("ROLLBACK");
        }

        public List<SqlResult> Execute(string sql, IReadOnlyList<SqlParam> parameters)
        {
            var c = new Ctx();
            foreach (var p in parameters ?? Array.Empty<SqlParam>())
                c.Vars[(p.Name.StartsWith("@") ? p.Name : "@" + p.Name).ToLowerInvariant()] = new Var { Value = p.Value, Type = p.SqlType };
            var res = new List<SqlResult>();
            text = sql;
            // Any error not mapped to a specific number is reported as 8180, not with the number
            // SQL Server would give for that error.
            try
            {
                // ScriptDom splits the text into batches at GO and all of them are run, whereas
                // SQL Server itself rejects GO, which only client tools treat as a separator.
                foreach (var b in Parse(sql).Batches)
                    foreach (var s in b.Statements)
                    {
                        Exec(s, c, res);
                        if (c.Returned) break;
                    }
            }
            catch (SqliteException ex) { throw Map(ex); }
            catch (Exception ex) when (ex is not SqlEngineException) { throw new SqlEngineException(8180, ex.Message); }
            // A RETURN with a value at batch level yields a return status here. SQL Server rejects
            // a return value outside a procedure with error 178.
            if (c.ReturnStatus != null) res.Add(new SqlResult { ReturnStatus = c.ReturnStatus });
            return res;
        }

        public int BulkInsert(string tableName, IReadOnlyList<string> columns, IEnumerable<object[]> rows)
        {
            var name = Unquote(tableName);
            var def = Def(name) ?? throw new SqlEngineException(208, $"Invalid object name '{name}'.");
            var idx = Enumerable.Range(0, columns.Count).Where(i => def.Col(Unquote(columns[i]))?.Identity != true).ToList();
            foreach (var i in idx) if (def.Col(Unquote(columns[i])) == null) throw new SqlEngineException(207, $"Invalid column name '{columns[i]}'.");
            // as SqlBulkCopy without KeepNulls: a NULL sent for a column with a default takes the default
            string Sql(List<int> cols) => $"INSERT INTO {SqlCatalog.Q(def.Name)} ({string.Join(", ", cols.Select(i => SqlCatalog.Q(Unquote(columns[i]))))}) VALUES ({string.Join(", ", cols.Select(i => "@p" + i))})";
            int n = 0;
            Sqlite("SAVEPOINT bulk");
            try
            {
                foreach (var row in rows)
                {
                    var cols = idx.Where(i => !((row[i] == null || row[i] is DBNull) && def.Col(Unquote(columns[i])).Default != null)).ToList();
                    using var cmd = new SqliteCommand(Sql(cols), conn);
                    foreach (var i in cols) cmd.Parameters.AddWithValue("@p" + i, ToDb(row[i]));
                    cmd.ExecuteNonQuery(); n++;
                }
                Sqlite("RELEASE bulk");
            }
            catch (SqliteException ex) { Sqlite("ROLLBACK TO bulk"); Sqlite("RELEASE bulk"); throw Map(ex); }
            return n;
        }

        static string Unquote(string s)
        {
            var parts = s.Split('.');
            return parts[^1].Trim().Trim('[', ']', '"');
        }

        TSqlScript Parse(string sql)
        {
            if (parsed.TryGetValue(sql, out var f)) return f;
            var frag = new TSql160Parser(true).Parse(new StringReader(sql), out var errs);
            if (errs.Count > 0)
            {
                var tok = Regex.Match(errs[0].Message, "near (.*?)(, line|$)").Groups[1].Value.Trim().Trim('\'', '.');
                throw new SqlEngineException(102, tok.Length > 0 ? $"Incorrect syntax near '{tok}'." : errs[0].Message, 15);
            }
            if (parsed.Count > 500) parsed.Clear();
            return parsed[sql] = (TSqlScript)frag;
        }

        // ---------------------------------------------------------------- statements

        void Exec(TSqlStatement s, Ctx c, List<SqlResult> res)
        {
            if (c.Returned) return;
            switch (s)
            {
                case BeginEndBlockStatement b:
                    foreach (var x in b.StatementList.Statements) { Exec(x, c, res); if (c.Returned) break; }
                    break;
                case IfStatement f:
                    var branch = Convert.ToInt64(Scalar("SELECT CASE WHEN " + Tr(f.Predicate, c, out var v1) + " THEN 1 ELSE 0 END", v1, c)) == 1 ? f.ThenStatement : f.ElseStatement;
                    if (branch != null) Exec(branch, c, res);
                    break;
                case DeclareVariableStatement d:
                    // The value is stored as SQLite produced it, not converted to the declared
                    // type as in SQL Server; only the type name is kept.
                    foreach (var e in d.Declarations)
                        c.Vars[e.VariableName.Value.ToLowerInvariant()] = new Var { Type = TypeOf(e.DataType).TypeSql, Value = e.Value == null ? null : Eval(e.Value, c) };
                    break;
                case SetVariableStatement sv:
                    if (!c.Vars.TryGetValue(sv.Variable.Name.ToLowerInvariant(), out var var)) throw new SqlEngineException(137, $"Must declare the scalar variable \"{sv.Variable.Name}\".", 15);
                    var.Value = Eval(sv.Expression, c);
                    break;
                case PredicateSetStatement ps:
                    if (ps.Options.HasFlag(SetOptions.NoCount)) noCount = ps.IsOn;
                    if (ps.Options.HasFlag(SetOptions.FmtOnly)) fmtOnly = ps.IsOn;
                    break;
                // PRINT and USE are accepted but do nothing: PRINT returns no message and USE does
                // not switch the database.
                case UseStatement or PrintStatement or AlterDatabaseStatement or InsertBulkStatement:
                    break;
                // SET IDENTITY_INSERT also lands here and is ignored. Explicit values for an
                // identity column are therefore accepted at any time, unlike SQL Server, which
                // refuses them with error 544 unless the option is on.
                case var x when x.GetType().Name.StartsWith("Set"):
                    break;   // other SET options
                case CreateTableStatement ct: lock (cat.Lock) CreateTable(ct, c); break;
                case AlterTableAddTableElementStatement a: lock (cat.Lock) AlterAdd(a, c); break;
                case AlterTableAlterColumnStatement a: lock (cat.Lock) AlterColumn(a); break;
                case AlterTableDropTableElementStatement a: lock (cat.Lock) AlterDrop(a); break;
                case CreateIndexStatement ci: lock (cat.Lock) CreateIndex(ci); break;
                case DropTableStatement dt: lock (cat.Lock) foreach (var o in dt.Objects) DropTable(o.BaseIdentifier.Value, dt.IsIfExists); break;
                case CreateTriggerStatement tr: lock (cat.Lock) CreateTrigger(tr); break;
                case DropTriggerStatement dtr:
                    lock (cat.Lock)
                        foreach (var o in dtr.Objects)
                        {
                            if (!cat.Triggers.ContainsKey(o.BaseIdentifier.Value))
                            {
                                if (dtr.IsIfExists) continue;
                                throw new SqlEngineException(3701, $"Cannot drop the trigger '{o.BaseIdentifier.Value}', because it does not exist or you do not have permission.", 11);
                            }
                            cat.DropTrigger(conn, o.BaseIdentifier.Value);
                        }
                    break;
                case ExecuteStatement ex: ExecProc(ex, c, res); break;
                case RaiseErrorStatement re:
                    {
                        // Only the message text is used: arguments after the state are not
                        // substituted, unlike SQL Server's printf-style formatting.
                        var msg = Convert.ToString(Eval(re.FirstParameter, c), Inv);
                        var sev = Convert.ToInt32(Eval(re.SecondParameter, c), Inv);
                        var st = Convert.ToInt32(Eval(re.ThirdParameter, c), Inv);
                        // Severity 10 and below produces nothing here, while SQL Server returns it
                        // as an informational message.
                        if (sev <= 10) break;
                        var err = new SqlEngineException(50000, msg, (byte)Math.Min(sev, 25), (byte)st);
                        if (c.InTrigger) { c.Pending ??= err; break; }
                        // Throwing ends the rest of the batch. In SQL Server, a RAISERROR of
                        // severity 11 to 18 returns the error but lets the batch continue.
                        throw err;
                    }
                case BeginTransactionStatement: BeginTransaction(); break;
                case CommitTransactionStatement: Commit(); break;
                case RollbackTransactionStatement:
                    if (c.InTrigger) { c.RolledBack = true; c.Returned = true; break; }
                    Rollback(); break;
                case ReturnStatement r:
                    c.ReturnStatus = r.Expression == null ? 0 : Convert.ToInt32(Eval(r.Expression, c), Inv);
                    c.Returned = true; break;
                default:
                    Dml(s, c, res); break;
            }
        }

        // ---------------------------------------------------------------- DML

        void Dml(TSqlStatement s, Ctx c, List<SqlResult> res)
        {
            if (s is SelectStatement si && si.Into != null) { SelectInto(si, c); return; }
            if (fmtOnly && s is not SelectStatement) return;
            string table = null; bool ins = false, upd = false;
            if (s is InsertStatement i) { table = (i.InsertSpecification.Target as NamedTableReference)?.SchemaObject.BaseIdentifier.Value; ins = true; }
            if (s is UpdateStatement u) { table = (u.UpdateSpecification.Target as NamedTableReference)?.SchemaObject.BaseIdentifier.Value; upd = true; }
            var sql = Tr(s, c, out var vars);
            if (s is SelectStatement ss)
            {
                var r = Query(sql, vars, c, ss.QueryExpression);
                if (fmtOnly) r.Rows.Clear();
                r.RecordsAffected = noCount ? -1 : r.Rows.Count;
                res.Add(r);
                return;
            }
            List<TriggerDef> trig;
            // Only INSERT and UPDATE fire triggers. DELETE triggers are stored with OnDelete but
            // never run, unlike in SQL Server.
            lock (cat.Lock)
                trig = table == null ? new() : cat.Triggers.Values.Where(t => t.Table.Equals(table, StringComparison.OrdinalIgnoreCase) && ((ins && t.OnInsert) || (upd && t.OnUpdate))).ToList();
            int n = trig.Count == 0 ? NonQuery(sql, vars, c) : WithTriggers(sql, vars, c, table, trig);
            res.Add(new SqlResult { RecordsAffected = noCount ? -1 : n });
        }

        int WithTriggers(string sql, HashSet<string> vars, Ctx c, string table, List<TriggerDef> trig)
        {
            Sqlite("SAVEPOINT trg");
            bool rolledBack = false;
            SqlEngineException pending = null;
            int n;
            try
            {
                var ids = new List<long>();
                using (var cmd = Cmd(sql + " RETURNING rowid", vars, c))
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) ids.Add(r.GetInt64(0));
                n = ids.Count;
                var schema = Def(table)?.Temp == true ? "temp" : "main";
                // Only the inserted table is made, holding the rows after the statement. SQL
                // Server would also offer the old values of an UPDATE in a deleted table.
                Sqlite($"CREATE TEMP TABLE inserted AS SELECT * FROM {schema}.{SqlCatalog.Q(table)} WHERE rowid IN ({string.Join(",", ids)})");
                try
                {
                    foreach (var t in trig)
                    {
                        var tc = new Ctx { InTrigger = true };
                        var junk = new List<SqlResult>();
                        bool nc = noCount;
                        foreach (var b in Parse(t.Body).Batches)
                            foreach (var st in b.Statements) { Exec(st, tc, junk); if (tc.Returned) break; }
                        noCount = nc;
                        pending ??= tc.Pending;
                        if (tc.RolledBack) { rolledBack = true; break; }
                    }
                }
                finally { Sqlite("DROP TABLE IF EXISTS temp.inserted"); }
            }
            catch (SqliteException ex) { Sqlite("ROLLBACK TO trg"); Sqlite("RELEASE trg"); throw Map(ex); }
            catch { Sqlite("ROLLBACK TO trg"); Sqlite("RELEASE trg"); throw; }
            if (rolledBack)
            {
                Sqlite("ROLLBACK TO trg"); Sqlite("RELEASE trg");
                if (tranCount > 0) { tranCount = 0; Sqlite("ROLLBACK"); }
                throw pending ?? new SqlEngineException(3609, "The transaction ended in the trigger. The batch has been aborted.");
            }
            Sqlite("RELEASE trg");
            if (pending != null) throw pending;
            return n;
        }

        void SelectInto(SelectStatement ss, Ctx c)
        {
            var target = ss.Into.BaseIdentifier.Value;
            var skip = new HashSet<int>();
            var ts = ss.ScriptTokenStream;
            int k = ss.Into.FirstTokenIndex - 1;
            while (k > 0 && ts[k].TokenType != TSqlTokenType.Into) k--;
            for (int j = k; j <= ss.Into.LastTokenIndex; j++) skip.Add(j);
            string identName = null;
            if (Spec(ss.QueryExpression) is QuerySpecification q)
                foreach (var el in q.SelectElements.OfType<SelectScalarExpression>().Where(e => e.Expression is IdentityFunctionCall))
                {
                    identName = el.ColumnName?.Value ?? "IDENTITY";
                    for (int j = el.FirstTokenIndex; j <= el.LastTokenIndex; j++) skip.Add(j);
                    int m = el.LastTokenIndex + 1;
                    while (ts[m].TokenType == TSqlTokenType.WhiteSpace) m++;
                    if (ts[m].TokenType == TSqlTokenType.Comma) skip.Add(m);
                }
            var vars = new HashSet<string>();
            var sql = TSqlTranslator.Translate(ss, vars, () => tranCount, skip, IsTextColumn);
            var r = Query(sql, vars, c, ss.QueryExpression);
            var def = new TableDef { Name = target, Temp = target.StartsWith("#") };
            if (identName != null) def.Cols.Add(new ColDef { Name = identName, Type = "int", Identity = true, Nullable = false });
            foreach (var col in r.Columns)
                def.Cols.Add(new ColDef { Name = col.Name, Type = col.SqlType, Len = col.SqlType is "nvarchar" or "varbinary" ? col.MaxLength : 0, Nullable = col.Nullable });
            lock (cat.Lock)
            {
                // An existing #temp table of that name is dropped and replaced, whereas SQL Server
                // fails SELECT INTO with error 2714 in that case.
                if (def.Temp) DropTable(target, true);
                else if (Def(target) != null) throw new SqlEngineException(2714, $"There is already an object named '{target}' in the database.");
                CreateDef(def);
            }
            var ins = def.Cols.Where(x => !x.Identity).ToList();
            using var cmd = new SqliteCommand($"INSERT INTO {SqlCatalog.Q(target)} ({string.Join(", ", ins.Select(x => SqlCatalog.Q(x.Name)))}) VALUES ({string.Join(", ", ins.Select((x, i) => "@p" + i))})", conn);
            foreach (var row in r.Rows)
            {
                cmd.Parameters.Clear();
                for (int i = 0; i < ins.Count; i++) cmd.Parameters.AddWithValue("@p" + i, ToDb(row[i]));
                cmd.ExecuteNonQuery();
            }
        }

        static QueryExpression Spec(QueryExpression q)
        {
            while (true)
            {
                if (q is QueryParenthesisExpression p) q = p.QueryExpression;
                else if (q is BinaryQueryExpression b) q = b.FirstQueryExpression;
                else return q;
            }
        }

        // ---------------------------------------------------------------- procedures

        void ExecProc(ExecuteStatement ex, Ctx c, List<SqlResult> res)
        {
            if (ex.ExecuteSpecification.ExecutableEntity is not ExecutableProcedureReference p || p.ProcedureReference?.ProcedureReference == null)
                throw new SqlEngineException(2812, "Could not find stored procedure ''.");
            var name = p.ProcedureReference.ProcedureReference.Name.BaseIdentifier.Value;
            // Arguments are taken by position only, so named arguments given in another order are
            // misread; SQL Server matches them by name.
            var args = p.Parameters.Select(a => Eval(a.ParameterValue, c)).Select(a => Convert.ToString(a, Inv)).ToList();
            switch (name.ToLowerInvariant())
            {
                case "sp_rename":
                    lock (cat.Lock) Rename(args[0], args[1], args.Count > 2 ? args[2] : null);
                    res.Add(new SqlResult { ReturnStatus = 0 });
                    break;
                case "sp_tablecollations_100":
                case "sp_tablecollations_90":
                    {
                        var def = Def(Unquote(args[0])) ?? throw new SqlEngineException(208, $"Invalid object name '{args[0]}'.");
                        var r = new SqlResult
                        {
                            Columns = new() { new("colid", "int", 0, false), new("name", "nvarchar", 128, false), new("tds_collation", "varbinary", 5, true), new("collation_name", "nvarchar", 128, true) },
                            Rows = new(),
                        };
                        int id = 1;
                        foreach (var col in def.Cols)
                        {
                            bool txt = OutType(col).t == "nvarchar";
                            // Every text column reports SQL_Latin1_General_CP1_CI_AS, whatever
                            // collation the column was declared with in SQL Server terms.
                            r.Rows.Add(new object[] { id++, col.Name, txt ? new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 } : DBNull.Value, txt ? "SQL_Latin1_General_CP1_CI_AS" : DBNull.Value });
                        }
                        r.RecordsAffected = r.Rows.Count;
                        res.Add(r); res.Add(new SqlResult { ReturnStatus = 0 });
                        break;
                    }
                default:
                    throw new SqlEngineException(2812, $"Could not find stored procedure '{name}'.");
            }
        }

        void Rename(string obj, string newName, string kind)
        {
            var parts = obj.Split('.').Select(x => x.Trim('[', ']')).ToArray();
            if ((kind ?? "").Equals("COLUMN", StringComparison.OrdinalIgnoreCase))
            {
                var def = Def(parts[^2]) ?? throw new SqlEngineException(15248, $"Either the parameter @objname is ambiguous or the claimed @objtype (COLUMN) is wrong.", 11);
                var col = def.Col(parts[^1]) ?? throw new SqlEngineException(15248, $"Either the parameter @objname is ambiguous or the claimed @objtype (COLUMN) is wrong.", 11);
                if (def.Col(newName) != null) throw new SqlEngineException(15335, $"Error: The new name '{newName}' is already in use as a COLUMN name and would cause a duplicate that is not permitted.", 11);
                Sqlite($"ALTER TABLE {SqlCatalog.Q(def.Name)} RENAME COLUMN {SqlCatalog.Q(col.Name)} TO {SqlCatalog.Q(newName)}");
                foreach (var k in def.Cons) k.Cols = k.Cols.Select(x => x.Equals(col.Name, StringComparison.OrdinalIgnoreCase) ? newName : x).ToList();
                foreach (var k in def.Idx) k.Cols = k.Cols.Select(x => x.Equals(col.Name, StringComparison.OrdinalIgnoreCase) ? newName : x).ToList();
                col.Name = newName;
                SqlCatalog.NormTriggers(conn, def);
                cat.Save(conn, def);
            }
            else
            {
                var def = Def(parts[^1]) ?? throw new SqlEngineException(15225, $"No item by the name of '{obj}' could be found in the current database.", 11);
                Sqlite($"ALTER TABLE {SqlCatalog.Q(def.Name)} RENAME TO {SqlCatalog.Q(newName)}");
                // Forget also deletes the table's triggers, so renaming a table loses them here.
                // In SQL Server, triggers stay with the renamed table.
                cat.Forget(conn, def.Name); cat.Tables.Remove(def.Name);
                def.Name = newName; cat.Tables[newName] = def; cat.Save(conn, def);
            }
        }

        // ---------------------------------------------------------------- DDL

        TableDef Def(string name) => name.StartsWith("#") ? temps.GetValueOrDefault(name) : cat.Tables.GetValueOrDefault(name);

        TableDef MustDef(SchemaObjectName n)
        {
            var name = n.BaseIdentifier.Value;
            return Def(name) ?? throw new SqlEngineException(4902, $"Cannot find the object \"{name}\" because it does not exist or you do not have permissions.");
        }

        void CreateDef(TableDef def)
        {
            if (def.Temp)
            {
                Sqlite(SqlCatalog.CreateSql(def, def.Name));
                foreach (var i in def.Idx) Sqlite(SqlCatalog.IndexSql(def, i));
                SqlCatalog.NormTriggers(conn, def);
                temps[def.Name] = def;
            }
            else cat.Create(conn, def);
        }

        static ColDef TypeOf(DataTypeReference dt)
        {
            var c = new ColDef();
            if (dt is SqlDataTypeReference s)
            {
                c.Type = s.SqlDataTypeOption.ToString().ToLowerInvariant();
                if (s.Parameters.Count > 0) c.Len = s.Parameters[0] is MaxLiteral ? -1 : int.Parse(s.Parameters[0].Value, Inv);
                if (s.Parameters.Count > 1) c.Scale = int.Parse(s.Parameters[1].Value, Inv);
            }
            else c.Type = dt.Name.BaseIdentifier.Value.ToLowerInvariant();
            if (c.Type == "sysname") { c.Type = "nvarchar"; c.Len = 128; }
            return c;
        }

        static List<string> Cols(IEnumerable<ColumnWithSortOrder> cols) => cols.Select(x => x.Column.MultiPartIdentifier.Identifiers[^1].Value).ToList();

        string DefaultSql(ScalarExpression e, ColDef col, Ctx c)
        {
            while (e is ParenthesisExpression p) e = p.Expression;
            if (e is StringLiteral sl && OutType(col).t == "datetime" && SqlFunctions.TryDate(sl.Value, out var d)) return "'" + SqlFunctions.Fmt(d) + "'";
            return Tr(e, c, out _);
        }

        ColDef Column(ColumnDefinition cd, TableDef def, Ctx c)
        {
            var col = TypeOf(cd.DataType);
            col.Name = cd.ColumnIdentifier.Value;
            col.Identity = cd.IdentityOptions != null;
            if (col.Identity) col.Nullable = false;
            foreach (var k in cd.Constraints)
                switch (k)
                {
                    case NullableConstraintDefinition nc: col.Nullable = nc.Nullable; break;
                    case UniqueConstraintDefinition u:
                        def.Cons.Add(new ConsDef { Name = u.ConstraintIdentifier?.Value ?? $"{(u.IsPrimaryKey == true ? "PK" : "UQ")}__{def.Name}__{col.Name}", Kind = u.IsPrimaryKey == true ? "PK" : "UQ", Cols = u.Columns.Count > 0 ? Cols(u.Columns) : new() { col.Name } });
                        if (u.IsPrimaryKey == true) col.Nullable = false;
                        break;
                    case CheckConstraintDefinition ck:
                        def.Cons.Add(new ConsDef { Name = ck.ConstraintIdentifier?.Value ?? $"CK__{def.Name}__{col.Name}", Kind = "CK", Check = Tr(ck.CheckCondition, c, out _) });
                        break;
                }
            if (cd.DefaultConstraint != null)
            {
                col.Default = DefaultSql(cd.DefaultConstraint.Expression, col, c);
                col.DefaultName = cd.DefaultConstraint.ConstraintIdentifier?.Value ?? $"DF__{def.Name}__{col.Name}";
            }
            return col;
        }

        void TableConstraint(ConstraintDefinition k, TableDef def, Ctx c)
        {
            var name = k.ConstraintIdentifier?.Value;
            if (name != null && (def.Cons.Any(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) || def.Cols.Any(x => name.Equals(x.DefaultName, StringComparison.OrdinalIgnoreCase))))
                throw new SqlEngineException(2714, $"There is already an object named '{name}' in the database.");
            switch (k)
            {
                case UniqueConstraintDefinition u:
                    if (u.IsPrimaryKey == true && def.Cons.Any(x => x.Kind == "PK")) throw new SqlEngineException(1779, $"Table '{def.Name}' already has a primary key defined on it.");
                    def.Cons.Add(new ConsDef { Name = name ?? $"{(u.IsPrimaryKey == true ? "PK" : "UQ")}__{def.Name}", Kind = u.IsPrimaryKey == true ? "PK" : "UQ", Cols = Cols(u.Columns) });
                    if (u.IsPrimaryKey == true) foreach (var cn in Cols(u.Columns)) def.Col(cn).Nullable = false;
                    break;
                case CheckConstraintDefinition ck:
                    def.Cons.Add(new ConsDef { Name = name ?? $"CK__{def.Name}", Kind = "CK", Check = Tr(ck.CheckCondition, c, out _) });
                    break;
                case DefaultConstraintDefinition df:
                    var col = def.Col(df.Column.Value) ?? throw new SqlEngineException(1752, $"Column '{df.Column.Value}' in table '{def.Name}' is invalid for creating a default constraint.");
                    if (col.Default != null) throw new SqlEngineException(1781, "Column already has a DEFAULT bound to it.");
                    col.Default = DefaultSql(df.Expression, col, c);
                    col.DefaultName = name ?? $"DF__{def.Name}__{col.Name}";
                    break;
            }
        }

        void CreateTable(CreateTableStatement ct, Ctx c)
        {
            var name = ct.SchemaObjectName.BaseIdentifier.Value;
            if (Def(name) != null) throw new SqlEngineException(2714, $"There is already an object named '{name}' in the database.");
            // Names starting with ## are kept per connection like those starting with #, unlike
            // SQL Server's global temporary tables, which all sessions share.
            var def = new TableDef { Name = name, Temp = name.StartsWith("#") };
            foreach (var cd in ct.Definition.ColumnDefinitions) def.Cols.Add(Column(cd, def, c));
            foreach (var k in ct.Definition.TableConstraints) TableConstraint(k, def, c);
            CreateDef(def);
        }

        void AlterAdd(AlterTableAddTableElementStatement a, Ctx c)
        {
            var old = MustDef(a.SchemaObjectName);
            var nw = old.Clone();
            bool simple = a.Definition.TableConstraints.Count == 0;
            foreach (var cd in a.Definition.ColumnDefinitions)
            {
                if (nw.Col(cd.ColumnIdentifier.Value) != null)
                    throw new SqlEngineException(2705, $"Column names in each table must be unique. Column name '{cd.ColumnIdentifier.Value}' in table '{old.Name}' is specified more than once.");
                int cons = nw.Cons.Count;
                var col = Column(cd, nw, c);
                if (!col.Nullable && col.Default == null && Count(old) > 0)
                    throw new SqlEngineException(4901, $"ALTER TABLE only allows columns to be added that can contain nulls, or have a DEFAULT definition specified, or the column being added is an identity or timestamp column, or alternatively if none of the previous conditions are satisfied the table must be empty to allow addition of this column. Column '{col.Name}' cannot be added to non-empty table '{old.Name}' because it does not satisfy these conditions.");
                simple &= col.Nullable && col.Default == null && !col.Identity && nw.Cons.Count == cons;
                nw.Cols.Add(col);
            }
            foreach (var k in a.Definition.TableConstraints) TableConstraint(k, nw, c);
            if (simple)
            {
                foreach (var col in nw.Cols.Skip(old.Cols.Count))
                    Sqlite($"ALTER TABLE {SqlCatalog.Q(old.Name)} ADD COLUMN {SqlCatalog.Q(col.Name)} {col.TypeSql.Replace("(max)", "")}" + (OutType(col).t == "nvarchar" ? " COLLATE TSQL" : ""));
                SqlCatalog.NormTriggers(conn, nw);
                Replace(nw);
            }
            else Rebuild(old, nw);
        }

        void Replace(TableDef nw)
        {
            if (nw.Temp) temps[nw.Name] = nw;
            else { cat.Tables[nw.Name] = nw; cat.Save(conn, nw); }
        }

        void Rebuild(TableDef old, TableDef nw)
        {
            try
            {
                if (nw.Temp)
                {
                    Sqlite($"ALTER TABLE temp.{SqlCatalog.Q(old.Name)} RENAME TO {SqlCatalog.Q("__old" + old.Name)}");
                    Sqlite(SqlCatalog.CreateSql(nw, nw.Name));
                    var cols = nw.Cols.Where(x => old.Col(x.Name) != null).Select(x => SqlCatalog.Q(x.Name));
                    Sqlite($"INSERT INTO temp.{SqlCatalog.Q(nw.Name)} ({string.Join(",", cols)}) SELECT {string.Join(",", cols)} FROM temp.{SqlCatalog.Q("__old" + old.Name)}");
                    Sqlite($"DROP TABLE temp.{SqlCatalog.Q("__old" + old.Name)}");
                    temps[nw.Name] = nw;
                }
                else cat.Rebuild(conn, old, nw);
            }
            catch (SqliteException ex) { throw Map(ex); }
        }

        long Count(TableDef t) => Convert.ToInt64(Scalar($"SELECT COUNT(*) FROM {SqlCatalog.Q(t.Name)}", new(), null));

        void AlterColumn(AlterTableAlterColumnStatement a)
        {
            var old = MustDef(a.SchemaObjectName);
            var nw = old.Clone();
            var col = nw.Col(a.ColumnIdentifier.Value) ?? throw new SqlEngineException(4924, $"ALTER TABLE ALTER COLUMN failed because column '{a.ColumnIdentifier.Value}' does not exist in table '{old.Name}'.");
            // The rebuild copies existing values unchanged, without converting them to the new
            // type. A change that SQL Server would reject for data that does not convert therefore
            // succeeds here.
            if (a.DataType != null) { var t = TypeOf(a.DataType); col.Type = t.Type; col.Len = t.Len; col.Scale = t.Scale; }
            col.Nullable = a.AlterTableAlterColumnOption != AlterTableAlterColumnOption.NotNull;
            if (!col.Nullable && Convert.ToInt64(Scalar($"SELECT COUNT(*) FROM {SqlCatalog.Q(old.Name)} WHERE {SqlCatalog.Q(col.Name)} IS NULL", new(), null)) > 0)
                throw new SqlEngineException(515, $"Cannot insert the value NULL into column '{col.Name}', table '{old.Name}'; column does not allow nulls. UPDATE fails.");
            Rebuild(old, nw);
        }

        void AlterDrop(AlterTableDropTableElementStatement a)
        {
            var old = MustDef(a.SchemaObjectName);
            var nw = old.Clone();
            foreach (var e in a.AlterTableDropTableElements)
            {
                var name = e.Name.Value;
                if (e.TableElementType == TableElementType.Column)
                {
                    var col = nw.Col(name) ?? throw new SqlEngineException(4924, $"ALTER TABLE DROP COLUMN failed because column '{name}' does not exist in table '{old.Name}'.");
                    var dep = col.DefaultName ?? nw.Cons.FirstOrDefault(k => k.Cols.Contains(name, StringComparer.OrdinalIgnoreCase))?.Name
                        ?? nw.Idx.FirstOrDefault(k => k.Cols.Contains(name, StringComparer.OrdinalIgnoreCase))?.Name;
                    if (dep != null) throw new SqlEngineException(5074, $"The object '{dep}' is dependent on column '{name}'.");
                    nw.Cols.Remove(col);
                }
                else
                {
                    var col = nw.Cols.FirstOrDefault(x => name.Equals(x.DefaultName, StringComparison.OrdinalIgnoreCase));
                    if (col != null) { col.Default = null; col.DefaultName = null; continue; }
                    var k = nw.Cons.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                        ?? throw new SqlEngineException(3728, $"'{name}' is not a constraint.");
                    nw.Cons.Remove(k);
                }
            }
            Rebuild(old, nw);
        }

        void CreateIndex(CreateIndexStatement ci)
        {
            var def = MustDef(ci.OnName);
            var name = ci.Name.Value;
            if (def.Idx.Any(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                throw new SqlEngineException(1913, $"The operation failed because an index or statistics with name '{name}' already exists on table '{def.Name}'.");
            var idx = new IdxDef { Name = name, Unique = ci.Unique, Cols = Cols(ci.Columns), Desc = ci.Columns.Select(x => x.SortOrder == SortOrder.Descending).ToList() };
            foreach (var cn in idx.Cols) if (def.Col(cn) == null) throw new SqlEngineException(1911, $"Column name '{cn}' does not exist in the target table or view.");
            try { Sqlite(SqlCatalog.IndexSql(def, idx)); } catch (SqliteException ex) { throw Map(ex); }
            def.Idx.Add(idx);
            Replace(def);
        }

        void DropTable(string name, bool ifExists)
        {
            var def = Def(name);
            if (def == null)
            {
                if (ifExists) return;
                throw new SqlEngineException(3701, $"Cannot drop the table '{name}', because it does not exist or you do not have permission.", 11);
            }
            Sqlite($"DROP TABLE {(def.Temp ? "temp." : "")}{SqlCatalog.Q(def.Name)}");
            if (def.Temp) temps.Remove(name);
            else { cat.Tables.Remove(name); cat.Forget(conn, name); }
        }

        void CreateTrigger(CreateTriggerStatement tr)
        {
            var name = tr.Name.BaseIdentifier.Value;
            if (cat.Triggers.ContainsKey(name)) throw new SqlEngineException(2714, $"There is already an object named '{name}' in the database.");
            var table = tr.TriggerObject.Name.BaseIdentifier.Value;
            if (Def(table) == null) throw new SqlEngineException(8197, $"The object '{table}' does not exist or is invalid for this operation.");
            var sts = tr.StatementList.Statements;
            int from = sts[0].StartOffset, to = sts[^1].StartOffset + sts[^1].FragmentLength;
            cat.SaveTrigger(conn, new TriggerDef
            {
                Name = name, Table = table, Body = text.Substring(from, to - from),
                OnInsert = tr.TriggerActions.Any(x => x.TriggerActionType == TriggerActionType.Insert),
                OnUpdate = tr.TriggerActions.Any(x => x.TriggerActionType == TriggerActionType.Update),
                OnDelete = tr.TriggerActions.Any(x => x.TriggerActionType == TriggerActionType.Delete),
            });
        }

        // ---------------------------------------------------------------- running SQLite

        void Sqlite(string sql)
        {
            using var cmd = new SqliteCommand(sql, conn);
            cmd.ExecuteNonQuery();
        }

        string Tr(TSqlFragment f, Ctx c, out HashSet<string> vars)
        {
            vars = new HashSet<string>();
            return TSqlTranslator.Translate(f, vars, () => tranCount, null, IsTextColumn);
        }

        bool IsTextColumn(string name)
        {
            lock (cat.Lock)
                return temps.Values.Concat(cat.Tables.Values).Select(t => t.Col(name)).FirstOrDefault(x => x != null) is ColDef cd && OutType(cd).t == "nvarchar";
        }

        object Eval(ScalarExpression e, Ctx c) => Scalar("SELECT " + Tr(e, c, out var v), v, c);

        SqliteCommand Cmd(string sql, HashSet<string> vars, Ctx c)
        {
            var cmd = new SqliteCommand(sql, conn);
            foreach (var v in vars)
            {
                if (c == null || !c.Vars.TryGetValue(v, out var val)) throw new SqlEngineException(137, $"Must declare the scalar variable \"{v}\".", 15);
                cmd.Parameters.AddWithValue(v, ToDb(val.Value));
            }
            return cmd;
        }

        object Scalar(string sql, HashSet<string> vars, Ctx c)
        {
            try
            {
                using var cmd = Cmd(sql, vars, c);
                var r = cmd.ExecuteScalar();
                return r is DBNull ? null : r;
            }
            catch (SqliteException ex) { throw Map(ex); }
        }

        int NonQuery(string sql, HashSet<string> vars, Ctx c)
        {
            try { using var cmd = Cmd(sql, vars, c); return cmd.ExecuteNonQuery(); }
            catch (SqliteException ex) { throw Map(ex); }
        }

        /// <summary>
        /// A decimal is stored as a double, so values with more than about 15 significant digits
        /// lose precision, unlike SQL Server's exact decimal.
        /// </summary>
        public static object ToDb(object v) => v switch
        {
            null or DBNull => DBNull.Value,
            DateTime d => SqlFunctions.Fmt(d),
            DateTimeOffset d => d.ToString("yyyy-MM-dd HH:mm:ss.fffffff zzz", Inv),
            bool b => b ? 1L : 0L,
            decimal m => (double)m,
            float f => (double)f,
            Guid g => g.ToString().ToUpperInvariant(),
            TimeSpan t => t.ToString(),
            char ch => ch.ToString(),
            Enum e => Convert.ToInt64(e, Inv),
            byte or sbyte or short or ushort or int or uint => Convert.ToInt64(v, Inv),
            _ => v,
        };

        // ---------------------------------------------------------------- result sets

        SqlResult Query(string sql, HashSet<string> vars, Ctx c, QueryExpression qe)
        {
            try
            {
                using var cmd = Cmd(sql, vars, c);
                using var r = cmd.ExecuteReader();
                var res = new SqlResult { Columns = new(), Rows = new() };
                var spec = Spec(qe) as QuerySpecification;
                var elems = spec?.SelectElements.Where(e => e is not SelectScalarExpression { Expression: IdentityFunctionCall }).ToList();
                bool star = elems == null || elems.Any(e => e is SelectStarExpression);
                DataTable schema = null;
                try { schema = r.GetSchemaTable(); } catch { }
                var defs = new ColDef[r.FieldCount];
                var outs = new (string t, int len)[r.FieldCount];
                for (int i = 0; i < r.FieldCount; i++)
                {
                    var name = r.GetName(i);
                    ColDef cd = null;
                    if (schema != null && schema.Rows[i]["BaseTableName"] is string bt && schema.Rows[i]["BaseColumnName"] is string bc)
                        lock (cat.Lock) cd = Def(bt)?.Col(bc);
                    var el = !star ? elems[i] as SelectScalarExpression : elems.OfType<SelectScalarExpression>().FirstOrDefault(e => e.ColumnName?.Value?.Equals(name, StringComparison.OrdinalIgnoreCase) == true);
                    if (el != null) name = el.ColumnName?.Value ?? (el.Expression is ColumnReferenceExpression cr ? cr.MultiPartIdentifier.Identifiers[^1].Value : "");
                    if (cd == null && el != null) cd = Infer(el.Expression, spec, c);
                    defs[i] = cd;
                    outs[i] = cd == null ? (null, 0) : OutType(cd);
                    // A decimal, numeric, money or smallmoney column declared without precision
                    // reports (38,10) here, while SQL Server sends decimal(18,0) for a plain
                    // decimal and its own types for money.
                    res.Columns.Add(new SqlColumn(name, outs[i].t, outs[i].len, cd?.Nullable ?? true)
                    {
                        IsIdentity = cd?.Identity ?? false,
                        Precision = (byte)(outs[i].t == "decimal" ? (cd.Len > 0 ? cd.Len : 38) : 0),
                        Scale = (byte)(outs[i].t == "decimal" ? (cd.Len > 0 ? cd.Scale : 10) : 0),
                    });
                }
                while (r.Read())
                {
                    var row = new object[r.FieldCount];
                    for (int i = 0; i < row.Length; i++) row[i] = r.GetValue(i);
                    res.Rows.Add(row);
                }
                for (int i = 0; i < outs.Length; i++)
                {
                    if (outs[i].t == null)
                    {
                        var vals = res.Rows.Select(x => x[i]).Where(x => x is not DBNull).ToList();
                        // Columns with no known type are typed from their values: whole numbers
                        // all within int range give int, so values 1 and 2 give int while
                        // 3000000000 gives bigint. SQL Server types such columns from the
                        // expression instead.
                        outs[i] = vals.Count == 0 ? ("int", 0)
                            : vals.All(x => x is long) ? (vals.All(x => (long)x is >= int.MinValue and <= int.MaxValue) ? ("int", 0) : ("bigint", 0))
                            : vals.All(x => x is long or double) ? ("float", 0) : vals.All(x => x is byte[]) ? ("varbinary", 8000) : ("nvarchar", 4000);
                        res.Columns[i] = res.Columns[i] with { SqlType = outs[i].t, MaxLength = outs[i].len };
                    }
                    var pad = defs[i] != null && defs[i].Type is "char" or "nchar" ? defs[i].Len : 0;
                    foreach (var row in res.Rows) row[i] = Out(row[i], outs[i].t, pad);
                }
                return res;
            }
            catch (SqliteException ex) { throw Map(ex); }
        }

        /// <summary>
        /// date, smalldatetime and datetime2 are all reported as datetime, char, varchar, text and
        /// xml as nvarchar, real as float, and binary, image and rowversion as varbinary. Clients
        /// therefore see other column types than SQL Server would send.
        /// </summary>
        static (string t, int len) OutType(ColDef c) => c.Type switch
        {
            "int" or "bigint" or "smallint" or "tinyint" or "bit" or "uniqueidentifier" => (c.Type, 0),
            "float" or "real" => ("float", 0),
            "decimal" or "numeric" or "money" or "smallmoney" => ("decimal", 0),
            "datetime" or "smalldatetime" or "date" or "datetime2" => ("datetime", 0),
            "datetimeoffset" => ("datetimeoffset", 0),
            "binary" or "varbinary" or "image" or "timestamp" or "rowversion" => ("varbinary", c.Len != 0 ? c.Len : c.Type == "image" ? -1 : 8000),
            "text" or "ntext" or "xml" => ("nvarchar", -1),
            _ => ("nvarchar", c.Len != 0 ? c.Len : 4000),
        };

        static object Out(object v, string t, int pad)
        {
            if (v is null or DBNull) return DBNull.Value;
            switch (t)
            {
                case "int": return v is string s1 ? int.Parse(s1, Inv) : Convert.ToInt32(v is double d1 ? Math.Truncate(d1) : v, Inv);
                case "bigint": return v is string s2 ? long.Parse(s2, Inv) : Convert.ToInt64(v is double d2 ? Math.Truncate(d2) : v, Inv);
                case "smallint": return Convert.ToInt16(v, Inv);
                case "tinyint": return Convert.ToByte(v, Inv);
                case "bit": return v is string sb ? sb == "1" || sb.Equals("true", StringComparison.OrdinalIgnoreCase) : Convert.ToDouble(v, Inv) != 0;
                case "float": return Convert.ToDouble(v, Inv);
                case "decimal": return Convert.ToDecimal(v, Inv);
                case "datetime": return SqlFunctions.TryDate(v, out var dt) ? dt : throw new SqlEngineException(241, "Conversion failed when converting date and/or time from character string.");
                case "datetimeoffset":
                    if (v is string so && DateTimeOffset.TryParse(so, Inv, DateTimeStyles.AssumeLocal, out var dto)) return dto;
                    return SqlFunctions.TryDate(v, out var dt2) ? new DateTimeOffset(dt2) : throw new SqlEngineException(241, "Conversion failed when converting date and/or time from character string.");
                case "uniqueidentifier": return v is byte[] g ? new Guid(g) : Guid.Parse(Convert.ToString(v, Inv));
                case "varbinary": return v is byte[] ? v : System.Text.Encoding.UTF8.GetBytes(Convert.ToString(v, Inv));
                default:
                    var s = v switch { byte[] b => System.Text.Encoding.UTF8.GetString(b), double x => x.ToString("R", Inv), _ => Convert.ToString(v, Inv) };
                    return pad > s.Length ? s.PadRight(pad) : s;
            }
        }

        // type of a select expression that is not a plain column
        ColDef Infer(ScalarExpression e, QuerySpecification q, Ctx c)
        {
            ColDef T(string t, int len = 0) => new ColDef { Type = t, Len = len };
            switch (e)
            {
                case ParenthesisExpression p: return Infer(p.Expression, q, c);
                case CastCall cc: return TypeOf(cc.DataType);
                case ConvertCall cv: return TypeOf(cv.DataType);
                case IntegerLiteral il: return T(long.TryParse(il.Value, out var l) && l is >= int.MinValue and <= int.MaxValue ? "int" : "bigint");
                case NumericLiteral: return T("decimal");
                case RealLiteral: return T("float");
                case StringLiteral sl: return T("varchar", Math.Max(1, sl.Value.Length));
                // Every @@ variable is typed int here, including text ones such as @@VERSION,
                // which SQL Server returns as nvarchar.
                case GlobalVariableExpression: return T("int");
                case VariableReference vr:
                    if (c != null && c.Vars.TryGetValue(vr.Name, out var var) && var.Type != null)
                    {
                        var m = Regex.Match(var.Type, @"^(\w+)(\((\d+|max)\))?");
                        return T(m.Groups[1].Value.ToLowerInvariant(), m.Groups[3].Value == "max" ? -1 : m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0);
                    }
                    return null;
                case ScalarSubquery sq:
                    return Spec(sq.QueryExpression) is QuerySpecification s2 && s2.SelectElements.FirstOrDefault() is SelectScalarExpression se ? Infer(se.Expression, s2, c) : null;
                case CoalesceExpression co: return Infer(co.Expressions[0], q, c);
                case NullIfExpression ni: return Infer(ni.FirstExpression, q, c);
                case SearchedCaseExpression sc: return Infer(sc.WhenClauses[0].ThenExpression, q, c);
                case SimpleCaseExpression sc2: return Infer(sc2.WhenClauses[0].ThenExpression, q, c);
                case UnaryExpression ue: return Infer(ue.Expression, q, c);
                case BinaryExpression be:
                    {
                        var a = Infer(be.FirstExpression, q, c); var b = Infer(be.SecondExpression, q, c);
                        if (a == null || b == null) return a ?? b;
                        string[] rank = { "datetime", "float", "decimal", "bigint", "int", "smallint", "tinyint", "bit" };
                        int ra = Array.IndexOf(rank, OutType(a).t), rb = Array.IndexOf(rank, OutType(b).t);
                        if (ra < 0 || rb < 0) return ra < 0 && rb < 0 ? T("nvarchar", 4000) : ra < 0 ? b : a;
                        return ra <= rb ? a : b;
                    }
                case FunctionCall fc:
                    var fn = fc.FunctionName.Value.ToUpperInvariant();
                    switch (fn)
                    {
                        case "COUNT": return new ColDef { Type = "int", Nullable = false };
                        case "COUNT_BIG": return new ColDef { Type = "bigint", Nullable = false };
                        case "GETDATE": case "DATEADD": return T("datetime");
                        // SQL Server returns numeric(38,0) for these functions; with Len 0 the
                        // column is reported here as decimal(38,10).
                        case "SCOPE_IDENTITY": case "IDENT_CURRENT": return T("decimal");
                        case "UPPER": case "LOWER": case "LTRIM": case "RTRIM": case "REPLACE": case "SUBSTRING": case "LEFT": case "RIGHT": return T("nvarchar", 4000);
                    }
                    if (fc.Parameters.Count > 0)
                    {
                        var a = Infer(fc.Parameters[0], q, c);
                        if (a != null && fn is "MAX" or "MIN" or "SUM" or "AVG") a = new ColDef { Type = a.Type, Len = a.Len };
                        return a;
                    }
                    return null;
                case ColumnReferenceExpression cr:
                    {
                        var ids = cr.MultiPartIdentifier?.Identifiers;
                        if (ids == null || q?.FromClause == null) return null;
                        var alias = ids.Count > 1 ? ids[^2].Value : null;
                        foreach (var (tn, al) in Tables(q.FromClause.TableReferences))
                        {
                            if (alias != null && !alias.Equals(al ?? tn, StringComparison.OrdinalIgnoreCase)) continue;
                            lock (cat.Lock) { var cd = Def(tn)?.Col(ids[^1].Value); if (cd != null) return cd; }
                        }
                        return null;
                    }
            }
            return null;
        }

        static IEnumerable<(string table, string alias)> Tables(IEnumerable<TableReference> refs)
        {
            foreach (var t in refs)
                switch (t)
                {
                    case NamedTableReference n: yield return (n.SchemaObject.BaseIdentifier.Value, n.Alias?.Value); break;
                    case JoinTableReference j: foreach (var x in Tables(new[] { j.FirstTableReference, j.SecondTableReference })) yield return x; break;
                    case JoinParenthesisTableReference jp: foreach (var x in Tables(new[] { jp.Join })) yield return x; break;
                }
        }

        // ---------------------------------------------------------------- errors

        SqlEngineException Map(SqliteException ex)
        {
            var m = Regex.Match(ex.Message, @"'(.*)'\.?\s*$", RegexOptions.Singleline);
            var msg = m.Success ? m.Groups[1].Value : ex.Message;
            Match g;
            if ((g = Regex.Match(msg, @"(UNIQUE|PRIMARY KEY) constraint failed: ([^.]+)\.(.*)$")).Success)
            {
                var table = g.Groups[2].Value;
                var cols = g.Groups[3].Value.Split(", ").Select(x => x.Contains('.') ? x.Substring(x.IndexOf('.') + 1) : x).ToList();
                var def = Def(table);
                var k = def?.Cons.FirstOrDefault(x => x.Kind != "CK" && x.Cols.Count == cols.Count && x.Cols.All(y => cols.Contains(y, StringComparer.OrdinalIgnoreCase)));
                if (k != null)
                    return new SqlEngineException(2627, $"Violation of {(k.Kind == "PK" ? "PRIMARY KEY" : "UNIQUE KEY")} constraint '{k.Name}'. Cannot insert duplicate key in object 'dbo.{def.Name}'.", 14);
                var ix = def?.Idx.FirstOrDefault(x => x.Unique && x.Cols.Count == cols.Count && x.Cols.All(y => cols.Contains(y, StringComparer.OrdinalIgnoreCase)));
                return new SqlEngineException(2601, $"Cannot insert duplicate key row in object 'dbo.{def?.Name ?? table}' with unique index '{ix?.Name ?? "?"}'.", 14);
            }
            // The message always ends in "INSERT fails", also for an UPDATE, where SQL Server says
            // "UPDATE fails".
            if ((g = Regex.Match(msg, @"NOT NULL constraint failed: ([^.]+)\.(.*)$")).Success)
                return new SqlEngineException(515, $"Cannot insert the value NULL into column '{g.Groups[2].Value}', table 'dbo.{g.Groups[1].Value}'; column does not allow nulls. INSERT fails.");
            if ((g = Regex.Match(msg, @"CHECK constraint failed: (.*)$")).Success)
                return new SqlEngineException(547, $"The statement conflicted with the CHECK constraint \"{g.Groups[1].Value}\".");
            if ((g = Regex.Match(msg, @"no such table: (?:\w+\.)?(.*)$")).Success)
                return new SqlEngineException(208, $"Invalid object name '{g.Groups[1].Value}'.");
            if ((g = Regex.Match(msg, @"(?:no such column: |has no column named )(.*)$")).Success)
                return new SqlEngineException(207, $"Invalid column name '{g.Groups[1].Value.Split('.')[^1]}'.");
            if ((g = Regex.Match(msg, "near \"(.*)\": syntax error")).Success)
                return new SqlEngineException(102, $"Incorrect syntax near '{g.Groups[1].Value}'.", 15);
            if (msg.StartsWith("Conversion failed")) return new SqlEngineException(241, msg);
            return new SqlEngineException(8180, msg);
        }
    }
}
