// Stand-in for System.Data.SqlClient: SQL Server can't run here, so these few members of its client
// hand the SQL to SQLite. The connection string names the company's SQLite file. Only the T-SQL that
// this project's SQL uses is rewritten: the (NOLOCK) hints, TOP n, GETDATE() and #temporary tables,
// which live as long as their connection. Columns come back as the .NET types SQL Server gives.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public class SqlConnection
    {
        internal SqliteConnection oLigacao;

        public SqlConnection(string connectionString)
        {
            ConnectionString = connectionString;
            // Sem pool: cada ligação tem as suas tabelas temporárias, como no SQL Server
            oLigacao = new SqliteConnection(new SqliteConnectionStringBuilder(connectionString) { Pooling = false }.ToString());
        }

        public string ConnectionString { get; }

        public void Open()
        {
            oLigacao.Open();
        }

        public void Close()
        {
            oLigacao.Close();
        }
    }

    public class SqlParameter
    {
        public SqlParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        public string ParameterName { get; set; }
        public object Value { get; set; }
    }

    public class SqlParameterCollection : List<SqlParameter>
    {
    }

    public class SqlCommand
    {
        public SqlCommand(string cmdText, SqlConnection connection)
        {
            CommandText = cmdText;
            Connection = connection;
        }

        public string CommandText { get; set; }
        public SqlConnection Connection { get; set; }
        public SqlParameterCollection Parameters { get; } = new SqlParameterCollection();

        public int ExecuteNonQuery()
        {
            using (SqliteCommand cmd = CriaComando())
            {
                return cmd.ExecuteNonQuery();
            }
        }

        internal SqliteCommand CriaComando()
        {
            SqliteCommand cmd = Connection.oLigacao.CreateCommand();
            cmd.CommandText = Traduz(CommandText);
            foreach (SqlParameter p in Parameters)
            {
                cmd.Parameters.AddWithValue(p.ParameterName, p.Value ?? DBNull.Value);
            }
            return cmd;
        }

        // Reescreve o T-SQL fora dos literais: as partes pares do texto partido por plicas
        static string Traduz(string sSql)
        {
            string sLimite = "";
            string[] partes = sSql.Split('\'');
            for (int i = 0; i < partes.Length; i += 2)
            {
                string p = Regex.Replace(partes[i], @"(WITH\s*)?\(\s*NOLOCK\s*\)", "", RegexOptions.IgnoreCase);
                p = Regex.Replace(p, @"GETDATE\(\)", "datetime('now','localtime')", RegexOptions.IgnoreCase);
                p = Regex.Replace(p, @"CREATE\s+TABLE\s+#", "CREATE TEMP TABLE #", RegexOptions.IgnoreCase);
                p = Regex.Replace(p, @"#(\w+)", "\"#$1\"");
                Match m = Regex.Match(p, @"\bTOP\s+(\d+)\s+", RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    p = p.Remove(m.Index, m.Length);
                    sLimite = " LIMIT " + m.Groups[1].Value;
                }
                partes[i] = p;
            }
            return string.Join("'", partes) + sLimite;
        }
    }

    public class SqlDataAdapter
    {
        SqlCommand oComando;

        public SqlDataAdapter(SqlCommand selectCommand)
        {
            oComando = selectCommand;
        }

        public int Fill(DataTable dataTable)
        {
            using (SqliteCommand cmd = oComando.CriaComando())
            using (SqliteDataReader r = cmd.ExecuteReader())
            {
                for (int i = 0; i < r.FieldCount; i++)
                {
                    dataTable.Columns.Add(r.GetName(i), TipoSqlServer(r.GetDataTypeName(i)));
                }
                int nLinhas = 0;
                while (r.Read())
                {
                    object[] valores = new object[r.FieldCount];
                    for (int i = 0; i < r.FieldCount; i++)
                    {
                        Type tipo = dataTable.Columns[i].DataType;
                        valores[i] = r.IsDBNull(i) ? DBNull.Value
                                   : tipo == typeof(object) ? r.GetValue(i)
                                   : Convert.ChangeType(r.GetValue(i), tipo, CultureInfo.InvariantCulture);
                    }
                    dataTable.Rows.Add(valores);
                    nLinhas++;
                }
                return nLinhas;
            }
        }

        // O tipo .NET que o SQL Server dá ao tipo declarado; colunas calculadas ficam como vêm
        static Type TipoSqlServer(string sTipo)
        {
            switch (sTipo.ToLowerInvariant())
            {
                case "int": return typeof(int);
                case "decimal": return typeof(decimal);
                case "real": return typeof(double);
                case "bit": return typeof(bool);
                case "integer": case "blob": return typeof(object);
                default: return typeof(string);
            }
        }
    }
}
