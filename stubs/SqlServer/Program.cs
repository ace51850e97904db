// Stand-in for SQL Server, which no package serves here: a TDS server on 127.0.0.1 (port: first argument), tables
// in memory, running just what the page sends (createsqltable, SqlBulkCopy, Button1_Click's batch, read through
// stubs/OleDb.cs) and select * from T. Anything else, or an unknown table, gets a TDS error.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

class Column
{
    public string Name;
    public byte Type, Precision, Scale;
    public int Size;
}

class Table
{
    public List<Column> Columns = new List<Column>();
    public List<object[]> Rows = new List<object[]>();
}

class Program
{
    /// <summary>
    /// Tables live only in this process's memory, are shared by every connection, and are lost when
    /// it exits.
    /// </summary>
    static readonly Dictionary<string, Table> tables = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
    //Chinese_PRC_CI_AS：LCID 0x0804，代码页 936
    static readonly byte[] collation = { 0x04, 0x08, 0xD0, 0x00, 0x00 };
    static readonly Encoding gbk = Encoding.GetEncoding(936);
    static readonly DateTime baseDate = new DateTime(1900, 1, 1);
    const RegexOptions opts = RegexOptions.IgnoreCase | RegexOptions.Singleline;

    static void Main(string[] args)
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    static void Serve(TcpClient client)
    {
        using (client)
        {
            Stream stream = client.GetStream();
            BinaryReader reader = new BinaryReader(stream);
            Table bulk = null;
            byte type;
            byte[] message;
            while ((message = ReadMessage(reader, out type)) != null)
            {
                MemoryStream ms = new MemoryStream();
                BinaryWriter w = new BinaryWriter(ms);
                if (type == 0x12) //PRELOGIN：版本，不加密
                    w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 2 });
                else if (type == 0x10) //LOGIN7：LOGINACK，TDS 7.4
                {
                    // LOGINACK is sent for any login, without the user name or password check SQL
                    // Server makes.
                    w.Write(new byte[] { 0xAD, 14, 0, 1, 0x74, 0, 0, 4 });
                    WriteText(w, "sa");
                    w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
                    Done(w, 0, 0);
                }
                else if (type == 0x06) //ATTENTION：SqlClient 等待确认
                    Done(w, 0x20, 0);
                else
                {
                    try
                    {
                        lock (tables)
                        {
                            if (type == 0x01) //SQL 批处理，先跳过 ALL_HEADERS
                                bulk = Execute(w, Encoding.Unicode.GetString(message).Substring(BitConverter.ToInt32(message, 0) / 2));
                            else if (type == 0x07)
                                BulkLoad(w, new BinaryReader(new MemoryStream(message)), bulk);
                            else
                                throw new NotSupportedException("Unsupported TDS message type " + type + ".");
                        }
                    }
                    catch (Exception e)
                    {
                        ms.SetLength(0);
                        WriteError(w, e.Message);
                    }
                }
                Send(stream, ms.ToArray());
            }
        }
    }

    static byte[] ReadMessage(BinaryReader reader, out byte type)
    {
        MemoryStream ms = new MemoryStream();
        byte[] header;
        type = 0;
        do
        {
            header = reader.ReadBytes(8);
            if (header.Length < 8)
                return null;
            byte[] data = reader.ReadBytes((header[2] << 8 | header[3]) - 8);
            ms.Write(data, 0, data.Length);
        } while ((header[1] & 1) == 0);
        type = header[0];
        return ms.ToArray();
    }

    static void Send(Stream stream, byte[] data)
    {
        //每个包最多 4096 字节，最后一个包的状态为 1
        for (int at = 0, id = 1; at == 0 || at < data.Length; id++)
        {
            int n = Math.Min(4088, data.Length - at);
            stream.Write(new byte[] { 4, (byte)(at + n == data.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id, 0 }, 0, 8);
            stream.Write(data, at, n);
            at += n;
        }
    }

    //执行一个批处理，返回 insert bulk 的目标表
    static Table Execute(BinaryWriter w, string sql)
    {
        Match m;
        if ((m = Regex.Match(sql, @"^IF NOT EXISTS \(.*?\)\)\s*BEGIN create table ([^\s(]+)\s*\((.*)\)\s*END$", opts)).Success)
        {
            // Only the table name is tested; the IF NOT EXISTS condition itself is never
            // evaluated.
            if (!tables.ContainsKey(Name(m.Groups[1].Value)))
            {
                Table table = new Table();
                foreach (Match c in Regex.Matches(m.Groups[2].Value, @"\[((?:[^\]]|\]\])*)\]\s+(\w+(?:\(\d+(?:,\d+)?\))?)"))
                {
                    string name = c.Groups[1].Value.Replace("]]", "]");
                    if (name.Length > 128)
                        throw new Exception("The identifier that starts with '" + name.Substring(0, 128) + "' is too long. Maximum length is 128.");
                    table.Columns.Add(ParseType(name, c.Groups[2].Value));
                }
                tables[Name(m.Groups[1].Value)] = table;
            }
            Done(w, 0, 0);
        }
        else if ((m = Regex.Match(sql, @"^select @@trancount; SET FMTONLY ON select \* from (.+?) SET FMTONLY OFF", opts)).Success)
        {
            //SqlBulkCopy 读三个结果：@@trancount，表的列，每列的排序规则
            Table table = Find(m.Groups[1].Value);
            // @@trancount is always reported as 0; no transactions are kept.
            WriteResult(w, new[] { ParseType("", "int") }, new[] { new object[] { 0 } }, 0x11);
            WriteResult(w, table.Columns, new object[0][], 0x01);
            Column[] info = { ParseType("colid", "int"), ParseType("name", "nvarchar(128)"), ParseType("tds_collation", "varbinary(5)"), ParseType("collation", "nvarchar(128)") };
            // Every varchar and nvarchar column reports Chinese_PRC_CI_AS, because collations
            // declared in create table are not kept.
            WriteResult(w, info, table.Columns.Select((c, i) => c.Type == 0xA7 || c.Type == 0xE7
                ? new object[] { i + 1, c.Name, collation, "Chinese_PRC_CI_AS" } : new object[] { i + 1, c.Name, null, null }).ToList(), 0x10);
        }
        else if ((m = Regex.Match(sql, @"^insert bulk (\S+) \(", opts)).Success)
        {
            Done(w, 0, 0);
            return Find(m.Groups[1].Value);
        }
        else if ((m = Regex.Match(sql, @"^select \* from (\S+)\s*$", opts)).Success)
        {
            Table table = Find(m.Groups[1].Value);
            WriteResult(w, table.Columns, table.Rows, 0x10);
        }
        else if ((m = Regex.Match(sql, @"Name like '(.*?)' and\s+Name not like '(.*?)'.*select \* into (\S+) from OPENROWSET\('[^']*',\s*'[^']*DATABASE=((?:[^']|'')*)',\s*(\w+)\$\)\s*$", opts)).Success)
        {
            // From this batch only the drop patterns, target name, workbook path and sheet are
            // taken, and the rest of its statements are not run. The workbook is read through this
            // program's OleDbDataAdapter, not through the provider that OPENROWSET names.
            foreach (string name in tables.Keys.Where(n => Like(n, m.Groups[1].Value) && !Like(n, m.Groups[2].Value)).ToList())
                tables.Remove(name);
            DataTable dt = new DataTable();
            new OleDbDataAdapter("select * from [" + m.Groups[5].Value + "$]", "Data Source=" + m.Groups[4].Value.Replace("''", "'")).Fill(dt);
            Table table = new Table();
            foreach (DataColumn c in dt.Columns)
                table.Columns.Add(ParseType(c.ColumnName, c.DataType == typeof(double) ? "float" : c.DataType == typeof(DateTime) ? "datetime" : "nvarchar(255)"));
            foreach (DataRow row in dt.Rows)
                table.Rows.Add(row.ItemArray.Select(v => v == DBNull.Value ? null : v).ToArray());
            tables[Name(m.Groups[3].Value)] = table;
            Done(w, 0x10, table.Rows.Count);
        }
        else
            throw new NotSupportedException("The stand-in SQL Server does not run this statement: " + sql);
        return null;
    }

    //insert bulk 之后的数据：COLMETADATA，若干 ROW，DONE
    static void BulkLoad(BinaryWriter w, BinaryReader r, Table table)
    {
        List<Column> columns = new List<Column>();
        int count = 0;
        for (byte token = r.ReadByte(); token != 0xFD; token = r.ReadByte())
        {
            if (token == 0x81)
            {
                for (int n = r.ReadUInt16(); n > 0; n--)
                {
                    r.ReadBytes(6);
                    Column c = new Column { Type = r.ReadByte() };
                    if (c.Type == 0x6C) //SqlClient 把 decimal 写成 NUMERICN
                        c.Type = 0x6A;
                    c.Size = c.Type >= 0xA5 ? r.ReadUInt16() : r.ReadByte();
                    if (c.Type == 0x6A)
                        c.Scale = r.ReadBytes(2)[1];
                    else if (c.Type > 0xA5)
                        r.ReadBytes(5);
                    c.Name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                    columns.Add(c);
                }
            }
            else if (token == 0xD1)
            {
                object[] row = new object[table.Columns.Count];
                foreach (Column c in columns)
                    row[table.Columns.FindIndex(t => t.Name == c.Name)] = ReadValue(r, c);
                table.Rows.Add(row);
                count++;
            }
            else
                throw new NotSupportedException("Unsupported bulk load token " + token + ".");
        }
        Done(w, 0x10, count);
    }

    /// <summary>
    /// Drops everything up to the last dot and strips the brackets, so dbo.T and x.T are one table,
    /// whereas SQL Server keeps schemas apart.
    /// </summary>
    static string Name(string name)
    {
        return name.Split('.').Last().Trim('[', ']');
    }

    static Table Find(string name)
    {
        Table table;
        if (!tables.TryGetValue(Name(name), out table))
            throw new Exception("Invalid object name '" + Name(name) + "'.");
        return table;
    }

    //T-SQL LIKE：% 任意个字符，_ 一个字符
    static bool Like(string value, string pattern)
    {
        return Regex.IsMatch(value, "^" + Regex.Escape(pattern).Replace("%", ".*").Replace("_", ".") + "$", opts);
    }

    static Column ParseType(string name, string type)
    {
        Match m = Regex.Match(type.ToLower(), @"^(\w+)(?:\((\d+)(?:,(\d+))?\))?$");
        int size = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0;
        Column c = new Column { Name = name, Size = size };
        switch (m.Groups[1].Value)
        {
            case "int": c.Type = 0x26; c.Size = 4; break;
            case "float": c.Type = 0x6D; c.Size = 8; break;
            case "datetime": c.Type = 0x6F; c.Size = 8; break;
            case "decimal": c.Type = 0x6A; c.Size = 17; c.Precision = (byte)size; c.Scale = byte.Parse("0" + m.Groups[3].Value); break;
            case "varchar": c.Type = 0xA7; break;
            case "nvarchar": c.Type = 0xE7; c.Size = size * 2; break;
            case "varbinary": c.Type = 0xA5; break;
            default: throw new NotSupportedException("Column type " + type + " is not supported.");
        }
        return c;
    }

    static object ReadValue(BinaryReader r, Column c)
    {
        int length = c.Type >= 0xA5 ? r.ReadUInt16() : r.ReadByte();
        if (length == 0 && c.Type < 0xA5 || length == 0xFFFF)
            return null;
        byte[] b = r.ReadBytes(length);
        switch (c.Type)
        {
            case 0x26: return BitConverter.ToInt32(b, 0);
            case 0x6D: return BitConverter.ToDouble(b, 0);
            case 0x6F: return baseDate.AddDays(BitConverter.ToInt32(b, 0)).AddTicks(BitConverter.ToUInt32(b, 4) * 100000L / 3);
            case 0x6A: //符号，然后是小端的整数
                Array.Resize(ref b, 17);
                return new decimal(BitConverter.ToInt32(b, 1), BitConverter.ToInt32(b, 5), BitConverter.ToInt32(b, 9), b[0] == 0, c.Scale);
            case 0xA7: return gbk.GetString(b);
            case 0xE7: return Encoding.Unicode.GetString(b);
            default: return b;
        }
    }

    static void WriteResult(BinaryWriter w, IList<Column> columns, IList<object[]> rows, ushort status)
    {
        w.Write((byte)0x81);
        w.Write((ushort)columns.Count);
        foreach (Column c in columns)
        {
            w.Write(0);
            w.Write((ushort)0x0009);
            w.Write(c.Type);
            if (c.Type >= 0xA5)
                w.Write((ushort)c.Size);
            else
                w.Write((byte)c.Size);
            if (c.Type == 0x6A)
                w.Write(new[] { c.Precision, c.Scale });
            else if (c.Type > 0xA5)
                w.Write(collation);
            WriteText(w, c.Name);
        }
        foreach (object[] row in rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < columns.Count; i++)
                WriteValue(w, columns[i], row[i]);
        }
        Done(w, status, rows.Count);
    }

    static void WriteValue(BinaryWriter w, Column c, object v)
    {
        byte[] b;
        switch (v == null ? 0 : c.Type)
        {
            case 0: b = null; break;
            case 0x26: b = BitConverter.GetBytes(Convert.ToInt32(v)); break;
            case 0x6D: b = BitConverter.GetBytes(Convert.ToDouble(v)); break;
            case 0x6F:
                DateTime d = Convert.ToDateTime(v);
                b = BitConverter.GetBytes((d.Date - baseDate).Days).Concat(BitConverter.GetBytes((uint)Math.Round(d.TimeOfDay.Ticks * 3 / 100000.0))).ToArray();
                break;
            case 0x6A:
                decimal value = Math.Round(Convert.ToDecimal(v), c.Scale);
                int[] bits = decimal.GetBits(decimal.Truncate(Math.Abs(value) * (decimal)Math.Pow(10, c.Scale)));
                b = new[] { (byte)(value < 0 ? 0 : 1) }.Concat(bits.Take(3).SelectMany(BitConverter.GetBytes)).Concat(new byte[4]).ToArray();
                break;
            case 0xA7: b = gbk.GetBytes(Convert.ToString(v)); break;
            case 0xE7: b = Encoding.Unicode.GetBytes(Convert.ToString(v)); break;
            default: b = (byte[])v; break;
        }
        if (c.Type >= 0xA5)
            w.Write((ushort)(b == null ? 0xFFFF : b.Length));
        else
            w.Write((byte)(b == null ? 0 : b.Length));
        if (b != null)
            w.Write(b);
    }

    static void WriteText(BinaryWriter w, string s)
    {
        w.Write((byte)s.Length);
        w.Write(Encoding.Unicode.GetBytes(s));
    }

    //ERROR 之后是状态为出错的 DONE，SqlClient 把它报为 SqlException
    static void WriteError(BinaryWriter w, string message)
    {
        w.Write((byte)0xAA);
        w.Write((ushort)(14 + message.Length * 2));
        // Every error has number 50000, state 1 and class 16, where SQL Server gives each error
        // its own number.
        w.Write(50000);
        w.Write((byte)1);
        w.Write((byte)16);
        w.Write((ushort)message.Length);
        w.Write(Encoding.Unicode.GetBytes(message));
        w.Write((ushort)0);
        w.Write(0);
        Done(w, 0x02, 0);
    }

    static void Done(BinaryWriter w, ushort status, long count)
    {
        w.Write((byte)0xFD);
        w.Write(status);
        w.Write((ushort)0);
        w.Write(count);
    }
}
