/*
 * Static helpers for an ASP.NET Web Forms site. They export a DataTable as a tab-separated
 * download that opens in Excel, build paging SQL and HTML pager links, read and write XML settings
 * files and web.config values, and wrap the ASP.NET cache and session. They also register alert
 * and redirect scripts on pages, sync CheckBoxList selections with semicolon strings, and send
 * mail. Members that read HttpContext.Current, such as the config, session and XML-file helpers,
 * must run inside a request; GetMapPath instead falls back to the application base directory. App
 * settings and connection strings are cached in the shared ASP.NET cache under their own names
 * with no expiry, so Refresh with an empty prefix drops them too and forces a reread. Sendmail
 * reads a web.config switch through GetWebconfig, loads SMTP settings via ReadConfigXml and
 * ReadConfigValue, cleans the list with FormatEmail and hands off to one of two senders.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Caching;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.Configuration;
using System.Configuration;
using System.Xml;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.DirectoryServices;


/// <summary>
/// 帮助类
/// </summary>
public class Helper
{
    /// <summary>
    /// 将数据输出为excel
    /// </summary>
    /// <param name="p_Table">数据</param>
    /// <param name="p_Response"> Response</param>
    /// <param name="p_Title">标题</param>
    public static void ToExcelByDataTable(DataTable p_Table, HttpResponse p_Response, string p_Title)
    {

        // Row and column counts are read once; every row is then written as one line of
        // tab-separated text rather than a real workbook, and the .xls name and ms-excel type make
        // the browser hand it to Excel.
        int i = p_Table.Rows.Count;
        int j = p_Table.Columns.Count;
        // Clearing and buffering discard anything the page already wrote, so only the export
        // reaches the client.
        p_Response.Clear();
        p_Response.Buffer = true;
        // The title is URL-path encoded so non-ASCII characters are percent-escaped in the header.
        p_Response.AppendHeader("Content-Disposition", "attachment;filename=" + HttpUtility.UrlPathEncode(p_Title) + ".xls");
        p_Response.ContentType = "application/ms-excel";
        // Charset and body encoding are both gb2312, so Chinese headers and cells are written in
        // the encoding the header declares.
        p_Response.Charset = "gb2312";
        p_Response.ContentEncoding = Encoding.GetEncoding("gb2312");
        for (int k = 0; k < j; k++)
        {
            // Header line: each column name followed by a tab, so the line ends with a trailing
            // tab.
            p_Response.Write(p_Table.Columns[k].ColumnName + "\t");
        }

        p_Response.Write("\n");
        for (int n = 0; n <= i - 1; n++)
        {
            string strLine = "";
            string value = string.Empty;
            for (int k = 0; k <= j - 1; k++)
            {
                // DBNull converts to an empty string here, so null cells export blank.
                value = Convert.ToString(p_Table.Rows[n][k]);
                // A value whose text is exactly 1900-1-1 0:00:00 is written blank; any other date
                // text passes through unchanged.
                if (value == "1900-1-1 0:00:00")
                {
                    value = "";
                }
                // Line breaks and tabs inside a cell would start a new row or column in the
                // tab-separated output, so they are removed rather than escaped; A\tB becomes AB.
                if (value.Contains("\n"))
                {
                    value = value.Replace("\n", "");
                }
                if (value.Contains("\r"))
                {
                    value = value.Replace("\r", "");
                }
                if (value.Contains("\t"))
                {
                    value = value.Replace("\t", "");
                }
                // Each cell is followed by a space and a tab, so every value carries a trailing
                // space in the sheet.
                strLine = strLine + value + " \t";
            }
            strLine += "\n";
            p_Response.Write(strLine);
        }
        // End stops the request after flushing, so code placed after this call in the caller does
        // not run.
        p_Response.End();
    }

    /// <summary>
    /// 自定义分页准备SQL
    /// </summary>
    /// <param name="exesql">SQL</param>
    /// <param name="currentpage">当前页</param>
    /// <param name="pagesize">每页记录数</param>
    /// <param name="totalnum">总记录</param>
    public static string PrepareSql(string exesql, int currentpage, int pagesize, ref int totalnum)
    {
        // Builds a T-SQL batch rather than running it: page number, page size and the incoming
        // total are inlined as numbers, and exesql sits in an N'...' literal with each single
        // quote doubled, so name='a' travels as name=''a''. The batch calls sp_preparecustomPage
        // with @TotalNum as OUTPUT and then selects it, so the count comes back as the last result
        // set, not through totalnum, which this method only reads.
        string sql = @" 
DECLARE @Sql nvarchar(4000)  

DECLARE @CurrentPageNo INT  

DECLARE @PageSize INT  

DECLARE @TotalNum INT  

 

SET @CurrentPageNo =" + currentpage + @"  

SET @PageSize = " + pagesize + @" 

SET @TotalNum = " + totalnum + @" 

SET @Sql=N'" + exesql.Replace("'", "''") + @"'  
         
EXEC sp_preparecustomPage @Sql,@CurrentPageNo,@PageSize,@TotalNum OUTPUT  

SELECT @TotalNum 


";
        return sql;
    }

    /// <summary>
    /// 是否启用AD
    /// </summary>
    public static bool IsUseAd
    {
        get
        {
            // Only the exact string 1 enables AD; a missing key (null) or any other text such as
            // true gives false.
            if (GetWebconfig("isusead") == "1")
            {
                return true;
            }
            else
            {
                return false;
            }

        }
    }

    /// <summary>
    /// 是否发邮件
    /// </summary>
    public static bool IsSendmail
    {
        get
        {
            // Same rule as IsUseAd: only the value 1 for issendmail returns true.
            if (GetWebconfig("issendmail") == "1")
            {
                return true;
            }
            else
            {
                return false;
            }

        }
    }

    /// <summary>
    /// 填充时间
    /// </summary>
    public static void FillTimes(DropDownList dd)
    {
        // Items are added only to an empty list, so calling this on every postback does not
        // duplicate the 48 half-hour slots.
        if (dd.Items.Count == 0)
        {
            // Text is HH:mm and value a time string; the first value is 0:00:00 without a leading
            // zero while later ones such as 01:00:00 have it, so value lookups must match these
            // strings exactly.
            dd.Items.Add(new ListItem("00:00", "0:00:00"));
            dd.Items.Add(new ListItem("00:30", "00:30:00"));
            dd.Items.Add(new ListItem("01:00", "01:00:00"));
            dd.Items.Add(new ListItem("01:30", "01:30:00"));

            dd.Items.Add(new ListItem("02:00", "02:00:00"));
            dd.Items.Add(new ListItem("02:30", "02:30:00"));
            dd.Items.Add(new ListItem("03:00", "03:00:00"));
            dd.Items.Add(new ListItem("03:30", "03:30:00"));
            dd.Items.Add(new ListItem("04:00", "04:00:00"));
            dd.Items.Add(new ListItem("04:30", "04:30:00"));
            dd.Items.Add(new ListItem("05:00", "05:00:00"));
            dd.Items.Add(new ListItem("05:30", "05:30:00"));
            dd.Items.Add(new ListItem("06:00", "06:00:00"));
            dd.Items.Add(new ListItem("06:30", "06:30:00"));
            dd.Items.Add(new ListItem("07:00", "07:00:00"));
            dd.Items.Add(new ListItem("07:30", "07:30:00"));
            dd.Items.Add(new ListItem("08:00", "08:00:00"));
            dd.Items.Add(new ListItem("08:30", "08:30:00"));
            dd.Items.Add(new ListItem("09:00", "09:00:00"));
            dd.Items.Add(new ListItem("09:30", "09:30:00"));
            dd.Items.Add(new ListItem("10:00", "10:00:00"));
            dd.Items.Add(new ListItem("10:30", "10:30:00"));
            dd.Items.Add(new ListItem("11:00", "11:00:00"));
            dd.Items.Add(new ListItem("11:30", "11:30:00"));
            dd.Items.Add(new ListItem("12:00", "12:00:00"));
            dd.Items.Add(new ListItem("12:30", "12:30:00"));
            dd.Items.Add(new ListItem("13:00", "13:00:00"));
            dd.Items.Add(new ListItem("13:30", "13:30:00"));
            dd.Items.Add(new ListItem("14:00", "14:00:00"));
            dd.Items.Add(new ListItem("14:30", "14:30:00"));
            dd.Items.Add(new ListItem("15:00", "15:00:00"));
            dd.Items.Add(new ListItem("15:30", "15:30:00"));
            dd.Items.Add(new ListItem("16:00", "16:00:00"));
            dd.Items.Add(new ListItem("16:30", "16:30:00"));
            dd.Items.Add(new ListItem("17:00", "17:00:00"));
            dd.Items.Add(new ListItem("17:30", "17:30:00"));
            dd.Items.Add(new ListItem("18:00", "18:00:00"));
            dd.Items.Add(new ListItem("18:30", "18:30:00"));
            dd.Items.Add(new ListItem("19:00", "19:00:00"));
            dd.Items.Add(new ListItem("19:30", "19:30:00"));
            dd.Items.Add(new ListItem("20:00", "20:00:00"));
            dd.Items.Add(new ListItem("20:30", "20:30:00"));
            dd.Items.Add(new ListItem("21:00", "21:00:00"));
            dd.Items.Add(new ListItem("21:30", "21:30:00"));
            dd.Items.Add(new ListItem("22:00", "22:00:00"));
            dd.Items.Add(new ListItem("22:30", "22:30:00"));
            dd.Items.Add(new ListItem("23:00", "23:00:00"));
            dd.Items.Add(new ListItem("23:30", "23:30:00"));



        }
    }

    /// <summary>
    ///  读取xml数据到 下拉框
    /// </summary>
    /// <param name="lc">控件</param>
    /// <param name="filename">文件名</param>
    public static void ReadDataFromXml(ListControl lc,string filename)
    {
        // Existing items are removed first, so the list reflects only the file.
        lc.Items.Clear();
        // filename is a virtual path mapped through the current request, so this needs
        // HttpContext.Current.
        XmlTextReader xmlReader = new XmlTextReader(HttpContext.Current.Server.MapPath(filename));
        // With no resolver, external resources referenced by the file are not fetched.
        xmlReader.XmlResolver = null;
        DataSet ds = new DataSet("ds");
        // ReadXml infers tables from the element structure; only the first inferred table is used
        // below.
        ds.ReadXml(xmlReader);
        // The reader can be closed here because ReadXml has already copied the data into the
        // DataSet.
        xmlReader.Close();
        DataTable dt = ds.Tables[0];
        DataTableReader dr = dt.CreateDataReader();
        while (dr.Read())
        {
            // Column 0 gives the item text and column 1 the value, in the order the elements
            // appear; a row missing one of them holds DBNull there and GetString throws.
            ListItem item = new ListItem(dr.GetString(0), dr.GetString(1));
            lc.Items.Add(item);
        }
    }

    /// <summary>
    /// Gets the physical file path that corresponds to a specified virtual path on the website hosting the framework.
    /// </summary>
    /// <param name="strPath">The virtual path to be mapped.</param>
    public static string  GetMapPath(string strPath)
    {
        // Inside a request the server's own mapping is used.
        if (System.Web.HttpContext.Current != null)
        {
            return System.Web.HttpContext.Current.Server.MapPath(strPath);
        }
        else
        {
            //非web程序，目前处理了控制台程序的情况。
            strPath = strPath.Replace("/", "\\");
            // Outside a request the path becomes a Windows path relative to the base directory,
            // and a rooted path loses its first segment: /app/data/x.xml becomes data\x.xml. A
            // rooted path with one segment, such as /x.xml, has no second separator, so IndexOf
            // returns -1 and Substring throws.
            if (strPath.StartsWith("\\"))
            {
                strPath = strPath.Substring(strPath.IndexOf('\\', 1)).TrimStart('\\');
            }
            // Combining gives BaseDirectory\data\x.xml; unrooted input like data/x.xml is kept
            // whole.
            return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, strPath);
        }
    }

    /// <summary>
    /// 读取xml文件返回dataset
    /// </summary>
    /// <param name="xmlpath">配置文件路径</param>
    public static DataSet Readxml(string xmlpath)
    {
        DataSet ds = new DataSet();
        // Unlike GetMapPath this always maps through the current request.
        ds.ReadXml(HttpContext.Current.Server.MapPath(xmlpath));
        // A file that yields no table returns null instead of an empty DataSet; ReadConfigXml
        // checks for this.
        if (ds.Tables.Count > 0)
        {
            return ds;
        }
        return null;
    }

    /// <summary>
    /// 读取配置文件返回datatable
    /// </summary>
    /// <param name="xmlpath">配置文件路径</param>
    /// <returns>datatable</returns>
    public static DataTable ReadConfigXml(string xmlpath)
    {
        DataSet ds = Readxml(xmlpath);
        if (ds != null)
        {
            DataTable dt = ds.Tables[0];
            // Keying the first table on its name column is what lets ReadConfigValue look rows up
            // with Rows.Find; the file needs a name column, and setting the key throws if names
            // repeat.
            dt.PrimaryKey = new DataColumn[1] { dt.Columns["name"] };
            return dt;
        }
        return null;
    }

    /// <summary>
    /// 从配置文件datatable中读取配置项
    /// </summary>
    /// <param name="dt">datatable</param>
    /// <param name="column">配置名称</param>
    public static object ReadConfigValue(DataTable dt, string column)
    {
        // Find returns null for an unknown name, so the indexer then throws a
        // NullReferenceException; Sendmail relies on this to fall back for a missing port.
        return dt.Rows.Find(column)["value"];
    }

    /// <summary>
    /// 更新配置文件
    /// </summary>
    /// <param name="xmlpath">配置文件路径</param>
    /// <param name="dt">datatable</param>
    /// <param name="column">配置项名称数组</param>
    /// <param name="value">配置项值数组</param>
    public static void UpdateConfigValue(string xmlpath, DataTable dt, string[] column, string[] value)
    {
        // The key is set again so any table with a name column can be searched; the caller's table
        // is changed in place.
        dt.PrimaryKey = new DataColumn[1] { dt.Columns["name"] };
        // column and value are paired by index, so value must hold at least as many entries as
        // column; {"smtp","port"} with {"host","25"} updates two rows.
        for (int i = 0, j = column.Length; i < j; i++)
        {
            // An unknown name gives a null row and the next line throws before WriteXml, so the
            // file is unchanged but earlier rows of dt are already edited.
            DataRow row = dt.Rows.Find(column[i]);
            row["value"] = value[i];
        }
        // WriteXml writes only this table to the mapped file, replacing its contents.
        dt.WriteXml(HttpContext.Current.Server.MapPath(xmlpath));
    }

    /// <summary>
    /// 获取指定位数的随机数
    /// </summary>
    /// <param name="length">随机数位数 </param>
    /// <returns>随机数</returns>
    public static string GetRand(int length)
    {
        // The bounds are the smallest and largest numbers with length digits: length 4 gives 1000
        // and 9999.
        int minvalue = (int)Math.Pow(10, length - 1);
        int maxvalue = (int)Math.Pow(10, length) - 1;
        string rand;
        using (RandomNumberGenerator rd = RandomNumberGenerator.Create())
        {
            byte[] bytes = new byte[4];
            rd.GetBytes(bytes);
            // Four bytes from the cryptographic generator form an unsigned 32-bit value.
            uint r = BitConverter.ToUInt32(bytes, 0);
            long range = (long)maxvalue - minvalue;
            // The result is minvalue plus r modulo the range: for length 4 that is 1000 plus r mod
            // 8999, a value from 1000 to 9998, and for length 1 the range is 8, giving 1 to 8.
            // Length 0 makes both bounds 0, so the range is 0 and the result is 0.
            rand = (range > 0 ? minvalue + (long)(r % (ulong)range) : minvalue).ToString();
        }
        return rand;

    }


    /// <summary>
    /// 读取配置信息
    /// </summary>
    /// <param name="key">节点名</param>
    /// <returns>值</returns>
    public static string GetWebconfig(string key)
    {
        // The bare key doubles as the cache key: the first read copies the app setting into the
        // cache with no expiry, and later reads come from there until the entry is removed, for
        // example by Refresh.
        object value = HttpContext.Current.Cache[key];
        string str = "";
        if (value == null)
        {
            str = WebConfigurationManager.AppSettings[key];
            // A missing setting returns null and is not cached, so each call for it reads
            // configuration again.
            if (str == null)
            {
                return null;
            }
            HttpContext.Current.Cache.Insert(key, str);
            value = str;

        }
        str = value.ToString();
        return str;
    }

    /// <summary>
    /// 获取连接字符串
    /// </summary>
    /// <returns>default connection string</returns>
    public static string GetCon()
    {
        // connectionstring is the default name passed to the overload below.
        return GetCon("connectionstring");
    }

    /// <summary>
    /// 获取连接字符串
    /// </summary>
    /// <param name="conn">key</param>
    public static string GetCon(string conn)
    {
        // Same caching as GetWebconfig in the same cache and key space, so a connection string
        // named like an app setting returns whichever was cached first.
        object value = HttpContext.Current.Cache[conn];
        string str = "";
        if (value == null)
        {
            // An unknown name makes ConnectionStrings return null and ToString throw, whereas
            // GetWebconfig returns null.
            str = WebConfigurationManager.ConnectionStrings[conn].ToString();
            HttpContext.Current.Cache.Insert(conn, str);
            value = str;
        }
        str = value.ToString();
        return str;
    }

    /// <summary>
    ///   提示函数
    ///   <para>
    ///     eg:Helper.BaiduAlert(this.Page,"信息标题","详细信息");
    ///    </para>
    /// </summary>
    public static void BaiduAlert(System.Web.UI.Page pg, string title, string contents)
    {

        // The script calls ShowAlert, which the page must define. Blocks are keyed by page type
        // and msg, and a block already registered under that type and key is not added again, so
        // in one request only the first of BaiduAlert, BaiduRedirect or the two-argument Result
        // takes effect.
        pg.ClientScript.RegisterClientScriptBlock(pg.GetType(), "msg", "<script language='javascript'>ShowAlert('" + title + "','" + contents + "')</script>");
    }

    /// <summary>
    ///   提示函数
    ///   <para>
    ///     eg:Helper.BaiduRedirect(this.Page,"信息标题","详细信息","http://www.baidu.com");
    ///    </para>
    /// </summary>
    public static void BaiduRedirect(System.Web.UI.Page pg, string title, string contents, string url)
    {

        // Same msg key as BaiduAlert; ShowAlertAndRedirect receives the target url as its third
        // argument.
        pg.ClientScript.RegisterClientScriptBlock(pg.GetType(), "msg", "<script language='javascript'>ShowAlertAndRedirect('" + title + "','" + contents + "','" + url + "')</script>");
    }

    /// <summary>
    /// 更新配置文件
    /// </summary>
    public static void UpdateWebconfig(string key, string values)
    {
        // OpenWebConfiguration("~/") opens the application's root web.config, and Save writes it
        // back to disk.
        System.Configuration.Configuration cfa = WebConfigurationManager.OpenWebConfiguration("~/");
        AppSettingsSection appSection = (AppSettingsSection)cfa.GetSection("appSettings");
        if (appSection != null)
        {
            // Settings[key] is null for a key not already present, so only existing keys can be
            // updated; a new key throws here before anything is saved.
            appSection.Settings[key].Value = values;
            cfa.Save();
        }
    }

    /// <summary>
    /// 字符串解密
    /// </summary>
    /// <param name="rs">密文</param>
    /// <returns>返回明文</returns>
    public static string SimpleDecryptStr(string rs)
    {
        // Reverses SimpleEncryptStr: each character's low byte is reduced by one, then the order
        // is reversed, so cb becomes ab.
        byte[] buffer = new byte[rs.Length];
        for (int i = 0; i <= (rs.Length - 1); i++)
        {
            // The cast keeps only the low byte of each character, so characters above 255 lose
            // their high byte, and a byte of 0 wraps to 255.
            buffer[i] = (byte)(((byte)rs[i]) - 1);
        }
        rs = "";
        // Walking the buffer backwards reverses the text.
        for (int i = buffer.Length - 1; i >= 0; i--)
        {
            rs = rs + ((char)buffer[i]).ToString();
        }
        return rs;
    }

    /// <summary>
    /// 字符串加密
    /// </summary>
    /// <param name="rs">明文</param>
    /// <returns>返回密文</returns>
    public static string SimpleEncryptStr(string rs)
    {
        // Each character's low byte is raised by one and the result reversed: ab becomes bytes b
        // and c and is returned as cb; a byte of 255 wraps to 0.
        byte[] buffer = new byte[rs.Length];
        for (int i = 0; i <= (rs.Length - 1); i++)
        {
            buffer[i] = (byte)(((byte)rs[i]) + 1);
        }
        rs = "";
        for (int i = buffer.Length - 1; i >= 0; i--)
        {
            rs = rs + ((char)buffer[i]).ToString();
        }
        return rs;
    }


    /// <summary>
    /// insert cache
    /// </summary>
    /// <param name="key">key</param>
    /// <param name="value">value</param>
    public static void InsertCache(string key, object value)
    {
        // Entries expire 20 minutes after insertion regardless of use; Insert replaces any entry
        // with the same key.
        HttpContext.Current.Cache.Insert(key, value, null, DateTime.Now.AddMinutes(20), System.Web.Caching.Cache.NoSlidingExpiration);

    }

    /// <summary>
    /// get cache
    /// </summary>
    /// <param name="key">key</param>
    public static object GetCache(string key)
    {
        return HttpContext.Current.Cache[key];
    }

    /// <summary>
    /// get and insert cache
    /// </summary>
    /// <param name="key">key</param>
    /// <param name="sql">sql</param>
    public static object GetCache(string key, string sql)
    {
        // The as cast treats a missing entry and a non-DataSet entry alike, so either is replaced
        // by a fresh query result.
        DataSet ds = HttpContext.Current.Cache[key] as DataSet;
        if (ds == null)
        {
            // DBHelper.Instance runs the sql, and the result is cached for 20 minutes through
            // InsertCache.
            ds = DBHelper.Instance.ExeDataSet(sql);
            InsertCache(key, ds);
        }

        return HttpContext.Current.Cache[key];
    }

    /// <summary>
    /// insert session
    /// </summary>
    /// <param name="key">key</param>
    /// <param name="value">value</param>
    public static void InsertSession(string key, object value)
    {
        // Session values last as long as the user's session, with no expiry of their own.
        HttpContext.Current.Session[key] = value;

    }

    /// <summary>
    /// get session
    /// </summary>
    /// <param name="key">key</param>
    public static object GetSession(string key)
    {
        return HttpContext.Current.Session[key];
    }

    /// <summary>
    /// get and insert session
    /// </summary>
    /// <param name="key">key</param>
    /// <param name="sql">sql</param>
    public static object GetSession(string key, string sql)
    {
        // Like GetCache(key, sql) but per user: the query runs once per session until the key is
        // cleared.
        DataSet ds = HttpContext.Current.Session[key] as DataSet;
        if (ds == null)
        {
            ds = DBHelper.Instance.ExeDataSet(sql);
            InsertSession(key, ds);
        }

        return HttpContext.Current.Session[key];
    }


    /// <summary>
    /// remove all session
    /// </summary>
    public static void RefreshSession()
    {
        // Clear removes every key in the current session, not only those set through these
        // helpers.
        HttpContext.Current.Session.Clear();

    }

    /// <summary>
    /// remove session
    /// </summary>
    public static void RefreshSession(string key)
    {
        // Setting null rather than removing the key still makes GetSession(key, sql) run its query
        // again on the next call.
        HttpContext.Current.Session[key] = null;
    }

    /// <summary>
    /// remove cache by key
    /// </summary>
    public static void Refresh2(string key)
    {
        // HttpRuntime.Cache is the same cache that HttpContext.Current.Cache exposes, so this also
        // works outside a request.
        HttpRuntime.Cache.Remove(key);
    }

    /// <summary>
    /// remove all cache
    /// </summary>
    public static void Refresh()
    {
        // An empty prefix means every entry, including the cached app settings and connection
        // strings.
        Refresh(string.Empty);
    }

    /// <summary>
    /// remove cache by prekey
    /// </summary>
    public static void Refresh(string pre)
    {
        Cache cache = HttpRuntime.Cache;
        // Keys are gathered into a list before any removal, so the enumeration finishes before the
        // cache changes.
        IDictionaryEnumerator cacheEnum = cache.GetEnumerator();
        ArrayList keysToRemove = new ArrayList();

        while (cacheEnum.MoveNext())
        {
            keysToRemove.Add(cacheEnum.Key);
        }
        foreach (string key in keysToRemove)
        {
            if (pre == string.Empty)
            {
                cache.Remove(key);
            }
            else
            {
                // Prefix matching is case-sensitive: prefix user_ removes user_1 but not User_1.
                if (key.StartsWith(pre))
                {
                    cache.Remove(key);
                }
            }

        }
    }

    /// <summary>
    /// 对字符串进行MD5加密
    /// </summary>
    /// <param name="cleanString">明文</param>
    /// <returns>密文</returns>
    public static string Encrypt(string cleanString)
    {
        // UnicodeEncoding gives UTF-16 little-endian bytes, so ab hashes the four bytes 61 00 62
        // 00; a hash stored from UTF-8 input would not match.
        byte[] clearBytes = new UnicodeEncoding().GetBytes(cleanString);
        byte[] hashedBytes = ((HashAlgorithm)CryptoConfig.CreateFromName("MD5")).ComputeHash(clearBytes); 
        // BitConverter.ToString renders the 16-byte MD5 as uppercase hex pairs joined by hyphens,
        // a 47-character string.
        return BitConverter.ToString(hashedBytes);
    }

    /// <summary>
    /// 显示弹出框，用于页面逻辑执行提示
    /// </summary>
    /// <param name="pg">页面</param>
    /// <param name="message">消息</param>
    public static void Result(Page pg, string message)
    {
        // Plain browser alert under the msg key shared with BaiduAlert and BaiduRedirect.
        pg.ClientScript.RegisterClientScriptBlock(pg.GetType(), "msg", "<script language='javascript'>alert('" + message + "')</script>");
    }

    /// <summary>
    /// 显示弹出框，提高消息并自动跳转
    /// </summary>
    /// <param name="pg">页面</param>
    /// <param name="message">消息</param>
    /// <param name="redirectUrl">跳转链接</param>
    public static void Result(Page pg, string message, string redirectUrl)
    {
        // Uses its own prop key, so it can be combined with one msg-keyed alert in the same
        // request; navigation happens after the alert is dismissed.
        pg.ClientScript.RegisterClientScriptBlock(pg.GetType(), "prop", "<script language='javascript'>alert('" + message + "');window.location='" + redirectUrl + "';</script>");
    }

    /// <summary>
    /// 显示弹出框，用于页面逻辑执行提示(AJAX操作)
    /// </summary>
    /// <param name="pg">页面</param>
    /// <param name="message">消息</param>
    public static void ResultAjax(Page pg, string message)
    {

        // ScriptManager registration makes the script run after an UpdatePanel partial postback
        // too; the final true tells it to add the script tags itself.
        ScriptManager.RegisterClientScriptBlock(pg, typeof(Page), "ok", "alert('" + message + "');", true);
    }

    /// <summary>
    /// 显示弹出框，提高消息并自动跳转(AJAX操作)
    /// </summary>
    /// <param name="pg">页面</param>
    /// <param name="message">消息</param>
    /// <param name="redirectUrl">跳转链接</param>
    public static void ResultAjax(Page pg, string message, string redirectUrl)
    {
        // Alert then navigation, as in the non-AJAX overload, but delivered through ScriptManager.
        ScriptManager.RegisterClientScriptBlock(pg, typeof(Page), "ok", "alert('" + message + "');window.location='" + redirectUrl + "';", true);
    }

    /// <summary>
    /// 显示弹出框，提高消息并自动刷新当前页面
    /// </summary>
    /// <param name="pg">页面</param>
    /// <param name="message">消息</param>
    public static void ResultRefresh(Page pg, string message)
    {
        // Reassigning window.location.href to the current location reloads the page as a GET, so
        // the form is not posted again.
        pg.ClientScript.RegisterClientScriptBlock(pg.GetType(), "refresh", "<script language='javascript'>alert('" + message + "'); window.location.href=window.location;</script>");
    }

    /// <summary>
    /// 显示弹出框，提高消息并自动刷新当前页面
    /// </summary>
    /// <param name="pg">页面</param>
    /// <param name="message">消息</param>
    /// <param name="status">1正确（绿色对钩），2错误（红色X）和8问号（橙色？） 不写参数默认为2</param>
    public static void Result(Page pg, string message, int status)
    {
        // Zero, the value an unset int holds, is mapped to 2; any other number is passed straight
        // to layer.alert as its second argument.
        if (status == 0)
        {
            status = 2;
        }
        // layer.alert must be loaded on the page; after 3000 ms the page reloads whether or not
        // the dialog was closed. Shares the refresh key with ResultRefresh.
        pg.ClientScript.RegisterClientScriptBlock(pg.GetType(), "refresh", "<script language='javascript'> layer.alert('" + message + "'," + status + ");setTimeout('window.location.href=window.location',3000);</script>");
    }

    /// <summary>
    /// 分页输出Datalist状态
    /// </summary>
    /// <param name="CollectionPager1">分页控件</param>
    /// <param name="dl">Datalist名</param>
    /// <param name="ds">数据</param>
    public static void PagedList(SiteUtils.CollectionPager CollectionPager1, DataList dl, DataSet ds)
    {
        //分页数据
        CollectionPager1.MaxPages = ds.Tables[0].Rows.Count;
        // The pager gets the whole table view and the control it drives; DataSourcePaged is read
        // only after both are set, and the control binds to that result. MaxPages is set to the
        // table's row count.
        CollectionPager1.DataSource = ds.Tables[0].DefaultView;
        CollectionPager1.BindToControl = dl;
        dl.DataSource = CollectionPager1.DataSourcePaged;
        dl.DataBind();
    }

    /// <summary>
    /// 分页输出Repeater状态
    /// </summary>
    /// <param name="CollectionPager1">分页控件</param>
    /// <param name="rpt">Repeater名</param>
    /// <param name="ds">数据</param>
    public static void PagedList(SiteUtils.CollectionPager CollectionPager1, Repeater rpt, DataSet ds)
    {
        //分页数据
        CollectionPager1.MaxPages = ds.Tables[0].Rows.Count;
        // Same steps as the DataList overload, with a Repeater as the bound control.
        CollectionPager1.DataSource = ds.Tables[0].DefaultView;
        CollectionPager1.BindToControl = rpt;
        rpt.DataSource = CollectionPager1.DataSourcePaged;
        rpt.DataBind();

    }


    /// <summary>
    /// 分页输出Datalist状态
    /// </summary>
    /// <param name="CollectionPager1">分页控件</param>
    /// <param name="dl">Datalist名</param>
    /// <param name="dv">数据视图</param>
    public static void PagedList(SiteUtils.CollectionPager CollectionPager1, DataList dl, DataView dv)
    {
        //分页数据
        CollectionPager1.MaxPages = dv.Count;
        // DataView overload: the view's Count, after any row filter, becomes MaxPages and the view
        // itself is the pager source.
        CollectionPager1.DataSource = dv;
        CollectionPager1.BindToControl = dl;
        dl.DataSource = CollectionPager1.DataSourcePaged;
        dl.DataBind();
    }

    /// <summary>
    /// 分页输出Repeater状态
    /// </summary>
    /// <param name="CollectionPager1">分页控件</param>
    /// <param name="rpt">Repeater名</param>
    /// <param name="dv">数据视图</param>
    public static void PagedList(SiteUtils.CollectionPager CollectionPager1, Repeater rpt, DataView dv)
    {
        //分页数据
        CollectionPager1.MaxPages = dv.Count;
        // Repeater counterpart of the DataView overload.
        CollectionPager1.DataSource = dv;
        CollectionPager1.BindToControl = rpt;
        rpt.DataSource = CollectionPager1.DataSourcePaged;
        rpt.DataBind();

    }

    /// <summary>
    /// 根据value值设置复选框状态
    /// </summary>
    /// <param name="values">复选框value值</param>
    /// <param name="cbl">CheckBoxList名</param>
    public static void SetCheckBoxListValue(string values, CheckBoxList cbl)
    {
        // Selections are only added, never cleared, so items already selected stay selected.
        string[] str = values.Split(';');//分割字符串。
        foreach (string vstr in str)//遍历字符出。
        {
            if (!string.IsNullOrEmpty(vstr))
            {

                try
                {
                    // FindByValue returns null when no item has this value, and the resulting
                    // exception is swallowed, so unknown values are skipped. Input 1102;1103;
                    // selects those two items and ignores the empty last piece, so
                    // GetCheckBoxListValue output round-trips.
                    cbl.Items.FindByValue(vstr.Trim()).Selected = true;//将符合条件的Item做一定修改
                }
                catch
                {
                }

            }
        }
    }

    /// <summary>
    /// 根据text值设置复选框状态
    /// </summary>
    /// <param name="values">复选框text值</param>
    /// <param name="cbl">CheckBoxList名</param>
    public static void SetCheckBoxListText(string values, CheckBoxList cbl)
    {
        // Text-matching twin of SetCheckBoxListValue with the same split, trim and skip rules.
        string[] str = values.Split(';');//分割字符串。
        foreach (string vstr in str)//遍历字符出。
        {
            if (!string.IsNullOrEmpty(vstr))
            {
                try
                {
                    cbl.Items.FindByText(vstr.Trim()).Selected = true;//将符合条件的Item做一定修改

                }
                catch
                {
                }

            }
        }
    }

    /// <summary>
    /// 获取复选框状态为选中的的值
    /// </summary>
    /// <param name="cbl">CheckBoxList名</param>
    /// <returns>格式为 ；1102 ；1103 ；1104 ；</returns>
    public static string GetCheckBoxListValue(CheckBoxList cbl)
    {
        string checkvalue = "";
        foreach (ListItem item in cbl.Items)
        {
            if (item.Selected)
            {
                // Each selected value is followed by a semicolon, so items 1102 and 1103 give
                // 1102;1103;, and nothing selected gives an empty string.
                checkvalue = checkvalue + item.Value + ";";
            }
        }

        return checkvalue;
    }

    /// <summary>
    /// 获取复选框状态为选中的的文字
    /// </summary>
    /// <param name="cbl">CheckBoxList名</param>
    /// <returns>以分号为间隔</returns>
    public static string GetCheckBoxListText(CheckBoxList cbl)
    {
        string checkvalue = "";
        foreach (ListItem item in cbl.Items)
        {
            if (item.Selected)
            {
                // Same format as GetCheckBoxListValue, using item text.
                checkvalue = checkvalue + item.Text + ";";
            }
        }

        return checkvalue;
    }

    /// <summary>
    /// 发送邮件
    /// </summary>
    /// <param name="emaillist">邮箱以；分割，支持400人内通过验证</param>
    /// <param name="title">标题</param>
    /// <param name="content">内容，可以是网页模式</param>
    public static void Sendmail(string emaillist, string title, string content)
    {

        // An empty list returns before any configuration is read.
        if (emaillist == "")
        {
            return;
        }
        //.NET发送还是jmail发送
        bool mailtype = true;

        //读取配置文件
        if (Helper.GetWebconfig("isusenetsendmail") == null)
        {
            // A missing isusenetsendmail setting or the value 1 selects System.Net.Mail; any other
            // value selects jmail.
            mailtype = true;
        }
        else if (Helper.GetWebconfig("isusenetsendmail") == "1")
        {
            mailtype = true;
        }
        else
        {
            mailtype = false;
        }


        // SMTP settings come from an XML file keyed by name; any entry other than port that is
        // missing makes ReadConfigValue throw.
        DataTable dt = ReadConfigXml("~/app_data/email.xml");
        string username = ReadConfigValue(dt, "username").ToString();//用户
        string password = ReadConfigValue(dt, "password").ToString();//密码
        string smtp = ReadConfigValue(dt, "smtp").ToString();//smtp地址
        string mail = ReadConfigValue(dt, "mail").ToString();//发送者
        string friendlyname = ReadConfigValue(dt, "friendlyname").ToString();//发送者
        int port;//smtp端口
        try
        {
            // A missing or non-numeric port falls back to 25, because both the lookup failure and
            // the parse failure land in this catch.
            port = int.Parse(ReadConfigValue(dt, "port").ToString());
        }
        catch
        {
            port = 25;
        }

        // Both senders run FormatEmail on the list themselves.
        if (mailtype)
        {
            SendmailViaNet(emaillist, title, content, username, password, smtp, mail, friendlyname, port);

        }
        else
        {


            SendmailViaJmail(emaillist, title, content, username, password, smtp, mail, friendlyname, port);
        }


    }

    /// <summary>
    /// 格式化邮箱列表
    /// </summary>
    /// <param name="email">输入邮件格式的String</param>
    public static string FormatEmail(string email)
    {
        string emaillist = "";

        // Full-width and ASCII commas, the full-width semicolon and CRLF all become ';' before
        // splitting; pieces are not trimmed, so a space after a separator stays on the address.
        email = email.Replace("，", ";").Replace(",", ";").Replace("；", ";").Replace("\r\n", ";").Trim();
        foreach (string s in email.Split(';'))
        {
            if (s.Contains("@") && s.Contains(".") && !(";" + emaillist).ToLower().Contains((";" + s + ";").ToLower()))
            {
                emaillist = emaillist + s + ";";
            }
        }

        // The separator added after each kept address is removed at the end; input with no valid
        // address returns an empty string.
        if (emaillist.EndsWith(";"))
        {
            emaillist = emaillist.Substring(0, emaillist.Length - 1);
        }
        if (emaillist.StartsWith(";"))
        {
            emaillist = emaillist.Substring(1, emaillist.Length - 1);
        }

        return emaillist;
    }

    /// <summary>
    /// 格式化ID列表
    /// </summary>
    /// <param name="ids">输入格式和特殊符号都支持的ID列表</param>
    /// <returns>被规范化的ID列表格式为：1325,1424,1516,...</returns>
    public static string FormatIds(string ids)
    {
        string newlist = "";

        // Chinese and ASCII separators become commas; only empty pieces are dropped, and nothing
        // is trimmed or checked to be numeric, so 1，2;;3； gives 1,2,3.
        ids = ids.Replace("，", ",").Replace(";", ",").Replace("；", ",").Trim();
        foreach (string s in ids.Split(','))
        {
            if (s != "")
            {
                newlist = newlist + s + ",";
            }
        }

        if (newlist.EndsWith(","))
        {
            newlist = newlist.Substring(0, newlist.Length - 1);
        }

        if (newlist.StartsWith(","))
        {
            newlist = newlist.Substring(1, newlist.Length - 1);
        }

        return newlist;
    }

    /// <summary>
    /// 通过jmail发送邮件
    /// </summary>
    private static void SendmailViaJmail(string email, string title, string content, string username, string password, string smtp, string mail, string friendlyname, int port)
    {
        jmail.Message Jmail = new jmail.MessageClass();
        Jmail.Silent = true;
        Jmail.Logging = true;
        Jmail.From = mail;
        Jmail.FromName = friendlyname;
        Jmail.Subject = title;
        Jmail.MailServerUserName = username;
        Jmail.MailServerPassWord = password;

        // The list is normalised first, then each address is added as both the address and the
        // display name.
        email = FormatEmail(email);

        foreach (string s in email.Split(';'))
        {
            Jmail.AddRecipient(s, s, "");
        }

        Jmail.Charset = "UTF-8";//邮件编码
        Jmail.Priority = 3;//优先级
        Jmail.HTMLBody = content;
        Jmail.ContentType = "text/html";


        // The default port 25 is left implicit; any other port is appended to the host as
        // host:port.
        if (port == 25)
        {
            Jmail.Send(smtp, false);
        }
        else
        {
            Jmail.Send(smtp + ":" + port, false);
        }
        Jmail.Close();
    }

    /// <summary>
    /// 通过.NET发送邮件
    /// </summary>
    private static void SendmailViaNet(string email, string title, string content, string username, string password, string smtp, string mail, string friendlyname, int port)
    {
        string rmail = "";
        // Semicolons become commas because MailAddressCollection.Add parses a comma-separated
        // string, putting all recipients into one To list.
        email = FormatEmail(email);
        //邮箱格式化，加样式
        rmail = email.Replace(";", ",");

        //发送邮件
        SmtpClient smtpclient = new SmtpClient();
        MailMessage message = new MailMessage();
        MailAddress fromAddress = new MailAddress(mail, friendlyname);
        smtpclient.Host = smtp;//设置发件人SMTP服务器
        smtpclient.Port = port;
        //设置你的邮箱验证，新浪的必须输入pop3验证
        System.Net.NetworkCredential basicCredential1 = new System.Net.NetworkCredential(username, password);
        // Default credentials are turned off so the username and password from the settings file
        // are the ones sent to the server.
        smtpclient.UseDefaultCredentials = false;

        smtpclient.Credentials = basicCredential1;
        message.From = fromAddress;

        //把要发送的邮箱列表写上，用逗号分开.最多能150个，只能这么多了，普通尝尝是不让一次群发的。最多能让对方的邮箱显示 10个邮箱的地址。多了 就成密送了
        message.To.Add(rmail);
        message.Subject = title;

        message.IsBodyHtml = true;
        message.Body = content;
        // Send blocks until the server accepts or rejects the message and throws SmtpException on
        // failure.
        smtpclient.Send(message);
        message.Dispose();
        smtpclient.Dispose();
    }

    /// <summary>
    /// Builds pager HTML: total page count, first and previous links, a window of up to ten page
    /// numbers with the current one in red, then next and last links. url is joined directly with
    /// currentpage=N, so it must already end with ? or &amp;.
    /// </summary>
    public static string Pagination(int recordcount, int pagesize, int currentpage, string url)
    {
        int pagecount = 0;   //总页数
        int prepagenum = 0;  //上一页
        int nextpagenum = 0;  //下一页
        int startnum = 0;   //开始页
        int endnum = 0;       //结束页

        string resultstr = "";  //结果

        //得到总页数

        if (currentpage < 1)
        {
            currentpage = 1;
        }
        // Pages are the ceiling of records over page size with a floor of 1: 95 by 10 is 9
        // remainder 5, so 10, and zero records gives 1. A page size of 0 skips this and leaves
        // pagecount at 0.
        if (pagesize != 0)
        {
            pagecount = recordcount / pagesize;

            pagecount = recordcount % pagesize == 0 ? pagecount : pagecount + 1;
            pagecount = pagecount == 0 ? 1 : pagecount;
        }

        //上下页和显示开始与结束


        nextpagenum = currentpage + 1;   //下一页
        prepagenum = currentpage - 1;    //上一页

        // The window is ten pages: near the end it starts nine before the last page, otherwise
        // four before the current one. It ends five after the current page, or at 10 on the first
        // four pages. With 30 pages, current 15 gives 11 to 20 and current 28 gives 21 to 30.
        startnum = currentpage + 5 > pagecount ? pagecount - 9 : currentpage - 4;    //开始页
        endnum = currentpage < 5 ? 10 : currentpage + 5;  //结束页数

        // Clamping keeps the window inside 1 to pagecount: current 3 of 6 pages starts at -3,
        // raised to 1, and ends at 10, cut to 6.
        if (startnum < 1)
        {
            startnum = 1;
        }
        if (pagecount < endnum)
        {
            endnum = pagecount;
        }

        //输出

        resultstr = "共" + pagecount + "页&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;";   //共几页
        // On the first page, including a currentpage below 1 that was raised to 1, first and
        // previous are plain text instead of links.
        resultstr = resultstr + (currentpage <= 1 ? "首页 上一页" : "<a href=\"" + url + "currentpage=1\">首页</a>&nbsp;&nbsp;<a href=\"" + url + "currentpage=" + prepagenum + "\">上一页</a>");      //首页  上一页
        for (int i = startnum; i <= endnum; i++)  //页数
        {
            resultstr = resultstr + (currentpage != i ? "&nbsp;&nbsp;<a href=\"" + url + "currentpage=" + i + "\">" + i + "</a>" : "&nbsp;&nbsp;<font color=\"#ff0000\">" + i + "</font>");
        }



        // Next and last are plain text only when currentpage equals pagecount exactly; a
        // currentpage beyond pagecount still gets links.
        resultstr = resultstr + (currentpage == pagecount ? " 下一页 末页" : "&nbsp;&nbsp;<a href=\"" + url + "currentpage=" + nextpagenum + "\">下一页</a>&nbsp;&nbsp;<a href=\"" + url + "currentpage=" + pagecount + "\">末页</a>");      //下一页  末页

        return resultstr;
    }

}
