// Stand-in for SQL Server, used to run SqlServerManager on these machines: runs the T-SQL that
// SqlServerManager emits on one in-memory SQLite database, one request at a time.
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    /// <summary>
    /// One statement's outcome: a result set (Names, DeclaredTypes, Rows) or a count of changed
    /// rows, -1 when the statement changes none.
    /// </summary>
    public class StatementResult
    {
        public List<string> Names;
        public List<string> DeclaredTypes;
        public List<object[]> Rows;
        public int RecordsAffected = -1;
    }

    public class SqlEngine
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        private static readonly string[] StatementStarts = { "CREATE", "ALTER", "DROP", "INSERT", "UPDATE", "DELETE", "SELECT", "IF" };

        /// <summary>
        /// Reports only TABLE_CATALOG, TABLE_SCHEMA, TABLE_NAME and TABLE_TYPE, with fixed values
        /// main and dbo, where SQL Server gives the database name and the real schemas.
        /// </summary>
        private const string InformationSchemaTables = "(SELECT 'main' AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, name AS TABLE_NAME, 'BASE TABLE' AS TABLE_TYPE FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%')";
        /// <summary>
        /// Reports only TABLE_NAME, COLUMN_NAME and DATA_TYPE, unlike SQL Server's many columns.
        /// DATA_TYPE is the declared text in lower case, such as integer for an identity column or
        /// nvarchar(50) with its length, where SQL Server gives int and nvarchar.
        /// </summary>
        private const string InformationSchemaColumns = "(SELECT m.name AS TABLE_NAME, c.name AS COLUMN_NAME, lower(c.type) AS DATA_TYPE FROM sqlite_master m JOIN pragma_table_info(m.name) c WHERE m.type = 'table' AND m.name NOT LIKE 'sqlite%')";

        /// <summary>
        /// Data lives only in this process's memory and is lost when it ends, unlike a SQL Server
        /// database.
        /// </summary>
        private readonly SQLiteConnection _connection = new SQLiteConnection("Data Source=:memory:");
        private readonly object _lock = new object();

        public SqlEngine()
        {
            _connection.Open();
        }

        public List<StatementResult> Run(string sql, Dictionary<string, object> parameters)
        {
            var results = new List<StatementResult>();
            // Requests run one at a time under this lock, whereas SQL Server runs sessions side by
            // side.
            lock (_lock)
            {
                RunBlock(StripComments(sql), parameters, results);
            }
            return results;
        }

        /// <summary>
        /// Statements one after another, split at semicolons or where the next statement starts, as
        /// T-SQL allows; IF [NOT] EXISTS (…) BEGIN … END [ELSE BEGIN … END] runs the chosen block.
        /// </summary>
        private void RunBlock(string sql, Dictionary<string, object> parameters, List<StatementResult> results)
        {
            var tokens = Token.Split(sql);
            var i = 0;
            while (i < tokens.Count)
            {
                if (tokens[i].Text == ";")
                {
                    i++;
                    continue;
                }
                if (tokens[i].Is("IF"))
                {
                    var j = i + 1;
                    var negate = tokens[j].Is("NOT");
                    if (negate) j++;
                    // Any other IF condition throws here, while T-SQL accepts any boolean
                    // expression after IF.
                    if (!tokens[j].Is("EXISTS") || tokens[j + 1].Text != "(")
                        throw new NotSupportedException("Podporováno je jen IF [NOT] EXISTS (…).");
                    var close = Closing(tokens, j + 1);
                    var condition = Text(sql, tokens, j + 2, close);
                    j = close + 1;
                    var thenBlock = Block(sql, tokens, ref j);
                    string elseBlock = null;
                    if (j < tokens.Count && tokens[j].Is("ELSE"))
                    {
                        j++;
                        elseBlock = Block(sql, tokens, ref j);
                    }
                    var exists = Convert.ToInt64(Query("SELECT EXISTS (" + Translate(condition) + ")", parameters).Rows[0][0]) == 1;
                    var chosen = exists != negate ? thenBlock : elseBlock;
                    if (chosen != null)
                        RunBlock(chosen, parameters, results);
                    i = j;
                    continue;
                }

                var end = i + 1;
                while (end < tokens.Count && !(tokens[end].Depth == 0 && (tokens[end].Text == ";" || StartsStatement(tokens, end))))
                    end++;
                RunStatement(Text(sql, tokens, i, end), parameters, results);
                i = end;
            }
        }

        private static bool StartsStatement(List<Token> tokens, int index)
        {
            var previous = tokens[index - 1];
            if (tokens[index].Is("SET"))
                return index + 1 < tokens.Count && tokens[index + 1].Is("IDENTITY_INSERT");
            // ON DELETE / ON UPDATE of a foreign key, and UNION SELECT, go on the same statement.
            if (previous.Is("ON") && (tokens[index].Is("DELETE") || tokens[index].Is("UPDATE")))
                return false;
            return StatementStarts.Any(tokens[index].Is) && !previous.Is("UNION") && !previous.Is("ALL");
        }

        private static int Closing(List<Token> tokens, int open)
        {
            var close = open + 1;
            while (tokens[close].Text != ")" || tokens[close].Depth != tokens[open].Depth)
                close++;
            return close;
        }

        private static string Block(string sql, List<Token> tokens, ref int index)
        {
            if (!tokens[index].Is("BEGIN"))
                throw new NotSupportedException("Za IF má následovat BEGIN.");
            var start = index + 1;
            var nesting = 1;
            while (nesting > 0)
            {
                index++;
                if (tokens[index].Is("BEGIN") || tokens[index].Is("CASE")) nesting++;
                if (tokens[index].Is("END")) nesting--;
            }
            index++;
            return Text(sql, tokens, start, index - 1);
        }

        private static string Text(string sql, List<Token> tokens, int from, int to)
        {
            if (from >= to) return "";
            return sql.Substring(tokens[from].Start, tokens[to - 1].End - tokens[from].Start);
        }

        private void RunStatement(string statement, Dictionary<string, object> parameters, List<StatementResult> results)
        {
            // Foreign key constraints that SQL Server would add and enforce through ALTER TABLE
            // are dropped below, so rows that break them are accepted here.
            statement = Regex.Replace(statement, @"\[dbo\]\.|\bdbo\.", "", Options).Trim();

            // SQLite takes explicit keys and cannot add a constraint to a table that exists.
            if (Regex.IsMatch(statement, @"^SET\s+IDENTITY_INSERT\b", Options)
                || Regex.IsMatch(statement, @"^ALTER\s+TABLE\s+\S+\s+(WITH\s+(NO)?CHECK\s+ADD\s+CONSTRAINT|(NO)?CHECK\s+CONSTRAINT)\b", Options))
                return;

            if (Regex.IsMatch(statement, @"^(CREATE|ALTER)\s+TABLE\b", Options))
            {
                statement = Regex.Replace(statement, @"\[int\]\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)", "INTEGER", Options);
                statement = Regex.Replace(statement, @"(\[[^\]]*\]\s+)\[(\w+)\](\s*\(\s*max\s*\))?", "$1$2", Options);
                statement = Regex.Replace(statement, @"\b(NON)?CLUSTERED\b", "", Options);
                var add = Regex.Match(statement, @"^ALTER\s+TABLE\s+(\S+)\s+ADD\s+(.*)$", Options);
                if (add.Success)
                {
                    var columns = Token.Split(add.Groups[2].Value);
                    var start = 0;
                    for (var i = 0; i <= columns.Count; i++)
                    {
                        if (i < columns.Count && (columns[i].Text != "," || columns[i].Depth != 0)) continue;
                        Execute("ALTER TABLE " + add.Groups[1].Value + " ADD COLUMN " + Text(add.Groups[2].Value, columns, start, i), parameters, results);
                        start = i + 1;
                    }
                    return;
                }
            }
            Execute(Translate(statement), parameters, results);
        }

        /// <summary>
        /// TOP, UPDATE TOP, SCOPE_IDENTITY(), OFFSET … FETCH and INFORMATION_SCHEMA in SQLite's
        /// words.
        /// </summary>
        private static string Translate(string sql)
        {
            sql = Regex.Replace(sql, @"\bSCOPE_IDENTITY\s*\(\s*\)", "last_insert_rowid()", Options);
            // Only literal numbers match, so OFFSET and FETCH with parameters stay untranslated
            // and SQLite rejects them, while SQL Server accepts them.
            sql = Regex.Replace(sql, @"\bOFFSET\s+(\d+)\s+ROWS\s+FETCH\s+NEXT\s+(\d+)\s+ROWS\s+ONLY\b", "LIMIT $2 OFFSET $1", Options);
            sql = Regex.Replace(sql, @"\bINFORMATION_SCHEMA\.TABLES\b", InformationSchemaTables, Options);
            sql = Regex.Replace(sql, @"\bINFORMATION_SCHEMA\.COLUMNS\b", InformationSchemaColumns, Options);

            var update = Regex.Match(sql, @"^\s*UPDATE\s+TOP\s*\(?\s*(\d+)\s*\)?\s*(\[[^\]]+\]|\w+)\s+(SET\b.*)$", Options);
            if (update.Success)
            {
                var rest = update.Groups[3].Value;
                var tokens = Token.Split(rest);
                var where = tokens.FindIndex(t => t.Depth == 0 && t.Is("WHERE"));
                var table = update.Groups[2].Value;
                var set = where < 0 ? rest : rest.Substring(0, tokens[where].Start);
                var condition = where < 0 ? "" : " WHERE " + rest.Substring(tokens[where].End);
                sql = "UPDATE " + table + " " + set + " WHERE rowid IN (SELECT rowid FROM " + table + condition + " LIMIT " + update.Groups[1].Value + ")";
            }

            // SELECT TOP n / TOP (n): LIMIT n at the end of that SELECT, one at a time.
            while (true)
            {
                var all = Token.Split(sql);
                var top = all.FindIndex(t => t.Is("TOP"));
                if (top < 1 || !all[top - 1].Is("SELECT")) break;
                var count = all[top + 1].Text == "(" ? all[top + 2] : all[top + 1];
                var last = all[top + 1].Text == "(" ? top + 3 : top + 1;
                var end = all.FindIndex(top, t => t.Depth < all[top].Depth);
                var insertAt = end < 0 ? sql.Length : all[end].Start;
                sql = sql.Substring(0, insertAt) + " LIMIT " + count.Text + " " + sql.Substring(insertAt);
                sql = sql.Substring(0, all[top].Start) + sql.Substring(all[last].End);
            }
            return sql;
        }

        private StatementResult Query(string sql, Dictionary<string, object> parameters)
        {
            var results = new List<StatementResult>();
            Execute(sql, parameters, results);
            return results[0];
        }

        private void Execute(string sql, Dictionary<string, object> parameters, List<StatementResult> results)
        {
            using (var command = new SQLiteCommand(sql, _connection))
            {
                foreach (var parameter in parameters)
                {
                    var name = parameter.Key.StartsWith("@") ? parameter.Key : "@" + parameter.Key;
                    if (Regex.IsMatch(sql, Regex.Escape(name) + @"\b", RegexOptions.IgnoreCase))
                        command.Parameters.Add(new SQLiteParameter(name, Bindable(parameter.Value)));
                }
                using (var reader = command.ExecuteReader())
                {
                    var result = new StatementResult();
                    if (reader.FieldCount > 0)
                    {
                        result.Names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
                        result.DeclaredTypes = Enumerable.Range(0, reader.FieldCount).Select(reader.GetDataTypeName).ToList();
                        result.Rows = new List<object[]>();
                        while (reader.Read())
                        {
                            var row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            result.Rows.Add(row);
                        }
                    }
                    else if (Regex.IsMatch(sql, @"^\s*(INSERT|UPDATE|DELETE)\b", Options))
                    {
                        result.RecordsAffected = reader.RecordsAffected;
                    }
                    results.Add(result);
                }
            }
        }

        private static object Bindable(object value)
        {
            // Booleans go in as 1 or 0 and GUIDs and decimals are bound as text, unlike SQL
            // Server's bit, uniqueidentifier and decimal types.
            if (value is bool) return (bool)value ? 1 : 0;
            if (value is Guid) return value.ToString();
            if (value is decimal) return ((decimal)value).ToString(CultureInfo.InvariantCulture);
            return value;
        }

        private static string StripComments(string sql)
        {
            return Regex.Replace(sql, @"('(?:[^']|'')*')|/\*.*?\*/|--[^\n]*", m => m.Groups[1].Success ? m.Value : " ", RegexOptions.Singleline);
        }
    }

    /// <summary>
    /// A word, literal, bracketed name or symbol of the SQL text, with its place and the depth of
    /// parentheses around it.
    /// </summary>
    public class Token
    {
        private static readonly Regex Pattern = new Regex(@"\s+|'(?:[^']|'')*'|""[^""]*""|\[(?:[^\]]|\]\])*\]|[\w@#$.]+|.", RegexOptions.Singleline);

        public string Text;
        public int Start;
        public int End;
        public int Depth;

        public bool Is(string word)
        {
            return string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
        }

        public static List<Token> Split(string sql)
        {
            var tokens = new List<Token>();
            var depth = 0;
            foreach (Match match in Pattern.Matches(sql))
            {
                if (string.IsNullOrWhiteSpace(match.Value)) continue;
                if (match.Value == ")") depth--;
                tokens.Add(new Token { Text = match.Value, Start = match.Index, End = match.Index + match.Length, Depth = depth });
                if (match.Value == "(") depth++;
            }
            return tokens;
        }
    }
}
