/*
 * Drives the import page through one shared Site fixture, posting each of the three buttons with
 * and without workbooks. It checks the script text that comes back, the tables read back through
 * Site.Query, and one log file. Button2 imports give varchar, decimal and datetime columns, while
 * Button1 goes through OPENROWSET and gives nvarchar, float and datetime.
 */
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using Xunit;

namespace sysBase.Tests;

public class ImportExcelTests : IClassFixture<Site>
{
    static readonly byte[] Workbook = Data("import.xlsx");
    static byte[] Data(string name) => File.ReadAllBytes(Path.Combine(Site.Root, "tests/data", name));
    readonly Site site;

    public ImportExcelTests(Site site)
    {
        this.site = site;
    }

    [Theory]
    [InlineData("Button1")]
    [InlineData("Button2")]
    [InlineData("Button3")]
    public void EachButton_ReportsNoFileOtherExtensionsAndNoSheet1(string button)
    {
        Assert.Contains("$.MessageBox('请选择文件')", site.Post(button));
        Assert.Contains("$.MessageBox(\"文件格式不正确！\")", site.Post(button, "a.txt", new byte[] { 1 }));
        // A workbook without the expected sheet makes the adapter's not-a-valid-name message
        // appear inside the page's script.
        Assert.Contains("is not a valid name.\");", site.Post(button, "other.xlsx", Data("other.xlsx")));
    }

    [Fact]
    public void UploadExcel_CopiesTheSheetIntoANewTable()
    {
        string html = site.Post("Button2", "import.xlsx", Workbook, "?userParam=p'1");
        string table = Regex.Match(html, @"stepNext\(2\);.*onImportExcelSuccess\('(tmpExcel1_\d{14}_\d{4})','p\\u00271'\)").Groups[1].Value;
        // An empty fifth header cell is named F5, and an empty 备注 cell is null and prints as
        // empty.
        Assert.Equal("姓名 varchar,金额 decimal,日期 datetime,备注 varchar,F5 varchar|张三,12.500000,2026-01-02,甲,x|李四,3.000000,2026-02-03,,y",
            Site.Query("select * from " + table));
    }

    [Theory]
    [InlineData("Button2")]
    [InlineData("Button3")]
    public void UploadExcel_ReportsDatabaseErrorsAsScriptText(string button)
    {
        // The expected 128-character-identifier error shows that a header is too long for create
        // table; its quotes reach the reply escaped.
        Assert.Contains("The identifier that starts with \\u0027规格说明（请按\\\"", site.Post(button, "long.xlsx", Data("long.xlsx")));
    }

    [Fact]
    public void UploadExcel1_LogsEachStep()
    {
        string html = site.Post("Button3", "import.xlsx", Workbook);
        Match done = Regex.Match(html, @"<script>if\(window.parent.onImportExcelSuccess\){window.parent.onImportExcelSuccess\('tmpExcel1_(\d{14}_\d{4})',''\)");
        Assert.True(done.Success, html);
        string stamp = done.Groups[1].Value;
        string log = File.ReadAllText(Path.Combine(Site.Root, "src/Log/import_excelLog" + DateTime.Now.ToString("yyyyMMdd") + ".log"));
        // The steps must be logged in this order, and the saved file name is the success stamp
        // followed by the uploaded name.
        Assert.Matches("文件名 .*" + stamp + "import.xlsx\\s.*生成datatable成功\\s.*开始创建数据表：\\s.*创建数据库表成功\\s.*复制数据表成功", log);
    }

    [Fact]
    public void Button1Click_ImportsThroughOpenrowsetAndDropsEarlierDaysTables()
    {
        // A table stamped on a much earlier day is created first, so the import has to drop it.
        Site.Query("IF NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[tmpExcel_20000101000000_0000]') AND type in (N'U'))BEGIN create table tmpExcel_20000101000000_0000([a] int) END");
        string html = site.Post("Button1", "import.xlsx", Workbook, "?userParam=q");
        string table = Regex.Match(html, @"stepNext\(2\);.*onImportExcelSuccess\('(tmpExcel_\d{14}_\d{4})','q'\)").Groups[1].Value;
        Assert.Equal("姓名 nvarchar,金额 float,日期 datetime,备注 nvarchar,F5 nvarchar|张三,12.5,2026-01-02,甲,x|李四,3,2026-02-03,,y",
            Site.Query("select * from " + table));
        Assert.Contains("Invalid object name", Assert.Throws<SqlException>(() => Site.Query("select * from tmpExcel_20000101000000_0000")).Message);
    }
}
