/*
 * Every Exec method builds its command through createCommand, which attaches the current trans. A
 * failure to open the connection is only recorded, so callers use DBActive to detect it. Query
 * errors are caught and reported as null, false, -1 or an empty string, with the message kept for
 * GetLastErrorMsg. Dispose closes the connection, which the callers' using blocks rely on.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace lorralor.Database
{
    /// <summary>
    /// 一个打开的数据库连接；BeginTrans 与 CommitTrans/RollTrans 之间的语句都在同一事务中执行
    /// </summary>
    public class DbOperator : IDisposable
    {
        /// <summary>
        /// Set to null by Dispose, which lets Dispose run twice without error.
        /// </summary>
        private SqlConnection conn;
        /// <summary>
        /// Null when no transaction is open. SqlClient requires a command on a connection with a
        /// pending transaction to carry that transaction, which is why createCommand always passes
        /// it.
        /// </summary>
        private SqlTransaction trans = null;
        /// <summary>
        /// Only ever overwritten when something fails and never cleared, so it can still hold an
        /// error from an earlier call.
        /// </summary>
        private string lastErrorMsg = "";

        public DbOperator(string connStr)
        {
            conn = new SqlConnection(connStr);
            try
            {
                conn.Open();
            }
            catch (Exception ex)
            {
                lastErrorMsg = ex.Message;
            }
        }

        public bool DBActive()
        {
            return conn != null && conn.State == ConnectionState.Open;
        }

        public string GetLastErrorMsg()
        {
            return lastErrorMsg;
        }

        public void BeginTrans()
        {
            // Not wrapped in try. It throws if the connection did not open or if a transaction is
            // already pending, because SqlConnection does not allow parallel transactions.
            trans = conn.BeginTransaction();
        }

        public void CommitTrans()
        {
            if (trans == null) return;
            // If Commit throws, trans stays set, so the caller can still call RollTrans.
            trans.Commit();
            trans = null;
        }

        public void RollTrans()
        {
            if (trans == null) return;
            try
            {
                trans.Rollback();
            }
            catch (Exception ex)
            {
                lastErrorMsg = ex.Message;
            }
            // Cleared even when the rollback failed, so later commands run without a transaction.
            trans = null;
        }

        private SqlCommand createCommand(string sql, SqlParameter[] parms)
        {
            SqlCommand cmd = new SqlCommand(sql, conn, trans);
            if (parms != null)
            {
                foreach (SqlParameter p in parms)
                {
                    // SqlClient sends a parameter whose Value is null as not supplied, so null
                    // becomes DBNull to send SQL NULL. This changes the caller's SqlParameter
                    // objects.
                    if (p.Value == null) p.Value = DBNull.Value;
                    cmd.Parameters.Add(p);
                }
            }
            return cmd;
        }

        public DataTable ExecSqlForTable(string sql)
        {
            try
            {
                DataTable dt = new DataTable();
                using (SqlDataAdapter adapter = new SqlDataAdapter(createCommand(sql, null)))
                {
                    adapter.Fill(dt);
                }
                return dt;
            }
            catch (Exception ex)
            {
                lastErrorMsg = ex.Message;
                // Returning null rather than an empty table lets callers tell a failure apart from
                // a query that found no rows.
                return null;
            }
        }

        /// <summary>
        /// 返回第一行，没有时返回null
        /// </summary>
        public DataRow ExecSqlForDataRow(string sql)
        {
            DataTable dt = ExecSqlForTable(sql);
            return dt == null || dt.Rows.Count == 0 ? null : dt.Rows[0];
        }

        public bool ExecSqlCommand(string sql)
        {
            int rows;
            return execNonQuery(sql, null, out rows);
        }

        /// <summary>
        /// 返回影响行数，失败时返回-1
        /// </summary>
        public int ExecSqlCommandForAffectRow(string sql, SqlParameter[] parms = null)
        {
            int rows;
            // An UPDATE that matches no rows returns 0, while a failure returns -1.
            return execNonQuery(sql, parms, out rows) ? rows : -1;
        }

        private bool execNonQuery(string sql, SqlParameter[] parms, out int rows)
        {
            rows = -1;
            try
            {
                using (SqlCommand cmd = createCommand(sql, parms))
                {
                    rows = cmd.ExecuteNonQuery();
                    return true;
                }
            }
            catch (Exception ex)
            {
                lastErrorMsg = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// 返回第一行第一列，没有值时返回null
        /// </summary>
        public object ExecuteScalar(string sql)
        {
            try
            {
                using (SqlCommand cmd = createCommand(sql, null))
                {
                    object obj = cmd.ExecuteScalar();
                    // A query with no rows also returns null from ExecuteScalar, so "no value",
                    // "NULL" and failure all look the same to the caller.
                    return obj == DBNull.Value ? null : obj;
                }
            }
            catch (Exception ex)
            {
                lastErrorMsg = ex.Message;
                return null;
            }
        }

        public string ExecuteScalarForNotNull(string sql)
        {
            object obj = ExecuteScalar(sql);
            return obj == null ? "" : obj.ToString();
        }

        public bool CheckExistRecord(string table, string where)
        {
            // A failed query gives null, then 0, so a failure reads as "no such record". The table
            // and where text go into the SQL unescaped.
            return Convert.ToInt32(ExecuteScalar(string.Format("SELECT COUNT(1) FROM {0} WHERE {1}", table, where)) ?? 0) > 0;
        }

        /// <summary>
        /// 生成新单号：代码 + 前缀 + 当天日期 + 指定长度的流水号
        /// </summary>
        public string GetNewVoucher(string code, string table, string field, int serialLength, string prefix, string where)
        {
            // Example: if the highest stored value is head followed by "0041" and serialLength is
            // 4, the serial parses as 41 and the result is head + "0042". With no matching row,
            // Convert.ToString gives "" and the serial starts at "0001". PadLeft never shortens,
            // so 9999 becomes "10000". A % or _ inside code or prefix acts as a LIKE wildcard.
            string head = string.Concat(code, prefix, DateTime.Now.ToString("yyyyMMdd"));
            using (SqlCommand cmd = createCommand(string.Format("SELECT MAX({1}) FROM {0} WHERE {1} LIKE @head{2}"
                , table, field, string.IsNullOrEmpty(where) ? "" : " AND " + where), new SqlParameter[] { new SqlParameter("@head", head + "%") }))
            {
                try
                {
                    string last = Convert.ToString(cmd.ExecuteScalar());
                    long serial = 0;
                    if (last.Length > head.Length) long.TryParse(last.Substring(head.Length), out serial);
                    return head + (serial + 1).ToString().PadLeft(serialLength, '0');
                }
                catch (Exception ex)
                {
                    lastErrorMsg = ex.Message;
                    return "";
                }
            }
        }

        public void Dispose()
        {
            if (conn == null) return;
            // Disposing a connection with a pending transaction rolls that transaction back.
            conn.Dispose();
            conn = null;
        }
    }
}
