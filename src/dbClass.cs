/*
 * Static helpers that run SQL against the SQL Server named by Program's DB_ fields, building a
 * fresh connection string on every call. GetSingle returns a value or null and logs SQL errors.
 * The other three methods return the exception message on failure and an empty string on success.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace WeiShopClient
{
    class dbClass
    {
        #region ## 数据库连接 ##
        public static SqlConnection dbConnect(string dbName, ref string msg)
        {
            string connStr = "Data Source=" + Program.DB_SERVER_IP
                + ";Initial Catalog=" + (dbName == "" ? Program.DB_DBNAME : dbName)
                + ";User ID=" + Program.DB_DBUSER
                + ";Password=" + Program.DB_DBPASSWORD;
            // The connection is returned closed. Callers open it themselves or leave that to
            // SqlDataAdapter.Fill, which opens and closes it on its own.
            return new SqlConnection(connStr);
        }
        #endregion

        #region ## 返回单个值 ##
        public static object GetSingle(string sql, SqlParameter[] parameters)
        {
            string msg = "";
            try
            {
                using (SqlConnection con = dbConnect("", ref msg))
                using (SqlCommand cmd = new SqlCommand(sql, con))
                {
                    cmd.Parameters.AddRange(parameters);
                    con.Open();
                    object obj = cmd.ExecuteScalar();
                    // Detaching the parameters lets the caller add the same SqlParameter objects
                    // to another command. Otherwise that would fail, because a parameter can
                    // belong to only one collection.
                    cmd.Parameters.Clear();
                    // No row and a database NULL both give null, so callers cannot tell them
                    // apart.
                    if (obj == null || obj == DBNull.Value)
                    {
                        return null;
                    }
                    return obj;
                }
            }
            catch (SqlException ex)
            {
                // Only SqlException is caught here. Other failures, such as an ArgumentException
                // from a malformed connection string, reach the caller.
                Program.MyLogP.WriteLog(0, " 数据库执行出错：" + ex.Message);
                return null;
            }
        }
        #endregion

        #region ## 查询 ##
        public static string dbGetQuery(string dbName, string sql, ref DataTable dt)
        {
            string msg = "";
            // The table is replaced before the query runs, so even on failure the caller gets a
            // new empty table rather than its old data.
            dt = new DataTable("Table");
            try
            {
                new SqlDataAdapter(sql, dbConnect(dbName, ref msg)).Fill(dt);
                return "";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
        #endregion

        #region ## 执行SQL ##
        public static string dbExecuteSql(string dbName, string sql)
        {
            string msg = "";
            try
            {
                using (SqlConnection con = dbConnect(dbName, ref msg))
                using (SqlCommand cmd = new SqlCommand(sql, con))
                {
                    con.Open();
                    cmd.ExecuteNonQuery();
                }
                return "";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
        #endregion

        #region ## 存储过程 ##
        public static string dbStoredProcedure(string dbName, string procName, ref DataTable dt, string branch_no, string sup_no)
        {
            string msg = "";
            dt = new DataTable(procName);
            try
            {
                SqlDataAdapter adapter = new SqlDataAdapter(procName, dbConnect(dbName, ref msg));
                adapter.SelectCommand.CommandType = CommandType.StoredProcedure;
                adapter.SelectCommand.Parameters.AddWithValue("@branch_no", branch_no);
                adapter.SelectCommand.Parameters.AddWithValue("@sup_no", sup_no);
                adapter.Fill(dt);
                return "";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
        #endregion
    }
}
