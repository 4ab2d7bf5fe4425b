// Stand-in for SQL Server: runs T-SQL on SQLite (Mono.Data.Sqlite over Debian's libsqlite3) after the
// few rewrites the member-management SQL needs: N'...' literals, identity columns, INSERT without INTO
// or column list, and stored procedures (kept here, their body run with the arguments bound).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>An error to hand back to the client as a TDS ERROR token.</summary>
    internal class SqlError : Exception
    {
        public readonly int Number;

        public SqlError(int number, string message) : base(message)
        {
            Number = number;
        }
    }

    /// <summary>Column types sent to the client.</summary>
    internal enum ColumnType { Int, BigInt, Float, NVarChar }

    /// <summary>What one statement gives back: a result set (Names != null) and a row count.</summary>
    internal class Result
    {
        public string[] Names;
        public ColumnType[] Types;
        public List<object[]> Rows;
        public int Count;
        /// <summary>TDS CurCmd of the statement: 0xC1 select, 0xC3 insert, 0xC4 delete, 0xC5 update, 0 other.</summary>
        public int Command;
    }

    /// <summary>One statement of a batch, with the @variables it uses.</summary>
    internal class Statement
    {
        public string Text;
        public List<string> Variables = new List<string>();
    }

    internal class Procedure
    {
        public List<KeyValuePair<string, string>> Parameters = new List<KeyValuePair<string, string>>();
        public List<Statement> Body;
    }

    internal class Engine
    {
        private static readonly Regex CreateProc = new Regex(
            @"^\s*create\s+proc(?:edure)?\s+([\w\[\]\.]+)(.*?)\bas\b(.*)$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex ProcParam = new Regex(@"(@\w+)\s+(\w+(?:\s*\([^)]*\))?)");
        private static readonly Regex BeginEnd = new Regex(@"^\s*begin\b(.*)\bend\s*;?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Exec = new Regex(@"^\s*exec(?:ute)?\s+([\w\[\]\.]+)(.*)$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex CreateTable = new Regex(@"^\s*create\s+table\s+([\w\[\]\.]+)",
            RegexOptions.IgnoreCase);
        private static readonly Regex Identity = new Regex(
            @"([\w\[\]]+)\s+int\s+identity\b(\s*\(\s*\d+\s*,\s*\d+\s*\))?(\s+not\s+null|\s+primary\s+key(\s+clustered)?)*",
            RegexOptions.IgnoreCase);
        private static readonly Regex InsertValues = new Regex(@"^\s*insert\s+(?:into\s+)?([\w\[\]\.]+)\s+values\b",
            RegexOptions.IgnoreCase);
        private static readonly Regex LeadingComments = new Regex(@"^(\s*--[^\n]*)*");
        private static readonly Regex Go = new Regex(@"^\s*GO\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline);

        private readonly string connectionString;
        /// <summary>
        /// Procedures live only in this dictionary, shared by every session of this Engine, and not
        /// in the database; SQL Server stores them in the database itself.
        /// </summary>
        private readonly Dictionary<string, Procedure> procedures =
            new Dictionary<string, Procedure>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> identities =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Engine(string connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>A connection of its own for one client session, with foreign keys enforced as SQL Server does.</summary>
        public SqliteConnection Open()
        {
            SqliteConnection conn = new SqliteConnection(connectionString);
            conn.Open();
            using (SqliteCommand cmd = new SqliteCommand("pragma foreign_keys = on", conn))
                cmd.ExecuteNonQuery();
            return conn;
        }

        /// <summary>Runs a script file whose batches are separated by GO lines.</summary>
        public void RunScript(string path)
        {
            using (SqliteConnection conn = Open())
            {
                foreach (string batch in Go.Split(File.ReadAllText(path)))
                    Execute(conn, batch, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase), r => { });
            }
        }

        /// <summary>Runs one batch; each statement's result goes to sink in order.</summary>
        public void Execute(SqliteConnection conn, string batch, IDictionary<string, object> args, Action<Result> sink)
        {
            Match m = CreateProc.Match(LeadingComments.Replace(batch, ""));
            if (m.Success)
            {
                Procedure proc = new Procedure();
                // Parameter defaults are not read, so every parameter must be supplied; SQL Server
                // lets a caller leave out a parameter that has a default.
                foreach (Match p in ProcParam.Matches(m.Groups[2].Value))
                    proc.Parameters.Add(new KeyValuePair<string, string>(p.Groups[1].Value, p.Groups[2].Value.ToLowerInvariant()));
                Match body = BeginEnd.Match(m.Groups[3].Value);
                proc.Body = Split(body.Success ? body.Groups[1].Value : m.Groups[3].Value);
                lock (procedures)
                    procedures[Name(m.Groups[1].Value)] = proc;
                sink(new Result());
                return;
            }
            foreach (Statement statement in Split(batch))
            {
                m = Exec.Match(statement.Text);
                if (m.Success)
                    Call(conn, Name(m.Groups[1].Value), m.Groups[2].Value, args, sink);
                else
                    sink(Run(conn, statement, args));
            }
        }

        /// <summary>exec NAME arg, ...: the arguments are evaluated in the caller's scope and bound by position.</summary>
        private void Call(SqliteConnection conn, string name, string argText, IDictionary<string, object> args, Action<Result> sink)
        {
            Procedure proc;
            lock (procedures)
                if (!procedures.TryGetValue(name, out proc))
                    throw new SqlError(2812, "Could not find stored procedure '" + name + "'.");
            object[] values = new object[0];
            if (argText.Trim().Length > 0)
                values = Run(conn, Split("select " + argText)[0], args).Rows[0];
            if (values.Length > proc.Parameters.Count)
                throw new SqlError(8144, "Procedure or function " + name + " has too many arguments specified.");
            Dictionary<string, object> bound = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < proc.Parameters.Count; i++)
            {
                string param = proc.Parameters[i].Key, type = proc.Parameters[i].Value;
                if (i >= values.Length)
                    throw new SqlError(201, "Procedure or function '" + name + "' expects parameter '" + param
                        + "', which was not supplied.");
                object v = values[i];
                // Only integer and character types are converted; values for other declared types,
                // such as decimal or datetime, go in as evaluated, where SQL Server converts to
                // the declared type.
                if (v != DBNull.Value && type.Contains("int"))
                    v = Convert.ToInt64(v, CultureInfo.InvariantCulture);
                else if (v != DBNull.Value && (type.Contains("char") || type.Contains("text")))
                    v = Convert.ToString(v, CultureInfo.InvariantCulture);
                bound[param] = v;
            }
            foreach (Statement statement in proc.Body)
                sink(Run(conn, statement, bound));
        }

        /// <summary>Runs one statement on SQLite and reads its rows, or its count of changed rows.</summary>
        private Result Run(SqliteConnection conn, Statement statement, IDictionary<string, object> args)
        {
            Result result = new Result();
            try
            {
                using (SqliteCommand cmd = new SqliteCommand(Rewrite(conn, statement.Text), conn))
                {
                    foreach (string name in statement.Variables)
                    {
                        object v;
                        if (!args.TryGetValue(name, out v))
                            throw new SqlError(137, "Must declare the scalar variable \"" + name + "\".");
                        cmd.Parameters.Add(new SqliteParameter(name, v));
                    }
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        string verb = statement.Text.TrimStart().Split(' ', '\t', '\r', '\n')[0].ToLowerInvariant();
                        result.Command = verb == "select" ? 0xC1 : verb == "insert" ? 0xC3
                            : verb == "delete" ? 0xC4 : verb == "update" ? 0xC5 : 0;
                        if (reader.FieldCount == 0)
                        {
                            result.Count = Math.Max(reader.RecordsAffected, 0);
                            return result;
                        }
                        result.Names = new string[reader.FieldCount];
                        result.Types = new ColumnType[reader.FieldCount];
                        result.Rows = new List<object[]>();
                        while (reader.Read())
                        {
                            object[] row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            result.Rows.Add(row);
                        }
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            result.Names[i] = reader.GetName(i);
                            result.Types[i] = TypeOf(reader.GetDataTypeName(i), result.Rows, i);
                        }
                        result.Count = result.Rows.Count;
                    }
                }
            }
            catch (SqliteException e)
            {
                string message = e.Message.Replace("\r", "").Replace('\n', ' ');
                // Only these SQLite messages map to SQL Server error numbers; any other failure
                // goes out as 50000, where SQL Server reports each error under its own number.
                throw new SqlError(message.Contains("no such table") ? 208 : message.Contains("no such column") ? 207
                    : message.Contains("NOT NULL") ? 515 : message.Contains("FOREIGN KEY") ? 547
                    : message.Contains("UNIQUE") ? 2627 : message.Contains("syntax error") ? 102 : 50000, message);
            }
            return result;
        }

        /// <summary>
        /// The SQL type a column goes out as: int for count(*) and the other integer values (bigint past
        /// the int range or where declared), float for reals, nvarchar for the rest.
        /// </summary>
        private static ColumnType TypeOf(string declared, List<object[]> rows, int i)
        {
            string d = (declared ?? "").ToLowerInvariant();
            if (d.Contains("char") || d.Contains("text"))
                return ColumnType.NVarChar;
            // Types are guessed from the values and SQLite's declared type, where SQL Server sends
            // each column's declared type; a decimal column holding 1 and 2 goes out here as int.
            bool any = false, integers = true, reals = true, big = d.Contains("bigint");
            foreach (object[] row in rows)
            {
                object v = row[i];
                if (v == DBNull.Value)
                    continue;
                bool integer = v is long || v is int || v is short || v is byte || v is bool;
                any = true;
                integers &= integer;
                reals &= integer || v is double || v is float || v is decimal;
                big |= integer && Convert.ToInt64(v) != (int)Convert.ToInt64(v);
            }
            if (!any)
            {
                integers = d.Contains("int");
                reals = d.Contains("real") || d.Contains("float") || d.Contains("double");
            }
            return integers ? (big ? ColumnType.BigInt : ColumnType.Int) : reals ? ColumnType.Float : ColumnType.NVarChar;
        }

        /// <summary>
        /// create table: an "int identity" column becomes SQLite's auto-increment key and is noted;
        /// insert T values (...): INTO and, where T has an identity column, the list of the other columns.
        /// </summary>
        private string Rewrite(SqliteConnection conn, string sql)
        {
            Match m = CreateTable.Match(sql);
            if (m.Success)
            {
                Match id = Identity.Match(sql);
                if (id.Success)
                {
                    lock (identities)
                        identities[Name(m.Groups[1].Value)] = Name(id.Groups[1].Value);
                    // The seed and increment of identity(seed, increment) are dropped and SQLite's
                    // own numbering is used, where SQL Server honours both.
                    sql = sql.Substring(0, id.Index) + id.Groups[1].Value + " integer primary key autoincrement"
                        + sql.Substring(id.Index + id.Length);
                }
                return sql;
            }
            m = InsertValues.Match(sql);
            if (!m.Success)
                return sql;
            string table = Name(m.Groups[1].Value), identity;
            lock (identities)
                identities.TryGetValue(table, out identity);
            StringBuilder columns = new StringBuilder();
            if (identity != null)
            {
                using (SqliteCommand cmd = new SqliteCommand("pragma table_info(\"" + table + "\")", conn))
                using (SqliteDataReader reader = cmd.ExecuteReader())
                    while (reader.Read())
                        if (!string.Equals(reader.GetString(1), identity, StringComparison.OrdinalIgnoreCase))
                            columns.Append(columns.Length == 0 ? " (" : ",").Append(reader.GetString(1));
                columns.Append(")");
            }
            return "insert into " + table + columns + " values" + sql.Substring(m.Index + m.Length);
        }

        private static string Name(string name)
        {
            name = name.Replace("[", "").Replace("]", "");
            return name.StartsWith("dbo.", StringComparison.OrdinalIgnoreCase) ? name.Substring(4) : name;
        }

        private static bool IsWord(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#';
        }

        /// <summary>
        /// Splits a batch into statements at semicolons outside literals, brackets and comments, drops leading
        /// comments and the N of N'...' (SQLite has no such prefix) and notes the @variables of each statement.
        /// </summary>
        internal static List<Statement> Split(string sql)
        {
            List<Statement> list = new List<Statement>();
            Statement current = new Statement();
            StringBuilder text = new StringBuilder();
            bool content = false;
            for (int i = 0; i <= sql.Length; i++)
            {
                char c = i < sql.Length ? sql[i] : ';';
                if (c == '\'' || c == '"' || c == '[')
                {
                    char end = c == '[' ? ']' : c;
                    int j = i + 1;
                    for (; j < sql.Length; j++)
                        if (sql[j] == end && (j + 1 >= sql.Length || sql[j + 1] != end || end == ']'))
                            break;
                        else if (sql[j] == end)
                            j++;
                    text.Append(sql, i, Math.Min(j + 1, sql.Length) - i);
                    i = j;
                    content = true;
                }
                else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    int j = sql.IndexOf('\n', i);
                    j = j < 0 ? sql.Length - 1 : j;
                    if (content)
                        text.Append(sql, i, j + 1 - i);
                    i = j;
                }
                else if (c == ';')
                {
                    // Statements are split only at semicolons, so two statements of one batch with
                    // no semicolon between them reach SQLite as one text; SQL Server needs no
                    // separator.
                    if (content)
                    {
                        current.Text = text.ToString();
                        list.Add(current);
                    }
                    current = new Statement();
                    text.Length = 0;
                    content = false;
                }
                else if ((c == 'N' || c == 'n') && i + 1 < sql.Length && sql[i + 1] == '\'' && (i == 0 || !IsWord(sql[i - 1])))
                {
                }
                else if (c == '@' && i + 1 < sql.Length && IsWord(sql[i + 1]))
                {
                    int j = i + 1;
                    while (j < sql.Length && IsWord(sql[j]))
                        j++;
                    string name = sql.Substring(i, j - i);
                    if (!current.Variables.Contains(name))
                        current.Variables.Add(name);
                    text.Append(name);
                    i = j - 1;
                    content = true;
                }
                else
                {
                    text.Append(c);
                    content |= !char.IsWhiteSpace(c);
                }
            }
            return list;
        }
    }
}
