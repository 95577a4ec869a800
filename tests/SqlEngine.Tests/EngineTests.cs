using System.Text;
using System.Text.RegularExpressions;
using SqlServerStandIn;
using Xunit;

// Loads TServiceSchema.sql, then runs the T-SQL that TSDB.UpdateDataBase sends (taken from TSDB.cs as it builds it).
public sealed class UpgradedDb : IDisposable
{
    public readonly string File = Path.Combine(Path.GetTempPath(), "sqlengine-" + Guid.NewGuid().ToString("N") + ".db");
    public readonly SqlEngine Engine;
    public readonly string LatestVersion;

    public UpgradedDb()
    {
        Assert.True(SqlEngine.EnsureDatabase(File, "TServiceSchema.sql"));
        Engine = new SqlEngine(File);
        var steps = UpdateDataBaseSql(System.IO.File.ReadAllText("TSDB.cs.txt"), out LatestVersion);
        foreach (var sql in steps)
            try { Engine.Execute(sql, Array.Empty<SqlParam>()); }
            catch (SqlEngineException ex) { throw new Exception($"{ex.Number} {ex.Message} in: {sql}"); }
    }

    public List<SqlResult> Run(string sql, params (string, object)[] ps) =>
        Engine.Execute(sql, ps.Select(p => new SqlParam(p.Item1, p.Item2, null)).ToList());

    public void Dispose() { Engine.Dispose(); System.IO.File.Delete(File); }

    // Evaluates the string expressions of UpdateDataBase in order: each ExecuteNonQuery(...) gives one batch.
    static List<string> UpdateDataBaseSql(string src, out string last)
    {
        var body = src.Substring(src.IndexOf("public void UpdateDataBase()"));
        body = body.Substring(0, body.IndexOf("public void SetMachineName()"));
        var res = new List<string>();
        string version = null, sql = null;
        int i = 0;
        string Expr()
        {
            var sb = new StringBuilder();
            while (i < body.Length)
            {
                char ch = body[i];
                if (char.IsWhiteSpace(ch) || ch == '+') { i++; continue; }
                if (body.Substring(i).StartsWith("//")) { i = body.IndexOf('\n', i); continue; }
                if (ch == ';' || ch == ')') break;
                bool interp = ch == '$', verbatim = ch == '@';
                if (interp || verbatim) i++;
                if (body[i] == '"')
                {
                    i++;
                    while (body[i] != '"' || (verbatim && body[i + 1] == '"'))
                    {
                        if (!verbatim && body[i] == '\\') { sb.Append(body[i + 1]); i += 2; continue; }
                        if (verbatim && body[i] == '"') { sb.Append('"'); i += 2; continue; }
                        if (interp && body[i] == '{')
                        {
                            var e = body.Substring(i + 1, body.IndexOf('}', i) - i - 1);
                            sb.Append(Regex.Match(e, @"\.(\w+)$").Groups[1].Value switch { "FieldTypeInt" => "1", "FieldTypeTETime" => "2", _ => "4" });
                            i = body.IndexOf('}', i) + 1; continue;
                        }
                        sb.Append(body[i++]);
                    }
                    i++; continue;
                }
                var id = Regex.Match(body.Substring(i), @"^\w+").Value;
                sb.Append(id == "version" ? version : id == "sql" ? sql : throw new Exception("unknown " + id));
                i += id.Length;
            }
            return sb.ToString();
        }
        var m = new Regex(@"version = new Version\(""([\d.]+)""\)|\bsql = |ExecuteNonQuery\(");
        for (var hit = m.Match(body, 0); hit.Success; hit = m.Match(body, i))
        {
            i = hit.Index + hit.Length;
            if (hit.Groups[1].Success) version = hit.Groups[1].Value;
            else if (hit.Value.StartsWith("sql")) sql = Expr();
            else res.Add(Expr());
        }
        last = version;
        return res;
    }
}

public class EngineTests : IClassFixture<UpgradedDb>
{
    readonly UpgradedDb db;
    public EngineTests(UpgradedDb db) => this.db = db;

    [Fact]
    public void SchemaAndUpdateDataBaseReachLatestVersion()
    {
        var r = db.Run("SELECT DBVersion, (@@microsoftversion / power(2, 24)) as DBServerVersion FROM Metadata")[0];
        Assert.Equal(db.LatestVersion, r.Rows[0][0]);
        Assert.IsType<int>(r.Rows[0][1]);
        Assert.Contains(r.Columns, c => c.Name == "DBServerVersion" && c.SqlType == "int");
    }

    [Fact]
    public void IfCountElseUpsertsPresence()
    {
        const string upsert = "IF (SELECT COUNT(*) FROM Presence WHERE CardCode=@CardCode)=0 " +
            " INSERT INTO Presence (CardCode, LastPresenceChange, PresenceState) VALUES (@CardCode, @T, @S)" +
            " ELSE UPDATE Presence SET LastPresenceChange=@T, PresenceState=@S WHERE CardCode=@CardCode AND isnull(LastPresenceChange, CONVERT(datetime,'01.01.2000',104)) <= @T";
        db.Run(upsert, ("@CardCode", "IF1"), ("@T", new DateTime(2024, 5, 1, 8, 0, 0)), ("@S", 1));
        db.Run(upsert, ("@CardCode", "IF1"), ("@T", new DateTime(2024, 5, 1, 9, 30, 0)), ("@S", 2));
        var r = db.Run("SELECT LastPresenceChange, PresenceState, CardCode FROM dbo.[Presence] WHERE CardCode = 'if1'")[0];
        Assert.Single(r.Rows);
        Assert.Equal(new DateTime(2024, 5, 1, 9, 30, 0), r.Rows[0][0]);
        Assert.Equal(2, r.Rows[0][1]);
        Assert.Equal("IF1".PadRight(22), r.Rows[0][2]);
        db.Run("IF EXISTS (SELECT * FROM Presence WHERE CardCode='IF1') DELETE Presence WHERE CardCode='IF1' ELSE RAISERROR('missing', 16, 1)");
        Assert.Empty(db.Run("SELECT * FROM Presence WHERE CardCode='IF1'")[0].Rows);
    }

    [Fact]
    public void TopAndDeleteTop()
    {
        for (int n = 0; n < 3; n++)
            db.Run("INSERT INTO SubTasksNowToDo (CurrentJobID, Job, Priority, JobState) VALUES (777, 'GetTE', @p, 0)", ("@p", n));
        var top = db.Run("SELECT TOP 1 * FROM dbo.SubTasksNowToDo WHERE CurrentJobID = 777 ORDER BY Priority DESC")[0];
        Assert.Single(top.Rows);
        Assert.Equal(2, top.Rows[0][top.Columns.FindIndex(c => c.Name == "Priority")]);
        Assert.True(top.Columns[0].IsIdentity);
        Assert.Equal(2, db.Run("DELETE TOP(2) FROM SubTasksNowToDo WHERE CurrentJobID = 777")[0].RecordsAffected);
        Assert.Equal(1, db.Run("SELECT count(*) FROM SubTasksNowToDo WHERE CurrentJobID = 777")[0].Rows[0][0]);
    }

    [Fact]
    public void DateAddSelectsOldRows()
    {
        db.Run("INSERT INTO CurrentJobs (CurrentJobID, Job, RequestTime) VALUES (9001, 'Old', @t)", ("@t", DateTime.Now.AddMinutes(-120)));
        db.Run("INSERT INTO CurrentJobs (CurrentJobID, Job, RequestTime) VALUES (9002, 'New', GETDATE())");
        var n = db.Run("DELETE FROM CurrentJobs WHERE RequestTime<DATEADD(mi,-@DelMinutes,Getdate()) AND CurrentJobID > 9000", ("@DelMinutes", 60))[0];
        Assert.Equal(1, n.RecordsAffected);
        var r = db.Run("SELECT CurrentJobID, DATEADD(dd, 1, CONVERT(datetime, '2024-02-28 10:00:00', 120)) AS d FROM CurrentJobs WHERE CurrentJobID > 9000")[0];
        Assert.Equal(9002L, r.Rows.Single()[0]);
        Assert.Equal(new DateTime(2024, 2, 29, 10, 0, 0), r.Rows[0][1]);
    }

    [Fact]
    public void UniquePinTriggerRaisesAndRollsBack()
    {
        db.Run("INSERT INTO IDCards (CardCode, PIN) VALUES ('P1', '4711')");
        var ex = Assert.Throws<SqlEngineException>(() => db.Run("INSERT INTO IDCards (CardCode, PIN) VALUES ('P2', '4711')"));
        Assert.Equal(50000, ex.Number);
        Assert.Contains("PIN", ex.Message);
        Assert.Empty(db.Run("SELECT * FROM IDCards WHERE CardCode = 'P2'")[0].Rows);
        Assert.Equal(2627, Assert.Throws<SqlEngineException>(() => db.Run("INSERT INTO IDCards (CardCode) VALUES ('P1')")).Number);
        Assert.Equal(208, Assert.Throws<SqlEngineException>(() => db.Run("SELECT * FROM NoSuchTable")).Number);
    }

    [Fact]
    public void LogInsertFillsStatistics()
    {
        db.Run("INSERT INTO LOG (Time,LogCategory,LogSCategory,Message,Details,Method) VALUES (@Time,@Category,'ErrSQL',@Message,NULL,@Method)",
            ("@Time", DateTime.Now), ("@Category", 2), ("@Message", "Stat test"), ("@Method", ""));
        Assert.Single(db.Run("SELECT Message, LastLog FROM LogMessages WHERE Message = 'Stat test'")[0].Rows);
        Assert.Single(db.Run("SELECT Method FROM LogMethods WHERE Method = ''")[0].Rows);
    }
}
