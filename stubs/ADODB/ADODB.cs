// Stand-in for ADODB (Microsoft ActiveX Data Objects, a COM library): runs the program's SQL on the
// PostgreSQL database that stands in for SQL Server, through Npgsql. The given T-SQL is rewritten in
// four ways only (TOP, [name], FOR XML PATH (''), DELETE without FROM); see shared DESIGN.md.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;

namespace ADODB
{
    public enum ObjectStateEnum
    {
        adStateClosed = 0,
        adStateOpen = 1,
    }

    public class Connection
    {
        internal NpgsqlConnection npgsql;

        public string ConnectionString { get; set; }

        public int State
        {
            get { return npgsql != null && npgsql.State == System.Data.ConnectionState.Open ? (int)ObjectStateEnum.adStateOpen : (int)ObjectStateEnum.adStateClosed; }
        }

        /// <summary>
        /// Opens an ADO-style string (Provider=..;Data Source=host,port;Initial Catalog=db;User ID=..;Password=..).
        /// </summary>
        public void Open(string ConnectionString = null, string UserID = null, string Password = null, int Options = -1)
        {
            // UserID, Password and Options are not read in this stub, so the login comes only from
            // the connection string; ADO's Connection.Open uses UserID and Password when they are
            // given.
            if (ConnectionString != null)
                this.ConnectionString = ConnectionString;
            npgsql = new NpgsqlConnection(ToNpgsql(this.ConnectionString));
            npgsql.Open();
        }

        public void Close()
        {
            // Closing a connection that is not open does nothing here, unlike ADO, which raises an
            // error.
            if (npgsql != null)
                npgsql.Close();
            npgsql = null;
        }

        internal static string ToNpgsql(string adoString)
        {
            var b = new NpgsqlConnectionStringBuilder();
            foreach (string part in adoString.Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq < 0)
                    continue;
                string value = part.Substring(eq + 1).Trim();
                switch (part.Substring(0, eq).Trim().ToLowerInvariant())
                {
                    case "data source":
                    case "server":
                        string[] hostPort = value.Split(',');
                        b.Host = hostPort[0];
                        if (hostPort.Length > 1)
                            b.Port = int.Parse(hostPort[1]);
                        break;
                    case "initial catalog":
                    case "database":
                        b.Database = value;
                        break;
                    case "user id":
                    case "uid":
                        b.Username = value;
                        break;
                    case "password":
                    case "pwd":
                        if (value != "")
                            b.Password = value;
                        break;
                }
            }
            b.Pooling = false;
            return b.ConnectionString;
        }

        /// <summary>
        /// The four rewrites from T-SQL that the stand-in database needs, and no others.
        /// </summary>
        internal static string Rewrite(string sql)
        {
            sql = Regex.Replace(sql, @"\[(\w+)\]", "$1");
            sql = Regex.Replace(sql, @"\bDELETE\s+(?!FROM\b)(\w+(?:\.\w+)?)\s+WHERE\b", "DELETE FROM $1 WHERE", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\(\s*SELECT\s+(.+?)\s+FROM\b(.+?)\bFOR\s+XML\s+PATH\s*\(\s*''\s*\)\s*\)",
                "(SELECT string_agg($1, '') FROM$2)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            Match top = Regex.Match(sql, @"^\s*SELECT\s+TOP\s*\(?\s*(\d+)\s*\)?\s", RegexOptions.IgnoreCase);
            if (top.Success)
                sql = "SELECT " + sql.Substring(top.Length).TrimEnd().TrimEnd(';') + " LIMIT " + top.Groups[1].Value;
            return sql;
        }
    }

    public class Field
    {
        public string Name { get; internal set; }
        public object Value { get; set; }
    }

    public class Fields
    {
        internal Recordset owner;

        public int Count
        {
            get { return owner.names.Count; }
        }

        /// <summary>
        /// By column name (any case) or by ordinal.
        /// </summary>
        public Field this[object Index]
        {
            get
            {
                int i;
                if (Index is string name)
                {
                    i = owner.names.FindIndex(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
                    if (i < 0)
                        throw new IndexOutOfRangeException("Item cannot be found in the collection: " + name);
                }
                else
                    i = Convert.ToInt32(Index);
                if (owner.EOF)
                    throw new InvalidOperationException("Either BOF or EOF is True, or the current record has been deleted.");
                return new Field { Name = owner.names[i], Value = owner.rows[owner.position][i] };
            }
        }
    }

    public class Recordset
    {
        internal List<string> names = new List<string>();
        internal List<object[]> rows = new List<object[]>();
        internal int position;

        public Recordset()
        {
            Fields = new Fields { owner = this };
        }

        public object ActiveConnection { get; set; }

        public ObjectStateEnum State { get; private set; }

        public Fields Fields { get; }

        public bool EOF
        {
            get { return position >= rows.Count; }
        }

        public int RecordCount
        {
            // Always the count of rows read, unlike ADO, where a forward-only recordset can report
            // -1.
            get { return rows.Count; }
        }

        /// <summary>
        /// Runs the SQL on ActiveConnection. The first result set with columns is kept; a statement
        /// that returns none leaves the recordset closed, as in ADO.
        /// </summary>
        public void Open(string Source)
        {
            if (State != ObjectStateEnum.adStateClosed)
                throw new InvalidOperationException("Operation is not allowed when the object is open.");
            Fill((Connection)ActiveConnection, Source, null);
        }

        internal int Fill(Connection connection, string sql, object[] parameters)
        {
            names.Clear();
            rows.Clear();
            position = 0;
            using (var command = new NpgsqlCommand(Connection.Rewrite(sql), connection.npgsql))
            {
                if (parameters != null)
                    foreach (object p in parameters)
                        command.Parameters.Add(new NpgsqlParameter { Value = p ?? DBNull.Value });
                using (var reader = command.ExecuteReader())
                {
                    while (reader.FieldCount == 0 && reader.NextResult())
                    {
                    }
                    if (reader.FieldCount > 0)
                    {
                        for (int i = 0; i < reader.FieldCount; i++)
                            names.Add(reader.GetName(i));
                        while (reader.Read())
                        {
                            object[] row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            rows.Add(row);
                        }
                        State = ObjectStateEnum.adStateOpen;
                    }
                    while (reader.NextResult())
                    {
                    }
                    return reader.RecordsAffected;
                }
            }
        }

        public void MoveNext()
        {
            if (EOF)
                throw new InvalidOperationException("Either BOF or EOF is True, or the current record has been deleted.");
            position++;
        }

        public void Close()
        {
            if (State == ObjectStateEnum.adStateClosed)
                throw new InvalidOperationException("Operation is not allowed when the object is closed.");
            names.Clear();
            rows.Clear();
            position = 0;
            State = ObjectStateEnum.adStateClosed;
        }
    }

    /// <summary>
    /// A statement with ? markers whose values are handed to Execute, as in ADO.
    /// </summary>
    public class Command
    {
        public Connection ActiveConnection { get; set; }

        public string CommandText { get; set; }

        public Recordset Execute(out object RecordsAffected, ref object Parameters, int Options = -1)
        {
            // Options is not read in this stub; in ADO it tells the provider how to evaluate
            // CommandText.
            var sql = new StringBuilder();
            int n = 0;
            bool quoted = false;
            foreach (char ch in CommandText)
            {
                if (ch == '\'')
                    quoted = !quoted;
                if (ch == '?' && !quoted)
                    sql.Append('$').Append(++n);
                else
                    sql.Append(ch);
            }
            var rs = new Recordset { ActiveConnection = ActiveConnection };
            RecordsAffected = rs.Fill(ActiveConnection, sql.ToString(), Parameters as object[]);
            return rs;
        }
    }
}
