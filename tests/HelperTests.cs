/*
 * Exercises the static Helper methods inside a fake request from WebHost.Request. That request
 * points HttpContext.Current at the site in the test output folder and gives it a fresh session
 * and output buffer. Tests that touch config, cache, session, the response or a page call
 * WebHost.Request first, so whatever an earlier test left in the current context is replaced.
 * Tests that only format strings or fill controls skip it. Page-level helpers run inside TestPage,
 * whose Load calls them and whose Render returns everything written to WebHost.Output.
 */
using System;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Xunit;

/// <summary>
/// Helper's jobs that need no server
/// </summary>
public class HelperTests
{
    [Fact]
    public void SettingsComeFromWebConfig()
    {
        WebHost.Request();
        Assert.False(Helper.IsUseAd);
        Assert.True(Helper.IsSendmail);
        Assert.Equal("1", Helper.GetWebconfig("isusenetsendmail"));
        // A key absent from the configuration gives null, not an empty string.
        Assert.Null(Helper.GetWebconfig("nosuchkey"));
        // Only the server part is checked, written as host,port.
        Assert.Contains("127.0.0.1,14330", Helper.GetCon());
    }

    [Fact]
    public void MapPathInAndOutOfARequest()
    {
        WebHost.Request();
        Assert.True(File.Exists(Helper.GetMapPath("~/app_data/ad.xml")));
        // With no current context GetMapPath falls back to the application base directory, and the
        // test expects /site/app_data/ad.xml to land there as app_data\ad.xml.
        HttpContext.Current = null;
        Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app_data\\ad.xml"), Helper.GetMapPath("/site/app_data/ad.xml"));
    }

    [Fact]
    public void ExcelDownloadHasHeaderAndRows()
    {
        HttpContext context = WebHost.Request();
        DataTable table = new DataTable();
        table.Columns.Add("name");
        table.Columns.Add("note");
        table.Rows.Add("a new user", "line\r\nbreak\tand tab");
        Helper.ToExcelByDataTable(table, context.Response, "users");
        // Flush moves the buffered response into WebHost.Output so the written text can be
        // compared.
        context.Response.Flush();
        Assert.Equal("application/ms-excel", context.Response.ContentType);
        // Header cells end with a tab and the line with \n, while data cells get a space before
        // their tab. CR, LF and tab inside a value vanish, so line\r\nbreak\tand tab becomes
        // linebreakand tab.
        Assert.Equal("name\tnote\t\na new user \tlinebreakand tab \t\n", WebHost.Output.ToString());
    }

    [Fact]
    public void FillTimesAddsHalfHoursOnce()
    {
        DropDownList list = new DropDownList();
        Helper.FillTimes(list);
        // The second call must add nothing: a day in half-hour steps is 24 × 2 = 48 entries, the
        // last at index 47 being 23:30:00.
        Helper.FillTimes(list);
        Assert.Equal(48, list.Items.Count);
        Assert.Equal("23:30:00", list.Items[47].Value);
    }

    [Fact]
    public void XmlConfigFilesAreReadAndUpdated()
    {
        WebHost.Request();
        ListBox list = new ListBox();
        // Each list item takes a setting name as text and the setting as value, as the smtp lookup
        // shows.
        Helper.ReadDataFromXml(list, "~/app_data/email.xml");
        Assert.Equal("127.0.0.1", list.Items.FindByText("smtp").Value);

        DataTable dt = Helper.ReadConfigXml("~/app_data/email.xml");
        Assert.Equal("12525", Helper.ReadConfigValue(dt, "port"));
        // Keys and values pair by position, so port becomes 2525 and smtp becomes localhost, and
        // the result is written to copy.xml.
        Helper.UpdateConfigValue("~/app_data/copy.xml", dt, new[] { "port", "smtp" }, new[] { "2525", "localhost" });
        DataTable copy = Helper.ReadConfigXml("~/app_data/copy.xml");
        Assert.Equal("2525", Helper.ReadConfigValue(copy, "port"));
        Assert.Equal("localhost", Helper.ReadConfigValue(copy, "smtp"));
        // All six settings survive the rewrite when read back through the plain DataSet loader.
        Assert.Equal(6, Helper.Readxml("~/app_data/copy.xml").Tables[0].Rows.Count);
    }

    [Fact]
    public void GetRandGivesDigitsOfTheLength()
    {
        // Twenty draws make a leading zero likely to show up if GetRand could produce one.
        for (int i = 0; i < 20; i++)
        {
            string rand = Helper.GetRand(6);
            Assert.Matches("^[1-9][0-9]{5}$", rand);
        }
    }

    [Fact]
    public void AlertsReachThePage()
    {
        WebHost.Request();
        string html = new TestPage(page =>
        {
            Helper.BaiduAlert(page, "title", "text");
            Helper.Result(page, "saved", "list.aspx");
            // The overload taking a number turns 0 into a layer.alert call with 2 as its second
            // argument.
            Helper.Result(page, "failed", 0);
        }).Render();
        Assert.Contains("ShowAlert('title','text')", html);
        Assert.Contains("alert('saved');window.location='list.aspx';", html);
        Assert.Contains("layer.alert('failed',2)", html);
    }

    [Fact]
    public void AjaxAlertsAndTheRestReachThePage()
    {
        WebHost.Request();
        // ResultAjax registers its script through a ScriptManager, so the page is given one. Each
        // check starts a new request so Output holds only that page.
        Assert.Contains("alert('done');window.location='next.aspx';", new TestPage(page => Helper.ResultAjax(page, "done", "next.aspx"), new ScriptManager()).Render());
        WebHost.Request();
        Assert.Contains("alert('hello');", new TestPage(page => Helper.ResultAjax(page, "hello"), new ScriptManager()).Render());
        WebHost.Request();
        Assert.Contains("ShowAlertAndRedirect('t','c','u.aspx')", new TestPage(page => Helper.BaiduRedirect(page, "t", "c", "u.aspx")).Render());
        WebHost.Request();
        // With only a message, Result emits a bare alert that closes the script block, with no
        // redirect.
        Assert.Contains("alert('hi')</script>", new TestPage(page => Helper.Result(page, "hi")).Render());
        WebHost.Request();
        Assert.Contains("alert('again'); window.location.href=window.location;", new TestPage(page => Helper.ResultRefresh(page, "again")).Render());
    }

    [Fact]
    public void CookieScramblingIsReversible()
    {
        // Only the round trip is required: the scrambled text differs from the input and decrypts
        // back exactly.
        string scrambled = Helper.SimpleEncryptStr("Secret1");
        Assert.NotEqual("Secret1", scrambled);
        Assert.Equal("Secret1", Helper.SimpleDecryptStr(scrambled));
    }

    [Fact]
    public void CacheInsertGetAndRefresh()
    {
        WebHost.Request();
        Helper.InsertCache("test_a", 1);
        Helper.InsertCache("test_b", 2);
        Helper.InsertCache("other", 3);
        Assert.Equal(1, Helper.GetCache("test_a"));
        // Refresh2 removes one exact key and Refresh with a prefix removes every key starting with
        // it. Refresh with no argument clears everything, so other survives only the middle step.
        Helper.Refresh2("test_a");
        Assert.Null(Helper.GetCache("test_a"));
        Helper.Refresh("test_");
        Assert.Null(Helper.GetCache("test_b"));
        Assert.Equal(3, Helper.GetCache("other"));
        Helper.Refresh();
        Assert.Null(Helper.GetCache("other"));
    }

    [Fact]
    public void SessionInsertGetAndRefresh()
    {
        WebHost.Request();
        Helper.InsertSession("a", "1");
        Helper.InsertSession("b", "2");
        Assert.Equal("1", Helper.GetSession("a"));
        // RefreshSession with a key removes just that entry, and with no argument clears the rest
        // of the session.
        Helper.RefreshSession("a");
        Assert.Null(Helper.GetSession("a"));
        Helper.RefreshSession();
        Assert.Null(Helper.GetSession("b"));
    }

    [Fact]
    public void EncryptIsTheMd5OfTheUnicodeText()
    {
        byte[] md5 = MD5.Create().ComputeHash(Encoding.Unicode.GetBytes("pass"));
        Assert.Equal(BitConverter.ToString(md5), Helper.Encrypt("pass"));
        // MD5 gives 16 bytes, and BitConverter writes each as two hex digits joined by dashes: 16
        // × 2 + 15 = 47 characters, even for empty text.
        Assert.Equal(47, Helper.Encrypt("").Length);
    }

    [Fact]
    public void PagedListBindsTheRequestedPageAndRendersLinks()
    {
        DataTable table = new DataTable();
        table.Columns.Add("name");
        for (int i = 1; i <= 25; i++)
        {
            table.Rows.Add("user" + i);
        }
        DataSet ds = new DataSet();
        ds.Tables.Add(table);

        // page=3 picks the page. At ten rows per page, 25 rows leave rows 21 to 25 for page three,
        // hence five items starting at user21.
        WebHost.Request("list.aspx", "page=3");
        SiteUtils.CollectionPager pager = new SiteUtils.CollectionPager();
        Repeater repeater = new Repeater { ItemTemplate = new NameTemplate() };
        // Pager and repeater sit in the page form so they render, and the pager links reuse the
        // page query parameter on the current path.
        string html = new TestPage(page => Helper.PagedList(pager, repeater, ds), pager, repeater).Render();
        Assert.Equal(5, repeater.Items.Count);
        Assert.Contains("[user21]", html);
        Assert.Contains("href=\"/list.aspx?page=2\"", html);

        WebHost.Request("list.aspx");
        DataList list = new DataList { ItemTemplate = new NameTemplate() };
        // Without a page parameter the first page of ten rows is bound, and a DataView works as a
        // source as well as a DataSet.
        Helper.PagedList(new SiteUtils.CollectionPager(), list, table.DefaultView);
        Assert.Equal(10, list.Items.Count);
    }

    [Fact]
    public void CheckBoxListValuesAndTexts()
    {
        CheckBoxList list = new CheckBoxList();
        list.Items.Add(new ListItem("Admin", "1"));
        list.Items.Add(new ListItem("Editor", "2"));
        list.Items.Add(new ListItem("Guest", "3"));
        // 9 matches no item, so only 1 is checked. The text call then checks Guest without
        // clearing Admin.
        Helper.SetCheckBoxListValue("1; 9;", list);
        Helper.SetCheckBoxListText("Guest", list);
        // Both getters list checked items in list order, each followed by a semicolon.
        Assert.Equal("1;3;", Helper.GetCheckBoxListValue(list));
        Assert.Equal("Admin;Guest;", Helper.GetCheckBoxListText(list));
    }

    [Fact]
    public void FormatEmailKeepsEachAddressOnce()
    {
        Assert.Equal("a@x.com;b@y.org;c@z.net", Helper.FormatEmail("a@x.com，b@y.org,not-mail；A@X.com;\r\nc@z.net;"));
        Assert.Equal("", Helper.FormatEmail("nobody"));
    }

    [Fact]
    public void FormatIdsDropsEmptyOnes()
    {
        // Empty pieces from leading, trailing or doubled separators are skipped, and full-width
        // separators count too.
        Assert.Equal("1,2,3,4", Helper.FormatIds(",1，2;;3；4,"));
    }

    [Fact]
    public void PaginationAtFirstMiddleAndLastPage()
    {
        // 95 rows at 10 per page round up to 10 pages. On page 1 the first and previous labels are
        // plain text and the current number is red.
        string first = Helper.Pagination(95, 10, 1, "list.aspx?");
        Assert.StartsWith("共10页", first);
        Assert.Contains("首页 上一页", first);
        Assert.Contains("<font color=\"#ff0000\">1</font>", first);
        Assert.Contains("<a href=\"list.aspx?currentpage=2\">下一页</a>", first);

        // Page 15 of 30 shows the block of numbers 11 to 20 and nothing outside it.
        string middle = Helper.Pagination(300, 10, 15, "list.aspx?");
        Assert.Contains("<a href=\"list.aspx?currentpage=11\">11</a>", middle);
        Assert.DoesNotContain("currentpage=10\">10<", middle);
        Assert.Contains("<a href=\"list.aspx?currentpage=20\">20</a>", middle);
        Assert.DoesNotContain("currentpage=21\">21<", middle);

        // On the last page, next and last are plain text at the end, and previous links to page 9.
        string last = Helper.Pagination(95, 10, 10, "list.aspx?");
        Assert.EndsWith(" 下一页 末页", last);
        Assert.Contains("<a href=\"list.aspx?currentpage=9\">上一页</a>", last);
    }

    /// <summary>
    /// Renders each bound row as its name in brackets, so both markup and item counts can be
    /// checked.
    /// </summary>
    private class NameTemplate : ITemplate
    {
        public void InstantiateIn(Control container)
        {
            Literal literal = new Literal();
            // The text is set on DataBinding, so it appears only after the paged helper binds the
            // control.
            literal.DataBinding += (s, e) => literal.Text = "[" + DataBinder.Eval(((IDataItemContainer)container).DataItem, "name") + "]";
            container.Controls.Add(literal);
        }
    }
}
