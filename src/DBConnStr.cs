/*
 * Each property reads AppConfig.LocalDBConnStr on every access, so business and common callers
 * always share whatever that setting holds at that moment.
 */
namespace DataService
{
    /// <summary>
    /// 数据库连接字符串（业务表与公共表在同一数据库）
    /// </summary>
    public class DBConnStr
    {
        public static string DataConnStr
        {
            get { return AppConfig.LocalDBConnStr; }
        }

        public static string CommonConnStr
        {
            get { return AppConfig.LocalDBConnStr; }
        }
    }
}
