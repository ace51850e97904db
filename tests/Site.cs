using System.Diagnostics;
using System.Text.RegularExpressions;

namespace sysBase.Tests;

// Starts the site with start.sh, as a user would, and makes real Web Forms postbacks to the page.
public sealed class Site : IDisposable
{
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    const string Url = "http://127.0.0.1:8080/_webpages/workflow/editor/importexcel2.aspx";
    readonly HttpClient http = new HttpClient();
    readonly Process process = Process.Start("bash", Path.Combine(Root, "start.sh"));

    public Site()
    {
        for (int i = 0; i < 120 && !http.GetAsync(Url).ContinueWith(t => t.IsCompletedSuccessfully && t.Result.IsSuccessStatusCode).Result; i++)
            Thread.Sleep(500);
    }

    public string Post(string button, string fileName = null, byte[] file = null, string query = "")
    {
        string page = http.GetStringAsync(Url).Result;
        var form = new MultipartFormDataContent();
        foreach (string name in new[] { "__VIEWSTATE", "__EVENTVALIDATION" })
            form.Add(new StringContent(Regex.Match(page, "id=\"" + name + "\" value=\"([^\"]*)\"").Groups[1].Value), name);
        if (file != null)
            form.Add(new ByteArrayContent(file), "FileUpload1", fileName);
        form.Add(new StringContent("x"), button);
        return http.PostAsync(Url + query, form).Result.Content.ReadAsStringAsync().Result;
    }

    public void Dispose()
    {
        process.Kill(true);
        process.WaitForExit();
    }
}
