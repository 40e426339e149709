/*
 * Runs SQL statements through ADO.NET for each call made on the shared Instance. Each call builds
 * a new connection from Helper.GetCon(), attaches any parameters through CreateCommand, runs the
 * command, and disposes both before it returns. No connection or transaction is kept between
 * calls, so statements sent in separate calls never share a transaction.
 */
using System.Data;
using System.Data.SqlClient;

/// <summary>
/// 数据库帮助类，连接字符串来自 Helper.GetCon()，每次调用打开并关闭自己的连接
/// </summary>
public class DBHelper
{
    /// <summary>
    /// 实例
    /// </summary>
    public static readonly DBHelper Instance = new DBHelper();

    /// <summary>
    /// 创建命令
    /// </summary>
    private static SqlCommand CreateCommand(SqlConnection con, string sql, SqlParameter[] parms)
    {
        SqlCommand com = new SqlCommand(sql, con);
        if (parms != null)
        {
            com.Parameters.AddRange(parms);
        }
        return com;
    }

    /// <summary>
    /// 执行查询，返回DataSet
    /// </summary>
    public DataSet ExeDataSet(string sql)
    {
        return ExeDataSet(sql, null);
    }

    /// <summary>
    /// 执行带参数的查询，返回DataSet
    /// </summary>
    public DataSet ExeDataSet(string sql, SqlParameter[] parms)
    {
        using (SqlConnection con = new SqlConnection(Helper.GetCon()))
        using (SqlCommand com = CreateCommand(con, sql, parms))
        {
            DataSet ds = new DataSet();
            // Fill opens the closed connection itself and closes it again, so no Open call is
            // needed here.
            new SqlDataAdapter(com).Fill(ds);
            return ds;
        }
    }

    /// <summary>
    /// 执行带参数的查询，返回第一行第一列
    /// </summary>
    public object ExeScalar(string sql, SqlParameter[] parms)
    {
        using (SqlConnection con = new SqlConnection(Helper.GetCon()))
        using (SqlCommand com = CreateCommand(con, sql, parms))
        {
            con.Open();
            // ExecuteScalar gives null when the query returns no rows, and DBNull when the first
            // cell is NULL.
            return com.ExecuteScalar();
        }
    }

    /// <summary>
    /// 执行命令，返回影响行数
    /// </summary>
    public int ExeNonquery(string sql)
    {
        return ExeNonquery(sql, null);
    }

    /// <summary>
    /// 执行带参数的命令，返回影响行数
    /// </summary>
    public int ExeNonquery(string sql, SqlParameter[] parms)
    {
        using (SqlConnection con = new SqlConnection(Helper.GetCon()))
        using (SqlCommand com = CreateCommand(con, sql, parms))
        {
            con.Open();
            return com.ExecuteNonQuery();
        }
    }
}
