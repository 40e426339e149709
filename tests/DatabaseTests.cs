/*
 * Tests UsersHelper's account methods and the SQL helpers in Helper and DBHelper, using xUnit
 * facts. Every fact opens a request through WebHost, either directly or through Register, before
 * it calls them. It then reads results back through GetUserInfoById, GetAllUsers or DataSets.
 * Usernames carry a prefix for each fact, and lookups filter on it. The facts that count every
 * user first call DeleteAllUsers. After a sign-in, WebHost.FollowCookies is called before any
 * UserHelper property is read.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using Xunit;

/// <summary>
/// UsersHelper's accounts and Helper's SQL jobs, against the SQL Server stand-in
/// </summary>
public class DatabaseTests
{
    /// <summary>
    /// Opens a register.aspx request before each registration and fixes every argument except name,
    /// password, email and department. The facts expect the new uid back, or -1 for a taken name.
    /// </summary>
    private static int Register(string username, string password, string department = "IT", string email = "")
    {
        WebHost.Request("register.aspx");
        return UsersHelper.Register(username, password, "", "Room 1", "", "555", email, department, "", "m", "", "", "");
    }

    /// <summary>
    /// Takes the first row, so it throws when no user has this uid.
    /// </summary>
    private static DataRow User(int uid)
    {
        return UsersHelper.GetUserInfoById(uid).Rows[0];
    }

    [Fact]
    public void RegisterSignsTheNewUserIn()
    {
        int uid = Register("reg_amy", "pw");
        Assert.True(uid > 0);
        Assert.Equal("reg_amy", User(uid)["displayname"]);
        // A new account is expected to start with images/avtor.jpg in avtor.
        Assert.Equal("images/avtor.jpg", User(uid)["avtor"]);
        WebHost.FollowCookies();
        Assert.Equal(uid, UserHelper.GetUserId);
        Assert.Equal("reg_amy", UserHelper.GetUserName);
        // After registration the password is expected not to be readable back from
        // UserHelper.Password, which gives an empty string.
        Assert.Equal("", UserHelper.Password);
        // The name differs only in case, so duplicate names are expected to be refused regardless
        // of case.
        Assert.Equal(-1, Register("REG_AMY", "other"));
    }

    [Fact]
    public void AddUserByAnAdmin()
    {
        WebHost.Request("admin.aspx");
        int uid = UsersHelper.AddUser("add_bob", "pw", "Bob", "Room 2", "fax", "tel", "bob@example.com", "Sales", "", "m", "Clerk", "S1", "intro", true, false, true);
        Assert.True(uid > 0);
        DataRow row = User(uid);
        Assert.Equal("Bob", row["displayname"]);
        Assert.Equal(true, row["ismgr"]);
        Assert.Equal(false, row["issec"]);
        Assert.Equal(0, row["logintimes"]);
        // The client address of the WebHost request is expected to be stored with the account.
        Assert.Equal("127.0.0.1", row["ip"]);
        Assert.True((DateTime)row["createdate"] > DateTime.Now.AddMinutes(-1));
        Assert.Equal(-1, UsersHelper.AddUser("add_bob", "pw", "", "", "", "", "", "", "", "", "", "", ""));
        // The shorter overload still creates an account, and its uid is larger than the one before
        // it.
        Assert.True(UsersHelper.AddUser("add_bob2", "pw", "", "", "", "", "", "", "", "", "", "", "") > uid);
        // Unlike Register, AddUser is expected to set no cookies, so the admin's own sign-in is
        // left alone.
        Assert.Equal(HttpContext.Current.Response.Cookies.Count, 0);
    }

    [Fact]
    public void LoginWithTheRightPasswordOnly()
    {
        int uid = Register("login_cy", "secret");
        WebHost.Request("login.aspx");
        Assert.Equal(-1, UsersHelper.Login("login_cy", "wrong"));
        Assert.Equal(uid, UsersHelper.Login("login_cy", "secret"));
        // One failed and one successful login give 1, so registration and a wrong password must
        // not count as logins.
        Assert.Equal(1, User(uid)["logintimes"]);
        WebHost.FollowCookies();
        Assert.Equal("login_cy", UserHelper.GetLoginName);
        Assert.Equal("IT", UserHelper.GetDeptname);
        Assert.Equal(uid, UserHelper.GetUserId);
        Assert.Equal("", UserHelper.GetPwd);
    }

    [Fact]
    public void RolesAreCreatedRenamedAndDeleted()
    {
        WebHost.Request();
        // A GUID in the name keeps these roles apart from other rows in the roles table. The "N"
        // format has no quotes, so the Select filters below stay valid.
        string role = "role_" + Guid.NewGuid().ToString("N");
        UsersHelper.CreateRoles(role + "a");
        UsersHelper.CreateRoles(role + "b", "dept");
        DataRow a = UsersHelper.GetAllRoles().Select("rolename='" + role + "a'").Single();
        Assert.Equal("dept", UsersHelper.GetAllRoles().Select("rolename='" + role + "b'").Single()["roletype"]);
        // The cast needs id to come back as Int32.
        int id = (int)a["id"];
        UsersHelper.UpdateRoles(id, role + "c");
        Assert.Single(UsersHelper.GetAllRoles().Select("rolename='" + role + "c'"));
        UsersHelper.DeleteRoles(id);
        Assert.Empty(UsersHelper.GetAllRoles().Select("id=" + id));
    }

    [Fact]
    public void UserRolesAreSetAndJoined()
    {
        int uid = Register("roles_dan", "pw");
        // Empty role names are expected to be skipped, and the rest are joined with ';'.
        UsersHelper.UpdateUserRoles(uid, new[] { "Admin", "", "Editor" });
        Assert.Equal("Admin;Editor", UsersHelper.GetUserRolesString(uid));
        // Setting roles again replaces the previous list rather than adding to it.
        UsersHelper.UpdateUserRoles(uid, new[] { "Guest" });
        Assert.Equal("Guest", UsersHelper.GetUserRolesString(uid));
        UsersHelper.Login("roles_dan", "pw");
        WebHost.FollowCookies();
        // The role was stored as "Guest", so the lookup is expected to ignore case.
        Assert.True(UserHelper.IsInRole("guest"));
    }

    [Fact]
    public void UsersAreLookedUp()
    {
        int eve = Register("look_eve", "pw", "Look", "eve@look.example");
        int fay = Register("look_fay", "pw", "Look");
        Register("look_gus", "pw", "Other");
        Assert.Equal(new[] { "look_eve", "look_fay", "look_gus" }, Names(UsersHelper.GetAllUsers("look_").Tables[0]));
        // "FAYLOOK_" is not part of any username, yet look_fay is found. The search must therefore
        // match on more than the username, and must ignore case.
        Assert.Equal(new[] { "look_fay" }, Names(UsersHelper.GetAllUsers("FAYLOOK_").Tables[0]));
        Assert.True(UsersHelper.GetAllUsers().Tables[0].Rows.Count >= 3);
        // Eve's department staff are expected to exclude eve herself and look_gus from Other.
        Assert.Equal(new[] { "look_fay" }, Names(UsersHelper.GetMyDeptStaff(eve)));
        // Sorted before comparing, since the helper's row order is not fixed.
        Assert.Equal(new[] { "look_eve", "look_fay" }, Names(UsersHelper.GetUsersByDept("look").Tables[0]).OrderBy(n => n));
        Assert.Equal(eve, UsersHelper.GetUserInfoByEmail("EVE@look.example").Rows[0]["uid"]);
        DBHelper.Instance.ExeNonquery("insert into users_dept(catname) values(@name)", new[] { new SqlParameter("@name", "Look") });
        Assert.Contains("Look", UsersHelper.GetDept().Tables[0].Rows.Cast<DataRow>().Select(r => r["catname"]));
    }

    [Fact]
    public void UsersAreDeleted()
    {
        int hal = Register("del_hal", "pw");
        int ida = Register("del_ida", "pw");
        UsersHelper.DeleteUser(hal);
        // Deletion by name is expected to ignore case.
        UsersHelper.DeleteUser("DEL_IDA");
        Assert.Empty(UsersHelper.GetAllUsers("del_").Tables[0].Rows);
        Assert.Empty(UsersHelper.GetUserInfoById(ida).Rows);
    }

    [Fact]
    public void DeleteAllUsersRestartsUidsOnlyWhenAsked()
    {
        WebHost.Request();
        UsersHelper.DeleteAllUsers(true);
        Register("all_jo", "pw");
        UsersHelper.DeleteAllUsers(false);
        Assert.Empty(UsersHelper.GetAllUsers().Tables[0].Rows);
        Assert.Equal(2, Register("all_kim", "pw"));
        UsersHelper.DeleteAllUsers(true);
        Assert.Empty(UsersHelper.GetAllUsers().Tables[0].Rows);
        Assert.Equal(1, Register("all_lou", "pw"));
    }

    [Fact]
    public void UpdateUserWithAndWithoutANewPassword()
    {
        int uid = Register("upd_max", "old");
        // An empty password argument is expected to leave the old one in place, as the login with
        // "old" just below checks.
        Assert.Equal(uid, UsersHelper.UpdateUser(uid, "upd_max", "", "max@example.com", "Ops", "Max", "1", "2", "Room 3", "Boss", "S9", "", "m", "hi"));
        DataRow row = User(uid);
        Assert.Equal("Max", row["displayname"]);
        Assert.Equal("Ops", row["Department"]);
        Assert.Equal("S9", row["staffcode"]);
        Assert.Equal(uid, UsersHelper.Login("upd_max", "old"));
        UsersHelper.UpdateUser(uid, "upd_max", "new", "", "", "", "", "", "", "", "", "", "", "", true, false, true);
        // A display name passed as empty is expected to fall back to the username.
        Assert.Equal("upd_max", User(uid)["displayname"]);
        Assert.Equal(true, User(uid)["ismgr"]);
        UsersHelper.UpdateUser(uid, "upd_max", "", "", "", "", "", "", "", "", "", "", "", "");
        Assert.Equal(true, User(uid)["isstaff"]);
        // The password set to "new" at the longer call must survive the later call that passes an
        // empty one.
        Assert.Equal(-1, UsersHelper.Login("upd_max", "old"));
        Assert.Equal(uid, UsersHelper.Login("upd_max", "new"));
    }

    [Fact]
    public void ChangePwdNeedsTheOldPassword()
    {
        int uid = Register("pwd_ned", "one");
        Assert.Equal(-1, UsersHelper.ChangePwd(uid, "wrong", "two"));
        Assert.Equal(uid, UsersHelper.Login("pwd_ned", "one"));
        Assert.Equal(uid, UsersHelper.ChangePwd(uid, "one", "two"));
        Assert.Equal(-1, UsersHelper.Login("pwd_ned", "one"));
        Assert.Equal(uid, UsersHelper.Login("pwd_ned", "two"));
    }

    [Fact]
    public void GetPwdTakesOnlyARightAndFreshCode()
    {
        int uid = Register("code_oz", "one");
        // A matching code created 49 hours ago is expected to be refused.
        DBHelper.Instance.ExeNonquery("insert into users_getpwd(uid,display,createdate) values(@uid,111111,dateadd(hh,-49,getdate()))", new[] { new SqlParameter("@uid", uid) });
        Assert.False(UsersHelper.GetPwd(uid, "111111", "two"));
        DBHelper.Instance.ExeNonquery("insert into users_getpwd(uid,display) values(@uid,222222)", new[] { new SqlParameter("@uid", uid) });
        Assert.False(UsersHelper.GetPwd(uid, "333333", "two"));
        Assert.True(UsersHelper.GetPwd(uid, "222222", "two"));
        Assert.Equal(uid, UsersHelper.Login("code_oz", "two"));
        // A code that has been used once is expected not to work again.
        Assert.False(UsersHelper.GetPwd(uid, "222222", "three"));
        DBHelper.Instance.ExeNonquery("insert into users_getpwd(uid,display) values(@uid,444444)", new[] { new SqlParameter("@uid", uid) });
        // After five wrong codes, even the fresh right code 444444 is expected to be refused.
        for (int i = 0; i < 5; i++)
        {
            Assert.False(UsersHelper.GetPwd(uid, "55555" + i, "three"));
        }
        Assert.False(UsersHelper.GetPwd(uid, "444444", "three"));
    }

    [Fact]
    public void CacheAndSessionLoadBySql()
    {
        Register("cache_pia", "pw");
        DataSet cached = (DataSet)Helper.GetCache("users_cache", "select username from users_users where username='cache_pia'");
        Assert.Equal("cache_pia", cached.Tables[0].Rows[0][0]);
        // The second call's SQL is ignored: the entry stored under the same key comes back as the
        // same object.
        Assert.Same(cached, Helper.GetCache("users_cache", "select 1"));
        DataSet session = (DataSet)Helper.GetSession("users_session", "select count(*) from users_users where username='cache_pia'");
        // count(*) must arrive as Int32 for this equality to hold.
        Assert.Equal(1, session.Tables[0].Rows[0][0]);
        Assert.Same(session, Helper.GetSession("users_session", "select 2"));
        Helper.Refresh2("users_cache");
    }

    [Fact]
    public void PrepareSqlGivesAPageAndTheTotal()
    {
        WebHost.Request();
        UsersHelper.DeleteAllUsers(true);
        for (int i = 1; i <= 5; i++)
        {
            Register("page_" + i, "pw");
        }
        int total = 0;
        // Page 1 of size 2 over the five names in descending order gives page_5 and page_4. The
        // second table holds the total, 5. Page 3 holds only the fifth row, page_1.
        DataSet first = DBHelper.Instance.ExeDataSet(Helper.PrepareSql("select * from users_users order by username desc", 1, 2, ref total));
        Assert.Equal(new[] { "page_5", "page_4" }, Names(first.Tables[0]));
        Assert.Equal(5, first.Tables[1].Rows[0][0]);
        DataSet last = DBHelper.Instance.ExeDataSet(Helper.PrepareSql("select * from users_users order by username desc", 3, 2, ref total));
        Assert.Equal(new[] { "page_1" }, Names(last.Tables[0]));
        Assert.Equal(5, last.Tables[1].Rows[0][0]);
        // A quoted literal in the WHERE clause must survive PrepareSql's rewriting. page_5 is left
        // out, so the first page becomes page_4 and page_3.
        DataSet quoted = DBHelper.Instance.ExeDataSet(Helper.PrepareSql("select * from users_users where username<>'page_5' order by username desc", 1, 2, ref total));
        Assert.Equal(new[] { "page_4", "page_3" }, Names(quoted.Tables[0]));
    }

    [Fact]
    public void AnErrorComesBackAsSqlException()
    {
        WebHost.Request();
        // A server error is expected to surface as SqlException from DBHelper.
        Assert.Throws<SqlException>(() => DBHelper.Instance.ExeNonquery("select * from no_such_table"));
    }

    private static string[] Names(DataTable table)
    {
        // Casts each username to string, so a null username throws here.
        return table.Rows.Cast<DataRow>().Select(r => (string)r["username"]).ToArray();
    }
}
