// Part of the SQL Server stand-in: turns the T-SQL that the shop client sends into PostgreSQL's
// dialect with the least rewriting: statements split at ';', INSERT without INTO, TOP n as LIMIT n,
// and "SELECT name = expr" as "expr AS name". Functions such as isnull, len and space live in the schema.
using System.Text;
using System.Text.RegularExpressions;

static class TSql
{
    public static List<string> Split(string sql)
    {
        var statements = new List<string>();
        var current = new StringBuilder();
        bool quoted = false;
        foreach (char c in sql)
        {
            if (c == '\'') quoted = !quoted;
            if (c == ';' && !quoted)
            {
                Add(statements, current);
                continue;
            }
            current.Append(c);
        }
        Add(statements, current);
        return statements;
    }

    static void Add(List<string> statements, StringBuilder current)
    {
        if (current.ToString().Trim() != "") statements.Add(current.ToString().Trim());
        current.Clear();
    }

    public static string Rewrite(string sql)
    {
        sql = Regex.Replace(sql, @"^insert\s+(?!into\b)", "INSERT INTO ", RegexOptions.IgnoreCase);
        var tops = Regex.Matches(sql, @"\bselect\s+top\s+(\d+)\s", RegexOptions.IgnoreCase);
        for (int m = tops.Count - 1; m >= 0; m--)
        {
            var top = tops[m];
            int end = ScopeEnd(sql, top.Index);
            sql = sql.Substring(0, end) + " LIMIT " + top.Groups[1].Value + sql.Substring(end);
            sql = sql.Substring(0, top.Index) + "select " + sql.Substring(top.Index + top.Length);
        }
        return Regex.IsMatch(sql, @"^select\s", RegexOptions.IgnoreCase) ? Aliases(sql) : sql;
    }

    public static string InsertTable(string sql)
    {
        var m = Regex.Match(sql, @"^insert\s+into\s+([\w.]+)", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value : null;
    }

    // Where the query that starts at 'start' ends: the ')' that closes its parenthesis, or the end.
    static int ScopeEnd(string sql, int start)
    {
        int depth = 0;
        bool quoted = false;
        for (int i = start; i < sql.Length; i++)
        {
            char c = sql[i];
            if (c == '\'') quoted = !quoted;
            if (quoted) continue;
            if (c == '(') depth++;
            if (c == ')' && --depth < 0) return i;
        }
        return sql.Length;
    }

    // The leading select list, item by item, up to its FROM: "name = expr" becomes "expr AS name".
    static string Aliases(string sql)
    {
        int start = 6, depth = 0;
        bool quoted = false;
        var items = new List<string>();
        int i = start;
        for (; i < sql.Length; i++)
        {
            char c = sql[i];
            if (c == '\'') quoted = !quoted;
            if (quoted) continue;
            if (c == '(') depth++;
            if (c == ')') depth--;
            if (depth == 0 && c == ',') { items.Add(sql[start..i]); start = i + 1; }
            if (depth == 0 && Regex.IsMatch(sql.Substring(i), @"^\sfrom\b", RegexOptions.IgnoreCase)) break;
        }
        items.Add(sql[start..i]);
        var list = items.Select(item => Regex.Replace(item, @"^\s*([A-Za-z_]\w*)\s*=(?!=)(.*)$", "$2 AS $1", RegexOptions.Singleline));
        return "select " + string.Join(",", list) + sql.Substring(i);
    }
}
