// Stand-in for the POS's data-layer assembly (payConnectDatalayer), which the POS loads this plug-in beside.
// The POS database (SQL Server in the field) is a DataSet kept as <dbName>.xml beside this assembly;
// log lines go to <name>.log beside it.
using System;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;

namespace payConnectDatalayer
{
    public class payConnectDatalayer
    {
        public string baseDbName;

        public payConnectDatalayer(string productName, bool isClientOffline)
        {
            baseDbName = productName;
        }

        // Answers "select [TOP n] column from table [where condition]" with the column of the first matching row.
        public string getValueFromTbl(string query, string dbName, bool isClientOffline)
        {
            Match match = Regex.Match(query, @"^\s*select\s+(?:top\s+\d+\s+)?(\w+)\s+from\s+(\w+)(?:\s+where\s+(.+))?$", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                throw new ArgumentException("Unsupported query: " + query);
            }
            DataSet db = new DataSet();
            db.ReadXml(Path.Combine(Folder(), dbName + ".xml"));
            DataTable table = db.Tables[match.Groups[2].Value];
            if (table == null)
            {
                return "";
            }
            DataRow[] rows = table.Select(match.Groups[3].Success ? match.Groups[3].Value : "");
            return rows.Length == 0 ? "" : rows[0][match.Groups[1].Value].ToString();
        }

        internal static string Folder()
        {
            return Path.GetDirectoryName(typeof(payConnectDatalayer).Assembly.Location);
        }
    }

    public class clsLogs
    {
        private readonly string name;

        public clsLogs(string name)
        {
            this.name = name;
        }

        public void info(string msg)
        {
            File.AppendAllText(Path.Combine(payConnectDatalayer.Folder(), name + ".log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " INFO " + msg + Environment.NewLine);
        }
    }
}
