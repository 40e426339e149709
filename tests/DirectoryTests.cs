/*
 * Tests ADHelper's directory lookups and UsersHelper's Active Directory sign-in against a seed
 * directory, and expects exactly three accounts in it: jdoe, jroe and jsmith. Each fact opens a
 * request through WebHost first. Facts that sign in read UserHelper only after
 * WebHost.FollowCookies.
 */
using System.Data;
using System.Linq;
using System.Security.Principal;
using System.Web;
using Xunit;

/// <summary>
/// ADHelper and the sign-in through Active Directory, against slapd with the seed directory (stubs/ldap)
/// </summary>
public class DirectoryTests
{
    [Fact]
    public void GetAdUserFindsAnAccountWithItsProperties()
    {
        WebHost.Request();
        ADUserInfo user = ADHelper.GetAdUser("jdoe");
        Assert.Equal("John Doe", user.DisplayName);
        Assert.Equal("John", user.FirstName);
        Assert.Equal("Doe", user.LastName);
        Assert.Equal("jdoe@example.com", user.Email);
        Assert.Equal("Room 101", user.Office);
        Assert.Equal("555-0101", user.Tel);
        Assert.Equal("555-0109", user.Fax);
        Assert.Equal("Springfield", user.City);
        Assert.Equal("IT", user.Department);
        Assert.Equal("Engineer", user.Title);
        Assert.Equal("Example", user.Company);
        Assert.Equal("jdoe", user.Username);
        // Only the end of ADPath is checked, because the part before the distinguished name is not
        // fixed here.
        Assert.EndsWith("/cn=John Doe,ou=Users,dc=example,dc=com", user.ADPath);
        // An unknown account is expected to give null rather than throw.
        Assert.Null(ADHelper.GetAdUser("nobody"));
    }

    [Fact]
    public void GetAdUserLooksInTheSecondDomain()
    {
        WebHost.Request();
        ADUserInfo user = ADHelper.GetAdUser("jsmith");
        Assert.Equal("Jack Smith", user.DisplayName);
        Assert.Equal("Finance", user.Department);
    }

    [Fact]
    public void SearchAdUsersByTheStartOfTheDisplayName()
    {
        WebHost.Request();
        // "Ja" matches Jack Smith and Jane Roe by the start of the display name. The names are
        // sorted because the result order is not fixed.
        Assert.Equal(new[] { "jroe", "jsmith" }, ADHelper.SearchAdUsers("Ja").Select(u => u.Username).OrderBy(n => n));
        Assert.Equal(3, ADHelper.SearchAdUsers("").Count);
        Assert.Empty(ADHelper.SearchAdUsers("Zed"));
    }

    [Fact]
    public void LoginAdCreatesTheUserThenUpdatesIt()
    {
        WebHost.Request();
        // The local account is removed first, so the next call has to create it.
        UsersHelper.DeleteUser("jroe");
        // The domain prefix is expected to be dropped, as GetLoginName giving "jroe" shows.
        int uid = UsersHelper.LoginAd("EXAMPLE\\jroe");
        Assert.True(uid > 0);
        Assert.Equal("Jane Roe", UsersHelper.GetUserInfoById(uid).Rows[0]["displayname"]);
        WebHost.FollowCookies();
        Assert.Equal("jroe", UserHelper.GetLoginName);
        Assert.Equal("Sales", UserHelper.GetDeptname);

        Assert.Equal(uid, UsersHelper.LoginAd("jroe"));
        DataRow row = UsersHelper.GetUserInfoById(uid).Rows[0];
        // Two AD logins leave logintimes at 1, so the login that creates the account is not
        // counted.
        Assert.Equal(1, row["logintimes"]);
        Assert.Equal(-1, UsersHelper.LoginAd("nobody"));
    }

    [Fact]
    public void InitDataCopiesAllDirectoryUsers()
    {
        WebHost.Request();
        UsersHelper.DeleteUser("jsmith");
        UsersHelper.InitData();
        // Running it twice must still leave one jsmith row, with the office taken from the
        // directory.
        UsersHelper.InitData();
        DataTable users = UsersHelper.GetAllUsers("j").Tables[0];
        Assert.Equal(1, users.Select("username='jsmith'").Length);
        Assert.Equal("Branch office", users.Select("username='jsmith'")[0]["Office"]);
        Assert.Single(users.Select("username='jdoe'"));
        Assert.Single(users.Select("username='jroe'"));
    }

    [Fact]
    public void WithAdOnTheWindowsUserIsSignedIn()
    {
        WebHost.Request();
        Helper.InsertCache("isusead", "1");
        try
        {
            HttpContext.Current.User = new GenericPrincipal(new GenericIdentity("EXAMPLE\\jdoe"), new string[0]);
            // The first read gives an empty name but already sets the userinfo cookie. The display
            // name shows only after the cookies are followed.
            Assert.Equal("", UserHelper.GetUserName);
            Assert.Equal("John Doe", HttpUtility.UrlDecode(HttpContext.Current.Response.Cookies["userinfo"]["displayname"]));
            WebHost.FollowCookies();
            Assert.Equal("John Doe", UserHelper.GetUserName);
        }
        finally
        {
            // Runs in finally, so Refresh2 on isusead happens even when an assertion fails.
            Helper.Refresh2("isusead");
        }
    }
}
