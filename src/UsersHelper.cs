/*
 * Keeps user accounts in the users_users table and role data in users_roles and
 * users_usersinroles, and signs users in through ASP.NET forms authentication. The sign-in paths
 * (LoginAd for directory accounts, Login and Register for local ones) each get a uid from
 * DBHelper. They then read the row with GetUserInfoById and the role list with GetUserRolesString,
 * and write both into a "userinfo" cookie plus an encrypted forms ticket whose user data is that
 * role string. Each method here that stores or compares a password first passes it through
 * Helper.Encrypt, so stored and typed values are compared in the same transformed form. Logout
 * expires both cookies on the path that sign-in set, taken from the apppath app setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Data;
using System.Data.SqlClient;
using System.Web.Configuration;

/// <summary>
/// The sign-in, logout and account-creation methods read HttpContext.Current, so they need an
/// active web request; the query and role methods only need DBHelper.
/// </summary>
public class UsersHelper
{



   /// <summary>
   /// 获取头像，如果是/开头，是绝对路径，直接， 否则，是相对路径 返回，加上apppath 最相对路径
   /// </summary>
   /// <param name="avtor"></param>
   /// <returns></returns>
   public static string GetAvtor(string avtor)
   {
       string r = avtor;
       // Values starting with "/" are returned unchanged; others get the app path prefixed with no
       // separator added, so if GetAppPath returns "/oa/", "images/avtor.jpg" becomes
       // "/oa/images/avtor.jpg". A null avtor throws here.
       if (!r.StartsWith("/"))
       {
           r=  AppHelper.GetAppPath() + r;
       }
       return r;
   }


    public static void Logout()
    {
              // The path defaults to the site root and must equal the path the sign-in methods
              // used, or the browser treats the expiring cookies as different ones and keeps the
              // originals.
              string appPath = "/";
            if (WebConfigurationManager.AppSettings["apppath"] != null)
            {
                appPath = WebConfigurationManager.AppSettings["apppath"].ToString();
            }

        // Each cookie is expired by sending it again dated one day in the past; any exception is
        // swallowed so the redirect below still runs.
        try
        {
            HttpContext.Current.Response.Cookies["userinfo"].Path= appPath;
            HttpContext.Current.Response.Cookies["userinfo"].Expires = System.DateTime.Now.AddDays(-1);
            HttpContext.Current.Response.Cookies[FormsAuthentication.FormsCookieName].Path = appPath;
            HttpContext.Current.Response.Cookies[FormsAuthentication.FormsCookieName].Expires = System.DateTime.Now.AddDays(-1);
        }
        catch
        {

        }
        // Response.Redirect ends the current response, so nothing after a Logout call runs; the
        // relative URL resolves against the current page's folder.
        System.Web.HttpContext.Current.Response.Redirect("default.aspx"); 
    }   
        
    
    /// <summary>
    /// 登陆域账户系统 
    /// </summary>
    /// <param name="username">用户名，不带域</param>
    /// <returns></returns>
    public static int  LoginAd(string username)
    {
        // Used only when the row is first inserted; the update branch never touches avtor, so an
        // avatar changed later survives later sign-ins.
        string avtor = "images/avtor.jpg";
        int userid = -1;

        // The value returned by UserHelper.GetSamaccountName replaces the input and is used both
        // for the directory lookup and as the users_users key.
        username = UserHelper.GetSamaccountName(username);

        ADUserInfo userAd = ADHelper.GetAdUser(username);
        // When the directory returns no user, nothing is written and the method returns -1.
        if (userAd != null )
        {
            // Upsert keyed by username: a first sign-in inserts the row with both timestamps from
            // getdate(); later ones refresh the directory fields, lastlogin and ip and add one to
            // logintimes. The closing select also requires adpath to match, which holds after
            // either branch because both write @adpath.
            string insertuser = @"if(not exists(select * from users_users where username=@username))
begin
 insert into users_users(
adpath,
username,
displayname,
Office,
fax,
tel,
email,
Department,
avtor,
title,
createdate,
lastlogin,
ip 
)
values(
@adpath,
@username,
@displayname,
@Office,
@fax,
@tel,
@email,
@Department,
@avtor,
@title,
getdate(),
getdate(),
@ip
);

 

end
else

begin
update 
users_users set 
adpath=@adpath,
displayname=@displayname,
Office=@office,
fax=@fax,
Tel=@tel,
email=@email,
title=@title,
Department=@Department,
lastlogin=getdate(),
logintimes=logintimes+1, 
ip=@ip
where username=@username;

end

select  uid  from users_users where username=@username and adpath=@adpath
  
";

            SqlParameter[] parms = new SqlParameter[]
            {
                new SqlParameter("@username",username),
                new SqlParameter("@adpath",userAd.ADPath),
                new SqlParameter("@displayname",userAd.DisplayName),
                new SqlParameter("@Office",userAd.Office),
                new SqlParameter("@fax",userAd.Fax),
                new SqlParameter("@tel",userAd.Tel),
                new SqlParameter("@Department",userAd.Department),
                new SqlParameter("@email",userAd.Email), 
                new SqlParameter("@avtor",avtor),
                new SqlParameter("@title",userAd.Title),
                new SqlParameter("@ip",HttpContext.Current.Request.UserHostAddress)
            };

            // The scalar from the closing select is taken as the uid.
            object objuid = DBHelper.Instance.ExeScalar(insertuser, parms);
            // No row or a NULL means no uid was found; -1 is returned before any cookie is
            // written.
            if (objuid == null || objuid == DBNull.Value)
            {
                return -1 ;
            }

          // Both locals get the uid; userid is read again from the fetched row below.
          int   uid = userid = int.Parse(objuid.ToString());   


            DataTable user = GetUserInfoById(uid);

            string roles = GetUserRolesString(uid);


            // Rows[0] assumes the row just written is found by uid; an empty table would throw
            // here.
            DataRow r = user.Rows[0];

            userid = int.Parse(r["uid"].ToString());

            // Subkeys hold display data for pages. Text values are URL-encoded so non-ASCII names
            // and cookie separators survive, and the password subkey is always written empty.
            HttpContext.Current.Response.Cookies["userinfo"]["userid"] = userid.ToString();
            HttpContext.Current.Response.Cookies["userinfo"]["username"] = HttpContext.Current.Server.UrlEncode(r["username"].ToString());
            HttpContext.Current.Response.Cookies["userinfo"]["avtor"] = HttpContext.Current.Server.UrlEncode(r["avtor"].ToString());
            HttpContext.Current.Response.Cookies["userinfo"]["displayname"] = HttpContext.Current.Server.UrlEncode(r["displayname"].ToString());
            HttpContext.Current.Response.Cookies["userinfo"]["deptname"] = HttpContext.Current.Server.UrlEncode(r["Department"].ToString());
            HttpContext.Current.Response.Cookies["userinfo"]["roles"] = HttpContext.Current.Server.UrlEncode(roles);
            HttpContext.Current.Response.Cookies["userinfo"]["password"] = "";
            // The userinfo cookie lives 2 days, independent of the forms ticket below.
            HttpContext.Current.Response.Cookies["userinfo"].Expires = System.DateTime.Now.AddDays(2);

            // Same lookup as Logout, so the cookies set here are the ones Logout expires.
            string appPath = "/";
            if (WebConfigurationManager.AppSettings["apppath"] != null)
            {
                appPath = WebConfigurationManager.AppSettings["apppath"].ToString();
            }
            HttpContext.Current.Response.Cookies["userinfo"].Path = appPath;
            // Version 1 ticket named by the uid, valid 7 days and persistent, carrying the
            // semicolon-joined role string as user data so the roles travel with the ticket.
            FormsAuthenticationTicket fticket = new FormsAuthenticationTicket(1, uid.ToString(), DateTime.Now, DateTime.Now.AddDays(7), true, roles);
            string authTicket = FormsAuthentication.Encrypt(fticket);
            HttpCookie authCookie = new HttpCookie(FormsAuthentication.FormsCookieName, authTicket);
            authCookie.Path = appPath;
            // The cookie holding the ticket expires after 2 hours, well before the ticket's own 7
            // days, so the browser drops it first.
            authCookie.Expires = System.DateTime.Now.AddHours(2);

            HttpContext.Current.Response.Cookies.Add(authCookie);


            // Also issues the standard persistent forms cookie for the same uid, after the custom
            // one was added.
            FormsAuthentication.SetAuthCookie(uid.ToString(), true);
            //创建一个身份    
        }

        // The uid from the database row on success, -1 when the directory lookup or the upsert
        // gave nothing.
        return userid;
        
    }

    /// <summary>
    /// 添加一个非域用户
    /// </summary>
    /// <param name="username"></param>
    /// <param name="password"></param>
    /// <param name="displayname"></param>
    /// <param name="office"></param>
    /// <param name="fax"></param>
    /// <param name="tel"></param>
    /// <param name="email"></param>
    /// <param name="department"></param>
    /// <param name="avtor"></param>
    /// <param name="sex"></param>
    /// <param name="title"></param>
    /// <param name="staffcode"></param>
    /// <param name="intro"></param>
    /// <returns></returns>
    public static int AddUser(string username, string password, string displayname, string office, string fax,
             string tel, string email, string department, string avtor, string sex, string title, string staffcode, string intro)
    {
        // Passes false, false, true for ismgr, issec and isstaff.
        return AddUser(username, password, displayname, office, fax,
           tel, email, department, avtor, sex, title, staffcode, intro,false,false,true);
    }
    /// <summary>
    /// 添加一个非域用户
    /// </summary>
    /// <param name="username"></param>
    /// <param name="password"></param>
    /// <param name="displayname"></param>
    /// <param name="office"></param>
    /// <param name="fax"></param>
    /// <param name="tel"></param>
    /// <param name="email"></param>
    /// <param name="department"></param>
    /// <param name="avtor"></param>
    /// <param name="sex"></param>
    /// <param name="title"></param>
    /// <param name="staffcode"></param>
    /// <param name="intro"></param>
    /// <returns></returns>
    public static int AddUser(string username, string password, string displayname, string office, string fax,
             string tel, string email, string department, string avtor, string sex, string title, string staffcode, string intro, bool ismgr, bool issec, bool isstaff)
    {

        // Only empty strings fall back (display name to username, avatar to the default image);
        // null values are passed to the database as they are.
        if (displayname == "") displayname = username;
        if (avtor == "") avtor = "images/avtor.jpg";
        // Encrypted before storing so Login, which encrypts the typed password the same way, can
        // match by equality.
        password = Helper.Encrypt(password);
        // Inserts only when the username is free and returns scope_identity(), the new uid; for an
        // existing username no row changes and -1 is returned.
        string sql = @"

if(not exists(select * from users_users where username=@username))

begin
    insert into users_users(
username,
password,
displayname,
Office,
fax,
tel,
email,
Department,
avtor,
sex,
title,
staffcode, 
createdate,
lastlogin,
ip,
intro,
ismgr,
issec,
isstaff
)
values(
@username,
@password,
@displayname,
@Office,
@fax,
@tel,
@email,
@Department,
@avtor,
@sex,
@title,
@staffcode, 
@createdate,
@lastlogin,
@ip,
@intro,
@ismgr,
@issec,
@isstaff
);

select scope_identity()
end

else
begin
select -1;
end
 
  ";

        // Both timestamps come from the web server clock here, whereas LoginAd and Login use
        // getdate() on the database server.
        SqlParameter[] parms ={ 
                              new SqlParameter ("@username",username),
                              new SqlParameter("@password",password),
                              new SqlParameter("@displayname",displayname),
                              new SqlParameter("@office" ,office), 
                              new SqlParameter ("@fax" ,fax), 
                              new SqlParameter ("@tel" ,tel), 
                              new SqlParameter("@email" ,email), 
                              new SqlParameter("@department" ,department), 
                              new SqlParameter ("@avtor" ,avtor), 
                              new SqlParameter ("@sex" ,sex), 
                              new SqlParameter ("@title" ,title), 
                              new SqlParameter ("@staffcode" ,staffcode),
                              new SqlParameter("@createdate",DateTime .Now ),
                              new SqlParameter("@lastlogin",DateTime .Now),
                              new SqlParameter("@IP",HttpContext .Current.Request.UserHostAddress),
                              new SqlParameter("@intro",intro),
                              new SqlParameter("@ismgr",ismgr),
                              new SqlParameter("@issec",issec),
                              new SqlParameter("@isstaff",isstaff)
                              
                              };
        object o = DBHelper.Instance.ExeScalar(sql, parms);
        // The scalar is parsed as text, e.g. a new identity 42 gives 42 and a taken username gives
        // -1; unlike Register, nothing signs the new user in.
        int uid = int.Parse(o.ToString());
        return uid;
    }


    /// <summary>
    /// 注册一个新的用户 
    /// </summary>
    /// <param name="username"></param>
    /// <param name="password"></param>
    /// <param name="displayname"></param>
    /// <param name="office"></param>
    /// <param name="fax"></param>
    /// <param name="tel"></param>
    /// <param name="email"></param>
    /// <param name="department"></param>
    /// <param name="avtor"></param>
    /// <param name="sex"></param>
    /// <param name="title"></param>
    /// <param name="staffcode"></param>
    /// <param name="intro"></param>
    /// <returns></returns>
    public static int Register(string username, string password, string displayname, string office, string fax,
         string tel, string email, string department, string avtor, string sex, string title, string staffcode, string intro)
    {

        // Same defaults as AddUser: only empty strings are replaced.
        if (displayname == "") displayname = username;
        if (avtor == "") avtor = "images/avtor.jpg";
        // Same insert-if-absent as AddUser but without ismgr, issec and isstaff in the column
        // list.
        string sql = @"

if(not exists(select * from users_users where username=@username))

begin
    insert into users_users(
username,
password,
displayname,
Office,
fax,
tel,
email,
Department,
avtor,
sex,
title,
staffcode, 
createdate,
lastlogin,
ip,
intro
)
values(
@username,
@password,
@displayname,
@Office,
@fax,
@tel,
@email,
@Department,
@avtor,
@sex,
@title,
@staffcode, 
@createdate,
@lastlogin,
@ip,
@intro
);

select scope_identity()
end

else
begin
select -1;
end
 
  ";

        SqlParameter[] parms ={ 
                              new SqlParameter ("@username",username),
                              new SqlParameter("@password",Helper.Encrypt(password)),
                              new SqlParameter("@displayname",displayname),
                              new SqlParameter("@office" ,office), 
                              new SqlParameter ("@fax" ,fax), 
                              new SqlParameter ("@tel" ,tel), 
                              new SqlParameter("@email" ,email), 
                              new SqlParameter("@department" ,department), 
                              new SqlParameter ("@avtor" ,avtor), 
                              new SqlParameter ("@sex" ,sex), 
                              new SqlParameter ("@title" ,title), 
                              new SqlParameter ("@staffcode" ,staffcode),
                              new SqlParameter("@createdate",DateTime .Now ),
                              new SqlParameter("@lastlogin",DateTime .Now),
                              new SqlParameter("@IP",HttpContext .Current.Request.UserHostAddress),
                              new SqlParameter("@intro",intro)  
                              };
        // Yields the new uid, or -1 when the username is already taken.
        object o = DBHelper.Instance.ExeScalar(sql, parms);
        int uid = int.Parse(o.ToString());

        // Only a fresh account is signed in; a taken username returns -1 with no cookies written.
        if (uid > 0)
        {
            DataTable user = GetUserInfoById(uid);

            string roles = GetUserRolesString(uid);


            // Rows[0] relies on the row inserted above being found by the new uid.
            DataRow r = user.Rows[0];


            // Same cookie layout as LoginAd, except the userid subkey is URL-encoded too.
            HttpContext.Current.Response.Cookies["userinfo"]["userid"] = HttpContext.Current.Server.UrlEncode(uid.ToString());
            HttpContext.Current.Response.Cookies["userinfo"]["username"] = HttpContext.Current.Server.UrlEncode(r["username"].ToString());
            HttpContext.Current.Response.Cookies["userinfo"]["avtor"] = HttpContext.Current.Server.UrlEncode(r["avtor"].ToString());
            HttpContext.Current.Response.Cookies["userinfo"]["displayname"] = HttpContext.Current.Server.UrlEncode(r["displayname"].ToString());
            HttpContext.Current.Response.Cookies["userinfo"]["deptname"] = HttpContext.Current.Server.UrlEncode(r["Department"].ToString());
            HttpContext.Current.Response.Cookies["userinfo"]["roles"] = HttpContext.Current.Server.UrlEncode(roles);
            HttpContext.Current.Response.Cookies["userinfo"]["password"] = "";
            HttpContext.Current.Response.Cookies["userinfo"].Expires = System.DateTime.Now.AddDays(2);

            string appPath = "/";
            if (WebConfigurationManager.AppSettings["apppath"] != null)
            {
                appPath = WebConfigurationManager.AppSettings["apppath"].ToString();
            }
            HttpContext.Current.Response.Cookies["userinfo"].Path = appPath;
            // Same ticket as LoginAd: 7-day persistent ticket inside a 2-hour cookie, roles as
            // user data.
            FormsAuthenticationTicket fticket = new FormsAuthenticationTicket(1, uid.ToString(), DateTime.Now, DateTime.Now.AddDays(7), true, roles);
            string authTicket = FormsAuthentication.Encrypt(fticket);
            HttpCookie authCookie = new HttpCookie(FormsAuthentication.FormsCookieName, authTicket);
            authCookie.Path = appPath;
            authCookie.Expires = System.DateTime.Now.AddHours(2);

            HttpContext.Current.Response.Cookies.Add(authCookie);


            FormsAuthentication.SetAuthCookie(uid.ToString(), true);
            //创建一个身份    

        }
        return uid;
    }


    /// <summary>
    /// 登陆
    /// </summary>
    /// <param name="username"></param>
    /// <param name="password"></param>
    /// <returns></returns>
    public static int Login(string username, string password)
    {
        // Two statements in one batch: the select produces the uid used as the scalar, and the
        // update stamps lastlogin, logintimes and ip for the same username and encrypted password.
        // With no match the select returns no row and the update changes nothing.
        string sql = @" select uid  from users_users where username=@username and password=@password;
           update users_users set lastlogin=getdate(),logintimes=logintimes+1, 
          ip=@ip where username=@username and password=@password
        ";

        SqlParameter[] parms ={
                              new SqlParameter("@username",username),
                              new SqlParameter("@password",Helper.Encrypt(password)),
                              new SqlParameter("@ip",HttpContext .Current.Request.UserHostAddress)
                              };
        object obj = DBHelper.Instance.ExeScalar(sql, parms);
        // No matching username and password pair gives -1 and no cookies.
        if (obj == null || obj == DBNull.Value)
            return -1;
        int uid = int.Parse(obj.ToString());

        // Writes the same userinfo cookie and forms ticket as Register, but makes no SetAuthCookie
        // call.
        if (uid > 0)
        {
            DataTable user = GetUserInfoById(uid);

            string roles = GetUserRolesString(uid);


            DataRow r = user.Rows[0];


            HttpContext.Current.Response.Cookies["userinfo"]["userid"] = HttpContext.Current.Server.UrlEncode(uid.ToString());
            HttpContext.Current.Response.Cookies["userinfo"]["username"] =HttpContext.Current.Server.UrlEncode(r["username"].ToString());
            HttpContext.Current.Response.Cookies["userinfo"]["avtor"] = HttpContext.Current.Server.UrlEncode(r["avtor"].ToString());
            HttpContext.Current.Response.Cookies["userinfo"]["deptname"] = HttpContext.Current.Server.UrlEncode(r["Department"].ToString());
            HttpContext.Current.Response.Cookies["userinfo"]["displayname"] = HttpContext.Current.Server.UrlEncode(r["displayname"].ToString());
            HttpContext.Current.Response.Cookies["userinfo"]["roles"] = HttpContext.Current.Server.UrlEncode(roles);
            HttpContext.Current.Response.Cookies["userinfo"]["password"] = "";
            HttpContext.Current.Response.Cookies["userinfo"].Expires = System.DateTime.Now.AddDays(2);

            string appPath = "/";
            if (WebConfigurationManager.AppSettings["apppath"] != null)
            {
                appPath = WebConfigurationManager.AppSettings["apppath"].ToString();
            }
            HttpContext.Current.Response.Cookies["userinfo"].Path = appPath;
            FormsAuthenticationTicket fticket = new FormsAuthenticationTicket(1, uid.ToString(), DateTime.Now, DateTime.Now.AddDays(7), true, roles);
            string authTicket = FormsAuthentication.Encrypt(fticket);
            HttpCookie authCookie = new HttpCookie(FormsAuthentication.FormsCookieName, authTicket);
            authCookie.Path = appPath;
            authCookie.Expires = System.DateTime.Now.AddHours(2);

            HttpContext.Current.Response.Cookies.Add(authCookie);
        }

        // The matched uid, or -1 from the check above.
        return uid;
    }
    /// <summary>
    /// 删除角色 
    /// </summary>
    /// <param name="id"></param>
    public static void DeleteRoles(int id)
    {
        // Removes only the users_roles row; memberships in users_usersinroles store the rolename,
        // not this id, and are left in place.
        string sql = "delete from users_roles where id=" + id;
        DBHelper.Instance.ExeNonquery(sql);
    }
    /// <summary>
    /// 更新角色 
    /// </summary>
    /// <param name="id"></param>
    /// <param name="rolename"></param>
    public static void UpdateRoles(int id, string rolename)
    {
        // Renames the role in users_roles only; existing memberships keep the old rolename text.
        string sql = "update users_roles set rolename=@rolename where id=@id";

        SqlParameter[] parms ={
                                  new SqlParameter ("@id",id),
                                  new SqlParameter ("@rolename",rolename )
                              };

        DBHelper.Instance.ExeNonquery(sql, parms);

    }

    public static void CreateRoles(string rolename)
    {
        // Creates the role with an empty roletype.
        CreateRoles(rolename, "");
    }
    public static void CreateRoles(string rolename, string roletype)
    {
        // New roles always get issystem '0', so GetAllRoles lists them after system roles.
        string sql = @"insert into users_roles(rolename,issystem,roletype)
             values(@rolename,'0',@roletype)";


        SqlParameter[] parms ={
                             
                                  new SqlParameter ("@rolename",rolename ),
                                   new SqlParameter ("@roletype",roletype)
                              };
        DBHelper.Instance.ExeNonquery(sql, parms);

    }
    /// <summary>
    /// 根据id 获取用户信息 
    /// </summary>
    /// <param name="uid"></param>
    /// <returns></returns>
    public static DataTable GetUserInfoById(int uid)
    {
        // All columns of one user; the table is empty when the uid does not exist, and the sign-in
        // methods index Rows[0] assuming it does.
        string sql = "select * from users_users where uid=" + uid;
        return DBHelper.Instance.ExeDataSet(sql).Tables[0];
    }
    /// <summary>
    /// 获取用户的角色字符串，以；分开 
    /// </summary>
    /// <param name="uid"></param>
    /// <returns></returns>
    public static string GetUserRolesString(int uid)
    {
        // Joins every membership row's rolename with ";", e.g. rows admin and editor build
        // "admin;editor;" and the trailing ";" is cut to give "admin;editor".
        string r = "";
        string sql = "select * from users_usersinroles   where uid='" + uid + "'";
        DataTable dt = DBHelper.Instance.ExeDataSet(sql).Tables[0];
        foreach (DataRow row in dt.Rows)
        {
            r += row["rolename"].ToString() + ";";
        }

        // With no rows r stays "", which is what callers put in the cookie and ticket.
        if (r.EndsWith(";"))
        {
            r = r.Substring(0, r.Length - 1);
        }
        return r; 
    }
    /// <summary>
    /// 获取所有的用户
    /// </summary> 
    /// <returns></returns>
    public static DataSet GetAllUsers()
    {
        return GetAllUsers("");
    }
    /// <summary>
    /// 获取所有的用户
    /// </summary>
    /// <param name="searchkey"></param>
    /// <returns></returns>
    public static DataSet GetAllUsers(string searchkey)
    {
        string sql = "";
        // Null or empty means every user sorted by username; otherwise the key is matched anywhere
        // in username and displayname joined together.
        if (string.IsNullOrEmpty(searchkey))
        {
            sql = " select * from users_users order by username asc ";
        }
        else
        {
            sql = " select * from users_users where username+displayname like @searchkey order by username asc ";
        }
        // The parameter is supplied in both cases; the unfiltered query simply ignores it. A key
        // "li" becomes "%li%".
        SqlParameter[] parms = { new SqlParameter("@searchkey", "%" + searchkey + "%") };
        return DBHelper.Instance.ExeDataSet(sql, parms);
    }
    /// <summary>
    /// 获取相同部门的用户
    /// </summary>
    /// <param name="uid"></param>
    /// <returns></returns>
    public static DataTable GetMyDeptStaff(int uid)
    {
        // Everyone sharing the given user's department, excluding that user; a uid with no row
        // gives an empty table.
        string sql = "select * from users_users where department in (select department from users_users where uid="
            + uid + ") and uid<>" + uid;
        return DBHelper.Instance.ExeDataSet(sql).Tables[0];
    }
    /// <summary>
    /// 获取某个部门的用户
    /// </summary>
    /// <param name="deptname"></param>
    /// <returns></returns>
    public static DataSet GetUsersByDept(string deptname)
    {
        string sql = " select * from users_users where department=@deptname";
        // Null becomes DBNull, and under the default ANSI_NULLS setting department=NULL matches no
        // row, so a null deptname returns nothing.
        SqlParameter[] parms = { new SqlParameter("@deptname", (object)deptname ?? DBNull.Value) };
        return DBHelper.Instance.ExeDataSet(sql, parms);
    }
    /// <summary>
    /// 列出所有角色
    /// </summary>
    /// <returns></returns>
    public static DataTable GetAllRoles()
    {
        // issystem desc lists system roles before the ones CreateRoles adds.
        string sql = "select * from users_roles  order by issystem desc ";

        return DBHelper.Instance.ExeDataSet(sql).Tables[0];
    }
    /// <summary>
    /// 删除一个用户
    /// </summary>
    /// <param name="uid"></param>
    public static void DeleteUser(int uid)
    {
        // Removes only the users_users row; role memberships for this uid stay in
        // users_usersinroles.
        string sql = " delete from users_users where uid=" + uid;
        DBHelper.Instance.ExeNonquery(sql);
    }
    /// <summary>
    /// 删除一个用户
    /// </summary>
    /// <param name="username"></param>
    public static void DeleteUser(string username)
    {
        string sql = " delete from users_users where username=@username";
        // Null becomes DBNull, which under the default ANSI_NULLS setting deletes nothing.
        SqlParameter[] parms = { new SqlParameter("@username", (object)username ?? DBNull.Value) };
        DBHelper.Instance.ExeNonquery(sql, parms);
    }


    /// <summary>
    /// 获取部门信息 
    /// </summary>
    /// <returns></returns>
    public static DataSet GetDept()
    {
        // Only id and catname are read.
        string sql = " select id,catname from users_dept ";

        return DBHelper.Instance.ExeDataSet(sql);
    }
    /// <summary>
    /// 更新一个用户
    /// </summary> 
    /// <returns></returns>
    public static int UpdateUser(int uid, string username,
        string password, string email, string department,
        string displayname, string tel, string fax, string office,
        string title, string staffcode, string avtor, string sex, string intro )
    {

        // Null for all three flags, so the coalesce clauses below leave ismgr, issec and isstaff
        // as stored.
        return  UpdateUser(uid, username,
         password, email, department,
         displayname, tel, fax, office,
         title, staffcode, avtor, sex, intro,null,null,null);
    }

     /// <summary>
    /// 更新一个用户
    /// </summary> 
    /// <returns></returns>
    public static int UpdateUser(int uid, string username,
        string password, string email, string department,
        string displayname, string tel, string fax, string office,
        string title, string staffcode, string avtor, string sex, string intro ,bool? ismgr,bool? issec,bool? isstaff )
    {
        bool changepassword = false;
        string sql = "";
        // A null or empty password means keep the stored one, which picks the statement without
        // the password column.
        if (string.IsNullOrEmpty(password))
        {
            changepassword = false;
        }
        else
        {
            changepassword = true;
            password = Helper.Encrypt(password);
        }



        // Only empty strings fall back to the username and the default avatar, as in AddUser.
        if (displayname == "") displayname = username;
        if (avtor == "") avtor = "images/avtor.jpg";



        // Null flags become DBNull so coalesce(@flag, column) keeps the current value; e.g. ismgr
        // null and issec true changes only issec.
        SqlParameter[] parms ={                               
                              new SqlParameter("@password",password),                      
                              new SqlParameter ("@email" ,email), 
                              new SqlParameter("@department" ,department), 
                              new SqlParameter("@displayname",displayname),
                              new SqlParameter ("@tel" ,tel), 
                              new SqlParameter ("@fax" ,fax), 
                              new SqlParameter("@office" ,office), 
                              new SqlParameter ("@title" ,title), 
                              new SqlParameter ("@staffcode" ,staffcode), 
                              new SqlParameter ("@avtor" ,avtor), 
                              new SqlParameter ("@sex" ,sex), 
                              new SqlParameter("@intro",intro),
                              new SqlParameter("@ismgr",(object)ismgr ?? DBNull.Value),
                              new SqlParameter("@issec",(object)issec ?? DBNull.Value),
                              new SqlParameter("@isstaff",(object)isstaff ?? DBNull.Value),            
                               new SqlParameter("@uid", uid),
                              
                              };

        if (changepassword )
        {
            // Used when a new password was given; it writes the encrypted value along with the
            // profile fields.
            sql = @"
               update users_users set 
 Password=@password,
email=@email,
Department=@Department,
displayname=@displayname,
Tel=@tel,
fax=@fax,
staffcode=@staffcode,
Office=@office,
title=@title,
avtor=@avtor,
sex=@sex,
intro=@intro,
ismgr=coalesce(@ismgr,ismgr),
issec=coalesce(@issec,issec),
isstaff=coalesce(@isstaff,isstaff)

where uid=@uid;
 
select  @uid

  ";


        }
        else
        {
            // Same update without the password column; the @password parameter is still attached
            // but unused.
            sql = @"
                  update users_users set 
email=@email,
Department=@Department,
displayname=@displayname,
Tel=@tel,
fax=@fax,
Office=@office,
title=@title,
avtor=@avtor,
staffcode=@staffcode,
sex=@sex,
intro=@intro,
ismgr=coalesce(@ismgr,ismgr),
issec=coalesce(@issec,issec),
isstaff=coalesce(@isstaff,isstaff)
where uid=@uid; 
select  @uid


  ";
        }

        // Returns the uid as passed, whether or not a row with that uid existed.
        return int.Parse(  DBHelper.Instance.ExeScalar(sql, parms).ToString()); 
    }

    /// <summary>
    /// 修改用户角色， 
    /// </summary>
    /// <param name="uid"></param>
    /// <param name="roles"></param>
    public static void UpdateUserRoles(int uid, string[] roles)
    {
        // Replace-all: every membership of the uid is deleted first, so an empty array leaves the
        // user with no roles.
        DBHelper.Instance.ExeNonquery("delete from users_usersinroles where uid='" + uid + "'");
        // Each statement runs on its own, so if one insert fails the deletes and the inserts
        // before it stay applied; duplicate names are each inserted.
        foreach (string s in roles)
        {
            // Empty names, e.g. from splitting "a;;b", are skipped.
            if (s != "")
            {
                SqlParameter[] parms = { new SqlParameter("@rolename", (object)s ?? DBNull.Value) };
                DBHelper.Instance.ExeNonquery("insert into users_usersinroles(uid,rolename) values('" + uid + "' ,@rolename)  ", parms);
            }
        }
    }

    /// <summary>
    /// 修改密码 
    /// </summary>
    /// <param name="uid"></param>
    /// <param name="oldpwd"></param>
    /// <param name="newpwd"></param>
    /// <returns>uid，旧密码错误时为-1</returns>
    public static int ChangePwd(int uid, string oldpwd, string newpwd)
    {
        // Returns -1 when the uid and old password do not match, leaving the row unchanged;
        // otherwise sets the new password and returns the uid.
        string sql = @"
            
if (not exists (select * from users_users where uid=@uid and password=@oldpwd))
    begin
    select   -1
    return
end
else
begin
 
update users_users set password=@newpwd  where uid=@uid  
 select @uid  
end   
";
        // Both passwords are encrypted so the old one compares against the stored encrypted value.
        SqlParameter[] parms =
        {
            new SqlParameter("@uid",uid),
            new SqlParameter("@oldpwd",Helper.Encrypt(oldpwd)),
            new SqlParameter ("@newpwd",Helper.Encrypt(newpwd))
        };

        return int.Parse(DBHelper.Instance.ExeScalar(sql, parms).ToString());
    }
    /// <summary>
    /// 获取用户通过电子邮件地址
    /// </summary>
    /// <param name="email"></param>
    /// <returns></returns>
    public static DataTable GetUserInfoByEmail(string email)
    {
        // Can return several rows when addresses are shared.
        string sql = @"
             select * from  users_users where email=@email
           ";
        SqlParameter[] parms = { new SqlParameter("@email", email) };
        return DBHelper.Instance.ExeDataSet(sql, parms).Tables[0];
    }
    /// <summary>
    /// 发送密码的验证码到电子邮件 
    /// </summary>
    /// <param name="email"></param>
    public static bool SendCode(string email)
    {
        // Only checks for an "@"; a null email throws here.
        if (!email.Contains("@")) return false;
        string sql = "select uid,username from users_users where email=@email";
        SqlParameter[] parms = { new SqlParameter("@email", email) };
        DataTable dt = DBHelper.Instance.ExeDataSet(sql, parms).Tables[0];
        // When several accounts share the address, only the first row returned gets a code.
        if (dt.Rows.Count > 0)
        {
            #region
            DataRow row = dt.Rows[0];
            string uid = row["uid"].ToString();
            string username = row["username"].ToString();

            // The code is stored in users_getpwd and later checked by GetPwd.
            string code = Helper.GetRand(6);
            string appPath = AppHelper.GetAppPath();
            string url = "";

            if (appPath == "/")
            {
                url = "http://" + Helper.GetWebconfig("host") + "/chagepwd.aspx?uid=" + uid + "&code=" + code;
            }
            else
            {
                if (!appPath.EndsWith("/")) appPath += "/";
                url = "http://" + Helper.GetWebconfig("host") + appPath + "chagepwd.aspx?uid=" + uid + "&code=" + code;

            }

            // The 48-hour validity in the mail text matches the window GetPwd checks.
            string body = "Dear " + username + @":<br> 您已经要求取回密码，48小时内有效，请单击  <a target=_blank href=" + url + @" >" +
                url + @"</a> 更改密码，如果此邮件不是您所申请，可以忽略";


            // The code is stored before sending, so the row stays even when the mail fails and
            // false is returned.
            sql = @"insert into users_getpwd(uid,display) values(" + uid + "," + code + " )";
            DBHelper.Instance.ExeNonquery(sql);
            #endregion
            // Any mail exception turns into false.
            try
            {
                Helper.Sendmail(email, "取回密码", body);
                return true;
            }
            catch { return false; }
        }
        else
        {
            return false;
        }
    }
    /// <summary>
    /// 设置新的密码 
    /// </summary>
    /// <param name="uid"></param>
    /// <param name="code"></param>
    /// <param name="password"></param>
    /// <returns></returns>
    public static bool GetPwd(int uid, string code, string password)
    {
        string sql = @" select count(*)  from users_getpwd where uid=" + uid + " and display=@code and tries<5 and createdate>=dateadd(hh,-48,getdate())    ";//验证码是6位随机数字非hash值，所以此处要验证数字转换是否成功；错5次后作废
        int number;
        // A code that does not parse fails before any database access and does not add a try.
        if (!int.TryParse(code, out number))
            return false;
        SqlParameter[] parms = { new SqlParameter("@code", number) };
        // Valid only when a row for this uid has that code, fewer than 5 tries and was created
        // within the last 48 hours.
        if (int.Parse(DBHelper.Instance.ExeScalar(sql, parms).ToString()) <= 0)
        {
            // A wrong code adds one try to every code row of the uid, so five wrong attempts
            // disable all its outstanding codes.
            DBHelper.Instance.ExeNonquery("update users_getpwd set tries=tries+1 where uid=@uid", new SqlParameter[] { new SqlParameter("@uid", uid) });
            return false;
        }
        // On success the password is set, all codes for this uid are deleted, and codes of any
        // user older than 3 days are purged: created 4 days ago gives datediff -4, which is below
        // -3.
        sql = @"
            update users_users set password=@password where uid=" + uid + @" 
             delete from users_getpwd where uid=" + uid + @" ; 
             delete from users_getpwd where  datediff(d,getdate(),createdate)<-3 ; 
           ";
        // Encrypted as elsewhere so Login can match it.
        SqlParameter[] updateParms = { new SqlParameter("@password", Helper.Encrypt(password)) };

        DBHelper.Instance.ExeNonquery(sql, updateParms);
        return true;
    }

    public static void DeleteAllUsers(bool isclearId)
    {
        string sql = ""; 

        // truncate also resets the identity, so the next uid restarts at the seed; delete keeps
        // the counter running.
        if (isclearId == true)
        {
            sql = " truncate table users_users ";
        }
        else{
            sql = " delete from users_users";
        }

        DBHelper.Instance.ExeNonquery(sql);

    }


    public static void InitData()
    {


        // An empty search string is passed to get the directory users to copy.
        List<ADUserInfo> users = ADHelper.SearchAdUsers(""); 
         // One connection and one command are reused for every user.
         SqlConnection con = new SqlConnection(Helper.GetCon());
           SqlCommand com = new SqlCommand();
           com.Connection = con;
           con.Open();
           try
           {
         foreach (ADUserInfo u in users)
         {
             // Insert-if-absent by username: new rows get the default avatar and logintimes 1;
             // existing rows only refresh contact fields and displayname, leaving adpath,
             // department, avtor and counters as they were.
             com.CommandText = @"


if(not exists( select * from users_users where username=@username))
begin
insert into users_users(username,office,tel,fax,email,title,displayname, createdate,lastlogin,avtor,logintimes)
values(@username,@office,@tel,@fax,@email,@title,@displayname,getdate(),getdate(),'images/avtor.jpg',1)
end
else
begin
update users_users set office=@office,tel=@tel,fax=@fax,email=@email,title=@title,displayname=@displayname where username=@username
end


";
            com.Parameters.AddWithValue("@username", u.Username);
            com.Parameters.AddWithValue("@office", u.Office);
            com.Parameters.AddWithValue("@tel", u.Tel);
            com.Parameters.AddWithValue("@fax", u.Fax);
            com.Parameters.AddWithValue("@email", u.Email);
            com.Parameters.AddWithValue("@title", u.Title);
            com.Parameters.AddWithValue("@displayname", u.DisplayName);
            com.ExecuteNonQuery();
            // Parameters are cleared so the next iteration can add the same names again.
            com.Parameters.Clear();
        }
           }
           finally
           {
        // The connection closes even when a user fails; the remaining users in the list are then
        // skipped.
        con.Close();
           }

    }

  
}
