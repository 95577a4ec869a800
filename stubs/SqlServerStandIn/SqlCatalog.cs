// Stand-in for Microsoft SQL Server: the table catalog (T-SQL column types, defaults, keys, indexes, triggers)
// kept beside the SQLite tables, so that result sets carry SQL Server types and ALTER TABLE can be applied.
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public sealed class ColDef
    {
        public string Name { get; set; }
        public string Type { get; set; }       // T-SQL type name, lower case (int, nvarchar, datetime ...)
        public int Len { get; set; }           // chars / bytes, -1 = max, 0 = none
        public int Scale { get; set; }
        public bool Nullable { get; set; } = true;
        public bool Identity { get; set; }
        public string Default { get; set; }    // SQLite expression
        public string DefaultName { get; set; }
        public string TypeSql => Len > 0 ? (Scale > 0 ? $"{Type}({Len},{Scale})" : $"{Type}({Len})") : Type;
    }

    public sealed class ConsDef
    {
        public string Name { get; set; }
        public string Kind { get; set; }       // PK, UQ, CK
        public List<string> Cols { get; set; } = new();
        public string Check { get; set; }
    }

    public sealed class IdxDef
    {
        public string Name { get; set; }
        public bool Unique { get; set; }
        public List<string> Cols { get; set; } = new();
        public List<bool> Desc { get; set; } = new();
    }

    public sealed class TableDef
    {
        public string Name { get; set; }
        public bool Temp { get; set; }
        public List<ColDef> Cols { get; set; } = new();
        public List<ConsDef> Cons { get; set; } = new();
        public List<IdxDef> Idx { get; set; } = new();
        public ColDef Col(string name) => Cols.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        public TableDef Clone() => JsonSerializer.Deserialize<TableDef>(JsonSerializer.Serialize(this));
    }

    public sealed class TriggerDef
    {
        public string Name { get; set; }
        public string Table { get; set; }
        public bool OnInsert { get; set; }
        public bool OnUpdate { get; set; }
        public bool OnDelete { get; set; }
        public string Body { get; set; }
    }

    /// <summary>Catalog of one database file, shared by all engines on that file.</summary>
    public sealed class SqlCatalog
    {
        static readonly Dictionary<string, SqlCatalog> all = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, TableDef> Tables = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, TriggerDef> Triggers = new(StringComparer.OrdinalIgnoreCase);
        public readonly object Lock = new();

        public static SqlCatalog For(string path, SqliteConnection conn)
        {
            lock (all)
            {
                if (all.TryGetValue(path, out var c)) return c;
                c = new SqlCatalog();
                Exec(conn, "CREATE TABLE IF NOT EXISTS __tsql_catalog (name TEXT PRIMARY KEY, def TEXT)");
                Exec(conn, "CREATE TABLE IF NOT EXISTS __tsql_triggers (name TEXT PRIMARY KEY, def TEXT)");
                using (var cmd = new SqliteCommand("SELECT def FROM __tsql_catalog", conn))
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) { var t = JsonSerializer.Deserialize<TableDef>(r.GetString(0)); c.Tables[t.Name] = t; }
                using (var cmd = new SqliteCommand("SELECT def FROM __tsql_triggers", conn))
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) { var t = JsonSerializer.Deserialize<TriggerDef>(r.GetString(0)); c.Triggers[t.Name] = t; }
                all[path] = c;
                return c;
            }
        }

        public static void Drop(string path) { lock (all) all.Remove(path); }

        static void Exec(SqliteConnection conn, string sql, params (string, object)[] ps)
        {
            using var cmd = new SqliteCommand(sql, conn);
            foreach (var (n, v) in ps) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }

        public void Save(SqliteConnection conn, TableDef t)
        {
            if (t.Temp) return;
            Exec(conn, "INSERT OR REPLACE INTO __tsql_catalog (name, def) VALUES (@n, @d)", ("@n", t.Name.ToLowerInvariant()), ("@d", JsonSerializer.Serialize(t)));
        }

        public void Forget(SqliteConnection conn, string table)
        {
            Exec(conn, "DELETE FROM __tsql_catalog WHERE name = @n", ("@n", table.ToLowerInvariant()));
            foreach (var tr in Triggers.Values.Where(x => x.Table.Equals(table, StringComparison.OrdinalIgnoreCase)).ToList())
                DropTrigger(conn, tr.Name);
        }

        public void SaveTrigger(SqliteConnection conn, TriggerDef t)
        {
            Exec(conn, "INSERT OR REPLACE INTO __tsql_triggers (name, def) VALUES (@n, @d)", ("@n", t.Name.ToLowerInvariant()), ("@d", JsonSerializer.Serialize(t)));
            Triggers[t.Name] = t;
        }

        public void DropTrigger(SqliteConnection conn, string name)
        {
            Exec(conn, "DELETE FROM __tsql_triggers WHERE name = @n", ("@n", name.ToLowerInvariant()));
            Triggers.Remove(name);
        }

        public static string Q(string id) => "\"" + id.Replace("\"", "\"\"") + "\"";

        static bool IsText(string t) => t is "char" or "varchar" or "nchar" or "nvarchar" or "text" or "ntext" or "sysname";

        /// <summary>SQLite CREATE TABLE for a catalog entry.</summary>
        public static string CreateSql(TableDef t, string name)
        {
            var parts = new List<string>();
            var ident = t.Cols.FirstOrDefault(c => c.Identity);
            foreach (var c in t.Cols)
            {
                // IDENTITY(seed, increment) is not kept: the column becomes SQLite's AUTOINCREMENT
                // key, so values start at 1 and step by 1. SQL Server honours the given seed and
                // increment.
                if (c.Identity) { parts.Add(Q(c.Name) + " INTEGER PRIMARY KEY AUTOINCREMENT"); continue; }
                // SQLite does not enforce the declared length, so a string longer than the column
                // is stored whole. In SQL Server it would fail with a truncation error.
                var s = Q(c.Name) + " " + c.TypeSql.Replace("(max)", "");
                if (!c.Nullable) s += " NOT NULL";
                if (IsText(c.Type) || c.Type == "uniqueidentifier") s += " COLLATE TSQL";
                if (c.Default != null) s += " DEFAULT (" + c.Default + ")";
                parts.Add(s);
            }
            foreach (var k in t.Cons)
            {
                if (k.Kind == "CK") { parts.Add($"CONSTRAINT {Q(k.Name)} CHECK ({k.Check})"); continue; }
                if (k.Kind == "PK" && ident != null && k.Cols.Count == 1 && k.Cols[0].Equals(ident.Name, StringComparison.OrdinalIgnoreCase)) continue;
                // When the table has an IDENTITY column, a primary key on other columns is created
                // as UNIQUE only, because the identity column already holds SQLite's one primary
                // key. SQL Server makes such a key the real primary key.
                var kind = k.Kind == "PK" && ident == null ? "PRIMARY KEY" : "UNIQUE";
                parts.Add($"CONSTRAINT {Q(k.Name)} {kind} ({string.Join(", ", k.Cols.Select(Q))})");
            }
            return $"CREATE {(t.Temp ? "TEMP " : "")}TABLE {Q(name)} ({string.Join(", ", parts)})";
        }

        public static string IndexSql(TableDef t, IdxDef i) =>
            $"CREATE {(i.Unique ? "UNIQUE " : "")}INDEX {(t.Temp ? "temp." : "")}{Q("ix_" + t.Name + "_" + i.Name)} ON {Q(t.Name)} ("
            + string.Join(", ", i.Cols.Select((c, n) => Q(c) + (i.Desc[n] ? " DESC" : ""))) + ")";

        /// <summary>Triggers that store every datetime value of the table in the one text form the engine compares and reads.</summary>
        public static void NormTriggers(SqliteConnection conn, TableDef t)
        {
            var schema = t.Temp ? "temp." : "";
            foreach (var k in new[] { "i", "u" }) Exec(conn, $"DROP TRIGGER IF EXISTS {schema}{Q("tsqln_" + k + "_" + t.Name)}");
            var cols = t.Cols.Where(c => c.Type is "datetime" or "smalldatetime" or "date" or "datetime2").Select(c => Q(c.Name)).ToList();
            if (cols.Count == 0) return;
            var set = string.Join(", ", cols.Select(c => $"{c} = tsql_convert('{t.Col(c.Trim('"')).Type}', {c})"));
            var bad = string.Join(" OR ", cols.Select(c => $"({c} IS NOT NULL AND {c} NOT GLOB '[0-9][0-9][0-9][0-9]-[0-1][0-9]-[0-3][0-9] [0-2][0-9]:[0-5][0-9]:[0-5][0-9].[0-9][0-9][0-9]')"));
            foreach (var (k, ev) in new[] { ("i", "INSERT"), ("u", "UPDATE") })
                Exec(conn, $"CREATE {(t.Temp ? "TEMP " : "")}TRIGGER {Q("tsqln_" + k + "_" + t.Name)} AFTER {ev} ON {Q(t.Name)} BEGIN UPDATE {Q(t.Name)} SET {set} WHERE rowid = NEW.rowid AND ({bad}); END");
        }

        /// <summary>Creates a new table.</summary>
        public void Create(SqliteConnection conn, TableDef t)
        {
            Exec(conn, CreateSql(t, t.Name));
            foreach (var i in t.Idx) Exec(conn, IndexSql(t, i));
            NormTriggers(conn, t);
            Tables[t.Name] = t;
            Save(conn, t);
        }

        /// <summary>Rebuilds a table from its new definition, copying the rows (columns new and nullable stay NULL, as in SQL Server).</summary>
        public void Rebuild(SqliteConnection conn, TableDef old, TableDef nw)
        {
            var tmp = "__rebuild_" + nw.Name;
            Exec(conn, "SAVEPOINT rebuild");
            try
            {
                Exec(conn, CreateSql(nw, tmp));
                var cols = nw.Cols.Where(c => old.Col(c.Name) != null || c.Nullable).ToList();
                var src = cols.Select(c => old.Col(c.Name) != null ? Q(c.Name) : "NULL");
                Exec(conn, $"INSERT INTO {Q(tmp)} ({string.Join(", ", cols.Select(c => Q(c.Name)))}) SELECT {string.Join(", ", src)} FROM {Q(old.Name)}");
                Exec(conn, $"DROP TABLE {Q(old.Name)}");
                Exec(conn, $"ALTER TABLE {Q(tmp)} RENAME TO {Q(nw.Name)}");
                foreach (var i in nw.Idx) Exec(conn, IndexSql(nw, i));
                NormTriggers(conn, nw);
                Exec(conn, "RELEASE rebuild");
            }
            catch
            {
                Exec(conn, "ROLLBACK TO rebuild"); Exec(conn, "RELEASE rebuild");
                throw;
            }
            Tables[nw.Name] = nw;
            Save(conn, nw);
        }
    }
}
