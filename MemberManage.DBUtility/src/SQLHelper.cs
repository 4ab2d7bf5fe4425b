/*
 * Runs single SQL Server statements for the member data layer. Every helper builds its SqlCommand
 * through CreateCommand and executes it once. ExecuteNonQuery, ExecuteScalar and ExecuteReader
 * open their own connection from connectionString. The transaction overload instead runs on a
 * connection and transaction that the caller opened and still owns, so several statements can
 * commit or roll back together.
 */
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace MemberManage.DBUtility
{
    /// <summary>
    /// 数据库访问帮助类
    /// </summary>
    public static class SQLHelper
    {
        //连接字符串,来自配置文件的 connectionStrings["MemberManage"]
        public static readonly string connectionString =
            ConfigurationManager.ConnectionStrings["MemberManage"].ConnectionString;

        private static SqlCommand CreateCommand(SqlConnection conn, SqlTransaction tran, string sqlText, SqlParameter[] parameters)
        {
            SqlCommand cmd = new SqlCommand(sqlText, conn, tran);
            // A null array is skipped, so a statement without parameters runs with none.
            if (parameters != null)
                cmd.Parameters.AddRange(parameters);
            return cmd;
        }

        public static int ExecuteNonQuery(string sqlText, params SqlParameter[] parameters)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                return CreateCommand(conn, null, sqlText, parameters).ExecuteNonQuery();
            }
        }

        public static int ExecuteNonQuery(SqlTransaction tran, SqlConnection conn, string sqlText, params SqlParameter[] parameters)
        {
            return CreateCommand(conn, tran, sqlText, parameters).ExecuteNonQuery();
        }

        public static object ExecuteScalar(string sqlText, params SqlParameter[] parameters)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                return CreateCommand(conn, null, sqlText, parameters).ExecuteScalar();
            }
        }

        //读取器关闭时连接随之关闭
        public static SqlDataReader ExecuteReader(string sqlText, params SqlParameter[] parameters)
        {
            SqlConnection conn = new SqlConnection(connectionString);
            try
            {
                conn.Open();
                // The caller must close or dispose the reader, and that closes this connection
                // too; if opening or executing fails, the catch closes it and rethrows.
                return CreateCommand(conn, null, sqlText, parameters).ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                conn.Close();
                throw;
            }
        }
    }
}
