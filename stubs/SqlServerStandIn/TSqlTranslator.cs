// Stand-in for Microsoft SQL Server: rewrites the tokens of one T-SQL statement or expression into SQLite SQL
// ([brackets], dbo., TOP n, DELETE/INSERT without FROM/INTO, GETDATE, DATEADD, ISNULL, CONVERT, CAST, @@ variables, + on strings ...).
using System.Globalization;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    public sealed class TSqlTranslator
    {
        public const string Now = "strftime('%Y-%m-%d %H:%M:%f','now','localtime')";
        public const int MicrosoftVersion = 0x0F0007D0;     // 15.0.2000 (what this stand-in reports itself as)
        readonly List<TSqlParserToken> toks = new();
        readonly HashSet<int> skip;
        public readonly HashSet<string> Variables = new();
        public Func<int> TranCount = () => 0;

        TSqlTranslator(IList<TSqlParserToken> stream, int first, int last, HashSet<int> skip)
        {
            this.skip = skip ?? new HashSet<int>();
            for (int i = first; i <= last; i++)
            {
                var t = stream[i];
                if (this.skip.Contains(i) || t.TokenType is TSqlTokenType.WhiteSpace or TSqlTokenType.SingleLineComment or TSqlTokenType.MultilineComment or TSqlTokenType.EndOfFile) continue;
                toks.Add(t);
            }
            while (toks.Count > 0 && toks[^1].Text == ";") toks.RemoveAt(toks.Count - 1);
        }
        static readonly HashSet<string> Functions = new(StringComparer.OrdinalIgnoreCase)
        { "LEN", "COUNT", "MAX", "MIN", "SUM", "AVG", "UPPER", "LOWER", "LTRIM", "RTRIM", "ABS", "ROUND", "REPLACE", "POWER", "IFNULL", "ROW_NUMBER", "CHARINDEX", "FLOOR", "CEILING", "SIGN", "STR", "TRIM", "REVERSE" };

        readonly HashSet<int> concat = new();   // offsets of '+' tokens that join strings

        /// <summary>Finds '+' between string operands (literals, char columns, string functions, casts to char types).</summary>
        sealed class ConcatFinder : TSqlFragmentVisitor
        {
            public readonly HashSet<int> Offsets = new();
            public Func<string, bool> IsTextColumn;
            bool Text(ScalarExpression e) => e switch
            {
                StringLiteral => true,
                ParenthesisExpression p => Text(p.Expression),
                CastCall c => c.DataType.Name.BaseIdentifier.Value.ToLowerInvariant().Contains("char"),
                ConvertCall c => c.DataType.Name.BaseIdentifier.Value.ToLowerInvariant().Contains("char"),
                FunctionCall f => f.FunctionName.Value.ToUpperInvariant() is "UPPER" or "LOWER" or "LTRIM" or "RTRIM" or "REPLACE" or "SUBSTRING" or "LEFT" or "RIGHT" or "ISNULL" && (f.FunctionName.Value.ToUpperInvariant() != "ISNULL" || Text(f.Parameters[0])),
                ColumnReferenceExpression c => c.MultiPartIdentifier != null && IsTextColumn != null && IsTextColumn(c.MultiPartIdentifier.Identifiers[^1].Value),
                BinaryExpression b => b.BinaryExpressionType == BinaryExpressionType.Add && (Text(b.FirstExpression) || Text(b.SecondExpression)),
                _ => false,
            };
            public override void Visit(BinaryExpression b)
            {
                if (b.BinaryExpressionType != BinaryExpressionType.Add || !(Text(b.FirstExpression) || Text(b.SecondExpression))) return;
                for (int i = b.FirstExpression.LastTokenIndex + 1; i < b.SecondExpression.FirstTokenIndex; i++)
                    if (b.ScriptTokenStream[i].TokenType == TSqlTokenType.Plus) Offsets.Add(b.ScriptTokenStream[i].Offset);
            }
        }

        public static string Translate(TSqlFragment f, HashSet<string> vars, Func<int> tranCount = null, HashSet<int> skip = null, Func<string, bool> isTextColumn = null)
        {
            var tr = new TSqlTranslator(f.ScriptTokenStream, f.FirstTokenIndex, f.LastTokenIndex, skip);
            var cf = new ConcatFinder { IsTextColumn = isTextColumn };
            f.Accept(cf);
            tr.concat.UnionWith(cf.Offsets);
            if (tranCount != null) tr.TranCount = tranCount;
            var s = tr.Run();
            if (f is ExistsPredicate && !s.StartsWith("EXISTS", StringComparison.OrdinalIgnoreCase)) s = "EXISTS " + s;
            vars?.UnionWith(tr.Variables);
            return s;
        }

        string U(int i) => i < toks.Count ? toks[i].Text.ToUpperInvariant() : "";
        static bool IsStr(string s) => s.StartsWith("'");

        static string Ident(TSqlParserToken t)
        {
            var s = t.Text;
            if (t.TokenType == TSqlTokenType.QuotedIdentifier) s = s.Substring(1, s.Length - 2).Replace("]]", "]");
            return s;
        }

        int Close(int open)   // index of the ')' matching toks[open] == '('
        {
            int d = 0;
            for (int i = open; i < toks.Count; i++)
            {
                if (toks[i].Text == "(") d++;
                else if (toks[i].Text == ")" && --d == 0) return i;
            }
            return toks.Count - 1;
        }

        string Sub(int from, int to)   // translate a sub-range of tokens
        {
            var tr = new TSqlTranslator(toks.GetRange(from, Math.Max(0, to - from + 1)), 0, to - from, null) { TranCount = TranCount };
            tr.concat.UnionWith(concat);
            var s = tr.Run();
            Variables.UnionWith(tr.Variables);
            return s;
        }

        static readonly System.Text.RegularExpressions.Regex DateLiteral = new(
            @"^(\d{1,2}\.\d{1,2}\.(19|20)\d{2}|\d{1,2}/\d{1,2}/(19|20)\d{2}|\d{4}-\d{2}-\d{2}T\d{2}:\d{2})([ :0-9.]*( [AP]M)?)?$");

        /// <summary>A string literal; date/time literals not in ISO form (dd.MM.yyyy, MM/dd/yyyy, yyyy-MM-ddThh:mm) become the stored form.</summary>
        static string Literal(string text)
        {
            if (text.StartsWith("N")) text = text.Substring(1);
            var v = text.Substring(1, text.Length - 2);
            // Every string literal of this shape is rewritten, even one bound for a text column,
            // whereas SQL Server keeps the literal's characters and converts only where a date
            // type needs it.
            if (DateLiteral.IsMatch(v) && SqlFunctions.TryDate(v, out var d)) return "'" + SqlFunctions.Fmt(d) + "'";
            return text;
        }

        string Raw(int from, int to) => string.Concat(toks.Skip(from).Take(to - from + 1).Select(t => t.Text));

        string Run()
        {
            var o = new List<string>();
            var limits = new Dictionary<int, string>();    // paren depth -> LIMIT expr
            var funcs = new Stack<(int depth, bool cast)>(); // open function calls rewritten here
            string deleteTail = null;
            bool union = false, compoundOrder = false;
            int depth = 0;
            for (int i = 0; i < toks.Count; i++)
            {
                var t = toks[i];
                var u = U(i);
                var next = U(i + 1);
                if (u.StartsWith("@@"))
                {
                    // Only these two @@ functions are known here; others such as @@ROWCOUNT,
                    // @@IDENTITY or @@VERSION fail with error 137, while SQL Server supports them.
                    o.Add(u switch
                    {
                        "@@MICROSOFTVERSION" => MicrosoftVersion.ToString(CultureInfo.InvariantCulture),
                        "@@TRANCOUNT" => TranCount().ToString(CultureInfo.InvariantCulture),
                        _ => throw new SqlEngineException(137, $"Must declare the scalar variable \"{t.Text}\".", 15),
                    });
                    continue;
                }
                if (t.TokenType == TSqlTokenType.Variable) { var v = t.Text.ToLowerInvariant(); Variables.Add(v); o.Add(v); continue; }
                if ((t.TokenType == TSqlTokenType.Identifier || t.TokenType == TSqlTokenType.QuotedIdentifier) && Ident(t).Equals("dbo", StringComparison.OrdinalIgnoreCase) && next == ".")
                { i++; continue; }
                if (t.TokenType is TSqlTokenType.AsciiStringLiteral or TSqlTokenType.UnicodeStringLiteral) { o.Add(Literal(t.Text)); continue; }
                if (compoundOrder && t.TokenType is TSqlTokenType.Identifier or TSqlTokenType.QuotedIdentifier && next == "." && depth == 0) { i++; continue; }
                if (t.TokenType == TSqlTokenType.QuotedIdentifier) { o.Add(SqlCatalog.Q(Ident(t))); continue; }
                if (t.TokenType == TSqlTokenType.Identifier && next == "(")
                {
                    int close = Close(i + 1);
                    switch (u)
                    {
                        // ifnull does not cast its result to the first argument's type, so the
                        // truncation to that type's length that SQL Server's ISNULL applies does
                        // not happen here.
                        case "ISNULL": o.Add("ifnull"); continue;
                        case "SUBSTRING": o.Add("substr"); continue;
                        case "GETDATE": o.Add(Now); i = close; continue;
                        case "NEWID": o.Add("tsql_newid()"); i = close; continue;
                        // SQLite's last_insert_rowid gives 0 before any insert and counts inserts
                        // made by triggers, whereas SCOPE_IDENTITY gives NULL before any insert in
                        // scope and ignores other scopes.
                        case "SCOPE_IDENTITY": o.Add("last_insert_rowid()"); i = close; continue;
                        case "IDENT_CURRENT":
                            // A table without a row in sqlite_sequence yields NULL here; SQL
                            // Server gives the identity seed for a table that has had no insert.
                            o.Add($"(SELECT seq FROM sqlite_sequence WHERE name = {Sub(i + 2, close - 1)} COLLATE NOCASE)"); i = close; continue;
                        case "DATEADD":
                            o.Add("tsql_" + u.ToLowerInvariant() + "('" + toks[i + 2].Text.ToLowerInvariant() + "'");
                            i += 2; depth++; funcs.Push((depth, false)); continue;   // the ',' and args follow
                        case "CAST":
                            o.Add("tsql_cast("); i++; depth++; funcs.Push((depth, true)); continue;
                    }
                    o.Add(Functions.Contains(t.Text) ? t.Text : SqlCatalog.Q(t.Text)); continue;
                }
                if (u == "CONVERT" && next == "(")
                {
                    int j = i + 2, d = 0;
                    for (; j < toks.Count; j++)
                    {
                        if (toks[j].Text == "(") d++;
                        else if (toks[j].Text == ")") d--;
                        else if (toks[j].Text == "," && d == 0) break;
                    }
                    o.Add("tsql_convert('" + Raw(i + 2, j - 1).Replace("'", "") + "'");
                    i = j - 1; depth++; funcs.Push((depth, false)); continue;
                }
                if (u == "AS" && funcs.Count > 0 && funcs.Peek().cast && funcs.Peek().depth == depth)
                {
                    int close = i + 1, d = 0;
                    for (; close < toks.Count; close++)
                    {
                        if (toks[close].Text == "(") d++;
                        else if (toks[close].Text == ")" && d-- == 0) break;
                    }
                    o.Add(", '" + Raw(i + 1, close - 1).Replace("'", "") + "'");
                    i = close - 1; continue;
                }
                if (t.TokenType == TSqlTokenType.Identifier)
                {
                    o.Add(SqlCatalog.Q(t.Text)); continue;
                }
                if ((u is "!" or "<" or ">") && (next is "=" or ">" or "<") && toks[i + 1].Offset == t.Offset + 1)
                { o.Add(u + next); i++; continue; }
                switch (u)
                {
                    case "(":
                        depth++; o.Add("("); continue;
                    case ")":
                        if (limits.Remove(depth, out var lim)) o.Add("LIMIT " + lim);
                        if (funcs.Count > 0 && funcs.Peek().depth == depth) funcs.Pop();
                        depth--; o.Add(")"); continue;
                    case "TOP":
                        {
                            string n; int end;
                            if (next == "(") { end = Close(i + 1); n = Sub(i + 2, end - 1); }
                            else { end = i + 1; n = toks[end].Text; }
                            if (o.Count > 0 && o[^1].Equals("DELETE", StringComparison.OrdinalIgnoreCase))
                            {
                                int k = end + 1;
                                if (U(k) == "FROM") k++;
                                if (U(k) == "DBO" && U(k + 1) == ".") k += 2;
                                var tbl = SqlCatalog.Q(Ident(toks[k]));
                                o.Add($"FROM {tbl} WHERE rowid IN (SELECT rowid FROM {tbl}");
                                deleteTail = " LIMIT " + n + ")";
                                i = k; continue;
                            }
                            limits[depth] = n; i = end; continue;
                        }
                    case "UNION": case "EXCEPT": case "INTERSECT":
                        if (depth == 0) union = true;
                        break;
                    case "ORDER":
                        if (depth == 0 && union) compoundOrder = true;
                        break;
                    case "DELETE":
                        o.Add("DELETE");
                        if (next != "FROM" && next != "TOP") o.Add("FROM");
                        continue;
                    case "INSERT":
                        o.Add("INSERT");
                        if (next != "INTO") o.Add("INTO");
                        continue;
                    case "WITH":
                        if (next == "(" && U(i + 2) is "NOLOCK" or "READPAST" or "ROWLOCK" or "UPDLOCK" or "HOLDLOCK" or "READUNCOMMITTED")
                        { i = Close(i + 1); continue; }
                        break;
                    case "+":
                        // Any '+' next to a string literal becomes concatenation, so '1' + 1 gives
                        // '11' here, where SQL Server converts the string to int and gives 2.
                        if ((o.Count > 0 && IsStr(o[^1])) || IsStr(next) || next.StartsWith("N'") || concat.Contains(t.Offset)) { o.Add("||"); continue; }
                        break;
                    case "SELECT":
                        // INSERT INTO t (cols) (SELECT ...): SQLite takes no parentheses around the SELECT
                        if (o.Count >= 2 && o[^1] == "(" && o[^2] == ")")
                        {
                            int open = i - 1, close = Close(open);
                            o.RemoveAt(o.Count - 1); depth--;
                            toks.RemoveAt(close);
                        }
                        break;
                }
                o.Add(t.Text);
            }
            if (limits.Remove(0, out var l0)) o.Add("LIMIT " + l0);
            var sb = new StringBuilder(string.Join(" ", o));
            if (deleteTail != null) sb.Append(deleteTail);
            return sb.ToString();
        }
    }
}
