// Stand-in for SQL Server: runs on SQLite the subset of T-SQL that this project's SQL and db/schema.sql use, and no more
// (IF [NOT] EXISTS, BEGIN/END/ELSE, RETURN, DECLARE, SET, EXEC with OUTPUT, sp_executesql, CREATE TABLE/PROCEDURE,
// TRUNCATE TABLE, getdate, dateadd, datediff(d), scope_identity, + on strings and numbers, OFFSET/FETCH).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Mono.Data.Sqlite;

/// <summary>
/// One T-SQL token: Kind is w (word), p (@parameter), s (string), n (number) or o (symbol)
/// </summary>
public class SqlToken
{
    public char Kind;
    public string Text;

    /// <summary>
    /// Whether this is the word, in any case
    /// </summary>
    public bool Is(string word)
    {
        return Kind == 'w' && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether this is the symbol
    /// </summary>
    public bool IsSymbol(string symbol)
    {
        return Kind == 'o' && Text == symbol;
    }
}

/// <summary>
/// What one statement gives back: a result set (Names not null) and a row count
/// </summary>
public class SqlResult
{
    public string[] Names;
    public string[] DeclaredTypes;
    public List<object[]> Rows = new List<object[]>();
    public int Command;
    public long Count;
    public bool HasCount;
}

/// <summary>
/// A T-SQL error that goes back to the client as a SqlException
/// </summary>
public class TSqlException : Exception
{
    public TSqlException(string message) : base(message)
    {
    }
}

/// <summary>
/// T-SQL + on two values: joins strings, adds numbers, NULL when either is NULL
/// </summary>
[SqliteFunction(Name = "tsql_add", Arguments = 2, FuncType = FunctionType.Scalar)]
public class TSqlAdd : SqliteFunction
{
    public override object Invoke(object[] args)
    {
        object a = args[0];
        object b = args[1];
        if (a == null || a is DBNull || b == null || b is DBNull)
        {
            return DBNull.Value;
        }
        // A string and a number are joined here, so '1' + 2 gives '12'. SQL Server converts the
        // string to a number instead and gives 3, or fails when the string is not numeric.
        if (a is string || b is string)
        {
            return Convert.ToString(a, CultureInfo.InvariantCulture) + Convert.ToString(b, CultureInfo.InvariantCulture);
        }
        if (a is double || b is double)
        {
            return Convert.ToDouble(a) + Convert.ToDouble(b);
        }
        return Convert.ToInt64(a) + Convert.ToInt64(b);
    }
}

/// <summary>
/// One client connection's T-SQL session on its own SQLite connection
/// </summary>
public class TSqlSession : IDisposable
{
    /// <summary>
    /// A stored procedure: its parameters and its body
    /// </summary>
    private class Procedure
    {
        public List<string> Parameters = new List<string>();
        public List<SqlToken> Body;
    }

    private const string Now = "(strftime('%Y-%m-%d %H:%M:%f','now','localtime'))";
    /// <summary>
    /// Procedures live only in this process-wide dictionary, which every session shares whatever
    /// file it opened, and they are lost when the process ends. SQL Server stores each procedure in
    /// its own database.
    /// </summary>
    private static readonly Dictionary<string, Procedure> Procedures = new Dictionary<string, Procedure>();
    private static readonly HashSet<string> StatementWords = new HashSet<string>
    {
        "select", "insert", "update", "delete", "if", "begin", "end", "else", "return", "declare", "set", "exec", "execute", "truncate", "create"
    };
    private static readonly Dictionary<string, string> DateParts = new Dictionary<string, string>
    {
        { "hh", "hours" }, { "hour", "hours" }, { "d", "days" }, { "dd", "days" }, { "day", "days" },
        { "mi", "minutes" }, { "minute", "minutes" }, { "ss", "seconds" }, { "second", "seconds" },
        { "mm", "months" }, { "month", "months" }, { "yy", "years" }, { "year", "years" }
    };

    private readonly SqliteConnection db;
    private bool returned;

    /// <summary>
    /// What the statements run so far gave back
    /// </summary>
    public List<SqlResult> Results = new List<SqlResult>();

    public TSqlSession(string file)
    {
        db = new SqliteConnection("Data Source=" + file + ";Version=3");
        db.Open();
    }

    public void Dispose()
    {
        db.Dispose();
    }

    /// <summary>
    /// Runs a batch with the given variables (names in lower case, with @)
    /// </summary>
    public void Run(string sql, Dictionary<string, object> vars)
    {
        RunNested(Tokenize(sql), vars);
    }

    private void RunNested(List<SqlToken> t, Dictionary<string, object> vars)
    {
        bool saved = returned;
        returned = false;
        int i = 0;
        while (i < t.Count)
        {
            i = Statement(t, i, t.Count, vars, true);
        }
        returned = saved;
    }

    /// <summary>
    /// Splits T-SQL into tokens, dropping blanks and comments
    /// </summary>
    public static List<SqlToken> Tokenize(string sql)
    {
        List<SqlToken> list = new List<SqlToken>();
        int i = 0;
        while (i < sql.Length)
        {
            char c = sql[i];
            char next = i + 1 < sql.Length ? sql[i + 1] : '\0';
            int start = i;
            if (char.IsWhiteSpace(c))
            {
                i++;
                continue;
            }
            if (c == '-' && next == '-')
            {
                while (i < sql.Length && sql[i] != '\n')
                {
                    i++;
                }
                continue;
            }
            if (c == '/' && next == '*')
            {
                int close = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = close < 0 ? sql.Length : close + 2;
                continue;
            }
            if ((c == 'N' || c == 'n') && next == '\'')
            {
                i++;
                c = '\'';
            }
            if (c == '\'')
            {
                StringBuilder sb = new StringBuilder();
                i++;
                while (true)
                {
                    if (i >= sql.Length)
                    {
                        throw new TSqlException("Unclosed quotation mark after the character string '" + sb + "'.");
                    }
                    if (sql[i] == '\'')
                    {
                        if (i + 1 < sql.Length && sql[i + 1] == '\'')
                        {
                            sb.Append('\'');
                            i += 2;
                            continue;
                        }
                        i++;
                        break;
                    }
                    sb.Append(sql[i++]);
                }
                list.Add(new SqlToken { Kind = 's', Text = sb.ToString() });
            }
            else if (c == '[')
            {
                int close = sql.IndexOf(']', i);
                i = close < 0 ? sql.Length : close + 1;
                list.Add(new SqlToken { Kind = 'w', Text = sql.Substring(start + 1, i - start - 2) });
            }
            else if (char.IsLetter(c) || c == '_' || c == '#' || c == '@')
            {
                i++;
                while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '#' || sql[i] == '$' || sql[i] == '@'))
                {
                    i++;
                }
                list.Add(new SqlToken { Kind = c == '@' ? 'p' : 'w', Text = sql.Substring(start, i - start) });
            }
            else if (char.IsDigit(c) || (c == '.' && char.IsDigit(next)))
            {
                while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.'))
                {
                    i++;
                }
                list.Add(new SqlToken { Kind = 'n', Text = sql.Substring(start, i - start) });
            }
            else
            {
                string two = sql.Substring(i, Math.Min(2, sql.Length - i));
                string symbol = two == "<>" || two == "<=" || two == ">=" || two == "!=" ? two : c.ToString();
                i += symbol.Length;
                list.Add(new SqlToken { Kind = 'o', Text = symbol });
            }
        }
        return list;
    }

    /// <summary>
    /// The index of the ) that closes the ( at open
    /// </summary>
    private static int Close(List<SqlToken> t, int open)
    {
        int depth = 0;
        for (int i = open; i < t.Count; i++)
        {
            if (t[i].IsSymbol("("))
            {
                depth++;
            }
            else if (t[i].IsSymbol(")") && --depth == 0)
            {
                return i;
            }
        }
        throw new TSqlException("Incorrect syntax near '('.");
    }

    /// <summary>
    /// Where the statement that goes on at i ends: at ; or the next statement's first word (the SET of an UPDATE aside)
    /// </summary>
    private static int Boundary(List<SqlToken> t, int i, int end, bool update)
    {
        int depth = 0;
        for (; i < end; i++)
        {
            SqlToken k = t[i];
            if (k.IsSymbol("("))
            {
                depth++;
            }
            else if (k.IsSymbol(")"))
            {
                depth--;
            }
            else if (depth == 0 && k.IsSymbol(";"))
            {
                return i;
            }
            else if (depth == 0 && k.Kind == 'w' && StatementWords.Contains(k.Text.ToLowerInvariant()))
            {
                if (update && k.Is("set"))
                {
                    update = false;
                    continue;
                }
                // Any statement word at depth 0 ends the statement, so INSERT ... SELECT splits
                // into an INSERT and a separate SELECT here, while SQL Server reads it as one
                // statement.
                return i;
            }
        }
        return end;
    }

    /// <summary>
    /// Reads (and runs when exec) the statement at i; gives the index after it
    /// </summary>
    private int Statement(List<SqlToken> t, int i, int end, Dictionary<string, object> vars, bool exec)
    {
        SqlToken k = t[i];
        exec = exec && !returned;
        if (k.IsSymbol(";"))
        {
            return i + 1;
        }
        string word = k.Kind == 'w' ? k.Text.ToLowerInvariant() : "";
        int e;
        switch (word)
        {
            case "begin":
                i++;
                while (i < end && !t[i].Is("end"))
                {
                    i = Statement(t, i, end, vars, exec);
                }
                return i + 1;
            case "if":
                e = Boundary(t, i + 1, end, false);
                bool yes = exec && Truth(Evaluate(t, i + 1, e, vars));
                i = Statement(t, e, end, vars, exec && yes);
                if (i < end && t[i].Is("else"))
                {
                    i = Statement(t, i + 1, end, vars, exec && !yes);
                }
                return i;
            case "return":
                // RETURN takes no value here: a number after it is read as the next statement and
                // fails, whereas SQL Server accepts RETURN with an integer in a procedure.
                returned |= exec;
                return i + 1;
            case "declare":
                e = Boundary(t, i + 1, end, false);
                // Only the variable names are kept: the type is ignored, and DECLARE @x int = 1
                // leaves @x NULL, where SQL Server sets it to 1.
                for (int j = i + 1; j < e && exec; j++)
                {
                    if (t[j].Kind == 'p')
                    {
                        vars[t[j].Text.ToLowerInvariant()] = null;
                    }
                }
                return e;
            case "set":
                e = Boundary(t, i + 1, end, false);
                // A SET whose next token is not a variable, such as SET NOCOUNT ON, is skipped
                // with no effect, whereas SQL Server applies the option.
                if (exec && t[i + 1].Kind == 'p')
                {
                    Variable(vars, t[i + 1].Text);
                    vars[t[i + 1].Text.ToLowerInvariant()] = Evaluate(t, i + 3, e, vars);
                }
                return e;
            case "exec":
            case "execute":
                e = Boundary(t, i + 1, end, false);
                if (exec)
                {
                    Exec(t, i + 1, e, vars);
                }
                return e;
            case "truncate":
                if (exec)
                {
                    string table = t[i + 2].Text;
                    NonQuery("delete from " + table + "; delete from sqlite_sequence where name='" + table + "'", vars, null);
                }
                return i + 3;
            case "create":
                return Create(t, i, end, exec);
            case "select":
            case "insert":
            case "update":
            case "delete":
                e = Boundary(t, i + 1, end, word == "update");
                if (exec)
                {
                    Dml(t, i, e, vars);
                }
                return e;
            default:
                throw new TSqlException("Incorrect syntax near '" + k.Text + "'.");
        }
    }

    private static bool Truth(object value)
    {
        return value != null && Convert.ToInt64(value) != 0;
    }

    private static object Variable(Dictionary<string, object> vars, string name)
    {
        object value;
        if (!vars.TryGetValue(name.ToLowerInvariant(), out value))
        {
            throw new TSqlException("Must declare the scalar variable \"" + name + "\".");
        }
        return value;
    }

    /// <summary>
    /// The value of the expression t[a..e)
    /// </summary>
    private object Evaluate(List<SqlToken> t, int a, int e, Dictionary<string, object> vars)
    {
        if (e == a + 1 && t[a].Kind == 'p')
        {
            return Variable(vars, t[a].Text);
        }
        List<string> names = new List<string>();
        SqlResult r = Query("select " + Translate(t, a, e, names), vars, names);
        return r.Rows.Count == 0 ? null : r.Rows[0][0];
    }

    /// <summary>
    /// SELECT, INSERT, UPDATE or DELETE; SELECT @var = ... sets the variable instead of giving rows
    /// </summary>
    private void Dml(List<SqlToken> t, int i, int e, Dictionary<string, object> vars)
    {
        List<string> names = new List<string>();
        // Only the first variable of SELECT @a = x, @b = y is assigned here; SQL Server assigns
        // both.
        if (t[i].Is("select") && e > i + 2 && t[i + 1].Kind == 'p' && t[i + 2].IsSymbol("="))
        {
            Variable(vars, t[i + 1].Text);
            SqlResult assigned = Query("select " + Translate(t, i + 3, e, names), vars, names);
            foreach (object[] row in assigned.Rows)
            {
                vars[t[i + 1].Text.ToLowerInvariant()] = row[0];
            }
            return;
        }
        string sql = Translate(t, i, e, names);
        if (t[i].Is("select"))
        {
            SqlResult r = Query(sql, vars, names);
            r.Command = 0xC1;
            r.Count = r.Rows.Count;
            r.HasCount = true;
            Results.Add(r);
            return;
        }
        int command = t[i].Is("insert") ? 0xC3 : t[i].Is("delete") ? 0xC4 : 0xC5;
        Results.Add(new SqlResult { Command = command, Count = NonQuery(sql, vars, names), HasCount = true });
    }

    /// <summary>
    /// EXEC (@sql), EXEC sp_executesql stmt, params, @name = value [OUTPUT], ... and EXEC procedure value [OUTPUT], ...
    /// </summary>
    private void Exec(List<SqlToken> t, int a, int e, Dictionary<string, object> vars)
    {
        if (t[a].IsSymbol("("))
        {
            RunNested(Tokenize(Convert.ToString(Evaluate(t, a, e, vars))), new Dictionary<string, object>());
            return;
        }
        string name = t[a].Text.ToLowerInvariant();
        Procedure procedure = null;
        lock (Procedures)
        {
            if (name != "sp_executesql" && !Procedures.TryGetValue(name, out procedure))
            {
                throw new TSqlException("Could not find stored procedure '" + t[a].Text + "'.");
            }
        }
        Dictionary<string, object> callee = new Dictionary<string, object>();
        foreach (string parameter in procedure != null ? procedure.Parameters : new List<string>())
        {
            // Every parameter starts NULL and defaults in the procedure header are never read. A
            // missing argument therefore gives NULL here, where SQL Server uses the default or
            // raises an error when there is none.
            callee[parameter] = null;
        }
        List<object> values = new List<object>();
        Dictionary<string, string> outputs = new Dictionary<string, string>();
        int start = a + 1;
        for (int i = start, depth = 0; i <= e; i++)
        {
            if (i < e && t[i].IsSymbol("("))
            {
                depth++;
            }
            else if (i < e && t[i].IsSymbol(")"))
            {
                depth--;
            }
            else if (i > start && (i == e || (depth == 0 && t[i].IsSymbol(","))))
            {
                int last = i;
                string argName = procedure != null && values.Count < procedure.Parameters.Count ? procedure.Parameters[values.Count] : null;
                if (t[start].Kind == 'p' && t[start + 1].IsSymbol("="))
                {
                    argName = t[start].Text.ToLowerInvariant();
                    start += 2;
                }
                if (t[last - 1].Is("output") || t[last - 1].Is("out"))
                {
                    last--;
                    outputs[argName] = t[start].Text.ToLowerInvariant();
                }
                values.Add(Evaluate(t, start, last, vars));
                if (argName != null)
                {
                    callee[argName] = values[values.Count - 1];
                }
                start = i + 1;
            }
        }
        List<SqlToken> body = procedure != null ? procedure.Body : Tokenize(Convert.ToString(values[0]));
        foreach (SqlToken k in procedure != null || values.Count < 2 ? new List<SqlToken>() : Tokenize(Convert.ToString(values[1])))
        {
            if (k.Kind == 'p' && !callee.ContainsKey(k.Text.ToLowerInvariant()))
            {
                callee[k.Text.ToLowerInvariant()] = null;
            }
        }
        RunNested(body, callee);
        foreach (KeyValuePair<string, string> output in outputs)
        {
            vars[output.Value] = callee[output.Key];
        }
    }

    /// <summary>
    /// CREATE TABLE on SQLite, or CREATE PROCEDURE kept in memory (the rest of the batch is its body)
    /// </summary>
    private int Create(List<SqlToken> t, int i, int end, bool exec)
    {
        if (t[i + 1].Is("procedure") || t[i + 1].Is("proc"))
        {
            Procedure procedure = new Procedure();
            int j = i + 3;
            for (; j < end && !t[j].Is("as"); j++)
            {
                if (t[j].Kind == 'p')
                {
                    procedure.Parameters.Add(t[j].Text.ToLowerInvariant());
                }
            }
            procedure.Body = t.GetRange(j + 1, end - j - 1);
            if (exec)
            {
                lock (Procedures)
                {
                    Procedures[t[i + 2].Text.ToLowerInvariant()] = procedure;
                }
            }
            return end;
        }
        if (!t[i + 1].Is("table"))
        {
            throw new TSqlException("Incorrect syntax near '" + t[i + 1].Text + "'.");
        }
        int close = Close(t, i + 3);
        StringBuilder sql = new StringBuilder("create table " + t[i + 2].Text + " (");
        bool identity = false;
        for (int j = i + 4; j < close; j++)
        {
            SqlToken k = t[j];
            bool group = j + 1 < close && t[j + 1].IsSymbol("(");
            if (k.Is("identity"))
            {
                // The seed and increment of IDENTITY(seed, increment) are skipped, so ids follow
                // SQLite's autoincrement whatever they say.
                sql.Length = sql.ToString().TrimEnd().LastIndexOf(' ') + 1;
                sql.Append("integer primary key autoincrement ");
                identity = true;
                j = Close(t, j + 1);
            }
            else if (identity && (k.Is("primary") || k.Is("key")))
            {
                continue;
            }
            else if (k.Is("nvarchar") || k.Is("varchar") || k.Is("nchar") || k.Is("char") || k.Is("ntext"))
            {
                // The length is dropped, so a value longer than the declared length is stored
                // whole instead of raising SQL Server's truncation error. NOCASE folds only ASCII
                // letters, unlike SQL Server's case-insensitive collations.
                sql.Append("text collate nocase ");
                j = group ? Close(t, j + 1) : j;
            }
            else if (k.Is("getdate"))
            {
                sql.Append(Now + " ");
                j = Close(t, j + 1);
            }
            else
            {
                identity &= !k.IsSymbol(",");
                sql.Append(Plain(k, null) + " ");
            }
        }
        if (exec)
        {
            NonQuery(sql + ")", null, null);
        }
        return close + 1;
    }

    /// <summary>
    /// T-SQL t[a..e) as SQLite; the parameters it names go into names
    /// </summary>
    private static string Translate(List<SqlToken> t, int a, int e, List<string> names)
    {
        List<string> units = new List<string>();
        bool plus = false;
        int i = a;
        while (i < e)
        {
            SqlToken k = t[i];
            string unit;
            if (k.IsSymbol("("))
            {
                int close = Close(t, i);
                unit = "(" + Translate(t, i + 1, close, names) + ")";
                i = close + 1;
            }
            else if (k.Kind == 'w' && i + 1 < e && t[i + 1].IsSymbol("("))
            {
                int close = Close(t, i + 1);
                unit = Function(k, t, i + 2, close, names);
                i = close + 1;
            }
            else if (k.IsSymbol("+") && units.Count > 0)
            {
                plus = true;
                i++;
                continue;
            }
            else if (k.Is("offset"))
            {
                int rows = i + 1;
                while (!t[rows].Is("rows") && !t[rows].Is("row"))
                {
                    rows++;
                }
                // OFFSET ... FETCH becomes LIMIT ... OFFSET and is accepted without ORDER BY,
                // which SQL Server requires.
                unit = "limit -1 offset " + Translate(t, i + 1, rows, names);
                i = rows + 1;
                if (i < e && t[i].Is("fetch"))
                {
                    int fetch = i + 2;
                    while (!t[fetch].Is("rows") && !t[fetch].Is("row"))
                    {
                        fetch++;
                    }
                    unit = unit.Replace("limit -1", "limit " + Translate(t, i + 2, fetch, names));
                    i = fetch + 2;
                }
            }
            else
            {
                unit = Plain(k, names);
                i++;
            }
            if (plus)
            {
                units[units.Count - 1] = "tsql_add(" + units[units.Count - 1] + ", " + unit + ")";
                plus = false;
            }
            else
            {
                units.Add(unit);
            }
        }
        return string.Join(" ", units);
    }

    /// <summary>
    /// A function call, or a word followed by a parenthesized group, as SQLite
    /// </summary>
    private static string Function(SqlToken k, List<SqlToken> t, int a, int close, List<string> names)
    {
        string name = k.Text.ToLowerInvariant();
        List<int> commas = new List<int> { a - 1 };
        for (int i = a, depth = 0; i < close; i++)
        {
            depth += t[i].IsSymbol("(") ? 1 : t[i].IsSymbol(")") ? -1 : 0;
            if (depth == 0 && t[i].IsSymbol(","))
            {
                commas.Add(i);
            }
        }
        commas.Add(close);
        Func<int, string> arg = n => Translate(t, commas[n] + 1, commas[n + 1], names);
        string part;
        switch (name)
        {
            case "getdate":
                return Now;
            case "scope_identity":
                // last_insert_rowid() covers the whole connection, so it also sees inserts made by
                // EXEC'd procedures and gives 0 rather than NULL before any insert. SQL Server's
                // SCOPE_IDENTITY does neither.
                return "last_insert_rowid()";
            case "nvarchar":
            case "varchar":
                // In CAST(x AS nvarchar(n)) the length is dropped, so nothing is cut to n
                // characters as SQL Server would cut it.
                return "text";
            case "dateadd":
                if (!DateParts.TryGetValue(t[a].Text.ToLowerInvariant(), out part))
                {
                    throw new TSqlException("Invalid parameter 1 specified for dateadd.");
                }
                // SQLite's month and year modifiers roll an overflowing day forward, so one month
                // after January 31 lands in March, where SQL Server gives the last day of
                // February.
                return "strftime('%Y-%m-%d %H:%M:%f', " + arg(2) + ", (" + arg(1) + ") || ' " + part + "')";
            case "datediff":
                if (!DateParts.TryGetValue(t[a].Text.ToLowerInvariant(), out part) || part != "days")
                {
                    throw new TSqlException("Invalid parameter 1 specified for datediff.");
                }
                return "cast(julianday(date(" + arg(2) + ")) - julianday(date(" + arg(1) + ")) as integer)";
            default:
                return Plain(k, names) + "(" + Translate(t, a, close, names) + ")";
        }
    }

    private static string Plain(SqlToken k, List<string> names)
    {
        switch (k.Kind)
        {
            case 's':
                return "'" + k.Text.Replace("'", "''") + "'";
            case 'p':
                string name = k.Text.ToLowerInvariant();
                names.Add(name);
                return name;
            default:
                return k.Text;
        }
    }

    /// <summary>
    /// A SQLite command with the named variables bound
    /// </summary>
    private SqliteCommand Command(string sql, Dictionary<string, object> vars, List<string> names)
    {
        SqliteCommand command = new SqliteCommand(sql, db);
        foreach (string name in (names ?? new List<string>()).Distinct())
        {
            object value = Variable(vars, name);
            if (value is DateTime)
            {
                value = ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            }
            else if (value is bool)
            {
                value = (bool)value ? 1L : 0L;
            }
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }
        return command;
    }

    private SqlResult Query(string sql, Dictionary<string, object> vars, List<string> names)
    {
        SqlResult r = new SqlResult();
        try
        {
            using (SqliteCommand command = Command(sql, vars, names))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                r.Names = new string[reader.FieldCount];
                r.DeclaredTypes = new string[reader.FieldCount];
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    r.Names[i] = reader.GetName(i);
                    r.DeclaredTypes[i] = reader.GetDataTypeName(i) ?? "";
                }
                while (reader.Read())
                {
                    object[] row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    r.Rows.Add(row);
                }
            }
        }
        catch (SqliteException ex)
        {
            throw new TSqlException(ex.Message);
        }
        return r;
    }

    private long NonQuery(string sql, Dictionary<string, object> vars, List<string> names)
    {
        try
        {
            using (SqliteCommand command = Command(sql, vars, names))
            {
                return command.ExecuteNonQuery();
            }
        }
        catch (SqliteException ex)
        {
            throw new TSqlException(ex.Message);
        }
    }
}
