using Xunit;

namespace sysBase.Tests;

public class ImportExcelTests : IClassFixture<Site>
{
    readonly Site site;

    public ImportExcelTests(Site site)
    {
        this.site = site;
    }

    [Theory]
    [InlineData("Button1")]
    [InlineData("Button2")]
    [InlineData("Button3")]
    public void EachButton_RefusesNoFileAndOtherExtensions(string button)
    {
        Assert.Contains("$.MessageBox('请选择文件')", site.Post(button));
        Assert.Contains("$.MessageBox(\"文件格式不正确！\")", site.Post(button, "a.txt", new byte[] { 1 }));
    }
}
