/*
 * Gives tests one running site and a database query helper. The constructor waits until the page
 * answers, Post replays a fresh page's state with a chosen button and upload, Query reads the
 * connection string from Web.config, and Dispose stops the started process tree.
 */
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace sysBase.Tests;

// Starts the site with start.sh, as a user would, and makes real Web Forms postbacks to the page.
public sealed class Site : IDisposable
{
    /// <summary>
    /// Four folders up from the test output directory; the tests/data and src paths are resolved
    /// from here.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    const string Url = "http://127.0.0.1:8080/_webpages/workflow/editor/importexcel2.aspx";
    readonly HttpClient http = new HttpClient();
    readonly Process process = Process.Start("bash", Path.Combine(Root, "start.sh"));

    public Site()
    {
        // Polls up to 120 times at 500 ms, about a minute, and a failed request counts as not
        // ready. The constructor returns even if the site never answers.
        for (int i = 0; i < 120 && !http.GetAsync(Url).ContinueWith(t => t.IsCompletedSuccessfully && t.Result.IsSuccessStatusCode).Result; i++)
            Thread.Sleep(500);
    }

    public string Post(string button, string fileName = null, byte[] file = null, string query = "")
    {
        string page = http.GetStringAsync(Url).Result;
        var form = new MultipartFormDataContent();
        // A postback needs the view state and event validation of a freshly fetched page.
        foreach (string name in new[] { "__VIEWSTATE", "__EVENTVALIDATION" })
            form.Add(new StringContent(Regex.Match(page, "id=\"" + name + "\" value=\"([^\"]*)\"").Groups[1].Value), name);
        if (file != null)
            form.Add(new ByteArrayContent(file), "FileUpload1", fileName);
        // The button's name in the form is what raises its click event; its value is not checked.
        form.Add(new StringContent("x"), button);
        return http.PostAsync(Url + query, form).Result.Content.ReadAsStringAsync().Result;
    }

    // Runs sql on the stand-in SQL Server: "column type,…|value,…|…".
    public static string Query(string sql)
    {
        string connStr = Regex.Match(File.ReadAllText(Path.Combine(Root, "src/Web.config")), "connectionString=\"([^\"]*)\"").Groups[1].Value;
        using var conn = new SqlConnection(connStr);
        conn.Open();
        using var reader = new SqlCommand(sql, conn).ExecuteReader();
        var parts = new List<string> { string.Join(",", Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetName(i) + " " + reader.GetDataTypeName(i))) };
        while (reader.Read())
            parts.Add(string.Join(",", Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetValue(i) is DateTime d ? d.ToString("yyyy-MM-dd") : Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture))));
        return string.Join("|", parts);
    }

    public void Dispose()
    {
        // Kill(true) ends the process and its descendants, so whatever start.sh launched stops
        // too.
        process.Kill(true);
        process.WaitForExit();
    }
}
