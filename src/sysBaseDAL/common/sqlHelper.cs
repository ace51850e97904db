/*
 * Runs one SQL statement on a new connection per call, closes that connection, and returns the
 * affected-row count.
 */
using System;
using System.Data.SqlClient;

namespace sysBaseDAL.common
{
    public class sqlHelper
    {
        private string connStr;

        public sqlHelper(string connStr)
        {
            this.connStr = connStr;
        }

        /// <summary>
        /// 执行SQL语句，返回受影响的行数
        /// </summary>
        public int commExec(string sql)
        {
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                SqlCommand comm = new SqlCommand(sql, conn);
                conn.Open();
                // ExecuteNonQuery returns -1 for statements such as SELECT that change no rows.
                return comm.ExecuteNonQuery();
            }
        }
    }
}
