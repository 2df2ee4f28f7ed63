/*
 * Inserts one reminder row into the CO_管理员提醒 table, with DBConfig.LS_ComDB as the table prefix and
 * page, title and text passed as parameters. DbOperator turns a null argument into DBNull. The
 * affected-row count is discarded, so a failed insert (reported as -1) goes unnoticed by the
 * caller.
 */
using System.Data.SqlClient;
using DataService;
using lorralor.Database;

namespace InformTool
{
    public class Common
    {
        /// <summary>
        /// 给管理员留提醒：要打开的页面、标题、内容
        /// </summary>
        public static void InformAdmin(string pageUrl, string title, string text)
        {
            using (DbOperator objDB = DbBridge.GetDbOperator(DBConnStr.CommonConnStr))
            {
                objDB.ExecSqlCommandForAffectRow(string.Format("INSERT INTO {0}CO_管理员提醒(页面,标题,内容)VALUES(@页面,@标题,@内容)", DBConfig.LS_ComDB), new SqlParameter[]{
                    new SqlParameter("@页面", pageUrl),
                    new SqlParameter("@标题", title),
                    new SqlParameter("@内容", text)
                });
            }
        }
    }
}
