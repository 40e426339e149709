/*
 * Exposes the current request's user identity as static properties read from a "userinfo" cookie
 * and from the forms-authentication ticket. When Helper.IsUseAd is set and the cookie is absent,
 * each identity getter first calls UsersHelper.LoginAd with the account part of the login name and
 * then reads the cookie. The user id comes from the ticket, not the cookie. Roles are fetched
 * through UsersHelper.GetUserRolesString for that id. IsAuth, IsInRole and IsInAnyRoles build on
 * those two values.
 */
using System;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Web;
using System.Web.Security;
using System.Web.UI.WebControls;

using System.Web.SessionState;
using System.Xml.Serialization;

public class UserHelper
{
    #region 保留方法 SimpleCMS 后台登录检查
    [Obsolete("GetSamaccountName  is used with ad integate ")]
    public static string GetSamaccountName(string username)
    {
        if (username.Contains("\\"))
        {
            return username.Split('\\')[1];
        }
        else
        {
            return username;
        }
    }
    [Obsolete("GetSamaccountName  is used with ad integate ")]
    public static string GetSamaccountName()
    {
        string username = System.Web.HttpContext.Current.User.Identity.Name;
        return GetSamaccountName(username);
    }

    /// <summary>
    /// Returns the URL-decoded "username" value of the userinfo cookie, or an empty string when
    /// there is still no cookie after the optional AD login.
    /// </summary>
    public static string GetLoginName
    {
        get
        {
            if (Helper.IsUseAd)
            {
                if (System.Web.HttpContext.Current.Request.Cookies["userinfo"] == null)
                {
                    UsersHelper.LoginAd(GetSamaccountName());
                }
            }
            if (System.Web.HttpContext.Current.Request.Cookies["userinfo"] != null)
            {
                return System.Web.HttpContext.Current.Server.UrlDecode(System.Web.HttpContext.Current.Request.Cookies["userinfo"]["username"]);

            }
            return ""; 
        }
    }
    /// <summary>
    /// Same pattern as GetLoginName for the "password" value; unlike Password below, the value is
    /// only URL-decoded and not passed through Helper.SimpleDecryptStr.
    /// </summary>
    public static string GetPwd
    {
        get
        {
            if (Helper.IsUseAd)
            {
                if (System.Web.HttpContext.Current.Request.Cookies["userinfo"] == null)
                {
                    UsersHelper.LoginAd(GetSamaccountName());
                }
            }
           
              if (System.Web.HttpContext.Current.Request.Cookies["userinfo"] != null)
            {
                return System.Web.HttpContext.Current.Server.UrlDecode(System.Web.HttpContext.Current.Request.Cookies["userinfo"]["password"]);

            }
            return "";
               
        }
    }
  
    public static string GetDomain
    {
        get
        {
            if (Helper.IsUseAd)
            {
                if (System.Web.HttpContext.Current.Request.Cookies["userinfo"] == null)
                {
                    UsersHelper.LoginAd(GetSamaccountName());
                }
            }
            if (System.Web.HttpContext.Current.Request.Cookies["userinfo"] != null)
            {
                return System.Web.HttpContext.Current.Server.UrlDecode(System.Web.HttpContext.Current.Request.Cookies["userinfo"]["domain"]);

            }
            return "";
                
        }
    }

    public static string GetDeptname
    {
        get
        {
            if (Helper.IsUseAd)
            {
                if (System.Web.HttpContext.Current.Request.Cookies["userinfo"] == null)
                {
                    UsersHelper.LoginAd(GetSamaccountName());
                }
            }
           
             if (System.Web.HttpContext.Current.Request.Cookies["userinfo"] != null)
            {
                return System.Web.HttpContext.Current.Server.UrlDecode(System.Web.HttpContext.Current.Request.Cookies["userinfo"]["deptname"]);

            }
             return "";
                
        }
    }

    /// <summary>
    /// Requires the userinfo cookie but takes the id from the forms ticket, so a cookie without a
    /// valid ticket yields -1.
    /// </summary>
    public static int GetUserId
    {
        get
        {
            if (Helper.IsUseAd)
            {
                if (System.Web.HttpContext.Current.Request.Cookies["userinfo"] == null)
                {
                    UsersHelper.LoginAd(GetSamaccountName());
                }
            }
            if (System.Web.HttpContext.Current.Request.Cookies["userinfo"] != null)
            {
                return TicketUserId;
            }
            return -1;
              
        }

    }
    /// <summary>
    /// Reads the "displayname" value, not the "username" value that GetLoginName returns.
    /// </summary>
    public static string GetUserName
    {
        get
        {
            if (Helper.IsUseAd)
            {
                if (System.Web.HttpContext.Current.Request.Cookies["userinfo"] == null)
                {
                    UsersHelper.LoginAd(GetSamaccountName());
                }
            }
            if (System.Web.HttpContext.Current.Request.Cookies["userinfo"] != null)
            {
                return System.Web.HttpContext.Current.Server.UrlDecode(System.Web.HttpContext.Current.Request.Cookies["userinfo"]["displayname"]);

            }
            return "";
                
        }

    }
    /// <summary>
    /// True only for ids above zero, so both the -1 of a missing ticket and a ticket naming user 0
    /// count as not authenticated.
    /// </summary>
    public static bool IsAuth
    {
        get
        {
            if (GetUserId <= 0)
            {
                return false;
            }
            return true;
                
        }
    }

    /// <summary>
    /// Unlike the getters above, this never triggers the AD login and returns an empty string when
    /// the cookie is absent.
    /// </summary>
    public static string Password
    {

        get
        {
            if (System.Web.HttpContext.Current.Request.Cookies["userinfo"] != null)
            {
                return Helper.SimpleDecryptStr(System.Web.HttpContext.Current.Server.UrlDecode(System.Web.HttpContext.Current.Request.Cookies["userinfo"]["password"]));
            }

            return "";
        }
    }
    /// <summary>
    /// Returns the semicolon-separated role string for the ticket's user, or an empty string when
    /// the cookie is missing or there is no valid ticket id.
    /// </summary>
    public static string Role
    {
        get
        {
            int uid = TicketUserId;
             if (System.Web.HttpContext.Current.Request.Cookies["userinfo"] != null && uid > 0)
            {
                return UsersHelper.GetUserRolesString(uid);
            }
            return "";
               
        }
    }

    /// <summary>
    /// 登录时签发的票据（已加密签名）中的用户id，没有有效票据时为-1
    /// </summary>
    private static int TicketUserId
    {
        get
        {
            HttpCookie auth = System.Web.HttpContext.Current.Request.Cookies[FormsAuthentication.FormsCookieName];
            FormsAuthenticationTicket ticket = null;
            if (auth != null && !string.IsNullOrEmpty(auth.Value))
            {
                try
                {
                    // A malformed cookie value makes Decrypt throw ArgumentException, which is
                    // handled the same as having no ticket.
                    ticket = FormsAuthentication.Decrypt(auth.Value);
                }
                catch (ArgumentException)
                {
                }
            }
            int uid;
            // The ticket's Name must be the numeric user id, e.g. "42" gives 42; an expired ticket
            // or a non-numeric name gives -1.
            if (ticket == null || ticket.Expired || !int.TryParse(ticket.Name, out uid))
            {
                return -1;
            }
            return uid;
        }
    }

    /// <summary>
    /// Case-insensitive test of whether any of the user's roles appears in a semicolon-separated
    /// list, e.g. roles "Admin;Editor" and list "editor;guest" match on "editor". Empty entries in
    /// the user's roles, such as the one after a trailing ';', are skipped. A user with no roles
    /// gets false, and a null list throws.
    /// </summary>
    public static bool IsInAnyRoles(string rolelists)
    {
        string myrole = UserHelper.Role.ToLower(); 
        string[] roleallow = myrole.Split(';');
        string[] rolecheckarr = rolelists.Split(';');
        foreach (string r in roleallow)
        {
            if (!string.IsNullOrEmpty(r))
            {
                foreach (string allow in rolecheckarr)
                {
                    if (r == allow.ToLower())
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }
    /// <summary>
    /// Same case-insensitive comparison against a single role name; a null role throws.
    /// </summary>
    public static bool IsInRole(string role)
    {
        role = role.ToLower();
        string myrole = UserHelper.Role.ToLower();
        string[] roleallow = myrole.Split(';');
        foreach (string r in roleallow)
        {
            if (!string.IsNullOrEmpty(r))
            {
                if (r == role)
                {
                    return true;
                }
            }
        }
        return false;
    }

    #endregion

}
