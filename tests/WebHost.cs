using System;
using System.IO;
using System.Web;
using System.Web.Hosting;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.HtmlControls;

/// <summary>
/// Makes HttpContext.Current a request to the site in the test output folder (web.config and app_data beside the tests)
/// </summary>
public static class WebHost
{
    /// <summary>
    /// The site folder, with a trailing /
    /// </summary>
    public static readonly string Root = System.IO.Path.GetDirectoryName(typeof(WebHost).Assembly.Location) + "/";

    static WebHost()
    {
        AppDomain.CurrentDomain.SetData(".appPath", Root);
        AppDomain.CurrentDomain.SetData(".appVPath", "/");
        AppDomain.CurrentDomain.SetData(".:!MonoAspNetHostedApp!:.", "yes");
    }

    /// <summary>
    /// A request for page with query, sending cookie (a Cookie header, or null); its output goes to Output
    /// </summary>
    public static HttpContext Request(string page = "default.aspx", string query = "", string cookie = null)
    {
        Output = new StringWriter();
        HttpContext context = new HttpContext(new Worker(page, query, Output, cookie));
        SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer(Guid.NewGuid().ToString(),
            new SessionStateItemCollection(), new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
        HttpContext.Current = context;
        return context;
    }

    /// <summary>
    /// What the last request wrote
    /// </summary>
    public static StringWriter Output { get; private set; }

    /// <summary>
    /// A new request that sends back the cookies that the current response set
    /// </summary>
    public static HttpContext FollowCookies(string page = "default.aspx", string query = "")
    {
        HttpCookieCollection cookies = HttpContext.Current.Response.Cookies;
        string header = "";
        for (int i = 0; i < cookies.Count; i++)
        {
            header += cookies[i].Name + "=" + cookies[i].Value + "; ";
        }
        return Request(page, query, header);
    }

    private class Worker : SimpleWorkerRequest
    {
        private readonly string cookie;

        public Worker(string page, string query, TextWriter output, string cookie) : base(page, query, output)
        {
            this.cookie = cookie;
        }

        public override string GetKnownRequestHeader(int index)
        {
            return index == HeaderCookie ? cookie : base.GetKnownRequestHeader(index);
        }

        public override string GetRemoteAddress()
        {
            return "127.0.0.1";
        }
    }
}

/// <summary>
/// A page that runs an action on Load, with a form for the controls it is given
/// </summary>
public class TestPage : Page
{
    private readonly Action<Page> load;
    private readonly Control[] controls;

    public TestPage(Action<Page> load, params Control[] controls)
    {
        this.load = load;
        this.controls = controls;
    }

    /// <summary>
    /// Runs the page in the current request and gives what it rendered
    /// </summary>
    public string Render()
    {
        ProcessRequest(HttpContext.Current);
        HttpContext.Current.Response.Flush();
        return WebHost.Output.ToString();
    }

    protected override void FrameworkInitialize()
    {
        base.FrameworkInitialize();
        HtmlForm form = new HtmlForm { ID = "form1" };
        Controls.Add(form);
        foreach (Control control in controls)
        {
            form.Controls.Add(control);
        }
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        load(this);
    }
}
