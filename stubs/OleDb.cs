// Stand-in for OLE DB with the Microsoft.ACE.OLEDB.12.0 provider, which Mono and Linux lack: it reads the sheet
// of "select * from [Name$]" from the workbook in "Data Source=" with ExcelDataReader, answering as ACE does with
// HDR=YES. Only the members the page and the stand-in SQL Server call.
using System;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using ExcelDataReader;

namespace System.Data.OleDb
{
    public class OleDbConnection : IDisposable
    {
        private string path;

        public OleDbConnection(string connectionString)
        {
            path = OleDbDataAdapter.DataSource(connectionString);
        }

        public void Open()
        {
            // Open only checks that the file can be read, where the real class opens it through
            // the provider.
            File.OpenRead(path).Dispose();
        }

        /// <summary>
        /// Close and Dispose do nothing, unlike the real class.
        /// </summary>
        public void Close() { }

        public void Dispose() { }
    }

    public class OleDbDataAdapter
    {
        private string sheet, path;

        public OleDbDataAdapter(string selectCommandText, string connectionString)
        {
            // Only the sheet name is taken from the query; column lists, where clauses and all
            // other SQL are ignored, though the real adapter would run them.
            sheet = Regex.Match(selectCommandText, @"from\s*\[(.*)\$\]", RegexOptions.IgnoreCase).Groups[1].Value;
            path = DataSource(connectionString);
        }

        //Windows 路径中的 \ 是目录分隔符
        internal static string DataSource(string connectionString)
        {
            return Regex.Match(connectionString, "Data Source=([^;]*)", RegexOptions.IgnoreCase).Groups[1].Value.Replace('\\', '/');
        }

        public int Fill(DataTable dataTable)
        {
            using (FileStream stream = File.OpenRead(path))
            using (IExcelDataReader reader = ExcelReaderFactory.CreateReader(stream))
            {
                while (!string.Equals(reader.Name, sheet, StringComparison.OrdinalIgnoreCase))
                {
                    if (!reader.NextResult())
                        throw new InvalidOperationException("'" + sheet + "$' is not a valid name.");
                }
                if (!reader.Read())
                    return 0;
                //第一行为字段名
                object[] names = Row(reader);
                var rows = new System.Collections.Generic.List<object[]>();
                while (reader.Read())
                {
                    rows.Add(Row(reader));
                }
                for (int i = 0; i < names.Length; i++)
                {
                    Type type = typeof(string);
                    if (rows.Exists(r => r[i] != null))
                    {
                        if (rows.TrueForAll(r => r[i] == null || r[i] is double))
                            type = typeof(double);
                        else if (rows.TrueForAll(r => r[i] == null || r[i] is DateTime))
                            type = typeof(DateTime);
                    }
                    string name = Convert.ToString(names[i]);
                    dataTable.Columns.Add(name == "" ? "F" + (i + 1) : name, type);
                }
                foreach (object[] row in rows)
                {
                    for (int i = 0; i < row.Length; i++)
                        row[i] = row[i] == null ? DBNull.Value : dataTable.Columns[i].DataType == typeof(string) ? Convert.ToString(row[i]) : row[i];
                    dataTable.Rows.Add(row);
                }
                return rows.Count;
            }
        }

        private static object[] Row(IExcelDataReader reader)
        {
            object[] row = new object[reader.FieldCount];
            for (int i = 0; i < row.Length; i++)
                row[i] = reader.GetValue(i);
            return row;
        }
    }
}
