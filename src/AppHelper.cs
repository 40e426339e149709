/*
 * Reads the apppath setting from the web config, falling back to "/", and appends a slash when it
 * is missing, so "site" becomes "site/".
 */
using System.Web.Configuration;

/// <summary>
/// 应用程序帮助类
/// </summary>
public class AppHelper
{
    /// <summary>
    /// 应用程序虚拟根路径，以/结尾
    /// </summary>
    public static string GetAppPath()
    {
        string appPath = WebConfigurationManager.AppSettings["apppath"] ?? "/";
        if (!appPath.EndsWith("/"))
        {
            appPath += "/";
        }
        return appPath;
    }
}
