// Stand-in for the maker's ILVSLib.Datastores (not here, not served by any registry). SQL Server Compact does not
// run here: each database is still one file, kept on SQLite through Mono.Data.Sqlite, and ToSqlite turns the
// T-SQL that SQLite lacks into its equivalent.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace ILVSLib.Datastores
{
  public enum ConnectionType { DCCompactSQLServer }

  public class DatastoreSpecBase
  {
    public string Filename { get; set; }
  }

  public static class Datastores
  {
    public static Datastore CreateDatastore(string connStr, ConnectionType type)
    {
      return new CompactSQLServerDatastore(connStr);
    }
  }

  public class CompactSQLServerDatastore : Datastore
  {
    public CompactSQLServerDatastore(string connStr) : base(connStr)
    {
    }

    public static string PrepareConnectionString(string filename)
    {
      return "Data Source=" + filename;
    }
  }

  public class Datastore
  {
    private string m_ConnStr;

    public Datastore(string connStr)
    {
      m_ConnStr = connStr;
    }

    public void SetConnectionString(string connStr)
    {
      m_ConnStr = connStr;
    }

    // Creates the empty database file; opening a file that does not exist is an error, as with SQL Server Compact.
    public void CreateDB()
    {
      SqliteConnection.CreateFile(new SqliteConnectionStringBuilder(m_ConnStr).DataSource);
    }

    // SQLite keeps no schema tables to clear.
    public void ClearSchemaTables()
    {
    }

    // This stand-in begins no transaction, so the txn that callers hand on is always null and each call opens the file.
    private T Run<T>(string sql, object txn, Func<SqliteCommand, T> run)
    {
      using (var conn = new SqliteConnection(m_ConnStr + ";FailIfMissing=True"))
      {
        conn.Open();
        var result = default(T);
        foreach (var stmt in ToSqlite(sql))
          using (var cmd = new SqliteCommand(stmt, conn))
            result = run(cmd);
        return result;
      }
    }

    public DataTable CreateAndLoadDatatable(string name, string sql, object txn = null)
    {
      var tbl = new DataTable(name);
      Run(sql, txn, cmd => new SqliteDataAdapter(cmd).Fill(tbl));
      return tbl;
    }

    public void ExecScript(string sql, object txn)
    {
      Run(sql, txn, cmd => cmd.ExecuteNonQuery());
    }

    public void ExecScript(string sql, DataRow row, string tableName, object txn)
    {
      ExecScript(sql, txn);
    }

    private static IEnumerable<string> ScriptParts(string script, string separator)
    {
      return Regex.Split(script, @"^\s*" + Regex.Escape(separator) + @"\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase).Where(p => p.Trim() != "");
    }

    public void ExecMultipleScripts(string script, object txn = null)
    {
      foreach (var part in ScriptParts(script, "GO"))
        ExecScript(part, txn);
    }

    // The statement whose text, spaces removed and case ignored, starts with key.
    public string GetScriptPart(string script, string key, string separator)
    {
      return ScriptParts(script, separator).FirstOrDefault(p => Regex.Replace(p, @"\s", "").StartsWith(key, StringComparison.OrdinalIgnoreCase));
    }

    public bool TableExists(string table)
    {
      return Run(string.Format("Select count(*) From sqlite_master Where type = 'table' and name = '{0}' COLLATE NOCASE", table), null, cmd => (long)cmd.ExecuteScalar()) > 0;
    }

    public bool ColumnExists(string table, string column)
    {
      return Run(string.Format("Select count(*) From pragma_table_info('{0}') Where name = '{1}' COLLATE NOCASE", table, column), null, cmd => (long)cmd.ExecuteScalar()) > 0;
    }

    // The one place where T-SQL becomes SQLite: a constraint is a unique index, IDENTITY(1,1) numbers the rows
    // that exist and, by a trigger, those inserted later; NEWID(), GETDATE(), N'' and + on strings.
    private static IEnumerable<string> ToSqlite(string sql)
    {
      const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.Singleline;
      sql = Regex.Replace(sql, @"(?<![\w'])N'", "'");
      sql = Regex.Replace(sql, @"\+(?=\s*')|(?<='\s*)\+", "||");
      sql = Regex.Replace(sql, @"NEWID\(\)", "lower(hex(randomblob(4))||'-'||hex(randomblob(2))||'-'||hex(randomblob(2))||'-'||hex(randomblob(2))||'-'||hex(randomblob(6)))", I);
      sql = Regex.Replace(sql, @"GETDATE\(\)", "datetime('now','localtime')", I);
      var m = Regex.Match(sql, @"^\s*ALTER\s+TABLE\s+(\S+)\s+ADD\s+CONSTRAINT\s+(\S+)\s+(PRIMARY\s+KEY|UNIQUE)\s*(\(.*\))", I);
      if (m.Success)
        return new[] { string.Format("CREATE UNIQUE INDEX {0} ON {1} {2}", m.Groups[2], m.Groups[1], m.Groups[4]) };
      m = Regex.Match(sql, @"^\s*ALTER\s+TABLE\s+\S+\s+DROP\s+CONSTRAINT\s+(\S+)", I);
      if (m.Success)
        return new[] { "DROP INDEX " + m.Groups[1] };
      m = Regex.Match(sql, @"^\s*(?:CREATE|ALTER)\s+TABLE\s+\[?(\w+)\]?.*?\[?(\w+)\]?\s+\[?int\]?\s+IDENTITY\(1,1\)", I);
      if (!m.Success)
        return new[] { sql };
      string t = m.Groups[1].Value, c = m.Groups[2].Value;
      return new[] {
        Regex.Replace(sql, @"IDENTITY\(1,1\)", "DEFAULT 0", I),
        string.Format("Update [{0}] Set [{1}] = (Select count(*) From [{0}] o Where o.rowid <= [{0}].rowid)", t, c),
        string.Format("CREATE TRIGGER [{0}_{1}] AFTER INSERT ON [{0}] BEGIN Update [{0}] Set [{1}] = (Select max([{1}]) From [{0}]) + 1 Where rowid = new.rowid; END", t, c)
      };
    }
  }
}
