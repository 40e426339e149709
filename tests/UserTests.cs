/*
 * Checks UserHelper and UsersHelper against requests whose Cookie header carries a userinfo cookie
 * and, where sign-in matters, a forms ticket built by Ticket. Identity fields come from the
 * userinfo cookie, while IsAuth and the roles need a valid ticket. The roles are then read for the
 * ticket's user id, not taken from the cookie. The last tests drive xListBox.LoadPostData directly
 * with posted collections.
 */
using System;
using System.Collections.Specialized;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using Xunit;
using Zalvatro.Controls;

/// <summary>
/// The signed-in user from the userinfo cookie, sign-out, avatars and the list box, with no server
/// </summary>
public class UserTests
{
    /// <summary>
    /// Fields are URL-encoded: the display name decodes to John Doe and the roles to Admin;Editor.
    /// The password is left empty at the end so a test can append an encoded, scrambled value.
    /// </summary>
    private const string Cookie = "userinfo=userid=7&username=jdoe&displayname=John%20Doe&deptname=IT&domain=EXAMPLE&roles=Admin%3bEditor&password=";

    [Fact]
    public void SignedInUserComesFromTheCookie()
    {
        // Ticket runs before this Request call, so the request it creates is replaced by this one,
        // which carries both cookies.
        WebHost.Request("default.aspx", "", Cookie + HttpUtility.UrlEncode(Helper.SimpleEncryptStr("pw1")) + Ticket(7));
        Assert.Equal("jdoe", UserHelper.GetLoginName);
        Assert.Equal("John Doe", UserHelper.GetUserName);
        Assert.Equal("IT", UserHelper.GetDeptname);
        Assert.Equal("EXAMPLE", UserHelper.GetDomain);
        Assert.Equal(7, UserHelper.GetUserId);
        Assert.True(UserHelper.IsAuth);
        // GetPwd returns the scrambled cookie value; Password unscrambles it to pw1.
        Assert.Equal(Helper.SimpleEncryptStr("pw1"), UserHelper.GetPwd);
        Assert.Equal("pw1", UserHelper.Password);
    }

    [Fact]
    public void NoCookieIsNobody()
    {
        WebHost.Request();
        Assert.Equal("", UserHelper.GetLoginName);
        Assert.Equal("", UserHelper.GetUserName);
        Assert.Equal(-1, UserHelper.GetUserId);
        Assert.False(UserHelper.IsAuth);
        Assert.Equal("", UserHelper.Role);
        Assert.False(UserHelper.IsInRole("admin"));

        // A userinfo cookie alongside a forms cookie that is not a valid ticket still leaves the
        // user unauthenticated and without roles.
        WebHost.Request("default.aspx", "", Cookie + "; " + FormsAuthentication.FormsCookieName + "=0A1B");
        Assert.False(UserHelper.IsAuth);
        Assert.Equal("", UserHelper.Role);
        Assert.False(UserHelper.IsInRole("admin"));
    }

    [Fact]
    public void RoleChecksIgnoreCaseAndTakeTheRolesOfTheSignedUser()
    {
        WebHost.Request();
        int uid = UsersHelper.AddUser("role_" + Guid.NewGuid().ToString("N"), "pw", "", "", "", "", "", "", "", "", "", "", "");
        UsersHelper.UpdateUserRoles(uid, new[] { "Guest", "Editor" });
        WebHost.Request("default.aspx", "", Cookie + Ticket(uid));
        // Roles come from the database for the ticket's user id, not Admin;Editor from the cookie,
        // and are joined by ; in the order they were set.
        Assert.Equal("Guest;Editor", UserHelper.Role);
        Assert.False(UserHelper.IsInRole("ADMIN"));
        Assert.True(UserHelper.IsInRole("guest"));
        // IsInAnyRoles takes a ;-separated list and is true when any entry matches, ignoring case.
        Assert.True(UserHelper.IsInAnyRoles("Owner;EDITOR"));
        Assert.False(UserHelper.IsInAnyRoles("Admin;Owner"));
    }

    /// <summary>
    /// Encrypting needs a current request, so one is created here. The uid becomes the ticket name,
    /// and the ticket is persistent and valid for a day.
    /// </summary>
    private static string Ticket(int uid)
    {
        WebHost.Request();
        return "; " + FormsAuthentication.FormsCookieName + "=" + FormsAuthentication.Encrypt(new FormsAuthenticationTicket(1, uid.ToString(), DateTime.Now, DateTime.Now.AddDays(1), true, ""));
    }

    [Fact]
    public void AccountNameWithoutTheDomain()
    {
        // Everything up to the backslash is dropped, and a bare name comes back unchanged.
        Assert.Equal("jdoe", UserHelper.GetSamaccountName("EXAMPLE\\jdoe"));
        Assert.Equal("jdoe", UserHelper.GetSamaccountName("jdoe"));
        WebHost.Request();
        HttpContext.Current.User = new System.Security.Principal.GenericPrincipal(new System.Security.Principal.GenericIdentity("EXAMPLE\\jroe"), new string[0]);
        // With no argument, the name comes from the current user's identity.
        Assert.Equal("jroe", UserHelper.GetSamaccountName());
    }

    [Fact]
    public void AvatarUrlUnderTheAppPath()
    {
        WebHost.Request();
        // Relative and rooted paths both end up under the application virtual path, which WebHost
        // sets to /.
        Assert.Equal("/images/a.jpg", UsersHelper.GetAvtor("images/a.jpg"));
        Assert.Equal("/upload/b.jpg", UsersHelper.GetAvtor("/upload/b.jpg"));
    }

    [Fact]
    public void LogoutExpiresTheCookiesAndGoesHome()
    {
        HttpContext context = WebHost.Request("users.aspx", "", Cookie);
        UsersHelper.Logout();
        // Both cookies are sent back already expired, and userinfo keeps path /. Logout then
        // answers with a redirect to the home page.
        Assert.True(context.Response.Cookies["userinfo"].Expires < System.DateTime.Now);
        Assert.True(context.Response.Cookies[FormsAuthentication.FormsCookieName].Expires < System.DateTime.Now);
        Assert.Equal("/", context.Response.Cookies["userinfo"].Path);
        Assert.Equal(302, context.Response.StatusCode);
        Assert.Equal("/default.aspx", context.Response.RedirectLocation);
    }

    [Fact]
    public void ListBoxTakesPostedSelectionAddedAndRemovedItems()
    {
        xListBox box = ListBox();
        // Three values are posted as selected, 1 as removed and three text|value pairs as added.
        // The comma inside Doe, Jane must not split its pair, and Editor|2 repeats an existing
        // item.
        NameValueCollection post = new NameValueCollection { { "roles", "2" }, { "roles", "3" }, { "roles", "5" }, { "roles_REMOVED", "1" }, { "roles_ADDED", "Owner|4,Editor|2,Doe, Jane|5" } };
        Assert.True(((IPostBackDataHandler)box).LoadPostData("roles", post));
        // Admin is gone, Owner and Doe, Jane are appended and Editor is not doubled, giving 2, 3,
        // 4, 5. 4 stays unselected because it was not posted.
        Assert.Equal(new[] { "2", "3", "4", "5" }, Values(box, false));
        Assert.Equal(new[] { "2", "3", "5" }, Values(box, true));
        Assert.Equal("Doe, Jane", box.Items[3].Text);
    }

    [Fact]
    public void ListBoxWithNothingChangedReportsNoChange()
    {
        xListBox box = ListBox();
        NameValueCollection post = new NameValueCollection { { "roles", "1" }, { "roles_REMOVED", "" }, { "roles_ADDED", "" } };
        // Posting the initial selection again returns false; a different selection, or no posted
        // value at all, returns true.
        Assert.False(((IPostBackDataHandler)box).LoadPostData("roles", post));

        post = new NameValueCollection { { "roles", "3" }, { "roles_REMOVED", "" }, { "roles_ADDED", "" } };
        Assert.True(((IPostBackDataHandler)box).LoadPostData("roles", post));
        Assert.Equal(new[] { "3" }, Values(box, true));

        // With no roles key posted, nothing stays selected.
        post = new NameValueCollection { { "roles_REMOVED", "" }, { "roles_ADDED", "" } };
        Assert.True(((IPostBackDataHandler)box).LoadPostData("roles", post));
        Assert.Empty(Values(box, true));
    }

    private static xListBox ListBox()
    {
        xListBox box = new xListBox { ID = "roles", SelectionMode = ListSelectionMode.Multiple };
        box.Items.Add(new ListItem("Admin", "1"));
        box.Items.Add(new ListItem("Editor", "2"));
        box.Items.Add(new ListItem("Guest", "3"));
        box.Items[0].Selected = true;
        return box;
    }

    /// <summary>
    /// Lists every item value, or only the selected ones when selected is true.
    /// </summary>
    private static string[] Values(ListBox box, bool selected)
    {
        System.Collections.Generic.List<string> values = new System.Collections.Generic.List<string>();
        foreach (ListItem item in box.Items)
        {
            if (!selected || item.Selected)
            {
                values.Add(item.Value);
            }
        }
        return values.ToArray();
    }
}
