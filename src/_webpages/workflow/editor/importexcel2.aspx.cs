/*
 * Imports an uploaded .xls or .xlsx workbook into a new SQL Server table and tells the parent
 * browser window the table's name. Each of the three handlers follows the same path: check that a
 * file was posted, name it with a timestamp, purge old uploads, check the extension, and save it
 * under Files/Excel. Button1_Click then has SQL Server read the sheet through OPENROWSET.
 * uploadExcel and uploadExcel1 instead read Sheet1 into a DataTable with GetList and pass it to
 * createsqltable, which creates the table and bulk-copies the rows. Results and errors go back to
 * the client as startup scripts that call $.MessageBox, stepNext and
 * window.parent.onImportExcelSuccess.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.IO;
using System.Data.OleDb;
using System.Data;
using System.Configuration;
using System.Data.SqlClient;

public class Base_FileUpload_ImportExcel : System.Web.UI.Page
{
    protected FileUpload FileUpload1;
    protected Button Button1;
    protected HtmlForm form1;

    protected void Page_Load(object sender, EventArgs e)
    {

    }

    /// <summary>
    /// Imports the upload in one batch on the database server, after dropping import tables left
    /// from earlier days.
    /// </summary>
    protected void Button1_Click(object sender, EventArgs e)
    {
        if (FileUpload1.HasFile)
        {
            // The stamp is fourteen digits of date and time, an underscore and four digits of
            // fractional seconds. It makes the saved file name unique and becomes the suffix of
            // the result table's name.
            string filetime = DateTime.Now.ToString("yyyyMMddHHmmss_ffff", System.Globalization.DateTimeFormatInfo.InvariantInfo);
            string filename = filetime + FileUpload1.FileName;
            string savepath = Server.MapPath("Files/Excel");
            if (!Directory.Exists(savepath))
            {
                Directory.CreateDirectory(savepath);
            }
            try
            {
                DirectoryInfo folder = new DirectoryInfo(savepath);
                // Each upload sweeps the folder first, so files left behind by failed imports are
                // removed on a later request. TimeSpan.Days counts whole days, so a file is
                // deleted only once it is at least 24 hours old.
                foreach (FileInfo file in folder.GetFiles())  //删除创建时间超过1天的文件
                {
                    DateTime t = file.CreationTime;
                    TimeSpan s = DateTime.Now - t;
                    if (s.Days >= 1)
                    {
                        file.Delete();
                    }
                }


                // ToLower makes the check case-insensitive, so "Book.XLSX" passes. A name with no
                // extension gives an empty string and is rejected.
                string extension = Path.GetExtension(FileUpload1.FileName).ToLower();
                String[] allowedExtensions = { ".xls", ".xlsx" };
                int ifexits = 0;
                for (int i = 0; i < allowedExtensions.Length; i++)
                {
                    if (extension == allowedExtensions[i])
                    {
                        ifexits += 1;
                        break;
                    }
                }
                if (ifexits == 0)
                {
                    this.ClientScript.RegisterStartupScript(this.GetType(), "", "<script>$.MessageBox(\"文件格式不正确！\");stepNext(1);</script>");
                    return;
                }
                FileUpload1.SaveAs(savepath + "//" + filename);

                // The folder path from MapPath has no trailing separator, so one is added before
                // the file name.
                string filepath = savepath + "\\" + filename;
                string ProviderName = "Microsoft.ACE.OLEDB.12.0";
                string DataString = "Excel 12.0";
                string today = DateTime.Now.ToString("yyyyMMdd", System.Globalization.DateTimeFormatInfo.InvariantInfo);
                //无头，字段名为 column0 column1 column2等;HDR=YES 第一行为字段名

                string cmdText = string.Format("declare @tname varchar(max) set @tname='' select @tname=@tname + Name + ',' from sysobjects where xtype='U' and  Name like 'tmpExcel_%' and Name not like 'tmpExcel_{0}%' if(len(@tname)>0)begin select @tname='drop table ' + left(@tname,len(@tname)-1) exec(@tname) end select * into tmpExcel_" + filetime + " from OPENROWSET('{1}','{2};HDR=YES;DATABASE={3}',sheet1$)", today, ProviderName, DataString, filepath.Replace("'", "''"));

                string connStr = ConfigurationManager.ConnectionStrings["SysBase"].ConnectionString;
                sysBaseDAL.common.sqlHelper sqlHelper = new sysBaseDAL.common.sqlHelper(connStr);
                try
                {
                    // The OPENROWSET path is resolved on the database server, so the file must be
                    // reachable from there at this point. The local copy is deleted only
                    // afterwards.
                    sqlHelper.commExec(cmdText);
                    try
                    {
                        // A failed delete is ignored. The purge at the start of a later upload
                        // removes the file once it is a day old.
                        System.IO.File.Delete(savepath + "//" + filename);
                    }
                    catch
                    { }
                    string userParam = (Request.QueryString["userParam"] == null ? "" : Request.QueryString["userParam"]);
                    // Passes the new table name and the caller's userParam query value to the
                    // parent window. userParam is JavaScript-encoded because it comes from the
                    // request.
                    this.ClientScript.RegisterStartupScript(this.GetType(), "", "<script>stepNext(2);if(window.parent.onImportExcelSuccess){window.parent.onImportExcelSuccess('tmpExcel_" + filetime + "','" + HttpUtility.JavaScriptStringEncode(userParam) + "');}</script>");
                }
                catch (Exception err)
                {
                    // Line breaks are flattened to spaces so the message fits on one script line,
                    // and double quotes become single quotes before encoding.
                    string msg = err.Message.Replace("\r\n", " ").Replace("\n", " ").Replace("\"", "'");
                    this.ClientScript.RegisterStartupScript(this.GetType(), "", "<script>$.MessageBox(\"导入数据库时出错：" + HttpUtility.JavaScriptStringEncode(msg) + "\");stepNext(1);</script>");
                }
            }
            catch (Exception err)
            {
                string msg = err.Message.Replace("\r\n", " ").Replace("\n", " ");
                this.ClientScript.RegisterStartupScript(this.GetType(), "", "<script>$.MessageBox(\"上传文件时出错：" + msg + "\");stepNext(1);</script>");
            }
        }
        else
        {
            this.ClientScript.RegisterStartupScript(this.GetType(), "", "<script>$.MessageBox('请选择文件');stepNext(1);</script>");
        }
    }

    /// <summary>
    /// Same upload steps as Button1_Click, but the workbook is read on the web server and the table
    /// is named with the tmpExcel1_ prefix. No earlier tables are dropped.
    /// </summary>
    protected void uploadExcel(object sender, EventArgs e)
    {
        if (FileUpload1.HasFile)
        {
            string filetime = DateTime.Now.ToString("yyyyMMddHHmmss_ffff", System.Globalization.DateTimeFormatInfo.InvariantInfo);
            string filename = filetime + FileUpload1.FileName;
            string savepath = Server.MapPath("Files/Excel");
            if (!Directory.Exists(savepath))
            {
                Directory.CreateDirectory(savepath);
            }
            try
            {
                DirectoryInfo folder = new DirectoryInfo(savepath);
                foreach (FileInfo file in folder.GetFiles())  //删除创建时间超过1天的文件
                {
                    DateTime t = file.CreationTime;
                    TimeSpan s = DateTime.Now - t;
                    if (s.Days >= 1)
                    {
                        file.Delete();
                    }
                }


                string extension = Path.GetExtension(FileUpload1.FileName).ToLower();
                String[] allowedExtensions = { ".xls", ".xlsx" };
                int ifexits = 0;
                for (int i = 0; i < allowedExtensions.Length; i++)
                {
                    if (extension == allowedExtensions[i])
                    {
                        ifexits += 1;
                        break;
                    }
                }
                if (ifexits == 0)
                {
                    this.ClientScript.RegisterStartupScript(this.GetType(), "", "<script>$.MessageBox(\"文件格式不正确！\");stepNext(1);</script>");
                    return;
                }

                FileUpload1.SaveAs(savepath + "//" + filename);

            
                string filepath = savepath + "\\" + filename;

                // Throws if the sheet cannot be read. The exception goes to the outer catch and is
                // reported as an upload error.
                DataTable dtSelect = GetList(filepath,"Sheet1"); //执行


                
                // GetList returns null only for an empty sheet name, so with "Sheet1" this branch
                // always runs.
                if (dtSelect != null)
                {
                    try
                    {

                        // Creates the table and copies every row. An exception from either step
                        // lands in the catch below, and the saved file is then left for the timed
                        // purge.
                        createsqltable(dtSelect, "tmpExcel1_" + filetime);
                       

                        try
                        {
                            System.IO.File.Delete(savepath + "//" + filename);
                        }
                        catch
                        { }
                        string userParam = (Request.QueryString["userParam"] == null ? "" : Request.QueryString["userParam"]);
                        this.ClientScript.RegisterStartupScript(this.GetType(), "", "<script>stepNext(2);if(window.parent.onImportExcelSuccess){window.parent.onImportExcelSuccess('tmpExcel1_" + filetime + "','" + HttpUtility.JavaScriptStringEncode(userParam) + "');}</script>");
                    }
                    catch (Exception err)
                    {
                        string msg = err.Message.Replace("\r\n", " ").Replace("\n", " ");
                        this.ClientScript.RegisterStartupScript(this.GetType(), "", "<script>$.MessageBox(\"插入到数据库发生错误：" + HttpUtility.JavaScriptStringEncode(msg) + "\");stepNext(1);</script>");
                    }

                }
            }
            catch (Exception err)
            {
                string msg = err.Message.Replace("\r\n", " ").Replace("\n", " ");
                this.ClientScript.RegisterStartupScript(this.GetType(), "", "<script>$.MessageBox(\"上传文件时出错：" + msg + "\");stepNext(1);</script>");
            }
        }
        else
        {
            this.ClientScript.RegisterStartupScript(this.GetType(), "", "<script>$.MessageBox('请选择文件');stepNext(1);</script>");
        }
    }

    /// <summary>
    /// 导入Excel文件到临时表，并记录导入日志
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    protected void uploadExcel1(object sender, EventArgs e)
    {
        // Differs from uploadExcel by writing progress lines to a log and by never calling
        // stepNext in its client scripts.
        if (FileUpload1.HasFile)
        {
            string filetime = DateTime.Now.ToString("yyyyMMddHHmmss_ffff", System.Globalization.DateTimeFormatInfo.InvariantInfo);
            string filename = filetime + FileUpload1.FileName;
            string savepath = Server.MapPath("Files/Excel");
            if (!Directory.Exists(savepath))
            {
                Directory.CreateDirectory(savepath);
            }
            try
            {
                DirectoryInfo folder = new DirectoryInfo(savepath);
                foreach (FileInfo file in folder.GetFiles())  //删除创建时间超过1天的文件
                {
                    DateTime t = file.CreationTime;
                    TimeSpan s = DateTime.Now - t;
                    if (s.Days >= 1)
                    {
                        file.Delete();
                    }
                }


                string extension = Path.GetExtension(FileUpload1.FileName).ToLower();
                String[] allowedExtensions = { ".xls", ".xlsx" };
                int ifexits = 0;
                for (int i = 0; i < allowedExtensions.Length; i++)
                {
                    if (extension == allowedExtensions[i])
                    {
                        ifexits += 1;
                        break;
                    }
                }
                if (ifexits == 0)
                {
                    this.ClientScript.RegisterStartupScript(this.GetType(), "", "<script>$.MessageBox(\"文件格式不正确！\");</script>");
                    return;
                }
                FileUpload1.SaveAs(savepath + "//" + filename);

                // The log prefix and path are static settings on LogManager. They are set before
                // the first WriteLog here and stay set for the later WriteLog calls inside
                // createsqltable.
                sysBaseBll.LogManager.LogFielPrefix = "import_excel";
                sysBaseBll.LogManager.LogPath = string.Empty;
                sysBaseBll.LogManager.WriteLog(sysBaseBll.LogFile.Log, "开始记录");
                string filepath = savepath + "\\" + filename;
                sysBaseBll.LogManager.WriteLog(sysBaseBll.LogFile.Log, "文件名 " + filepath);

                DataTable dtSelect = GetList(filepath, "Sheet1"); //执行



                sysBaseBll.LogManager.WriteLog(sysBaseBll.LogFile.Log, "生成datatable成功");
                if (dtSelect != null)
                {
                    try
                    {
                        sysBaseBll.LogManager.WriteLog(sysBaseBll.LogFile.Log, "开始创建数据表：");
                        createsqltable(dtSelect, "tmpExcel1_" + filetime);

                        try
                        {
                            System.IO.File.Delete(savepath + "//" + filename);
                        }
                        catch
                        { }
                        string userParam = (Request.QueryString["userParam"] == null ? "" : Request.QueryString["userParam"]);
                        this.ClientScript.RegisterStartupScript(this.GetType(), "", "<script>if(window.parent.onImportExcelSuccess){window.parent.onImportExcelSuccess('tmpExcel1_" + filetime + "','" + HttpUtility.JavaScriptStringEncode(userParam) + "');}</script>");
                    }
                    catch (Exception err)
                    {
                        string msg = err.Message.Replace("\r\n", " ").Replace("\n", " ");
                        this.ClientScript.RegisterStartupScript(this.GetType(), "", "<script>$.MessageBox(\"插入到数据库发生错误：" + HttpUtility.JavaScriptStringEncode(msg) + "\");</script>");
                    }

                }
            }
            catch (Exception err)
            {
                string msg = err.Message.Replace("\r\n", " ").Replace("\n", " ");
                this.ClientScript.RegisterStartupScript(this.GetType(), "", "<script>$.MessageBox(\"上传文件时出错：" + msg + "\");</script>");
            }
        }
        else
        {
            this.ClientScript.RegisterStartupScript(this.GetType(), "", "<script>$.MessageBox('请选择文件');</script>");
        }
    }

    /// <summary>
    /// Reads every row of one worksheet into a DataTable. An empty sheet name returns null.
    /// </summary>
    private DataTable GetList(string FilePath, string workSheetName)
    {


        // The connection string sets no HDR, so the ACE provider uses its default and treats the
        // first row as column names.
        string ConnectionString = string.Format("Provider=Microsoft.ACE.OLEDB.12.0;Data Source={0};Extended Properties=Excel 12.0", FilePath);

        string sql_select = String.Empty;
        if (workSheetName != "")
        {
            // Brackets and the trailing $ name the worksheet as a table in Excel OLE DB syntax,
            // for example [Sheet1$].
            sql_select = "select  * from [" + workSheetName + "$]";
            try
            {
                OleDbConnection conn = new OleDbConnection(ConnectionString);
                conn.Open();

                // Because the adapter is built from the connection string, Fill opens and closes a
                // connection of its own.
                OleDbDataAdapter adapter = new OleDbDataAdapter(sql_select, ConnectionString);

                DataTable dt = new DataTable();

                adapter.Fill(dt);
                conn.Close();
                conn.Dispose();
                return dt;
            }
            catch (Exception)
            {
                // Rethrowing with a bare throw keeps the original stack trace for the caller.
                throw;
            }
        }
        else
        {
            return null;
        }
    }


    /// <summary>
    /// Builds and runs a CREATE TABLE whose columns mirror the DataTable, then bulk-copies the rows
    /// into it. Example: columns Name (String) and Qty (Double) give "create table T([Name]
    /// varchar(8000),[Qty] decimal(18,6))".
    /// </summary>
    private void createsqltable(DataTable dt, string tablename)
    {
        string connStr = ConfigurationManager.ConnectionStrings["SysBase"].ConnectionString;


        string sql = "";
        // The existence guard means a second call with the same table name skips creation and only
        // appends rows.
        sql += "IF NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[" + tablename + "]') AND type in (N'U'))";
        sql += "BEGIN ";
        sql += "create table " + tablename;
        sql += "(";

        for (int i = 0; i < dt.Columns.Count; i++)
        {
            if (i != dt.Columns.Count - 1)
            {
                // A closing bracket inside a column name is doubled so the bracketed identifier
                // stays valid. "a]b" becomes [a]]b].
                sql += "[" + dt.Columns[i].ColumnName.Replace("]", "]]") + "] " + GetTableColumnType(dt.Columns[i].DataType) + ",";
            }
            else
            {
                // The last column gets no trailing comma, so the column list closes cleanly at ")
                // ".
                sql += "[" + dt.Columns[i].ColumnName.Replace("]", "]]") + "] " + GetTableColumnType(dt.Columns[i].DataType);
            }
        }
        sql += ") ";
        sql += "END";
        InsertQuery(sql, connStr);

        sysBaseBll.LogManager.WriteLog(sysBaseBll.LogFile.Log, "创建数据库表成功");

        // This runs only after the CREATE batch has succeeded, because the bulk copy needs the
        // destination table to exist.
        CopyData(connStr, dt, tablename);

        sysBaseBll.LogManager.WriteLog(sysBaseBll.LogFile.Log, "复制数据表成功");
    }

    /// <summary>
    /// Runs one SQL batch that returns no rows, on a connection of its own. If ExecuteNonQuery
    /// throws, Close is skipped and the exception reaches createsqltable's caller.
    /// </summary>
    private void InsertQuery(string qry, String connection)
    {
        SqlConnection conn = new SqlConnection(connection);
        SqlCommand comm = new SqlCommand();
        comm.CommandType = CommandType.Text;
        comm.CommandText = qry;
        comm.Connection = conn;

        conn.Open();
        comm.ExecuteNonQuery();
        conn.Close();
    }

    /// <summary>
    /// With no ColumnMappings set, SqlBulkCopy matches source and destination columns by position.
    /// This lines up here because both come from the same DataTable column order.
    /// </summary>
    private static void CopyData(string connStr, DataTable dt, string tablename)
    {
        //如果出现一次插入报错的情况 则把SqlBulkCopyOptions.TableLock 去掉 再次试试看
        using (SqlBulkCopy bulkcopy = new SqlBulkCopy(connStr, System.Data.SqlClient.SqlBulkCopyOptions.TableLock))
        {
            // The table name is passed as given and is resolved in the connection's default
            // schema.
            bulkcopy.DestinationTableName = tablename;
            // Sends every row of the DataTable in one operation. The TableLock option holds a bulk
            // update lock on the table for the duration of the copy.
            bulkcopy.WriteToServer(dt);
        }

    }

    //实体数据库类型对应的列类型
    private string GetTableColumnType(Type type)
    {
        // Any type not listed below, such as Boolean, falls back to this varchar(8000) column.
        string dataType = "varchar(8000)";
        switch (type.ToString())
        {
            case "System.String": //字符串类型 
                dataType = "varchar(8000)";
                break;
            case "System.Int32":
            case "System.Int16":
                dataType = "int";
                break;
            // Int64 maps to float, so very large integers may lose precision in the table.
            case "System.Int64":
                dataType = "float";
                break;
            // Decimal and Double both map to decimal(18,6), which has six fractional digits and
            // twelve integer digits.
            case "System.Decimal":
            case "System.Double":
                dataType = "decimal(18,6)";
                break;
            case "System.DateTime":
                dataType = "datetime";
                break;
            default:
                break;
        }
        return dataType;
    }

}
