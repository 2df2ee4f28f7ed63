/*
 * Small helpers around DbOperator. GetDbOperator returns a DbOperator whose constructor has
 * already tried to open the connection. StaticDbOperator runs one call inside a using block, so
 * the connection closes straight after. DBConfig holds the table prefix, and DBCache here derives
 * the next ID from the current maximum.
 */
namespace lorralor.Database
{
    public class DbBridge
    {
        public static DbOperator GetDbOperator(string connStr)
        {
            return new DbOperator(connStr);
        }
    }

    /// <summary>
    /// 用一次即关闭的连接执行语句
    /// </summary>
    public class StaticDbOperator
    {
        public static object ExecuteScalar(string connStr, string sql)
        {
            using (DbOperator objDB = DbBridge.GetDbOperator(connStr))
            {
                return objDB.ExecuteScalar(sql);
            }
        }

        public static bool ExecSqlCommand(string connStr, string sql)
        {
            using (DbOperator objDB = DbBridge.GetDbOperator(connStr))
            {
                return objDB.ExecSqlCommand(sql);
            }
        }
    }

    public class DBConfig
    {
        /// <summary>
        /// 公共库表名前缀（公共表与业务表在同一数据库，为空）
        /// </summary>
        public static string LS_ComDB = "";
    }

    public class DBCache
    {
        /// <summary>
        /// 取表中字段的下一个可用ID（在传入连接的事务中读取）
        /// </summary>
        public static long GetNewLongIDFromAuto(string table, string field, int corpID, DbOperator objDB)
        {
            // MAX over an empty table gives DBNull, which ExecuteScalar maps to null, so the first
            // ID is 1. A maximum of 41 gives 42. A failed query also returns null and so gives 1.
            object obj = objDB.ExecuteScalar(string.Format("SELECT MAX({1}) FROM {0}", table, field));
            return (obj == null ? 0 : System.Convert.ToInt64(obj)) + 1;
        }
    }
}
